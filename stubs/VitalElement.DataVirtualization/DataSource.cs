// Stand-in for the VitalElement.DataVirtualization package, which no registry serves here: a data
// source that fills an observable collection of items from its count/page queries, filtered and
// sorted by property name. It loads every item rather than paging them in as the view scrolls.
// Written from what AlnoTro calls; it is not the package's code.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reactive.Concurrency;

namespace VitalElement.DataVirtualization
{
    /// <summary>Where the data sources run their collection updates: the UI thread, once the program sets it up.</summary>
    public class VirtualizationManager
    {
        public static VirtualizationManager Instance { get; } = new VirtualizationManager();

        private static IScheduler _uiThreadScheduler;

        public static bool IsInitialized { get; private set; }

        public static IScheduler UiThreadScheduler
        {
            get => _uiThreadScheduler;
            set
            {
                _uiThreadScheduler = value;
                IsInitialized = true;
            }
        }

        /// <summary>Runs an action on the UI thread.</summary>
        public Func<Action, Task> UiThreadExcecuteAction { get; set; } = a =>
        {
            a();
            return Task.CompletedTask;
        };

        private readonly System.Collections.Concurrent.ConcurrentQueue<Action> _actions = new();

        internal void Enqueue(Action action) => _actions.Enqueue(action);

        /// <summary>Runs the actions queued for the UI thread.</summary>
        public void ProcessActions()
        {
            while (_actions.TryDequeue(out var action)) action();
        }
    }
}

namespace VitalElement.DataVirtualization.DataManagement
{
    public interface IDataItem
    {
        object Item { get; }
    }

    public class DataItem<T> : IDataItem, INotifyPropertyChanged where T : class
    {
        public DataItem(T item) => Item = item;

        public T Item { get; }
        object IDataItem.Item => Item;

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class SortDescription
    {
        public SortDescription(string propertyName, ListSortDirection? direction)
        {
            PropertyName = propertyName;
            Direction = direction ?? ListSortDirection.Ascending;
        }

        public string PropertyName { get; }
        public ListSortDirection Direction { get; }
    }

    /// <summary>Sort keys in the order they were added; a key added again replaces its old place.</summary>
    public class SortDescriptionList
    {
        private readonly List<SortDescription> _items = new();

        public event EventHandler Changed;

        public IReadOnlyList<SortDescription> Items => _items;

        public void Add(SortDescription description)
        {
            _items.RemoveAll(d => d.PropertyName == description.PropertyName);
            _items.Add(description);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void Remove(string propertyName)
        {
            if (_items.RemoveAll(d => d.PropertyName == propertyName) > 0) Changed?.Invoke(this, EventArgs.Empty);
        }

        internal IQueryable<T> Apply<T>(IQueryable<T> query)
        {
            bool first = true;
            foreach (var d in _items)
            {
                var property = typeof(T).GetProperty(d.PropertyName);
                if (property == null) continue;
                var x = Expression.Parameter(typeof(T), "x");
                var key = Expression.Lambda(Expression.Property(x, property), x);
                string method = (first ? "OrderBy" : "ThenBy") + (d.Direction == ListSortDirection.Descending ? "Descending" : "");
                query = (IQueryable<T>)typeof(Queryable).GetMethods()
                    .First(m => m.Name == method && m.GetParameters().Length == 2)
                    .MakeGenericMethod(typeof(T), property.PropertyType)
                    .Invoke(null, new object[] { query, key });
                first = false;
            }
            return query;
        }
    }

    /// <summary>
    /// Items of type <typeparamref name="TModel"/> shown as <typeparamref name="TViewModel"/>s in
    /// <see cref="Collection"/>; <see cref="Invalidate"/> queries them again through the filter
    /// and the sort list.
    /// </summary>
    public abstract class DataSource<TViewModel, TModel> where TViewModel : class
    {
        private readonly Func<TModel, TViewModel> _selector;
        private Func<IQueryable<TModel>, IQueryable<TModel>> _filter = q => q;
        private readonly ObservableCollection<DataItem<TViewModel>> _collection = new();
        private int _generation;

        protected DataSource(Func<TModel, TViewModel> selector, int pageSize, int maxPages, bool autoLoad)
        {
            _selector = selector;
            Collection = new ReadOnlyObservableCollection<DataItem<TViewModel>>(_collection);
            SortDescriptionList.Changed += (_, _) => Invalidate();
            if (autoLoad) Invalidate();
        }

        public ReadOnlyObservableCollection<DataItem<TViewModel>> Collection { get; }

        public SortDescriptionList SortDescriptionList { get; } = new();

        /// <summary>Sets the filter; with <paramref name="invalidate"/> the items are queried again.</summary>
        public void SetFilterQuery(Func<IQueryable<TModel>, IQueryable<TModel>> filter, bool invalidate)
        {
            _filter = filter ?? (q => q);
            if (invalidate) Invalidate();
        }

        /// <summary>Queries the items again and replaces the collection's contents.</summary>
        public async void Invalidate()
        {
            int generation = ++_generation;
            int count = await GetCountAsync(_filter);
            var models = count == 0
                ? new List<TModel>()
                : (await GetItemsAtAsync(0, count, q => SortDescriptionList.Apply(_filter(q)))).ToList();
            if (generation != _generation) return;
            OnReset(models.Count);
            // The update waits in the manager's queue and is run on the UI thread.
            var manager = VirtualizationManager.Instance;
            manager.Enqueue(() =>
            {
                _collection.Clear();
                foreach (var model in models) _collection.Add(new DataItem<TViewModel>(_selector(model)));
            });
            await manager.UiThreadExcecuteAction(manager.ProcessActions);
        }

        protected abstract void OnReset(int count);
        protected abstract Task<bool> ContainsAsync(TViewModel item);
        protected abstract Task<int> GetCountAsync(Func<IQueryable<TModel>, IQueryable<TModel>> filterQuery);
        protected abstract Task<IEnumerable<TModel>> GetItemsAtAsync(int offset, int count, Func<IQueryable<TModel>, IQueryable<TModel>> filterSortQuery);
        public abstract Task<TModel> GetItemAsync(Expression<Func<TModel, bool>> predicate);
        protected abstract Task<bool> DoCreateAsync(TViewModel item);
        protected abstract Task<bool> DoUpdateAsync(TViewModel viewModel);
        protected abstract Task<bool> DoDeleteAsync(TViewModel item);
        protected abstract TViewModel GetPlaceHolder(int index, int page, int offset);
        protected abstract bool ModelsEqual(TModel a, TModel b);
        protected abstract TModel GetModelForViewModel(TViewModel viewModel);
    }
}
