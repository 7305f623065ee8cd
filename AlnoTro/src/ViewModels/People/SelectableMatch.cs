using System.ComponentModel;
using System.Runtime.CompilerServices;
using DatabaseCore;

namespace AlnoTro.ViewModels.People;

/// <summary>
/// Wraps CommonAncestorMatch with IsSelected for checkbox selection in match list UI.
/// </summary>
public class SelectableMatch : INotifyPropertyChanged
{
    private bool _isSelected;

    public SelectableMatch(CommonAncestorMatch match)
    {
        Match = match;
    }

    public CommonAncestorMatch Match { get; }

    /// <summary>When true, user has selected this match for comparison.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Raising only on an actual change avoids repeated notifications and binding loops
            // when a checkbox writes back the same value.
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }
    }

    // Convenience properties exposing match data for bindings
    public string MatchDisplayName => Match.MatchDisplayName ?? string.Empty;
    public decimal SharedCm => Match.SharedCm;
    public int SharedSegments => Match.SharedSegments;
    public string PredictedRelationship => Match.PredictedRelationship ?? string.Empty;
    public string AncestorSummary => Match.AncestorSummary;
    public string FatherBirthYear => Match.FatherBirthYear ?? string.Empty;
    public string MotherBirthYear => Match.MotherBirthYear ?? string.Empty;
    /// <summary>
    /// Used as the key to identify this match, for example when matching it to a tree path.
    /// </summary>
    public string MatchGuid => Match.MatchGuid;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this with no
    /// argument.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
