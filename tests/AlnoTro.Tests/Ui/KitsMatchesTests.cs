using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using AlnoTro.Sections.Common;
using AlnoTro.TemplatedControls;
using AlnoTro.TemplatedControls.ChromoGraph;
using AlnoTro.ViewModels;
using AlnoTro.ViewModels.Kits;
using AlnoTro.ViewModels.Kits.Matches;
using AlnoTro.Views;
using AlnoTro.Views.Kits;
using DatabaseCore;
using VitalElement.DataVirtualization.DataManagement;
using Xunit;
using static AlnoTro.Tests.Ui.UiSession;

namespace AlnoTro.Tests.Ui;

/// <summary>People › Kits and Autosomal › Matches on made-up Ancestry and FTDNA kits.</summary>
public class KitsMatchesTests
{
    [AvaloniaFact]
    public void Kits_list_surnames_names_trees_and_ancestors()
    {
        var window = Open();
        // Anonymising goes to a host that can't be reached: the real names stay.
        var (anon, token) = (AppSettings.Instance.Anon, AppSettings.Instance.Token);
        AppSettings.Instance.Anon = true;
        AppSettings.Instance.Token = "token";
        try
        {
            OpenTile(window, MainViewModel.Instance.Navigation.PeopleCommand, "Kits");
            Assert.True(WaitFor(() => Shows("Alice Kit") && Shows("Bob Kit")));
            Assert.NotNull(Visible<Button>(b => b.Content as string == "Last Updated"));
            Pump(300);
            Type("Company", "FTDNA");
            Assert.True(WaitFor(() => !Shows("Alice Kit") && Shows("Bob Kit")));
            Type("Company", "");
            Assert.True(WaitFor(() => Shows("Alice Kit")));

            // Kit → surnames → names → trees (Ancestry).
            Click(window, Visible<Button>(b => b.DataContext is KSKitViewModel k && k.Kit == "Alice Kit" && b.Command == k.SurnamesTappedCommand));
            Assert.True(WaitFor(() => Shows("Smith") && Shows("Jones")));
            Type("Surname", "smi");
            Assert.True(WaitFor(() => Shows("Smith") && !Shows("Jones")));
            Click(window, Visible<Button>(b => b.Content as string == "Smith"));
            Assert.True(WaitFor(() => Router.CurrentPage is KSNameSearchPage && Shows("John")));
            DoubleClick(window, Visible<TextBlock>(t => t.Text == "John"));
            Assert.True(WaitFor(() => Router.CurrentPage is KSTreeSearchPage && Shows("Carol Cousin") && Shows("Dan Distant")));

            // Back to the kit list, which still shows its kits; ancestors → trees (FTDNA).
            for (int i = 0; i < 3; i++) Router.BackAsync();
            Assert.True(WaitFor(() => Router.CurrentPage is KitListViewModel && Shows("Bob Kit")));
            Click(window, Visible<Button>(b => b.DataContext is KSKitViewModel k && k.Kit == "Bob Kit" && b.Command == k.AncestorsTappedCommand));
            Assert.True(WaitFor(() => Shows("Ann") && Shows("Tom")));
            Type("Filter All...", "ann");
            Assert.True(WaitFor(() => Shows("Ann") && !Shows("Tom")));
            DoubleClick(window, Visible<TextBlock>(t => t.Text == "Ann"));
            Assert.True(WaitFor(() => Router.CurrentPage is KSTreeSearchPage && Shows("Erin Ftmatch")));
        }
        finally
        {
            (AppSettings.Instance.Anon, AppSettings.Instance.Token) = (anon, token);
        }
    }

    [AvaloniaFact]
    public void Matches_kit_options_chromosome_browser_and_shared_cm()
    {
        var window = Open();
        Db(db => db.Connection.ExecuteAsync("update DNA_KitSummary set LastUpdated = '2020-01-01 00:00:00' where KitIdentifier = 'EK1'"));
        var old = new DateTime(2020, 1, 1).ToString("MMM d, yyyy h:mm tt");
        OpenTile(window, MainViewModel.Instance.Navigation.AutosomalCommand, "Matches");
        Assert.True(WaitFor(() => Router.CurrentPage is KitListViewModel && Shows("Alice Kit") && Shows(old)));

        // All summaries, then one kit's summary after it gained a match.
        Click(window, Visible<Button>(b => b.Content as string == "Update All"));
        Assert.True(WaitFor(() => !Shows(old) && Visible<Button>(b => b.Content as string == "Update All") == null));
        Db(db => db.Connection.InsertAsync(new FTDNA_Matches2 { eKit1 = "EK1", eKit2 = "FM3", Name = "Gus Ftmatch", totalCMf = 22 }));
        KitOption(window, "Bob Kit", "Recalculate");
        Assert.True(WaitFor(() => RowTexts("Bob Kit").Take(3).SequenceEqual(new[] { "FTDNA", "Bob Kit", "3" })));

        // Ancestry reports: the dialog's Run writes the CSV files.
        KitOption(window, "Alice Kit", "Run Reports");
        Assert.True(WaitFor(() => window.OwnedWindows.Count == 1));
        var dialog = window.OwnedWindows[0];
        Click(dialog, dialog.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Run"));
        var reports = new[] { "m", "ICW", "trees" }.Select(r => System.IO.Path.Combine(DataDir, $"Alice Kit_Ancestry_{r}.csv")).ToArray();
        Assert.True(WaitFor(() => Shows("Reports for 'Alice Kit' generated successfully")));
        Assert.All(reports, f => Assert.Contains("Carol Cousin", File.ReadAllText(f)));
        dialog.Close();

        // GDAT extract.
        KitOption(window, "Alice Kit", "Create GDAT extract");
        Assert.True(WaitFor(() => Shows("GDAT extract complete — files written to " + System.IO.Path.Combine(DataDir, "GDAT"))));
        Assert.Contains("Carol Cousin", string.Concat(Directory.GetFiles(System.IO.Path.Combine(DataDir, "GDAT"), "Alice Kit_*.csv").Select(File.ReadAllText)));

        // Picking a kit shows its matches; the filter panel narrows them.
        Click(window, Visible<TextBlock>(t => t.Text == "Bob Kit"));
        Assert.True(WaitFor(() => Router.CurrentPage is KSMatchSearchViewModel && Shows("Erin Ftmatch") && Shows("Frank Ftmatch") && Shows("Gus Ftmatch")));
        var matches = (KSMatchSearchViewModel)Router.CurrentPage;
        Click(window, Visible<Expander>(_ => true).GetVisualDescendants().OfType<Avalonia.Controls.Primitives.ToggleButton>().First());
        Type("Name", "erin");
        Assert.True(WaitFor(() => Shows("Erin Ftmatch") && !Shows("Frank Ftmatch") && !Shows("Gus Ftmatch")));
        // An actual relationship no match has (FTDNA's are empty here) hides them all; the filters go on working.
        Type("Actual Relationship", "cousin");
        Assert.True(WaitFor(() => !Shows("Erin Ftmatch")));
        Type("Actual Relationship", "");
        Assert.True(WaitFor(() => Shows("Erin Ftmatch") && !Shows("Frank Ftmatch")));

        // The shared-cM panel gets the browser stand-in, which can't load the page: its note shows.
        Click(window, Visible<Button>(b => b.Content as string == "View" && b.DataContext is Match m && m.Name == "Erin Ftmatch"));
        Assert.True(WaitFor(() => Shows("The shared cM page can't be shown here.")));
        Click(window, Visible<Button>(b => b.Command == matches.CloseSharedCm));

        // The chromosome browser draws the ticked match's two segments.
        Click(window, Visible<CheckBox>(c => c.DataContext is Match m && m.Name == "Erin Ftmatch"));
        var chromo = window.GetVisualDescendants().OfType<ChromoView>().First();
        Assert.True(WaitFor(() => chromo.IsEffectivelyVisible && chromo.Chart?.Names.Single().Text == "Erin Ftmatch"));
        Assert.True(WaitFor(() => chromo.GetVisualDescendants().OfType<LineView>().SelectMany(l => l.GetVisualDescendants().OfType<Rectangle>()).Count(r => r.Width > 0) == 2));

        // Compare takes the two ticked matches, not the first two shown.
        Type("Name", "");
        Assert.True(WaitFor(() => Shows("Frank Ftmatch") && Shows("Gus Ftmatch")));
        Click(window, Visible<CheckBox>(c => c.DataContext is Match m && m.Name == "Gus Ftmatch"));
        matches.CompareCommand.Execute(null);
        Assert.True(WaitFor(() => matches.Matches != null));
        Assert.Equal(new[] { "Erin Ftmatch", "Gus Ftmatch" }, matches.Matches.Select(m => m.Name).OrderBy(n => n));
    }

    /// <summary>The program's window, logged in (demo), with the made-up kits in its database.</summary>
    private static Window Open()
    {
        var window = OpenMainWindow("kits.db");
        SignInDemo(window);
        Db(async db =>
        {
            var c = db.Connection;
            if (await c.ExecuteScalarAsync<int>("select count(*) from DNA_Kits where guid = 'ANC-KIT-1'") > 0) return;
            await c.InsertAllAsync(new object[]
            {
                new DNA_Kits { company = "Ancestry", guid = "ANC-KIT-1", name = "Alice Kit" },
                new DNA_Kits { company = "FTDNA", guid = "EK1", name = "Bob Kit" },
                new Ancestry_matchGroups { testGuid = "ANC-KIT-1", matchGuid = "M-A1", matchTestDisplayName = "Carol Cousin", sharedCentimorgans = 410, sharedSegment = 12, groupName = "SECOND_COUSIN" },
                new Ancestry_matchGroups { testGuid = "ANC-KIT-1", matchGuid = "M-A2", matchTestDisplayName = "Dan Distant", sharedCentimorgans = 25, sharedSegment = 2, groupName = "DISTANT_COUSIN" },
                new Ancestry_matchTrees { matchid = "M-A1", surname = "Smith", given = "John", birthdate = "1850", personId = "P1" },
                new Ancestry_matchTrees { matchid = "M-A1", surname = "Jones", given = "Mary", birthdate = "1852", personId = "P2" },
                new Ancestry_matchTrees { matchid = "M-A2", surname = "Smith", given = "John", birthdate = "1850", personId = "P3" },
                new Ancestry_ICW { matchid = "M-A1", icwid = "M-A2", sharedCentimorgans = 20 },
                new FTDNA_Matches2 { eKit1 = "EK1", eKit2 = "FM1", Name = "Erin Ftmatch", totalCMf = 300, longestCentimorgansf = 50 },
                new FTDNA_Matches2 { eKit1 = "EK1", eKit2 = "FM2", Name = "Frank Ftmatch", totalCMf = 40, longestCentimorgansf = 20 },
                new FTDNA_Chromo2 { eKit1 = "EK1", eKit2 = "FM1", chromosome = 1, p1 = 1000000, p2 = 50000000, cmfloat = 50 },
                new FTDNA_Chromo2 { eKit1 = "EK1", eKit2 = "FM1", chromosome = 7, p1 = 2000000, p2 = 30000000, cmfloat = 30 },
                new FTDNA_Chromo2 { eKit1 = "EK1", eKit2 = "FM2", chromosome = 3, p1 = 5000000, p2 = 20000000, cmfloat = 20 },
                new FTDNA_ICW2 { eKitKit = "EK1", eKitMatch1 = "FM1", eKitMatch2 = "FM2" },
            });
            var tree = new DGTree { matchID = "FM1", source = "FTDNA" };
            await c.InsertAsync(tree);
            await c.InsertAllAsync(new[] { "Ann", "Tom" }.Select(g => new DGIndividual { treeid = tree.Id, surname = "Brown", given = g, source = "FTDNA" }));
            // As a gather does after its import.
            await db.UpdateKitSummary("Ancestry", "ANC-KIT-1");
            await db.UpdateKitSummary("FTDNA", "EK1");
        });
        return window;
    }

    /// <summary>Runs database work off the UI thread (its continuations would wait for it).</summary>
    private static void Db(Func<DBManager, Task> work) => Task.Run(async () =>
    {
        var db = new DBManager { ExportDir = DataDir };
        await db.InitDB(AppSettings.Instance.DBName, true);
        await work(db);
    }).GetAwaiter().GetResult();

    private static void OpenTile(Window window, System.Windows.Input.ICommand menu, string title)
    {
        menu.Execute(null);
        Assert.True(WaitFor(() => Router.CurrentPage is Control page && page.GetVisualDescendants().OfType<MenuPageItem>().Any(t => t.Title == title)));
        Pump(50);
        var tile = ((Control)Router.CurrentPage).GetVisualDescendants().OfType<MenuPageItem>().First(t => t.Title == title);
        tile.BringIntoView();
        Pump(50);
        Click(window, tile);
        // A tile may first show a notice; it is dismissed as a user would.
        WaitFor(() => Router.CurrentPage is KitListViewModel || window.OwnedWindows.Count > 0, 5000);
        foreach (var box in window.OwnedWindows.ToList()) box.Close();
    }

    /// <summary>Opens the kit's "…" menu and clicks the option.</summary>
    private static void KitOption(Window window, string kit, string option)
    {
        var more = Visible<Button>(b => b.DataContext is KSKitViewModel k && k.Kit == kit && b.Content as string == "…");
        Click(window, more);
        Pump(100);
        Click(window, ((MenuFlyout)more.Flyout).Items.OfType<MenuItem>().First(m => m.Header as string == option));
    }

    private static T Visible<T>(Func<T, bool> match) where T : Control
        => Lifetime.MainWindow.GetVisualDescendants().OfType<T>().FirstOrDefault(c => c.IsEffectivelyVisible && match(c));

    private static bool Shows(string text) => Visible<TextBlock>(t => t.Text == text) != null;

    private static void Type(string watermark, string text) => Visible<TextBox>(t => t.Watermark as string == watermark).Text = text;

    /// <summary>The texts of a kit's row in the kit list, column by column.</summary>
    private static IEnumerable<string> RowTexts(string kit) => Lifetime.MainWindow.GetVisualDescendants().OfType<TextBlock>()
        .Where(t => t.DataContext is DataItem<KSKitViewModel> d && d.Item.Kit == kit && t.Text != null).Select(t => t.Text);

    private static void DoubleClick(Window window, Control control)
    {
        window.UpdateLayout();
        var centre = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window).Value;
        window.MouseMove(centre);
        for (int i = 0; i < 2; i++)
        {
            window.MouseDown(centre, Avalonia.Input.MouseButton.Left);
            window.MouseUp(centre, Avalonia.Input.MouseButton.Left);
        }
        Pump();
    }
}
