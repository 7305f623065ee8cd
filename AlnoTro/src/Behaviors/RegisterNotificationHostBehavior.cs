/*
 * Registers the visual it is attached to as the notification host through NotificationHelpers when
 * it enters the visual tree. There is nothing to undo on detach.
 */
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Xaml.Interactions.Custom;
using AlnoTro.Services;

namespace AlnoTro.Behaviors
{

    public class RegisterNotificationHostBehavior : AttachedToVisualTreeBehavior<Visual>
    {

        protected override IDisposable OnAttachedToVisualTreeOverride()
        {
            if (AssociatedObject != null)
            {
                NotificationHelpers.SetNotificationManager(AssociatedObject);
            }
            return Disposable.Empty;
        }
    }
}
