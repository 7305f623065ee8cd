/*
 * Plain user control that TextTemplateFactory creates and binds through Viewer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Immutable;

namespace AlnoTro.Views.DataGrid;

public partial class TextPropertyView : UserControl
{
    public TextPropertyView()
    {
        InitializeComponent();
    }
}
