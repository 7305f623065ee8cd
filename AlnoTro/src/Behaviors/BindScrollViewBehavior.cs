/*
 * Keeps a navigation control's vertical scrollbar in step with the page it shows. It listens to
 * change notifications from the control's logical children. Whenever the count changes and exactly
 * one child is left and that child is a control, it reads that page's attached vertical scroll
 * mode from the main view and applies it to the navigation control.
 */
using System;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Labs.Controls;
using Avalonia.LogicalTree;
using Avalonia.Xaml.Interactions.Custom;
using AlnoTro.Views;

namespace AlnoTro.Behaviors;

public class BindScrollViewBehavior : DisposingBehavior<NavigationControl>
{
    protected override IDisposable OnAttachedOverride()
    {
        // Without a router at attach time, no subscription is made, and later page changes are not
        // tracked.
        if (AssociatedObject is not null && AssociatedObject.NavigationRouter is not null)
        {
            var associatedObject = (ILogical)AssociatedObject;

            return Observable
                .FromEventPattern<PropertyChangedEventArgs>(associatedObject.LogicalChildren, nameof(INotifyPropertyChanged.PropertyChanged))
                .Do(x =>
                {
                    if (x.EventArgs.PropertyName == "Count" &&
                        associatedObject.LogicalChildren.Count == 1 &&
                        associatedObject.LogicalChildren[0] is Control control)
                    {
                        ScrollViewer.SetVerticalScrollBarVisibility(AssociatedObject, MainView.GetVerticalScrollMode(control));
                    }
                })
                .Subscribe();
        }

        return Disposable.Empty;
    }
}
