using Avalonia.Controls;
using AlnoTro.TemplatedControls;
using DotNetBrowser.AvaloniaUi;

namespace AlnoTro.Views.Gather;

public partial class MyHeritageGatherPage : UserControl
{
    // The page has no .axaml: these are the controls BuildLayout creates and registers by name.
    private Expander LoginArea, BrowserArea;
    private TextBlock BrowserStatusText, BrowserUrlText, labelStatus, labelRemaining, labelStatusChromo, labelStatusICW, labelStatusTree, lblFolder;
    private BrowserView MyHeritageBrowserView;
    private Frame gridStatus;
    private TextBox textMatch, textChromo, txtMin, txtMax, textGMP;
    private ProgressBar DNAProgressBar, DNAProgressChromo, DNAProgressICW, DNAProgressTree;
    private ComboBox comboProfile;
    private ToggleSwitch ToggleSwitchAutoReport, ToggleSwitchChromosome, ToggleSwitchICW, ToggleSwitchTriag, ToggleSwitchTree, ToggleSwitchFTDNATrees;
    private Button buttonFile, buttonGatherMatches, buttonRunReport, buttonCancel, buttonSyncToGF,
        buttonResetChromosome, buttonResetICW, buttonResetTriag, buttonResetTree;
    private GatherStats stats;

    /// <summary>Builds the page in code and looks its named controls up in the scope BuildLayout attaches.</summary>
    private void InitializeComponent()
    {
        BuildLayout();
        var scope = this.FindNameScope();
        LoginArea = scope.Find<Expander>("LoginArea");
        BrowserArea = scope.Find<Expander>("BrowserArea");
        BrowserStatusText = scope.Find<TextBlock>("BrowserStatusText");
        BrowserUrlText = scope.Find<TextBlock>("BrowserUrlText");
        MyHeritageBrowserView = scope.Find<BrowserView>("MyHeritageBrowserView");
        textMatch = scope.Find<TextBox>("textMatch");
        textChromo = scope.Find<TextBox>("textChromo");
        buttonFile = scope.Find<Button>("buttonFile");
        gridStatus = scope.Find<Frame>("gridStatus");
        labelStatus = scope.Find<TextBlock>("labelStatus");
        DNAProgressBar = scope.Find<ProgressBar>("DNAProgressBar");
        labelRemaining = scope.Find<TextBlock>("labelRemaining");
        labelStatusChromo = scope.Find<TextBlock>("labelStatusChromo");
        DNAProgressChromo = scope.Find<ProgressBar>("DNAProgressChromo");
        labelStatusICW = scope.Find<TextBlock>("labelStatusICW");
        DNAProgressICW = scope.Find<ProgressBar>("DNAProgressICW");
        labelStatusTree = scope.Find<TextBlock>("labelStatusTree");
        DNAProgressTree = scope.Find<ProgressBar>("DNAProgressTree");
        comboProfile = scope.Find<ComboBox>("comboProfile");
        ToggleSwitchAutoReport = scope.Find<ToggleSwitch>("ToggleSwitchAutoReport");
        ToggleSwitchChromosome = scope.Find<ToggleSwitch>("ToggleSwitchChromosome");
        ToggleSwitchICW = scope.Find<ToggleSwitch>("ToggleSwitchICW");
        ToggleSwitchTriag = scope.Find<ToggleSwitch>("ToggleSwitchTriag");
        ToggleSwitchTree = scope.Find<ToggleSwitch>("ToggleSwitchTree");
        ToggleSwitchFTDNATrees = scope.Find<ToggleSwitch>("ToggleSwitchFTDNATrees");
        buttonResetChromosome = scope.Find<Button>("buttonResetChromosome");
        buttonResetICW = scope.Find<Button>("buttonResetICW");
        buttonResetTriag = scope.Find<Button>("buttonResetTriag");
        buttonResetTree = scope.Find<Button>("buttonResetTree");
        txtMin = scope.Find<TextBox>("txtMin");
        txtMax = scope.Find<TextBox>("txtMax");
        lblFolder = scope.Find<TextBlock>("lblFolder");
        buttonGatherMatches = scope.Find<Button>("buttonGatherMatches");
        buttonRunReport = scope.Find<Button>("buttonRunReport");
        buttonCancel = scope.Find<Button>("buttonCancel");
        buttonSyncToGF = scope.Find<Button>("buttonSyncToGF");
        textGMP = scope.Find<TextBox>("textGMP");
        stats = scope.Find<GatherStats>("stats");
    }

    /// <summary>One kit as ExtractKitsFromDOM's script reports it (JSON names name, kitId, isCurrent).</summary>
    private class DomKitItem
    {
        public string name { get; set; }
        public string kitId { get; set; }
        public bool isCurrent { get; set; }
    }
}
