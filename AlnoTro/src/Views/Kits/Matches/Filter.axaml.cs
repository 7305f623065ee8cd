/*
 * Avalonia user control built from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AlnoTro.Views.Kits.Matches;

public partial class Filter : UserControl
{
    public Filter()
    {
        // Loads the markup into this control.
        InitializeComponent();
    }
}
