/*
 * Code-behind for a user control whose constructor only loads its markup-defined content.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AlnoTro.Views
{
    public partial class Banner : UserControl
    {
        [ExcludeFromCodeCoverage]
        public Banner()
        {
            InitializeComponent();
        }
    }
}
