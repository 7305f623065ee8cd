/*
 * Hosts a credential form whose constructors build a view model from a company value and bind it
 * as DataContext; the new, close and save handlers each forward to that same view model and await
 * its task.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AlnoTro.ViewModels;

namespace AlnoTro.Views;

public partial class CredentialPage : UserControl
{
    private CredentialPageViewModel _viewModel;
        
    public CredentialPage()
    {
        InitializeComponent();
        // The chained assignment gives the bindings and the handlers one shared instance.
        DataContext = _viewModel = new CredentialPageViewModel("");
    }
    public CredentialPage( string company)
    {
        InitializeComponent();
        DataContext = _viewModel = new CredentialPageViewModel(company);
    }
    /// <summary>
    /// Async void matches the routed event handler signature, so the view model's task can be
    /// awaited here.
    /// </summary>
    private async void NewTappedCommand(object sender, RoutedEventArgs e)
    {
       await _viewModel.NewTapped();
    }
    private  async void CloseTappedCommand(object  sender, RoutedEventArgs e)
    {
        await _viewModel.CloseTapped();
    }
    private  async void SaveTappedCommand(object  sender, RoutedEventArgs e)
    {
        await _viewModel.SaveTapped();
    }
}
