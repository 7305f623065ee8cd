/*
 * Fills the computed common-ancestor store for one kit or for every pending kit, reporting
 * progress through properties that raise PropertyChanged. On the tree path, ComputeForKitAsync
 * loads the user's tree from the kit's tree assignment and indexes it once. It then compares that
 * index with each match tree, loaded per company. GEDMatch kits, when WikiTreeId is set, take a
 * WikiTree path instead: it uses a batch service when one is configured and per-match live lookups
 * otherwise. Both paths clear the kit's earlier rows before saving new ones per match or pair, and
 * record a status row after their loop. Background runs are chained so each starts after the prior
 * one ends, and Cancel reaches only the newest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using DatabaseCore.People;
using DNAParse.TreeComparison;
using DNAParse.WikiTreeIntegration;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Kit_TreeAssignment = DatabaseCore.Kit_TreeAssignment;

namespace DNAParse.TreeComparison
{
    /// <summary>
    /// Background service that pre-computes common ancestors between a service's kits
    /// and its shared matches. Results are stored in the Computed_CommonAncestors table.
    /// </summary>
    public class CommonAncestorComputeService : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised from every property setter below on each assignment, even when the value is
        /// unchanged, on whichever thread is running the computation.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        private bool _isComputing;
        private int _progress;
        private int _matchesProcessed;
        private int _matchesTotal;
        private string _status = string.Empty;
        /// <summary>
        /// Token source of the most recent run started through RunAfterPrevious. Cancel signals
        /// only this one, and it stays null until the first background start.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Tail of the run chain; each new background run awaits this task before starting its own
        /// work.
        /// </summary>
        private Task? _runTask;
        /// <summary>
        /// Set when the WikiTree path ends early with a status of its own (no matches with WikiTree
        /// IDs, or the daily request cap), so the closing status in ComputeViaWikiTreeAsync does
        /// not overwrite it.
        /// </summary>
        private bool _wikiTreeStopped;
        /// <summary>
        /// MatchId given to the user's own member in the batch request. A returned pair is kept
        /// only when one side carries this ID, and the other side's ID becomes the MatchGuid.
        /// </summary>
        private const string UserClusterMemberId = "@user";

        public string Status { get => _status; private set { _status = value; OnPropertyChanged(nameof(Status)); } }
        public bool IsComputing { get => _isComputing; private set { _isComputing = value; OnPropertyChanged(nameof(IsComputing)); } }
        public int Progress { get => _progress; private set { _progress = value; OnPropertyChanged(nameof(Progress)); } }
        public int MatchesProcessed { get => _matchesProcessed; private set { _matchesProcessed = value; OnPropertyChanged(nameof(MatchesProcessed)); } }
        public int MatchesTotal { get => _matchesTotal; private set { _matchesTotal = value; OnPropertyChanged(nameof(MatchesTotal)); } }

        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Finds all kits that have a tree assigned but no computed ancestor data,
        /// and computes common ancestors for each one.
        /// </summary>
        public async Task ComputeAllPendingAsync(
            string dbFolder,
            string dbName,
            CancellationToken ct)
        {
            // Pending kits are fetched outside any try block, so a registry failure here
            // propagates to the caller instead of landing in Status.
            var pDb = await PeopleRegistryProvider.GetAsync();
            var pendingKits = await pDb.GetKitsNeedingComputation();

            if (pendingKits.Count == 0)
            {
                Status = "No kits need computation.";
                return;
            }

            foreach (var ka in pendingKits)
            {
                // Cancellation is checked only between kits here; within a kit, the match loop
                // checks the same token.
                if (ct.IsCancellationRequested) break;
                // Kits are processed one after another with match level 2. Awaiting each call
                // matters because ComputeForKitAsync returns at once while IsComputing is set.
                // Failures inside one kit end up in Status within that method, so the loop carries
                // on with the next kit.
                await ComputeForKitAsync(ka.KitGuid, ka.Company, 2, dbFolder, dbName, ct);
            }
        }

        /// <summary>
        /// When set, GEDMatch kits skip the tree-assignment path entirely. The value serves as the
        /// user's WikiTree handle in both the batch request and the live ancestor fetch.
        /// </summary>
        public string? WikiTreeId { get; set; }

        /// <summary>
        /// Computes common ancestors for a specific kit.
        /// Loads the user's assigned tree via the adapter layer, iterates through
        /// all shared matches with tree data, and stores results in the
        /// Computed_CommonAncestors table.
        /// </summary>
        public async Task ComputeForKitAsync(
            string kitGuid,
            string company,
            int matchLevel,
            string dbFolder,
            string dbName,
            CancellationToken ct)
        {
            // Re-entry guard: a second call while one is running returns immediately, without
            // touching Status or the stored results.
            if (IsComputing) return;

            try
            {
                // Counters are reset at the start of every run; MatchesTotal is only reassigned
                // once a match list is known.
                IsComputing = true;
                MatchesProcessed = 0;
                Progress = 0;

                // A fresh DBManager is created per run from the given folder and database name,
                // and passed down to every loader.
                var dbM = new DBManager { ExportDir = dbFolder };
                await dbM.InitDB(dbName);

                var pDb = await PeopleRegistryProvider.GetAsync();

                // ---- WikiTree path: no DNA-tree assignment required. The user's own
                // identity restricts this to GEDMatch kits whose matches carry WikiTree IDs.
                if (string.Equals(company, "GEDMatch", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(WikiTreeId))
                {
                    // This branch never reads a tree assignment. Its failures still reach the
                    // catch and finally below, so IsComputing is cleared.
                    await ComputeViaWikiTreeAsync(kitGuid, company, dbM, pDb, ct);
                    return;
                }

                // ---- Load user's tree data via tree assignment ----
                Status = "Loading assigned tree for " + company + " kit...";

                // The assignment decides where the user's tree comes from: a GEDCOM tree by ID, or
                // the tree data of another kit named by SourceKitGuid.
                var assignment = await pDb.GetTreeAssignmentForKit(kitGuid);
                if (assignment is null)
                {
                    Status = "No tree assigned to this kit. Assign a tree first.";
                    return;
                }

                Status = $"Tree assignment: {assignment.TreeSource}, TreeId={assignment.TreeId}, SourceKit={assignment.SourceKitGuid ?? "(none)"}";

                string userTreeKey = "USER_TREE";
                Dictionary<string, List<TreePerson>> userTree;

                // GEDCOM needs a positive TreeId. An assignment that fails this but names a source
                // kit takes the cross-service branch, and one with neither is rejected as invalid.
                if (assignment.TreeSource == "GEDCOM" && assignment.TreeId > 0)
                {
                    // ---- GEDCOM tree: load persons from DGIndividuals ----
                    Status = $"Loading GEDCOM tree #{assignment.TreeId}...";
                    var gedcomPersons = await dbM.GetGedcomPersonsForTree(assignment.TreeId);
                    Status = $"GEDCOM tree: {gedcomPersons.Count} persons loaded.";

                    if (gedcomPersons.Count == 0)
                    {
                        Status = "Assigned GEDCOM tree has no persons.";
                        return;
                    }

                    // The adapter is given userTreeKey as the group key; the check after the
                    // branches stops the run if no persons end up under it.
                    userTree = TreePersonAdapter.FromGedcomIndividuals(gedcomPersons, userTreeKey);
                }
                else if (!string.IsNullOrEmpty(assignment.SourceKitGuid))
                {
                    // ---- Cross-service tree: load tree data from the assigned source kit ----
                    Status = $"Loading cross-service tree from {assignment.TreeSource} kit {assignment.SourceKitGuid}...";
                    // SourceKitGuid is non-empty in this branch, so the null-forgiving operator
                    // holds. TreeSource picks the loader inside LoadKitTreeData.
                    userTree = await LoadKitTreeData(dbM, assignment.SourceKitGuid!, assignment.TreeSource);
                    Status = $"Cross-service tree: {userTree.Count} tree groups, {userTree.Values.Sum(v => v.Count)} total persons.";

                    if (userTree.Count == 0)
                    {
                        Status = "Source kit has no tree data.";
                        return;
                    }

                    // Flatten into a single person list under the user tree key
                    var flatPersons = userTree.Values.SelectMany(p => p).ToList();
                    // LoadKitTreeData groups persons under its own keys. All groups are merged
                    // into one list under userTreeKey, the key ComparePairwise is given for the
                    // user side.
                    userTree = new Dictionary<string, List<TreePerson>>
                    {
                        { userTreeKey, flatPersons }
                    };
                }
                else
                {
                    Status = $"Invalid tree assignment: TreeSource={assignment.TreeSource}, TreeId={assignment.TreeId}, SourceKitGuid={assignment.SourceKitGuid}";
                    return;
                }

                // Catches a GEDCOM load whose adapter put no persons under userTreeKey, and a
                // merged list that came out empty.
                if (!userTree.ContainsKey(userTreeKey) || userTree[userTreeKey].Count == 0)
                {
                    Status = "Assigned tree has no person data after loading.";
                    return;
                }

                // ---- Find matches with tree data ----
                Status = $"User tree loaded: {userTree[userTreeKey].Count} persons. Finding matches with tree data...";

                // Only matches of this kit and company that have tree data are compared; no others
                // enter the count.
                List<string> matchGuids = await dbM.GetMatchGuidsWithTreeDataForKit(kitGuid, company);

                if (matchGuids.Count == 0)
                {
                    Status = "No matches have tree data for this kit.";
                    return;
                }

                MatchesTotal = matchGuids.Count;

                // ---- Pre-compute user tree index once ----
                Status = $"Indexing user tree ({userTree[userTreeKey].Count} persons)...";
                // Built once and reused for every match, so the user's tree is not re-indexed per
                // comparison.
                var userIndex = new TreeIndex(userTree[userTreeKey]);

                // ---- Compute for each match ----
                Status = $"Computing ancestors for {matchGuids.Count} matches...";

                // Earlier results for the kit are deleted before the loop. After a cancel or a
                // failure, the store holds only the rows saved during this run.
                await pDb.ClearComputedAncestorsForKit(kitGuid);

                int totalAncestorsFound = 0;
                int skipped = 0;

                for (int i = 0; i < matchGuids.Count; i++)
                {
                    // Checked before each match. The token is not passed to the loaders or the
                    // comparison, so a match already in progress runs to completion.
                    if (ct.IsCancellationRequested) break;

                    var matchGuid = matchGuids[i];
                    MatchesProcessed = i + 1;
                    // Progress counts the match being started: with 8 matches, i = 4 gives (5 ×
                    // 100) / 8 = 62.5, truncated to 62; the last match gives 100.
                    Progress = (int)(((i + 1) * 100.0) / matchGuids.Count);

                    // Update status every 25 matches to avoid overwhelming the UI
                    if (i % 25 == 0 || i == matchGuids.Count - 1)
                    {
                        Status = $"Match {i + 1} of {matchGuids.Count} ({totalAncestorsFound} ancestors found, {skipped} skipped)...";
                    }

                    try
                    {
                        // Each match's tree is loaded on its own from the company's table; a match
                        // with no groups or no persons counts as skipped.
                        var matchTree = await LoadMatchTree(dbM, matchGuid, company);
                        if (matchTree.Count == 0)
                        {
                            skipped++;
                            continue;
                        }

                        var matchPersons = matchTree.Values.SelectMany(g => g).ToList();
                        if (matchPersons.Count == 0)
                        {
                            skipped++;
                            continue;
                        }

                        // The shared user index is compared with this match's flat person list;
                        // matchLevel is forwarded as given and stored on each row.
                        var comparison = TreeComparisonEngine.ComparePairwise(
                            userIndex,
                            userTreeKey,
                            matchPersons,
                            matchGuid,
                            matchLevel);

                        if (comparison.CommonAncestors.Count > 0)
                        {
                            // One row is built per common ancestor. Birth and death years are
                            // pulled out of the ancestor's DisplayYears text and may be null.
                            var rows = comparison.CommonAncestors.Select(ca => new Computed_CommonAncestors
                            {
                                KitGuid = kitGuid,
                                MatchGuid = matchGuid,
                                Company = company,
                                AncestorName = ca.Ancestor.DisplayName,
                                AncestorBirthYear = ExtractYear(ca.Ancestor.DisplayYears),
                                AncestorDeathYear = ExtractDeathYear(ca.Ancestor.DisplayYears),
                                AncestorGender = ca.Ancestor.Gender,
                                Generation = ca.Ancestor.Generation,
                                MatchLevel = matchLevel,
                                IsMRCA = ca.IsMRCA,
                                ComputeDate = DateTime.UtcNow
                            }).ToList();

                            // Rows are saved per match, so results found before a cancel or a
                            // later error stay stored.
                            await pDb.SaveComputedAncestors(rows);
                            totalAncestorsFound += rows.Count;
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception for a single match, a failed save included, counts as
                        // skipped and the loop moves on; such matches still count in
                        // MatchesProcessed.
                        skipped++;
                        // Skip this match — continue with the rest
                    }
                }

                // The status row is written even after a cancel. MatchesProcessed then holds the
                // number of matches reached, skipped ones included, not the number compared.
                await pDb.SaveComputedAncestorStatus(new Computed_AncestorStatus
                {
                    KitGuid = kitGuid,
                    Company = company,
                    MatchLevel = matchLevel,
                    LastComputeDate = DateTime.UtcNow,
                    MatchesProcessed = MatchesProcessed,
                    AncestorsFound = totalAncestorsFound
                });

                // Cancellation is read again here, so a cancel during the last match still yields
                // the cancelled message.
                Status = ct.IsCancellationRequested
                    ? $"Cancelled after {MatchesProcessed} matches. {totalAncestorsFound} ancestor(s) found."
                    : $"Complete. {MatchesProcessed} matches processed, {totalAncestorsFound} ancestor(s) found.";
            }
            catch (Exception ex)
            {
                // Any failure outside the per-match loop, including one from the WikiTree path,
                // ends the run with its message in Status; nothing is rethrown to the caller.
                Status = "Error: " + ex.Message;
            }
            finally
            {
                // Runs on every exit, the early returns included, so the re-entry guard at the top
                // is released.
                IsComputing = false;
            }
        }

        /// <summary>
        /// WikiTree variant of the compute pipeline. Used for GEDMatch kits: each match
        /// that has a WikiTree ID gets its ancestor list compared with the user's
        /// WikiTree ancestor list. Results are stored in the same
        /// Computed_CommonAncestors table with Company="GEDMatch" and MatchLevel 0.
        /// </summary>
        private async Task ComputeViaWikiTreeAsync(
            string kitGuid,
            string company,
            DBManager dbM,
            IPeopleRegistry pDb,
            CancellationToken ct)
        {
            Status = "Computing via WikiTree...";
            // Cleared per run so that a cap or empty result from an earlier run does not suppress
            // this run's closing status.
            _wikiTreeStopped = false;
            // Old rows go before the match list is read, so a kit whose GEDMatch matches have no
            // WikiTree IDs ends with no stored ancestors.
            await pDb.ClearComputedAncestorsForKit(kitGuid);

            var matchesWithWt = await dbM.GetGedMatchMatchesWithWikiTree(kitGuid);
            // Set here for both sub-paths; the live path uses it as the Progress denominator.
            MatchesTotal = matchesWithWt.Count;
            MatchesProcessed = 0;

            int found = 0;
            if (matchesWithWt.Count == 0)
            {
                Status = "No GEDMatch matches have WikiTree IDs.";
                _wikiTreeStopped = true;
            }
            else if (WikiTreeProviderFactory.Batch is { } batchProvider)
            {
                // A WikiTree service is configured: ask it about the whole group in one call.
                found = await ComputeWikiTreeViaServiceAsync(
                    batchProvider, kitGuid, company, matchesWithWt, pDb, ct);
            }
            else
            {
                // No service configured: resolve each match directly against WikiTree.
                found = await ComputeWikiTreeViaLiveAsync(
                    kitGuid, company, matchesWithWt, pDb, ct);
            }

            // Written on every outcome of this method (empty, cap, cancel or done) with MatchLevel
            // 0, recording MatchesProcessed as the sub-path left it.
            await pDb.SaveComputedAncestorStatus(new Computed_AncestorStatus
            {
                KitGuid = kitGuid,
                Company = company,
                MatchLevel = 0,
                LastComputeDate = DateTime.UtcNow,
                MatchesProcessed = MatchesProcessed,
                AncestorsFound = found
            });

            // Cancel takes precedence over the stop flag. When the flag is set, the message
            // already placed by the empty case or the cap is left as is.
            if (ct.IsCancellationRequested)
                Status = $"WikiTree cancelled after {MatchesProcessed} matches. {found} common ancestor(s) found.";
            else if (!_wikiTreeStopped)
                Status = $"WikiTree complete. {found} common ancestor(s) found across {MatchesProcessed} matches.";
        }

        /// <summary>
        /// Batch path: cluster user + match handles in one service call, take only the
        /// pairs joined through the sentinel user member, and store each shared ancestor.
        /// </summary>
        private async Task<int> ComputeWikiTreeViaServiceAsync(
            IWikiTreeProvider batch,
            string kitGuid,
            string company,
            List<GmMatchWithWikiTree> matchesWithWt,
            IPeopleRegistry pDb,
            CancellationToken ct)
        {
            Status = $"Asking the WikiTree service about {matchesWithWt.Count} match(es)...";

            // The user goes first, with WikiTreeId as its only handle. The null-forgiving operator
            // relies on this path being entered only when WikiTreeId is non-empty.
            var members = new List<WtClusterMember>
            {
                new WtClusterMember { MatchId = UserClusterMemberId, Handles = { WikiTreeId! } }
            };
            foreach (var m in matchesWithWt)
            {
                // kitb is the member ID that a returned pair maps back to as MatchGuid, so matches
                // without it are left out of the request.
                if (string.IsNullOrEmpty(m.kitb)) continue;
                // Fall back to the numeric ID when there is no WikiTree name ID.
                string handle = string.IsNullOrEmpty(m.WTNameID) ? m.WTId.ToString() : m.WTNameID;
                members.Add(new WtClusterMember { MatchId = m.kitb, Handles = { handle } });
            }

            // One call covers all members. The token reaches only this call, so there is no cancel
            // point after it and no per-match progress until it returns.
            var response = await batch.ClusterAsync(new WtClusterRequest
            {
                Members = members,
                Depth = 10,
                IncludePairs = true,
                PairsWithinClusterOnly = true,
            }, ct);

            int found = 0;
            var now = DateTime.UtcNow;
            // A response with no Pairs list is treated as empty and yields zero rows.
            foreach (var pair in response.Pairs ?? new List<WtPair>())
            {
                bool userIsA = pair.A == UserClusterMemberId;
                bool userIsB = pair.B == UserClusterMemberId;
                // Pairs between two matches are ignored; only pairs that include the user member
                // produce rows.
                if (!userIsA && !userIsB) continue;

                string matchGuid = userIsA ? pair.B : pair.A;
                var rows = pair.CommonAncestors.Select(r => new Computed_CommonAncestors
                {
                    KitGuid = kitGuid,
                    MatchGuid = matchGuid,
                    Company = company,
                    AncestorName = r.AncestorName,
                    AncestorBirthYear = r.AncestorBirthYear,
                    AncestorDeathYear = r.AncestorDeathYear,
                    // Generation as counted up the user's own side of the pair.
                    Generation = userIsA ? r.GenerationFromA : r.GenerationFromB,
                    MatchLevel = 0,
                    IsMRCA = r.IsMRCA,
                    ComputeDate = now
                }).ToList();

                if (rows.Count > 0)
                {
                    await pDb.SaveComputedAncestors(rows);
                    found += rows.Count;
                }
            }

            // Set to the full list length, counting matches dropped for lacking kitb, and Progress
            // jumps straight to 100.
            MatchesProcessed = matchesWithWt.Count;
            Progress = 100;
            return found;
        }

        /// <summary>
        /// Fallback path when no WikiTree service is configured: resolve each match
        /// directly against WikiTree and intersect its ancestors with the user's set.
        /// Stops when the daily request cap is reached.
        /// </summary>
        private async Task<int> ComputeWikiTreeViaLiveAsync(
            string kitGuid,
            string company,
            List<GmMatchWithWikiTree> matchesWithWt,
            IPeopleRegistry pDb,
            CancellationToken ct)
        {
            // A live provider is created for this run only, and every ancestor request below goes
            // through it.
            var live = WikiTreeProviderFactory.CreateLive();

            Status = "Fetching your WikiTree ancestors...";
            // The user's ancestors are fetched once, with the same depth argument of 10 used for
            // each match below; an empty result ends this path with zero found.
            var userAncestors = await live.GetAncestorsAsync(WikiTreeId!, 10, ct);
            if (userAncestors.Count == 0)
            {
                Status = "No ancestors found for your WikiTree profile.";
                return 0;
            }

            // Indexes the user's ancestors by Id, ignoring case and skipping empty or "0" IDs; a
            // repeated Id keeps the later person.
            var userAncestorIndex = new Dictionary<string, WikiTreePerson>(StringComparer.OrdinalIgnoreCase);
            foreach (var w in userAncestors)
            {
                if (!string.IsNullOrEmpty(w.Id) && w.Id != "0")
                    userAncestorIndex[w.Id] = w;
            }

            int found = 0;
            var now = DateTime.UtcNow;
            for (int i = 0; i < matchesWithWt.Count; i++)
            {
                if (ct.IsCancellationRequested) break;

                var match = matchesWithWt[i];
                // Same handle rule as the batch path: the WikiTree name ID, or the numeric ID as
                // text when the name ID is empty.
                string wtId = string.IsNullOrEmpty(match.WTNameID) ? match.WTId.ToString() : match.WTNameID;
                Status = $"WikiTree match {i + 1} of {matchesWithWt.Count}: {match.KitName ?? wtId}";

                try
                {
                    var matchAncestors = await live.GetAncestorsAsync(wtId, 10, ct);
                    var rows = new List<Computed_CommonAncestors>();
                    foreach (var wt in matchAncestors)
                    {
                        if (string.IsNullOrEmpty(wt.Id) || wt.Id == "0") continue;
                        // A match ancestor is kept only if the same Id is among the user's
                        // ancestors. The stored name, years and gender come from the user's copy
                        // of that person.
                        if (!userAncestorIndex.TryGetValue(wt.Id, out var userPerson)) continue;

                        // MatchGuid falls back to an empty string when kitb is null. Every row on
                        // this path is marked IsMRCA, and Generation is estimated from the
                        // person's position in the user's ancestor list.
                        rows.Add(new Computed_CommonAncestors
                        {
                            KitGuid = kitGuid,
                            MatchGuid = match.kitb ?? string.Empty,
                            Company = company,
                            AncestorName = userPerson.DisplayName,
                            AncestorBirthYear = ExtractYear(userPerson.DisplayYears),
                            AncestorDeathYear = ExtractDeathYear(userPerson.DisplayYears),
                            AncestorGender = userPerson.Gender,
                            Generation = EstimateWikiTreeGeneration(userPerson, userAncestors),
                            MatchLevel = 0,
                            IsMRCA = true,
                            ComputeDate = now,
                        });
                    }

                    if (rows.Count > 0)
                    {
                        await pDb.SaveComputedAncestors(rows);
                        found += rows.Count;
                    }
                }
                catch (WikiTreeDailyCapException capEx)
                {
                    // The daily cap ends the whole loop: its message becomes Status, the stop flag
                    // keeps it from being overwritten, and this match is not counted in
                    // MatchesProcessed.
                    Status = capEx.Message;
                    _wikiTreeStopped = true;
                    break;
                }
                catch (Exception)
                {
                    // Skip matches that could not be resolved.
                }

                // Reached after success and after an ordinary failure, so a match that could not
                // be resolved still advances progress. The guard keeps Progress at 0 when
                // MatchesTotal is 0.
                MatchesProcessed = i + 1;
                Progress = MatchesTotal > 0 ? (int)((MatchesProcessed * 100.0) / MatchesTotal) : 0;
            }

            return found;
        }

        /// <summary>
        /// Maps a list position to a generation by floor(log2(position + 1)): positions 1–2 give 1,
        /// 3–6 give 2 and 7–14 give 3. The first entry and an Id not in the list (index −1) both
        /// give 0. Ids are compared exactly here, unlike the case-insensitive index.
        /// </summary>
        private static int EstimateWikiTreeGeneration(WikiTreePerson person, List<WikiTreePerson> allAncestors)
        {
            var index = allAncestors.FindIndex(a => a.Id == person.Id);
            if (index <= 0) return 0;
            return (int)Math.Floor(Math.Log(index + 1, 2));
        }

        /// <summary>
        /// Signals only the token of the latest background run, and does nothing before the first
        /// one. Direct calls to ComputeForKitAsync or ComputeAllPendingAsync with their own token
        /// are unaffected.
        /// </summary>
        public void Cancel()
        {
            _cts?.Cancel();
        }

        /// <summary>
        /// Queues a single-kit run behind any earlier run, cancelling that run's token first; the
        /// returned task completes when this run ends.
        /// </summary>
        public Task StartBackgroundAsync(
            string kitGuid,
            string company,
            int matchLevel,
            string dbFolder,
            string dbName)
        {
            return RunAfterPrevious(token => ComputeForKitAsync(kitGuid, company, matchLevel, dbFolder, dbName, token));
        }

        /// <summary>
        /// Same queuing as StartBackgroundAsync, but this run walks every pending kit.
        /// </summary>
        public Task StartAllPendingAsync(string dbFolder, string dbName)
        {
            return RunAfterPrevious(token => ComputeAllPendingAsync(dbFolder, dbName, token));
        }

        /// <summary>
        /// Any earlier run's token is cancelled before the new one replaces it, so Cancel always
        /// targets the latest run; the new run starts once the earlier one has ended. It runs on
        /// the thread pool so the database and comparison work stay off the caller's thread.
        /// </summary>
        private Task RunAfterPrevious(Func<CancellationToken, Task> run)
        {
            // Cancelling first makes a still-running predecessor stop at its next token check, so
            // the new run does not wait for the whole earlier workload.
            _cts?.Cancel();
            var cts = new CancellationTokenSource();
            _cts = cts;
            // Captured before _runTask is replaced, so the new task awaits the earlier run rather
            // than itself.
            var previous = _runTask;
            _runTask = Task.Run(async () =>
            {
                if (previous != null)
                {
                    // A failed or cancelled predecessor must not prevent this run, so its
                    // exception is discarded.
                    try { await previous; }
                    catch (Exception) { }
                }
                // The token comes from this run's own source, held in a local, so a later call
                // that replaces _cts does not swap it.
                await run(cts.Token);
            });
            return _runTask;
        }

        // ---- Private helpers ----

        /// <summary>
        /// Loads tree data for a kit based on its source company.
        /// </summary>
        private static async Task<Dictionary<string, List<TreePerson>>> LoadKitTreeData(
            DBManager dbM, string kitGuid, string treeSource)
        {
            // Tree source names are compared ignoring case; any source other than FTDNA and
            // Ancestry reads the kit's match tree data.
            if (string.Equals(treeSource, "FTDNA", StringComparison.OrdinalIgnoreCase))
            {
                var ftdnaData = await dbM.GetFtdnaTreeDataForKit(kitGuid);
                return TreePersonAdapter.FromFtdnaIndividuals(ftdnaData);
            }
            else if (string.Equals(treeSource, "Ancestry", StringComparison.OrdinalIgnoreCase))
            {
                var ancestryData = await dbM.GetOwnAncestryTree(kitGuid);
                // For Ancestry, the kit's own tree is preferred. Only when it returns no entries
                // does the kit's match tree data take its place.
                if (ancestryData.Count > 0)
                    return TreePersonAdapter.FromAncestryMatchTrees(ancestryData);
                // Fall back to match tree data
                return TreePersonAdapter.FromAncestryMatchTrees(
                    await dbM.GetMatchTreeDataForKit(kitGuid));
            }
            else // GEDmatch, 23andMe — use match tree data
            {
                return TreePersonAdapter.FromAncestryMatchTrees(
                    await dbM.GetMatchTreeDataForKit(kitGuid));
            }
        }

        /// <summary>
        /// Loads a match's tree as generic TreePerson objects.
        /// Uses company-specific match tree table and adapter.
        /// </summary>
        private static async Task<Dictionary<string, List<TreePerson>>> LoadMatchTree(
            DBManager dbM, string matchGuid, string company)
        {
            // The per-match loaders take a list of GUIDs, so the single match is wrapped in one.
            var matchGuids = new List<string> { matchGuid };

            // Company picks both the table and the adapter; any company other than FTDNA and
            // MyHeritage uses the Ancestry-style match tree loader.
            if (string.Equals(company, "FTDNA", StringComparison.OrdinalIgnoreCase))
            {
                var data = await dbM.GetFtdnaTreeForMatches(matchGuids);
                return TreePersonAdapter.FromFtdnaIndividuals(data);
            }
            else if (string.Equals(company, "MyHeritage", StringComparison.OrdinalIgnoreCase))
            {
                var data = await dbM.GetMHTreeForMatches(matchGuids);
                return TreePersonAdapter.FromMHAncestors(data);
            }
            else // 23andMe, GEDmatch, Ancestry
            {
                var data = await dbM.GetMatchTreeForMatches(matchGuids);
                return TreePersonAdapter.FromAncestryMatchTrees(data);
            }
        }

        /// <summary>
        /// Returns the first four-digit window whose value lies from 1000 to 2100, sliding one
        /// character at a time: "1850-1920" gives "1850", while "0950" is rejected as out of range
        /// and scanning continues. Null or empty input gives null.
        /// </summary>
        private static string? ExtractYear(string? displayYears)
        {
            if (string.IsNullOrEmpty(displayYears)) return null;
            for (int i = 0; i <= displayYears.Length - 4; i++)
            {
                if (char.IsDigit(displayYears[i]) && char.IsDigit(displayYears[i + 1]) &&
                    char.IsDigit(displayYears[i + 2]) && char.IsDigit(displayYears[i + 3]))
                {
                    var candidate = displayYears.Substring(i, 4);
                    if (int.TryParse(candidate, out var val) && val >= 1000 && val <= 2100)
                        return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches only from the first '-' onward: "1850-1920" gives "1920", "1850-" gives null,
        /// and text with no '-' gives null even if it holds a year.
        /// </summary>
        private static string? ExtractDeathYear(string? displayYears)
        {
            if (string.IsNullOrEmpty(displayYears)) return null;
            int dashIndex = displayYears.IndexOf('-');
            if (dashIndex < 0) return null;
            return ExtractYear(displayYears[dashIndex..]);
        }
    }
}
