/*
 * Drives the FTDNA gather screen. It builds a credential editor for "FTDNA", restores the
 * remember-me flag, and preselects the credential whose username matches the stored one. After
 * that, every change to the selection or the flag is written back to settings and saved.
 */
namespace AlnoTro.ViewModels.Gather;

using System;
using System.Linq;
using System.Reactive.Linq;
using AlnoTro.ViewModels;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

public partial class FtdnaGatherViewModel : ReactiveObject
{
    [Reactive] private bool isRememberEnabled;

    public FtdnaGatherViewModel(AlnoTro.Services.UIServices uiServices)
    {
        CredentialsEditor = new CredentialsEditorViewModel("FTDNA", uiServices);

        IsRememberEnabled = AppSettings.Instance.FRememberMe;
        // If no credential is stored, or none matches its username, the selection stays null.
        CredentialsEditor.SelectedCredential = CredentialsEditor.Credentials.FirstOrDefault(model =>
            model.Username == AppSettings.Instance.FtdnaCredential?.Username);

        // WhenAnyValue also emits once when subscribed, so settings are saved during construction.
        // With remember on and no selection, the previously stored credential is kept. Only the
        // username and password are stored, not the name.
        this.WhenAnyValue(model => model.CredentialsEditor.SelectedCredential, model => model.IsRememberEnabled,
                (credential, remember) => new {credential, remember}).Do(model =>
            {
                AppSettings.Instance.FRememberMe = model.remember;
                if (model.remember)
                {
                    if (model.credential != null)
                    {
                        AppSettings.Instance.FtdnaCredential = new DNA_Credential
                        {
                            Username = model.credential.Username,
                            Password = model.credential.Password,
                            Company = "FTDNA"
                        };
                    }
                }
                else
                {
                    AppSettings.Instance.FtdnaCredential = null;
                }

                AppSettings.Instance.SaveSettings();
            })
            .Subscribe();
    }

    public CredentialsEditorViewModel CredentialsEditor { get; }
}
