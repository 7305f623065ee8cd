// Stand-in for the AvaloniaProgressRing package, which no registry serves here: a busy indicator
// (an indeterminate progress bar) shown while IsActive is true. Written from what AlnoTro uses; it
// is not the package's code.
using Avalonia;
using Avalonia.Controls;

namespace AvaloniaProgressRing;

public class ProgressRing : ProgressBar
{
    public static readonly StyledProperty<bool> IsActiveProperty =
        AvaloniaProperty.Register<ProgressRing, bool>(nameof(IsActive), true);

    protected override Type StyleKeyOverride => typeof(ProgressBar);

    public ProgressRing()
    {
        IsIndeterminate = true;
        MinWidth = 0;
    }

    public bool IsActive
    {
        get => GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == IsActiveProperty) IsIndeterminate = IsActive;
    }
}
