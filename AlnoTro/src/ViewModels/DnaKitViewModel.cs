/*
 * Wraps a kit record for display. Built from a kit, its Name puts the company in parentheses
 * before the kit name. Built from a plain name, it has no Model and is flagged custom, and
 * optionally demo.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DatabaseCore;
using Avalonia;

namespace AlnoTro.ViewModels;

public class DnaKitViewModel : ViewModelBase
{
    private DNA_Kits _model;
    
    public DnaKitViewModel(DNA_Kits model)
    {
        _model = model;
        Name = "(" + model.company + ") " + model.name;
    }

    public DnaKitViewModel(string name, bool isDemo=false)
    {
        Name = name;
        IsCustom = true;
        IsDemo = isDemo;
    }

    public DNA_Kits Model
    {
        get { return _model; }
    }

    public string Name { get;}

    public bool IsCustom { get; }
    public bool IsDemo { get; }
    
    public int ChromosomeCount { get; set; }
    public int AncestorCount { get; set; }
}
