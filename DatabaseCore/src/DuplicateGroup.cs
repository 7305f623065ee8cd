/*
 * Carries one group of records sharing a normalized name, with its count and guid text.
 */
namespace DatabaseCore
{
    public class DuplicateGroup
    {
        public string NormalizedName { get; set; } = string.Empty;
        public int Count { get; set; }
        public string PersonGuids { get; set; } = string.Empty;
    }
}
