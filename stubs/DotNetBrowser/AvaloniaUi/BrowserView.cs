// A plain stand-in for DotNetBrowser.AvaloniaUi: no rendering, no network.
// BrowserView: the control that would show a browser's page. Here it is a plain bordered box with a
// short note that the embedded browser is not available; InitializeFrom binds it to a browser.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DotNetBrowser.AvaloniaUi
{
    public class BrowserView : Border
    {
        public BrowserView()
        {
            BorderBrush = Brushes.LightGray;
            BorderThickness = new Thickness(1);
            Background = Brushes.WhiteSmoke;
            Child = new TextBlock
            {
                Text = "The embedded browser is not available in this build, so web pages can't be shown here.",
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12),
                Foreground = Brushes.DimGray
            };
        }

        /// <summary>The browser this view is bound to (set by InitializeFrom).</summary>
        internal DotNetBrowser.Browser.IBrowser Browser { get; set; }
    }
}

namespace DotNetBrowser.Browser
{
    using DotNetBrowser.AvaloniaUi;

    public static class BrowserViewExtensions
    {
        /// <summary>Binds the view to <paramref name="browser"/>; the view then stands for that browser's page.</summary>
        public static void InitializeFrom(this BrowserView view, IBrowser browser)
        {
            ArgumentNullException.ThrowIfNull(view);
            ArgumentNullException.ThrowIfNull(browser);
            view.Browser = browser;
        }
    }
}
