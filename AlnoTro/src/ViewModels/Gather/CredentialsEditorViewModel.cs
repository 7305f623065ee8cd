/*
 * Manages the saved credentials for one company. It loads the matching settings entries into a
 * cache keyed by Id and binds that cache to the read-only Credentials collection. New adds the
 * NewCredential form, selecting an item copies its values into a separate EditingCredential form,
 * Edit writes them back, and Delete removes the selection. After every change, SaveCredentials
 * rewrites the settings list, keeping other companies' entries and replacing this company's
 * entries with the current collection. Check verifies a username and password by logging in
 * through that company's parser, and CheckCredential wraps Check as a command.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Labs.Controls;
using CSharpFunctionalExtensions;
using DynamicData;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using ReactiveUI.Validation.Extensions;
using Zafiro.Avalonia.Controls;
using Zafiro.Avalonia.Dialogs;
using Zafiro.Reactive;
using Zafiro.UI;
using Result = CSharpFunctionalExtensions.Result;
using Unit = System.Reactive.Unit;

namespace AlnoTro.ViewModels.Gather;

public partial class CredentialsEditorViewModel : ReactiveObject
{
    /// <summary>
    /// The company string filters the loaded credentials, tags the saved ones, and selects the
    /// login branch in Check.
    /// </summary>
    private readonly string company;

    [Reactive] private CredentialViewModel selectedCredential;

    [Reactive] private CredentialViewModel editingCredential;

    [Reactive] private CredentialViewModel newCredential;

    public CredentialsEditorViewModel(string company, AlnoTro.Services.UIServices uiServices)
    {
        this.company = company;
        NewCredential = new CredentialViewModel();
        EditingCredential = new CredentialViewModel();

        var sourceCache =
            new SourceCache<CredentialViewModel, Guid>(credential => credential.Id);
        sourceCache.AddOrUpdate(AppSettings.Instance.Credentials.Where(credential=>credential.Company == company)
            .Select(credential => new CredentialViewModel(credential)));

        // Emits whether a selection exists; this gates Edit and Delete.
        HasSelectedCredential = this.WhenAnyValue(model => model.SelectedCredential).NotNull();

        // Adds the form object itself, then swaps in a blank form so that later typing does not
        // change the added item. The command's can-execute follows the current form's validity,
        // and Switch moves to the new form's validity whenever NewCredential is replaced.
        New = ReactiveCommand.Create(() =>
        {
            sourceCache.AddOrUpdate(NewCredential);
            NewCredential = new CredentialViewModel();
            SaveCredentials();
        }, this.WhenAnyValue(model => model.NewCredential).Select(credential => credential.IsValid()).Switch());

        // Copies values into the shared editing form instead of binding to the selected item, so
        // changes stay uncommitted until Edit runs. A null selection is skipped, which leaves the
        // form holding the last values.
        this.WhenAnyValue(model => model.SelectedCredential).WhereNotNull().Do(model =>
        {
            EditingCredential.Name = model.Name;
            EditingCredential.Username = model.Username;
            EditingCredential.Password = model.Password;
        }).Subscribe();

        // Runs only while something is selected and the editing form is valid. EditingCredential
        // is not replaced after construction, so capturing its validity once here stays correct.
        Edit = ReactiveCommand.Create(() =>
        {
            SelectedCredential.Name = EditingCredential.Name;
            SelectedCredential.Username = EditingCredential.Username;
            SelectedCredential.Password = EditingCredential.Password;

            SaveCredentials();
        }, HasSelectedCredential.CombineLatest(EditingCredential.IsValid(),
            (has, valid) => has && valid));

        // Keeps Credentials in sync with the cache for the lifetime of this view model; the
        // subscription is never disposed.
        sourceCache.Connect()
            .Bind(out var bound)
            .Subscribe();

        Credentials = bound;

        // Removes the selected item by its Id key and then saves.
        Delete = ReactiveCommand.Create<Unit, Unit>(_ =>
        {
            sourceCache.Remove(SelectedCredential);
            SaveCredentials();
            return Unit.Default;
        }, HasSelectedCredential);

        // Always false; nothing here ever reports busy.
        IsBusy = Observable.Return(false);
    }

    public IObservable<bool> HasSelectedCredential { get; }

    /// <summary>
    /// Rebuilds the whole settings list. For example, if settings hold 2 Ancestry and 3 FTDNA
    /// entries and the FTDNA editor holds 4, the saved list is the 2 Ancestry entries followed by
    /// the 4 current FTDNA entries. A null list is treated as empty.
    /// </summary>
    private void SaveCredentials()
    {
        var settings = AppSettings.Instance;
        var otherCompanies = (settings.Credentials ?? Enumerable.Empty<DNA_Credential>())
            .Where(credential => credential.Company != company);
        settings.Credentials = otherCompanies.Concat(Credentials.Select(credential => new DNA_Credential
        {
            Name = credential.Name,
            Username = credential.Username,
            Password = credential.Password,
            Company = company
        })).ToList();
        settings.SaveSettings();
    }

    public ReactiveCommand<Unit, Unit> New { get; }

    /// <summary>
    /// The credential is fetched through the delegate each time the command runs, so it checks
    /// whatever credential is current. Ensure turns a successful false into a failure with the
    /// given message.
    /// </summary>
    private ReactiveCommand<Unit, Result> CheckCredential(Func<CredentialViewModel> credentialViewModel,
        IObservable<bool>? canCheck = null)
    {
        return ReactiveCommand.CreateFromTask<Result>(async () =>
        {
            var credential = credentialViewModel();
            return await Check(credential.Username, credential.Password)
                          .Ensure(hasLogged => hasLogged, "Could not login with the specified credentials");
        }, canCheck);
    }

    public ReadOnlyObservableCollection<CredentialViewModel> Credentials { get; }

    public ReactiveCommand<Unit, Unit> Edit { get; }

    public ReactiveCommand<Unit, Unit> Delete { get; }

    public IObservable<bool> IsBusy { get; }

    /// <summary>
    /// Each branch builds a new parser from the current settings and attempts a login. Only
    /// cancellation is caught and mapped to "Invalid login"; any other exception propagates to the
    /// caller.
    /// </summary>
    private async Task<CSharpFunctionalExtensions.Result<bool>> Check(string username, string password)
    {
        var ct = CancellationToken.None;
        try
        {
            string baseUrl = "http://dev.alnotro.com";
            string protector = string.Empty;
            switch (company)
            {
                case "Ancestry":
                    return await new DNAParse.GatherAncestry(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, AppSettings.Instance.Token).Login(username, password, ct);
                case "FTDNA":
                    var fTDNAParse = new DNAParse.GatherFTDNA(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, AppSettings.Instance.Token)
                    {
                        Quick = true // Just need to login
                    };
                    return await fTDNAParse.Login(username, password, ct, false);
                case "MyHeritage":
                    return await new DNAParse.GatherMH(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, AppSettings.Instance.Token).Login(username, password, ct);
                case "GEDmatch":
                    var gMParse = new DNAParse.GMParse(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, baseUrl, protector)
                    {
                        Quick = true // Just need to login
                    };
                    // The GEDmatch parser must be initialized before Login is called.
                    await gMParse.Init();
                    return await gMParse.Login(username, password, ct);
                default:
                    // An unrecognized company returns a failed result instead of throwing.
                    return Result.Failure<bool>("Unknown company");
            }
            
        }
        catch (OperationCanceledException)
        {
            return Result.Failure<bool>("Invalid login");
        }
    }
}
