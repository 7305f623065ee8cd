/*
 * Code-behind that builds this control from its XAML markup when constructed.
 */
using Avalonia.Controls;

namespace AlnoTro.Views.Kits.Matches;

public partial class CommandBar : UserControl
{
    public CommandBar()
    {
        InitializeComponent();
    }
}
