/*
 * Supplies fixed sample data for showing the match search view at design time. Four Match objects
 * are exposed as Items, and all but one leave one of the FamilyTree, CalculatedRelationship or
 * Contact links null. Commands, Filter and SelectedMatches are null, and IsLoading reports false.
 */
using DatabaseCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Windows.Input;

namespace AlnoTro.ViewModels.Kits.Matches;

public class MatchSearchViewModelDesign : IKSMatchSearchViewModel
{
    public MatchSearchViewModelDesign()
    {
        // The first sample has no family tree, the second no calculated relationship, the third no
        // contact, and the fourth has all three links. Items keep this list order, which is not
        // sorted by name.
        var matches = new List<Match>
        {
            new Match
            {
                Name = "Test", MatchLink = new LinkViewModel("https://google.com"),
                ActualRelationship = "ActualRelationship",
                CompanyRelationship = "CompanyRelationship", NumberOfSegments = 1,
                Notes = "Notes", LargestCM = 2, SharedCM = 3,
                FamilyTree = null, TreeCount = 1, Tags = new[]{"Tag1", "Tag2", "Tag3" },
                CalculatedRelationship = new LinkViewModel("CalculatedRelationship"),
                Contact = new LinkViewModel("Contact"),
            },
            new Match
            {
                Name = "A", MatchLink = new LinkViewModel("https://google.com"),
                ActualRelationship = "ActualRelationship",
                CompanyRelationship = "CompanyRelationship", NumberOfSegments = 1,
                Notes = "Notes", LargestCM = 2, SharedCM = 3,
                FamilyTree = new LinkViewModel("FamilyTree"),
                TreeCount = 1, Tags = new[]{"Tag1", "Tag2", "Tag3" },
                CalculatedRelationship = null,
                Contact = new LinkViewModel("Contact"),
            },
            new Match
            {
                Name = "C", MatchLink = new LinkViewModel("https://google.com"),
                ActualRelationship = "ActualRelationship",
                CompanyRelationship = "CompanyRelationship", NumberOfSegments = 1,
                Notes = "Notes", LargestCM = 2, SharedCM = 3,
                FamilyTree = new LinkViewModel("FamilyTree"),
                TreeCount = 1, Tags = new[]{"Tag1", "Tag2", "Tag3" },
                CalculatedRelationship = new LinkViewModel("CalculatedRelationship"),
                Contact = null
            },
            new Match
            {
                Name = "B", MatchLink = new LinkViewModel("https://google.com"),
                ActualRelationship = "ActualRelationship",
                CompanyRelationship = "CompanyRelationship", NumberOfSegments = 1,
                Notes = "Notes", LargestCM = 2, SharedCM = 3,
                FamilyTree = new LinkViewModel("FamilyTree"),
                TreeCount = 1, Tags = new[]{"Tag1", "Tag2", "Tag3" },
                CalculatedRelationship = new LinkViewModel("CalculatedRelationship"),
                Contact = new LinkViewModel("Contact"),
            },
        };
        // The samples are copied into an ObservableCollection behind a read-only wrapper and never
        // change after construction.
        Items = new ReadOnlyObservableCollection<Match>(new ObservableCollection<Match>(matches));
    }

    /// <summary>
    /// null! only silences nullable warnings, so these properties really are null at design time.
    /// </summary>
    public ICommand LoadMatches { get; } = null!;
    public FilterViewModel Filter { get; } = null!;
    public ReadOnlyObservableCollection<Match> Items { get; }
    public ICommand CompareCommand { get; } = null!;
    public IEnumerable<CB_Match>? Matches { get; }
    public IObservable<List<CB_Match>> SelectedMatches { get; } = null!;
    /// <summary>
    /// These settable auto-properties raise no change notification.
    /// </summary>
    public bool IsCompareTipDisplayed { get; set; }
    public ICommand DismissCompareTip { get; } = null!;
    /// <summary>
    /// IsLoading emits a single false and then completes.
    /// </summary>
    public IObservable<bool> IsLoading => Observable.Return(false);
    /// <summary>
    /// The shared cM link stays null, so no embedded view is shown.
    /// </summary>
    public string? SharedCmUrl { get; } = null!;
    public int? YourBirthYear { get; set; }
    public ICommand ShowSharedCm { get; } = null!;
    public ICommand CloseSharedCm { get; } = null!;
}
