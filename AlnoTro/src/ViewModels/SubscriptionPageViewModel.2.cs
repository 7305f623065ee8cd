/*
 * Backs a subscription page with the current level, details, status, a loading flag and a list of
 * plans. CommunityToolkit's source generator turns each [ObservableProperty] field into a public
 * property that raises PropertyChanged when its value changes, so _statusMessage becomes
 * StatusMessage. That generated code is why both classes are partial.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlnoTro.Services;

namespace AlnoTro.ViewModels;

public partial class SubscriptionPageViewModel : ObservableObject
{
    [ObservableProperty]
    private string _currentLevelDescription = "Free";

    [ObservableProperty]
    private string _subscriptionDetails = "Loading...";

    public ICommand ManageBillingCommand { get; } = new RelayCommand(() => { });

    [ObservableProperty]
    private bool _hasManagedSubscription;

    public ICommand CancelSubscriptionCommand { get; } = new RelayCommand(() => { });
    public ICommand RefreshCommand { get; } = new RelayCommand(() => { });

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Setting this property raises no change notification, so bindings keep the old collection
    /// unless its items are changed in place.
    /// </summary>
    public ObservableCollection<PlanViewModel> Plans { get; set; } = new();
}

public partial class PlanViewModel : ObservableObject
{
    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private bool _isCurrent;

    [ObservableProperty]
    private string _description = "";

    /// <summary>
    /// This starts as an empty array rather than null, so views can enumerate it without a null
    /// check.
    /// </summary>
    [ObservableProperty]
    private string[] _features = Array.Empty<string>();

    [ObservableProperty]
    private decimal _monthlyPrice;

    [ObservableProperty]
    private decimal _yearlyPrice;

    /// <summary>
    /// The generated SubscribeCommand is null until one is assigned.
    /// </summary>
    [ObservableProperty]
    private ICommand? _subscribeCommand;
}
