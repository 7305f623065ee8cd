/*
 * Holds one relationship from a person to a related person, with confidence, DNA flag and notes,
 * which two computed properties format for display.
 */
namespace DatabaseCore
{
    public class RelationshipDisplayItem
    {
        public string RelationshipGuid { get; set; } = string.Empty;
        public string PersonGuid { get; set; } = string.Empty;
        public string RelatedPersonGuid { get; set; } = string.Empty;
        public string RelationType { get; set; } = string.Empty;
        public string RelatedPersonName { get; set; } = string.Empty;
        public string EffectiveRelationType { get; set; } = string.Empty;
        public int Confidence { get; set; }
        public string ConfidenceLabel { get; set; }
        public bool DnaConfirmed { get; set; }
        public string Notes { get; set; }

        /// <summary>
        /// Uses EffectiveRelationType, not RelationType; a name X, type parent and confidence 90
        /// give "X (parent, 90%)".
        /// </summary>
        public string Display => string.Format("{0} ({1}, {2}%)", this.RelatedPersonName, this.EffectiveRelationType, this.Confidence);

        // Display badge: DNA-confirmed reads as "NN% DNA".
        public string ConfidenceBadge => this.DnaConfirmed ? string.Format("{0}% DNA", this.Confidence) : string.Format("{0}%", this.Confidence);
    }
}
