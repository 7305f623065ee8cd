/*
 * Shows information toasts in a window's corner through one shared manager, which
 * SetNotificationManager must create before Show has any effect.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using ReactiveUI;
using System;
using System.Reactive.Concurrency;

namespace AlnoTro.Services;

public static class NotificationHelpers
{
    private const int DefaultNotificationTimeout = 10; // seconds

    /// <summary>
    /// Stays null until SetNotificationManager runs, and each call replaces it.
    /// </summary>
    private static WindowNotificationManager _notificationManager;

    public static void SetNotificationManager(Visual host)
    {
        // At most four toasts are shown at once, in the bottom-right corner, inset 15 from the
        // right and 40 from the bottom.
        _notificationManager = new WindowNotificationManager(TopLevel.GetTopLevel(host))
        {
            Position = NotificationPosition.BottomRight,
            MaxItems = 4,
            Margin = new Thickness(0, 0, 15, 40)
        };
    }

    public static void Show(string title, string message, Action onClick = null)
    {
        // Reads the field once, so the check and the scheduled call use the same manager.
        var notificationManager = _notificationManager;

        if (notificationManager is not null)
        {
            // Queued on the UI scheduler, so callers on any thread can raise a toast; each one
            // expires after ten seconds.
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                notificationManager.Show(new Notification(
                                                           title: title,
                                                           message: message,
                                                           type: NotificationType.Information,
                                                           expiration: TimeSpan.FromSeconds(
                                                            DefaultNotificationTimeout),
                                                           onClick: onClick));
            });
        }
    }
}
