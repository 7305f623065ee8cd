using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlnoTro.Utilities;

/// <summary>
/// Builds query links to the shared-cM relationship page. The embed variant only adds embed=1.
/// </summary>
public static class SharedCmTool
{
    // Base URL
    private const string BaseUrl = "https://www.sharedcm.example/tools/sharedcm.html?";

    // Fixed cM bounds
    private const double MinCm = 0;
    private const double MaxCm = 3720;

    // Embed URL
    public static string EmbedUrl(
        double cm,
        int? segs = null,
        int? yourBirthYear = null,
        int? matchBirthYear = null)
    {
        return Build(cm, embed: true, segs, yourBirthYear, matchBirthYear);
    }

    // External URL
    public static string ExternalUrl(
        double cm,
        int? segs = null,
        int? yourBirthYear = null,
        int? matchBirthYear = null)
    {
        return Build(cm, embed: false, segs, yourBirthYear, matchBirthYear);
    }

    private static string Build(
        double cm,
        bool embed,
        int? segs,
        int? yourBirthYear,
        int? matchBirthYear)
    {
        // cM is clamped to the range 0 to 3720, so 4000 becomes 3720 and -5 becomes 0.
        if (cm < MinCm) cm = MinCm;
        if (cm > MaxCm) cm = MaxCm;

        // Invariant culture keeps a dot separator, and "0.#" allows at most one decimal: 123.46
        // gives "123.5" and 50 gives "50".
        var parts = new List<string>
        {
            $"cm={cm.ToString("0.#", CultureInfo.InvariantCulture)}"
        };

        if (embed)
            parts.Add("embed=1");

        // Zero or negative segment counts are left out of the query.
        if (segs.HasValue && segs.Value > 0)
            parts.Add($"segs={segs.Value.ToString(CultureInfo.InvariantCulture)}");

        // Birth years go out as yc and mc unchecked.
        if (yourBirthYear.HasValue)
            parts.Add($"yc={yourBirthYear.Value.ToString(CultureInfo.InvariantCulture)}");

        if (matchBirthYear.HasValue)
            parts.Add($"mc={matchBirthYear.Value.ToString(CultureInfo.InvariantCulture)}");

        return BaseUrl + string.Join("&", parts);
    }
}
