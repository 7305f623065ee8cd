using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AlnoTro.Behaviors;
using AlnoTro.Logging;
using DotNetBrowser.AvaloniaUi;
using DotNetBrowser.Browser;
using DotNetBrowser.Navigation;

namespace AlnoTro.Views.Kits.Matches;

/// <summary>
/// Shows the sharedcm.example page for <see cref="Url"/> in a browser from BrowserManager. When the
/// page can't be loaded (no connection, or no embedded browser) a short note says so in its place;
/// failures are logged, never thrown.
/// </summary>
public class SharedCmWebView : Border
{
    private const string BrowserId = "sharedcm";

    public static readonly StyledProperty<string?> UrlProperty =
        AvaloniaProperty.Register<SharedCmWebView, string?>(nameof(Url));

    private readonly BrowserView _view;
    private readonly TextBlock _note;
    private IBrowser? _browser;

    public SharedCmWebView()
    {
        MinHeight = 400;
        _view = new BrowserView();
        _note = new TextBlock
        {
            Text = "The shared cM page can't be shown here.",
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12),
            IsVisible = false
        };
        Child = new Grid { Children = { _view, _note } };
    }

    public string? Url
    {
        get => GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    /// <summary>The view is bound to the browser once it is in the visual tree, then the page is loaded.</summary>
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        if (_browser == null)
        {
            try
            {
                _browser = BrowserManager.Instance.GetOrCreateBrowser(BrowserId);
                _view.InitializeFrom(_browser);
            }
            catch (Exception ex)
            {
                _browser = null;
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Browser,
                    $"Shared cM browser not available: {ex.Message}", nameof(OnAttachedToVisualTree));
                ShowNote(true);
                return;
            }
        }
        _ = LoadAsync(Url);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == UrlProperty && _browser != null)
            _ = LoadAsync(Url);
    }

    private async Task LoadAsync(string? url)
    {
        if (_browser == null || string.IsNullOrEmpty(url))
            return;
        bool loaded;
        try
        {
            var result = await _browser.Navigation.LoadUrl(url);
            loaded = result.LoadResult == LoadResult.Completed;
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Browser,
                $"Shared cM page not loaded: {ex.Message}", nameof(LoadAsync));
            loaded = false;
        }
        // A later URL may have been set while this one loaded; only the current one decides.
        if (url == Url)
            ShowNote(!loaded);
    }

    private void ShowNote(bool failed)
    {
        _note.IsVisible = failed;
        _view.IsVisible = !failed;
    }
}
