/*
 * Defines the shared observable base class for view models, and a named tag with separate include
 * and exclude flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace AlnoTro.ViewModels;

public class TagSelection : ViewModelBase
{
	public string Name { get; set; } = null!;
	public bool Include { get; set; }
	public bool Exclude { get; set; }
}

public class ViewModelBase : ObservableObject
{
}
