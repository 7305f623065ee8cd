/*
 * A match search screen runs a load command that fills Items under a filter while an observable
 * loading flag is raised. Selected matches feed a compare command, a compare tip can be dismissed,
 * and a shared-amount panel opens and closes by its own commands.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using DatabaseCore;
using AlnoTro.Services;

namespace AlnoTro.ViewModels.Kits.Matches;

public interface IKSMatchSearchViewModel
{
    ICommand LoadMatches { get; }
    IObservable<bool> IsLoading { get; }
    FilterViewModel Filter { get; }
    ReadOnlyObservableCollection<Match> Items { get; }
    ICommand CompareCommand { get; }
    IEnumerable<CB_Match> Matches { get; }
    /// <summary>
    /// Publishes the whole current selection as one list, not as single items.
    /// </summary>
    IObservable<List<CB_Match>> SelectedMatches { get; }
    bool IsCompareTipDisplayed { get; }
    ICommand DismissCompareTip { get; }
    string SharedCmUrl { get; }
    /// <summary>
    /// Nullable and settable, so the birth year may be left unset.
    /// </summary>
    int? YourBirthYear { get; set; }
    ICommand ShowSharedCm { get; }
    ICommand CloseSharedCm { get; }
}
