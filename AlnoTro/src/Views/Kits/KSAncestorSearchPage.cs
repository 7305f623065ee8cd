using System;
using System.Linq;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AlnoTro.Logging;
using AlnoTro.ViewModels.Kits;

namespace AlnoTro.Views.Kits
{
    /// <summary>
    /// Hosts the ancestor-by-DNA-kit search page.
    /// </summary>
    public partial class KSAncestorSearchPage : Avalonia.Controls.UserControl
    {
        /// <summary>For the XAML loader, which builds the page before it gets its data.</summary>
        public KSAncestorSearchPage()
        {
            InitializeComponent();
        }

        public KSAncestorSearchPage(string company, string kitIdentifier)
        {
            this.InitializeComponent();
            this.DataContext = new KSAncestorSearchViewModel(company, kitIdentifier);
        }

        /// <summary>
        /// An async void handler cannot be awaited by the framework, so failures from Load are
        /// caught and logged here rather than escaping to the UI dispatcher.
        /// </summary>
        protected override async void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);

            // Returns quietly if the DataContext has been replaced by something other than this
            // page's view model.
            if (this.DataContext is not KSAncestorSearchViewModel viewModel)
            {
                return;
            }

            try
            {
                await viewModel.Load();
            }
            catch (Exception exception)
            {
                AppInsightsLogger.LogError(exception, AppInsightsLogger.ServiceArea.Kits, "Failed to load the ancestor list", "KSAncestorSearchPage.OnLoaded");
            }
        }

        /// <summary>
        /// Opens the tree drill-down for the double-clicked ancestor. We resolve the
        /// row's <see cref="KSNameViewModel"/> by walking the event's visual ancestors
        /// for a Control whose DataContext is a KSNameViewModel — the inflated TreeDataGrid
        /// row cells carry the row as DataContext, so this is reliable.
        /// </summary>
        private async void OnRowDoubleTapped(object? sender, TappedEventArgs e)
        {
            if (this.DataContext is not KSAncestorSearchViewModel viewModel)
            {
                return;
            }

            try
            {
                // Yields null when no element between the event source and the root carries a
                // KSNameViewModel, such as a double-click on a header or empty grid area.
                var person = (e.Source as Avalonia.Visual)?
                    .GetSelfAndVisualAncestors()
                    .Select(v => (v as Avalonia.Controls.Control)?.DataContext)
                    .OfType<KSNameViewModel>()
                    .FirstOrDefault();

                // Awaited inside the try so drill-down failures reach the log below instead of
                // escaping this async void handler.
                await viewModel.ShowTreesForAsync(person);
            }
            catch (Exception exception)
            {
                AppInsightsLogger.LogError(exception, AppInsightsLogger.ServiceArea.Kits, "Failed to open the tree drill-down", "KSAncestorSearchPage.OnRowDoubleTapped");
            }
        }
    }
}
