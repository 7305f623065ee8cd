using Avalonia.Controls;
using Avalonia.Controls.Templates;
using AlnoTro.ViewModels;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using AlnoTro.Utilities;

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
}
