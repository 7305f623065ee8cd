/*
 * Wraps one KSSurname summary for a grid row and carries the company and kit identifier needed to
 * open the name search for that surname when it is tapped. A private constructor backs the shared
 * PlaceHolder instance.
 */
using Avalonia.Labs.Controls;
using DatabaseCore;
using ReactiveUI;
using System.Threading.Tasks;
using System.Windows.Input;
using AlnoTro.Views.Kits;

namespace AlnoTro.ViewModels.Kits;

public class KSSurnameViewModel : ViewModelBase
{
    private readonly KSSurname _model;
    private readonly string _company;
    private readonly string _kitIdentifier;

    public KSSurnameViewModel(string company, string kitIdentifier, KSSurname model)
    {
        _company = company;
        _kitIdentifier = kitIdentifier;
        _model = model;
        Surname = model.Surname;
        NameCount = model.NameCount;
        TreeCount = model.TreeCount;
        // The command wraps SurnameTapped so the view can bind the tap to it.
        SurnameTappedCommand = ReactiveCommand.CreateFromTask(async () => await SurnameTapped());
    }

    private KSSurnameViewModel()
    {
    }

    /// <summary>
    /// The private setter means only the PlaceHolder initializer can mark an instance.
    /// </summary>
    public bool IsPlaceHolder { get; private set; }

    public KSSurname Model => _model;

    public string? Surname { get; }

    public int NameCount { get; }

    public int TreeCount { get; }

    public ICommand SurnameTappedCommand { get; }

    private async Task SurnameTapped()
    {
        // The surname, company and kit identifier given at construction become the name search
        // page's arguments.
        var kitSearchPage = new KSNameSearchPage(_company, _kitIdentifier, Surname);
        await MainViewModel.Instance.NavigationRouter.NavigateToAsync(kitSearchPage, NavigationMode.Normal);
    }

    /// <summary>
    /// Built with the empty constructor, so apart from IsPlaceHolder every member keeps its default
    /// value, including a null command.
    /// </summary>
    public static KSSurnameViewModel PlaceHolder { get; } = new() { IsPlaceHolder = true };
}
