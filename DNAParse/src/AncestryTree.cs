/*
 * Holds one record as sixteen public string properties with no logic, so every value, dates
 * included, is stored exactly as assigned.
 */
namespace DNAParse
{
    /// <summary>
    /// There is no constructor, so each property starts as null until set.
    /// </summary>
    public class AncestryTree
    {
        public string testid { get; set; }
        public string matchid { get; set; }
        public string name { get; set; }
        public string admin { get; set; }
        public string surname { get; set; }
        public string given { get; set; }
        /// <summary>
        /// Dates are plain strings, so no format is checked or parsed here.
        /// </summary>
        public string birthdate { get; set; }
        public string deathdate { get; set; }
        public string birthplace { get; set; }
        public string deathplace { get; set; }
        public string relid { get; set; }
        public string source { get; set; }
        public string personid { get; set; }
        public string fatherid { get; set; }
        public string motherid { get; set; }
        public string matchguid { get; set; }
    }
}
