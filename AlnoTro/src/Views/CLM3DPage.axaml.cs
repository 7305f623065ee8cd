/*
 * Hosts a page whose data context is the static view model Instance set at construction, then
 * starts that view model's asynchronous Load when the control is loaded.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AlnoTro.Behaviors;
using AlnoTro.Services;
using AlnoTro.TemplatedControls;
using AlnoTro.Utilities;
using AlnoTro.ViewModels;
using Avalonia.Media;

namespace AlnoTro.Views;

public partial class CLM3DPage : UserControl
{
    /// <summary>
    /// base.OnLoaded runs only after Load finishes, since it follows the await.
    /// </summary>
    protected override async void OnLoaded(RoutedEventArgs e)
    {
        // Load is skipped if DataContext is null or another type.
        if (DataContext is Clm3DViewModel viewModel)
        {
            await viewModel.Load();
        }

        base.OnLoaded(e);
    }

    [SuppressMessage("ReSharper", "AvaloniaResourceNotResolved")]
    [SuppressMessage("ReSharper", "AvaloniaUnknownProperty")]
    [SuppressMessage("ReSharper", "Xaml.RedundantNameQualifier")]
    [SuppressMessage("ReSharper", "Xaml.RedundantResource")]
    [SuppressMessage("ReSharper", "Xaml.StaticResourceNotResolved")]
    [SuppressMessage("ReSharper", "Xaml.StyleClassNotFound")]
    public CLM3DPage()
    {
        InitializeComponent();

        DataContext = Clm3DViewModel.Instance;
    }
}
