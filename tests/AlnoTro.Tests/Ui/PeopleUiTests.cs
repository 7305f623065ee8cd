using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using AlnoTro.Services;
using AlnoTro.TemplatedControls;
using AlnoTro.ViewModels;
using AlnoTro.ViewModels.People;
using AlnoTro.Views;
using DatabaseCore;
using DatabaseCore.People;
using Xunit;
using static AlnoTro.Tests.Ui.UiSession;

namespace AlnoTro.Tests.Ui;

/// <summary>
/// People › Common Ancestors and My Trees on made-up rows and files in the session's database.
/// In the People collection: the screens point the shared people registry at this database.
/// </summary>
[Collection("People")]
public class PeopleUiTests
{
    private static readonly string S = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

    private static Window SignedIn()
    {
        var window = OpenMainWindow("people.db");
        // A test before may have left the program signed out on another page.
        if (Router.CurrentPage is not OptionPage && AppSettings.Instance.UserLevel != "Angel")
        {
            MainViewModel.Instance.Navigation.LogoutCommand.Execute(null);
            Assert.True(WaitFor(() => Router.CurrentPage is OptionPage));
        }
        if (Router.CurrentPage is OptionPage login)
        {
            Find<TextBox>(login, "UserName").Text = "demo";
            Find<TextBox>(login, "Password").Text = "demo";
            Click(window, Find<Button>(login, "btnLogin"));
        }
        Assert.True(WaitFor(() => Router.CurrentPage is not OptionPage));
        return window;
    }

    private static T OpenPeopleTile<T>(Window window, string title)
    {
        MainViewModel.Instance.Navigation.PeopleCommand.Execute(null);
        Assert.True(WaitFor(() => Router.CurrentPage is PeoplePage));
        Pump(50);
        var tile = ((Control)Router.CurrentPage).GetVisualDescendants().OfType<MenuPageItem>().First(t => t.Title == title);
        tile.BringIntoView();
        Pump(50);
        Click(window, tile);
        Assert.True(WaitFor(() => Router.CurrentPage is T));
        Pump(100);
        return (T)Router.CurrentPage;
    }

    private static Control Page(Window window) => window.GetVisualDescendants().OfType<UserControl>().Last(c => c.DataContext == Router.CurrentPage);

    private static Button Btn(Control root, string text) => root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == text);

    private static DataGridRow Row(Control root, object item)
    {
        Find<DataGrid>(root).ScrollIntoView(item, null);
        Pump(50);
        return root.GetVisualDescendants().OfType<DataGridRow>().First(r => r.DataContext == item);
    }

    /// <summary>
    /// Clicks the button that opens Compare Trees, waits for its results, returns the texts it
    /// shows and goes back to the page of <paramref name="from"/>.
    /// </summary>
    private static List<string> CompareResults(Window window, Button open, object from)
    {
        Click(window, open);
        Assert.True(WaitFor(() => Router.CurrentPage is CompareMatchTreesViewModel));
        var compare = (CompareMatchTreesViewModel)Router.CurrentPage;
        Assert.True(WaitFor(() => compare.HasResults || compare.NoResults), compare.Status);
        Assert.True(compare.HasResults, compare.ErrorMessage);
        Pump(100);
        var shown = Page(window).GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Click(window, Btn(Page(window), "← Back"));
        Assert.True(WaitFor(() => Router.CurrentPage == from));
        Pump(100);
        return shown;
    }

    /// <summary>Rows put in the database with the program's own DBManager, off the UI thread.</summary>
    private static DBManager Seed(Func<SQLite.SQLiteAsyncConnection, Task> rows)
    {
        var db = new DBManager { ExportDir = DataDir };
        var task = Task.Run(async () =>
        {
            await db.InitDB(AppSettings.Instance.DBName, true);
            await rows(db.Connection);
        });
        Assert.True(WaitFor(() => task.IsCompleted, 30000));
        task.GetAwaiter().GetResult();
        return db;
    }

    private static T Run<T>(Func<Task<T>> query)
    {
        var task = Task.Run(query);
        Assert.True(WaitFor(() => task.IsCompleted, 30000));
        return task.Result;
    }

    [AvaloniaFact]
    public void Common_ancestors_lists_recomputes_shows_trees_exports_and_compares()
    {
        var window = SignedIn();
        string anc = "ANC-" + S, m1 = "M1-" + S, m2 = "M2-" + S, ftd = "FTD-" + S, f1 = "F1-" + S;
        var db = Seed(async c =>
        {
            await c.InsertAllAsync(new object[]
            {
                new Ancestry_Profiles { guid = anc, name = "Anna " + S },
                new Ancestry_matchGroups { testGuid = anc, matchGuid = m1, matchTestDisplayName = "Bob", sharedCentimorgans = 90m },
                new Ancestry_matchGroups { testGuid = anc, matchGuid = m2, matchTestDisplayName = "Carl", sharedCentimorgans = 60m },
                new AncestryAncestorCouple { TestGuid = anc, MatchGuid = m1, FatherDisplayName = "John Smith", FatherBirthYear = "1890", MotherDisplayName = "Mary Green", FatherKinshipPathToSampleId = "Great-grandfather" },
                new AncestryAncestorCouple { TestGuid = anc, MatchGuid = m2, FatherDisplayName = "John Smith", FatherBirthYear = "1890" },
                new Ancestry_matchTrees { matchid = m1, personId = "B1", given = "Bob", surname = "Jones", birthdate = "1955", relid = "1", fatherId = "B2" },
                new Ancestry_matchTrees { matchid = m1, personId = "B2", given = "Peter", surname = "Smith", birthdate = "1920", relid = "2", fatherId = "B4" },
                new Ancestry_matchTrees { matchid = m1, personId = "B4", given = "John", surname = "Smith", birthdate = "1890", relid = "4" },
                new Ancestry_matchTrees { matchid = m2, personId = "C1", given = "Carl", surname = "Brown", birthdate = "1958", relid = "1", motherId = "C3" },
                new Ancestry_matchTrees { matchid = m2, personId = "C3", given = "Jane", surname = "Smith", birthdate = "1925", relid = "3", fatherId = "C6" },
                new Ancestry_matchTrees { matchid = m2, personId = "C6", given = "John", surname = "Smith", birthdate = "1890", relid = "6" },
                // An FTDNA kit with its own GEDCOM tree, computed before its match's tree came in.
                new DNA_Kits { company = "FTDNA", guid = ftd, name = "Fred " + S },
                new Computed_AncestorStatus { KitGuid = ftd, Company = "FTDNA", LastComputeDate = DateTime.UtcNow },
                new FTDNA_Matches2 { eKit1 = ftd, eKit2 = f1, Name = "Gus" },
            });
            var own = new DGTree { name = "Fred's tree", source = "gedcom" };
            var gus = new DGTree { name = "Gus", source = "FTDNA", matchID = f1 };
            await c.InsertAllAsync(new[] { own, gus });
            await c.InsertAllAsync(new object[]
            {
                new Kit_TreeAssignment { KitGuid = ftd, Company = "FTDNA", TreeSource = "GEDCOM", TreeId = own.Id },
                new DGIndividual { treeid = own.Id, personId = "U1", given = "Fred", surname = "Brown", birthdate = "1950", relid = "1", fatherId = "U2" },
                new DGIndividual { treeid = own.Id, personId = "U2", given = "Paul", surname = "Brown", birthdate = "1920", relid = "2", fatherId = "U4" },
                new DGIndividual { treeid = own.Id, personId = "U4", given = "Adam", surname = "Brown", birthdate = "1885", relid = "4" },
                new DGIndividual { treeid = gus.Id, personId = "G1", given = "Gus", surname = "Brown", birthdate = "1952", relid = "1", fatherId = "G2" },
                new DGIndividual { treeid = gus.Id, personId = "G2", given = "Lee", surname = "Brown", birthdate = "1922", relid = "2", fatherId = "G4" },
                new DGIndividual { treeid = gus.Id, personId = "G4", given = "Adam", surname = "Brown", birthdate = "1885", relid = "4" },
            });
        });

        var vm = OpenPeopleTile<CommonAncestorsViewModel>(window, "Common Ancestors");
        var page = Page(window);
        var kits = Find<ComboBox>(page);
        Assert.True(WaitFor(() => vm.DnaKitOptions.Any(k => k.Model.guid == ftd && k.Name.EndsWith(" (0 computed)"))), vm.Status);

        // The Ancestry kit's matches are listed with their couples.
        kits.SelectedItem = vm.DnaKitOptions.First(k => k.Model.guid == anc);
        Assert.True(WaitFor(() => vm.Matches.Count == 2), vm.Status);
        Assert.Equal("John Smith & Mary Green", vm.Matches[0].AncestorSummary);
        Pump(500); // the filters' first pass (300 ms throttle) rebuilds the rows

        // View Tree shows the couple and exports the tree.
        Click(window, Row(page, vm.Matches[0]));
        Click(window, Btn(page, "View Tree"));
        Assert.True(WaitFor(() => Router.CurrentPage is CommonAncestorsTreeViewModel));
        Pump(100);
        var tree = Page(window);
        Assert.Contains(tree.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Mary Green");
        Click(window, Btn(tree, "Export HTML"));
        Assert.True(WaitFor(() => Directory.GetFiles(DataDir, "CommonAncestor-Bob-*.html").Length == 1));
        Click(window, Btn(tree, "← Back"));
        Assert.True(WaitFor(() => Router.CurrentPage == vm));
        Pump(100);
        page = Page(window);

        // Export writes every listed match into one page.
        Click(window, Btn(page, "Export HTML"));
        Assert.True(WaitFor(() => Directory.GetFiles(DataDir, $"CommonAncestors-*Anna {S}-*.html").Length == 1));
        var html = File.ReadAllText(Directory.GetFiles(DataDir, $"CommonAncestors-*Anna {S}-*.html")[0]);
        Assert.Contains("Bob", html);
        Assert.Contains("Carl", html);

        // Compare Trees on two ticked matches shows the shared ancestor with each match's path.
        foreach (var m in vm.Matches.ToList())
            Click(window, Row(page, m).GetVisualDescendants().OfType<CheckBox>().First());
        Assert.Equal(2, vm.SelectedForCompareCount);
        var shown = CompareResults(window, Btn(page, "Compare Trees"), vm);
        Assert.Contains("John Smith", shown);
        Assert.Contains("→ Peter Smith", shown);
        Assert.Contains("→ Jane Smith", shown);

        // Recompute finds the FTDNA kit's ancestor through the people registry and lists it.
        Assert.True(WaitFor(() => !MainViewModel.Instance.ComputeService.IsComputing, 30000));
        Find<ComboBox>(Page(window)).SelectedItem = vm.DnaKitOptions.First(k => k.Model.guid == ftd);
        Assert.True(WaitFor(() => vm.Status.StartsWith("No computed ancestors yet")), vm.Status);
        Click(window, Btn(Page(window), "Recompute Ancestors"));
        Assert.True(WaitFor(() => vm.Matches.Count == 1, 30000), vm.ComputeStatus);
        Assert.Equal("Adam Brown", vm.Matches[0].AncestorSummary);
        Assert.Single(Run(() => db.GetComputedAncestorsForKit(ftd)));
    }

    /// <summary>The program's dialogs, with the file picker the headless platform can't show answered by a made-up file.</summary>
    private sealed class PickFile(Avalonia.Visual host, string path) : DialogService(host), IDialogService
    {
        Task<string> IDialogService.OpenFileAsync(string title, string initialDirectory, params FileFilter[] filters) => Task.FromResult(path);
    }

    /// <summary>A GEDCOM file: child, father, and grandfather Otto Ward b. 1890.</summary>
    private static string Ged(string name, string child, string father)
    {
        var file = Path.Combine(DataDir, name + ".ged");
        File.WriteAllText(file, $"""
            0 HEAD
            0 @I1@ INDI
            1 NAME {child} /Ward/
            1 BIRT
            2 DATE 1950
            0 @I2@ INDI
            1 NAME {father} /Ward/
            1 SEX M
            1 BIRT
            2 DATE 1920
            0 @I3@ INDI
            1 NAME Otto /Ward/
            1 SEX M
            1 BIRT
            2 DATE 1890
            0 @F1@ FAM
            1 HUSB @I2@
            1 CHIL @I1@
            0 @F2@ FAM
            1 HUSB @I3@
            1 CHIL @I2@
            0 TRLR
            """);
        return file;
    }

    [AvaloniaFact]
    public void My_trees_uploads_assigns_unassigns_compares_and_deletes()
    {
        var window = SignedIn();
        string kit = "TK-" + S;
        var db = Seed(c => c.InsertAsync(new DNA_Kits { company = "FTDNA", guid = kit, name = "Tina " + S }));

        var vm = OpenPeopleTile<MyTreesViewModel>(window, "My Trees");
        var page = Page(window);
        Assert.True(WaitFor(() => !vm.IsLoading && vm.AvailableKits.Any(k => k.KitGuid == kit)), vm.Status);

        // Upload: each file is listed with its persons.
        foreach (var (name, child, parent) in new[] { ("Ward A " + S, "Ann", "Hugo"), ("Ward B " + S, "Ben", "Max") })
        {
            vm.DialogService = new PickFile(page, Ged(name, child, parent));
            Click(window, Btn(page, "Upload GEDCOM"));
            Assert.True(WaitFor(() => vm.FilteredTrees.Any(t => t.Name == name)), vm.ImportStatus);
        }
        var a = vm.FilteredTrees.First(t => t.Name == "Ward A " + S);
        Assert.Equal("3 persons", a.PersonCountDisplay);

        // Assign the tree to a ticked kit, then remove the assignment.
        Pump(100);
        Click(window, Row(page, a));
        Click(window, page.GetVisualDescendants().OfType<CheckBox>().First(x => x.Content as string == $"Tina {S} (FTDNA)"));
        Click(window, Btn(page, "Assign Selected Tree"));
        Assert.True(WaitFor(() => vm.FilteredTrees.Any(t => t.TreeId == a.TreeId && t.AssignedToKitName == $"Tina {S} (FTDNA)")), vm.Status);
        Pump(100);
        Click(window, Row(page, vm.FilteredTrees.First(t => t.TreeId == a.TreeId)));
        Click(window, Btn(page, "Remove Assignment"));
        Assert.True(WaitFor(() => vm.FilteredTrees.Any(t => t.TreeId == a.TreeId && !t.HasAssignment)), vm.Status);

        // Compare the two uploaded trees: their shared ancestor with each tree's path.
        Find<ComboBox>(page).SelectedItem = "GEDCOM";
        Pump(100);
        foreach (var t in vm.FilteredTrees.Where(t => !t.Name.StartsWith("Ward ") || !t.Name.EndsWith(S)).ToList())
            Click(window, Row(page, t).GetVisualDescendants().OfType<CheckBox>().First());
        var shown = CompareResults(window, Btn(page, "Compare Selected"), vm);
        Assert.Contains("Otto Ward", shown);
        Assert.Contains("→ Hugo Ward", shown);
        Assert.Contains("→ Max Ward", shown);
        Assert.True(WaitFor(() => !vm.IsLoading));

        // Delete removes the tree, its persons and its assignment to the kit from the list and the database.
        page = Page(window);
        a = vm.FilteredTrees.First(t => t.Name == "Ward A " + S);
        Run(async () => { await db.AssignTreeToKit(kit, "FTDNA", "GEDCOM", a.TreeId, null, null); return 0; });
        Click(window, Row(page, a).GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Delete"));
        Assert.True(WaitFor(() => !vm.FilteredTrees.Contains(a)), vm.Status);
        Assert.DoesNotContain(Run(() => db.GetGedcomTrees()), t => t.Id == a.TreeId);
        Assert.Equal(0, Run(() => db.GetGedcomPersonCount(a.TreeId)));
        Assert.Null(Run(() => db.GetTreeAssignmentForKit(kit)));
    }
}
