using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AlnoTro.ViewModels;

/// <summary>
/// View model for subscription plan options.
/// </summary>
public partial class PlanViewModel: ObservableObject
{
	/// <summary>
	/// Command to subscribe to this plan.
	/// </summary>
	public ICommand SubscribeCommand { set; get; } = null!;
	
	/// <summary>
	/// The toolkit generates a public property from each annotated field that raises change
	/// notifications.
	/// </summary>
	[ObservableProperty]
	private string _id = string.Empty;
	
	[ObservableProperty]
	private string _name = string.Empty;
	
	[ObservableProperty]
	private string _description = string.Empty;
	
	[ObservableProperty]
	private decimal _monthlyPrice;
	
	[ObservableProperty]
	private decimal _yearlyPrice;
	
	/// <summary>
	/// Starts as an empty array so bindings never see null; replacing the array raises a change
	/// notification, but editing its elements does not.
	/// </summary>
	[ObservableProperty]
	private string[] _features = [];
	
	[ObservableProperty]
	private bool _isCurrent;
}
