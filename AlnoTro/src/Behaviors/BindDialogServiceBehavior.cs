/*
 * Creates a dialog service for the visual it is attached to and pushes it out through a
 * one-way-to-source binding. The bound view model receives the service on attach and has it set
 * back to null on detach.
 */
using Avalonia;
using Avalonia.Xaml.Interactivity;
using AlnoTro.Logging;
using AlnoTro.Services;

namespace AlnoTro.Behaviors;

public class BindDialogServiceBehavior : Behavior<Avalonia.Visual>
{
    public static readonly StyledProperty<IDialogService?> DialogServiceProperty =
        AvaloniaProperty.Register<BindDialogServiceBehavior, IDialogService?>(
            nameof(DialogService),
            defaultBindingMode: Avalonia.Data.BindingMode.OneWayToSource);

    public IDialogService? DialogService
    {
        get => GetValue(DialogServiceProperty);
        set => SetValue(DialogServiceProperty, value);
    }

    protected override void OnAttachedToVisualTree()
    {
        if (AssociatedObject is null)
        {
            return;
        }

        DialogService = new DialogService(AssociatedObject);
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        DialogService = null;
    }
}
