/*
 * Pairs a child person's guid with one relative's relation type, names and birth date.
 */
namespace DatabaseCore
{
    public class PersonParentRelative
    {
        public string ChildPersonGuid { get; set; } = string.Empty;
        public string RelationType { get; set; } = string.Empty;
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string BirthDate { get; set; }
    }
}
