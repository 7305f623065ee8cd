/*
 * Avalonia user control code-behind that loads its layout from XAML.
 */
namespace AlnoTro.Sections.Autosomal;

using Avalonia.Controls;

public partial class KitsView : UserControl
{
    public KitsView()
    {
        this.InitializeComponent();
    }
}
