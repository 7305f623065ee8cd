/*
 * Loads the surnames for one company and kit identifier from the local database and gives them to
 * the list-backed base class, which wraps each in a KSSurnameViewModel through the constructor's
 * factory. In anon mode with a token, surnames are swapped for the names GFDirect.AnonNames
 * returns before the list is returned.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DatabaseCore;
using ElvoNo.CLM3D;

namespace AlnoTro.ViewModels.Kits.DataSources;

public class SurnameDataSource : ListBackedDataSource<KSSurnameViewModel, KSSurname>
{
    private string ksName;
    private string ownerID;

    /// <summary>
    /// The lambda captures the constructor arguments, so it builds the same view models as
    /// CreateViewModel.
    /// </summary>
    public SurnameDataSource(string company, string kitIdentifier) : base(x => new KSSurnameViewModel(company, kitIdentifier, x))
    {
        ksName = company;
        ownerID = kitIdentifier;
    }
    
    protected override async Task<List<KSSurname>> DoInitialise()
    {
        DBManager dBManager = new DBManager();
        dBManager.ExportDir = AppSettings.Instance.DBFolder;
        await dBManager.InitDB(AppSettings.Instance.DBName, false);
        var surnames = await dBManager.KSLoadSurnames(ksName, ownerID);

        if (AppSettings.Instance.Anon && AppSettings.Instance.Token != null)
        {
            // Each distinct surname is sent once; for example Smith, Smith, Jones becomes Smith,
            // Jones.
            List<string> sNames = new List<string>();
            foreach (KSSurname kSSurname in surnames)
            {
                if (!sNames.Contains(kSSurname.Surname))
                {
                    sNames.Add(kSSurname.Surname);
                }
            }
            
            // If the lookup throws, the error is swallowed and the list is still returned, so
            // surnames may stay unreplaced.
            try
            {
                Dictionary<string, string> retVal = await GFDirect.AnonNames(AppSettings.Instance.Token, sNames);
                foreach (KSSurname kSSurname2 in surnames)
                {
                    // Surnames absent from the returned map keep their loaded value.
                    if (retVal.ContainsKey(kSSurname2.Surname))
                    {
                        kSSurname2.Surname = retVal[kSSurname2.Surname];
                    }
                }
            }
            catch
            {
            }
        }
        
        return surnames;
    }


    protected override KSSurnameViewModel GetPlaceHolder(int index, int page, int offset)
    {
        return KSSurnameViewModel.PlaceHolder;
    }

    protected override KSSurname GetModelForViewModel(KSSurnameViewModel viewModel)
    {
        return viewModel.Model;
    }

    protected override bool ModelsEqual(KSSurname a, KSSurname b)
    {
        // Records are equal only when they are the same instance, not when their fields match.
        return ReferenceEquals(a, b);
    }

    private KSSurnameViewModel CreateViewModel(KSSurname x)
    {
        return new KSSurnameViewModel(ksName, ownerID, x);
    }
}
