/*
 * Code-behind for a user control whose layout comes from its markup.
 */
using Avalonia.Controls;

namespace AlnoTro.Sections.Common
{
    public partial class KitListView : UserControl
    {

        public KitListView()
        {
            // Loads the paired markup into this control.
            InitializeComponent();
        }

    }
}
