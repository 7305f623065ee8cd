/*
 * Holds the data a page binds to: a kit list exposed through a read-only property over the same
 * field, and settable collections of included, excluded and full tag selections.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DatabaseCore;

namespace AlnoTro.ViewModels;

public class CMAPageViewModel : ViewModelBase
{
    // Instance fields
    public List<DNA_Kits> dkList =new List<DNA_Kits>();

    public List<DNA_Kits> dkLists
    {
        get =>  dkList;
    }
    
    public ObservableCollection<SelectableData> IncludedTags { get; set; }
    public ObservableCollection<SelectableData> ExcludedTags { get; set; }
    
    public ObservableCollection<TagSelection> FullTags { get; set; }
}
