/*
 * Avalonia user control code-behind whose constructor does nothing beyond loading its markup.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Metadata;
using Avalonia.Xaml.Interactions.Core;
using ReactiveUI;
using AlnoTro.Converters;
using AlnoTro.TemplatedControls.ChromoGraph;

namespace AlnoTro.Views.Kits.Matches;

public partial class KSMatchSearchPage : UserControl
{
    public KSMatchSearchPage()
    {
        // Without this call the control shows no content.
        InitializeComponent();
    }
}
