/*
 * Turns the couples in a parsed match response into flat database records and saves them. Each
 * couple's father and mother fields are copied onto one record tagged with the upper-cased test
 * and match GUIDs. Missing parents or nested values become empty strings or false. All records are
 * built first and then saved concurrently; a failure is logged and rethrown.
 */
using System;
using DatabaseCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Reactive.Linq;
using System.Data;

namespace DNAParse.Gather
{
	public partial class AncestryProcessor : IBrowserProcessor
	{
		/// <summary>
		/// data must expose an enumerable ancestorCouples member; if it is null, the foreach throws
		/// and the error goes through the catch below.
		/// </summary>
		private async Task HandleAncestorCouple(dynamic data, string testGuid, string matchGuid)
		{
			// Any exception, from parsing or from any save, is passed on to the caller, which cannot
			// tell whether zero, some or all couples were stored.
			try
			{
				//iterate through each ancestor
				var processes = new List<AncestryAncestorCouple>();

				//ancestorCouples is an array
				foreach (var ancestorCouple in data.ancestorCouples)
				{
					var newAncestorCouple = new AncestryAncestorCouple();

					// Upper-casing gives the stored GUIDs one case whatever the caller passes; a
					// null testGuid or matchGuid throws here, inside the try.
					newAncestorCouple.TestGuid = testGuid.ToUpper();
					newAncestorCouple.MatchGuid = matchGuid.ToUpper();

					//get some values that will be helpful
					newAncestorCouple.FatherAmtGid = ancestorCouple.father?.amtGid?.v ?? "";
					// When father or a nested object is null, the ?. chain yields null and ??
					// turns it into an empty string or false, so an absent parent is stored as
					// blanks, not nulls.
					newAncestorCouple.FatherBigTreeGid = ancestorCouple.father?.bigTreeGid?.v ?? "";
					newAncestorCouple.FatherKinshipPathToSampleId = ancestorCouple.father?.kinshipPathToSampleId ?? "";
					newAncestorCouple.FatherKinshipPathFromSampleToMatch = ancestorCouple.father?.kinshipPathFromSampleToMatch ?? "";
					newAncestorCouple.FatherPotential = ancestorCouple.father?.potential ?? false;
					newAncestorCouple.FatherInMatchTree = ancestorCouple.father?.inMatchTree ?? false;
					newAncestorCouple.FatherInBestContributorTree = ancestorCouple.father?.inBestContributorTree ?? false;
					newAncestorCouple.FatherDisplayName = ancestorCouple.father?.personData?.displayName ?? "";
					newAncestorCouple.FatherBirthYear = ancestorCouple.father?.personData?.birthYear ?? "";
					newAncestorCouple.FatherDeathYear = ancestorCouple.father?.personData?.deathYear ?? "";
					// This flag only records whether a father object is present; a couple with
					// only a mother stores FatherIsMale false and MotherIsFemale true.
					newAncestorCouple.FatherIsMale = ancestorCouple.father != null;
					newAncestorCouple.FatherNotFound = ancestorCouple.father?.personData?.notFound ?? false;
					newAncestorCouple.FatherVeiled = ancestorCouple.father?.personData?.veiled ?? false;
					newAncestorCouple.FatherRelationshipToSampleId = ancestorCouple.father?.relationshipToSampleId ?? "";
					newAncestorCouple.FatherRelationshipFromSampleToMatch = ancestorCouple.father?.relationshipFromSampleToMatch ?? "";

					newAncestorCouple.MotherAmtGid = ancestorCouple.mother?.amtGid?.v ?? "";
					newAncestorCouple.MotherBigTreeGid = ancestorCouple.mother?.bigTreeGid?.v ?? "";
					newAncestorCouple.MotherKinshipPathToSampleId = ancestorCouple.mother?.kinshipPathToSampleId ?? "";
					newAncestorCouple.MotherKinshipPathFromSampleToMatch = ancestorCouple.mother?.kinshipPathFromSampleToMatch ?? "";
					newAncestorCouple.MotherPotential = ancestorCouple.mother?.potential ?? false;
					newAncestorCouple.MotherInMatchTree = ancestorCouple.mother?.inMatchTree ?? false;
					newAncestorCouple.MotherInBestContributorTree = ancestorCouple.mother?.inBestContributorTree ?? false;
					newAncestorCouple.MotherDisplayName = ancestorCouple.mother?.personData?.displayName ?? "";
					newAncestorCouple.MotherBirthYear = ancestorCouple.mother?.personData?.birthYear ?? "";
					newAncestorCouple.MotherDeathYear = ancestorCouple.mother?.personData?.deathYear ?? "";
					// As with the father, this flag is true only when a mother object is present.
					newAncestorCouple.MotherIsFemale = ancestorCouple.mother != null;
					newAncestorCouple.MotherNotFound = ancestorCouple.mother?.personData?.notFound ?? false;
					newAncestorCouple.MotherVeiled = ancestorCouple.mother?.personData?.veiled ?? false;
					newAncestorCouple.MotherRelationshipToSampleId = ancestorCouple.mother?.relationshipToSampleId ?? "";
					newAncestorCouple.MotherRelationshipFromSampleToMatch = ancestorCouple.mother?.relationshipFromSampleToMatch ?? "";

					// Every record is built before any save starts, so a bad value in any couple
					// stops the method before anything is stored.
					processes.Add(newAncestorCouple);
				}

				//save each ancestor to the database
				await Task.WhenAll(processes.Select(ancestorCouple => _dbAdmin.SaveAncestryAncestorCoupleAsync(ancestorCouple)));
			}
			catch (Exception ex)
			{
				AlnoTro.Logging.AppInsightsLogger.LogWarning(AlnoTro.Logging.AppInsightsLogger.ServiceArea.Ancestry, $"Ancestor couples for {testGuid}/{matchGuid} not saved: {ex.Message}", "HandleAncestorCouple");
				// A bare throw keeps the original exception and stack trace for the caller.
				throw;
			}
		}
	}
}
