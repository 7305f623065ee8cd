using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;

namespace DNAParse.TreeComparison
{
    /// <summary>
    /// Discovers "common ancestors" by indexing every match's tree (and an optional
    /// reference tree) by normalized name+birth-year and flagging candidate keys that
    /// show up in two or more distinct contributors. Contributors can be other DNA
    /// matches, or — when <see cref="Scan"/> is given enrichment lineages — the trees
    /// supplied as enrichment.
    /// </summary>
    public static class SharedAncestorScanner
    {
        /// <summary>
        /// Maximum number of generations walked up an enrichment lineage during projection.
        /// </summary>
        private const int MaxProjectionGenerations = 10;

        /// <summary>
        /// Discovers common ancestors by indexing every match's tree (and an optional
        /// reference tree) by normalized name+birth-year and reporting candidate keys
        /// that appear in two or more distinct contributors.
        /// </summary>
        /// <param name="treesByMatch">Tree persons of each match, keyed by match id.</param>
        /// <param name="referenceTree">Optional reference tree contributing as a pseudo-match.</param>
        /// <param name="matchLevel">1 = exact full name, 2 = first name only, 3 = first initial only.</param>
        /// <param name="ct">Cancellation.</param>
        /// <param name="progress">Optional progress messages.</param>
        /// <param name="enrichmentTrees">Optional enrichment trees, each with its contributor id.</param>
        public static SharedAncestorScanResult Scan(
            Dictionary<string, List<TreePerson>> treesByMatch,
            List<TreePerson>? referenceTree,
            int matchLevel,
            CancellationToken ct = default,
            IProgress<string>? progress = null,
            IReadOnlyList<(string contributorId, List<TreePerson> tree)>? enrichmentTrees = null)
        {
            var mode = MapLevelToMode(matchLevel);

            // Primary index: lookup by (key | yearBucket). For names with unknown year, year bucket = "?".
            // Each bucket stores the contributors (matches and/or enrichment trees) that hold the key.
            var buckets = new Dictionary<string, BucketEntry>(StringComparer.OrdinalIgnoreCase);

            // Clusters with ≥2 contributors; filled by the merge pass after all indexing is done.
            var multiBuckets = new List<BucketEntry>();

            int personsScanned = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int totalMatches = treesByMatch.Count;
            int processedMatches = 0;
            // At least every 25 trees, so small runs still report. 10,000 matches give one report
            // every 200, about 50 in all, plus a final report.
            int progressStep = Math.Max(25, totalMatches / 50); // throttle for huge match counts
            if (progress != null)
            {
                progress.Report($"Indexing {totalMatches:N0} trees…");
            }
            foreach (var kvp in treesByMatch)
            {
                ct.ThrowIfCancellationRequested();
                // Ids are upper-cased here and for enrichment ids, and the reference uses an
                // upper-case literal. Match-set keys in CollapseToMRCA rely on this.
                var contributorId = kvp.Key.ToUpperInvariant();
                var tree = kvp.Value;
                personsScanned += IndexTree(buckets, multiBuckets, tree, contributorId, mode);
                processedMatches++;
                if (totalMatches > 0 && (processedMatches % progressStep == 0 || processedMatches == totalMatches))
                {
                    progress?.Report(
                        $"Indexing trees… {processedMatches:N0} / {totalMatches:N0} ({personsScanned:N0} persons, {buckets.Count:N0} keys, {sw.Elapsed.TotalSeconds:N1}s)");
                }
            }

            if (referenceTree != null)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report("Indexing reference tree…");
                // This sentinel id is recognised in BuildDiscoveries and CollectProjectionBridges.
                // It is counted in MatchGuids but never as a native match.
                personsScanned += IndexTree(buckets, multiBuckets, referenceTree, "__REFERENCE__", mode);
            }

            // Any contributor id in this set is treated as enrichment, both when collecting
            // bridges and when deciding whether a cluster qualifies.
            var enrichmentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Enrichment trees are indexed as additional pseudo-matches: their persons
            // expand the same name+year index as any other contributor.
            if (enrichmentTrees is { Count: > 0 })
            {
                if (progress != null)
                {
                    progress.Report($"Indexing {enrichmentTrees.Count:N0} enrichment tree(s)…");
                }
                foreach (var (contributorId, tree) in enrichmentTrees)
                {
                    if (tree == null || tree.Count == 0 || string.IsNullOrEmpty(contributorId))
                    {
                        continue;
                    }
                    var upper = contributorId.ToUpperInvariant();
                    // A repeated enrichment id (case-insensitive) is indexed only once; the first
                    // tree wins.
                    if (enrichmentIds.Add(upper))
                    {
                        personsScanned += IndexTree(buckets, multiBuckets, tree, upper, mode);
                    }
                }
            }

            // Enrichment projection: where a native match and an enrichment person share a
            // name+year cluster, the match is also attributed to that enrichment person's
            // ancestors (up to MaxProjectionGenerations), added to the same name+year index.
            int projectionAdded = 0;
            if (enrichmentIds.Count > 0 && enrichmentTrees != null)
            {
                if (progress != null)
                {
                    progress.Report("Projecting matches up enrichment lineages…");
                }
                var enrichByMatch = new Dictionary<string, Dictionary<string, TreePerson>>(StringComparer.OrdinalIgnoreCase);
                foreach (var (mid, tree) in enrichmentTrees)
                {
                    if (tree == null || string.IsNullOrEmpty(mid))
                    {
                        continue;
                    }
                    var upper = mid.ToUpperInvariant();
                    // Same first-wins rule as the indexing loop above, so the lineage walked
                    // belongs to the tree that was indexed.
                    if (enrichByMatch.ContainsKey(upper))
                    {
                        continue;
                    }
                    var byId = new Dictionary<string, TreePerson>(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in tree)
                    {
                        // For a duplicate PersonId, the first person in list order is the one
                        // whose parents are followed.
                        if (!string.IsNullOrEmpty(p.PersonId) && !byId.ContainsKey(p.PersonId))
                        {
                            byId[p.PersonId] = p;
                        }
                    }
                    enrichByMatch[upper] = byId;
                }
                // Each bridge pairs a native match with one enrichment person to walk up from.
                var bridges = new List<(string MatchGuid, string EnrichMatchId, string EnrichPersonId)>();

                // Group the index per name key by year bucket, cluster adjacent year buckets,
                // and fold the unknown-year entry of the key into its first cluster.
                var byYearShared = new Dictionary<string, SortedDictionary<int, BucketEntry>>(StringComparer.Ordinal);
                var unknownYearShared = new Dictionary<string, BucketEntry>(StringComparer.Ordinal);
                foreach (var kvp in buckets)
                {
                    // LastIndexOf is used so the year suffix splits correctly even if a name key
                    // itself contains '|'.
                    var idx = kvp.Key.LastIndexOf('|');
                    if (idx < 0)
                    {
                        continue;
                    }
                    var key = kvp.Key[..idx];
                    var y = kvp.Key[(idx + 1)..];
                    if (y == "?")
                    {
                        unknownYearShared[key] = kvp.Value;
                        continue;
                    }
                    if (!int.TryParse(y, out var yb))
                    {
                        continue;
                    }
                    if (!byYearShared.TryGetValue(key, out var sd))
                    {
                        sd = new SortedDictionary<int, BucketEntry>();
                        byYearShared[key] = sd;
                    }
                    sd[yb] = kvp.Value;
                }
                foreach (var (kk, sorted) in byYearShared)
                {
                    var sortedYears = sorted.Keys.ToList();
                    // The unknown-year entry of a key is folded into its first cluster only, the
                    // same rule MergeAdjacentYearBuckets applies. Without this, bridges would be
                    // found in clusters the final merge never builds.
                    var unknownPending = true;
                    int si = 0;
                    while (si < sortedYears.Count)
                    {
                        int start = si;
                        var prevYear = sortedYears[si];
                        si++;
                        // Consecutive year buckets at most 1 apart chain into one cluster.
                        // Contributors are not de-duplicated here, so one match can appear twice
                        // and yield repeated bridges.
                        while (si < sortedYears.Count && sortedYears[si] - prevYear <= 1)
                        {
                            prevYear = sortedYears[si];
                            si++;
                        }
                        var clusterList = new List<(string ContributorId, TreePerson Representative, int Year)>();
                        for (var j = start; j < si; j++)
                        {
                            clusterList.AddRange(sorted[sortedYears[j]].Contributors);
                        }
                        if (unknownPending && unknownYearShared.TryGetValue(kk, out var unk))
                        {
                            clusterList.AddRange(unk.Contributors);
                        }
                        CollectProjectionBridges(clusterList, enrichmentIds, bridges);
                        unknownPending = false;
                    }
                }
                // Keys with only an unknown year never went through the loop above, so they form
                // their own single cluster here.
                foreach (var (kk, unk) in unknownYearShared)
                {
                    if (!byYearShared.ContainsKey(kk))
                    {
                        CollectProjectionBridges(unk.Contributors, enrichmentIds, bridges);
                    }
                }

                // Bridges are collected before any projection, so projected entries never create
                // further bridges. Projection is a single pass.
                foreach (var (matchGuid, enrichMatchId, enrichPersonId) in bridges)
                {
                    ct.ThrowIfCancellationRequested();
                    if (!enrichByMatch.TryGetValue(enrichMatchId, out var peById)
                        || !peById.TryGetValue(enrichPersonId, out var startEnrichPerson))
                    {
                        continue;
                    }
                    // Visited is fresh for each bridge and seeded with the start person. A loop in
                    // the parent pointers back to the start, or an ancestor reached through both
                    // parents, is walked only once, at the shallowest depth the breadth-first
                    // order finds.
                    var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { enrichPersonId };
                    var queue = new Queue<(TreePerson Person, int Depth)>();
                    EnqueueEnrichmentParents(startEnrichPerson, peById, visited, queue, 1);
                    while (queue.Count > 0)
                    {
                        var (ePerson, depth) = queue.Dequeue();
                        // Parents are enqueued at depth + 1 before the limit is checked. Persons
                        // at generation 10 are still attributed, and the generation-11 entries
                        // they add are dropped here, which ends the walk.
                        if (depth > MaxProjectionGenerations)
                        {
                            continue;
                        }
                        var bk = TreeComparisonEngine.MakeNameKey(ePerson.DisplayName, mode);
                        if (!string.IsNullOrEmpty(bk))
                        {
                            var by = TreeComparisonEngine.ExtractBirthYear(ePerson.DisplayYears);
                            // Must match the key format built in IndexTree, or projected entries
                            // land in buckets no native person shares. Integer division by 3: 1850
                            // → 616, 1851 to 1853 → 617, 1854 → 618.
                            var yearBucket = by > 0 ? (by / 3).ToString() : "?";
                            var pk = bk + "|" + yearBucket;
                            if (!buckets.TryGetValue(pk, out var be))
                            {
                                be = new BucketEntry();
                                buckets[pk] = be;
                            }
                            // Keeps at most one entry per match in a bucket, whether the entry is
                            // native or projected. Duplicate bridges from the clustering above are
                            // harmless because of this check.
                            bool exists = false;
                            foreach (var (c, _, _) in be.Contributors)
                            {
                                if (string.Equals(c, matchGuid, StringComparison.OrdinalIgnoreCase))
                                {
                                    exists = true;
                                    break;
                                }
                            }
                            if (!exists)
                            {
                                // The projected entry carries the enrichment person as
                                // representative but the match's id as contributor. The ancestor
                                // is already indexed under the enrichment id, so match plus
                                // enrichment can qualify in BuildDiscoveries.
                                be.Contributors.Add((matchGuid, ePerson, by));
                                projectionAdded++;
                            }
                        }
                        EnqueueEnrichmentParents(ePerson, peById, visited, queue, depth + 1);
                    }
                }
                if (projectionAdded > 0 && progress != null)
                {
                    progress.Report(
                        $"Projection: attributed {projectionAdded:N0} match→ancestor link(s) up enrichment lineages (≤{MaxProjectionGenerations} generations).");
                }
            }

            // With all data indexed, merge year buckets of the same name key that lie
            // within one bucket of each other and collect the clusters with ≥2 contributors.
            multiBuckets.Clear();
            // Rebuilt from scratch over the final index, so projected entries are part of the
            // clusters.
            MergeAdjacentYearBuckets(buckets, multiBuckets);

            if (progress != null)
            {
                progress.Report($"Building common ancestors from {multiBuckets.Count:N0} candidate clusters ({buckets.Count:N0} total keys)…");
            }

            var built = BuildDiscoveries(multiBuckets, enrichmentIds, ct, progress);
            if (progress != null)
            {
                progress.Report($"Identifying MRCAs from {built.Count:N0} common ancestors…");
            }

            var beforeCount = built.Count;
            built = CollapseToMRCA(built, treesByMatch, referenceTree, enrichmentTrees, ct);
            if (progress != null)
            {
                progress.Report($"Kept {built.Count:N0} MRCA common ancestors (collapsed from {beforeCount:N0}).");
            }

            return new SharedAncestorScanResult
            {
                Discoveries = built,
                PersonsScanned = personsScanned,
                KeysObserved = buckets.Count,
                MatchLevel = matchLevel
            };
        }

        private static TreeComparisonEngine.NameKeyMode MapLevelToMode(int matchLevel)
        {
            // Any level other than 1 or 2, including 0 or negative, falls back to the initial-only
            // key.
            return matchLevel switch
            {
                1 => TreeComparisonEngine.NameKeyMode.ExactFullName,
                2 => TreeComparisonEngine.NameKeyMode.FirstNameOnly,
                _ => TreeComparisonEngine.NameKeyMode.InitialOnly,
            };
        }

        private static int IndexTree(
            Dictionary<string, BucketEntry> buckets,
            List<BucketEntry> multiBuckets,
            List<TreePerson> tree,
            string contributorId,
            TreeComparisonEngine.NameKeyMode mode)
        {
            int personsAdded = 0;
            // Per-tree dedup: skip a key if this contributor already contributed to this bucket.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in tree)
            {
                if (p.RelId == 1) continue; // skip the self/root person
                var nameKey = TreeComparisonEngine.MakeNameKey(p.DisplayName, mode);
                if (string.IsNullOrEmpty(nameKey)) continue;
                var birthYear = TreeComparisonEngine.ExtractBirthYear(p.DisplayYears);

                // Floor to 3-year buckets so nearby years land in the same map key.
                // Persons without a year go to the special "?" bucket, which the merge
                // pass then folds into the first year cluster with the same nameKey.
                var yearBucket = birthYear > 0 ? (birthYear / 3).ToString() : "?";
                var fullKey = nameKey + "|" + yearBucket;
                // Per tree, only the first person in list order is kept for a name|bucket key. A
                // second person with the same name and bucket in the same tree is ignored, and is
                // not counted in personsAdded.
                if (!seen.Add(fullKey)) continue;

                if (!buckets.TryGetValue(fullKey, out var entry))
                {
                    entry = new BucketEntry();
                    buckets[fullKey] = entry;
                }
                entry.Contributors.Add((contributorId, p, birthYear));
                personsAdded++;

                // No live multi-bucket indexing here — the merge pass
                // rebuilds multiBuckets after all trees have been indexed.
            }
            return personsAdded;
        }

        /// <summary>
        /// Re-buckets the name+year index by walking per-key year buckets in sorted order
        /// and merging neighbouring buckets (difference ≤1). Each merged cluster keeps one
        /// entry per contributor; clusters with ≥2 contributors go to multiBuckets.
        /// </summary>
        private static void MergeAdjacentYearBuckets(Dictionary<string, BucketEntry> buckets, List<BucketEntry> multiBuckets)
        {
            // Group: nameKey → sortedDict(year bucket → entry). Year "?" entries are kept
            // separately per nameKey and folded in afterwards.
            var byYear = new Dictionary<string, SortedDictionary<int, BucketEntry>>(StringComparer.Ordinal);
            var unknown = new Dictionary<string, BucketEntry>(StringComparer.Ordinal);

            foreach (var kv in buckets)
            {
                var idx = kv.Key.LastIndexOf('|');
                if (idx < 0) continue;
                var nameKey = kv.Key[..idx];
                var ybText = kv.Key[(idx + 1)..];
                if (ybText == "?")
                {
                    unknown[nameKey] = kv.Value;
                    continue;
                }
                if (!int.TryParse(ybText, out var yb)) continue;
                if (!byYear.TryGetValue(nameKey, out var sd))
                {
                    sd = new SortedDictionary<int, BucketEntry>();
                    byYear[nameKey] = sd;
                }
                sd[yb] = kv.Value;
            }

            foreach (var (nameKey, sorted) in byYear)
            {
                // Walk year buckets in ascending order; cluster buckets where consecutive
                // ones differ by ≤1.
                var clusters = new List<BucketEntry>();
                BucketEntry? cluster = null;
                HashSet<string>? clusterSeen = null;
                var clusterYear = int.MinValue;
                foreach (var kv in sorted)
                {
                    var year = kv.Key;
                    var ce = kv.Value;
                    // Each bucket is compared with the previous bucket, not the first bucket of
                    // the cluster. A run of occupied buckets 616, 617, 618 therefore chains into
                    // one cluster spanning roughly nine years; ClusterByYear later splits it by
                    // actual year.
                    if (cluster == null || year - clusterYear > 1)
                    {
                        // Start a new cluster.
                        if (cluster != null) clusters.Add(cluster);
                        cluster = new BucketEntry();
                        clusterSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    }
                    foreach (var t in ce.Contributors)
                    {
                        // Keeps one entry per contributor in a cluster, the one from the lowest
                        // year bucket. Later counts of contributors then count trees, not persons.
                        if (clusterSeen!.Add(t.ContributorId))
                            cluster.Contributors.Add(t);
                    }
                    clusterYear = year;
                }
                if (cluster != null) clusters.Add(cluster);

                // Merge the "?" entry of this name key into the first cluster, adding
                // contributors not already present there.
                if (unknown.TryGetValue(nameKey, out var unkEntry))
                {
                    BucketEntry first;
                    if (clusters.Count > 0)
                    {
                        first = clusters[0];
                    }
                    else
                    {
                        first = new BucketEntry();
                        clusters.Add(first);
                    }
                    var seen = new HashSet<string>(first.Contributors.Select(c => c.ContributorId), StringComparer.OrdinalIgnoreCase);
                    foreach (var t in unkEntry.Contributors)
                    {
                        if (seen.Add(t.ContributorId))
                            first.Contributors.Add(t);
                    }
                    unknown.Remove(nameKey);
                }

                foreach (var clEntry in clusters)
                {
                    if (clEntry.Contributors.Count >= 2)
                        multiBuckets.Add(clEntry);
                }
            }

            foreach (var kv in unknown)
            {
                if (kv.Value.Contributors.Count >= 2)
                    multiBuckets.Add(kv.Value);
            }
        }

        private static void EnqueueEnrichmentParents(
            TreePerson person,
            Dictionary<string, TreePerson> byId,
            HashSet<string> visited,
            Queue<(TreePerson Person, int Depth)> queue,
            int depth)
        {
            // A parent id missing from this tree, or a parent without a PersonId, ends that
            // branch.
            foreach (var pid in new[] { person.FatherId, person.MotherId })
            {
                if (string.IsNullOrEmpty(pid) || !byId.TryGetValue(pid, out var par) || string.IsNullOrEmpty(par.PersonId))
                {
                    continue;
                }
                if (visited.Add(par.PersonId))
                {
                    queue.Enqueue((par, depth));
                }
            }
        }
        /// <summary>
        /// Holds one entry per contributor id per key: IndexTree's seen set and the projection
        /// check ensure it. Year is the actual birth year, or 0 when unknown.
        /// </summary>
        private class BucketEntry
        {
            public List<(string ContributorId, TreePerson Representative, int Year)> Contributors { get; } = new();
        }

        private static List<DiscoveredAncestor> BuildDiscoveries(
            List<BucketEntry> multiBuckets,
            HashSet<string> enrichmentIds,
            CancellationToken ct,
            IProgress<string>? progress = null)
        {
            var discoveries = new List<DiscoveredAncestor>();

            // Sub-clustering helps distinguish "same person" (persons whose birth years
            // are within ~3 years of each other) from "name collision" (multiple distinct
            // persons with the same name over centuries, where the year gaps are
            // large). Without sub-clustering, every collision cluster would qualify.
            // Group contributors within a multi-bucket by year. A sub-cluster qualifies if
            // it has ≥2 distinct native matches, or one native match plus an enrichment tree.

            var bucketCount = multiBuckets.Count;
            int processed = 0;
            // No final report is forced here, so the last count shown may be below bucketCount.
            int progressStep = Math.Max(50, bucketCount / 100);
            var sw = System.Diagnostics.Stopwatch.StartNew();

            foreach (var entry in multiBuckets)
            {
                ct.ThrowIfCancellationRequested();
                if (++processed % progressStep == 0 && progress != null)
                {
                    progress.Report(
                        $"Building common ancestors… {processed:N0} / {bucketCount:N0} clusters ({discoveries.Count:N0} found, {sw.Elapsed.TotalSeconds:N1}s)");
                }
                // Sort by year, walk, and split when the gap to the running max year
                // exceeds 3 years.
                var subClusters = ClusterByYear(entry.Contributors);

                foreach (var cluster in subClusters)
                {
                    // Counts entries, not distinct contributors; whether the cluster qualifies is
                    // decided by the sets below.
                    if (cluster.Count < 2) continue;

                    var matchSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var enrichSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var personByMatch = new Dictionary<string, TreePerson>(StringComparer.OrdinalIgnoreCase);
                    TreePerson? rep = null;
                    int repYear = 0;
                    bool repFromEnrichment = false;
                    bool includesReference = false;
                    foreach (var (cid, person, year) in cluster)
                    {
                        var isReference = string.Equals(cid, "__REFERENCE__", StringComparison.OrdinalIgnoreCase);
                        var isEnrichment = !isReference && enrichmentIds.Contains(cid);
                        if (isEnrichment)
                        {
                            enrichSet.Add(cid);
                        }
                        else
                        {
                            matchSet.Add(cid);
                        }
                        // One person per contributor id, the first in year order. CollapseToMRCA
                        // indexes by this.
                        if (!personByMatch.ContainsKey(cid))
                        {
                            personByMatch[cid] = person;
                        }
                        if (isReference)
                        {
                            includesReference = true;
                        }
                        // Prefer a representative with a known birth year; an enrichment
                        // person with a known year replaces a native representative.
                        if (rep == null)
                        {
                            rep = person;
                            repYear = year;
                            repFromEnrichment = isEnrichment;
                        }
                        else if (repYear == 0 && year > 0)
                        {
                            rep = person;
                            repYear = year;
                            repFromEnrichment = isEnrichment;
                        }
                        else if (!repFromEnrichment && isEnrichment && year > 0)
                        {
                            rep = person;
                            repYear = year;
                            repFromEnrichment = true;
                        }
                    }

                    // The reference sits in matchSet but is not a native match. Example: reference
                    // plus one match gives matchSet.Count 2, nativeCount 1, which qualifies only
                    // with an enrichment contributor. Reference plus enrichment alone never
                    // qualifies.
                    var nativeCount = includesReference ? matchSet.Count - 1 : matchSet.Count;
                    var includesEnrichment = enrichSet.Count > 0;
                    // Two native matches, or one native match plus any enrichment tree.
                    var qualifies = nativeCount >= 2 || (nativeCount >= 1 && includesEnrichment);
                    if (!qualifies) continue;

                    discoveries.Add(new DiscoveredAncestor
                    {
                        Representative = rep!,
                        MatchGuids = matchSet,
                        IncludesReference = includesReference,
                        IncludesEnrichment = includesEnrichment,
                        EnrichmentSourceIds = enrichSet,
                        PersonByMatch = personByMatch,
                    });
                }
            }

            // Most-shares first, then by Generation ascending (closer descendants),
            // then name for stability.
            discoveries.Sort((a, b) =>
            {
                // MatchCount descending, so the first-wins index in CollapseToMRCA prefers the
                // widest discovery.
                var byCount = b.MatchCount.CompareTo(a.MatchCount);
                if (byCount != 0) return byCount;
                var byGen = a.Representative.Generation.CompareTo(b.Representative.Generation);
                if (byGen != 0) return byGen;
                return string.Compare(a.Representative.DisplayName, b.Representative.DisplayName, StringComparison.OrdinalIgnoreCase);
            });

            return discoveries;
        }

        /// <summary>
        /// Removes discoveries that are a parent of another common ancestor with the same
        /// match set. Uses each tree's parent pointers: a child discovery's father/mother that
        /// appears as a contributor for the same match is an ancestor, not the MRCA, and is dropped.
        /// </summary>
        private static List<DiscoveredAncestor> CollapseToMRCA(
            List<DiscoveredAncestor> discoveries,
            Dictionary<string, List<TreePerson>> treesByMatch,
            List<TreePerson>? referenceTree,
            IReadOnlyList<(string contributorId, List<TreePerson> tree)>? enrichmentTrees,
            CancellationToken ct)
        {
            if (discoveries.Count == 0) return discoveries;

            // Index discoveries by (match guid, person id) → the discovery containing that
            // person as a contributor for that match.
            var discoveryByContributor = new Dictionary<(string MatchGuid, string PersonId), DiscoveredAncestor>();
            foreach (var d in discoveries)
            {
                foreach (var (cid, p) in d.PersonByMatch)
                {
                    if (string.IsNullOrEmpty(p.PersonId)) continue;
                    var key = (cid, p.PersonId);
                    // The first discovery wins for a given (contributor, person). After sorting,
                    // that is the one with the larger MatchCount.
                    if (!discoveryByContributor.ContainsKey(key))
                    {
                        discoveryByContributor[key] = d;
                    }
                }
            }

            // Use the canonical sorted match-guid string as the membership key.
            var matchSetKeyByDiscovery = new Dictionary<DiscoveredAncestor, string>();
            foreach (var d in discoveries)
            {
                // The join is sorted and every id was upper-cased on the way in, so two equal sets
                // give the same string, e.g. "A,B". The later Ordinal compare relies on this.
                // Enrichment sources are not part of the key.
                matchSetKeyByDiscovery[d] = string.Join(",", d.MatchGuids.OrderBy(g => g, StringComparer.OrdinalIgnoreCase));
            }

            // For each discovery A, mark it as "not MRCA" if any discovery B with the
            // same match set is a child of A. Walk every match's tree once, plus the
            // reference and enrichment trees.
            var notMrca = new HashSet<DiscoveredAncestor>();

            foreach (var kvp in treesByMatch)
            {
                ct.ThrowIfCancellationRequested();
                WalkTreeForMrca(
                    kvp.Key.ToUpperInvariant(),
                    kvp.Value,
                    discoveryByContributor,
                    matchSetKeyByDiscovery,
                    notMrca);
            }
            if (referenceTree != null)
            {
                ct.ThrowIfCancellationRequested();
                WalkTreeForMrca("__REFERENCE__", referenceTree, discoveryByContributor, matchSetKeyByDiscovery, notMrca);
            }
            // Enrichment ids are walked too. PersonByMatch holds enrichment contributors, so an
            // enrichment lineage can show that one discovery is the parent of another.
            if (enrichmentTrees != null)
            {
                foreach (var (mid, tree) in enrichmentTrees)
                {
                    if (tree == null || string.IsNullOrEmpty(mid)) continue;
                    ct.ThrowIfCancellationRequested();
                    WalkTreeForMrca(mid.ToUpperInvariant(), tree, discoveryByContributor, matchSetKeyByDiscovery, notMrca);
                }
            }

            if (notMrca.Count == 0)
            {
                return discoveries;
            }

            // The filter keeps the sorted order.
            return discoveries.Where(d => !notMrca.Contains(d)).ToList();
        }

        /// <summary>
        /// Walks one match's tree. For each qualifying common-ancestor person P, checks whether
        /// P's father or mother is also a qualifying common-ancestor person IN THE SAME MATCH SET.
        /// If so, that parent's discovery is not the MRCA (it's an ancestor) and should be dropped.
        /// </summary>
        private static void WalkTreeForMrca(
            string matchGuid,
            List<TreePerson> tree,
            Dictionary<(string MatchGuid, string PersonId), DiscoveredAncestor> discoveryByContributor,
            Dictionary<DiscoveredAncestor, string> matchSetKeyByDiscovery,
            HashSet<DiscoveredAncestor> notMrca)
        {
            // For a duplicate PersonId, the first person wins, matching how the enrichment lookup
            // is built.
            var byPersonId = new Dictionary<string, TreePerson>(StringComparer.OrdinalIgnoreCase);
            foreach (var np in tree)
            {
                if (!string.IsNullOrEmpty(np.PersonId) && !byPersonId.ContainsKey(np.PersonId))
                {
                    byPersonId[np.PersonId] = np;
                }
            }
            foreach (var p in tree)
            {
                if (string.IsNullOrEmpty(p.PersonId)) continue;
                if (!discoveryByContributor.TryGetValue((matchGuid, p.PersonId), out var childDiscovery)) continue;
                if (!matchSetKeyByDiscovery.TryGetValue(childDiscovery, out var childGroup)) continue;

                // Only direct parents are checked. A chain child → parent → grandparent, all
                // discoveries with the same match set, still collapses to the child, because each
                // link is seen from its own child. A generation missing from the discoveries
                // breaks the chain.
                if (!string.IsNullOrEmpty(p.FatherId) && byPersonId.TryGetValue(p.FatherId, out var father) && !string.IsNullOrEmpty(father.PersonId))
                {
                    if (discoveryByContributor.TryGetValue((matchGuid, father.PersonId), out var fatherDiscovery)
                        && !ReferenceEquals(fatherDiscovery, childDiscovery)
                        && matchSetKeyByDiscovery.TryGetValue(fatherDiscovery, out var fathergroup)
                        && string.Equals(childGroup, fathergroup, StringComparison.Ordinal))
                    {
                        notMrca.Add(fatherDiscovery);
                    }
                }
                if (!string.IsNullOrEmpty(p.MotherId) && byPersonId.TryGetValue(p.MotherId, out var mother) && !string.IsNullOrEmpty(mother.PersonId))
                {
                    if (discoveryByContributor.TryGetValue((matchGuid, mother.PersonId), out var motherDiscovery)
                        && !ReferenceEquals(motherDiscovery, childDiscovery)
                        && matchSetKeyByDiscovery.TryGetValue(motherDiscovery, out var mothergroup)
                        && string.Equals(childGroup, mothergroup, StringComparison.Ordinal))
                    {
                        notMrca.Add(motherDiscovery);
                    }
                }
            }
        }

        // ------------------------------------------------------------
        //  Year-based clustering inside buckets
        // ------------------------------------------------------------
        private static List<List<(string ContributorId, TreePerson Representative, int Year)>> ClusterByYear(
            List<(string ContributorId, TreePerson Representative, int Year)> contributors)
        {
            // Sort by year; contributors with unknown year (0) get appended to the first
            // cluster if there is one, otherwise they form their own group.
            var withYear = contributors.OrderBy(c => c.Year).ToList();
            var clusters = new List<List<(string ContributorId, TreePerson Representative, int Year)>>();
            List<(string ContributorId, TreePerson Representative, int Year)>? current = null;
            int currentMaxYear = 0;

            foreach (var c in withYear)
            {
                if (c.Year == 0)
                {
                    // Append to the first cluster if there is one, else create a lone cluster.
                    if (clusters.Count > 0)
                    {
                        clusters[0].Add(c);
                    }
                    else
                    {
                        current = new List<(string ContributorId, TreePerson Representative, int Year)> { c };
                        clusters.Add(current);
                        currentMaxYear = 0;
                    }
                    continue;
                }

                // The currentMaxYear > 0 test lets the group of unknown-year entries absorb the
                // first dated run, because sorting puts the zeros first. Example: years 0, 0,
                // 1850, 1852, 1860 give {0, 0, 1850, 1852} and {1860}. A gap is measured from the
                // running maximum, so 1850, 1853, 1856 stay together but 1852 then 1856 split.
                if (current == null || (currentMaxYear > 0 && c.Year - currentMaxYear > 3))
                {
                    current = new List<(string ContributorId, TreePerson Representative, int Year)>();
                    clusters.Add(current);
                    currentMaxYear = 0;
                }
                current.Add(c);
                if (c.Year > currentMaxYear) currentMaxYear = c.Year;
            }

            return clusters;
        }

        /// <summary>
        /// For one shared cluster, pairs every native match contributor with every enrichment
        /// person in it (by enrichment id and person id), so the projection pass can walk that
        /// person's lineage on the match's behalf. Nothing is added unless the cluster holds
        /// both kinds of contributor.
        /// </summary>
        private static void CollectProjectionBridges(
            IEnumerable<(string ContributorId, TreePerson Representative, int Year)> contributors,
            HashSet<string> enrichmentIds,
            List<(string MatchGuid, string EnrichMatchId, string EnrichPersonId)> bridges)
        {
            List<string>? matchList = null;
            List<(string EnrichMatchId, string EnrichPersonId)>? enrichList = null;
            foreach (var (cid, person, _) in contributors)
            {
                // The reference never acts as a match or as an enrichment source for projection.
                if (string.Equals(cid, "__REFERENCE__", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (enrichmentIds.Contains(cid))
                {
                    // An enrichment person without a PersonId cannot be looked up for its parents,
                    // so it gets no bridge.
                    if (!string.IsNullOrEmpty(person.PersonId))
                    {
                        enrichList ??= new List<(string EnrichMatchId, string EnrichPersonId)>();
                        enrichList.Add((cid, person.PersonId));
                    }
                }
                else
                {
                    matchList ??= new List<string>();
                    matchList.Add(cid);
                }
            }
            if (matchList == null || enrichList == null)
            {
                return;
            }
            // Cross product: 3 matches and 2 enrichment persons give 6 bridges.
            foreach (var mg in matchList)
            {
                foreach (var (enrichMatchId, enrichPersonId) in enrichList)
                {
                    bridges.Add((mg, enrichMatchId, enrichPersonId));
                }
            }
        }
    }
}
