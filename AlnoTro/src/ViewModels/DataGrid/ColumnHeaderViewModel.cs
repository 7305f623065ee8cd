/*
 * A clickable column header that cycles its sort state and mirrors each change into a sort list
 * shared with other headers, keyed by this header's field name.
 */
namespace AlnoTro.ViewModels.DataGrid;

using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using VitalElement.DataVirtualization.DataManagement;

public partial class ColumnHeaderViewModel : ViewModelBase
{
    /// <summary>
    /// Shared with the other headers; this instance only adds or removes entries for its own
    /// _sortField.
    /// </summary>
    private readonly SortDescriptionList _sortList;
    [ObservableProperty] private string title;
    [ObservableProperty] private ListSortDirection? sort;
    private string _sortField;

    public ColumnHeaderViewModel(string title, string sortField, SortDescriptionList sortList)
    {
        _sortField = sortField;
        _sortList = sortList;
        Title = title;

        ClickedCommand = ReactiveCommand.Create(ToggleSort);
    }

    public ICommand ClickedCommand
    {
        get;
    }

    /// <summary>
    /// Generated hook that runs after Sort changes: a direction adds a description for the field,
    /// and null removes the field's entry from the shared list.
    /// </summary>
    partial void OnSortChanged(ListSortDirection? value)
    {
        if (value is not null)
        {
            _sortList.Add(new SortDescription(_sortField, value));
        }
        else
        {
            _sortList.Remove(_sortField);
        }
    }

    /// <summary>
    /// Each click advances null → Ascending → Descending → null; the default arm handles the null
    /// case.
    /// </summary>
    private void ToggleSort()
    {
        Sort = Sort switch
        {
            ListSortDirection.Ascending => ListSortDirection.Descending,
            ListSortDirection.Descending => null,
            _ => ListSortDirection.Ascending
        };
    }
}
