/*
 * Holds a fixed integer match level paired with a display name, which ToString returns unchanged.
 */
namespace AlnoTro.ViewModels.People;

public class MatchLevelOption
{
    public int Level { get; }
    
    public string DisplayName { get; }
    
    public MatchLevelOption(int level, string displayName)
    {
        Level = level;
        DisplayName = displayName;
    }
    
    public override string ToString() => DisplayName;
}
