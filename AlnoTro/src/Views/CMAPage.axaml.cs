/*
 * Lets the user pick a DNA kit from the database, or a set of exported match, ICW and chromosome
 * files, and runs a CMATool over that data to write an organized output file. OnLoaded opens the
 * database through Init, then fills the kit combo; the last combo entry switches the page into
 * file mode and reveals the file pickers. Grouping_Click reads the cM and SNP limits, loads
 * matches, ancestors, ICWs and chromosome rows from the database, embedded demo resources or the
 * chosen files, applies tag and anonymization options, and runs WriteData on a worker task. Status
 * text is posted to the UI thread because CMATool progress events can come from that worker.
 */
#region

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DatabaseCore;
using AlnoTro.Logging;
using AlnoTro.Utilities;
using AlnoTro.ViewModels;
using ElvoNo.ASDA;
using ElvoNo.CLM3D;
using MoreLinq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.RegularExpressions;

#endregion

namespace AlnoTro.Views;

public partial class CMAPage : UserControl
{
    /// <summary>
    /// Shared by Init, OnLoaded, ComboKit_SelectedIndexChanged and Grouping_Click, so InitDB has to
    /// finish before any query is made.
    /// </summary>
    private DBManager dbM = new();

    /// <summary>
    /// Every kit returned by GetCMAKits; LoadKits filters this into dkListFiltered without changing
    /// it.
    /// </summary>
    public List<DNA_Kits> dkList = new();
    /// <summary>
    /// The kits currently listed in comboKit, in the same order, so a combo index below Count maps
    /// straight to a kit here and the index equal to Count is the file entry.
    /// </summary>
    public List<DNA_Kits> dkListFiltered = new();
    private Action? _cancelWork;
    public ObservableCollection<SelectableData>? IncludedTags { get; set; }
    public ObservableCollection<SelectableData>? ExcludedTags { get; set; }
    public ObservableCollection<TagSelection>? FullTags { get; set; }
    public List<CMA_ICW>? ICWs;
    public Dictionary<string, CMA_Match>? Matches;
    public List<CMA_Chromo>? Chromos;
    public List<CL_Ancestor>? Ancestors;
    /// <summary>
    /// Limits filled by Grouping_Click from the text boxes and then copied into the CMATool
    /// options.
    /// </summary>
    public bool IncludeOrphans;
    public int minCm;
    public int maxCm;
    public int minSNPs;
    public CMAViewModel ViewModel;

    public CMAPage()
    {
        InitializeComponent();
        ViewModel = new CMAViewModel();
        DataContext = ViewModel;
        FullTags = ViewModel.Tags;
        // Default cM range shown on first load; Grouping_Click parses these texts again on every
        // run.
        txtMin.Text = "10";
        txtMax.Text = "1500";
        comboKit.SelectionChanged += ComboKit_SelectedIndexChanged;

        //initially hide the stuff for advanced search
        txtMatch.IsVisible = false;
        // File pickers stay hidden until the file entry at the end of the combo is selected.
        txtICW.IsVisible = false;
        txtChromo.IsVisible = false;
        labelMatch.IsVisible = false;
        labelICW.IsVisible = false;
        labelChromo.IsVisible = false;
        btnBrowseMatch.IsVisible = false;
        btnBrowseICW.IsVisible = false;
        btnBrowseChromo.IsVisible = false;
    }

    /// <summary>
    /// In Demo mode no database is opened; all data then comes from embedded resources in
    /// Grouping_Click.
    /// </summary>
    public async Task Init()
    {
        if (AppSettings.Instance.UserLevel != "Demo")
        {
            var DBFolder = AppSettings.Instance.DBFolder;
            var DBName = AppSettings.Instance.DBName;

            // The export directory and the database name both come from the same settings instance
            // that Grouping_Click later uses as its save folder.
            dbM.ExportDir = DBFolder;

            await dbM.InitDB(DBName);
        }
    }

    private void OnFilterTextChanged(object sender,
        TextChangedEventArgs e)
    {
    }

    private void ComboKit_SelectedIndexChanged(object sender,
        SelectionChangedEventArgs e)
    {
        // In Demo mode the combo holds only "Demo Data", so there are no file controls to toggle
        // and no kit tags to load.
        if (AppSettings.Instance.UserLevel == "Demo")
        {
            return;
        }

        // Any index past the last kit is the file entry appended by LoadKits. With three kits,
        // indexes 0 to 2 are kits and index 3 shows the match, ICW and chromosome pickers.
        if (comboKit.SelectedIndex > dkListFiltered.Count - 1)
        {
            txtMatch.IsVisible = true;
            txtICW.IsVisible = true;
            txtChromo.IsVisible = true;
            labelMatch.IsVisible = true;
            labelICW.IsVisible = true;
            labelChromo.IsVisible = true;
            btnBrowseMatch.IsVisible = true;
            btnBrowseICW.IsVisible = true;
            btnBrowseChromo.IsVisible = true;
        }
        else
        {
            txtMatch.IsVisible = false;
            txtICW.IsVisible = false;
            txtChromo.IsVisible = false;
            labelMatch.IsVisible = false;
            labelICW.IsVisible = false;
            labelChromo.IsVisible = false;
            btnBrowseMatch.IsVisible = false;
            btnBrowseICW.IsVisible = false;
            btnBrowseChromo.IsVisible = false;
        }

        // The tag grid shows the selected kit's tags; the file entry has none.
        _ = ViewModel.LoadTagsAsync(dbM, comboKit.SelectedIndex >= 0 && comboKit.SelectedIndex < dkListFiltered.Count
            ? dkListFiltered[comboKit.SelectedIndex] : null);
    }

    private void txtKitSearch_TextChanged(object sender,
        TextChangedEventArgs e)
    {
        LoadKits();
    }

    /// <summary>
    /// Rebuilds the combo from dkList on each search keystroke and always appends the file entry
    /// after the kits.
    /// </summary>
    private void LoadKits()
    {
        if (AppSettings.Instance.UserLevel == "Demo")
        {
            return;
        }

        comboKit.Items.Clear();

        if (!string.IsNullOrEmpty(txtKitSearch.Text))
        {
            // The search text and the kit name are both upper-cased, so the search ignores case.
            // "smi" matches a kit named "Smith".
            dkListFiltered = dkList.Where(x => x.name
                                                .ToUpper()
                                                .Contains(txtKitSearch.Text
                                                    .ToUpper()))
                                   .ToList();
        }
        else
        {
            dkListFiltered = dkList.ToList();
        }

        foreach (var dk in dkListFiltered)
        {
            comboKit.Items.Add($"({dk.company}) {dk.name}");
        }

        comboKit.Items.Add("FTDNA Match/ICW Files");
        // Setting the index raises SelectionChanged, which resets the file controls and reloads
        // the tags for the first entry.
        comboKit.SelectedIndex = 0;
    }


    protected override async void OnLoaded(RoutedEventArgs e)
    {
        // The database must be open before GetCMAKits runs, so Init is awaited first.
        await Init();
        await ViewModel.Load();

        if (AppSettings.Instance.UserLevel == "Demo")
        {
            comboKit.Items.Add("Demo Data");
            comboKit.SelectedIndex = 0;
        }
        else
        {
            dkList = await dbM.GetCMAKits();
            LoadKits();
        }

        comboChromo.SelectedIndex = 0;
        labelAdvanced.IsVisible=false;
        
        base.OnLoaded(e);
    }

    private void UpdateStatus(object sender, ProgressEventArgs e)
    {
        // With a zero total only the substatus is shown. Otherwise 1234 of 5000 renders as
        // "1,234/5,000 — " followed by the substatus.
        var status = e.Total == 0
            ? e.Substatus
            : $"{e.Processed:N0}/{e.Total:N0} — {e.Substatus}";
        // Posted to the UI thread because this handler is attached to CMATool.ProgressChanged
        // while WriteData runs inside Task.Run.
        Dispatcher.UIThread.Post(() =>
        {
            labelStatus.Text = status;
            labelStatus.Foreground = CommonFields.GreenTextColor;
        });
    }

    private async void btnBrowseMatch_Click(object sender,
        RoutedEventArgs args)
    {
        var fileDialog = new OpenFileDialog();

        var topLevel = VisualRoot as Window;

        // ShowAsync returns the selected paths, or null when the dialog is cancelled; both cases
        // are checked next.
        var file = await fileDialog.ShowAsync(topLevel);

        if (file is not null && file.Length > 0)
        {
           
            var fileName = file.First();

            txtMatch.Text = fileName;
            // The base name is split on underscores so the last piece can be tested as a suffix.
            // "Smith_m.csv" gives ["Smith", "m"].
            var parts = Path
                        .GetFileNameWithoutExtension(fileName)
                        .Split("_");

            var lastSuffix = parts.LastOrDefault();

            // A "_m" or "_matches" suffix marks a match export. Its siblings are derived by
            // swapping the suffix, so "Smith_m.csv" leads to "Smith_ICW.csv" and
            // "Smith_chromosomes.csv" in the same folder.
            if (lastSuffix.ToLowerInvariant() == "m" || lastSuffix.ToLowerInvariant() == "matches")
            {
                var icw =
                    Path.ChangeExtension(
                        string.Join("_", parts, 0, parts.Length - 1) + "_ICW",
                        Path.GetExtension(fileName));

                // A sibling path is only filled into an empty box, so a file the user already
                // picked is never replaced.
                if (string.IsNullOrEmpty(txtICW.Text))
                {
                    txtICW.Text = Path.Combine(
                        Path.GetDirectoryName(fileName),
                        icw);
                }

                var chromo =
                    Path.ChangeExtension(
                        string.Join("_", parts, 0, parts.Length - 1) +
                        "_chromosomes", Path.GetExtension(fileName));

                if (string.IsNullOrEmpty(txtChromo.Text))
                {
                    txtChromo.Text = Path.Combine(
                        Path.GetDirectoryName(fileName),
                        chromo);
                }
            }
        }
    }


    private async void btnBrowseICW_Click(object sender,
        RoutedEventArgs args)
    {
        var fileDialog = new OpenFileDialog();

        var topLevel = VisualRoot as Window;

        var file = await fileDialog.ShowAsync(topLevel);

        // Same flow as the match picker: the chosen path goes into the ICW box, and the suffix
        // test below fills only boxes that are still empty.
        if (file is not null && file.Length > 0)
        {
        
            var fileName = file.First();

         
            txtICW.Text = fileName;
            var parts = Path
                        .GetFileNameWithoutExtension(fileName)
                        .Split("_");

            var lastSuffix = parts.LastOrDefault();

            // When the chosen name ends in "_chromosomes", the match path is derived by replacing
            // that suffix with "_m" and keeping the extension.
            if (lastSuffix.ToLowerInvariant() == "chromosomes")
            {
                var matches =
                    Path.ChangeExtension(
                        string.Join("_", parts, 0, parts.Length - 1) + "_m",
                        Path.GetExtension(fileName));

                if (string.IsNullOrEmpty(txtMatch.Text))
                {
                    txtMatch.Text = Path.Combine(
                        Path.GetDirectoryName(fileName),
                        matches);
                }

                var icw =
                    Path.ChangeExtension(
                        string.Join("_", parts, 0, parts.Length - 1) + "_ICW",
                        Path.GetExtension(fileName));

                if (string.IsNullOrEmpty(txtICW.Text))
                {
                    txtICW.Text = Path.Combine(
                        Path.GetDirectoryName(fileName),
                        icw);
                }
            }
        }
    }


    private async void btnBrowseChromo_Click(object sender,
        RoutedEventArgs args)
    {
        var fileDialog = new OpenFileDialog();

        var topLevel = VisualRoot as Window;

        var file = await fileDialog.ShowAsync(topLevel);

        // The chosen path goes into the chromosome box; sibling paths are derived only for a name
        // ending in "_icw".
        if (file is not null && file.Length > 0)
        {
          
            var fileName = file.First();

            txtChromo.Text = fileName;
            var parts = Path
                        .GetFileNameWithoutExtension(fileName)
                        .Split("_");

            var lastSuffix = parts.LastOrDefault();

            if (lastSuffix.ToLowerInvariant() == "icw")
            {
                var matches =
                    Path.ChangeExtension(
                        string.Join("_", parts, 0, parts.Length - 1) + "_m",
                        Path.GetExtension(fileName));

                if (string.IsNullOrEmpty(txtMatch.Text))
                {
                    txtMatch.Text = Path.Combine(
                        Path.GetDirectoryName(fileName),
                        matches);
                }

                var icw =
                    Path.ChangeExtension(
                        string.Join("_", parts, 0, parts.Length - 1) +
                        "_chromosomes", Path.GetExtension(fileName));

                if (string.IsNullOrEmpty(txtChromo.Text))
                {
                    txtChromo.Text = Path.Combine(
                        Path.GetDirectoryName(fileName),
                        icw);
                }
            }
        }
    }

    private async void Help_Click(object sender,
        RoutedEventArgs args)
    {
        try
        {
            // If the browser cannot be opened, the button is swapped for a label and a text box
            // shown by the catch below.
            await IoHelpers.OpenBrowserAsync(
                "https://www.genealogy-help.example/help/chromosome-matrix-app-cma.html");
        }
        
        catch
        {
            btnHelp.IsVisible = false;
            lblHelp.IsVisible = true;
            txtHelp.IsVisible = true;
        }
    }

    private async void Grouping_Click(object sender,
        RoutedEventArgs args)
    {
        try
        {
            // Reset on each run, so ancestors stay an empty list unless the ancestors toggle loads
            // them.
            Ancestors = new List<CL_Ancestor>();

            // Disabled so a second run cannot start while this one is in progress; the finally
            // block re-enables it on every exit, including the early returns.
            btnGroup.IsEnabled = false;


            var saveFolder = string.Empty;

            saveFolder = AppSettings.Instance.DBFolder;

            try
            {
                // Removes any error file left by an earlier run. A missing file or a locked one is
                // ignored.
                File.Delete(Path.Combine(saveFolder, "CMAError.txt"));
            }
            catch
            {
            }

            // TryParse leaves 0 when the text is not a number, so empty or invalid boxes reach the
            // clamps below as 0.
            int.TryParse(txtMin.Text,
                out minCm);

            int.TryParse(txtMax.Text,
                out maxCm);

            int.TryParse(txtSNPs.Text,
                out minSNPs);

            // A max below 1 falls back to 1500 and a min below 1 becomes 1; for example "abc" to
            // "abc" becomes 1 to 1500. minSNPs has no clamp, so 0 applies no SNP limit.
            if (maxCm < 1)
            {
                maxCm = 1500;
            }

            if (minCm < 1)
            {
                minCm = 1;
            }
            

            Dispatcher.UIThread.Post(() =>
            {
                labelStatus.Text = $"Loading matches...";
                labelStatus.Foreground = CommonFields.GreenTextColor;
            });


            Matches = new Dictionary<string, CMA_Match>();

            ICWs = new List<CMA_ICW>();

            var guid = string.Empty;
            
            
            var name = string.Empty;

            if (AppSettings.Instance.UserLevel == "Demo")
            {
                // Demo data is JSON text embedded in the assembly; GetAsset finds each resource by
                // its name suffix.
                ICWs = JsonConvert.DeserializeObject<List<CMA_ICW>>(
                    GetAsset("iSerCMA"));

                Matches = JsonConvert.DeserializeObject<
                    Dictionary<string, CMA_Match>>(
                    GetAsset("mSerCMA"));

                Chromos = JsonConvert.DeserializeObject<List<CMA_Chromo>>(
                    GetAsset("cSerCMA"));

                name = "Demo Data";

                if (ToggleSwitchAncestors.IsChecked == true)
                {
                    Ancestors = JsonConvert.DeserializeObject<List<CL_Ancestor>>(
                        GetAsset(
                            "aSerCMA"));
                }

                // The demo data is loaded unfiltered, so the cM range is applied here. ToList
                // takes a snapshot first so entries can be removed while iterating.
                foreach (var c in Matches.Values.Where(x =>
                             x.SharedCM < minCm || x.SharedCM > maxCm).ToList())
                {
                    if (Matches.ContainsKey(c.MatchID))
                    {
                        Matches.Remove(c.MatchID);
                    }
                }

                // Chromosome rows below the SNP minimum are removed the same way; only the demo
                // branch filters by SNPs here, while the limit also reaches the tool through its
                // options.
                foreach (var c in Chromos.Where(x => x.SNPS < minSNPs).ToList())
                {
                    if (Chromos.Contains(c))
                    {
                        Chromos.Remove(c);
                    }
                }
            }
            else if (comboKit.SelectedIndex < dkListFiltered.Count)
            {
                var matchList = new List<CMA_Match>();

                var ancs = new List<CL_Ancestor>();


                // A cleared selection (-1) falls back to the first kit so the list index below is
                // valid.
                if (comboKit.SelectedIndex < 0)
                {
                    comboKit.SelectedIndex = 0;
                }

                var dk = dkListFiltered[comboKit.SelectedIndex];

                guid = dk.guid;
                name = dk.name;

                // Kit ids are queried with the "dnakit-" prefix rewritten to "D-", except FTDNA
                // kits, which are queried by their id3 value.
                var QueryKitID = guid.Replace("dnakit-", "D-");

                if (dk.company == "FTDNA")
                {
                    QueryKitID = dk.id3;
                }

                var matches = await dbM.GetCMAMatch(QueryKitID, dk.company);


                foreach (var m in matches)
                {
                    // Keeps matches inside the cM range. When two rows share a MatchID, the first
                    // one wins and later duplicates are skipped.
                    if (m.SharedCM >= minCm && m.SharedCM <= maxCm &&
                        !Matches.Keys.Contains(m.MatchID))
                    {
                        Matches.Add(m.MatchID, m);
                    }
                }


                Dispatcher.UIThread.Post(() =>
                {
                    labelStatus.Text = $"Loading ancestors...";
                    labelStatus.Foreground = CommonFields.GreenTextColor;
                });

                if (ToggleSwitchAncestors.IsChecked == true)
                {
                    ancs = await dbM.GetCLAncestor(QueryKitID,
                        dk.company, minCm, maxCm, string.Empty);
                   
                    Ancestors = ancs;
                }


                Dispatcher.UIThread.Post(() =>
                {
                    labelStatus.Text = $"Loading ICW... (Please be patient.)";
                    labelStatus.Foreground = CommonFields.GreenTextColor;
                });

                var icws = await dbM.GetCMAICW(QueryKitID,
                    minCm, maxCm, dk.company);

                ICWs = icws;


                // An empty ICW list ends the run. The extra query tells apart a kit with no ICW at
                // all from one whose ICW pairs all fall outside the cM range, so the message can
                // suggest the right action.
                if (ICWs.Count==0)
                {
                    var hasAnyIcw = await dbM.HasAnyCMAICW(QueryKitID, dk.company);

                    var icwMsg = hasAnyIcw
                        ? $"This kit has ICW data, but no shared-match pairs fall between {minCm:0} and {maxCm:0} cM. Widen the cM range and try again."
                        : "No ICW found. Did you gather ICW for this kit?";
                    Dispatcher.UIThread.Post(() =>
                    {
                        labelStatus.Text = icwMsg;
                        labelStatus.Foreground = CommonFields.RedTextColor;
                    });
                    return;
                }


                // Chromosome rows are also queried with the cM range and replace any list left
                // from an earlier run.
                var chromos = await dbM.GetCMAChromo(QueryKitID,
                    dk.company, minCm, maxCm);
                Chromos = chromos;
            }

            var tool = new CMATool
            {
                ICWs = ICWs, Matches = Matches, Chromos = Chromos,
                Ancestors = Ancestors
            };


            // guid is only set on the database path, so demo and file runs pass an empty kit id.
            tool.Options.KitID = guid;
            tool.Options.mincM = minCm;
            tool.Options.maxcM = maxCm;
            tool.Options.minSNPs = minSNPs;

            tool.Options.IncludeNonICW =
                ToggleSwitchNonICW.IsChecked == true;

            // "All" leaves Chromosome at its default. "X" is mapped to 23 before parsing, and any
            // other entry is parsed as a chromosome number, for example "7" becomes 7.
            var chromo = comboChromo.SelectedItem.ToString();

            if (chromo != "All")
            {
                if (chromo == "X")
                {
                    chromo = "23";
                }

                tool.Options.Chromosome =
                    int.Parse(chromo);
            }


            //if match files were chosen, load the data from them
            if (comboKit.SelectedIndex >= dkListFiltered.Count &&
                AppSettings.Instance.UserLevel != "Demo")
            {
                var company = "Ancestry";

                // The company is chosen from the combo text and stays "Ancestry" for any other
                // text. LoadKits only adds the FTDNA entry.
                switch (comboKit.SelectedItem.ToString())
                {
                    case "Ancestry Match/ICW Files":
                        company = "Ancestry";
                        break;
                    case "FTDNA Match/ICW Files":
                        company = "FTDNA";
                        break;
                    case "GEDmatch Match/ICW Files":
                        company = "GEDmatch";
                        break;
                }

                //get matches
                var err = tool.ReadMatches(txtMatch.Text, company);

                if (!string.IsNullOrEmpty(err))
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        labelStatus.Text = err;
                        labelStatus.Foreground =
                            CommonFields.RedTextColor;
                    });
                    return;
                }


                Dispatcher.UIThread.Post(() =>
                {
                    labelStatus.Text = $"Loading ICW... (Please be patient.)";
                    labelStatus.Foreground = CommonFields.GreenTextColor;
                });


                //get icws
                err = tool.ReadICWs(
                    txtICW.Text, company);

                if (!string.IsNullOrEmpty(err))
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        labelStatus.Text = err;
                        labelStatus.Foreground =
                            CommonFields.RedTextColor;
                    });
                    return;
                }

                if (tool.ICWs.Count == 0)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        labelStatus.Text =
                            $"No ICW found. Check the cM range and try again.";
                        labelStatus.Foreground =
                            CommonFields.RedTextColor;
                    });
                    return;
                }


                //get chromos
                err = tool.ReadChromos(txtChromo.Text, company);

                if (!string.IsNullOrEmpty(err))
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        labelStatus.Text = err;
                        labelStatus.Foreground =
                            CommonFields.RedTextColor;
                    });
                    return;
                }

                if (tool.ICWs.Count == 0)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        labelStatus.Text =
                            $"No chromosome data found. Please check the cM range and try again.";
                        labelStatus.Foreground =
                            CommonFields.RedTextColor;
                    });
                    return;
                }

                var tfn = Path.GetFileNameWithoutExtension(txtMatch.Text);
                var parts = tfn.Split(tfn);

                // The name passed to WriteData is taken from the match file's base name, in a
                // different way for each company.
                switch (company)
                {
                    case "Ancestry":
                        name = string.Join(" ", parts, 0, parts.Length - 2);
                        break;
                    case "FTDNA":
                        name = tfn;
                        break;
                    case "GEDmatch":
                    case "Genesis":
                        name = string.Join(" ", parts, 0, parts.Length - 3);
                        break;
                }
            }

            Dispatcher.UIThread.Post(() =>
            {
                labelStatus.Text = $"Starting organizing...";
                labelStatus.Foreground = CommonFields.GreenTextColor;
            });


            //wire up progress
            tool.ProgressChanged += UpdateStatus;

            //include/exclude tags
            tool.TagGroups = ViewModel.TagGroups;
            if (FullTags != null)
            {
                foreach (var t in FullTags.Where(x => x.Include))
                {
                    tool.Options.IncludeTags.Add(t.Name);
                }

                foreach (var t in FullTags.Where(x => x.Exclude))
                {
                    tool.Options.ExcludeTags.Add(t.Name);
                }
            }


            //anon the users when requested and a token is available
            if (AppSettings.Instance.Anon & AppSettings.Instance.Token != null)
            {
                var names =
                    tool.Matches.Select(x => x.Value.Name).ToList();

                var anonNames = await GFDirect.AnonNames(
                    AppSettings.Instance.Token, names);

                foreach (var m in tool.Matches)
                {
                    if (anonNames.ContainsKey(m.Value.Name))
                    {
                        m.Value.Name = anonNames[m.Value.Name];
                    }
                }

                if (tool.Ancestors != null &&
                    tool.Ancestors.Count > 0)
                {
                    names =
                        tool.Ancestors.Select(x => x.Given).ToList();

                    anonNames = await GFDirect.AnonNames(
                        AppSettings.Instance.Token, names);

                    foreach (var m in tool.Ancestors)
                    {
                        if (anonNames.ContainsKey(m.Given))
                        {
                            var gn = anonNames[m.Given];

                            // Given names keep only the first word of a multi-word replacement.
                            if (gn.Contains(" "))
                            {
                                m.Given = gn.Split(' ')[0];
                            }
                            else
                            {
                                m.Given = gn;
                            }
                        }
                    }

                    //now surnames
                    names =
                        tool.Ancestors.Select(x => x.Surname).ToList();

                    anonNames = await GFDirect.AnonNames(
                        AppSettings.Instance.Token, names);

                    foreach (var m in tool.Ancestors)
                    {
                        if (anonNames.ContainsKey(m.Surname))
                        {
                            var gn = anonNames[m.Surname];

                            // Surnames keep only the last word of a multi-word replacement, so a
                            // two-word replacement is split between given name and surname.
                            if (gn.Contains(" "))
                            {
                                m.Surname =
                                    gn.Split(' ').ToList().Last();
                            }
                            else
                            {
                                m.Surname = gn;
                            }
                        }
                    }
                }
            }


            Dispatcher.UIThread.Post(() =>
            {
                labelStatus.Text = $"Organizing, this may take a bit...";
                labelStatus.Foreground = CommonFields.GreenTextColor;
            });

            var fileName = string.Empty;

            try
            {
                // WriteData runs on a worker thread so the UI stays responsive; its out file name
                // is assigned to the captured local once the task finishes.
                await Task.Run(() => tool.WriteData(
                    name, saveFolder, out fileName));
            }
            catch (Exception e)
            {
                // Write failures are logged under their own label and end the run, so the browser
                // step below is skipped.
                Dispatcher.UIThread.Post(() =>
                {
                    labelStatus.Text = "Error writing file.";
                    labelStatus.Foreground =
                        CommonFields.RedTextColor;
                });
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.CMA, "Error writing CMA file",
                    "WriteCMAFile");
                return;
            }

            try
            {
                // The result is opened only when HTML output is requested and a file name came
                // back. A failure to open it is ignored because the file has already been written.
                if (ToggleSwitchHTML.IsChecked == true &&
                    !string.IsNullOrEmpty(fileName))
                {
                    await IoHelpers.OpenBrowserAsync(fileName);
                }
            }
            catch
            {
            }
        }
        catch (Exception e)
        {
            // Any other failure, including a missing resource in GetAsset or an unparsable
            // chromosome entry, ends here with a generic message and a log entry.
            Dispatcher.UIThread.Post(() =>
            {
                labelStatus.Text = "Error processing data.";
                labelStatus.Foreground =
                    CommonFields.RedTextColor;
            });
            AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.CMA, "Error processing CMA data",
                "ProcessCMAData");
        }
        finally
        {
            btnGroup.IsEnabled = true;
        }

        return;
    }


    /// <summary>
    /// Returns the text of the single embedded resource whose name ends with the given key plus
    /// ".txt". Single throws when none or more than one resource matches, and Grouping_Click
    /// catches that.
    /// </summary>
    private string GetAsset(string v)
    {
        var a = Assembly.GetExecutingAssembly();

        // Resource Name as full textual path    
        var resourceName = a.GetManifestResourceNames().Single(x => x.EndsWith(v+".txt"));

        string result;
        // The stream is read to the end in one call and the reader is disposed when the using
        // block exits.
        using (var stream = new StreamReader(a.GetManifestResourceStream(resourceName)))
        {
            result =  stream.ReadToEnd();
        }

        return result;
    }

    /// <summary>
    /// Calls the stored cancel action if one has been set; with none set, clicking does nothing.
    /// </summary>
    private void Cancel_Click(object sender,
        RoutedEventArgs args)
    {
        if (_cancelWork != null)
        {
            _cancelWork();
        }
    }
}
