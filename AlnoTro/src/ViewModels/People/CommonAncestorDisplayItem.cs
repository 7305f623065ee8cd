/*
 * Turns a tree comparison result into a list of display items, one per common ancestor, each
 * holding one path entry per supplied match. Each match's colors come from a six-entry palette
 * picked by its position in matchInfos, so a match keeps the same colors under every ancestor.
 * Paths are found by the match GUID in upper case. A match with no path under an ancestor still
 * gets an entry, with an empty step list. The ancestor's own step is dropped and the rest are
 * sorted from nearest the ancestor outward.
 */
using Avalonia.Media;
using DNAParse.TreeComparison;

namespace AlnoTro.ViewModels.People;

/// <summary>
/// Display model for CommonAncestorsTreeView: the shared ancestor and one path per match.
/// Each path (MatchPathDisplay) carries bound brush/color properties computed by the VM —
/// no XML converters required. Add a new match: add a new MatchPathDisplay to Paths with
/// a different palette index — zero XML changes.
/// </summary>
public class CommonAncestorDisplayItem
{
    /// <summary>
    /// Each tuple is (card background, card foreground, badge background, connector line) as hex
    /// color strings parsed by Color.Parse, and is indexed by match position modulo the palette
    /// length.
    /// </summary>
    static readonly (string CardBg, string CardFg, string BadgeBg, string LineColor)[] Palette =
    [
        ("#E8F5E9", "#2E7D32", "#4CAF50", "#A5D6A7"),
        ("#E3F2FD", "#1565C0", "#1565C0", "#90CAF9"),
        ("#FFF3E0", "#E65100", "#F57C00", "#FFCC80"),
        ("#E0F2F1", "#00695C", "#009688", "#80CBC4"),
        ("#FCE4EC", "#C2185B", "#E91E63", "#F48FB1"),
        ("#E8EAF6", "#283593", "#3F51B5", "#9FA8DA"),
    ];

    public string AncestorName { get; set; } = string.Empty;
    public string AncestorYears { get; set; } = string.Empty;
    public string AncestorGender { get; set; } = string.Empty;
    public bool IsMRCA { get; set; }
    public int Generation { get; set; }
    public List<MatchPathDisplay> Paths { get; set; } = [];

    /// <summary>
    /// Builds display items from a tree comparison result, using matchInfos for
    /// match names and cM values (avoids a dependency on DatabaseCore.CommonAncestorMatch).
    /// </summary>
    public static List<CommonAncestorDisplayItem> FromResult(
        DNAParse.TreeComparison.TreeComparisonResult result,
        List<(string matchGuid, string matchName, decimal sharedCm)> matchInfos)
    {
        var items = new List<CommonAncestorDisplayItem>();
        // One item per common ancestor, in result order; an empty CommonAncestors gives an empty
        // list.
        foreach (var ca in result.CommonAncestors)
        {
            var item = new CommonAncestorDisplayItem
            {
                AncestorName  = ca.Ancestor.DisplayName,
                AncestorYears = ca.Ancestor.DisplayYears,
                AncestorGender = ca.Ancestor.Gender,
                IsMRCA        = ca.IsMRCA,
                Generation    = ca.Ancestor.Generation,
            };

            // Loops over matchInfos rather than PathsByMatch, so every item ends up with exactly
            // matchInfos.Count paths in matchInfos order.
            for (int i = 0; i < matchInfos.Count; i++)
            {
                var (matchGuid, matchName, sharedCm) = matchInfos[i];
                // Cycles the palette: with six entries, match index 6 reuses entry 0 and index 8
                // reuses entry 2.
                int colorIdx = i % Palette.Length;
                var (cardBg, cardFg, badgeBg, lineColor) = Palette[colorIdx];

                var pathDisplay = new MatchPathDisplay
                {
                    MatchName       = matchName,
                    SharedCm        = sharedCm,
                    CardBackground  = new SolidColorBrush(Color.Parse(cardBg), 1.0),
                    CardForeground  = new SolidColorBrush(Color.Parse(cardFg), 1.0),
                    BadgeBackground = new SolidColorBrush(Color.Parse(badgeBg), 1.0),
                    BadgeForeground = Brushes.White,
                    ConnectorColor  = new SolidColorBrush(Color.Parse(lineColor), 1.0),
                };

                // The GUID is upper-cased before lookup, so a path is found only if PathsByMatch
                // holds that key in that form or compares keys without case.
                var matchGuidKey = matchGuid.ToUpperInvariant();
                if (ca.PathsByMatch.TryGetValue(matchGuidKey, out var path))
                {
                    // Steps with GenerationsFromAncestor 0 or less are excluded, and the rest are
                    // sorted ascending, so the step at 1 comes first. IsMatchRoot is set only for
                    // the person whose RelId is 1.
                    pathDisplay.Steps = path
                        .Where(s => s.GenerationsFromAncestor > 0)
                        .OrderBy(s => s.GenerationsFromAncestor)
                        .Select(s => new PathStepDisplay
                        {
                            Name                  = s.Person.DisplayName,
                            Years                 = s.Person.DisplayYears,
                            Gender                = s.Person.Gender,
                            GenerationsFromAncestor = s.GenerationsFromAncestor,
                            IsMatchRoot           = s.Person.RelId == 1,
                        })
                        .ToList();
                }

                // Added even when no path was found, leaving Steps as its default empty list.
                item.Paths.Add(pathDisplay);
            }

            items.Add(item);
        }
        return items;
    }
}
