/*
 * Avalonia view that loads its markup, then binds itself to a new subscription view model.
 */
using Avalonia.Controls;
using AlnoTro.ViewModels;

namespace AlnoTro.Views
{
    public partial class SubscriptionPage : UserControl
    {
        public SubscriptionPage()
        {
            InitializeComponent();
            DataContext = new SubscriptionPageViewModel();
        }
    }
}
