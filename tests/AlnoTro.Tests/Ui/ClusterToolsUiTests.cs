using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using AlnoTro.ViewModels;
using AlnoTro.Views;
using DatabaseCore;
using Xunit;
using static AlnoTro.Tests.Ui.UiSession;

namespace AlnoTro.Tests.Ui;

/// <summary>
/// Autosomal › CMA, CLM and Shared Clustering on a made-up MyHeritage kit and FTDNA kit, each with two
/// groups of four matches that share with each other, segments and trees. Anonymising is on: its host
/// can't be reached, so the reports keep the real names.
/// </summary>
public class ClusterToolsUiTests : IDisposable
{
    private readonly (bool, string, string) _before = (AppSettings.Instance.Anon, AppSettings.Instance.Token, Environment.GetEnvironmentVariable("PATH"));

    public void Dispose()
    {
        (AppSettings.Instance.Anon, AppSettings.Instance.Token, _) = _before;
        Environment.SetEnvironmentVariable("PATH", _before.Item3);
    }

    [AvaloniaFact]
    public async Task CMA_from_the_database_and_from_csv_files()
    {
        var (window, opened) = await StartAsync();
        await Router.NavigateToAsync(new CMAPage());
        var page = (CMAPage)Router.CurrentPage;
        var kit = page.FindControl<ComboBox>("comboKit");
        Assert.True(WaitFor(() => kit.ItemCount == 3));
        Click(window, page.FindControl<ToggleSwitch>("ToggleSwitchHTML"));
        Click(window, page.FindControl<ToggleSwitch>("ToggleSwitchAncestors"));
        foreach (var (item, prefix, name) in new[] { ("(FTDNA) Fred", "CMA_Fred_", "Jones"), ("(MyHeritage) Tessa", "CMA_Tessa_", "Smith") })
        {
            kit.SelectedItem = item;
            Click(window, page.FindControl<Button>("btnGroup"));
            Assert.True(WaitFor(() => Opened(opened, prefix)), page.FindControl<TextBlock>("labelStatus").Text);
            Assert.Contains(name, File.ReadAllText(Opened(opened).Last()));
            Assert.True(File.Exists(Path.ChangeExtension(Opened(opened).Last(), ".xlsx")));
        }
        Assert.Contains("Name mq4", File.ReadAllText(Opened(opened).Last()));

        // Tessa's one tag, included, keeps only the tagged group.
        var grid = page.FindControl<TreeDataGrid>("DataGrid");
        Assert.True(WaitFor(() => grid.GetVisualDescendants().OfType<ToggleSwitch>().Count() == 2));
        Click(window, grid.GetVisualDescendants().OfType<ToggleSwitch>().Last());
        int runs = Opened(opened).Length;
        Click(window, page.FindControl<Button>("btnGroup"));
        Assert.True(WaitFor(() => Opened(opened).Length > runs), page.FindControl<TextBlock>("labelStatus").Text);
        Assert.Contains("Name mp4", File.ReadAllText(Opened(opened).Last()));
        Assert.DoesNotContain("Name mq4", File.ReadAllText(Opened(opened).Last()));

        // FTDNA's match, ICW and segment files, typed into the boxes the file entry shows.
        kit.SelectedItem = "FTDNA Match/ICW Files";
        page.FindControl<TextBox>("txtMatch").Text = Csv("Kit_m.csv", "ResultID2,Name,Shared_cM", id => $"{id},Csv {id},40");
        page.FindControl<TextBox>("txtICW").Text = Csv("Kit_ICW.csv", "Profile_KitID,Match_KitID", null);
        page.FindControl<TextBox>("txtChromo").Text = Csv("Kit_chromosomes.csv", "KitID,Chromosome,Start,End,cM,SNPS", id => id + ",5,1000,9000000,20,1500");
        Click(window, page.FindControl<Button>("btnGroup"));
        Assert.True(WaitFor(() => Opened(opened, "CMA_Kit_m_")), page.FindControl<TextBlock>("labelStatus").Text);
        Assert.Contains("Csv k3", File.ReadAllText(Opened(opened).Last()));
    }

    [AvaloniaFact]
    public async Task CLM_from_the_database_with_a_tag_and_from_csv_files()
    {
        var (window, opened) = await StartAsync();
        await Router.NavigateToAsync(new CLM3DPage());
        var page = (CLM3DPage)Router.CurrentPage;
        var vm = Clm3DViewModel.Instance;
        Assert.True(WaitFor(() => vm.DnaKitOptions.Any(k => k.Name == "(MyHeritage) Tessa")));
        page.GetVisualDescendants().OfType<ComboBox>().First().SelectedItem = vm.DnaKitOptions.First(k => k.Name == "(MyHeritage) Tessa");
        Assert.True(WaitFor(() => vm.TagCollection.Count == 1 && vm.GroupingOptionsVisible));
        var run = page.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Run Grouping");

        // Including the kit's one tag keeps only the tagged group.
        Assert.True(WaitFor(() => page.FindControl<TreeDataGrid>("DataGrid").GetVisualDescendants().OfType<ToggleSwitch>().Count() == 2));
        Click(window, page.FindControl<TreeDataGrid>("DataGrid").GetVisualDescendants().OfType<ToggleSwitch>().Last());
        Assert.True(vm.TagCollection[0].Include);
        Click(window, run);
        Assert.True(WaitFor(() => Opened(opened, "clm3d_Tessa_")), vm.Status);
        var html = File.ReadAllText(Opened(opened).Last());
        Assert.Contains("Name mp4", html);
        Assert.Contains("Smith", html);
        Assert.DoesNotContain("Name mq4", html);
        Assert.Single(Directory.GetFiles(DataDir, "clm3d_Tessa_*.xlsx"));

        // The tag weighting chosen shapes the clusters: ClusterFull gathers the tagged group around its tag first.
        Click(window, page.FindControl<TreeDataGrid>("DataGrid").GetVisualDescendants().OfType<ToggleSwitch>().Last());
        string Clusters(ElvoNo.CLM3D.TagWeightOption weight)
        {
            vm.SelectedTagWeightOption = weight;
            int runs = Opened(opened).Length;
            Click(window, run);
            Assert.True(WaitFor(() => Opened(opened).Length > runs), vm.Status);
            return File.ReadAllText(Path.ChangeExtension(Opened(opened).Last(), null) + "_clusters.csv");
        }
        Assert.NotEqual(Clusters(ElvoNo.CLM3D.TagWeightOption.None), Clusters(ElvoNo.CLM3D.TagWeightOption.ClusterFull));

        // FTDNA's match and ICW files, as the Browse buttons fill them in.
        vm.SelectedKit = vm.DnaKitOptions.First(k => k.Name == "FTDNA Match/ICW Files");
        Assert.True(WaitFor(() => vm.TagCollection.Count == 0 && vm.SelectFilesVisible));
        vm.MatchFile = Csv("Fam_m.csv", "ResultID2,Name,Shared_cM", id => $"{id},Csv {id},60");
        vm.IcwFile = Csv("Fam_ICW.csv", "Profile_KitID,Match_KitID", null);
        Click(window, run);
        Assert.True(WaitFor(() => Opened(opened, "clm3d_Fam_m_")), vm.Status);
        Assert.Contains("Csv k3", File.ReadAllText(Opened(opened).Last()));
    }

    [AvaloniaFact]
    public async Task Shared_clustering_runs_cancels_and_opens_the_output_folder()
    {
        var (window, opened) = await StartAsync();
        await Router.NavigateToAsync(new SharedClusteringPage());
        var page = (SharedClusteringPage)Router.CurrentPage;
        var vm = SharedClusteringViewModel.Instance;
        Assert.True(WaitFor(() => vm.DnaKitOptions.Any(k => k.Name == "(FTDNA) Fred")));
        page.GetVisualDescendants().OfType<ComboBox>().First().SelectedItem = vm.DnaKitOptions.First(k => k.Name == "(FTDNA) Fred");
        Button Button(string text) => page.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == text);
        Click(window, page.GetVisualDescendants().OfType<ToggleSwitch>().ElementAt(2));   // Save Excel
        Click(window, Button("Run Clustering"));
        Assert.True(WaitFor(() => Opened(opened, "SharedClustering-(FTDNA) Fred-")), vm.Status);
        Assert.StartsWith("Complete!", vm.Status);
        Assert.Contains("Name fq4", File.ReadAllText(Opened(opened).Last()));
        Assert.Single(Directory.GetFiles(DataDir, "SharedClustering-(FTDNA) Fred-*.xlsx"));

        // Cancel, shown in Run's place and pressed while the run waits for the database, stops it.
        Button("Run Clustering").Command.Execute(null);
        window.UpdateLayout();
        Assert.True(Button("Cancel").IsEffectivelyVisible && Button("Cancel").IsEffectivelyEnabled);
        Button("Cancel").Command.Execute(null);
        Assert.True(WaitFor(() => vm.Status == "Clustering cancelled." && !vm.IsRunning), vm.Status);

        Click(window, Button("Open Output Folder"));
        Assert.True(WaitFor(() => Opened(opened).Contains(DataDir)));
        // With no opener on the machine, the button does nothing.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(DataDir, "csv"));
        Click(window, Button("Open Output Folder"));
    }

    /// <summary>A made-up CSV of three matches k1..k3 (or, with no row maker, of each pair of them) in a folder of its own.</summary>
    private static string Csv(string name, string header, Func<string, string> row)
    {
        var ids = new[] { "k1", "k2", "k3" };
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(DataDir, "csv")).FullName, name);
        File.WriteAllLines(path, (row == null ? ids.SelectMany(a => ids.Where(b => b != a).Select(b => a + "," + b)) : ids.Select(row)).Prepend(header));
        return path;
    }

    private static bool Opened(string log, string prefix) => Opened(log).Any(f => Path.GetFileName(f).StartsWith(prefix));
    private static string[] Opened(string log) => File.Exists(log) ? File.ReadAllLines(log) : new string[0];

    /// <summary>Signs in with the demo login, seeds the database once, and installs an opener that records what it opens.</summary>
    private static async Task<(Window, string)> StartAsync()
    {
        var window = OpenMainWindow("tools.db");
        SignInDemo(window);
        AppSettings.Instance.Anon = true;
        AppSettings.Instance.Token = "token";
        if (!_seeded) await SeedAsync();
        _seeded = true;
        var bin = Path.Combine(DataDir, "opener");
        Directory.CreateDirectory(bin);
        var log = Path.Combine(bin, "opened.txt");
        File.Delete(log);
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{log}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        return (window, log);
    }

    private static bool _seeded;

    private static async Task SeedAsync()
    {
        var db = new DBManager { ExportDir = DataDir };
        Assert.True(await db.InitDB(AppSettings.Instance.DBName, true));
        await db.InsertItem(new DNA_Kits { company = "MyHeritage", guid = "dnakit-77", name = "Tessa" });
        await db.InsertItem(new DNA_Kits { company = "FTDNA", guid = "fred-guid", id3 = "E77", name = "Fred" });
        await db.InsertItem(new DNA_KitSummary { KitIdentifier = "D-77", Company = "MyHeritage", KitName = "Tessa", MatchCount = 8, ICWCount = 24 });
        await db.InsertItem(new DNA_KitSummary { KitIdentifier = "E77", Company = "FTDNA", KitName = "Fred", MatchCount = 8, ICWCount = 24 });
        int cm = 90;
        foreach (var g in new[] { "p", "q" })
            for (int i = 1; i <= 4; i++, cm--)
            {
                string m = "m" + g + i, f = "f" + g + i;
                await db.InsertItem(new MH_Match { testid = "D-77", matchid = m, name = "Name " + m, totalCM = cm, tree_url = "https://example.test/t/" + m, num_segments = 2 });
                await db.InsertItem(new FTDNA_Matches2 { eKit1 = "E77", eKit2 = f, Name = "Name " + f, totalCMf = cm, familyTreeUrl = i == 1 ? "https://tree.familytreedna.com/?sharedView=" + f : null });
                await db.InsertItem(new MH_Chromo { guid1 = "D-77", guid2 = m, chromosome = g == "p" ? 3 : 9, start = i * 1_000_000, end = 20_000_000, cm = 30, snps = 3000 });
                await db.InsertItem(new FTDNA_Chromo2 { eKit1 = "E77", eKit2 = f, chromosome = g == "p" ? 3 : 9, p1 = i * 1_000_000, p2 = 20_000_000, cmfloat = 30, snpsI = 3000 });
                if (g == "p") await db.InsertItem(new DNA_Tag { company = "MyHeritage", testguid = "D-77", matchguid = m, name = "Paternal" });
                for (int j = 1; j <= 4; j++)
                    if (i != j)
                    {
                        await db.InsertItem(new MH_ICW { id1 = m, id2 = "m" + g + j, totalCM = 12, triSegments = 2 });
                        await db.InsertItem(new FTDNA_ICW2 { eKitKit = "E77", eKitMatch1 = f, eKitMatch2 = "f" + g + j });
                    }
            }
        var mhTree = new MH_Tree { treeurl = "https://example.test/t/mp1" };
        await db.InsertItem(mhTree);
        await db.InsertItem(new MH_Ancestors { treeid = mhTree.Id, matchid = "mp1", given = "John", surname = "Smith", birthdate = "1850", relid = "8", personId = "mp1-p" });
        var ftTree = new DGTree { treeid = "fp1", source = "FTDNA" };
        await db.InsertItem(ftTree);
        await db.InsertItem(new DGIndividual { treeid = ftTree.Id, given = "Mary", surname = "Jones", birthdate = "1860", relid = "9", personId = "fp1-p", source = "FTDNA" });
        await db.CloseDB();
    }
}
