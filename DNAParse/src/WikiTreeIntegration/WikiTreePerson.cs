/*
 * Holds one WikiTree profile as strings and formats its name and life years for display, showing
 * empty or all-zero dates as unknown.
 */
namespace DNAParse.WikiTreeIntegration
{
    public class WikiTreePerson
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastNameAtBirth { get; set; } = string.Empty;
        public string BirthDate { get; set; } = string.Empty;
        public string DeathDate { get; set; } = string.Empty;
        public string Gender { get; set; } = string.Empty;
        public string FatherId { get; set; } = string.Empty;
        public string MotherId { get; set; } = string.Empty;

        /// <summary>
        /// Falls back to Name only when both the first name and the birth surname are empty.
        /// </summary>
        public string DisplayName => !string.IsNullOrEmpty(FirstName) || !string.IsNullOrEmpty(LastNameAtBirth)
            ? $"{FirstName} {LastNameAtBirth}".Trim()
            : Name;

        /// <summary>
        /// Birth 1850-03-00 and death 1910 give "1850 - 1910"; a birth alone gives "b. 1850";
        /// neither gives an empty string.
        /// </summary>
        public string DisplayYears
        {
            get
            {
                var birth = ExtractYear(BirthDate);
                var death = ExtractYear(DeathDate);
                if (!string.IsNullOrEmpty(birth) && !string.IsNullOrEmpty(death))
                    return $"{birth} - {death}";
                if (!string.IsNullOrEmpty(birth))
                    return $"b. {birth}";
                if (!string.IsNullOrEmpty(death))
                    return $"d. {death}";
                return "";
            }
        }

        /// <summary>
        /// Takes the text before the first hyphen, treating "0000-00-00" and a "0000" year as no
        /// year.
        /// </summary>
        private static string? ExtractYear(string? date)
        {
            if (string.IsNullOrEmpty(date) || date == "0000-00-00")
                return null;
            var parts = date.Split('-');
            return parts.Length > 0 && parts[0] != "0000" ? parts[0] : null;
        }
    }
}
