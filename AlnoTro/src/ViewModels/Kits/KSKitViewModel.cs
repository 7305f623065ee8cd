/*
 * Presents one kit's summary counts and its actions. Values are copied from the KSKit once in the
 * constructor, so they do not change later. The commands open the surname or ancestor search
 * pages, show the reports dialog, recalculate the summary in the database, or queue a GDAT
 * extract. Extract tasks go into a cache keyed by task Id. Adding a task starts it, finishing
 * removes it, and a bound read-only collection shows the tasks that are still active. Dispose
 * releases the cache, the subscriptions and the commands together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using AvaloniaProgressRing;
using CommunityToolkit.Mvvm.ComponentModel;
using DatabaseCore;
using AlnoTro.Sections.Autosomal.Reports;
using AlnoTro.Services;
using AlnoTro.Utilities;
using AlnoTro.ViewModels.Kits.DataSources;
using AlnoTro.Views;
using AlnoTro.Views.Kits;
using DynamicData;
using DynamicData.Binding;
using Avalonia.Labs.Controls;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using ReactiveUI;
using Zafiro.Avalonia.Dialogs;
using Zafiro.UI.Commands;

namespace AlnoTro.ViewModels.Kits
{
    public class KSKitViewModel : ViewModelBase, IDisposable
    {
        private readonly KSKit _model;
        /// <summary>
        /// Keyed by ProgressReportingTask.Id, so adding a task with an Id that is already present
        /// replaces the existing entry instead of adding a second one.
        /// </summary>
        private readonly SourceCache<ProgressReportingTask, string> _taskCache;
        private readonly CompositeDisposable _disposable = new();

        public KSKitViewModel(KSKit model)
        {
            _model = model;
            Company = _model.Company;
            Kit = _model.KitName;
            Matches = _model.MatchCount;
            Chromosome = _model.ChromosomeCount;
            Icw = _model.ICWCount;
            Surnames = _model.SurnameCount;
            Ancestors = _model.AncestorCount;
            Trees = _model.TreeCount;

            LastUpdated = FormatLastUpdated(_model.LastUpdated);

            SurnamesTappedCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                var page = new KSSurnameSearchPage(model.Company, model.KitIdentifier);
                await MainViewModel.Instance.NavigationRouter.NavigateToAsync(page);
            });
            AncestorsTappedCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                var page = new KSAncestorSearchPage(model.Company, model.KitIdentifier);
                await MainViewModel.Instance.NavigationRouter.NavigateToAsync(page);
            });

            // Task tracking
            _taskCache = new SourceCache<ProgressReportingTask, string>(x => x.Id)
                .DisposeWith(_disposable);
            var taskChanges = _taskCache.Connect()
                .DisposeMany();
            taskChanges
                .OnItemAdded(task =>
                {
                    task.Execution.StartReactive.Subscribe(_ =>
                    {
                        // Removes the task only if the cache still holds this exact instance. A
                        // newer task queued under the same Id is not dropped when the older one
                        // finishes.
                        var current = _taskCache.Lookup(task.Id);
                        if (current.HasValue && ReferenceEquals(current.Value, task))
                            _taskCache.Remove(task);
                    }).DisposeWith(_disposable);
                    // Adding a task to the cache is what starts it. No separate start call is
                    // needed.
                    task.Execution.StartReactive.Execute().Subscribe().DisposeWith(_disposable);
                })
                .Subscribe()
                .DisposeWith(_disposable);
            taskChanges
                .Bind(out var tasks, 25, true)
                .Subscribe()
                .DisposeWith(_disposable);
            Tasks = tasks;

            // Ancestry reports command
            GenerateAncestryReportsCommand = ReactiveCommand.Create(() => UIServices.Instance.Dialog.Show(
                    new RunReportsViewModel(model.KitIdentifier, model.KitName, BusinessServices.Instance.ReportBuilder), "Run Reports",
                    closeable => [new Option("Close", EnhancedCommand.Enhance(ReactiveCommand.Create(closeable.Dismiss)), new Zafiro.Avalonia.Dialogs.Settings())]),
                    Observable.Return(model.Company == "Ancestry"))
                .DisposeWith(_disposable);

            RecalculateCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // A new DBManager is created on each run. ExportDir is set before InitDB, and the
                // summary update runs only after initialization completes.
                var dbM = new DBManager();
                dbM.ExportDir = AppSettings.Instance.DBFolder;
                await dbM.InitDB(AppSettings.Instance.DBName);
                await dbM.UpdateKitSummary(model.Company, model.KitIdentifier);
            })
            .DisposeWith(_disposable);

            CreateGdatExtractCommand = ReactiveCommand.Create(() =>
            {
                var outputDir = Path.Combine(AppSettings.Instance.DBFolder, "GDAT");
                var task = new ProgressReportingTask(
                    $"gdat-{model.KitIdentifier}",
                    $"Creating GDAT extract for {model.KitName}…",
                    $"GDAT extract complete — files written to {outputDir}",
                    (ct, progress) => BusinessServices.Instance.ReportBuilder.ForGdat(
                        model.Company, model.KitIdentifier, model.KitName, outputDir, ct, progress));
                _taskCache.AddOrUpdate(task);
            }, Observable.Return(IsGdatSupported(model.Company)))
            .DisposeWith(_disposable);
        }

        private static bool IsGdatSupported(string company)
        {
            // Removes case, surrounding spaces and inner spaces before matching. For example, " Me
            // And 23 " becomes "meand23" and matches, while null becomes "" and returns false.
            var normalized = (company ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", "");

            return normalized switch
            {
                "ancestry" => true,
                "ftdna" => true,
                "23andme" => true,
                "meand23" => true,
                "myheritage" => true,
                "gedmatch" => true,
                _ => false
            };
        }

        public ReadOnlyObservableCollection<ProgressReportingTask> Tasks { get; set; }

        public ICommand GenerateAncestryReportsCommand { get; }

        public ICommand RecalculateCommand { get; }

        public ICommand CreateGdatExtractCommand { get; }

        #region PlaceHolder
        /// <summary>
        /// The placeholder leaves every command and value at its default, so callers check
        /// IsPlaceHolder before using it.
        /// </summary>
        private KSKitViewModel() =>
            IsPlaceHolder = true;

        public bool IsPlaceHolder { get; }

        public static KSKitViewModel PlaceHolder { get; } = new();
        #endregion

        public ICommand SurnamesTappedCommand { get; }
        public ICommand AncestorsTappedCommand { get; }
        public KSKit Model => _model;

        public string Company { get; }
        public string Kit { get; }
        public int Matches { get; }
        public int Chromosome { get; }
        public int Icw { get; }
        public int Surnames { get; }
        public int Ancestors { get; }
        public int Trees { get; }
        public string LastUpdated { get; }

        private static string FormatLastUpdated(string lastUpdated)
        {
            if (string.IsNullOrEmpty(lastUpdated))
                return "Never";

            // Parsed with the current culture. A parsed value shows as abbreviated month, day,
            // year and 12-hour time, and text that does not parse is returned unchanged.
            if (DateTime.TryParse(lastUpdated, out var date))
                return date.ToString("MMM d, yyyy h:mm tt");

            return lastUpdated;
        }

        public void Dispose()
        {
            _disposable.Dispose();
        }
    }
}
