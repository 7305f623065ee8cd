/*
 * Opens the gathering screen for each DNA service when its tile is tapped, by handing a page or
 * view model to the shared navigation router on MainViewModel.Instance. Each target is created on
 * its first tap and kept in a field, so later taps return to the same instance with whatever state
 * it still holds. Five handlers wrap creation and navigation in a try/catch that logs under a
 * per-service area and shows an error box. The Ftdna, MyHeritage and GEDmatch handlers navigate
 * without one. MyHeritage is gated on the user level, and FTDNA Browser first shows an info box.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using AlnoTro.ViewModels;
using AlnoTro.ViewModels.Gather;
using AlnoTro.Views.Gather;

namespace AlnoTro.Views;

public partial class GatherPage : UserControl
{
    /// <summary>
    /// Holds a view model rather than a view, unlike the other cached targets; the router is handed
    /// both kinds across these handlers.
    /// </summary>
    private BrowserPageViewModel? _ancestryBrowserPageViewModel;
    private FTDNABrowserPage? _ftdnaBrowserPage;
    private MeAnd23GatherPage? _meAnd23GatherPage;
    private FTDNAGatherPage? _ftdnaGatherPage;
    private MyHeritageGatherPage? _myHeritageGatherPage;
    private GEDmatchGatherPage? _geDmatchGatherPage;
    private LivingDNAGatherPage? _livingDNAGatherPage;
    private GenomelinkGatherPage? _genomelinkGatherPage;

    public GatherPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// As an async void event handler, nothing thrown here reaches a caller, so the catch block is
    /// where a failed construction or navigation becomes a log entry and a visible message.
    /// </summary>
    private async void AncestryBrowser_Tapped(object? sender, TappedEventArgs e)
    {
        try
        {
            // Creating the target only when the field is null means construction happens once, and
            // any failure in it is retried on the next tap because the field stays null.
            if (_ancestryBrowserPageViewModel == null)
                _ancestryBrowserPageViewModel = new BrowserPageViewModel();
            await MainViewModel.Instance.NavigationRouter.NavigateToAsync(_ancestryBrowserPageViewModel);
        }
        catch (Exception ex)
        {
            Logging.AppInsightsLogger.LogError(ex, Logging.AppInsightsLogger.ServiceArea.Ancestry, "Failed to open Ancestry gather page", "AncestryBrowser_Tapped");
            // The box is awaited, so this handler stays suspended until the user dismisses it.
            await MessageBoxManager.GetMessageBoxStandard("Cannot Open Ancestry", 
                    "Cannot open Ancestry gathering page. This feature requires the browser component which is currently unavailable.\n\nPlease reinstall AlnoTro to fix this issue.",
                ButtonEnum.Ok, Icon.Error).ShowAsync();
        }
    }

    private async void Item23andMe_Tapped(object? sender, TappedEventArgs e)
    {
        try
        {
            if (_meAnd23GatherPage == null)
                _meAnd23GatherPage = new MeAnd23GatherPage();
            await MainViewModel.Instance.NavigationRouter.NavigateToAsync(_meAnd23GatherPage);
        }
        catch (Exception ex)
        {
            // The service area argument differs per handler, which lets logged failures be told
            // apart by service.
            Logging.AppInsightsLogger.LogError(ex, Logging.AppInsightsLogger.ServiceArea.TwentyThreeAndMe, "Failed to open 23andMe gather page", "Item23andMe_Tapped");
            await MessageBoxManager.GetMessageBoxStandard("Cannot Open 23andMe", 
                    "Cannot open 23andMe gathering page. This feature requires the browser component which is currently unavailable.\n\nPlease reinstall AlnoTro to fix this issue.",
                ButtonEnum.Ok, Icon.Error).ShowAsync();
        }
    }

    private async void Ftdna_Tapped(object? sender, TappedEventArgs e)
    {
        if (_ftdnaGatherPage == null)
            _ftdnaGatherPage = new FTDNAGatherPage();
        await MainViewModel.Instance.NavigationRouter.NavigateToAsync(_ftdnaGatherPage);
    }

    private async void FtdnaBrowser_Tapped(object? sender, TappedEventArgs e)
    {
        // This info box appears on every tap and is awaited; once the user presses OK, execution
        // continues and the browser page still opens below.
        await MessageBoxManager.GetMessageBoxStandard("Coming Soon", 
                "FTDNA Browser gathering is currently under development and will be available in a future release.\n\nThis feature will require a Gold or Angel subscription.",
            ButtonEnum.Ok, Icon.Info).ShowAsync();
        
        try
        {
            // Cached like the others, so after one successful open the info box is the only new
            // work done on later taps.
            if (_ftdnaBrowserPage == null)
                _ftdnaBrowserPage = new FTDNABrowserPage();
            await MainViewModel.Instance.NavigationRouter.NavigateToAsync(_ftdnaBrowserPage);
        }
        catch (Exception ex)
        {
            Logging.AppInsightsLogger.LogError(ex, Logging.AppInsightsLogger.ServiceArea.FTDNA, "Failed to open FTDNA Browser gather page", "FtdnaBrowser_Tapped");
            await MessageBoxManager.GetMessageBoxStandard("Cannot Open FTDNA Browser", 
                    "Cannot open FTDNA Browser gathering page. This feature requires the browser component which is currently unavailable.\n\nPlease reinstall AlnoTro to fix this issue.",
                ButtonEnum.Ok, Icon.Error).ShowAsync();
        }
    }

    private async void MyHeritage_Tapped(object? sender, TappedEventArgs e)
    {
        // String inequality in C# is ordinal and case-sensitive, so only the exact value "Angel"
        // passes; "angel", an empty string or null all get the info box.
        if (AppSettings.Instance.UserLevel != "Angel")
        {
            await MessageBoxManager.GetMessageBoxStandard("Coming Soon", 
                    "MyHeritage gathering is currently unavailable and will return in a future update.",
                ButtonEnum.Ok, Icon.Info).ShowAsync();
            // Returning here means the MyHeritage page is never constructed for other user levels.
            return;
        }
        
        if (_myHeritageGatherPage == null)
            _myHeritageGatherPage = new MyHeritageGatherPage();
        await MainViewModel.Instance.NavigationRouter.NavigateToAsync(_myHeritageGatherPage);
    }

    private async void GEDmatch_Tapped(object? sender, TappedEventArgs e)
    {
        // Same lazy-create-then-navigate step as the other handlers; the cached page is reused on
        // every later tap.
        if (_geDmatchGatherPage == null)
            _geDmatchGatherPage = new GEDmatchGatherPage();
        await MainViewModel.Instance.NavigationRouter.NavigateToAsync(_geDmatchGatherPage);
    }

    private async void LivingDNA_Tapped(object? sender, TappedEventArgs e)
    {
        try
        {
            // Construction sits inside the try, so an exception thrown by the LivingDNA page
            // constructor is logged and shown rather than escaping the handler.
            if (_livingDNAGatherPage == null)
                _livingDNAGatherPage = new LivingDNAGatherPage();
            await MainViewModel.Instance.NavigationRouter.NavigateToAsync(_livingDNAGatherPage);
        }
        catch (Exception ex)
        {
            Logging.AppInsightsLogger.LogError(ex, Logging.AppInsightsLogger.ServiceArea.LivingDNA, "Failed to open LivingDNA gather page", "LivingDNA_Tapped");
            await MessageBoxManager.GetMessageBoxStandard("Cannot Open LivingDNA", 
                    "Cannot open LivingDNA gathering page. This feature requires the browser component which is currently unavailable.\n\nPlease reinstall AlnoTro to fix this issue.",
                ButtonEnum.Ok, Icon.Error).ShowAsync();
        }
    }

    private async void Genomelink_Tapped(object? sender, TappedEventArgs e)
    {
        try
        {
            // A failed constructor leaves the field null, so the next tap tries to build the
            // Genomelink page again.
            if (_genomelinkGatherPage == null)
                _genomelinkGatherPage = new GenomelinkGatherPage();
            await MainViewModel.Instance.NavigationRouter.NavigateToAsync(_genomelinkGatherPage);
        }
        catch (Exception ex)
        {
            Logging.AppInsightsLogger.LogError(ex, Logging.AppInsightsLogger.ServiceArea.Genomelink, "Failed to open Genomelink gather page", "Genomelink_Tapped");
            await MessageBoxManager.GetMessageBoxStandard("Cannot Open Genomelink", 
                    "Cannot open Genomelink gathering page. This feature requires the browser component which is currently unavailable.\n\nPlease reinstall AlnoTro to fix this issue.",
                ButtonEnum.Ok, Icon.Error).ShowAsync();
        }
    }
}
