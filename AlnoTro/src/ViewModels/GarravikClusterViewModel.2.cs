/*
 * Holds the bindable state of a DNA match clustering screen. This covers kit and cM filters,
 * clustering options, run and error status, export and navigation commands, hover details and the
 * selected cluster's members. Properties marked [Reactive] get change notification woven in by
 * ReactiveUI.Fody, so a bound view updates whenever one is set to a new value. The two collections
 * are get-only, and they announce their own item changes. Numeric settings such as cM ranges,
 * cluster sizes and thresholds for shared cM are held as text that starts empty.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text.Json;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using AlnoTro.Models;
using AlnoTro.Services;
using DynamicData;
using DynamicData.Binding;
using GeneGenie.AlnoTro.FileUtils;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ReactiveUI.Validation.Extensions;
using ored.ClusterAlgorithms;
using ored.RelationshipMapping;
using static ored.RelationshipMapping.RelationshipPathCalculator;

namespace AlnoTro.ViewModels;

/// <summary>
/// One entry in the cluster navigation list, carrying only the text that is shown for it.
/// </summary>
public class ClusterNavItem
{
    public string DisplayName { get; set; } = "";
}

public class GarravikClusterViewModel : ReactiveObject
{
    [Reactive] public string KitFilter { get; set; } = "All";
    public DynamicData.Binding.ObservableCollectionExtended<DnaKitViewModel> DnaKitOptions { get; } = new();
    [Reactive] public DnaKitViewModel SelectedKit { get; set; }
    /// <summary>
    /// The cM bounds are strings that stay empty until the user types, so any code reading them as
    /// numbers has to cope with empty or non-numeric text.
    /// </summary>
    [Reactive] public string CmRangeFrom { get; set; } = "";
    [Reactive] public string CmRangeTo { get; set; } = "";
    [Reactive] public string SurnameList { get; set; } = "";
    public List<ClusteringMethodOption> ClusteringMethodOptions { get; } = new();
    [Reactive] public ClusteringMethodOption SelectedClusteringMethodOption { get; set; }
    [Reactive] public bool HasAncestorData { get; set; }
    [Reactive] public bool ShowChromoBrowser { get; set; }
    [Reactive] public bool HasChromosomeData { get; set; }
    [Reactive] public bool HideUnclustered { get; set; }
    /// <summary>
    /// The setter is private, so only this class can change the flag and bindings can only read it.
    /// </summary>
    [Reactive] public bool IsWic { get; private set; }
    [Reactive] public int SelectedWicThreshold { get; set; }
    [Reactive] public string MaxClusterSize { get; set; } = "";
    /// <summary>
    /// Like IsWic, this can be read from outside the class but written only from inside it.
    /// </summary>
    [Reactive] public bool IsHierarchical { get; private set; }
    [Reactive] public string MinCmToCluster { get; set; } = "";
    [Reactive] public string MinClusterSize { get; set; } = "";
    [Reactive] public string MinIcwSharedCm { get; set; } = "";
    public System.Windows.Input.ICommand RunClusteringCommand { get; }
    [Reactive] public bool IsRunning { get; set; }
    public System.Windows.Input.ICommand CancelCommand { get; }
    [Reactive] public string Status { get; set; } = "";
    [Reactive] public bool IsError { get; set; }
    public System.Windows.Input.ICommand ExportHtmlCommand { get; }
    public System.Windows.Input.ICommand ExportExcelCommand { get; }
    public System.Windows.Input.ICommand OpenOutputFolderCommand { get; }
    public System.Windows.Input.ICommand FitToViewCommand { get; }
    /// <summary>
    /// The property is get-only, so the bound instance stays the same and a refresh must clear and
    /// refill it rather than replace it.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ClusterNavItem> ClusterNavItems { get; } = new();
    /// <summary>
    /// This may be null, so code reading the selection must handle the case where nothing is
    /// chosen.
    /// </summary>
    [Reactive] public ClusterNavItem? SelectedNavCluster { get; set; }
    [Reactive] public string HoveredMatchA { get; set; } = "";
    [Reactive] public string HoveredMatchB { get; set; } = "";
    [Reactive] public string HoveredCorrelationInfo { get; set; } = "";
    [Reactive] public bool ShowAllClusters { get; set; }
    [Reactive] public string SelectedClusterSummary { get; set; } = "";
    /// <summary>
    /// The same instance is kept for its whole life, so member rows are updated by changing its
    /// contents.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ClusterMemberItem> ClusterMembers { get; } = new();
}

public class ClusterMemberItem
{
    public string ClusterDisplay { get; set; } = "";
}
