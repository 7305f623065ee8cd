/*
 * Gives page view models default navigation and activation hooks that do nothing and return an
 * already completed task, so subclasses override only the hooks they need.
 */
using System.Threading.Tasks;

namespace AlnoTro.ViewModels;

public class PageViewModelBase : ViewModelBase, IRoutable
{
	public virtual Task OnNavigatedTo()
	{
		return Task.CompletedTask;
	}

	public virtual Task OnNavigatedFrom()
	{
		return Task.CompletedTask;
	}

	public virtual Task OnActivated()
	{
		return Task.CompletedTask;
	}

	public virtual Task OnDeactivated()
	{
		return Task.CompletedTask;
	}
}
