/*
 * Hosts a surname search view whose data comes from a KSSurnameSearchViewModel built from a
 * company and kit identifier, then loaded once the control is loaded.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AlnoTro.ViewModels.Kits;

namespace AlnoTro.Views.Kits
{
    public partial class KSSurnameSearchPage : UserControl
    {
        /// <summary>For the XAML loader, which builds the page before it gets its data.</summary>
        public KSSurnameSearchPage()
        {
            InitializeComponent();
        }

        public KSSurnameSearchPage(string company, string kitIdentifier)
        {
            InitializeComponent();
            this.DataContext = new KSSurnameSearchViewModel(company, kitIdentifier);

        }
        protected override async void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            // Without a view model of this type, such as after the parameterless constructor,
            // nothing is loaded.
            if (DataContext is KSSurnameSearchViewModel vm)
            {
                try
                {
                    await vm.Load();
                }
                catch (System.Exception ex)
                {
                    // Load errors go only to debug output.
                    System.Diagnostics.Debug.WriteLine(ex);
                }
            }
        }


    }
}
