/*
 * One editable login credential whose validation requires a non-blank username and a non-blank
 * password. Each instance gets a fresh Id so keyed collections can track it, and the second
 * constructor copies a stored DNA_Credential into the form.
 */
namespace AlnoTro.ViewModels.Gather;

using System;
using ReactiveUI.Validation.Helpers;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.SourceGenerators;

public partial class CredentialViewModel : ReactiveValidationObject
{
    [Reactive] private string? name;

    [Reactive] private string username;

    [Reactive] private string password;

    public CredentialViewModel()
    {
        // A new Guid is made for every instance, including those loaded from a stored credential,
        // so an Id is not stable between loads.
        Id = Guid.NewGuid();

        this.ValidationRule(model => model.Username, s => !string.IsNullOrWhiteSpace(s),
            "Cannot be empty");
        this.ValidationRule(model => model.Password, s => !string.IsNullOrWhiteSpace(s),
            "Cannot be empty");
    }

    public CredentialViewModel(DNA_Credential credential) : this()
    {
        Name = credential.Name;
        Username = credential.Username;
        Password = credential.Password;
    }

    public Guid Id { get; }

    /// <summary>
    /// Falls back to the username alone when Name is blank; for example, Name "Work" and Username
    /// "u1" gives "Work (u1)".
    /// </summary>
    public string DisplayText
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Name))
            {
                return Username;
            }
            return $"{Name} ({Username})";
        }
    }

    public override string ToString()
    {
        return DisplayText;
    }
}
