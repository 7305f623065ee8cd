/*
 * Loads name records for a kit and serves them through the list-backed paging base. NameDataSource
 * loads names by company, kit identifier and surname, and AncestorDataSource loads ancestors by
 * company and kit identifier. Both open a new DBManager against the database named in AppSettings,
 * then call the shared Anonymise before returning the list. NameDataSourceBase fixes the view
 * model factory and the placeholder for both.
 */
using DatabaseCore;
using AlnoTro.ViewModels.Kits.DataSources;
using DynamicData.Binding;
using VitalElement.DataVirtualization;
using System;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using AlnoTro.Sections.Autosomal.Reports;
using DynamicData;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using VitalElement.DataVirtualization.DataManagement;
using ElvoNo.CLM3D;

namespace AlnoTro.ViewModels.Kits.DataSources
{
    public abstract class NameDataSourceBase : ListBackedDataSource<KSNameViewModel, KSName>
    {
        protected NameDataSourceBase() : base(x=>CreateViewModel(x))
        {
        }


        protected static KSNameViewModel CreateViewModel(KSName a)
        {
            return new KSNameViewModel(a);
        }

        /// <summary>
        /// This is sealed, so both subclasses show the same placeholder for rows that are not
        /// loaded.
        /// </summary>
        protected sealed override KSNameViewModel GetPlaceHolder(int index, int page, int offset)
        {
            return KSNameViewModel.PlaceHolder;
        }

        /// <summary>
        /// Names are changed in place on the given KSName objects. Nothing happens unless the Anon
        /// setting is on and a token is present.
        /// </summary>
        protected async Task Anonymise(List<KSName> names)
        {
            if (AppSettings.Instance.Anon && AppSettings.Instance.Token != null)
            {
                // The work runs inside Task.Run and is awaited, so the caller goes on only after
                // the replacement has finished or failed.
                await Task.Run(async () =>
                {
                    // Forenames and surnames go into one list of distinct strings, so a value used
                    // in both fields is sent once and replaced the same way in each.
                    var anonNames = new List<string>();
                    foreach (KSName n in names)
                    {
                        if (!anonNames.Contains(n.Name))
                            anonNames.Add(n.Name);
                        if (!anonNames.Contains(n.Surname))
                            anonNames.Add(n.Surname);
                    }
                    // If the anonymising call throws, the exception is swallowed and every name
                    // keeps its loaded value.
                    try
                    {
                        Dictionary<string, string> anon =
                            await GFDirect.AnonNames(AppSettings.Instance.Token, anonNames);

                        foreach (KSName a in names)
                        {
                            // Surname and forename are looked up separately, so one can be
                            // replaced while the other stays as loaded.
                            if (anon.ContainsKey(a.Surname))
                                a.Surname = anon[a.Surname];
                            if (anon.ContainsKey(a.Name))
                                a.Name = anon[a.Name];
                        }
                    }
                    catch
                    {
                    }
                });
            }
        }
    }

    public class NameDataSource : NameDataSourceBase
    {
        private string _company;
        private string _kitIdentifier;
        private string _surname;

        /// <summary>
        /// The three filters are stored as given and passed to KSLoadNames on every load.
        /// </summary>
        public NameDataSource(string company, string kitIdentifier, string surname)
        {
            _company = company;
            _kitIdentifier = kitIdentifier;
            _surname = surname;
        }

        protected override async Task<List<KSName>> DoInitialise()
        {
            DBManager dbM = new DBManager();
            dbM.ExportDir = AppSettings.Instance.DBFolder;
            await dbM.InitDB(AppSettings.Instance.DBName, false);
            List<KSName> names = await dbM.KSLoadNames(_company, _kitIdentifier, _surname);
            // Anonymising runs before the list is returned, so the base stores names that are
            // already replaced.
            await Anonymise(names);

            return names;
        }

        protected override KSName GetModelForViewModel(KSNameViewModel viewModel)
        {
            return viewModel.Model;
        }

        /// <summary>
        /// This uses KSName's == operator, which is reference equality unless that type overloads
        /// it.
        /// </summary>
        protected override bool ModelsEqual(KSName a, KSName b)
        {
            return a == b;
        }
    }
    
    public class AncestorDataSource : NameDataSourceBase
    {
        private string _company;
        private string _kitIdentifier;

        /// <summary>
        /// Company and kit identifier are passed to KSLoadAncestors on every load.
        /// </summary>
        public AncestorDataSource(string company, string kitIdentifier)
        {
            _company = company;
            _kitIdentifier = kitIdentifier;
        }

        protected override async Task<List<KSName>> DoInitialise()
        {
            DBManager dbM = new DBManager();
            dbM.ExportDir = AppSettings.Instance.DBFolder;
            await dbM.InitDB(AppSettings.Instance.DBName, false);
            List<KSName> names = await dbM.KSLoadAncestors(_company, _kitIdentifier);
            await Anonymise(names);

            return names;
        }
        
        protected override bool ModelsEqual(KSName a, KSName b)
        {
            return a == b;
        }

        protected override KSName GetModelForViewModel(KSNameViewModel viewModel)
        {
            return viewModel.Model;
        }
    }
}
