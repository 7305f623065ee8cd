using Avalonia.Controls;
using Avalonia.Controls.Templates;
using AlnoTro.ViewModels;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using AlnoTro.Utilities;
using DatabaseCore;
using ElvoNo.CLM3D;

namespace AlnoTro.ViewModels;

public class CMAViewModel : ViewModelBase
{
    private readonly FlatTreeDataGridSource<TagSelection> _tagSource;
    private readonly ObservableCollection<TagSelection> _tagCollection;


    public CMAViewModel()
    {
        _tagCollection = new ObservableCollection<TagSelection>();

        // Each column takes its property name as its header, and the Exclude and Include columns
        // look up their cell templates by key, so those template resources have to exist under
        // these exact names.
        _tagSource = _tagCollection
            .CreateFlatDataGridSource()
            .AddTextColumn(nameof(TagSelection.Name), x => x.Name)
            .AddTemplateColumn(nameof(TagSelection.Exclude), "ExcludeColumnTemplate")
            .AddTemplateColumn(nameof(TagSelection.Include), "IncludeColumnTemplate");
        
    }

    public async Task Load()
    {
        // Load only empties the collection, and the grid stays bound to it, so any rows added to
        // it later show up without making a new source.
        _tagCollection.Clear();
    }

    public ITreeDataGridSource TagSource => _tagSource;

    /// <summary>The tag grid's rows; the run reads their Include and Exclude ticks.</summary>
    public ObservableCollection<TagSelection> Tags => _tagCollection;

    /// <summary>
    /// Fills the tag grid with the kit's match tags; no kit, or tags that can't be read, leave it
    /// empty. A later kit's load wins.
    /// </summary>
    public async Task LoadTagsAsync(DBManager db, DNA_Kits? kit)
    {
        _tagCollection.Clear();
        _tagRows = new List<CL_Tag>();
        _tagKit = kit;
        if (kit == null) return;
        List<CL_Tag> rows;
        try
        {
            rows = await db.GetCLTags(kit);
        }
        catch
        {
            return;
        }
        if (_tagKit != kit) return;
        _tagRows = rows;
        foreach (var name in rows.Select(t => t.TagName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct())
            _tagCollection.Add(new TagSelection { Name = name });
    }

    /// <summary>The loaded kit's tags, each with the ids of the matches that carry it.</summary>
    public Dictionary<string, List<string>> TagGroups => ClmRunFilter.GroupTags(_tagRows);

    private DNA_Kits? _tagKit;
    private List<CL_Tag> _tagRows = new();
}
