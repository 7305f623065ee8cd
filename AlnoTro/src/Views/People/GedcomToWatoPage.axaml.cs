/*
 * Avalonia user control code-behind whose constructor only loads its XAML-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AlnoTro.Views.People;

public partial class GedcomToWatoPage : UserControl
{
    public GedcomToWatoPage()
    {
        InitializeComponent();
    }
}
