using CommunityToolkit.Mvvm.ComponentModel;

namespace AlnoTro.ViewModels.People;

/// <summary>
/// Represents a kit in the picker list with a selection checkbox.
/// </summary>
public class KitPickerItem : ObservableObject
{
    public string KitGuid { get; set; } = string.Empty;
    public string Company { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Returning the display name lets list controls without an item template show readable text.
    /// </summary>
    public override string ToString() => DisplayName;
}
