/*
 * Turns database match rows and in-common-with rows into ClusterableMatch objects on a thread-pool
 * task. Matches are ranked by SharedCM descending and each rank becomes the match's index; ICW
 * rows are then grouped by MatchID into sets of shared-match indices, and rows where both ends are
 * ranked with a positive ICWSharedCM also fill a distance map keyed (matchIdx, icwIdx). Finally
 * each ranked match is copied into a Match and paired with its set. The optional progress callback
 * runs on the background thread, and the token is checked every 100 rows and every 100 matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;

namespace DNAParse.SharedClustering;

public class SharedClusteringDataAdapter {
    /// <summary>
    /// Convert DatabaseCore.CL_Match data to ClusterableMatch format.
    /// Shared centimorgans between match pairs (from ICWSharedCM) are
    /// returned as knownPairDistances alongside the matches.
    /// </summary>
    public async Task<(
        List<ClusterableMatch> Matches,
        Dictionary<(int, int), float> KnownPairDistances
    )> ConvertToClusterableMatches(
        Dictionary<string, CL_Match> matches,
        List<CL_ICW> icwData,
        Action<string>? progressCallback = null,
        CancellationToken cancellationToken = default
    ) {
        // A token already cancelled before the work starts yields a cancelled task; the checks
        // inside throw with the same token, so later cancellation also surfaces as a cancelled
        // task.
        return await Task.Run(
            () => {
                progressCallback?.Invoke("Converting match data...");

                // Match ID → index (sorted by SharedCM desc for deterministic ordering)
                List<CL_Match> sortedMatches = matches
                    .Values.OrderByDescending(m => m.SharedCM)
                    .ToList();
                Dictionary<string, int> matchIdToIndex = new();
                for (int i = 0; i < sortedMatches.Count; i++) {
                    // A null MatchID is keyed as the empty string, and if two matches share an ID
                    // the later, lower-ranked position overwrites the earlier one in this map.
                    matchIdToIndex[sortedMatches[i].MatchID ?? string.Empty] = i;
                }

                // Shared matches + known pair distances (from ICWSharedCM)
                Dictionary<string, HashSet<int>> sharedLookupById = new();
                // Keys are directional, so (a, b) and (b, a) are stored separately, and a repeated
                // pair keeps the value from its last row.
                Dictionary<(int, int), float> knownPairDistances = new();

                int streamCounter = 0;
                foreach (CL_ICW icw in icwData) {
                    string matchId = icw.MatchID ?? string.Empty;
                    string icwId = icw.ICWID ?? string.Empty;

                    // Initialize match entry if needed
                    if (!sharedLookupById.ContainsKey(matchId)) {
                        // An entry is made for every MatchID seen, so the Add calls below always
                        // find a set.
                        sharedLookupById[matchId] = [];
                    }

                    // Both ends must be ranked for the distance to be kept; a zero or negative
                    // ICWSharedCM still records the shared index but stores no distance.
                    if (matchIdToIndex.TryGetValue(matchId, out int matchIdx)
                        && matchIdToIndex.TryGetValue(icwId, out int icwIdx)
                    ) {
                        // Add to shared matches
                        sharedLookupById[matchId].Add(icwIdx);

                        // Extract known distance from ICWSharedCM
                        if (icw.ICWSharedCM > 0) {
                            // Store known pair distance in cM
                            knownPairDistances[(matchIdx, icwIdx)] = (float)icw.ICWSharedCM;
                        }
                    } else if (matchIdToIndex.TryGetValue(icwId, out icwIdx)) {
                        // Match not in dataset but ICW is - still add to shared
                        if (!sharedLookupById[matchId].Contains(icwIdx)) {
                            sharedLookupById[matchId].Add(icwIdx);
                        }
                    }

                    // Checking only every 100th row keeps the cancellation cost low on large ICW
                    // lists.
                    if (++streamCounter % 100 == 0) {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }

                progressCallback?.Invoke($"Converting {sortedMatches.Count} matches...");

                // Build ClusterableMatch list
                List<ClusterableMatch> clusterableMatches = new();
                for (int i = 0; i < sortedMatches.Count; i++) {
                    CL_Match dbMatch = sortedMatches[i];
                    // The shared set is copied so each ClusterableMatch gets its own set, and
                    // matches with no ICW rows get an empty one; TreePrivate, Starred and HasHint
                    // are true only for the text True in any case, so null or other text gives
                    // false.
                    string matchId = dbMatch.MatchID ?? string.Empty;

                    // Get shared indices
                    HashSet<int> sharedIndices = sharedLookupById.TryGetValue(matchId, out var pd)
                        ? new HashSet<int>(pd)
                        : [];

                    // Create Match with properties from CL_Match
                    var match = new Match {
                        TestGuid = matchId,
                        Name = dbMatch.Name ?? string.Empty,
                        SharedCentimorgans = (double)dbMatch.SharedCM,
                        TreeUrl = dbMatch.TreeURL ?? string.Empty,
                        MatchUrl = dbMatch.MatchURL ?? string.Empty,
                        Note = dbMatch.Notes ?? string.Empty,
                        SharedSegments = dbMatch.SharedSegments,
                        LongestBlock = (double)dbMatch.LongestBlock,
                        TreeSize = dbMatch.TreeSize,
                        TreePrivate = string.Equals(
                            dbMatch.TreePrivate,
                            "True",
                            StringComparison.OrdinalIgnoreCase
                        ),
                        Starred = string.Equals(
                            dbMatch.Starred,
                            "True",
                            StringComparison.OrdinalIgnoreCase
                        ),
                        HasHint = string.Equals(
                            dbMatch.HasHint,
                            "True",
                            StringComparison.OrdinalIgnoreCase
                        ),
                        Paternal = dbMatch.Paternal,
                        Maternal = dbMatch.Maternal,
                    };

                    // The index i is the same rank used as keys in the shared sets and the
                    // distance map, which keeps all three consistent.
                    clusterableMatches.Add(new ClusterableMatch(i, match, sharedIndices));

                    // Progress report
                    if (i % 100 == 0 && i > 0) {
                        // Reports and cancellation checks fire at i = 100, 200 and so on, never at
                        // 0.
                        progressCallback?.Invoke($"Converted {i}/{sortedMatches.Count} matches");
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }

                progressCallback?.Invoke(
                    $"Conversion complete: {clusterableMatches.Count} matches ready for clustering"
                );
                // The distance map is returned as built, covering only pairs whose two IDs were
                // both ranked.
                return (clusterableMatches, knownPairDistances);
            },
            cancellationToken
        );
    }
}
