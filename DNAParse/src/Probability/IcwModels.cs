using System;
using System.Collections.Generic;
using AlnoTro.Logging;

namespace DNAParse.Probability
{
    /// <summary>
    /// Shared cM Project 4.0 average shared-cM table, keyed by the relationship labels emitted by
    /// <see cref="RelationshipCalculator.GetRelationship"/>. Values are in centimorgans.
    /// </summary>
    public static class SharedCmDistributions
    {
        /// <summary>
        /// Look up the average Shared cM Project estimate for a relationship label.
        /// Returns <c>false</c> if the label is unknown.
        /// </summary>
        /// <param name="relationshipLabel">Label as emitted by
        /// <see cref="RelationshipCalculator.GetRelationship"/>, e.g. "parent-child", "2C1R".</param>
        /// <param name="meanCm">Mean shared cM.</param>
        /// <param name="sdCm">Standard deviation (cM).</param>
        /// <param name="maxCm">Upper bound (cM).</param>
        public static bool TryGet(string relationshipLabel, out double meanCm, out double sdCm, out double maxCm)
            => SharedCmProjectModel.Default.TryGet(relationshipLabel, out meanCm, out sdCm, out maxCm);

        /// <summary>Two-arg overload retained for callers that don't need the max bound.</summary>
        public static bool TryGet(string relationshipLabel, out double meanCm, out double sdCm)
            => TryGet(relationshipLabel, out meanCm, out sdCm, out _);

        /// <summary>Set of relationship labels covered by the Shared cM Project 4.0 average table.</summary>
        public static IReadOnlyCollection<string> SupportedLabels => SharedCmProjectModel.Default.SupportedLabels;
    }

    /// <summary>
    /// The "Shared cM Project 4.0" average distribution: total shared centiMorgans per
    /// relationship label (mean, standard deviation and upper bound).
    /// </summary>
    public sealed class SharedCmProjectModel : ICmModel
    {
        /// <summary>Process-wide default instance (the table <see cref="SharedCmDistributions"/> reads).</summary>
        public static readonly SharedCmProjectModel Default = new SharedCmProjectModel();

        /// <summary>
        /// Display name for the model.
        /// </summary>
        public string Name => "Shared cM Project 4.0";

        /// <summary>
        /// Null or empty labels return false before the dictionary lookup. Lookup uses the default
        /// case-sensitive comparer, so labels must match exactly ("2C1R", not "2c1r").
        /// </summary>
        public bool TryGet(string relationship, out double mean, out double sd, out double max)
        {
            if (!string.IsNullOrEmpty(relationship) && _table.TryGetValue(relationship, out var entry))
            {
                mean = entry.MeanCm;
                sd   = entry.SdCm;
                max  = entry.MaxCm;
                return true;
            }
            // On failure all three outputs are zero, so a caller that ignores the return value
            // reads a 0 cM mean.
            mean = sd = max = 0;
            return false;
        }

        /// <summary>Relationship labels covered by this model.</summary>
        public IReadOnlyCollection<string> SupportedLabels => _table.Keys;

        /// <summary>Small record (C#-7-friendly) for the (mean, sd, max) triple.</summary>
        public readonly struct Entry
        {
            /// <summary>
            /// The fields hold centimorgans; MaxCm is the upper bound of the range, not a multiple
            /// of the standard deviation.
            /// </summary>
            public Entry(double meanCm, double sdCm, double maxCm)
            {
                MeanCm = meanCm;
                SdCm   = sdCm;
                MaxCm  = maxCm;
            }
            public double MeanCm { get; }
            public double SdCm   { get; }
            public double MaxCm  { get; }
        }

        // Average estimator column (cM).
        private static readonly Dictionary<string, Entry> _table = new Dictionary<string, Entry>
        {
            { "parent-child",              new Entry(3485, 1,    4000) },
            { "sibling",                   new Entry(2613, 384,  3384) },
            { "half-sibling",              new Entry(1759, 282,  2454) },
            { "grandparent",               new Entry(1766, 380,  2391) },
            { "great-grandparent",         new Entry(881,  290,  1486) },
            { "great-great-grandparent",   new Entry(440,  200,  882)  },
            { "aunt/uncle",                new Entry(1741, 380,  2462) },
            { "half-aunt/uncle",           new Entry(871,  290,  1404) },
            { "great-aunt/uncle",          new Entry(433,  184,  851)  },
            { "great-great-aunt/uncle",    new Entry(226,  119,  452)  },
            { "great-great-great-aunt/uncle", new Entry(127, 86, 262)  },

            // Cousin buckets, labelled xCyR as emitted by RelationshipCalculator.
            { "1C",   new Entry(866,  271,  1397) },
            { "1C1R", new Entry(433,  184,   851) },
            { "1C2R", new Entry(226,  119,   452) },
            { "1C3R", new Entry(127,   86,   262) },
            { "2C",   new Entry(233,  116,   620) },
            { "2C1R", new Entry(122,   84,   360) },
            { "2C2R", new Entry( 71,   56,   192) },
            { "2C3R", new Entry( 42,   38,   135) },
            { "3C",   new Entry( 73,   56,   234) },
            { "3C1R", new Entry( 48,   39,   192) },
            { "3C2R", new Entry( 35,   30,   135) },
            { "4C",   new Entry( 35,   31,   139) },
            { "4C1R", new Entry( 28,   25,   117) },
            { "4C2R", new Entry( 22,   20,   109) },
            { "5C",   new Entry( 25,   23,   117) },
            { "5C1R", new Entry( 21,   19,   109) },
            { "6C",   new Entry( 21,   19,   109) },
        };
    }

    /// <summary>
    /// Placeholder for AncestryDNA shared-cM curves, which are not available yet: every lookup fails.
    /// </summary>
    public sealed class AncestryCmModel : ICmModel
    {
        /// <summary>
        /// Shared instance; it holds no state.
        /// </summary>
        public static readonly AncestryCmModel Default = new AncestryCmModel();

        public string Name => "AncestryDNA (not yet available)";

        /// <summary>
        /// Every label is reported as unknown with zeroed outputs, so callers must handle the false
        /// result.
        /// </summary>
        public bool TryGet(string relationship, out double mean, out double sd, out double max)
        {
            mean = sd = max = 0;
            return false;
        }
    }

    /// <summary>
    /// Registry for the expected-cM model. The default is the Shared cM Project 4.0 average table;
    /// <see cref="Configure"/> selects a model from a settings string.
    /// </summary>
    public static class CmModelProvider
    {
        /// <summary>
        /// Every branch of Configure assigns this same Shared cM instance, so Current is that model
        /// whatever the setting.
        /// </summary>
        private static ICmModel _current = SharedCmProjectModel.Default;

        /// <summary>The active model.</summary>
        public static ICmModel Current => _current;

        /// <summary>
        /// Select the active model by settings name: "sharedcm" (default) or "ancestry"
        /// (not yet available - falls back to Shared cM with a logged warning). Empty names
        /// select the default; unknown names fall back with a logged warning.
        /// </summary>
        public static void Configure(string modelName)
        {
            // Null becomes empty, and the name is trimmed and lower-cased with invariant culture,
            // so " SharedCM " selects "sharedcm" on any machine locale.
            switch ((modelName ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "":
                case "sharedcm":
                    _current = SharedCmProjectModel.Default;
                    break;
                case "ancestry":
                    // A warning is logged, but the call does not throw, so a bad setting never
                    // stops start-up.
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Analysis,
                        "CmProbabilityModel='ancestry' requested but AncestryDNA curves are not available yet; falling back to Shared cM Project model.",
                        "CmModelProvider.Configure");
                    _current = SharedCmProjectModel.Default;
                    break;
                default:
                    // The message quotes the name as passed, before trimming and lower-casing.
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Analysis,
                        $"Unknown CmProbabilityModel '{modelName}'; falling back to Shared cM Project model.",
                        "CmModelProvider.Configure");
                    _current = SharedCmProjectModel.Default;
                    break;
            }
        }
    }
}
