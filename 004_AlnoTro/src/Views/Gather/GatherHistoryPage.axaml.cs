using Avalonia.Controls;

namespace AlnoTro.Views.Gather;

public partial class GatherHistoryPage : UserControl
{
    /// <summary>
    /// Placeholder view with no behaviour beyond loading its markup.
    /// </summary>
    public GatherHistoryPage()
    {
        InitializeComponent();
    }
}
