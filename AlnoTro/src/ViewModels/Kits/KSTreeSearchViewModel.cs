/*
 * Loads tree records for one company, kit and name from the local database and shows them as rows
 * in a sortable flat data grid. When the anonymise setting is on, match names can be swapped for
 * anonymised ones before display. Load must be called after construction to fill the grid, and
 * each call replaces the collection's contents. Two commands open a record's match page or tree
 * page in the system's default handler, but only when the link is an absolute http or https
 * address.
 */
using DatabaseCore;
using DynamicData.Binding;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using AlnoTro.Utilities;
using ElvoNo.CLM3D;
using ReactiveUI;



namespace AlnoTro.ViewModels.Kits
{
    public class KSTreeSearchViewModel : ViewModelBase
    {
        private readonly FlatTreeDataGridSource<KSTreeViewModel> _treesGridSource;
        private readonly ObservableCollectionExtended<KSTreeViewModel> _treesCollection;
        private KSTree _selectedTree;
        private string _company;
        private string _kitIdentifier;
        private KSName _ksName;

        public KSTreeSearchViewModel(string company, string kitIdentifier, KSName ksName) : base()
        {
            _company = company;
            _kitIdentifier = kitIdentifier;
            _ksName = ksName;

            this._treesCollection = new ObservableCollectionExtended<KSTreeViewModel>();

            // Each column takes its header text and a selector that reads from the KSTreeViewModel
            // row wrapper, not from the raw KSTree record.
            this._treesGridSource = _treesCollection.CreateFlatDataGridSource()
                .AddSortableTextColumn<KSTreeViewModel, string>(
                    "Match",
                    x => x.MatchName)
                .AddSortableTextColumn<KSTreeViewModel, string>(
                    "Ancestor in Tree",
                    x => x.TreeName)
                .AddSortableTextColumn<KSTreeViewModel, decimal>(
                    "Shared cM",
                    x => x.Cm)
                .AddSortableTextColumn<KSTreeViewModel, string>(
                    "Nodes",
                    x => x.NodeCount);

            // Both commands take a KSTree as their parameter and pass it to the private handlers
            // below.
            TreeTappedCommand = ReactiveCommand.CreateFromTask<KSTree>(async (t) => await TreeTapped(t));
            MatchTappedCommand = ReactiveCommand.CreateFromTask<KSTree>(async (t) => await MatchTapped(t));
        }

        public async Task Load()
        {
            
            // A fresh DBManager is built on every Load, and InitDB must finish before KSLoadTrees
            // queries it.
            var dbM = new DBManager
            {
                ExportDir = AppSettings.Instance.DBFolder,
            };

            await dbM.InitDB(AppSettings.Instance.DBName, false);
            
            var items = await dbM.KSLoadTrees(_company, _kitIdentifier, this._ksName);
            // Anonymising only runs when the setting is enabled and a token exists; otherwise the
            // real names are shown.
            if(AppSettings.Instance.Anon && AppSettings.Instance.Token != null)
            {
                // Duplicates are removed so each name is sent only once; for example, three trees
                // for the same match add a single entry.
                var namesToAnnon = new List<string>();
                foreach(var match in items)
                {
                    if(!namesToAnnon.Contains(match.MatchName))
                    {
                        namesToAnnon.Add(match.MatchName);
                    }
                }

                // If the anonymising call throws, the failure is ignored and the rows load with
                // their real names. Names that are missing from the returned map also stay
                // unchanged.
                try
                {
                    var annons = await GFDirect.AnonNames(AppSettings.Instance.Token, namesToAnnon);
                    foreach (var t in items)
                    {
                        if (annons.ContainsKey(t.MatchName))
                        {
                            t.MatchName = annons[t.MatchName];
                        }
                    }
                }
                catch { }
            }

            this._treesCollection.Load(items.Select(x => {
                return new KSTreeViewModel(x);
            }));
        }

        public ICommand TreeTappedCommand { get; private set; }

        public ICommand MatchTappedCommand { get; private set; }

        public KSTree SelectedTree
        {
            get { return _selectedTree; }
            set
            {
                _selectedTree = value;
                OnPropertyChanged(nameof(SelectedTree));
            }
        }

        public ITreeDataGridSource Trees { get => _treesGridSource; }

        private static bool IsWebLink(string link)
        {
            return Uri.TryCreate(link, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// A null tree or a non-web link does nothing, and errors from the shell launch are
        /// ignored. The awaited completed task only gives the async method something to await.
        /// </summary>
        private async Task MatchTapped(KSTree tree)
        {
            if (tree != null && IsWebLink(tree.MatchLink))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(tree.MatchLink) { UseShellExecute = true });
                }
                catch { }
            }

            await Task.CompletedTask;
        }

        private async Task TreeTapped(KSTree tree)
        {
            if(tree != null && IsWebLink(tree.TreeLink))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(tree.TreeLink) { UseShellExecute = true });
                }
                catch { }
            }

            await Task.CompletedTask;
        }
    }
}
