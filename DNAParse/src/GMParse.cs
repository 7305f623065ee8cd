using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AlnoTro.Logging;
using DatabaseCore;
using ElvoNo.CLM3D;
using HtmlAgilityPack;

namespace DNAParse
{
    /// <summary>
    /// The local side of a GEDmatch gather: reads the kit list off the signed-in home page, and
    /// turns the GM_* rows the browser gather (GedMatchProcessor) stored into statistics, CSV
    /// reports and an upload to GF. Gathering itself runs in the browser.
    /// </summary>
    public class GMParse : GatherBase
    {
        public override string Company { get; set; } = "Gedmatch";
        private readonly DBManager dbAdmin = new DBManager();
        private bool _isInitialized;

        /// <summary>
        /// The service address is the web service the older HTTP login used; the local jobs here
        /// do not reach it.
        /// </summary>
        public GMParse(string exportDir, string dbName, string serviceUrl, string token) : base(exportDir, dbName, token)
        {
            dbAdmin.ExportDir = exportDir;
        }

        public async Task Init()
        {
            if (_isInitialized) return;
            await dbAdmin.InitDB(dbName, false);
            _isInitialized = true;
        }

        /// <summary>GEDmatch kit numbers: one or two letters and six or seven digits, e.g. A123456 or JK1234567.</summary>
        private static readonly Regex KitNumber = new Regex(@"^[A-Za-z]{1,2}\d{6,7}$");
        private static readonly Regex KitNumberParam = new Regex(@"kit_num=([A-Za-z]{1,2}\d{6,7})\b");

        /// <summary>
        /// The user's kits from the home page (select.php) after sign-in. Each table row with a
        /// cell holding only a kit number gives a kit; its name is the first other cell with text
        /// (the kit number when there is none). Pages without such rows fall back to links that
        /// carry kit_num=, named by the link text. Each kit number is listed once.
        /// </summary>
        public static List<ProfileItem> ParseProfilesHtml(string html)
        {
            var kits = new List<ProfileItem>();
            if (string.IsNullOrWhiteSpace(html)) return kits;

            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in doc.DocumentNode.SelectNodes("//tr") ?? Enumerable.Empty<HtmlNode>())
            {
                var cells = row.SelectNodes("./td")?.Select(td => HtmlEntity.DeEntitize(td.InnerText).Trim()).ToList();
                if (cells == null) continue;
                var kit = cells.FirstOrDefault(t => KitNumber.IsMatch(t));
                if (kit == null || !seen.Add(kit)) continue;
                var name = cells.FirstOrDefault(t => t.Length > 0 && t != kit && !KitNumber.IsMatch(t));
                kits.Add(new ProfileItem { guid = kit.ToUpperInvariant(), name = name ?? kit, source = "Gedmatch" });
            }

            if (kits.Count == 0)
            {
                foreach (var a in doc.DocumentNode.SelectNodes("//a[@href]") ?? Enumerable.Empty<HtmlNode>())
                {
                    var m = KitNumberParam.Match(a.GetAttributeValue("href", ""));
                    if (!m.Success || !seen.Add(m.Groups[1].Value)) continue;
                    var text = HtmlEntity.DeEntitize(a.InnerText).Trim();
                    kits.Add(new ProfileItem { guid = m.Groups[1].Value.ToUpperInvariant(), name = text.Length > 0 ? text : m.Groups[1].Value, source = "Gedmatch" });
                }
            }
            return kits;
        }

        /// <summary>What is stored for the kit: one line per kind of data, with its count.</summary>
        public async Task<List<KitStat>> GatherStats(string kit)
        {
            await Init();
            async Task<KitStat> Count(string name, string sql)
                => new KitStat { name = name, size = (await dbAdmin.ExecuteScalar(sql, kit)).ToString("N0"), source = Company };

            return new List<KitStat>
            {
                await Count("Matches", "SELECT count(DISTINCT kitb) FROM GM_Match WHERE kita = ?"),
                await Count("Chromosome segments", "SELECT count(*) FROM GM_Segment WHERE kita = ?"),
                await Count("ICW", "SELECT count(*) FROM GM_ICW i WHERE i.kita IN (SELECT kitb FROM GM_Match WHERE kita = ?1) AND i.kitb IN (SELECT kitb FROM GM_Match WHERE kita = ?1)"),
                await Count("Triangulated segments", "SELECT count(*) FROM GM_TriangulatedSegment WHERE kita = ?"),
                await Count("Trees (WikiTree)", "SELECT count(DISTINCT t.Id) FROM GM_Match m JOIN GM_Kit k ON k.kit_num = m.kitb JOIN DGTree t ON t.matchID = k.WTNameID AND t.source = 'WikiTree' WHERE m.kita = ? AND ifnull(k.WTNameID,'') <> ''"),
                await Count("Common ancestors", "SELECT count(*) FROM GM_CommonAncestor WHERE kita = ?"),
            };
        }

        /// <summary>
        /// Writes the kit's reports: the matches always, the segments with RunChromo, the
        /// in-common-with pairs (both matches in the range) with RunICW or RunTriag, the WikiTree
        /// persons with RunTree. A minimum of 0 sets no lower bound, a maximum of 0 stands for 99999.
        /// The filter is not used for GEDmatch.
        /// </summary>
        public async Task RunReports(string kit, CancellationToken token, IProgress<ProgressClass> progressReport, string fileName, decimal minCm, decimal maxCm, string filter = null)
        {
            await Init();
            if (maxCm <= 0) maxCm = 99999;
            string name = string.IsNullOrWhiteSpace(fileName) ? kit : fileName;
            int tot = 1 + (RunChromo ? 1 : 0) + (RunICW || RunTriag ? 1 : 0) + (RunTree ? 1 : 0);
            int cur = 0;
            const string inRange = "m.kita = ?1 AND m.shared >= ?2 AND m.shared <= ?3";

            progressReport?.Report(new ProgressClass { message = "matches", cnt = cur++, tot = tot, percent = 0f });
            var matches = await dbAdmin.QueryAsync<GMMatchReport>($@"
select m.kitb as Kit, coalesce(k.name,'') as Name, coalesce(k.email,'') as Email, coalesce(k.sex,'') as Sex,
  m.shared as SharedCM, m.largest as LargestCM, m.x_shared as XSharedCM, m.x_largest as XLargestCM, m.gen as Generations,
  coalesce(k.mtHaplo,'') as mtHaplogroup, coalesce(k.YHaplo,'') as YHaplogroup, coalesce(k.Source,'') as Source,
  coalesce(k.WTNameID,'') as WikiTreeId
from GM_Match m left join GM_Kit k on k.kit_num = m.kitb
where {inRange} order by m.shared desc", kit, minCm, maxCm);
            VendorReportCsv.Write(VendorReportCsv.FileName(ExportDir, name, "GEDmatch_m"), matches);

            if (RunChromo)
            {
                token.ThrowIfCancellationRequested();
                progressReport?.Report(new ProgressClass { message = "chromosome", cnt = cur++, tot = tot, percent = 100f * (cur - 1) / tot });
                var segments = await dbAdmin.QueryAsync<FTDNAChromo>($@"
select ?4 as Profile_Name, coalesce(k.name, s.kitb) as Full_Name, s.chromosome as Chromosome, s.p1 as Start, s.p2 as End,
  printf('%.2f', s.cm) as cM, s.snps as SNPS, s.kitb as KitID
from GM_Segment s
join GM_Match m on m.kita = s.kita and m.kitb = s.kitb
left join GM_Kit k on k.kit_num = s.kitb
where s.kita = ?1 and m.shared >= ?2 and m.shared <= ?3
order by m.shared desc, s.kitb, s.chromosome, s.p1", kit, minCm, maxCm, name);
                VendorReportCsv.Write(VendorReportCsv.FileName(ExportDir, name, "GEDmatch_chromo"), segments);
            }

            if (RunICW || RunTriag)
            {
                token.ThrowIfCancellationRequested();
                progressReport?.Report(new ProgressClass { message = "ICW", cnt = cur++, tot = tot, percent = 100f * (cur - 1) / tot });
                var icw = await dbAdmin.QueryAsync<GMICWReport>($@"
select i.kita as MatchKit, coalesce(ka.name,'') as MatchName, i.kitb as ICWKit, coalesce(kb.name,'') as ICWName,
  m.shared as MatchSharedCM, mb.shared as ICWSharedCM, i.totalCM as SharedBetweenCM
from GM_ICW i
join GM_Match m on m.kitb = i.kita
join GM_Match mb on mb.kita = m.kita and mb.kitb = i.kitb
left join GM_Kit ka on ka.kit_num = i.kita
left join GM_Kit kb on kb.kit_num = i.kitb
where {inRange} and mb.shared >= ?2 and mb.shared <= ?3
order by m.shared desc, mb.shared desc", kit, minCm, maxCm);
                VendorReportCsv.Write(VendorReportCsv.FileName(ExportDir, name, "GEDmatch_ICW"), icw);
            }

            if (RunTree)
            {
                token.ThrowIfCancellationRequested();
                progressReport?.Report(new ProgressClass { message = "tree", cnt = cur++, tot = tot, percent = 100f * (cur - 1) / tot });
                var persons = await dbAdmin.QueryAsync<GMTreeReport>($@"
select m.kitb as MatchKit, coalesce(k.name,'') as MatchName, k.WTNameID as WikiTreeId,
  coalesce(i.given,'') as Given, coalesce(i.surname,'') as Surname, coalesce(i.birthdate,'') as BirthDate,
  coalesce(i.birthplace,'') as BirthPlace, coalesce(i.deathdate,'') as DeathDate, coalesce(i.deathplace,'') as DeathPlace,
  coalesce(i.relid,'') as RelId, coalesce(i.personId,'') as PersonId, coalesce(i.fatherId,'') as FatherId, coalesce(i.motherId,'') as MotherId
from GM_Match m
join GM_Kit k on k.kit_num = m.kitb and ifnull(k.WTNameID,'') <> ''
join DGTree t on t.matchID = k.WTNameID and t.source = 'WikiTree'
join DGIndividual i on i.treeid = t.Id
where {inRange}
order by m.shared desc, i.Id", kit, minCm, maxCm);
                VendorReportCsv.Write(VendorReportCsv.FileName(ExportDir, name, "GEDmatch_trees"), persons);
            }
            progressReport?.Report(new ProgressClass { message = "done", cnt = tot, tot = tot, percent = 100f });
        }

        /// <summary>
        /// Clears one kind of the kit's data so it is gathered anew: "Chromosome" (segments, both
        /// directions), "ICW" (pairs between two of its matches), "Triag" (triangulated segments),
        /// "Tree" (its matches' WikiTree trees and its common ancestors/locations). Any other
        /// kind does nothing; errors are logged, not thrown.
        /// </summary>
        public async Task Reset(string kit, string clearType)
        {
            try
            {
                await Init();
                switch (clearType)
                {
                    case "Chromosome":
                        await dbAdmin.ExecuteQuery("DELETE FROM GM_Segment WHERE kita = ?1 OR kitb = ?1", kit);
                        break;
                    case "ICW":
                        await dbAdmin.ExecuteQuery("DELETE FROM GM_ICW WHERE kita IN (SELECT kitb FROM GM_Match WHERE kita = ?1) AND kitb IN (SELECT kitb FROM GM_Match WHERE kita = ?1)", kit);
                        break;
                    case "Triag":
                        await dbAdmin.ExecuteQuery("DELETE FROM GM_TriangulatedSegment WHERE kita = ?", kit);
                        break;
                    case "Tree":
                        const string trees = "SELECT t.Id FROM DGTree t JOIN GM_Kit k ON t.matchID = k.WTNameID JOIN GM_Match m ON m.kitb = k.kit_num WHERE m.kita = ?1 AND t.source = 'WikiTree'";
                        await dbAdmin.ExecuteQuery($"DELETE FROM DGIndividual WHERE treeid IN ({trees})", kit);
                        await dbAdmin.ExecuteQuery($"DELETE FROM DGTree WHERE Id IN ({trees})", kit);
                        await dbAdmin.ExecuteQuery("DELETE FROM GM_CommonAncestor WHERE kita = ?", kit);
                        await dbAdmin.ExecuteQuery("DELETE FROM GM_CommonLocation WHERE kita = ?", kit);
                        break;
                }
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gedmatch, $"Error clearing {clearType} for kit {kit}", "GMParse.Reset");
            }
        }

        /// <summary>
        /// Uploads the kit's matches in the cM range, and optionally its ICW pairs and segments,
        /// to GF in blocks of 200 within one upload session, which is always closed.
        /// </summary>
        public async Task SyncToGF(string kit, string gfToken, CancellationToken token, IProgress<ProgressClass> progressReport, decimal minCm, decimal maxCm, bool includeICW, bool includeChromo)
        {
            await Init();
            if (maxCm <= 0) maxCm = 99999;
            string uploadId = await GFDirect.BeginSynctoGF(gfToken, "AlnoTro GEDmatch", kit);
            try
            {
                var matches = await dbAdmin.QueryAsync<GM_Match>("SELECT * FROM GM_Match WHERE kita = ? AND shared >= ? AND shared <= ?", kit, minCm, maxCm);
                await Upload(gfToken, uploadId, " match pages ", matches.Cast<object>().ToList(), token, progressReport);
                if (includeICW)
                {
                    var icw = await dbAdmin.QueryAsync<GM_ICW>("SELECT i.* FROM GM_ICW i WHERE i.kita IN (SELECT kitb FROM GM_Match WHERE kita = ?1) AND i.kitb IN (SELECT kitb FROM GM_Match WHERE kita = ?1)", kit);
                    await Upload(gfToken, uploadId, " ICW pages ", icw.Cast<object>().ToList(), token, progressReport);
                }
                if (includeChromo)
                {
                    var segments = await dbAdmin.QueryAsync<GM_Segment>("SELECT * FROM GM_Segment WHERE kita = ?", kit);
                    await Upload(gfToken, uploadId, " chromosome pages ", segments.Cast<object>().ToList(), token, progressReport);
                }
            }
            finally
            {
                await GFDirect.EndSynctoGF(gfToken, uploadId);
            }
        }

        private static async Task Upload(string gfToken, string uploadId, string what, List<object> rows, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            int chunks = (int)Math.Ceiling(rows.Count / 200d);
            for (int i = 0; i < chunks; i++)
            {
                token.ThrowIfCancellationRequested();
                await GFDirect.SyncToGF(gfToken, uploadId, rows.Skip(i * 200).Take(200).ToList());
                progressReport?.Report(new ProgressClass { percent = 100f * (i + 1) / chunks, message = what, cnt = i + 1, tot = chunks });
            }
        }
    }

    /// <summary>A row of the GEDmatch match report.</summary>
    public class GMMatchReport
    {
        public string Kit { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Sex { get; set; }
        public decimal SharedCM { get; set; }
        public decimal LargestCM { get; set; }
        public decimal XSharedCM { get; set; }
        public decimal XLargestCM { get; set; }
        public decimal Generations { get; set; }
        public string mtHaplogroup { get; set; }
        public string YHaplogroup { get; set; }
        public string Source { get; set; }
        public string WikiTreeId { get; set; }
    }

    /// <summary>A row of the GEDmatch in-common-with report: two matches of the kit and what they share.</summary>
    public class GMICWReport
    {
        public string MatchKit { get; set; }
        public string MatchName { get; set; }
        public string ICWKit { get; set; }
        public string ICWName { get; set; }
        public decimal MatchSharedCM { get; set; }
        public decimal ICWSharedCM { get; set; }
        public decimal SharedBetweenCM { get; set; }
    }

    /// <summary>A row of the GEDmatch tree report: a person of a match's WikiTree tree.</summary>
    public class GMTreeReport
    {
        public string MatchKit { get; set; }
        public string MatchName { get; set; }
        public string WikiTreeId { get; set; }
        public string Given { get; set; }
        public string Surname { get; set; }
        public string BirthDate { get; set; }
        public string BirthPlace { get; set; }
        public string DeathDate { get; set; }
        public string DeathPlace { get; set; }
        public string RelId { get; set; }
        public string PersonId { get; set; }
        public string FatherId { get; set; }
        public string MotherId { get; set; }
    }
}
