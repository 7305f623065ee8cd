/*
 * Page whose tap handler opens a fresh gather history page through the shared main view model's
 * navigation router.
 */
using Avalonia.Controls;
using AlnoTro.ViewModels;
using AlnoTro.Views.Gather;
using Avalonia.Input;

namespace AlnoTro.Views
{
    public partial class DataPage : UserControl
    {
        public DataPage()
        {
            // Builds the controls declared in the paired markup.
            InitializeComponent();
        }

        private void Gather_Tapped(object sender, TappedEventArgs e)
        {
            MainViewModel.Instance.NavigationRouter.NavigateToAsync(new GatherHistoryPage());
        }
    }   
}
