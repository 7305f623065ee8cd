/*
 * Holds one person offered as a merge candidate, with counts and a score that two computed
 * properties turn into display text.
 */
namespace DatabaseCore
{
    public class MergeCandidateItem
    {
        public string PersonGuid { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string BirthDate { get; set; }
        public string DeathDate { get; set; }
        public string WikiTreeId { get; set; }
        public int KitCount { get; set; }
        public int MatchCount { get; set; }
        public int RelationshipCount { get; set; }
        public int MatchScore { get; set; }

        /// <summary>
        /// With 2 kits, 1 match and 0 relationships this reads "2 kit(s), 1 match(es), 0 rel(s)".
        /// </summary>
        public string Summary => string.Format("{0} kit(s), {1} match(es), {2} rel(s)", this.KitCount, this.MatchCount, this.RelationshipCount);
        /// <summary>
        /// MatchScore is shown as stored, so 85 gives "85% match" with no range check.
        /// </summary>
        public string ScoreDisplay => string.Format("{0}% match", this.MatchScore);
    }
}
