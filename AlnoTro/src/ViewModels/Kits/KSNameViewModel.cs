/*
 * Wraps one KSName record for display, copying its fields and turning its birth and death date
 * strings into yyyy-MM-dd text; a separate placeholder instance marks a row that stands for no
 * record.
 */
using DatabaseCore;
using GeneGenie.Gedcom;

namespace AlnoTro.ViewModels.Kits;

public class KSNameViewModel : ViewModelBase
{
    public static KSNameViewModel PlaceHolder = new();

    public KSNameViewModel(KSName model)
    {
        // One GedcomDate parses both dates. An exception from either parse leaves that date and
        // any later one unset, but the remaining fields are still copied below the try. A parsed
        // value such as 1900-01-02 03:00 is shown as 1900-01-02, which also makes text sorting
        // follow date order.
        try
        {
            var date = new GedcomDate();
            date.ParseDateString(model.BirthDate);
            if (date.DateTime1 != null)
            {
                BirthDate = date.DateTime1.Value.ToString("yyyy-MM-dd");
            }
            date.ParseDateString(model.DeathDate);
            if (date.DateTime1 != null)
            {
                DeathDate = date.DateTime1.Value.ToString("yyyy-MM-dd");
            }
        }
        catch
        {
            // Ignore any dates we can't parse
        }
        _model = model;
        Name = model.Name;
        Surname = model.Surname;
        BirthPlace = model.BirthPlace;
        DeathPlace = model.DeathPlace;
        TreeCount = model.TreeCount;
    }
    
    /// <summary>
    /// Only PlaceHolder uses this constructor; all data members stay at their defaults.
    /// </summary>
    private KSNameViewModel()
    {
        IsPlaceHolder = true;
    }

    public bool IsPlaceHolder { get; }

    public KSName Model => _model;

    public string? Name { get; }

    public string? Surname { get; }

    public string? BirthDate { get; }

    public string? DeathDate { get; }

    public string? BirthPlace { get; }

    public string? DeathPlace { get; }

    public int TreeCount { get; }

    private KSName _model;
}
