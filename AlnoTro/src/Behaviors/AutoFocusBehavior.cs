/*
 * Moves keyboard focus into a text box each time it joins the visual tree, by turning that event
 * into an observable whose subscription lasts as long as the behavior is attached.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Xaml.Interactions.Custom;

namespace AlnoTro.Behaviors;

public class AutoFocusBehavior : DisposingBehavior<TextBox>
{
    protected override IDisposable OnAttachedOverride()
    {
        if (AssociatedObject is not null)
        {
            return Observable.FromEventPattern(AssociatedObject, nameof(AssociatedObject.AttachedToVisualTree))
                .Subscribe(_ => { AssociatedObject.Focus(NavigationMethod.Unspecified); });
        }

        return Disposable.Empty;
    }
}
