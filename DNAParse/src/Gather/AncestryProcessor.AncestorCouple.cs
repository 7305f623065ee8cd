/*
 * Builds one AncestryAncestorCouple row for each entry in the dynamic data's ancestorCouples list
 * and saves all rows for a single test and match pair through _dbAdmin. Each entry may carry a
 * father and a mother object, and their fields are copied into flat Father and Mother columns. Any
 * absent object or field becomes an empty string or false, so partial entries still produce full
 * rows. Rows are built first and saved together only after the whole list has been read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;

using DotNetBrowser.Browser;
using HtmlAgilityPack;

using AlnoTro.Logging;
using DatabaseCore;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        #region ancestry couple
        /// <summary>
        /// Needs data.ancestorCouples to be enumerable and both guids to be non-null. A null guid
        /// makes ToUpper throw inside the try, so the failure is logged and rethrown like any
        /// other.
        /// </summary>
        private async Task HandleAncestorCouple(dynamic data, string testGuid, string matchGuid)
        {
            // Any failure is rethrown, including a missing ancestorCouples list, a failed cast or
            // a failed save. A failure while building rows saves none of them, because saving
            // starts only after the loop.
            try
            {
                List<AncestryAncestorCouple> ancestorCouples = new List<AncestryAncestorCouple>();
                foreach (dynamic a in data.ancestorCouples)
                {
                    AncestryAncestorCouple ancestorCouple = new AncestryAncestorCouple();
                    // Both guids are stored in upper case, so every row for one pair gets the same
                    // spelling whatever case the caller passes.
                    ancestorCouple.TestGuid = testGuid.ToUpper();
                    ancestorCouple.MatchGuid = matchGuid.ToUpper();

                    // The two gid values sit under a nested v member. The ?. chain yields null
                    // when the father or any level is missing, and ?? turns that null into "".
                    ancestorCouple.FatherAmtGid = (string)(a.father?.amtGid?.v ?? "");
                    ancestorCouple.FatherBigTreeGid = (string)(a.father?.bigTreeGid?.v ?? "");
                    ancestorCouple.FatherKinshipPathToSampleId = (string)(a.father?.kinshipPathToSampleId ?? "");
                    ancestorCouple.FatherKinshipPathFromSampleToMatch = (string)(a.father?.kinshipPathFromSampleToMatch ?? "");
                    // A flag that is absent reads as false, so a stored false cannot be told apart
                    // from a missing value.
                    ancestorCouple.FatherPotential = (bool)(a.father?.potential ?? false);
                    ancestorCouple.FatherInMatchTree = (bool)(a.father?.inMatchTree ?? false);
                    ancestorCouple.FatherInBestContributorTree = (bool)(a.father?.inBestContributorTree ?? false);
                    ancestorCouple.FatherDisplayName = (string)(a.father?.personData?.displayName ?? "");
                    ancestorCouple.FatherBirthYear = (string)(a.father?.personData?.birthYear ?? "");
                    ancestorCouple.FatherDeathYear = (string)(a.father?.personData?.deathYear ?? "");
                    // This flag does not come from the data: it is true only when a father object
                    // is present. With no father, it is false and every other father column holds
                    // "" or false.
                    ancestorCouple.FatherIsMale = (a.father != null);
                    ancestorCouple.FatherNotFound = (bool)(a.father?.personData?.notFound ?? false);
                    ancestorCouple.FatherVeiled = (bool)(a.father?.personData?.veiled ?? false);
                    ancestorCouple.FatherRelationshipToSampleId = (string)(a.father?.relationshipToSampleId ?? "");
                    ancestorCouple.FatherRelationshipFromSampleToMatch = (string)(a.father?.relationshipFromSampleToMatch ?? "");

                    // The mother columns follow the same paths and defaults as the father columns
                    // above.
                    ancestorCouple.MotherAmtGid = (string)(a.mother?.amtGid?.v ?? "");
                    ancestorCouple.MotherBigTreeGid = (string)(a.mother?.bigTreeGid?.v ?? "");
                    ancestorCouple.MotherKinshipPathToSampleId = (string)(a.mother?.kinshipPathToSampleId ?? "");
                    ancestorCouple.MotherKinshipPathFromSampleToMatch = (string)(a.mother?.kinshipPathFromSampleToMatch ?? "");
                    ancestorCouple.MotherPotential = (bool)(a.mother?.potential ?? false);
                    ancestorCouple.MotherInMatchTree = (bool)(a.mother?.inMatchTree ?? false);
                    ancestorCouple.MotherInBestContributorTree = (bool)(a.mother?.inBestContributorTree ?? false);
                    ancestorCouple.MotherDisplayName = (string)(a.mother?.personData?.displayName ?? "");
                    ancestorCouple.MotherBirthYear = (string)(a.mother?.personData?.birthYear ?? "");
                    ancestorCouple.MotherDeathYear = (string)(a.mother?.personData?.deathYear ?? "");
                    // As with FatherIsMale, this reflects only whether a mother object exists.
                    ancestorCouple.MotherIsFemale = (a.mother != null);
                    ancestorCouple.MotherNotFound = (bool)(a.mother?.personData?.notFound ?? false);
                    ancestorCouple.MotherVeiled = (bool)(a.mother?.personData?.veiled ?? false);
                    ancestorCouple.MotherRelationshipToSampleId = (string)(a.mother?.relationshipToSampleId ?? "");
                    ancestorCouple.MotherRelationshipFromSampleToMatch = (string)(a.mother?.relationshipFromSampleToMatch ?? "");

                    ancestorCouples.Add(ancestorCouple);
                }

                // Every couple is saved at once. If any save fails, WhenAll rethrows into the
                // catch, and couples whose saves already finished stay stored.
                await Task.WhenAll(ancestorCouples.Select((ancestorCouple) => { return _dbAdmin.SaveAncestryAncestorCoupleAsync(ancestorCouple); }));
            }
            catch (Exception ex)
            {
                // The message shows the guids as passed, not upper-cased, and a bare throw keeps
                // the original stack trace for the caller.
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry, $"Ancestor couples for {testGuid}/{matchGuid} not saved: {ex.Message}", "HandleAncestorCouple");
                throw;
            }
        }
        #endregion
    }
}
