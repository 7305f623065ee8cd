using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using AlnoTro.TemplatedControls;
using AlnoTro.ViewModels;
using AlnoTro.Views;
using Xunit;
using static AlnoTro.Tests.Ui.UiSession;

namespace AlnoTro.Tests.Ui;

/// <summary>Start, login, home and navigation, through the program's own windows and pages.</summary>
public class ShellTests
{
    [AvaloniaFact]
    public void Start_login_home_and_navigation()
    {
        var window = OpenMainWindow();

        // Start: the login page.
        var login = Assert.IsType<OptionPage>(Router.CurrentPage);
        Assert.Contains(window.GetVisualDescendants(), v => v == login);
        var status = Find<Label>(login, "labelStatus");
        var user = Find<TextBox>(login, "UserName");
        var password = Find<TextBox>(login, "Password");

        // An empty user name or password is refused with the page's message.
        Click(window, Find<Button>(login, "btnLogin"));
        Assert.True(WaitFor(() => status.Content as string == "Please, select a credential first"));

        // A real user goes to the sign-in services, which can't be reached: the connection error.
        user.Text = "someone";
        password.Text = "secret";
        Click(window, Find<Button>(login, "btnLogin"));
        Assert.True(WaitFor(() => (status.Content as string ?? "").Contains("error connecting"), 60000), status.Content as string);
        Assert.Same(login, Router.CurrentPage);

        // The program's own demo login reaches Home, which creates the database and shows it OK.
        user.Text = "demo";
        password.Text = "demo";
        Click(window, Find<Button>(login, "btnLogin"));
        Assert.True(WaitFor(() => Router.CurrentPage is HomePage));
        var nav = MainViewModel.Instance.Navigation;
        Assert.True(WaitFor(() => nav.DatabaseIndicatorText == "✅ DB"), nav.DatabaseErrorMessage);
        Assert.True(File.Exists(Path.Combine(DataDir, "AlnoTro.db")));

        // The header opens its pages, and Back returns.
        nav.GatherCommand.Execute(null);
        Assert.True(WaitFor(() => Router.CurrentPage is GatherPage));
        nav.AutosomalCommand.Execute(null);
        Assert.True(WaitFor(() => Router.CurrentPage is AutosomalPage));
        nav.PeopleCommand.Execute(null);
        Assert.True(WaitFor(() => Router.CurrentPage is PeoplePage));
        nav.SettingsCommand.Execute(null);
        Assert.True(WaitFor(() => Router.CurrentPage is SettingsPage));
        var back = window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "←");
        Click(window, back);
        Assert.True(WaitFor(() => Router.CurrentPage is PeoplePage));

        // Every tile opens its screen.
        var expected = new Dictionary<string, Func<object, bool>>
        {
            ["Common Ancestors"] = p => p is ViewModels.People.CommonAncestorsViewModel,
            ["My Trees"] = p => p is ViewModels.People.MyTreesViewModel,
            ["Kits"] = p => p is Sections.Common.KitListViewModel,
        };
        OpenEachTile(window, nav.PeopleCommand, () => Router.CurrentPage is PeoplePage, expected);
        OpenEachTile(window, nav.AutosomalCommand, () => Router.CurrentPage is AutosomalPage, new Dictionary<string, Func<object, bool>>
        {
            ["Garravik Interactive Cluster"] = p => p is GarravikClusterPage,
            ["Collins-Leeds Method (CLM)"] = p => p is CLM3DPage,
            ["CMA"] = p => p is CMAPage,
            ["Shared Clustering"] = p => p is SharedClusteringPage,
            // Matches shows the kit list to pick a kit from.
            ["Matches"] = p => p is Sections.Common.KitListViewModel,
        });
        OpenEachTile(window, nav.GatherCommand, () => Router.CurrentPage is GatherPage, new Dictionary<string, Func<object, bool>>
        {
            ["Ancestry Browser"] = p => p is ViewModels.Gather.BrowserPageViewModel,
            ["23andMe"] = p => p is Views.Gather.MeAnd23GatherPage,
            ["Family Tree DNA"] = p => p is Views.Gather.FTDNAGatherPage,
            ["FTDNA Browser"] = p => p is Views.Gather.FTDNABrowserPage,
            ["My Heritage"] = p => p is Views.Gather.MyHeritageGatherPage,
            ["GEDmatch"] = p => p is Views.Gather.GEDmatchGatherPage,
            ["LivingDNA"] = p => p is Views.Gather.LivingDNAGatherPage,
            ["Genomelink"] = p => p is Views.Gather.GenomelinkGatherPage,
        });

        // Logout returns to the login page.
        nav.LogoutCommand.Execute(null);
        Assert.True(WaitFor(() => Router.CurrentPage is OptionPage));
    }

    /// <summary>Taps each tile of a menu page, found by its title, and checks the screen it opens.</summary>
    private static void OpenEachTile(Window window, System.Windows.Input.ICommand openMenu, Func<bool> onMenu,
        Dictionary<string, Func<object, bool>> expected)
    {
        foreach (var (title, isScreen) in expected)
        {
            openMenu.Execute(null);
            Assert.True(WaitFor(onMenu));
            Pump(50);
            var tile = ((Control)Router.CurrentPage).GetVisualDescendants().OfType<MenuPageItem>().First(t => t.Title == title);
            tile.BringIntoView();
            Pump(50);
            Click(window, tile);
            // A tile may first show a notice; it is dismissed as a user would.
            WaitFor(() => isScreen(Router.CurrentPage) || window.OwnedWindows.Count > 0, 5000);
            foreach (var box in window.OwnedWindows.ToList()) box.Close();
            Assert.True(WaitFor(() => isScreen(Router.CurrentPage)), title + " opened " + Router.CurrentPage);
        }
    }
}
