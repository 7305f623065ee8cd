/*
 * Code-behind for a user control whose tap handlers each ask the shared MainViewModel.Instance's
 * NavigationRouter to open a new page or view model. The matches handler and the four clustering
 * handlers first record activity on that same shared instance, so the mark is made before
 * navigation starts; the GEDCOM handler only navigates.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace AlnoTro.Views
{
    public partial class AutosomalPage : UserControl
    {
        [ExcludeFromCodeCoverage]
        public AutosomalPage()
        {
            InitializeComponent();
        }

        private void CLM_Tapped(object? sender, TappedEventArgs e)
        {
            // Records the clustering activity before navigating; CLM, CMA, Shared Clustering and
            // Garravik tiles all count as a cluster run.
            ViewModels.MainViewModel.Instance.MarkClusterRun();
            ViewModels.MainViewModel.Instance.NavigationRouter.NavigateToAsync(new CLM3DPage());
        }

        private void GedCom_Tapped(object? sender, TappedEventArgs e)
        {
            // Navigate to GedcomToWatoPage
            ViewModels.MainViewModel.Instance.NavigationRouter.NavigateToAsync(new People.GedcomToWatoPage());
        }

        private void Matches_Tapped(object? sender, TappedEventArgs e)
        {
            ViewModels.MainViewModel.Instance.MarkMatchesViewed();
            // Unlike the other handlers, this one hands the router a view model instance rather
            // than a page, after MarkMatchesViewed has already run.
            ViewModels.MainViewModel.Instance.NavigationRouter.NavigateToAsync(new Sections.Autosomal.MatchesViewModel());
        }

        private void CMA_Tapped(object? sender, TappedEventArgs e)
        {
            ViewModels.MainViewModel.Instance.MarkClusterRun();
            ViewModels.MainViewModel.Instance.NavigationRouter.NavigateToAsync(new CMAPage());
        }

        private void SharedClustering_Tapped(object? sender, TappedEventArgs e)
        {
            ViewModels.MainViewModel.Instance.MarkClusterRun();
            ViewModels.MainViewModel.Instance.NavigationRouter.NavigateToAsync(new SharedClusteringPage());
        }

        private void GarravikCluster_Tapped(object? sender, TappedEventArgs e)
        {
            ViewModels.MainViewModel.Instance.MarkClusterRun();
            // Every tap constructs a new page instance, so no page object is reused between
            // visits.
            ViewModels.MainViewModel.Instance.NavigationRouter.NavigateToAsync(new GarravikClusterPage());
        }
    }
}
