using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.ApplicationLifetimes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zafiro.Avalonia.Dialogs;
using Zafiro.UI;
using Zafiro.Avalonia.Services;

namespace AlnoTro.Services;

public class UIServices
{
    public UIServices(INotificationService notificationService, IDialog dialog)
    {
        Dialog = dialog;
        Notification = notificationService;
    }

    public IDialog Dialog { get; }

    public INotificationService Notification { get; }

    /// <summary>
    /// Built on first use of the type; the setter lets other code swap in its own services.
    /// </summary>
    public static UIServices Instance { get; set; } = GetInstance();

    private static UIServices GetInstance()
    {
        if (Design.IsDesignMode)
        {
            // In the designer, no windows or toasts are created.
            return new UIServices(new DesignNotificationService(), new DesignDialogService());
        }

        return new UIServices(GetNotificationService(), Zafiro.Avalonia.Dialogs.DialogService.Create());
    }

    private static NotificationService GetNotificationService()
    {
        // The cast requires a classic desktop lifetime and throws under any other lifetime.
        var manager = new WindowNotificationManager(
            TopLevel.GetTopLevel(((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime)!.MainWindow))
        {
            Position = NotificationPosition.BottomRight
        };

        return new NotificationService(manager);
    }
}

internal class DesignDialogService : IDialog
{
    public Task<bool> Show(object viewModel, string title, Func<Zafiro.Avalonia.Dialogs.ICloseable, IEnumerable<IOption>> optionsFactory)
    {
        // Reports false right away without showing anything.
        return Task.FromResult(false);
    }
}

internal class DesignNotificationService : INotificationService
{
    /// <summary>
    /// Completes at once, so awaiting callers never block in the designer.
    /// </summary>
    public Task Show(string message, CSharpFunctionalExtensions.Maybe<string> title)
    {
        return Task.CompletedTask;
    }
}
