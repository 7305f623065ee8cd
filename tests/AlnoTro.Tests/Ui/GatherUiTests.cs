using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using AlnoTro.Behaviors;
using AlnoTro.TemplatedControls;
using AlnoTro.ViewModels;
using AlnoTro.ViewModels.Gather;
using AlnoTro.ViewModels.Kits;
using AlnoTro.Views;
using DatabaseCore;
using DNAParse.Gather;
using DotNetBrowser.Navigation;
using DotNetBrowser.Net;
using VitalElement.DataVirtualization.DataManagement;
using Xunit;
using static AlnoTro.Tests.Ui.UiSession;

namespace AlnoTro.Tests.Ui;

/// <summary>
/// The Gather screens up to the vendor site: each page opened from its tile, its gatherer fed
/// made-up responses where the program hands them over; what must reach the site fails cleanly.
/// </summary>
public class GatherUiTests
{
    /// <summary>The main window, signed in with the program's demo login (again, if the settings were replaced since).</summary>
    private static Window SignedIn()
    {
        var window = OpenMainWindow("gather.db");
        // This test's own database, made as the program makes a new one; the program's shared
        // database follows the settings, as after a change on the Settings page.
        var db = new DBManager { ExportDir = DataDir };
        Assert.True(Run(db.InitDB("gather.db", true)));
        Run(db.CloseDB().ContinueWith(_ => true));
        Services.Database.Reset();
        if (Router.CurrentPage is not OptionPage && AppSettings.Instance.UserLevel != "Angel")
        {
            MainViewModel.Instance.Navigation.LogoutCommand.Execute(null);
            Assert.True(WaitFor(() => Router.CurrentPage is OptionPage));
        }
        SignInDemo(window);
        return window;
    }

    /// <summary>Opens a menu and taps the tile with this title; notices it shows are dismissed.</summary>
    private static object OpenTile(Window window, System.Windows.Input.ICommand menu, string title, bool dismiss = true)
    {
        menu.Execute(null);
        Assert.True(WaitFor(() => Router.CurrentPage is GatherPage or PeoplePage or AutosomalPage or DataPage));
        Pump(50);
        var tile = ((Control)Router.CurrentPage).GetVisualDescendants().OfType<MenuPageItem>().First(t => t.Title == title);
        tile.BringIntoView();
        Pump(50);
        var menuPage = Router.CurrentPage;
        Click(window, tile);
        WaitFor(() => Router.CurrentPage != menuPage || window.OwnedWindows.Count > 0, 5000);
        if (dismiss)
            foreach (var box in window.OwnedWindows.ToList()) box.Close();
        WaitFor(() => Router.CurrentPage != menuPage, 5000);
        return Router.CurrentPage;
    }

    private static void Press(Button button) => button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

    private static Button ButtonNamed(Control page, string content) => page.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == content);

    private static object Field(object o, string name) => o.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(o);

    private static void SetField(object o, string name, object value) => o.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(o, value);

    /// <summary>The browser a gather page keeps under its id, and the network all the program's browsers share.</summary>
    private static (OfflineNavigation, OfflineNetwork) Site(string browserId)
    {
        var browser = BrowserManager.Instance.GetOrCreateBrowser(browserId);
        return ((OfflineNavigation)browser.Navigation, (OfflineNetwork)browser.Engine.Profiles.Single(p => p.Name == "AlnoTro").Network);
    }

    private static void Respond(OfflineNetwork network, string url, string json) =>
        network.SimulateResponse(url, 200, "application/json", Encoding.UTF8.GetBytes(json));

    private static async Task<DBManager> Db() => await Services.Database.Get();

    private static T Run<T>(Task<T> task)
    {
        Assert.True(WaitFor(() => task.IsCompleted));
        return task.Result;
    }

    /// <summary>The settings file as the program reads it at its next start.</summary>
    private static AppSettings Saved() => Newtonsoft.Json.JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(AppSettings.SettingsFile));

    /// <summary>The kits People › Kits lists, as "Company Kit Matches".</summary>
    private static List<string> KitsShown(Window window)
    {
        var list = Assert.IsType<Sections.Common.KitListViewModel>(OpenTile(window, MainViewModel.Instance.Navigation.PeopleCommand, "Kits"));
        List<KSKitViewModel> kits() => list.Kits.Source.Items.Cast<IDataItem>().Select(x => x.Item).OfType<KSKitViewModel>().ToList();
        Assert.True(WaitFor(() => !list.Kits.IsLoading));
        // The list reads the kit summaries; Update All brings them up to date, as the page offers.
        list.UpdateAllCommand.Execute().Subscribe();
        Assert.True(WaitFor(() => !list.IsUpdating && !list.Kits.IsLoading && kits().Count > 0));
        return kits().Select(k => $"{k.Company} {k.Model.KitIdentifier} {k.Matches}").ToList();
    }

    /// <summary>Autosomal › Matches: its kit list, once it lists this kit.</summary>
    private static (Sections.Common.KitListViewModel, DataItem<KSKitViewModel>) MatchesKitList(Window window, string kit)
    {
        var list = Assert.IsType<Sections.Common.KitListViewModel>(OpenTile(window, MainViewModel.Instance.Navigation.AutosomalCommand, "Matches"));
        DataItem<KSKitViewModel> item() => list.Kits.Source.Items.OfType<DataItem<KSKitViewModel>>().FirstOrDefault(k => k.Item.Model.KitIdentifier == kit);
        Assert.True(WaitFor(() => item() != null));
        return (list, item());
    }

    /// <summary>The matches Autosomal › Matches shows for a kit picked from its list.</summary>
    private static List<string> MatchesShown(Window window, string kit)
    {
        var (list, item) = MatchesKitList(window, kit);
        list.SelectedKit = item;
        Assert.True(WaitFor(() => Router.CurrentPage is ViewModels.Kits.Matches.KSMatchSearchViewModel));
        var matches = (ViewModels.Kits.Matches.KSMatchSearchViewModel)Router.CurrentPage;
        WaitFor(() => matches.Items.Count > 0);
        return matches.Items.Select(m => $"{m.Id} {m.MatchId} {m.Name} {m.SharedCM}").ToList();
    }

    /// <summary>Serves one made-up file once on a loopback port; returns its address.</summary>
    private static string ServeOnce(byte[] body)
    {
        int port;
        using (var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0)) { probe.Start(); port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        var server = new System.Net.HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
            server.Close();
        });
        return $"http://127.0.0.1:{port}/AutoSegment.zip";
    }

    /// <summary>The gatherer the FTDNA page made at Login.</summary>
    private static DNAParse.GatherFTDNA Gatherer(Views.Gather.FTDNAGatherPage page) => (DNAParse.GatherFTDNA)typeof(Views.Gather.FTDNAGatherPage)
        .GetField("dc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(page);

    /// <summary>The kit a signed-in account lists (the site can't be reached to list it): in the gatherer and the profile box.</summary>
    private static void ChooseKit(Views.Gather.FTDNAGatherPage page, string name, string guid)
    {
        Gatherer(page).pil.Add(new ProfileItem { name = name, guid = guid, source = "FTDNA" });
        page.profileList = Gatherer(page).pil.ToList();
        var profile = Find<ComboBox>(page, "comboProfile");
        profile.ItemsSource = new[] { name };
        profile.SelectedIndex = 0;
    }

    private const string AncKit = "21111111-2222-3333-4444-555555555555";
    private const string AncM1 = "A1AAAAAA-0000-0000-0000-000000000001";

    [AvaloniaFact]
    public void Ancestry_browser_gathers_responses_into_the_database_and_runs_reports()
    {
        var window = SignedIn();
        var vm = Assert.IsType<BrowserPageViewModel>(OpenTile(window, MainViewModel.Instance.Navigation.GatherCommand, "Ancestry Browser"));
        Assert.True(WaitFor(() => vm.BrowserService != null));
        var (nav, network) = Site("default");

        // Options are saved as they change.
        vm.GatherDelayInSeconds = 2;
        vm.Ethnicity = true;
        Assert.Contains("\"GatherDelayInSeconds\": 2", File.ReadAllText(AppSettings.SettingsFile));

        // The processor works on the database in use (the page may have been opened on another);
        // then the signed-in site's answers.
        Assert.True(WaitFor(() => ((AncestryProcessor)vm.SelectedSource.Model).DatabasePath?.EndsWith("gather.db") == true && vm.Status.Contains("Logged out")), vm.Status);
        nav.SimulatePageLoad($"https://www.ancestry.com/dna/matches/{AncKit}/list?sortBy=RELATIONSHIP");
        Respond(network, "https://www.ancestry.com/dna/insights/api/dnaSubnav/tests", "{}");
        Assert.True(WaitFor(() => vm.Status.Contains("Ready!")), vm.Status);

        vm.GatherCommand.Execute(null);
        Assert.True(WaitFor(() => vm.IsRunning && vm.GatherButtonText == "Stop"), vm.Status);

        Respond(network, $"https://www.ancestry.com/discoveryui-matches/parents/list/api/matchList/{AncKit}?currentPage=1&itemsPerPage=50",
            $@"{{""currentPage"":1,""totalPages"":2,""isLastPage"":false,""matchList"":[
                {{""sampleId"":""{AncM1}"",""relationship"":{{""sharedCentimorgans"":250.5,""numSharedSegments"":12,""meiosis"":5}}}}]}}");
        // The page reached is saved as the resume point.
        Assert.True(WaitFor(() => AppSettings.Instance.ALastGatherPage == 1 && AppSettings.Instance.ALastGatherKitGuid == AncKit.ToLower()), AppSettings.Instance.ALastGatherKitGuid);

        vm.GatherCommand.Execute(null);
        Assert.True(WaitFor(() => !vm.IsRunning && vm.GatherButtonText == "Gather"));
        Assert.True(WaitFor(() => vm.CanContinue), vm.Status + " / " + vm.FilterInfo);
        vm.ContinueCommand.Execute(null);
        Assert.True(WaitFor(() => vm.IsRunning), vm.Status);
        vm.GatherCommand.Execute(null);

        Assert.Contains($"Ancestry {AncKit} 1", KitsShown(window));
        Assert.Contains(MatchesShown(window, AncKit), m => m.Contains(AncM1, StringComparison.OrdinalIgnoreCase));

        // Run Reports opens its dialog; Run writes the kit's CSVs.
        OpenTile(window, MainViewModel.Instance.Navigation.GatherCommand, "Ancestry Browser");
        Assert.True(WaitFor(() => vm.CurrentKit?.KitIdentifier == AncKit));
        vm.RunReports.Execute().Subscribe();
        Assert.True(WaitFor(() => window.OwnedWindows.Count == 1));
        var dialog = window.OwnedWindows[0];
        // The dialog sizes to its content before it takes clicks.
        dialog.UpdateLayout();
        Pump(300);
        Click(dialog, Find<Zafiro.Avalonia.Controls.StoppableControl>(dialog));
        Assert.True(WaitFor(() => File.Exists(Path.Combine(DataDir, vm.CurrentKit.KitName + "_Ancestry_m.csv"))), string.Join(",", Directory.GetFiles(DataDir)));
        Assert.Contains(AncM1, File.ReadAllText(Path.Combine(DataDir, vm.CurrentKit.KitName + "_Ancestry_m.csv")), StringComparison.OrdinalIgnoreCase);
        dialog.Close();
    }

    [AvaloniaFact]
    public void Ftdna_credentials_login_two_factor_stats_report_and_reset()
    {
        var window = SignedIn();
        var page = Assert.IsType<Views.Gather.FTDNAGatherPage>(OpenTile(window, MainViewModel.Instance.Navigation.GatherCommand, "Family Tree DNA"));
        var editor = page.ViewModel.CredentialsEditor;

        // The credentials editor adds, edits and deletes; each change is saved.
        editor.NewCredential.Name = "Ann";
        editor.NewCredential.Username = "B111111";
        editor.NewCredential.Password = "pw1";
        editor.New.Execute().Subscribe();
        // The next, empty entry can't be added until it is filled in.
        Assert.True(WaitFor(() => !((System.Windows.Input.ICommand)editor.New).CanExecute(null)));
        editor.NewCredential.Username = "B222222";
        editor.NewCredential.Password = "pw2";
        editor.New.Execute().Subscribe();
        Assert.Equal(2, Saved().Credentials.Count(c => c.Company == "FTDNA" && c.Username is "B111111" or "B222222"));
        editor.SelectedCredential = editor.Credentials.First(c => c.Username == "B111111");
        Pump();
        editor.EditingCredential.Name = "Ann Smith";
        editor.Edit.Execute().Subscribe();
        Pump();
        Assert.Contains(Saved().Credentials, c => c.Company == "FTDNA" && c.Username == "B111111" && c.Name == "Ann Smith");
        editor.SelectedCredential = editor.Credentials.First(c => c.Username == "B222222");
        editor.Delete.Execute().Subscribe();
        Pump();
        Assert.DoesNotContain(Saved().Credentials, c => c.Username == "B222222");

        // Login goes to the site, which can't be reached: the gatherer's error shows.
        editor.SelectedCredential = editor.Credentials.Single(c => c.Username == "B111111");
        Pump();
        var status = Find<TextBlock>(page, "labelStatus");
        var login = page.GetVisualDescendants().OfType<Button>().First(b => (b.Content as string ?? "").StartsWith("Login as"));
        Click(window, login);
        Assert.True(WaitFor(() => status.Text.Contains("could not be reached"), 60000), status.Text);

        // The two-factor prompt the page gives the gatherer asks for the code and returns it.
        var code = Gatherer(page).TwoFactorPromptAsync(new DNAParse.FtdnaTwoFactorChallenge { VerificationCodeEmail = "a***@example.com" }, CancellationToken.None);
        Assert.True(WaitFor(() => window.OwnedWindows.OfType<Views.Gather.FtdnaTwoFactorDialog>().Any()));
        var prompt = window.OwnedWindows.OfType<Views.Gather.FtdnaTwoFactorDialog>().Single();
        Assert.Contains("a***@example.com", Find<TextBlock>(prompt, "MessageText").Text);
        Find<TextBox>(prompt, "CodeBox").Text = " 654321 ";
        prompt.UpdateLayout();
        Pump(200);
        Click(prompt, Find<Button>(prompt, "OkButton"));
        Assert.Equal("654321", Run(code));

        // Stats, Report and Reset on the kit's rows.
        var db = Run(Db());
        Run(db.Connection.InsertAllAsync(new object[]
        {
            new FTDNA_Matches2 { eKit1 = "FTK1", eKit2 = "FTM1", Name = "Bob Jones", totalCM = "80", totalCMf = 80 },
            new FTDNA_Matches2 { eKit1 = "FTK1", eKit2 = "FTM2", Name = "Cy Hill", totalCM = "40", totalCMf = 40 },
            new FTDNA_ICW2 { eKitKit = "FTK1", eKitMatch1 = "FTM1", eKitMatch2 = "FTM2" },
            new FTDNA_ICW2 { eKitKit = "FTK1", eKitMatch1 = "FTM2", eKitMatch2 = "FTM1" },
        }));
        ChooseKit(page, "Kit One", "FTK1");
        Assert.True(WaitFor(() => page.ks.Any(k => k.name == "Matches" && k.size == "2") && page.ks.Any(k => k.name == "ICW" && k.size == "2")));

        Press(Find<Button>(page, "buttonRunReport"));
        Assert.True(WaitFor(() => status.Text == "Finished creating FTDNA reports."), status.Text);
        Assert.Contains("FTM2", File.ReadAllText(Path.Combine(DataDir, "Kit One_FTDNA_m.csv")));
        Assert.Contains("Cy Hill", File.ReadAllText(Path.Combine(DataDir, "Kit One_FTDNA_ICW.csv")));

        Press(Find<Button>(page, "buttonResetICW"));
        Assert.True(WaitFor(() => Run(db.Connection.ExecuteScalarAsync<int>("select count(*) from FTDNA_ICW2 where eKitKit = ?", "FTK1")) == 0));
        Assert.Equal(2, Run(db.Connection.ExecuteScalarAsync<int>("select count(*) from FTDNA_Matches2 where eKit1 = ?", "FTK1")));

        // FTDNA Browser: its notice first, then its page; a signed-in page's match list lands in the database.
        OpenTile(window, MainViewModel.Instance.Navigation.GatherCommand, "FTDNA Browser", dismiss: false);
        var notice = Assert.Single(window.OwnedWindows);
        Assert.Equal("Coming Soon", notice.Title);
        notice.Close();
        var browserPage = Assert.IsType<Views.Gather.FTDNABrowserPage>(WaitFor(() => Router.CurrentPage is Views.Gather.FTDNABrowserPage) ? Router.CurrentPage : null);
        var browserStatus = browserPage.FindControl<TextBlock>("labelStatus");
        Press(ButtonNamed(browserPage, "Web Login"));
        Assert.True(WaitFor(() => browserStatus.Text == "Navigating to FTDNA sign-in..."), browserStatus.Text);
        var (ftNav, ftNetwork) = Site("ftdna-browser");
        ftNav.SimulatePageLoad("https://www.familytreedna.com/my/family-finder/matches?ekit=FTK9");
        Assert.True(WaitFor(() => browserStatus.Text == "Kit detected: FTK9"), browserStatus.Text);
        Respond(ftNetwork, "https://www.familytreedna.com/my/familyfinder/matches/search?ekit=FTK9",
            "{\"totalCount\":1,\"matches\":[{\"eKit\":\"FTM9\",\"name\":\"Amy Lee\",\"sharedDna\":88.5,\"longestBlock\":30}]}");
        Assert.True(WaitFor(() => browserStatus.Text == "Captured: 1 matches"), browserStatus.Text);
        Assert.Equal("Amy Lee", Run(db.Connection.ExecuteScalarAsync<string>("select Name from FTDNA_Matches2 where eKit1 = ? and eKit2 = ?", "FTK9", "FTM9")));
        // A character split across two chunks of a reply is stored whole.
        var reply = Encoding.UTF8.GetBytes("{\"totalCount\":1,\"matches\":[{\"eKit\":\"FTM8\",\"name\":\"Amélie Ng\",\"sharedDna\":40,\"longestBlock\":12}]}");
        int cut = Array.IndexOf(reply, (byte)0xA9);
        const string search = "https://www.familytreedna.com/my/familyfinder/matches/search?ekit=FTK9&page=2";
        ftNetwork.RaiseResponseBytesReceived(search, "application/json", reply[..cut]);
        ftNetwork.RaiseResponseBytesReceived(search, "application/json", reply[cut..]);
        ftNetwork.RaiseRequestCompleted(search, 200);
        Assert.True(WaitFor(() => Run(db.Connection.ExecuteScalarAsync<string>("select Name from FTDNA_Matches2 where eKit2 = ?", "FTM8")) == "Amélie Ng"));

        // Its ICW Clear empties the detected kit's shared matches.
        Run(db.Connection.InsertAsync(new FTDNA_ICW2 { eKitKit = "FTK9", eKitMatch1 = "FTM9", eKitMatch2 = "FTM8" }));
        Press(browserPage.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Clear" && b.Classes.Contains("ICW")));
        Assert.True(WaitFor(() => Run(db.Connection.ExecuteScalarAsync<int>("select count(*) from FTDNA_ICW2 where eKitKit = ?", "FTK9")) == 0));
    }

    [AvaloniaFact]
    public void MeAnd23_relatives_from_the_site_land_in_kits_and_matches_and_the_report()
    {
        var window = SignedIn();
        var page = Assert.IsType<Views.Gather.MeAnd23GatherPage>(OpenTile(window, MainViewModel.Instance.Navigation.GatherCommand, "23andMe"));
        var status = page.FindControl<TextBlock>("labelStatus");
        Press(ButtonNamed(page, "Web Login"));
        Assert.True(WaitFor(() => Field(page, "_mel") != null));
        var (_, network) = Site("23andme");

        // The profile the signed-in page names (read from its document, which the stand-in has
        // none of); choosing it switches the site to it and waits for its relatives list.
        var profiles = new List<ProfileItem> { new ProfileItem { guid = "a23a23", name = "Ann Li" } };
        SetField(page, "_profileList", profiles);
        var combo = page.FindControl<ComboBox>("comboProfile");
        combo.ItemsSource = profiles;
        combo.SelectedIndex = 0;
        Assert.True(WaitFor(() => status.Text == "Switching to profile Ann Li..."), status.Text);
        Respond(network, "https://you.23andme.com/p/a23a23/family/relatives/ajax/?offset=0", "{\"total\":2,\"relatives\":[" +
            "{\"ehid\":\"e23b\",\"first_name\":\"Bo\",\"last_name\":\"Li\",\"ibd_proportion\":0.01,\"num_segments\":4}," +
            "{\"ehid\":\"e23c\",\"first_name\":\"Cy\",\"last_name\":\"Wu\",\"ibd_proportion\":0.005}]}");
        Assert.True(WaitFor(() => status.Text == "Profile switched to Ann Li. 2 matches loaded."), status.Text);

        Press(page.FindControl<Button>("buttonRunReport"));
        Assert.True(WaitFor(() => status.Text == "Finished creating reports."), status.Text);
        Assert.Contains("Bo Li", File.ReadAllText(Path.Combine(DataDir, "23andMe_a23a23_matches.csv")));

        // The chromosome Clear empties the profile's segments.
        var db = Run(Db());
        Run(db.Connection.InsertAsync(new MeAnd23W_FIANew { ShareID1 = "a23a23", ShareID = "e23b", Chromosome = "1" }));
        Press(page.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Clear" && b.Classes.Contains("Chromosome")));
        Assert.True(WaitFor(() => Run(db.Connection.ExecuteScalarAsync<int>("select count(*) from MeAnd23W_FIANew where ShareID1 = ?", "a23a23")) == 0));

        Assert.Contains("23andMe a23a23 2", KitsShown(window));
        Assert.Contains(MatchesShown(window, "a23a23"), m => m.Contains("Bo Li"));
    }

    [AvaloniaFact]
    public void Gedmatch_match_list_and_auto_segment_zip_land_in_the_database_with_stats_report_and_reset()
    {
        var window = SignedIn();
        var page = Assert.IsType<Views.Gather.GEDmatchGatherPage>(OpenTile(window, MainViewModel.Instance.Navigation.GatherCommand, "GEDmatch"));
        var status = page.FindControl<TextBlock>("labelStatus");
        Press(ButtonNamed(page, "Web Login"));
        Assert.True(WaitFor(() => Field(page, "dc") != null), status.Text);
        var (_, network) = Site("gedmatch");

        // A kit typed in; only the match list is asked for.
        page.FindControl<TextBox>("textBoxProfile").Text = "A200001";
        foreach (var name in new[] { "ToggleSwitchChromosome", "ToggleSwitchICW", "ToggleSwitchTriag", "ToggleSwitchTree" })
            page.FindControl<ToggleSwitch>(name).IsChecked = false;
        Press(page.FindControl<Button>("buttonGatherMatches"));
        Assert.True(WaitFor(() => ((DNAParse.Gather.GedMatchProcessor)Field(page, "_processor")).IsRunning), status.Text);
        Respond(network, "https://app.gedmatch.com/OneToManyAPI.php?kit=A200001", "{\"Base Kit Name\":\"Gus\",\"Data\":[" +
            "{\"kit_num\":\"B2\",\"name\":\"Bo\",\"shared_cm\":\"61.5\",\"largest\":\"30\",\"gen\":\"3.1\"}," +
            "{\"kit_num\":\"C2\",\"name\":\"Cy\",\"shared_cm\":\"25\",\"largest\":\"10\",\"gen\":\"4.5\"}]}");
        Assert.True(WaitFor(() => status.Text == "Gather complete. 2 matches saved."), status.Text);
        Assert.True(WaitFor(() => page.FindControl<Button>("buttonGatherMatches").IsEnabled));

        // The AutoSegment zip the results page offers, handed to the page's processor.
        var zip = new MemoryStream();
        using (var a = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            void Add(string name, string text) { using var w = new StreamWriter(a.CreateEntry(name).Open()); w.Write(text); }
            Add("AS/AutoSegment_A200001_no_chart.html",
                "<script>\nvar json = {\"kitNum\":\"A200001\",\"nodes\":[{\"index\":0,\"kitnum\":\"B2\",\"name\":\"Bo\",\"cM\":61.5}," +
                "{\"index\":1,\"kitnum\":\"C2\",\"name\":\"Cy\",\"cM\":25}],\"links\":[{\"source\":0,\"target\":1}]};\n" +
                "var tableDataSegmentClusters = [{\"matchurl\":\"matches/GEDmatch_B2.html\",\"name\":\"Bo\",\"cluster\":\"2\",\"chr\":5,\"start\":10,\"stop\":90,\"cM\":\"8.5\",\"snps\":700,\"total_cM\":\"61.5\"}];\n</script>");
        }
        Run(((DNAParse.Gather.GedMatchProcessor)Field(page, "_processor")).ProcessAutoSegmentZip(ServeOnce(zip.ToArray()), "A200001").ContinueWith(_ => true));
        var db = Run(Db());
        Assert.Equal(1, Run(db.Connection.ExecuteScalarAsync<int>("select count(*) from GM_ICW where kita = ? and kitb = ?", "B2", "C2")));
        Assert.Equal(1, Run(db.Connection.ExecuteScalarAsync<int>("select count(*) from GM_TriangulatedSegment where kita = ?", "A200001")));

        // The account's kit list (read from the signed-in page, which the stand-in has none of):
        // choosing the kit shows its counts.
        page.profileList = new List<ProfileItem> { new ProfileItem { guid = "A200001", name = "Gus" } };
        var combo = page.FindControl<ComboBox>("comboProfile");
        combo.ItemsSource = new[] { "Gus" };
        combo.SelectedIndex = 0;
        Assert.True(WaitFor(() => page.ks.Any(k => k.name == "Matches" && k.size == "2") && page.ks.Any(k => k.name == "ICW" && k.size == "1")));

        Press(page.FindControl<Button>("buttonRunReport"));
        Assert.True(WaitFor(() => status.Text == "Finished creating GEDmatch reports."), status.Text);
        Assert.Contains("B2,Bo,", File.ReadAllText(Path.Combine(DataDir, "Gus_GEDmatch_m.csv")));

        Press(page.FindControl<Button>("buttonResetICW"));
        Assert.True(WaitFor(() => Run(db.Connection.ExecuteScalarAsync<int>("select count(*) from GM_ICW where kita = ?", "B2")) == 0));

        Assert.Contains("Gedmatch A200001 2", KitsShown(window));
        Assert.Contains(MatchesShown(window, "A200001"), m => m.Contains("Bo"));
    }

    [AvaloniaFact]
    public void LivingDna_profiles_and_matches_from_the_site_land_in_kits_and_matches_and_the_report()
    {
        var window = SignedIn();
        var page = Assert.IsType<Views.Gather.LivingDNAGatherPage>(OpenTile(window, MainViewModel.Instance.Navigation.GatherCommand, "LivingDNA"));
        var status = page.FindControl<TextBlock>("labelStatus");
        Press(ButtonNamed(page, "Web Login"));
        var (_, network) = Site("livingdna");
        Pump(200);

        Respond(network, "https://api.livingdna.com/api/v2/profiles", "{\"LDK1\":{\"profile\":{\"name\":\"Liv\"}}}");
        Assert.True(WaitFor(() => page.FindControl<ComboBox>("comboProfile").SelectedItem as string == "Liv"), status.Text);
        Respond(network, "https://api.livingdna.com/api/v2/matches/LDK1?page=1", "{\"total\":2,\"matches\":[" +
            "{\"id\":1,\"barcode\":\"LM1\",\"name\":\"Bo\",\"gender\":1,\"rel_id\":711,\"dnaShared\":80.5,\"sharedSegment\":30.1,\"segmentCount\":3}," +
            "{\"id\":2,\"barcode\":\"LM2\",\"name\":\"Cy\",\"gender\":2,\"rel_id\":712,\"dnaShared\":20}]}");
        Assert.True(WaitFor(() => status.Text == "2 matches loaded for Liv."), status.Text);

        var report = page.FindControl<Button>("buttonRunReport");
        Assert.True(report.IsEnabled);
        Press(report);
        Assert.True(WaitFor(() => status.Text == "Finished creating reports."), status.Text);
        Assert.Contains("\"Bo\"", File.ReadAllText(Path.Combine(DataDir, "LivingDNA_LDK1_matches.csv")));

        Assert.Contains("LivingDNA LDK1 2", KitsShown(window));
        // The matches screen reads five vendors' matches, not LivingDNA's: the kit is listed there only.
        MatchesKitList(window, "LDK1");
    }

    [AvaloniaFact]
    public void Genomelink_matches_from_the_site_land_in_kits_and_matches_and_the_report()
    {
        var window = SignedIn();
        var page = Assert.IsType<Views.Gather.GenomelinkGatherPage>(OpenTile(window, MainViewModel.Instance.Navigation.GatherCommand, "Genomelink"));
        var status = page.FindControl<TextBlock>("labelStatus");
        Press(ButtonNamed(page, "Web Login"));
        var (_, network) = Site("genomelink");
        Pump(200);

        Respond(network, "https://genomelink.io/dna-match/api/match/7707", "{\"data\":[{\"user_id\":75,\"name\":\"Di\",\"shared_mgen\":55.5,\"shared_matches_count\":1}," +
            "{\"user_id\":76,\"name\":\"Ed\",\"shared_mgen\":12}],\"meta\":{}}");
        Respond(network, "https://genomelink.io/dna-match/api/shared/7707/75", "{\"data\":[{\"user_id\":76,\"name\":\"Ed\",\"shared_mgen\":9.5}]}");
        Assert.True(WaitFor(() => status.Text == "2 matches loaded."), status.Text);

        var report = page.FindControl<Button>("buttonRunReport");
        Assert.True(report.IsEnabled);
        Press(report);
        Assert.True(WaitFor(() => status.Text == "Finished creating reports."), status.Text);
        Assert.Contains("\"Di\"", File.ReadAllText(Path.Combine(DataDir, "Genomelink_7707_matches.csv")));

        Assert.Contains("Genomelink 7707 2", KitsShown(window));
        // As for LivingDNA, the matches screen lists the kit but reads no Genomelink matches.
        MatchesKitList(window, "7707");
    }

    [AvaloniaFact]
    public void MyHeritage_ajax_replies_and_a_downloaded_match_file_land_in_the_database_and_the_report()
    {
        var window = SignedIn();
        // The demo login's level is the one the tile's gate names.
        Assert.Equal("Angel", AppSettings.Instance.UserLevel);
        var page = Assert.IsType<Views.Gather.MyHeritageGatherPage>(OpenTile(window, MainViewModel.Instance.Navigation.GatherCommand, "My Heritage"));
        var status = page.FindControl<TextBlock>("labelStatus");
        Press(ButtonNamed(page, "Web Login"));
        var (_, network) = Site("myheritage");

        // The signed-in site's kit list and match list, as the page captures them.
        Respond(network, "https://familygraphql.myheritage.com/manage_dna_get_manageable_kits/",
            "{\"data\":{\"dna_kits\":{\"data\":[{\"id\":\"dnakit-HK1\",\"associated_individual\":{\"name\":\"Hana\"}}]}}}");
        Assert.True(WaitFor(() => status.Text == "Loaded 1 profiles from AJAX interception."), status.Text);
        Respond(network, "https://familygraphql.myheritage.com/fetch_dna_matches_for_kit/", "{\"data\":{\"dna_kit\":{\"id\":\"dnakit-HK1\",\"dna_matches\":{\"count\":2,\"data\":[" +
            "{\"id\":\"dnamatch-h1\",\"total_shared_segments_length_in_cm\":100,\"total_shared_segments\":5,\"other_dna_kit\":{\"id\":\"dnakit-HM1\",\"associated_individual\":{\"name\":\"Bo Li\"}}}," +
            "{\"id\":\"dnamatch-h2\",\"total_shared_segments_length_in_cm\":30,\"other_dna_kit\":{\"id\":\"dnakit-HM2\",\"member\":{\"name\":\"Cy Wu\"}}}]}}}}");
        Assert.True(WaitFor(() => status.Text.StartsWith("Loaded 2 DNA matches")), status.Text);

        // A match file downloaded from the site, loaded through the page.
        var file = Path.Combine(DataDir, "mh-matches.csv");
        File.WriteAllText(file, "DNA Kit ID,DNA Match ID,Name,Age,Estimated relationship,Total cM shared,Percent DNA shared,Number of shared segments,Largest segment (cM),Tree size,Notes\n" +
            "D-HK1,D-HM3,Di Ng,50,3rd cousin,45,0.6%,3,20,0,\n");
        page.FindControl<TextBox>("textMatch").Text = file;
        var load = page.FindControl<Button>("buttonFile");
        Press(load);
        // The page ends with its own message or the loader's last progress line, whichever posts last.
        Assert.True(WaitFor(() => load.IsEnabled && (status.Text == "Files loaded successfully." || status.Text == "Loaded 1 matches and 0 segments.")), status.Text);
        Assert.Equal(new[] { "D-HM1", "D-HM2", "D-HM3" }, Run(Run(Db()).GetMHMatchDataForGuid_KS("dnakit-HK1")).Select(m => m.Id).OrderBy(x => x));

        Press(page.FindControl<Button>("buttonRunReport"));
        Assert.True(WaitFor(() => status.Text == "Finished creating MyHeritage reports."), status.Text);
        Assert.Contains("Di Ng", File.ReadAllText(Path.Combine(DataDir, "Hana_MyHeritage_m.csv")));
    }

    [AvaloniaFact]
    public void Each_gather_run_writes_its_history_row_and_takes_and_releases_the_queue()
    {
        var window = SignedIn();
        var page = Assert.IsType<Views.Gather.FTDNAGatherPage>(OpenTile(window, MainViewModel.Instance.Navigation.GatherCommand, "Family Tree DNA"));
        var editor = page.ViewModel.CredentialsEditor;
        editor.NewCredential.Username = "B333333";
        editor.NewCredential.Password = "pw3";
        editor.New.Execute().Subscribe();
        editor.SelectedCredential = editor.Credentials.First(c => c.Username == "B333333");
        Pump();
        var status = Find<TextBlock>(page, "labelStatus");
        Click(window, page.GetVisualDescendants().OfType<Button>().First(b => (b.Content as string ?? "").StartsWith("Login as")));
        Assert.True(WaitFor(() => status.Text.Contains("could not be reached"), 60000), status.Text);
        ChooseKit(page, "Kit Two", "FTK2");

        var db = Run(Db());
        var gather = Find<Button>(page, "buttonGatherMatches");
        List<Gather_History> history() => Run(db.Connection.QueryAsync<Gather_History>(
            "select * from Gather_History where company = ? and kitIdentifier = ? order by Id", "FTDNA", "FTK2"));
        // The site can't be reached and the gatherer retries for many minutes, so each run is
        // cancelled once it has started: queued, with its history row.
        for (int run = 1; run <= 2; run++)
        {
            Press(gather);
            Assert.True(WaitFor(() => history().Count == run && history()[run - 1].startDate.Year > 1), status.Text);
            Press(Find<Button>(page, "buttonCancel"));
            Assert.True(WaitFor(() => gather.IsEnabled), status.Text);
            Assert.Equal("Canceled gathering FTDNA data.", status.Text);
        }
        var rows = history();
        Assert.Equal(2, rows.Count);
        // Both runs were queued (start set) and left the queue (end set).
        Assert.All(rows, r => Assert.True(r.startDate.Year > 1 && r.endDate >= r.startDate, $"{r.startDate} {r.endDate}"));
        Assert.Null(DNAParse.SOLLETROQueueing.AFactory.PopDescription());

        // Data › Gather History lists them.
        var historyPage = Assert.IsType<Views.Gather.GatherHistoryPage>(OpenTile(window, MainViewModel.Instance.Navigation.DataCommand, "Gather History"));
        var grid = Find<DataGrid>(historyPage, "HistoryGrid");
        Assert.True(WaitFor(() => grid.ItemsSource?.OfType<Gather_History>().Count(h => h.kitIdentifier == "FTK2") == 2));
    }
}
