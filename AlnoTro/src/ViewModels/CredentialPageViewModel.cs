/*
 * Manages the saved logins for one company. The grid lists the credentials in AppSettings whose
 * Company matches. Tapping a row or New opens an edit form bound to Name, UserName and Password.
 * Save first tries a live login through that company's client class. Only if the login succeeds
 * does it add or update the stored credential, write the settings and rebuild the grid.
 * CredentialEntry is the plain row type the grid and form use.
 */
using DNAParse;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using DatabaseCore;

namespace AlnoTro.ViewModels;

public partial class CredentialPageViewModel : ViewModelBase
{
    [ObservableProperty] private CredentialEntry _currentCredentialEntry;
    [ObservableProperty] private bool _showLoginOptions = false;
    [ObservableProperty] private string _name;
    [ObservableProperty] private string _userName;
    [ObservableProperty] private string _password;
    [ObservableProperty] private string _loginErrorText;
    [ObservableProperty] private string _companyName;
    
    public ICommand CredentialTappedCommand { get; private set; }

    
    public ObservableCollection<CredentialEntry> CredentialList { get; set; }

    public string Company { get; set; }

    /// <summary>
    /// Company decides which stored credentials appear and which login route Save uses. The empty
    /// default lists only credentials whose Company is empty and matches no login case.
    /// </summary>
    public CredentialPageViewModel(string company = "")
    {
        Company = company;
        LoadGrid();

        CredentialTappedCommand =  ReactiveCommand.CreateFromTask(async () => await CredentialTapped());
    }
    
    void LoadGrid()
    {
        
       var creds = new ObservableCollection<CredentialEntry>();

        // Keeps only the credentials for this page's Company and copies each into a
        // CredentialEntry, so editing a row never changes the stored credential directly.
        foreach (var v in from DNA_Credential c in from x in AppSettings.Instance.Credentials where x.Company == Company select x
                 select new CredentialEntry
        {
            Name = c.Name,
            UserName = c.Username,
            Password = c.Password,
        }) {
            creds.Add(v);
        }
        
        // This puts a new collection object in place instead of updating the old one, and then
        // raises a change notice so a bound view picks up the new list.
        CredentialList = new ObservableCollection<CredentialEntry>(creds);
        OnPropertyChanged(nameof(CredentialList));
    }

    private async Task<bool> Login()
    {
        bool valid = false;
        var token = new System.Threading.CancellationToken();

        try 
        {
            var urlServerPath = "http://dev.example";
            var tokenServerPath = "";

            // Each case builds that company's client from the shared database folder, database
            // name and token settings, then asks it to log in. A Company that matches no case
            // leaves valid false, so the user sees "Invalid login".
            switch(Company) 
            {
                case "Ancestry":
                    GatherBase gather = new GatherAncestry(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, AppSettings.Instance.Token);
                    valid = await gather.Login(UserName, Password, token);

                    break;

                case "FTDNA":
                    var parseFtdna = new GatherFTDNA(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, AppSettings.Instance.Token);
                    parseFtdna.Quick = true;
                    valid = await parseFtdna.Login(UserName, Password, token, false); 

                    break;

                case "MyHeritage":
                    var parseMh = new GatherMH(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, AppSettings.Instance.Token);
                    valid = await parseMh.Login(UserName, Password, token);

                    break;

                case "GEDmatch":
                    var parseGmPac = new GMParse(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, urlServerPath, tokenServerPath);
                    parseGmPac.Quick = true;
                    // This client is given the server path pair instead of the settings token, and
                    // it is initialized before its login is tried.
                    await parseGmPac.Init();
                    valid = await parseGmPac.Login(UserName, Password, token); 
                    break;
            }

            
        }
        catch (System.OperationCanceledException)
        {
            // Cancellation passes on to the caller. Any other exception is swallowed below and
            // counts as a failed login.
            throw;
        }
        catch (System.Exception)
        {
        }
        
        
        
        if (valid)
        {
            return true;
        }
        else
        {
            LoginErrorText = "Invalid login";
            return false;
        }
    }

    internal async Task CloseTapped()
    {
        ShowLoginOptions = false;
        
        await Task.CompletedTask;
    }

    private async Task CredentialTapped()
    {
        ShowLoginOptions = true;
        LoginErrorText = string.Empty;
        // The view's selection must set CurrentCredentialEntry before this command runs. Its
        // values are copied into the form fields, so the row changes only after a successful Save
        // reloads the grid.
        Name = CurrentCredentialEntry.Name;
        UserName = CurrentCredentialEntry.UserName;
        Password = CurrentCredentialEntry.Password;

        await Task.CompletedTask;
    }

    internal async Task NewTapped()
    {
        ShowLoginOptions = true;
        LoginErrorText = string.Empty;
        // A blank entry has a null UserName, which makes SaveTapped skip the lookup and add a new
        // credential.
        CurrentCredentialEntry = new CredentialEntry();
        Name = string.Empty;
        UserName = string.Empty;
        Password = string.Empty;

        await Task.CompletedTask;
    }

    internal async Task SaveTapped() {
        // Nothing is stored unless the entered username and password pass a live login.
        var valid = await Login();
        if (!valid)
        {
            return;
        }

        DNA_Credential user = null;

        if (CurrentCredentialEntry != null && CurrentCredentialEntry.UserName != null)
        {
            // The lookup uses the username the entry had when it was loaded, compared
            // case-insensitively through ToLower. Renaming "ann" to "bob" therefore updates the
            // existing record instead of adding one, and if several records match, the first one
            // is changed.
            user = AppSettings.Instance.Credentials.Where(x => x.Company == Company && x.Username.ToLower() == CurrentCredentialEntry.UserName.ToLower()).FirstOrDefault();
        }
        
        if (user == null)
        {
            AppSettings.Instance.Credentials.Add(new DNA_Credential { Company = Company, Username = UserName, Password = Password, Name = Name});
        }
        else
        {
            user.Username = UserName;
            user.Password = Password;
            user.Name = Name;
        }

        ShowLoginOptions = false;

        // Settings are written before the grid reloads from them, so the list shows the saved
        // state.
        AppSettings.Instance.SaveSettings();

        LoadGrid();

        await Task.CompletedTask;
    }
}

public class CredentialEntry : ViewModelBase
{
    public string Name { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
}
