/*
 * A non-generic base exposes the loading flag and the grid source untyped, so views can bind
 * without knowing T. The generic subclass builds one flat grid source from the supplied collection
 * when it is constructed and returns that same instance from Source every time.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using AlnoTro.Utilities;
using DynamicData.Binding;

namespace AlnoTro.ViewModels.DataGrid
{
    public abstract partial class DataGridViewModel : ViewModelBase
    {
        [ObservableProperty] private bool isLoading;

        public abstract ITreeDataGridSource Source { get; }
    }

    public partial class DataGridViewModel<T> : DataGridViewModel where T : class
    {
        private readonly FlatTreeDataGridSource<T> _dataGridSource;

        public DataGridViewModel(IReadOnlyCollection<T> dataSource)
        {
            // Data starts empty, and nothing here links it to dataSource or to the grid source.
            Data = new ObservableCollectionExtended<T>();
            // Built once from dataSource; both Source and DataGridSource return this instance.
            _dataGridSource = dataSource.CreateFlatDataGridSource();
        }
 
        public override ITreeDataGridSource Source
        {
            get
            {
                return _dataGridSource;
            }
        }
        public IEnumerable<T> Data {get;}
        internal FlatTreeDataGridSource<T> DataGridSource => _dataGridSource;
    }
}
