namespace DNAParse.Gather
{
    /// <summary>The kind of page a VisitItem (urlType) goes to.</summary>
    internal static class VisitType
    {
        /// <summary>The match's shared matches (ICW) list.</summary>
        public const int pop = 0;
        /// <summary>The match's ethnicity comparison.</summary>
        public const int ethnicity = 1;
        /// <summary>The match's compare page.</summary>
        public const int match = 2;
    }
}
