/*
 * Code-behind for a page whose address bar submits on Enter by running the data context's navigate
 * command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using AlnoTro.ViewModels.Gather;
using System.Diagnostics.CodeAnalysis;

namespace AlnoTro.Views.Gather
{
    public partial class BrowserPage : UserControl
    {
        public BrowserPage()
        {
            InitializeComponent();
        }

        private void AddressBar_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // If the DataContext is unset or of another type, the cast yields null and the
                // Enter key is left unhandled.
                var vm = DataContext as BrowserPageViewModel;
                if (vm != null)
                {
                    vm.NavigateToUrlCommand.Execute(null);
                    // Marking the event handled stops it from bubbling on to parent controls.
                    e.Handled = true;
                }
            }
        }
    }
}
