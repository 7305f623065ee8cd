using AlnoTro.Sections.Common;
using AlnoTro.ViewModels;
using AlnoTro.ViewModels.People;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace AlnoTro.Views
{
    public partial class PeoplePage : UserControl
    {
        public PeoplePage()
        {
            // Loads the companion XAML layout; its controls exist only after this call.
            InitializeComponent();
        }

        private void CommonAncestors_Tapped(object? sender, TappedEventArgs e)
        {
            // Each tap builds a fresh view model and hands it to the shared router, so no state
            // carries over from earlier visits.
            MainViewModel.Instance.NavigationRouter.NavigateToAsync(new CommonAncestorsViewModel());
        }
        private void MyTrees_Tapped(object? sender, TappedEventArgs e)
        {
            MainViewModel.Instance.NavigationRouter.NavigateToAsync(new MyTreesViewModel());
        }
        private void Kits_Tapped(object? sender, TappedEventArgs e)
        {
            // ShowHelp is assigned after the constructor runs, overriding any value it set.
            MainViewModel.Instance.NavigationRouter.NavigateToAsync(new KitListViewModel(Services.BusinessServices.Instance.ReportBuilder, false) { ShowHelp = true });
        }
    }
}
