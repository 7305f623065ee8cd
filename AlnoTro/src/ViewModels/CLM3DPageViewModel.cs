/*
 * Holds page state: a public kit list, also readable through an alias property returning the same
 * instance, and three tag collections that stay null until assigned.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using DatabaseCore;

namespace AlnoTro.ViewModels;

public class CLM3DPageViewModel : ViewModelBase
{
    public List<DNA_Kits> dkLists => dkList;

    public List<DNA_Kits> dkList = new();

    public ObservableCollection<SelectableData> IncludedTags { get; set; }
    public ObservableCollection<SelectableData> ExcludedTags { get; set; }
    public ObservableCollection<TagSelection> FullTags { get; set; }
}
