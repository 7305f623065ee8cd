/*
 * Anchors a kit's DNA matches onto WikiTree by sending each match's deceased ancestors to a batch
 * service. It stores each accepted anchor with a fingerprint of the tree evidence, so unchanged
 * matches are not sent again. AnchorKitAsync picks candidates, loads their trees in chunks, and
 * calls AnchorOneMatchAsync per match. AnchorOneMatchAsync hashes the tree, builds queries through
 * BuildAncestorQuery and BuildRelative, and stores either the anchors or a sentinel row.
 * ClusterKitAsync and DrillInPairAsync read only those stored anchors, so anchoring has to run
 * before them. The bindable Status, Progress and counter properties raise PropertyChanged, and
 * IsRunning guards only AnchorKitAsync against re-entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using DatabaseCore.People;
using AlnoTro.Logging;
using DNAParse.TreeComparison;

namespace DNAParse.WikiTreeIntegration
{
    /// <summary>
    /// Asks the WikiTree dump service to anchor a kit's matches onto WikiTree
    /// in one call per match, then persists the answers so they do not have to
    /// be requested again.
    ///
    /// - Anchoring sends each match's deceased ancestors (depth-limited) and
    ///   stores the accepted anchors.
    /// - Clustering groups anchored matches by their shared ancestor, with each
    ///   member's generation back to that ancestor.
    /// - Drill-in asks for the common ancestors of a single match pair.
    /// </summary>
    public class WikiTreeAnchorService : INotifyPropertyChanged
    {
        /// <summary>
        /// Every setter in this group raises PropertyChanged with its own property name through
        /// CallerMemberName, so bindings refresh on each assignment, even when the value is the
        /// same.
        /// </summary>
        private string _status = string.Empty;
        public string Status { get => _status; private set { _status = value; OnPropertyChanged(); } }

        /// <summary>
        /// Set true at the start of AnchorKitAsync and cleared in its finally block;
        /// ClusterKitAsync and DrillInPairAsync neither check nor change it.
        /// </summary>
        private bool _isRunning;
        public bool IsRunning { get => _isRunning; private set { _isRunning = value; OnPropertyChanged(); } }

        /// <summary>
        /// Percentage from 0 to 100, recomputed after each processed match as MatchesProcessed
        /// divided by MatchesTotal.
        /// </summary>
        private int _progress;
        public int Progress { get => _progress; private set { _progress = value; OnPropertyChanged(); } }

        private int _matchesProcessed;
        public int MatchesProcessed { get => _matchesProcessed; private set { _matchesProcessed = value; OnPropertyChanged(); } }

        private int _matchesTotal;
        public int MatchesTotal { get => _matchesTotal; private set { _matchesTotal = value; OnPropertyChanged(); } }

        /// <summary>
        /// Running anchor total for the current anchoring run; it is reset to 0 at the start and
        /// grows alongside summary.AnchorsCreated.
        /// </summary>
        private int _anchorsCreated;
        public int AnchorsCreated { get => _anchorsCreated; private set { _anchorsCreated = value; OnPropertyChanged(); } }

        /// <summary>
        /// Set only when a WikiTreeServiceUnavailableException is caught. AnchorKitAsync clears it
        /// at the start of a run, but ClusterKitAsync does not.
        /// </summary>
        private string _lastError;
        public string LastError { get => _lastError; private set { _lastError = value; OnPropertyChanged(); } }

        /// <summary>Sentinel TreeName stored for a match where no confident anchor
        /// was found. Such rows only record the attempt (with its tree hash) and
        /// carry no WikiTree id.</summary>
        public const string NoAnchorsSentinel = "(no anchors)";

        /// <summary>
        /// MatchesConsidered counts candidates after filtering. The skipped, anchored and no-anchor
        /// counts can add up to less than that when a match has no tree in its loaded chunk or the
        /// run is cancelled or stopped early.
        /// </summary>
        public class AnchorRunSummary
        {
            public int MatchesConsidered { get; set; }
            public int MatchesSkippedUnchanged { get; set; }
            public int MatchesAnchored { get; set; }
            public int MatchesWithNoAnchor { get; set; }
            public int AnchorsCreated { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// MembersSent counts matches left after the cM floor. ClustersStored counts hubs written.
        /// ClustersFilteredByGeneration counts hubs dropped for depth. UnresolvedHandles sums the
        /// handles the service could not resolve.
        /// </summary>
        public class ClusterRunSummary
        {
            public int MembersSent { get; set; }
            public int ClustersStored { get; set; }
            public int ClustersFilteredByGeneration { get; set; }
            public int UnresolvedHandles { get; set; }
            public string Error { get; set; }
        }

        /// <summary>Anchors the kit's matches that have gathered trees.</summary>
        /// <param name="maxTreeDepth">Highest ancestor generation sent per match.</param>
        public async Task<AnchorRunSummary> AnchorKitAsync(string kitGuid, string company, string dbFolder, string gatherDbName, int maxTreeDepth, double minCm, CancellationToken ct)
        {
            var summary = new AnchorRunSummary();
            // The guard sits before the try block, so an early return here does not reach the
            // finally that would reset IsRunning for the run already in progress. The rejected
            // call changes no bindable property.
            if (IsRunning)
            {
                summary.Error = "Already running.";
                return summary;
            }

            // A missing provider returns before IsRunning is set, so the status message is the
            // only visible effect.
            var provider = WikiTreeProviderFactory.Batch;
            if (provider == null)
            {
                summary.Error =
                    "The WikiTree service is not available: sign in to AlnoTro with Gold, or set a service URL under Settings → WikiTree Service.";
                Status = summary.Error;
                return summary;
            }

            try
            {
                IsRunning = true;
                LastError = null;
                Progress = 0;
                MatchesProcessed = 0;
                AnchorsCreated = 0;

                // Each run builds its own DBManager pointed at dbFolder and opens gatherDbName
                // before reading the match list.
                var dbManager = new DBManager { ExportDir = dbFolder };
                await dbManager.InitDB(gatherDbName, false);
                IPeopleRegistry pDb = await PeopleRegistryProvider.GetAsync();

                Status = "Loading the kit's match list...";
                var infos = await dbManager.GetCommonAncestorMatchInfo(kitGuid, company);
                // Keeps matches that have a gathered tree and a non-empty guid, and that reach
                // minCm when it is positive. For example, minCm 20 keeps 20.0 cM and drops 19.9.
                // The list is ordered strongest first, so a cancelled run has already covered the
                // largest matches.
                var candidates = infos
                    .Where(m => m.TreeNodeCount > 0 && !string.IsNullOrEmpty(m.MatchGuid))
                    .Where(m => minCm <= 0 || m.SharedCm >= (decimal)minCm)
                    .OrderByDescending(m => m.SharedCm)
                    .ToList();
                summary.MatchesConsidered = candidates.Count;
                MatchesTotal = candidates.Count;

                // This early return is inside the try block, so the finally block still resets
                // IsRunning.
                if (candidates.Count == 0)
                {
                    Status = minCm > 0
                        ? $"No matches of {minCm:N0} cM or more with gathered trees found for this kit."
                        : "No matches with gathered trees found for this kit.";
                    return summary;
                }

                // Persisted per-match tree hashes so unchanged matches are
                // skipped rather than re-sent, which lets an interrupted run
                // resume.
                var priorAnchors = await pDb.GetAnchorSummaryForKit(kitGuid);
                // Maps match guid to stored tree hash, ignoring case. Sentinel rows carry a hash
                // too, so matches that previously got no anchor are also skipped when unchanged.
                var priorByMatch = priorAnchors.ToDictionary(
                    a => a.MatchGuid, a => a.TreeHash, StringComparer.OrdinalIgnoreCase);

                // Trees are loaded 200 matches at a time. With 450 candidates the offsets are 0,
                // 200 and 400, giving chunks of 200, 200 and 50, and the last status reads 401–450
                // of 450.
                const int chunkSize = 200;
                int offset = 0;
                while (offset < candidates.Count)
                {
                    // Cancellation is checked before each chunk and each match. Breaking out
                    // leaves every match finished so far already stored.
                    if (ct.IsCancellationRequested) break;

                    var chunk = candidates.Skip(offset).Take(chunkSize).ToList();
                    Status = $"Loading trees for matches {offset + 1}–{Math.Min(offset + chunkSize, candidates.Count)} of {candidates.Count}...";

                    var load = await MatchTreeBatchLoader.LoadAsync(
                        company, chunk.Select(m => m.MatchGuid).ToList(), dbManager, ct);
                    // An unsupported service ends the whole run with the loader's message as the
                    // error. Chunks already processed keep their stored anchors.
                    if (load.Outcome == MatchTreeBatchLoader.LoadOutcome.ServiceNotSupported)
                    {
                        summary.Error = load.Message;
                        Status = load.Message ?? "Trees not available for this service.";
                        return summary;
                    }

                    foreach (var match in chunk)
                    {
                        if (ct.IsCancellationRequested) break;

                        // A match without a gathered tree has nothing to anchor.
                        if (load.TreesByMatch.TryGetValue(match.MatchGuid, out var tree) && tree.Count > 0)
                        {
                            var outcome = await AnchorOneMatchAsync(
                                provider, pDb, kitGuid, company, match.MatchGuid, tree, priorByMatch, maxTreeDepth, ct);

                            switch (outcome.Kind)
                            {
                                case AnchorOutcomeKind.SkippedUnchanged:
                                    summary.MatchesSkippedUnchanged++;
                                    break;
                                case AnchorOutcomeKind.Anchored:
                                    summary.MatchesAnchored++;
                                    summary.AnchorsCreated += outcome.AnchorCount;
                                    AnchorsCreated += outcome.AnchorCount;
                                    break;
                                case AnchorOutcomeKind.NoAnchor:
                                    summary.MatchesWithNoAnchor++;
                                    break;
                            }
                        }

                        MatchesProcessed++;
                        // Rounded percentage: 37 of 450 gives 8.22, which rounds to 8. The zero
                        // check only matters if MatchesTotal is 0, which the early return above
                        // already rules out.
                        Progress = MatchesTotal == 0 ? 0 : (int)Math.Round(100.0 * MatchesProcessed / MatchesTotal);

                        // Progress updates on every match, but the status text changes only on
                        // every tenth processed match.
                        if (MatchesProcessed % 10 == 0)
                        {
                            Status = $"Anchored {MatchesProcessed}/{MatchesTotal} match(es) — {AnchorsCreated} anchor(s), {summary.MatchesSkippedUnchanged} unchanged";
                        }
                    }

                    offset += chunkSize;
                }

                // The final message depends on whether cancellation was requested. A cancelled run
                // still returns the partial summary with no Error.
                Status = ct.IsCancellationRequested
                    ? $"Cancelled at {MatchesProcessed}/{MatchesTotal} — progress is saved; run again to continue."
                    : $"Anchoring complete: {summary.MatchesAnchored} match(es) anchored ({summary.AnchorsCreated} anchors), " +
                      $"{summary.MatchesSkippedUnchanged} unchanged, {summary.MatchesWithNoAnchor} with no confident anchor.";
                return summary;
            }
            catch (WikiTreeServiceUnavailableException ex)
            {
                // Work already persisted stays put; the run just stops and
                // resumes on the next attempt.
                summary.Error = ex.Message;
                // Only this exception type is caught here. Any other exception propagates to the
                // caller after the finally block resets IsRunning.
                LastError = ex.Message;
                Status = $"WikiTree service unreachable — progress is saved. ({ex.Message})";
                return summary;
            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Each outcome kind maps to one AnchorRunSummary counter in the switch of AnchorKitAsync.
        /// AnchorCount is set only for Anchored.
        /// </summary>
        private enum AnchorOutcomeKind { SkippedUnchanged, Anchored, NoAnchor }
        private struct AnchorOutcome { public AnchorOutcomeKind Kind; public int AnchorCount; }

        private static async Task<AnchorOutcome> AnchorOneMatchAsync(
            IWikiTreeProvider batch, IPeopleRegistry pDb, string kitGuid, string company,
            string matchGuid, List<TreePerson> tree, Dictionary<string, string> priorHashByMatch,
            int maxTreeDepth, CancellationToken ct)
        {
            // Compared ordinally with the stored hash. A match whose tree evidence and depth have
            // not changed since its last stored result is skipped without calling the service.
            string treeHash = ComputeTreeHash(tree, maxTreeDepth);
            if (priorHashByMatch.TryGetValue(matchGuid, out var priorHash) &&
                string.Equals(priorHash, treeHash, StringComparison.Ordinal))
            {
                return new AnchorOutcome { Kind = AnchorOutcomeKind.SkippedUnchanged };
            }

            // Deduplicates people by PersonId, ignoring case, and keeps the first occurrence.
            // People without an id are dropped both as targets and as parent lookups.
            var byPersonId = tree
                .Where(p => !string.IsNullOrEmpty(p.PersonId))
                .GroupBy(p => p.PersonId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Deceased ancestors within the configured generation depth are
            // who we anchor onto WikiTree; living people are never sent.
            var targets = byPersonId.Values
                .Where(p => p.Generation >= 1 && p.Generation <= maxTreeDepth && LooksDeceased(p))
                .Where(p => !string.IsNullOrWhiteSpace(p.DisplayName))
                .ToList();

            var anchors = new List<Computed_WikiTreeAnchor>();
            var now = DateTime.UtcNow;

            if (targets.Count > 0)
            {
                var queries = new List<WtPersonQuery>(targets.Count);
                // A query id is matchGuid plus "|" plus PersonId. This map turns each service
                // result back into the ancestor it was built from.
                var ancestorByQueryId = new Dictionary<string, TreePerson>(StringComparer.Ordinal);
                foreach (var ancestor in targets)
                {
                    var query = BuildAncestorQuery(matchGuid, ancestor, byPersonId);
                    // BuildAncestorQuery returns null for names without a surname, so those
                    // targets are left out of the batch.
                    if (query == null) continue;
                    queries.Add(query);
                    ancestorByQueryId[query.Id] = ancestor;
                }

                if (queries.Count > 0)
                {
                    // All of one match's queries go out in a single batch call. A result is kept
                    // only if it is accepted, has a WikiTreeId, and its id maps back to a sent
                    // query.
                    foreach (var result in await batch.MatchBatchAsync(queries, ct))
                    {
                        if (!result.IsAccepted || string.IsNullOrEmpty(result.WikiTreeId)) continue;
                        if (!ancestorByQueryId.TryGetValue(result.Id, out var matchedAncestor)) continue;

                        // Depth is the ancestor's generation in the match's tree and TreeName is
                        // the tree's display name. WikiTreeNumericId stays null when the result
                        // carries no candidate.
                        anchors.Add(new Computed_WikiTreeAnchor
                        {
                            TestGuid = kitGuid,
                            MatchGuid = matchGuid,
                            Company = company,
                            WikiTreeId = result.WikiTreeId,
                            WikiTreeNumericId = result.Candidate?.Id,
                            Depth = matchedAncestor.Generation,
                            TreeName = matchedAncestor.DisplayName,
                            Confidence = result.Confidence,
                            TreeHash = treeHash,
                            ComputeDate = now
                        });
                    }
                }
            }

            if (anchors.Count == 0)
            {
                // Record the attempt (with the tree hash) so an unchanged
                // match isn't re-sent next run.
                await pDb.ReplaceAnchorsForMatch(kitGuid, matchGuid, new List<Computed_WikiTreeAnchor>
                {
                    new Computed_WikiTreeAnchor
                    {
                        // The sentinel row has an empty WikiTreeId and depth 0. ClusterKitAsync
                        // and DrillInPairAsync filter rows with an empty WikiTreeId out, so only
                        // the hash is used later.
                        TestGuid = kitGuid, MatchGuid = matchGuid, Company = company,
                        WikiTreeId = string.Empty, Depth = 0, TreeName = NoAnchorsSentinel,
                        Confidence = 0, TreeHash = treeHash, ComputeDate = now
                    }
                });
                return new AnchorOutcome { Kind = AnchorOutcomeKind.NoAnchor };
            }

            // The full set of accepted anchors for this match goes to the registry in one
            // ReplaceAnchorsForMatch call, together with the tree hash on each row.
            await pDb.ReplaceAnchorsForMatch(kitGuid, matchGuid, anchors);
            return new AnchorOutcome { Kind = AnchorOutcomeKind.Anchored, AnchorCount = anchors.Count };
        }

        /// <summary>
        /// SplitName treats the last word as the surname. "John Henry Smith" becomes first name
        /// "John Henry" and last name "Smith", while "Smith" alone has no surname and yields null.
        /// Father and mother come from the same per-tree map.
        /// </summary>
        private static WtPersonQuery BuildAncestorQuery(
            string matchGuid, TreePerson person, Dictionary<string, TreePerson> byPersonId)
        {
            var (firstName, lastName) = SplitName(person.DisplayName);
            if (string.IsNullOrEmpty(lastName)) return null;

            return new WtPersonQuery
            {
                Id = matchGuid + "|" + person.PersonId,
                FirstName = string.IsNullOrEmpty(firstName) ? null : firstName,
                LastName = lastName,
                BirthDate = person.BirthDate,
                DeathDate = person.DeathDate,
                Gender = string.IsNullOrEmpty(person.Gender) ? null : person.Gender,
                BirthPlace = person.BirthPlace,
                DeathPlace = person.DeathPlace,
                Father = BuildRelative(person.FatherId, byPersonId),
                Mother = BuildRelative(person.MotherId, byPersonId)
            };
        }

        /// <summary>
        /// Returns null when the parent id is blank, the parent is not in the tree, or the parent's
        /// name is blank. A one-word parent name is sent as a first name only. BirthYear falls back
        /// to DisplayYears, so "(1850-1920)" gives 1850.
        /// </summary>
        private static WtRelative BuildRelative(string personId, Dictionary<string, TreePerson> byPersonId)
        {
            if (string.IsNullOrEmpty(personId) || !byPersonId.TryGetValue(personId, out var parent)) return null;

            var (firstName, lastName) = SplitName(parent.DisplayName);
            if (string.IsNullOrEmpty(firstName) && string.IsNullOrEmpty(lastName)) return null;

            return new WtRelative
            {
                FirstName = string.IsNullOrEmpty(firstName) ? null : firstName,
                LastName = string.IsNullOrEmpty(lastName) ? null : lastName,
                BirthYear = ExtractYearInt(parent.BirthDate) ?? ExtractYearInt(parent.DisplayYears)
            };
        }

        /// <summary>Only anchor on deceased ancestors. Death is inferred from any of:
        /// a death date, two or more years in the display years, a "d." marker with
        /// a year, or a birth year 105 or more years ago.</summary>
        private static bool LooksDeceased(TreePerson p)
        {
            // Any non-blank death date is taken as proof of death.
            if (!string.IsNullOrWhiteSpace(p.DeathDate)) return true;
            var years = p.DisplayYears ?? string.Empty;
            // Two years in the display text, as in "1850–1920", count as a lifespan.
            if (CountYears(years) >= 2) return true;
            // A "d." marker with any year, as in "d. 1920", counts even when only one year
            // appears.
            if (years.IndexOf("d.", StringComparison.OrdinalIgnoreCase) >= 0 && ExtractYearInt(years) != null) return true;
            var born = ExtractYearInt(p.BirthDate) ?? ExtractYearInt(years);
            // Birth year comes from BirthDate first, then from the display years. A birth exactly
            // 105 years before the current UTC year counts as deceased, but 104 years does not.
            return born != null && born.Value <= DateTime.UtcNow.Year - 105;
        }

        /// <summary>Counts standalone 4-digit years (1000–2100) in a string.</summary>
        private static int CountYears(string text)
        {
            // After a hit, i += 3 plus the loop increment moves past the four digits. So
            // "18501920" counts 2 and "abt 1850" counts 1.
            int count = 0;
            for (int i = 0; i <= text.Length - 4; i++)
            {
                if (char.IsDigit(text[i]) && char.IsDigit(text[i + 1]) && char.IsDigit(text[i + 2]) && char.IsDigit(text[i + 3])
                    && int.TryParse(text.Substring(i, 4), out int y) && y >= 1000 && y <= 2100)
                {
                    count++;
                    i += 3;
                }
            }
            return count;
        }

        /// <summary>
        /// A stable fingerprint of the evidence sent for a match, so a re-run of
        /// Anchor Matches can skip matches whose gathered tree has not changed.
        /// Order-insensitive (sorted ordinally) and SHA-256 → 32 hex chars.
        /// </summary>
        public static string ComputeTreeHash(List<TreePerson> tree, int maxTreeDepth)
        {
            // Every field that picks or fills a query feeds the hash, and a null field adds
            // nothing between its separators. Sorting the lines makes the hash independent of tree
            // order. The maximum tree depth leads, so a run with another depth sends again.
            var sb = tree
                .Select(p => p.PersonId + "|" + p.DisplayName + "|" + p.BirthDate + "|" + p.DeathDate + "|" + p.FatherId + "|" + p.MotherId
                    + "|" + p.Generation + "|" + p.DisplayYears + "|" + p.Gender + "|" + p.BirthPlace + "|" + p.DeathPlace)
                .OrderBy(s => s, StringComparer.Ordinal);
            // The depth line comes first. The same tree hashed at depth 4 and at depth 5 gives
            // different results, so changing the depth re-sends every match.
            string joined = maxTreeDepth + "\n" + string.Join("\n", sb);

            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(joined));
                // Only the first 16 bytes of the 32-byte digest are used. BitConverter writes them
                // as uppercase hex pairs joined by dashes, and removing the dashes leaves 32
                // characters.
                return BitConverter.ToString(hash, 0, 16).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Sends the kit's stored anchors to the service in ONE request and
        /// STORES the returned ancestral hubs, each with the generation of
        /// every cluster member from that hub. Depends only on the
        /// already-computed anchors.
        /// </summary>
        public async Task<ClusterRunSummary> ClusterKitAsync(
            string kitGuid, string company, string dbFolder, string gatherDbName,
            int walkDepth, int maxGeneration, double minCm, CancellationToken ct)
        {
            // This method does not check or set IsRunning, and it does not reset Progress or the
            // anchoring counters.
            var summary = new ClusterRunSummary();

            var batch = WikiTreeProviderFactory.Batch;
            if (batch == null)
            {
                summary.Error =
                    "The WikiTree service is not available: sign in to AlnoTro with Gold, or set a service URL under Settings → WikiTree Service.";
                Status = summary.Error;
                return summary;
            }

            try
            {
                IPeopleRegistry pDb = await PeopleRegistryProvider.GetAsync();

                Status = "Loading persisted anchors...";
                var allAnchors = await pDb.GetAnchorsForKit(kitGuid);
                // Sentinel rows with an empty WikiTreeId are dropped, so only real anchors reach
                // the service.
                var anchors = allAnchors.Where(a => !string.IsNullOrEmpty(a.WikiTreeId)).ToList();
                if (anchors.Count == 0)
                {
                    Status = "No anchors stored for this kit yet — run Anchor Matches first.";
                    return summary;
                }

                // The match floor (the user's Min matching cM) applies to the
                // matches themselves — NOT to their anchors, which are ancestors.
                var dbManager = new DBManager { ExportDir = dbFolder };
                await dbManager.InitDB(gatherDbName, false);
                var infos = await dbManager.GetCommonAncestorMatchInfo(kitGuid, company);
                // Shared cM per match, ignoring case on the guid. When a guid appears more than
                // once, the first row wins.
                var cmByMatch = infos
                    .GroupBy(m => m.MatchGuid, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => (double)g.First().SharedCm, StringComparer.OrdinalIgnoreCase);

                // Each anchored match becomes one member with its distinct handles and the
                // shallowest depth for each handle. Anchors X at depth 3, X at depth 5 and Y at
                // depth 4 give Handles [X, Y] and HandleDepths {X: 3, Y: 4}.
                var members = anchors
                    .GroupBy(a => a.MatchGuid, StringComparer.OrdinalIgnoreCase)
                    .Select(g =>
                    {
                        cmByMatch.TryGetValue(g.Key, out var cm);
                        return new WtClusterMember
                        {
                            MatchId = g.Key,
                            Handles = g.Select(a => a.WikiTreeId).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                            // The shallowest depth of each anchor in this match's tree.
                            HandleDepths = g.GroupBy(a => a.WikiTreeId, StringComparer.OrdinalIgnoreCase)
                                           .ToDictionary(h => h.Key, h => h.Min(a => a.Depth)),
                            SharedCm = cm > 0 ? cm : (double?)null
                        };
                    })
                    .Where(m => minCm <= 0 || (m.SharedCm ?? 0) >= minCm)
                    .ToList();

                summary.MembersSent = members.Count;
                // The service needs at least two members to form a cluster. The message shows the
                // floor even when minCm is 0.
                if (members.Count < 2)
                {
                    Status = $"Only {members.Count} anchored match(es) above the {minCm:N0} cM floor — need at least 2 to cluster.";
                    return summary;
                }

                Status = $"Clustering {members.Count} anchored match(es)...";
                // A single request carries every member, with IncludePairs off, so the response is
                // read only for clusters and unresolved handles.
                var response = await batch.ClusterAsync(new WtClusterRequest
                {
                    Members = members,
                    Depth = walkDepth,
                    IncludePairs = false
                }, ct);

                // A null Unresolved list counts as 0 handles.
                summary.UnresolvedHandles = response.Unresolved?.Sum(u => u.Handles.Count) ?? 0;
                if (summary.UnresolvedHandles > 0)
                {
                    // Anchors whose handles no longer resolve in the dumps.
                    // Counts only — no match or person data is logged.
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.NetworkFileIO,
                        $"Cluster: {summary.UnresolvedHandles} anchor handle(s) not found in the dumps (stale/redirected?)",
                        "WikiTreeAnchorService.Cluster");
                }

                var computeDate = DateTime.UtcNow;
                var toStore = new List<(Computed_WikiTreeCluster Parent, List<Computed_WikiTreeClusterMember> Members)>();
                foreach (var cluster in response.Clusters)
                {
                    // Hubs deeper than the generation limit are skipped.
                    if (maxGeneration > 0 && cluster.MinGeneration > maxGeneration)
                    {
                        summary.ClustersFilteredByGeneration++;
                        continue;
                    }

                    var ancestor = cluster.Ancestor;
                    // A null ancestor leaves empty id and name strings. The birth and death years
                    // are cut down to the first four-digit year and stored as text.
                    var parent = new Computed_WikiTreeCluster
                    {
                        TestGuid = kitGuid,
                        Company = company,
                        AncestorWikiTreeId = ancestor?.Name ?? string.Empty,
                        AncestorName = ancestor?.DisplayName ?? string.Empty,
                        AncestorBirthYear = ExtractYearInt(ancestor?.BirthDate)?.ToString(),
                        AncestorDeathYear = ExtractYearInt(ancestor?.DeathDate)?.ToString(),
                        AncestorGender = ancestor?.Gender,
                        MemberCount = cluster.MemberCount,
                        MinGeneration = cluster.MinGeneration,
                        ComputeDate = computeDate
                    };
                    // The member rows take the match id, the linking handle, the generation and
                    // the cM exactly as the service reported them for this hub.
                    var kids = cluster.Descendants.Select(d => new Computed_WikiTreeClusterMember
                    {
                        MatchGuid = d.MatchId,
                        ViaHandle = d.ViaHandle,
                        Generation = d.Generation,
                        SharedCm = d.SharedCm
                    }).ToList();
                    toStore.Add((parent, kids));
                }

                // All kept hubs go to ReplaceClustersForKit in one call after the loop. If every
                // hub was filtered out, an empty list is passed.
                await pDb.ReplaceClustersForKit(kitGuid, toStore);
                summary.ClustersStored = toStore.Count;

                Status = $"Clustering complete: {summary.ClustersStored} ancestral hub(s) stored" +
                         (summary.ClustersFilteredByGeneration > 0
                             ? $" ({summary.ClustersFilteredByGeneration} deep hubs filtered out beyond generation {maxGeneration})"
                             : string.Empty) +
                         (summary.UnresolvedHandles > 0 ? $", {summary.UnresolvedHandles} stale handle(s) skipped" : string.Empty) +
                         ".";
                return summary;
            }
            catch (WikiTreeServiceUnavailableException ex)
            {
                // Nothing else is caught here, and there is no finally block, because this method
                // changes no running state.
                summary.Error = ex.Message;
                LastError = ex.Message;
                Status = $"WikiTree service unreachable. ({ex.Message})";
                return summary;
            }
        }

        /// <summary>
        /// Drill-in for one match pair: asks the service for the common
        /// ancestors between the two matches from their already-persisted
        /// anchors, stores them, and returns the pair result (null when either
        /// side has no anchor or the service returns no pair).
        /// </summary>
        public async Task<WtPair> DrillInPairAsync(
            string kitGuid, string matchGuidA, string matchGuidB, string dbFolder, int walkDepth, CancellationToken ct)
        {
            // Unlike the other two methods, a missing provider returns null without setting
            // Status.
            var provider = WikiTreeProviderFactory.Batch;
            if (provider == null) return null;

            var pDb = await PeopleRegistryProvider.GetAsync();

            // All of the kit's anchors load once, sentinel rows are dropped, and the local
            // function then picks each side out of that list.
            var anchors = (await pDb.GetAnchorsForKit(kitGuid))
                .Where(a => !string.IsNullOrEmpty(a.WikiTreeId)).ToList();

            // Builds a member the same way ClusterKitAsync does, but without SharedCm. It returns
            // null when the match has no real anchors.
            WtClusterMember Member(string matchGuid)
            {
                var mine = anchors
                    .Where(a => string.Equals(a.MatchGuid, matchGuid, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (mine.Count == 0) return null;
                return new WtClusterMember
                {
                    MatchId = matchGuid,
                    Handles = mine.Select(a => a.WikiTreeId).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                    HandleDepths = mine.GroupBy(a => a.WikiTreeId, StringComparer.OrdinalIgnoreCase)
                                      .ToDictionary(h => h.Key, h => h.Min(a => a.Depth))
                };
            }

            var memberA = Member(matchGuidA);
            var memberB = Member(matchGuidB);
            if (memberA == null || memberB == null)
            {
                return null; // one side has no WikiTree anchor yet
            }

            // The request carries only these two members, asks for pair output, and turns off
            // PairsWithinClusterOnly. Only the Pairs part of the response is read.
            var response = await provider.ClusterAsync(new WtClusterRequest
            {
                Members = new List<WtClusterMember> { memberA, memberB },
                Depth = walkDepth,
                IncludePairs = true,
                PairsWithinClusterOnly = false
            }, ct);

            // Only the first pair in the response is used.
            var pair = response.Pairs?.FirstOrDefault();
            if (pair == null) return null;

            // The service may order the sides differently; store the
            // generation split against this call's matchGuidA/B order.
            bool aIsFirst = string.Equals(pair.A, matchGuidA, StringComparison.OrdinalIgnoreCase);
            var computeDate = DateTime.UtcNow;
            var rows = pair.CommonAncestors.Select(r => new Computed_WikiTreeCommonAncestors
            {
                PersonAGuid = matchGuidA, PersonBGuid = matchGuidB,
                AncestorWikiTreeId = r.AncestorWikiTreeId, AncestorName = r.AncestorName,
                AncestorBirthYear = r.AncestorBirthYear, AncestorDeathYear = r.AncestorDeathYear,
                GenerationFromA = aIsFirst ? r.GenerationFromA : r.GenerationFromB,
                GenerationFromB = aIsFirst ? r.GenerationFromB : r.GenerationFromA,
                IsMRCA = r.IsMRCA,
                ComputeDate = computeDate,
                SubjectType = "match"
            }).ToList();

            // Old rows for the pair are cleared first. When the pair has no common ancestors, the
            // pair ends up cleared with nothing saved, but the pair is still returned.
            await pDb.ClearWikiTreeCommonAncestorsForPair(matchGuidA, matchGuidB);
            if (rows.Count > 0) await pDb.SaveWikiTreeCommonAncestors(rows);
            return pair;
        }

        /// <summary>
        /// Splits on spaces and drops empty entries. "Mary Ann Jones" gives ("Mary Ann", "Jones"),
        /// a single word gives (word, ""), and a blank name gives two empty strings.
        /// </summary>
        private static (string First, string Last) SplitName(string display)
        {
            if (string.IsNullOrWhiteSpace(display)) return (string.Empty, string.Empty);
            var parts = display.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return (string.Empty, string.Empty);
            if (parts.Length == 1) return (parts[0], string.Empty);
            return (string.Join(" ", parts.Take(parts.Length - 1)), parts[parts.Length - 1]);
        }

        /// <summary>
        /// Returns the first four-digit run between 1000 and 2100. "abt 1850" gives 1850. A run
        /// outside the range, such as "2150", is passed over and the scan continues.
        /// </summary>
        private static int? ExtractYearInt(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            for (int i = 0; i <= text.Length - 4; i++)
            {
                if (char.IsDigit(text[i]) && char.IsDigit(text[i + 1]) && char.IsDigit(text[i + 2]) && char.IsDigit(text[i + 3]) &&
                    int.TryParse(text.Substring(i, 4), out int y) && y >= 1000 && y <= 2100)
                    return y;
            }
            return null;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised by every bindable setter above with the calling property's name. There are no
        /// subscribers to notify when the event is null.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
