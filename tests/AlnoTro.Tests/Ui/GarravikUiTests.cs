using System.Reactive;
using System.Reactive.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AlnoTro.Controls;
using AlnoTro.ViewModels;
using AlnoTro.Views;
using DatabaseCore;
using ReactiveUI;
using Xunit;
using static AlnoTro.Tests.Ui.UiSession;

namespace AlnoTro.Tests.Ui;

/// <summary>Autosomal › Garravik Cluster on a made-up MyHeritage kit with two groups of matches.</summary>
public class GarravikUiTests
{
    [AvaloniaFact]
    public async Task Run_navigate_click_export_and_pop_out()
    {
        var window = OpenMainWindow("garravik.db");
        await SeedAsync();
        AppSettings.Instance.UserLevel = "Gold";
        // The desktop's file opener stands in as a program that does nothing.
        var bin = Path.Combine(DataDir, "bin");
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\nexit 0\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

        await Router.NavigateToAsync(new GarravikClusterPage());
        var page = (GarravikClusterPage)Router.CurrentPage;
        var vm = GarravikClusterViewModel.Instance;
        Assert.True(WaitFor(() => vm.SelectedKit != null));

        foreach (var method in new[] { 1, 0 })   // Hierarchical, Threshold (WIC, the default)
        {
            vm.SelectedClusteringMethodOption = vm.ClusteringMethodOptions[method];
            await ((ReactiveCommand<Unit, Unit>)vm.RunClusteringCommand).Execute().ToTask();
            WaitFor(() => !vm.IsEnrichingAncestors && !vm.IsEnrichingTrees);
            Assert.Equal(2, vm.ClusterNavItems.Count);
            Assert.Equal(8, vm.ClusterMembers.Count);
            Assert.Contains(vm.AllAncestorItems, a => a.Surname == "Smith" && a.MatchCount == 2);
        }

        (int, int)? zoom = null;
        vm.ZoomToRegionRequested += (s, e) => zoom = (s, e);
        vm.SelectedNavCluster = vm.ClusterNavItems[1];
        Assert.Equal((vm.ClusterNavItems[1].StartIndex, vm.ClusterNavItems[1].EndIndex), zoom);
        vm.FitToViewCommand.Execute(null);
        Pump(50);

        // A click on the cell of a1 and a2 draws the pair's chromosome chart.
        var heat = page.FindControl<HeatmapControl>("HeatmapView");
        var r = vm.ClusterResult;
        int Pos(string id) => r.OrderedLeaves.FindIndex(l => r.MatchesByIndex[l.Index].Match.TestGuid == id);
        int n = r.OrderedLeaves.Count;
        double scale = Math.Min((heat.Bounds.Width - 220) / n, heat.Bounds.Height / n);
        var pt = heat.TranslatePoint(new Point(220 + (Pos("a2") + 0.5) * scale, (Pos("a1") + 0.5) * scale), window).Value;
        window.MouseMove(pt);
        window.MouseDown(pt, MouseButton.Left);
        window.MouseUp(pt, MouseButton.Left);
        Pump();
        Assert.NotNull(vm.ChromoChart);
        Assert.Equal("Comparing: Name a1 vs Name a2", vm.ChromoMatchInfo);

        await ((ReactiveCommand<Unit, Unit>)vm.ExportHtmlCommand).Execute().ToTask();
        await ((ReactiveCommand<Unit, Unit>)vm.ExportExcelCommand).Execute().ToTask();
        // The Threshold result's cluster table lists its matches.
        Assert.Contains("Name a1", File.ReadAllText(Assert.Single(Directory.GetFiles(DataDir, "GarravikClustering-*.html"))));
        Assert.Single(Directory.GetFiles(DataDir, "GarravikClustering-*.xlsx"));

        var popOut = page.FindControl<Button>("PopOutButton");
        popOut.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Pump();
        Assert.True(page.FindControl<Border>("PoppedOutPlaceholder").IsVisible);
        popOut.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Pump();
        Assert.True(page.FindControl<Border>("HeatmapBorder").IsVisible);

        // A page the user has left no longer follows the view model; shown again, it does.
        var setup = page.FindControl<Expander>("SetupExpander");
        async Task ShowAndRun(Func<Task> navigate)
        {
            vm.SelectedKit = null;
            await navigate();
            Assert.True(WaitFor(() => vm.SelectedKit != null));   // the shown page has loaded
            setup.IsExpanded = true;
            await ((ReactiveCommand<Unit, Unit>)vm.RunClusteringCommand).Execute().ToTask();
            WaitFor(() => !vm.IsEnrichingAncestors && !vm.IsEnrichingTrees);
        }
        await ShowAndRun(() => Router.NavigateToAsync(new GarravikClusterPage()));
        Assert.True(setup.IsExpanded);
        await ShowAndRun(() => Router.BackAsync());
        Assert.False(setup.IsExpanded);
    }

    private static async Task SeedAsync()
    {
        var db = new DBManager { ExportDir = DataDir };
        Assert.True(await db.InitDB(AppSettings.Instance.DBName, true));
        await db.InsertItem(new DNA_Kits { company = "MyHeritage", guid = "dnakit-1", name = "Me" });
        await db.InsertItem(new DNA_KitSummary { KitIdentifier = "D-1", Company = "MyHeritage", KitName = "Me", MatchCount = 9, ICWCount = 24, ChromosomeCount = 3, AncestorCount = 3 });
        int cm = 90;
        foreach (var g in new[] { "a", "b" })
            for (int i = 1; i <= 4; i++)
            {
                await db.InsertItem(new MH_Match { testid = "D-1", matchid = g + i, name = "Name " + g + i, totalCM = cm--, tree_url = "https://example.test/t/" + g + i, num_segments = 3 });
                for (int j = 1; j <= 4; j++)
                    if (i != j) await db.InsertItem(new MH_ICW { id1 = g + i, id2 = g + j, totalCM = 12, triSegments = 2 });
            }
        await db.InsertItem(new MH_Chromo { guid1 = "D-1", guid2 = "a1", chromosome = 7, start = 1_000_000, end = 5_000_000, cm = 9, snps = 900 });
        await db.InsertItem(new MH_Chromo { guid1 = "D-1", guid2 = "a2", chromosome = 7, start = 3_000_000, end = 8_000_000, cm = 8, snps = 800 });
        foreach (var match in new[] { "a1", "a3" })
        {
            var t = new MH_Tree { treeurl = "https://example.test/t/" + match };
            await db.InsertItem(t);
            await db.InsertItem(new MH_Ancestors { treeid = t.Id, matchid = match, given = "John", surname = "Smith", birthdate = "1850", relid = "8", personId = match + "-p" });
        }
        await db.CloseDB();
    }
}
