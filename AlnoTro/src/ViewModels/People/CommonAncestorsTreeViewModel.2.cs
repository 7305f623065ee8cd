/*
 * Holds the display state for one common ancestor: the ancestor and their parents, the
 * relationship labels on each side, the shared and longest-segment centimorgan figures, the match
 * paths, and an HTML export command. Every setter is private, so only code inside this class can
 * change these values, and none of them raises change notifications.
 */
using System.Windows.Input;

namespace AlnoTro.ViewModels.People;

public class CommonAncestorsTreeViewModel : ViewModelBase
{
    public string AncestorName { get; private set; } = "";
    public string AncestorYears { get; private set; } = "";
    public int Generation { get; private set; }
    public bool IsMRCA { get; private set; }
    public string FatherName { get; private set; } = "";
    public string FatherYears { get; private set; } = "";
    public bool HasFather { get; private set; }
    public bool FatherPotential { get; private set; }
    public string MotherName { get; private set; } = "";
    public string MotherYears { get; private set; } = "";
    public bool HasMother { get; private set; }
    public bool MotherPotential { get; private set; }
    public string UserRelationship { get; private set; } = "";
    public string MatchRelationship { get; private set; } = "";
    public bool IsCouple { get; private set; }
    public decimal SharedCm { get; private set; }
    public decimal LongestSegmentCm { get; private set; }
    /// <summary>
    /// Reuses the MatchPathDisplay type, so each path carries its own step list and card brushes.
    /// </summary>
    public List<MatchPathDisplay> Paths { get; private set; } = [];
    public string PredictedRelationship { get; private set; } = "";

    /// <summary>
    /// The null-forgiving initializer only silences the nullable warning, so the property really is
    /// null until something assigns it.
    /// </summary>
    public ICommand ExportHtmlCommand { get; private set; } = null!;
}
