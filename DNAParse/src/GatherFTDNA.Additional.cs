/*
 * Sets up and runs the optional extra gathering for one FTDNA match: chromosome data,
 * in-common-with (ICW) matches and family trees. GatherAdditionalStat adds a progress entry to
 * PCValues for each enabled kind that lacks one. GatherAdditional then reads those entries by key,
 * so the setup call must come first. For each match, a kind runs only when it is enabled and dbman
 * reports no stored data for that match, with a cancellation check before each step.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using DatabaseCore;


namespace DNAParse
{
    public partial class GatherFTDNA : GatherBase
    {
        //Additional data needed before gathering
        public async Task GatherAdditionalStat()
        {
            ProgressClass pc;
            // A missing entry starts with an empty message and a zero total; an existing entry
            // keeps its counts, so calling this again does not reset progress.
            if (RunChromo)
            {
                string key = "Chromosome";
                if (!PCValues.TryGetValue(key, out pc))
                {
                    pc = new ProgressClass();
                    pc.type = key;
                    pc.message = string.Empty;
                    pc.tot = 0;
                    PCValues.Add(key, pc);
                }
            }
            if (RunICW)
            {
                string key = "ICW";
                if (!PCValues.TryGetValue(key, out pc))
                {
                    pc = new ProgressClass();
                    pc.type = key;
                    pc.message = string.Empty;
                    pc.tot = 0;
                    PCValues.Add(key, pc);
                }
            }
            if (RunTree)
            {
                string key = "Tree";
                if (!PCValues.TryGetValue(key, out pc))
                {
                    pc = new ProgressClass();
                    pc.type = key;
                    // The Tree entry's message and total are set per tree in GatherAdditional
                    // instead.
                    PCValues.Add(key, pc);
                }
            }
        }

        //Additional Data gathering
        public async Task GatherAdditional(string testGuid, FTDNA_Matches2 rl)
        {
            token.ThrowIfCancellationRequested();

            // Chromosome data is skipped while _chromoLockedForKit is set, even if none is stored
            // yet.
            if ((RunChromo && !_chromoLockedForKit) && !await dbman.FTDNA_HasChromo2(rl))
            {
                await GatherChromosome(testGuid, rl);
                PCValues["Chromosome"].cnt++;
            }

            token.ThrowIfCancellationRequested();

            if (RunICW && !await dbman.FTDNA_HasICW(rl))
            {
                await GatherICW(testGuid, rl);
                PCValues["ICW"].cnt++;
            }

            token.ThrowIfCancellationRequested();

            // Trees are also skipped once treeProblem is set. personList is emptied first so
            // GatherTree starts this match's tree from a fresh list, and progress shows 0 of 1
            // until it is cleared afterwards.
            if (RunTree && !treeProblem && !string.IsNullOrEmpty(rl.familyTreeUrl) && !await dbman.FTDNA_HasTree(rl))
            {
                PCValues["Tree"].message = "Gathering trees";
                PCValues["Tree"].cnt = 0;
                PCValues["Tree"].tot = 1;
                personList = new List<string>();
                await GatherTree(testGuid, rl, "", 1);
                PCValues["Tree"].cnt = 0;
                PCValues["Tree"].tot = 0;
                PCValues["Tree"].message = string.Empty;
            }

            token.ThrowIfCancellationRequested();

            if (RunTree && !string.IsNullOrEmpty(rl.wikiTreeUrl) && !await dbman.FTDNA_HasWikiTree(rl))
            {
                PCValues["Tree"].message = "Gathering WikiTree";
                await GatherWikiTree(testGuid, rl);
                PCValues["Tree"].message = string.Empty;
            }

            token.ThrowIfCancellationRequested();

            if (RunTree && !string.IsNullOrEmpty(rl.mhTreeUrl) && !await dbman.FTDNA_HasMyHeritageTree(rl))
            {
                PCValues["Tree"].message = "Gathering MyHeritage tree";
                await GatherMyHeritageTree(testGuid, rl);
                PCValues["Tree"].message = string.Empty;
            }
        }
    }
}
