using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AlnoTro.Logging;
using DatabaseCore;

namespace DNAParse
{
    public partial class GatherFTDNA : GatherBase
    {
        /// <summary>
        /// Writes the kit's reports to ExportDir as CSV: the matches always, the shared matches,
        /// the segments and the tree people when RunICW, RunChromo and RunTree are on. Only
        /// matches from minCm to maxCm are reported; a minCm of 0 or less and a maxCm of 99999 or
        /// more leave that side open. The files are named after fileName (the profile's name),
        /// e.g. Ann_FTDNA_m.csv. Errors are logged and rethrown.
        /// </summary>
        public async Task RunReports(string guid, CancellationToken token, IProgress<ProgressClass> progressReport, string fileName, decimal minCm, decimal maxCm, string filter = null)
        {
            int cur = 0;
            int tot = 1;
            if (RunICW) tot++;
            if (RunChromo) tot++;
            if (RunTree) tot++;
            try
            {
                await dbman.StartDB();
                string prefix = Path.Combine(ExportDir, FileUtils.CleanFileName(fileName) + "_FTDNA_");

                progressReport.Report(new ProgressClass { percent = 0f, message = "matches", cnt = cur++, tot = tot });
                await ExportReport<FTDNAMatchReport>(prefix + "m.csv", @"
                    select m.Name as Full_Name, m.FirstName as First_Name, m.MiddleName as Middle_Name, m.LastName as Last_Name,
                        m.strRbdate as Match_Date, m.strRelationshipRange as Relationship_Range, m.totalCM as Shared_DNA,
                        m.longestCentimorgans as Longest_Block, m.strSuggestedRelationship as Linked_Relationship,
                        m.userSurnames as Ancestral_Surnames, m.yHaplo as YDNA_Haplogroup, m.mtHaplo as mtDNA_Haplogroup,
                        m.Note as Notes, m.bucketType as Matching_Bucket, m.isxMatch as X_Match, m.Email as Email,
                        m.familyTreeUrl as Family_Tree, m.eKit2 as KitID
                    from FTDNA_Matches2 m where m.eKit1 = ?", "m.totalCMf desc", guid, minCm, maxCm, null, token);

                if (RunICW)
                {
                    progressReport.Report(new ProgressClass { percent = 0f, message = "ICW", cnt = cur++, tot = tot });
                    // Every pair is stored from both sides, so each match lists all its shared matches.
                    await ExportReport<FTDNAICWReport>(prefix + "ICW.csv", @"
                        select m.Name as Full_Name, i.eKitMatch1 as KitID, m.totalCM as Shared_DNA,
                            m2.Name as ICW_Full_Name, i.eKitMatch2 as ICW_KitID, m2.totalCM as ICW_Shared_DNA
                        from FTDNA_ICW2 i
                        inner join FTDNA_Matches2 m on m.eKit1 = i.eKitKit and m.eKit2 = i.eKitMatch1
                        left join FTDNA_Matches2 m2 on m2.eKit1 = i.eKitKit and m2.eKit2 = i.eKitMatch2
                        where i.eKitKit = ?", "m.totalCMf desc, m.eKit2, m2.totalCMf desc", guid, minCm, maxCm, null, token);
                }

                if (RunChromo)
                {
                    progressReport.Report(new ProgressClass { percent = 0f, message = "chromosome", cnt = cur++, tot = tot });
                    await ExportReport<FTDNAChromo>(prefix + "chromo.csv", @"
                        select ? as Profile_Name, m.Name as Full_Name, c.chromosome as Chromosome, c.p1 as Start, c.p2 as End,
                            c.cmfloat as cM, c.snpsI as SNPS, c.eKit2 as KitID
                        from FTDNA_Chromo2 c
                        inner join FTDNA_Matches2 m on m.eKit1 = c.eKit1 and m.eKit2 = c.eKit2
                        where c.eKit1 = ?", "m.totalCMf desc, m.eKit2, c.chromosome, c.p1", guid, minCm, maxCm, fileName, token);
                }

                if (RunTree)
                {
                    progressReport.Report(new ProgressClass { percent = 0f, message = "tree", cnt = cur++, tot = tot });
                    // Trees are linked to a match by its eKit, whichever site they came from.
                    await ExportReport<FTDNATreeReport>(prefix + "trees.csv", @"
                        select m.Name as Full_Name, m.eKit2 as KitID, t.source as Source, t.treeurl as Tree_Url,
                            d.personId as PersonId, d.given as Given, d.surname as Surname, d.sex as Sex,
                            d.birthdate as Birth_Date, d.birthplace as Birth_Place, d.deathdate as Death_Date,
                            d.deathplace as Death_Place, d.fatherId as FatherId, d.motherId as MotherId
                        from FTDNA_Matches2 m
                        inner join DGTree t on t.matchID = m.eKit2
                        inner join DGIndividual d on d.treeid = t.Id
                        where m.eKit1 = ?", "m.totalCMf desc, t.Id, d.Id", guid, minCm, maxCm, null, token);
                }
                progressReport.Report(new ProgressClass { percent = 100f, message = "done", cnt = cur, tot = tot });
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.FTDNA, "Error creating FTDNA reports — " + ex.Message, "RunReports");
                throw;
            }
        }

        /// <summary>
        /// Exports one report: <paramref name="sql"/> selects the kit's rows through the match m;
        /// the cM bounds on m and the order are added here. A leading "?" in the select (the
        /// profile name) takes <paramref name="profileName"/>.
        /// </summary>
        private Task ExportReport<T>(string file, string sql, string orderBy, string guid, decimal minCm, decimal maxCm, string profileName, CancellationToken token) where T : new()
        {
            var args = new List<object>();
            if (profileName != null) args.Add(profileName);
            args.Add(guid);
            if (minCm > 0)
            {
                sql += " and m.totalCMf >= ?";
                args.Add(minCm);
            }
            if (maxCm < 99999)
            {
                sql += " and m.totalCMf <= ?";
                args.Add(maxCm);
            }
            return dbman.ExportFTDNAReport<T>(file, sql + " order by " + orderBy, token, args.ToArray());
        }

        /// <summary>
        /// Clears one kind of the kit's gathered data so the next gather reads it again:
        /// "Chromosome" (segments), "ICW" (shared matches) or "Tree" (the matches' trees). Any other
        /// kind does nothing; errors are logged and swallowed.
        /// </summary>
        public async Task Reset(string guid, string clearType)
        {
            try
            {
                await dbman.StartDB();
                switch (clearType)
                {
                    case "Chromosome":
                        await dbman.FTDNAClearChromo(guid);
                        break;
                    case "ICW":
                        await dbman.FTDNAClearICW(guid);
                        break;
                    case "Tree":
                        await dbman.FTDNAClearTrees(guid);
                        break;
                }
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.FTDNA, "Error clearing FTDNA " + clearType + " — " + ex.Message, "Reset");
            }
        }
    }
}
