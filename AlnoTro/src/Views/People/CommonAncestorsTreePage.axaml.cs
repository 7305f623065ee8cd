/*
 * Builds a user control whose visual layout is loaded from its paired XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;

namespace AlnoTro.Views.People;


public partial class CommonAncestorsTreePage : UserControl
{
    public CommonAncestorsTreePage()
    {
        // Loads the XAML layout, so its child controls exist only after this call.
        InitializeComponent();
    }
}
