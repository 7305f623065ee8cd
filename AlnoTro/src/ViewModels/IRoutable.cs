/*
 * Asynchronous hooks for navigation to and from a view model, and for its activation and
 * deactivation.
 */
namespace AlnoTro.ViewModels;

public interface IRoutable
{
    Task OnNavigatedTo();
    Task OnNavigatedFrom();
    Task OnActivated();
    Task OnDeactivated();
}
