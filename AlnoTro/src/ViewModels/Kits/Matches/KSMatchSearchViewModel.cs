/*
 * Drives match search for one kit at one company. LoadMatches fetches the matches for the company,
 * wraps each as Match and diffs them into a cache keyed by Id. The cache is filtered by the
 * throttled filter and bound to Items, and IsLoading reports when a fetch runs. Ticking matches
 * for comparison drives two paths: SelectedMatches queries shared matches on every change, and
 * CompareCommand queries them for the first two ticked items. The kit's birth year is read once,
 * saved again when the user edits it, and used with an opened match to build the shared cM link.
 * Dispose ends every subscription.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using DatabaseCore;
using AlnoTro.Logging;
using AlnoTro.Utilities;
using AlnoTro.ViewModels.Kits.Matches;
using DynamicData;
using DynamicData.Binding;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Input;
using Zafiro.Avalonia;
using Zafiro.UI;
using Window = Avalonia.Controls.Window;

namespace AlnoTro.ViewModels.Kits.Matches;

public partial class KSMatchSearchViewModel : ReactiveObject, IKSMatchSearchViewModel, IDisposable
{
    /// <summary>
    /// This holds the filter view model and every subscription, so Dispose releases them together.
    /// </summary>
    private readonly CompositeDisposable _disposable = new();
    /// <summary>
    /// This is the match whose shared cM view is open, or null. Birth year changes rebuild the link
    /// only while it is set.
    /// </summary>
    private Match? _openMatch;
    /// <summary>
    /// This is true only while the birth year loaded from the database is assigned, so that value
    /// is not written straight back.
    /// </summary>
    private bool _suppressBirthYearPersist;

    public KSMatchSearchViewModel(string kitId, string company)
    {
        KitId = kitId;
        Company = company;
        var cache = new SourceCache<Match, string>(x => x.Id);
        Filter = new FilterViewModel().DisposeWith(_disposable);
        var sourceObs = cache.Connect();
        // Throttle applies a filter value only after it has been stable for half a second, on the
        // UI scheduler.
        sourceObs
            .Filter(Filter.FullFilter.Throttle(TimeSpan.FromSeconds(0.5), RxApp.MainThreadScheduler))
            .Bind(out var items, 25)
            .Subscribe()
            .DisposeWith(_disposable);

        
        var loadMatches = ReactiveCommand.CreateFromObservable(() =>
            Observable.FromAsync(FetchMatches)
                .Select(x => x.Select(match => new Match(match))));
        // EditDiff keys by Id, so a reload adds, removes or updates matches with the fetched data
        // instead of clearing the bound list.
        loadMatches
            .Do(list => cache.EditDiff(list, (m, n) => false))
            .Subscribe()
            .DisposeWith(_disposable);
        // Load failures, including an unsupported company, are logged with the company here
        // instead of reaching ReactiveUI's default exception handler.
        loadMatches.ThrownExceptions.Subscribe(ex =>
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.UI, $"Failed to load matches for company {Company}", "KSMatchSearch.LoadMatches");
        }).DisposeWith(_disposable);
        Items = items;
        LoadMatches = loadMatches;
        IsLoading = loadMatches.IsExecuting;
        // AutoRefresh re-runs the filter when a match's CanCompare changes, and each new ticked
        // set starts a database query. It works on every cached match, including ones hidden by
        // the filter. Merge(2) lets two queries run at once, so results can arrive out of order.
        SelectedMatches = sourceObs.AutoRefresh(x => x.CanCompare).Filter(x => x.CanCompare).ToCollection().Select(matches =>
                Observable.FromAsync(async () => await (await Data.GetDb()).GetCBMatches(Company, matches.Select(x => x.Id).ToList())))
            .Merge(2)
            .ObserveOn(RxApp.MainThreadScheduler);

        CompareCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            // Compares the first two visible items ticked for comparison; with fewer than two it
            // does nothing.
            var ticked = Items.Where(x => x.CanCompare).ToArray();
            if (ticked.Length < 2) return;
            // The range takes the first two ticked items in their current display order.
            var selectedItems = ticked[..2];
            var server = await Data.GetDb();
            var ids = selectedItems.Select(x => x.Id);
            var comparison = await server.GetCBMatches(Company, ids.ToList());
            Matches = comparison.AsEnumerable();
        });
        DismissCompareTip = ReactiveCommand.Create(() => IsCompareTipDisplayed = false);

        // The match is remembered so that later birth year edits can rebuild its link.
        ShowSharedCm = ReactiveCommand.Create<Match>(m =>
        {
            _openMatch = m;
            RebuildSharedCmUrl();
        });
        CloseSharedCm = ReactiveCommand.Create(() =>
        {
            _openMatch = null;
            SharedCmUrl = null;
        });

        // The birth year is read once at construction and assigned on the UI thread with the
        // persist flag raised.
        Observable.FromAsync(async () => await (await Data.GetDb()).GetKitBirthYear(Company, KitId))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(y =>
            {
                _suppressBirthYearPersist = true;
                YourBirthYear = y;
                _suppressBirthYearPersist = false;
            })
            .DisposeWith(_disposable);

        // Skip(1) drops the value WhenAnyValue emits on subscription.
        this.WhenAnyValue(x => x.YourBirthYear)
            .Skip(1)
            .Subscribe(y =>
            {
                if (_openMatch != null)
                    RebuildSharedCmUrl();

                // The save is started without awaiting it.
                if (!_suppressBirthYearPersist)
                    _ = PersistYourBirthYear(y);
            })
            .DisposeWith(_disposable);
    }

    private void RebuildSharedCmUrl()
    {
        if (_openMatch == null)
        {
            SharedCmUrl = null;
            return;
        }
        // A segment count of 0 or less is passed as null. For example, 0 segments sends no segment
        // value.
        SharedCmUrl = SharedCmTool.EmbedUrl((double)_openMatch.SharedCM,
            _openMatch.NumberOfSegments > 0 ? _openMatch.NumberOfSegments : null,
            YourBirthYear, _openMatch.MatchBirthYear);
    }

    private async Task PersistYourBirthYear(int? year)
    {
        // A failed save is ignored, so the shown year can differ from the stored one.
        try
        {
            await (await Data.GetDb()).SetKitBirthYear(Company, KitId, year);
        }
        catch
        {
        }
    }

    [Reactive] public partial string? SharedCmUrl { get; set; }

    [Reactive] public partial int? YourBirthYear { get; set; }

    public ICommand ShowSharedCm { get; }
    
    public ICommand CloseSharedCm { get; }

    [Reactive] public partial IEnumerable<CB_Match>? Matches { get; set; }
    
    public IObservable<List<CB_Match>> SelectedMatches { get; }
    
    /// <summary>
    /// Reads and writes the app-wide setting directly and saves the settings on every set.
    /// </summary>
    public bool IsCompareTipDisplayed
    {
        get => AppSettings.Instance.IsCompareTipDisplayed;
        set
        {
            AppSettings.Instance.IsCompareTipDisplayed = value;
            AppSettings.Instance.SaveSettings();
            this.RaisePropertyChanged();
        }
    }
    public ICommand DismissCompareTip { get; }
    private async Task<List<KSMatch>> FetchMatches()
    {
        var server = await Data.GetDb();
        // The company string selects the fetch method, and any company outside the five cases
        // throws NotSupportedException.
        return Company switch
        {
            "Ancestry" => await server.GetAncestryMatchDataForGuid(KitId, "", ""),
            "FTDNA" => await server.GetFTDNAMatchDataForGuid_KS(KitId),
            "MyHeritage" => await server.GetMHMatchDataForGuid_KS(KitId),
            "23andMe" => await server.Get23andMeMatchDataForGuid_KS(KitId),
            "Gedmatch" =>await server.GetGEDmatchMatchDataForGuid_KS(KitId),
            _ => throw new NotSupportedException($"Company \"{Company}\" is not supported")
        };
    }

    public ReadOnlyObservableCollection<Match> Items { get; }
    public ICommand CompareCommand { get; }
    public FilterViewModel Filter { get; }
    public ICommand LoadMatches { get; }
    public IObservable<bool> IsLoading { get; }

    public void Dispose()
    {
        _disposable.Dispose();
    }

    public string KitId { get; }
    public string Company { get; }
}
