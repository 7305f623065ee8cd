using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AlnoTro.Logging;

namespace DNAParse
{
	public partial class GatherFTDNA : GatherBase
	{
		/// <summary>
		/// Once set, stays true for the rest of this kit, so later chromosome requests can check it
		/// and stop.
		/// </summary>
		bool _chromoLockedForKit = false;

		/// <summary>
		/// Escalation path when we detect that chromosome data is locked for this kit. Retrying
		/// will not change that, so we log it and disable chromosome for the rest of this kit.
		/// </summary>
		void DisableChromosomeForLockedKit(string testGuid, string reason)
		{
			_chromoLockedForKit = true;
			// This message is what tells the user to unlock the kit.
			PCValues["Chromosome"].message = "Chromosome data appears locked for this kit. Unlock the kit on FamilyTreeDNA to gather Chromosome data — skipping Chromosome gather for this kit.";
			AppInsightsLogger.LogWarning(
				AppInsightsLogger.ServiceArea.GEDCOMLoad,
				$"Chromosome gather disabled for kit {testGuid}: 5 consecutive {reason} responses — kit likely locked",
				"GatherChromosome.Locked");
		}
	}
}
