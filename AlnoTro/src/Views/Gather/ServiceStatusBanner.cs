using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AlnoTro.Services;

namespace AlnoTro.Views.Gather;

/// <summary>
/// A strip at the top of a gather page with the service-status feed's notice for one vendor
/// (<see cref="ServiceKey"/>, e.g. "ancestry"). It is hidden while the feed has nothing to say
/// about that vendor, when the feed can't be read, and when the notice doesn't apply to this
/// client version.
/// </summary>
public class ServiceStatusBanner : Border
{
    public static readonly StyledProperty<string> ServiceKeyProperty =
        AvaloniaProperty.Register<ServiceStatusBanner, string>(nameof(ServiceKey));

    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap };

    public ServiceStatusBanner()
    {
        IsVisible = false;
        Padding = new Thickness(10, 6);
        Margin = new Thickness(0, 0, 0, 8);
        CornerRadius = new CornerRadius(4);
        BorderThickness = new Thickness(1);
        Child = _text;
    }

    /// <summary>The vendor's key in the feed's services map.</summary>
    public string ServiceKey
    {
        get => GetValue(ServiceKeyProperty);
        set => SetValue(ServiceKeyProperty, value);
    }

    protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        if (string.IsNullOrEmpty(ServiceKey)) return;
        // The feed service catches its own failures and then returns null (no banner).
        var status = await ServiceStatusService.Instance.GetServiceAsync(ServiceKey);
        Show(status);
    }

    private void Show(ServiceStatus status)
    {
        string version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";
        string text = null;
        if (status != null
            && !ServiceStatusService.PredatesIssue(status, version)
            && !ServiceStatusService.ResolvedInThisBuild(status, version))
        {
            // An explicit banner text wins; otherwise the status message, but only while the
            // service is not operational.
            text = !string.IsNullOrWhiteSpace(status.Banner?.Text) ? status.Banner.Text
                : status.IsOperational ? null : status.Message;
            if (!string.IsNullOrWhiteSpace(text))
            {
                string badge = ServiceStatusService.BadgeLabel(status.Status);
                if (badge.Length > 0) text = $"{badge}: {text}";
                if (ServiceStatusService.NeedsUpdate(status, version))
                    text += $" Update AlnoTro to version {status.MinClientVersion} or later.";
            }
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            IsVisible = false;
            return;
        }

        (Background, BorderBrush) = ServiceStatusService.ResolveLevel(status.Banner?.Level, status.Status) switch
        {
            "warning" => (Brush.Parse("#FFFFF4E0"), Brush.Parse("#FFE0A030")),
            "tip" => (Brush.Parse("#FFEAF6E4"), Brush.Parse("#FF7DB655")),
            _ => (Brush.Parse("#FFE8F1FB"), Brush.Parse("#FF585EA4"))
        };
        _text.Text = text;
        IsVisible = true;
    }
}
