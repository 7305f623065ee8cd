/*
 * Avalonia user control whose constructor only loads its layout from markup.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using AlnoTro.Logging;
using Zafiro.Avalonia.Dialogs;

namespace AlnoTro.Views.Gather;

public partial class GatherStats : UserControl
{
    public GatherStats()
    {
        // Skipping this leaves the markup-declared children uncreated.
        InitializeComponent();
    }
}
