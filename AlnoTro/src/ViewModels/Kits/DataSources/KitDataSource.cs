/*
 * Loads the kit list from the database into memory and serves it to a paging data source as
 * filtered, sorted pages of view models. KitDataSource supplies the load step: it keeps only kits
 * that have matches, orders them by match count, and can swap kit names for anonymised ones.
 * ListBackedDataSource keeps the loaded list and answers count and page queries against it in
 * memory. It refuses create, update, delete, contains and single-item lookup with
 * NotSupportedException. Initialise or LoadViewModelsAsync must have run before pages are
 * requested, because pages are read from the stored list.
 */
using DatabaseCore;
using AlnoTro.ViewModels.Kits.DataSources;
using DynamicData.Binding;
using VitalElement.DataVirtualization.DataManagement;
using System;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using AlnoTro.Sections.Autosomal.Reports;
using DynamicData;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ElvoNo.CLM3D;

namespace AlnoTro.ViewModels.Kits.DataSources
{
    public class KitDataSource : ListBackedDataSource<KSKitViewModel, KSKit>
    {
        /// <summary>
        /// The selector passed to the base wraps each KSKit in a new KSKitViewModel.
        /// </summary>
        public KitDataSource(IReportBuilder _reportBuilder) : base(x => new KSKitViewModel(x))
        {
        }

        protected override async Task<List<KSKit>> DoInitialise()
        {
            // Each load creates its own DBManager. ExportDir is set from AppSettings before InitDB
            // opens the database named there.
            DBManager dbM = new DBManager();
            dbM.ExportDir = AppSettings.Instance.DBFolder;
            await dbM.InitDB(AppSettings.Instance.DBName, false);
            var kitsList = await dbM.KSLoadKitsFromRollup();
            // Kits whose MatchCount is not above zero are dropped. For example, counts 5, 0 and 12
            // come out in the order 12, 5.
            List<KSKit> kits = kitsList.Where(x=>x.MatchCount>0).OrderByDescending(x=>x.MatchCount).ThenByDescending(x=>x.MatchCount).ToList();

            // Names are replaced only when the Anon setting is on and a token is present;
            // otherwise the kits are returned as loaded.
            if (AppSettings.Instance.Anon && AppSettings.Instance.Token != null)
            {
                // Each distinct kit name is collected once, so a name shared by several kits is
                // sent in the request only once.
                var names = new List<string>();
                foreach (KSKit k in kits)
                {
                    if (!names.Contains(k.KitName))
                        names.Add(k.KitName);
                }
                // If the anonymising call throws, the exception is swallowed and the kits keep the
                // names they were loaded with.
                try
                {
                    Dictionary<string, string> anon = await GFDirect.AnonNames(AppSettings.Instance.Token, names);

                    // A name missing from the returned dictionary stays as it is, and every kit
                    // sharing a name gets the same replacement.
                    foreach (KSKit k in kits)
                    {
                        if (anon.ContainsKey(k.KitName))
                            k.KitName = anon[k.KitName];
                    }
                }
                catch { }
            }

            return kits;
        }

        protected override KSKitViewModel GetPlaceHolder(int index, int page, int offset)
        {
            // Every unloaded row gets the same shared placeholder, whatever its index, page or
            // offset.
            return KSKitViewModel.PlaceHolder;
        }

        protected override bool ModelsEqual(KSKit a, KSKit b)
        {
            // This uses KSKit's == operator, which is reference equality unless that type
            // overloads it.
            return a == b;
        }

        protected override KSKit GetModelForViewModel(KSKitViewModel viewModel)
        {
            return viewModel.Model;
        }
        
    }

    public abstract class ListBackedDataSource<TViewModel, T> : DataSource<TViewModel, T> 
        where TViewModel : class
    {
        private readonly Func<T, TViewModel> _selector;
        private bool _initialised = false;
        private List<T> _items;
    
        protected abstract Task<List<T>> DoInitialise();

        /// <summary>
        /// The selector is kept here as well as passed to the base, so LoadViewModelsAsync can map
        /// items without going through paging.
        /// </summary>
        public ListBackedDataSource(Func<T, TViewModel> selector) : base(selector, 40, 4, false)
        {
            _selector = selector;
        }
    
        /// <summary>
        /// Every call reruns DoInitialise and replaces the stored list, then maps each item in
        /// order. It neither sets the initialised flag nor calls Invalidate.
        /// </summary>
        public async Task<List<TViewModel>> LoadViewModelsAsync()
        {
            _items = await DoInitialise();
        
            List<TViewModel> result = new List<TViewModel>(_items.Count);
            foreach (T item in _items)
            {
                result.Add(_selector(item));
            }
        
            return result;
        }
        
        /// <summary>
        /// Later calls do nothing until force is true. Invalidate runs only after the new list is
        /// stored, so anything it triggers reads the new data.
        /// </summary>
        public async Task Initialise(bool force = false)
        {
            if (!force && _initialised)
                return;
        
            _items = await DoInitialise();
            _initialised = true;
            Invalidate();
        }

        protected sealed override void OnReset(int count)
        {
        }

        /// <summary>
        /// These sealed overrides always throw, so no subclass can enable item lookup or editing.
        /// </summary>
        protected sealed override Task<bool> ContainsAsync(TViewModel item)
        {
            throw new NotSupportedException();
        }

        protected override Task<int> GetCountAsync(Func<IQueryable<T>, IQueryable<T>> filterQuery)
        {
            // A list that has not been loaded counts as 0; otherwise the filter runs over the
            // in-memory list.
            return Task.FromResult(_items == null ? 0 : filterQuery(_items.AsQueryable()).Count());
        }

        protected override Task<IEnumerable<T>> GetItemsAtAsync(int offset, int count,
            Func<IQueryable<T>, IQueryable<T>> filterSortQuery)
        {
            // Filtering and sorting come before Skip and Take. For example, offset 40 and count 40
            // over 100 filtered items return items 41 to 80.
            return Task.FromResult(filterSortQuery(_items.AsQueryable())
                .Skip(offset)
                .Take(count)
                .AsEnumerable());
        }

        public sealed override Task<T> GetItemAsync(Expression<Func<T, bool>> predicate)
        {
            throw new NotSupportedException();
        }

        protected sealed override Task<bool> DoCreateAsync(TViewModel item)
        {
            throw new NotSupportedException();
        }

        protected sealed override Task<bool> DoUpdateAsync(TViewModel viewModel)
        {
            throw new NotSupportedException();
        }

        protected sealed override Task<bool> DoDeleteAsync(TViewModel item)
        {
            throw new NotSupportedException();
        }
    }
}
