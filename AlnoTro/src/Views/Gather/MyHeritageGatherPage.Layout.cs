/*
 * Builds the gather page's entire control tree in code, top to bottom: a status banner, three
 * expanders (instructions, login, embedded browser), a file-loading panel, a hidden progress
 * panel, the gather options with action buttons, and an ID box with statistics. Every control that
 * other code needs by name goes through Register, which gives it a Name and adds it to a single
 * NameScope. That scope is attached to the page and completed only after the last control is
 * registered. Click, toggle and selection events are wired to the page's handler methods as each
 * control is created.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AlnoTro.TemplatedControls;
using AlnoTro.Utilities;
using DotNetBrowser.AvaloniaUi;

namespace AlnoTro.Views.Gather;

public partial class MyHeritageGatherPage : UserControl
{
    /// <summary>
    /// Colors are packed ARGB values, where the top byte is alpha, so a zero alpha here means fully
    /// transparent. Immutable brushes can be shared by many controls, so each of these static
    /// instances is created once and reused everywhere on the page.
    /// </summary>
    private static readonly IBrush TransparentBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);
    private static readonly IBrush AccentBrush = new ImmutableSolidColorBrush(0xFF7DB655u);
    private static readonly IBrush WhiteBrush = new ImmutableSolidColorBrush(0xFFFFFFFFu);
    private static readonly IBrush RedBrush = new ImmutableSolidColorBrush(0xFFBF0000u);
    private static readonly IBrush GrayBrush = new ImmutableSolidColorBrush(0xFF808080u);

    /// <summary>
    /// Sections are appended to one vertical StackPanel in display order, so the order of the
    /// root.Children.Add calls below is the on-screen order.
    /// </summary>
    private void BuildLayout()
    {
        // One scope collects every named control on the page, so each name passed to Register
        // below must be distinct across all sections.
        var nameScope = new NameScope();

        var root = new StackPanel();
        // Content is assigned before any children exist; controls added to root afterwards still
        // appear because root is already the page's content.
        Content = root;

        root.Children.Add(new ServiceStatusBanner { ServiceKey = "myheritage" });

        // Instructions
        var helpArea = Register(nameScope, "HelpArea", new Expander());
        helpArea.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Of the three expanders, only the login area starts open; help and browser start
        // collapsed.
        helpArea.IsExpanded = false;
        helpArea.Background = TransparentBrush;
        helpArea.Header = new TextBlock
        {
            Text = "ℹ\uFE0F Instructions",
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Start
        };

        // Spacing of 8 separates the bold heading, the seven steps and the italic note.
        var helpLines = new StackPanel { Spacing = 8 };
        helpLines.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.Bold,
            Inlines = new InlineCollection { "How to gather your MyHeritage DNA data:" }
        });
        // Step numbers are literal text, so inserting or removing a step means renumbering the
        // later strings by hand.
        helpLines.Children.Add(CreateInstructionLine("1. Click \"Web Login\" button - the browser will open below"));
        helpLines.Children.Add(CreateInstructionLine("2. Log in to your MyHeritage account in the browser"));
        helpLines.Children.Add(CreateInstructionLine("3. Navigate to DNA → DNA Matches"));
        helpLines.Children.Add(CreateInstructionLine("4. When the match list appears, the browser will collapse and options will enable"));
        helpLines.Children.Add(CreateInstructionLine("5. Click \"Gather DNA Data\" to start gathering additional data (Chromosomes, ICW, etc.)"));
        helpLines.Children.Add(CreateInstructionLine("6. Expand \"Browser View\" anytime to see progress"));
        helpLines.Children.Add(CreateInstructionLine("7. Click \"Cancel\" to stop gathering, or \"Run Report\" to generate reports"));
        helpLines.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontStyle = FontStyle.Italic,
            Foreground = GrayBrush,
            Margin = new Thickness(0, 5, 0, 0),
            Inlines = new InlineCollection { "Note: You can also load match/chromosome data from CSV files using the \"Load Files\" section." }
        });

        helpArea.Content = new Border
        {
            BorderBrush = AccentBrush,
            BorderThickness = new Thickness(2),
            Padding = new Thickness(15),
            Child = helpLines
        };
        root.Children.Add(helpArea);

        // Login
        var loginArea = Register(nameScope, "LoginArea", new Expander());
        loginArea.HorizontalAlignment = HorizontalAlignment.Stretch;
        loginArea.IsExpanded = true;
        loginArea.Background = TransparentBrush;
        loginArea.Margin = new Thickness(0, 10, 0, 0);
        loginArea.Header = new TextBlock
        {
            Text = "MyHeritage Login",
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Start
        };

        // Four Auto rows: row 0 holds the auto-report switch and rows 1 to 3 hold the buttons,
        // placed by the row argument to CreateLoginButton. Without distinct rows, all four
        // children would stack in the same cell.
        var loginGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto") };

        var autoReportPanel = new StackPanel
        {
            Margin = new Thickness(0, 10, 0, 0),
            Orientation = Orientation.Vertical
        };
        Grid.SetRow(autoReportPanel, 0);
        autoReportPanel.Children.Add(new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Text = "Run reports automatically after gather"
        });
        var autoReportSwitch = Register(nameScope, "ToggleSwitchAutoReport", new ToggleSwitch());
        autoReportSwitch.HorizontalAlignment = HorizontalAlignment.Left;
        // Auto-report starts off; the handler is attached after IsChecked is set, so this initial
        // value does not raise the event.
        autoReportSwitch.IsChecked = false;
        autoReportSwitch.IsCheckedChanged += ToggleSwitchAutoReport_IsCheckedChanged;
        autoReportPanel.Children.Add(autoReportSwitch);
        loginGrid.Children.Add(autoReportPanel);

        loginGrid.Children.Add(CreateLoginButton("Web Login", 1, AccentBrush, WebLogin_Click));
        // This button's color comes from a one-off brush built inline rather than from a shared
        // field.
        loginGrid.Children.Add(CreateLoginButton("Clear Browser Cache", 2, new ImmutableSolidColorBrush(0xFFFF8C00u), ClearCache_Click));
        loginGrid.Children.Add(CreateLoginButton("Web Logout", 3, AccentBrush, WebLogout_Click));

        loginArea.Content = loginGrid;
        root.Children.Add(loginArea);

        // Browser
        var browserArea = Register(nameScope, "BrowserArea", new Expander());
        browserArea.HorizontalAlignment = HorizontalAlignment.Stretch;
        browserArea.IsExpanded = false;
        browserArea.Background = TransparentBrush;
        browserArea.Margin = new Thickness(0, 10, 0, 0);

        var browserHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        browserHeader.Children.Add(new TextBlock
        {
            Text = "Browser View",
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Start
        });
        // Status text starts empty, so the header shows only the title until something writes a
        // red, bold message beside it.
        var browserStatusText = Register(nameScope, "BrowserStatusText", new TextBlock());
        browserStatusText.Text = "";
        browserStatusText.Foreground = RedBrush;
        browserStatusText.FontWeight = FontWeight.Bold;
        browserHeader.Children.Add(browserStatusText);
        browserArea.Header = browserHeader;

        var browserPanel = new StackPanel();
        var browserUrlText = Register(nameScope, "BrowserUrlText", new TextBlock());
        browserUrlText.Text = "";
        browserUrlText.Margin = new Thickness(0, 0, 0, 5);
        browserUrlText.FontSize = 11;
        browserUrlText.Foreground = GrayBrush;
        // Long addresses are cut with an ellipsis on a single line instead of wrapping and pushing
        // the browser down.
        browserUrlText.TextTrimming = TextTrimming.CharacterEllipsis;
        browserPanel.Children.Add(browserUrlText);
        var browserView = Register(nameScope, "MyHeritageBrowserView", new BrowserView());
        // A vertical StackPanel offers its children unlimited height, so without this fixed 400
        // the browser view would have no finite height to fill.
        browserView.Height = 400;
        browserPanel.Children.Add(browserView);

        browserArea.Content = new Border
        {
            BorderBrush = AccentBrush,
            BorderThickness = new Thickness(2),
            Padding = new Thickness(5),
            Child = browserPanel
        };
        root.Children.Add(browserArea);

        // Load files
        var gridFile = Register(nameScope, "gridFile", new Frame());
        gridFile.Background = TransparentBrush;
        gridFile.Margin = new Thickness(0, 10, 0, 0);

        var filePanel = new StackPanel { Spacing = 10 };
        filePanel.Children.Add(new TextBlock { Text = "Match File:", TextAlignment = TextAlignment.Start });
        // Each picker row registers its own Browse button and text box under the given names; the
        // match row and the chromosome row differ only in names and handler.
        filePanel.Children.Add(CreateFilePickerRow(nameScope, "btnMatchPicker", "textMatch", OnMatchPick));
        filePanel.Children.Add(new TextBlock { Text = "Chromosome File:", TextAlignment = TextAlignment.Start });
        filePanel.Children.Add(CreateFilePickerRow(nameScope, "btnChromoPicker", "textChromo", OnChromoPick));

        var buttonFile = Register(nameScope, "buttonFile", new Button());
        buttonFile.Content = "Load Files";
        buttonFile.FontWeight = FontWeight.Bold;
        buttonFile.Foreground = WhiteBrush;
        buttonFile.Background = AccentBrush;
        buttonFile.Height = 40;
        buttonFile.Margin = new Thickness(0, 10, 0, 0);
        buttonFile.Click += File_Click;
        filePanel.Children.Add(buttonFile);

        gridFile.Content = filePanel;
        root.Children.Add(gridFile);

        // Progress
        var gridStatus = Register(nameScope, "gridStatus", new Frame());
        // The whole progress section is hidden at start, even though some labels inside it are
        // individually visible.
        gridStatus.IsVisible = false;
        gridStatus.Background = TransparentBrush;
        gridStatus.Margin = new Thickness(0, 10, 0, 0);

        var progressStack = Register(nameScope, "ProgressStack", new StackPanel());
        // Only labelStatus and labelRemaining start visible; the three per-phase labels start
        // hidden, and every progress bar starts hidden at value 0.
        progressStack.Children.Add(CreateStatusLabel(nameScope, "labelStatus", true, "Enter MyHeritage email address and password above and click 'Login'."));
        progressStack.Children.Add(CreateProgressBar(nameScope, "DNAProgressBar"));
        progressStack.Children.Add(CreateStatusLabel(nameScope, "labelRemaining", true, ""));
        progressStack.Children.Add(CreateStatusLabel(nameScope, "labelStatusChromo", false, "Chromosome Status"));
        progressStack.Children.Add(CreateProgressBar(nameScope, "DNAProgressChromo"));
        progressStack.Children.Add(CreateStatusLabel(nameScope, "labelStatusICW", false, "ICW Status"));
        progressStack.Children.Add(CreateProgressBar(nameScope, "DNAProgressICW"));
        progressStack.Children.Add(CreateStatusLabel(nameScope, "labelStatusTree", false, "Tree Status"));
        progressStack.Children.Add(CreateProgressBar(nameScope, "DNAProgressTree"));

        gridStatus.Content = progressStack;
        root.Children.Add(gridStatus);

        // Gather options
        var optionsFrame = new Frame
        {
            Background = TransparentBrush,
            Margin = new Thickness(0, 10, 0, 0)
        };
        var optionsPanel = new StackPanel { Spacing = 10 };

        var profilePanel = new StackPanel { Orientation = Orientation.Horizontal };
        profilePanel.Children.Add(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Text = "Profile",
            TextAlignment = TextAlignment.Start
        });
        // The width is fixed at 250, and selection changes are routed to
        // comboProfile_SelectedIndexChanged.
        var comboProfile = Register(nameScope, "comboProfile", new ComboBox());
        comboProfile.VerticalAlignment = VerticalAlignment.Center;
        comboProfile.Width = 250;
        comboProfile.HorizontalAlignment = HorizontalAlignment.Left;
        comboProfile.SelectionChanged += comboProfile_SelectedIndexChanged;
        profilePanel.Children.Add(comboProfile);
        optionsPanel.Children.Add(profilePanel);

        var selectPanel = new StackPanel { Margin = new Thickness(0, 10, 0, 0), Spacing = 10 };
        selectPanel.Children.Add(new TextBlock
        {
            FontWeight = FontWeight.Bold,
            Text = "Select what information to gather."
        });
        var switchesPanel = new StackPanel { Orientation = Orientation.Horizontal };
        // Each option is 140 wide plus a 10 right margin. Chromosome and Trees start checked,
        // while ICW and Triangulation start unchecked.
        switchesPanel.Children.Add(CreateGatherOption(nameScope, 140, "Chromosome", "ToggleSwitchChromosome", true,
            ToggleSwitchChromosome_IsCheckedChanged, "Chromosome", "buttonResetChromosome"));
        switchesPanel.Children.Add(CreateGatherOption(nameScope, 140, "ICW", "ToggleSwitchICW", false,
            ToggleSwitchICW_IsCheckedChanged, "ICW", "buttonResetICW"));
        switchesPanel.Children.Add(CreateGatherOption(nameScope, 140, "Triangulation", "ToggleSwitchTriag", false,
            ToggleSwitchTriag_IsCheckedChanged, "Triag", "buttonResetTriag"));
        switchesPanel.Children.Add(CreateGatherOption(nameScope, 140, "Trees", "ToggleSwitchTree", true,
            ToggleSwitchTree_IsCheckedChanged, "Tree", "buttonResetTree"));
        // Passing null for both reset arguments gives this option no Clear button; it is also
        // wider, at 160.
        switchesPanel.Children.Add(CreateGatherOption(nameScope, 160, "FTDNA Trees", "ToggleSwitchFTDNATrees", false,
            ToggleSwitchFTDNATrees_IsCheckedChanged, null, null));
        selectPanel.Children.Add(switchesPanel);
        optionsPanel.Children.Add(selectPanel);

        var rangeOuterPanel = new StackPanel { Margin = new Thickness(0, 10, 0, 0), Orientation = Orientation.Horizontal };
        var rangePanel = new StackPanel { Spacing = 5 };
        rangePanel.Children.Add(new TextBlock { Text = "cM Range" });
        var rangeInputs = new StackPanel { Orientation = Orientation.Horizontal };
        // Both boxes share CreateRangeBox, so they differ only in name and watermark.
        rangeInputs.Children.Add(CreateRangeBox(nameScope, "txtMin", "minimum"));
        rangeInputs.Children.Add(new TextBlock { VerticalAlignment = VerticalAlignment.Center, Text = " to " });
        rangeInputs.Children.Add(CreateRangeBox(nameScope, "txtMax", "maximum"));
        rangePanel.Children.Add(rangeInputs);
        rangeOuterPanel.Children.Add(rangePanel);
        optionsPanel.Children.Add(rangeOuterPanel);

        var actionPanel = new StackPanel { Margin = new Thickness(0, 20, 0, 0), Spacing = 10 };
        var lblFolder = Register(nameScope, "lblFolder", new TextBlock());
        // This is the initial text, shown until something replaces it.
        lblFolder.Text = "You are currently storing your data in UNKNOWN.";
        lblFolder.FontSize = 15;
        lblFolder.Foreground = new ImmutableSolidColorBrush(0xFF000000u);
        lblFolder.VerticalAlignment = VerticalAlignment.Center;
        lblFolder.HorizontalAlignment = HorizontalAlignment.Left;
        actionPanel.Children.Add(lblFolder);

        var buttonGatherMatches = Register(nameScope, "buttonGatherMatches", new Button());
        buttonGatherMatches.Height = 40;
        buttonGatherMatches.Content = "Gather DNA Data";
        buttonGatherMatches.FontWeight = FontWeight.Bold;
        buttonGatherMatches.Foreground = WhiteBrush;
        buttonGatherMatches.Background = AccentBrush;
        buttonGatherMatches.Click += Matches_Click;
        actionPanel.Children.Add(buttonGatherMatches);

        // DockPanel lays children out in insertion order, and its last child fills what remains.
        // Run Report has no Dock set, so it takes the default left edge. Cancel docks to the
        // right. Sync to GF, added last, fills the middle.
        var actionDock = new DockPanel();
        var buttonRunReport = Register(nameScope, "buttonRunReport", new Button());
        buttonRunReport.Height = 40;
        buttonRunReport.Content = "Run Report";
        buttonRunReport.FontWeight = FontWeight.Bold;
        buttonRunReport.Foreground = WhiteBrush;
        buttonRunReport.Background = new ImmutableSolidColorBrush(0xFF736C9Bu);
        buttonRunReport.Click += Report_Click;
        actionDock.Children.Add(buttonRunReport);

        var buttonCancel = Register(nameScope, "buttonCancel", new Button());
        buttonCancel.Height = 40;
        buttonCancel.Content = "Cancel";
        // Without this, Cancel would also dock left, next to Run Report.
        DockPanel.SetDock(buttonCancel, Dock.Right);
        buttonCancel.Background = RedBrush;
        buttonCancel.FontWeight = FontWeight.Bold;
        buttonCancel.Foreground = WhiteBrush;
        buttonCancel.Click += Cancel_Click;
        actionDock.Children.Add(buttonCancel);

        var buttonSyncToGF = Register(nameScope, "buttonSyncToGF", new Button());
        buttonSyncToGF.Height = 40;
        buttonSyncToGF.Content = "Sync to GF";
        buttonSyncToGF.FontWeight = FontWeight.Bold;
        // The 10 side margins keep the filling middle button from touching its neighbours.
        buttonSyncToGF.Margin = new Thickness(10, 0, 10, 0);
        buttonSyncToGF.Foreground = WhiteBrush;
        buttonSyncToGF.Background = new ImmutableSolidColorBrush(0xFF007837u);
        buttonSyncToGF.Click += GFSync_Click;
        actionDock.Children.Add(buttonSyncToGF);

        actionPanel.Children.Add(actionDock);
        optionsPanel.Children.Add(actionPanel);

        optionsFrame.Content = optionsPanel;
        root.Children.Add(optionsFrame);

        // GMP id and statistics
        var statsFrame = new Frame
        {
            Background = TransparentBrush,
            Margin = new Thickness(0, 10, 0, 0)
        };
        // Column 0 sizes to the label, and column 1 (star) gives the text box the remaining width.
        var statsGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };

        var gmpLabel = new TextBlock { Text = "GMP ID: ", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(gmpLabel, 0);
        Grid.SetColumn(gmpLabel, 0);
        statsGrid.Children.Add(gmpLabel);

        var textGMP = Register(nameScope, "textGMP", new TextBox());
        textGMP.Watermark = "GMP";
        Grid.SetRow(textGMP, 0);
        Grid.SetColumn(textGMP, 1);
        textGMP.VerticalAlignment = VerticalAlignment.Center;
        statsGrid.Children.Add(textGMP);

        var stats = Register(nameScope, "stats", new GatherStats());
        Grid.SetRow(stats, 1);
        Grid.SetColumn(stats, 0);
        // Spanning both columns lets the statistics control use the full width under the ID row.
        Grid.SetColumnSpan(stats, 2);
        statsGrid.Children.Add(stats);

        statsFrame.Content = statsGrid;
        root.Children.Add(statsFrame);

        // The scope is attached to this page so that name lookups on it resolve to the registered
        // controls. Complete is called last to mark that registration is finished, so every
        // Register call must happen before it.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Sets the element's Name and registers it under that same name, then returns the element so
    /// the caller can keep configuring it in place.
    /// </summary>
    private static T Register<T>(NameScope nameScope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        nameScope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Builds a wrapping step line, indented 10 on the left under the bold heading.
    /// </summary>
    private static TextBlock CreateInstructionLine(string text)
    {
        return new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 0, 0, 0),
            Inlines = new InlineCollection { text }
        };
    }

    /// <summary>
    /// Builds a 40-high bold button with white text, puts it in the given grid row and attaches the
    /// handler. The caller supplies the background, which lets the cache button differ from the two
    /// accent buttons.
    /// </summary>
    private static Button CreateLoginButton(string text, int row, IBrush background, EventHandler<RoutedEventArgs> onClick)
    {
        var button = new Button
        {
            Height = 40,
            Margin = new Thickness(0, 10, 0, 0),
            Content = text,
            FontWeight = FontWeight.Bold,
            Foreground = WhiteBrush,
            Background = background
        };
        Grid.SetRow(button, row);
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// The button is docked right and added first, so the text box, as the last child, fills the
    /// rest of the row. Adding the text box first would make the button fill instead.
    /// </summary>
    private static DockPanel CreateFilePickerRow(NameScope nameScope, string buttonName, string textBoxName, EventHandler<RoutedEventArgs> onPick)
    {
        var row = new DockPanel();

        var pickButton = Register(nameScope, buttonName, new Button());
        DockPanel.SetDock(pickButton, Dock.Right);
        pickButton.Margin = new Thickness(10, 0, 0, 0);
        pickButton.Content = "Browse...";
        pickButton.Click += onPick;
        row.Children.Add(pickButton);

        row.Children.Add(Register(nameScope, textBoxName, new TextBox()));
        return row;
    }

    /// <summary>
    /// Registers a TextBlock with the shared green text brush, the given initial visibility and the
    /// given starting text, which may be empty.
    /// </summary>
    private static TextBlock CreateStatusLabel(NameScope nameScope, string name, bool isVisible, string text)
    {
        var label = Register(nameScope, name, new TextBlock());
        label.IsVisible = isVisible;
        label.Foreground = CommonFields.GreenTextColor;
        label.Text = text;
        return label;
    }

    /// <summary>
    /// Every bar starts 10 high, hidden and at 0, so a gather phase must both show it and set its
    /// value.
    /// </summary>
    private static ProgressBar CreateProgressBar(NameScope nameScope, string name)
    {
        var progressBar = Register(nameScope, name, new ProgressBar());
        progressBar.Height = 10;
        progressBar.IsVisible = false;
        progressBar.Value = 0;
        return progressBar;
    }

    /// <summary>
    /// Builds a fixed-width column with a named toggle and, optionally, a Clear button under it.
    /// Unlike the other helpers, this one is an instance method because it attaches the instance
    /// handler Reset_Click. The toggle's initial IsChecked is set before its handler is attached,
    /// so the default does not fire the handler.
    /// </summary>
    private StackPanel CreateGatherOption(NameScope nameScope, double width, string content, string switchName, bool isChecked,
        EventHandler<RoutedEventArgs> onCheckedChanged, string? resetClass, string? resetName)
    {
        var panel = new StackPanel
        {
            Width = width,
            Margin = new Thickness(0, 0, 10, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var toggle = Register(nameScope, switchName, new ToggleSwitch());
        toggle.Content = content;
        toggle.HorizontalAlignment = HorizontalAlignment.Left;
        toggle.IsChecked = isChecked;
        toggle.IsCheckedChanged += onCheckedChanged;
        panel.Children.Add(toggle);

        // A Clear button is created only when both the class and the name are given; if either is
        // null, the column holds just the toggle.
        if (resetClass != null && resetName != null)
        {
            var resetButton = new Button();
            // Each Clear button gets its own style class and registered name, but all of them
            // share the Reset_Click handler.
            resetButton.Classes.Add(resetClass);
            resetButton.Content = "Clear";
            Register(nameScope, resetName, resetButton);
            resetButton.FontSize = 12;
            resetButton.Width = 90;
            resetButton.Height = 30;
            resetButton.HorizontalAlignment = HorizontalAlignment.Left;
            resetButton.FontWeight = FontWeight.Bold;
            resetButton.Foreground = WhiteBrush;
            resetButton.Background = RedBrush;
            resetButton.Click += Reset_Click;
            panel.Children.Add(resetButton);
        }

        return panel;
    }

    /// <summary>
    /// Builds a left-aligned, 140-wide named text box whose watermark shows until text is entered.
    /// </summary>
    private static TextBox CreateRangeBox(NameScope nameScope, string name, string watermark)
    {
        var textBox = Register(nameScope, name, new TextBox());
        textBox.HorizontalAlignment = HorizontalAlignment.Left;
        // The Number content type is only a hint to the platform's text input, such as a numeric
        // on-screen keyboard; the box's Text is still an unvalidated string.
        TextInputOptions.SetContentType(textBox, TextInputContentType.Number);
        textBox.Watermark = watermark;
        textBox.Width = 140;
        return textBox;
    }
}
