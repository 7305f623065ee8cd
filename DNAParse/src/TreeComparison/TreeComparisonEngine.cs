/*
 * Finds ancestors shared between family trees by matching people on name keys and birth years
 * rather than on tree position. ComparePairwise matches one indexed tree against another over up
 * to three name levels. Compare requires a person to appear in every tree of a set, and adds a
 * level keyed on given name and year without the surname. CompareAggregatePairwise runs
 * ComparePairwise from one reference tree against many others and merges the hits by reference
 * person ID. Matched people with a more recent matched descendant are pruned, and each result gets
 * descent paths built from Ahnentafel numbers or from parent links.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DNAParse.TreeComparison
{
    public static class TreeComparisonEngine
    {
        /// <summary>
        /// Convenience overload that wraps the match's person list in a new TreeIndex on every
        /// call. Callers comparing against one tree many times can build the index once and use the
        /// overload that takes a TreeIndex.
        /// </summary>
        public static TreeComparisonResult ComparePairwise(
            TreeIndex userIndex,
            string userKey,
            List<TreePerson> matchPersons,
            string matchGuid,
            int matchLevel = 3)
        {
            return ComparePairwise(userIndex, userKey, new TreeIndex(matchPersons), matchGuid, matchLevel);
        }

        /// <summary>
        /// A matchLevel of 0 or below skips matching and returns an empty result with no error
        /// message. Level 1 uses exact full-name keys, 2 adds first-name keys, and 3 or more adds
        /// initial keys. Results are sorted so the nearest generations come first, with ties broken
        /// by display name.
        /// </summary>
        public static TreeComparisonResult ComparePairwise(
            TreeIndex userIndex,
            string userKey,
            TreeIndex matchIndex,
            string matchGuid,
            int matchLevel = 3)
        {
            var result = new TreeComparisonResult();

            if (matchLevel > 0)
            {
                userIndex.EnsureNameIndexes();
                matchIndex.EnsureNameIndexes();
                var nameResults = ComparePairwiseByName(userIndex, userKey, matchIndex, matchGuid, matchLevel);
                result.CommonAncestors.AddRange(nameResults);
            }

            result.CommonAncestors = result.CommonAncestors
                .OrderBy(a => a.Ancestor.Generation)
                .ThenBy(a => a.Ancestor.DisplayName)
                .ToList();

            return result;
        }

        /// <summary>
        /// Walks the levels from strictest to loosest, pairing one user person with one match
        /// person per shared key, checking birth years and recording both descent paths. Afterwards
        /// it drops results that are ancestors of other results, first by user-tree Ahnentafel
        /// numbers and then by parent links. Ancestor in each result is the user-tree person.
        /// </summary>
        private static List<CommonAncestorResult> ComparePairwiseByName(
            TreeIndex userIndex,
            string userKey,
            TreeIndex matchIndex,
            string matchGuid,
            int matchLevel)
        {
            var matches = new List<CommonAncestorResult>();
            // A person claimed at one level or key is never offered again, so each person appears
            // in at most one result. IDs compare ignoring case.
            var matchedUserPids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var matchedMatchPids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Order matters: stricter levels run first and claim people before looser keys can
            // pair them with someone else.
            var levels = new List<(Dictionary<string, List<TreePerson>> u, Dictionary<string, List<TreePerson>> m)>();
            levels.Add((userIndex.NameIndexExact, matchIndex.NameIndexExact));
            if (matchLevel >= 2)
                levels.Add((userIndex.NameIndexFirst, matchIndex.NameIndexFirst));
            if (matchLevel >= 3)
                levels.Add((userIndex.NameIndexInitial, matchIndex.NameIndexInitial));

            foreach (var (uMap, mMap) in levels)
            {
                foreach (var key in uMap.Keys)
                {
                    if (!mMap.TryGetValue(key, out var mCandidates))
                        continue;

                    // Candidates are filtered again for each key because earlier keys or levels
                    // may already have claimed some of the people listed under this key.
                    var uCandidates = uMap[key].Where(p => !matchedUserPids.Contains(p.PersonId)).ToList();
                    var mCandidates2 = mCandidates.Where(p => !matchedMatchPids.Contains(p.PersonId)).ToList();

                    if (uCandidates.Count == 0 || mCandidates2.Count == 0)
                        continue;

                    // The default pairing is the first remaining candidate on each side. The
                    // branches below may replace it or skip the key.
                    var uPerson = uCandidates[0];
                    var mPerson = mCandidates2[0];

                    // With several candidates on either side, every user-match pair is scored by
                    // absolute birth-year difference. Estimated years are used where a person's
                    // own year is missing. Pairs lacking a year on either side are not scored, and
                    // ties keep the earliest pair.
                    if (uCandidates.Count > 1 || mCandidates2.Count > 1)
                    {
                        int bestYearDiff = int.MaxValue;
                        TreePerson bestU = null, bestM = null;
                        bool anyFallback = false;

                        foreach (var uc in uCandidates)
                        {
                            var uYear = GetEffectiveBirthYearWithFlag(uc, userIndex.ByPersonId);
                            foreach (var mc in mCandidates2)
                            {
                                var mYear = GetEffectiveBirthYearWithFlag(mc, matchIndex.ByPersonId);
                                if (uYear.birthYear > 0 && mYear.birthYear > 0)
                                {
                                    int diff = Math.Abs(uYear.birthYear - mYear.birthYear);
                                    if (diff < bestYearDiff)
                                    {
                                        bestYearDiff = diff;
                                        bestU = uc;
                                        bestM = mc;
                                        anyFallback = uYear.isFallback || mYear.isFallback;
                                    }
                                }
                            }
                        }

                        // The tolerance depends only on the flags of the best pair. For example,
                        // years 1850 and 1856 differ by 6, which is rejected when both are
                        // recorded but accepted when either was estimated from a child.
                        int age = anyFallback ? 30 : 3;
                        // There are three outcomes. A close enough best pair replaces the
                        // defaults. A best pair that is too far apart makes the whole key skipped.
                        // When no pair had years on both sides, the first candidates are kept with
                        // no year check.
                        if (bestU != null && bestYearDiff <= age)
                        {
                            uPerson = bestU;
                            mPerson = bestM;
                        }
                        else if (bestU != null)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // A lone candidate on each side only has to pass AreBirthYearsCompatible,
                        // which lets the pair through when either year is unknown.
                        var uYear = GetEffectiveBirthYearWithFlag(uPerson, userIndex.ByPersonId);
                        var mYear = GetEffectiveBirthYearWithFlag(mPerson, matchIndex.ByPersonId);
                        if (!AreBirthYearsCompatible(uYear, mYear))
                            continue;
                    }

                    matchedUserPids.Add(uPerson.PersonId);
                    matchedMatchPids.Add(mPerson.PersonId);

                    var ancestor = uPerson;
                    // Generation is derived from the Ahnentafel number only while it is still 0,
                    // and the value is written onto the user-tree person itself. RelId 5 gives
                    // floor(log2 5) = 2, and RelId 13 gives 3.
                    if (ancestor.Generation == 0 && ancestor.RelId > 0)
                        ancestor.Generation = (int)Math.Floor(Math.Log(ancestor.RelId, 2));

                    var ancResult = new CommonAncestorResult
                    {
                        Ancestor = ancestor,
                        IsMRCA = true
                    };

                    // Each side's path uses that tree's numbering when the index reports
                    // Ahnentafel data. A person without a positive RelId in such a tree gets an
                    // empty path, because BuildDescentPath returns nothing for RelId 0 or below.
                    ancResult.PathsByMatch[userKey] = userIndex.HasAhnentafel
                        ? BuildDescentPath(uPerson.RelId, userIndex.ByRelId)
                        : BuildDescentPathViaParentLinks(uPerson.PersonId, userIndex.ByPersonId);

                    ancResult.PathsByMatch[matchGuid] = matchIndex.HasAhnentafel
                        ? BuildDescentPath(mPerson.RelId, matchIndex.ByRelId)
                        : BuildDescentPathViaParentLinks(mPerson.PersonId, matchIndex.ByPersonId);

                    matches.Add(ancResult);
                }
            }

            // Pruning runs only when there is more than one result, keeping the most recent shared
            // ancestor on each line.
            if (matches.Count > 1)
            {
                // Reads the RelId of each result's first user-path step, which is the ancestor
                // whenever its number is in the lookup. Values of 1 or less are left out, so the
                // root and unnumbered people take no part.
                var userRelids = new HashSet<long>(
                    matches.Select(r => r.PathsByMatch.ContainsKey(userKey)
                        ? r.PathsByMatch[userKey].FirstOrDefault()?.Person?.RelId ?? 0L
                        : 0L)
                    .Where(r => r > 1));

                if (userRelids.Count > 0)
                {
                    matches = matches.Where(r =>
                    {
                        long ancestorRelId = r.PathsByMatch.ContainsKey(userKey)
                            ? r.PathsByMatch[userKey].FirstOrDefault()?.Person?.RelId ?? 0L
                            : 0L;
                        // Results without a usable user-tree number cannot be placed on a line, so
                        // this filter always keeps them.
                        if (ancestorRelId <= 1)
                            return true;
                        // Halving an Ahnentafel number steps to the child, so this walks from the
                        // ancestor toward the root. RelId 11 visits 5 and then 2, and if either is
                        // another result, 11 is dropped as a deeper ancestor.
                        for (long ancestor = ancestorRelId / 2; ancestor > 1; ancestor /= 2)
                        {
                            if (userRelids.Contains(ancestor))
                                return false;
                        }
                        return true;
                    }).ToList();
                }

                if (matches.Count > 1)
                {
                    var matchedPids = new HashSet<string>(
                        matches.Select(r => r.Ancestor.PersonId),
                        StringComparer.OrdinalIgnoreCase);

                    var hasDescendantAncestor = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var r in matches)
                    {
                        // If a result's father or mother is also a result, that parent is a deeper
                        // ancestor on the same line and is marked for removal. This covers trees
                        // that have no Ahnentafel numbers.
                        if (!string.IsNullOrEmpty(r.Ancestor.FatherId) && matchedPids.Contains(r.Ancestor.FatherId))
                            hasDescendantAncestor.Add(r.Ancestor.FatherId);
                        if (!string.IsNullOrEmpty(r.Ancestor.MotherId) && matchedPids.Contains(r.Ancestor.MotherId))
                            hasDescendantAncestor.Add(r.Ancestor.MotherId);
                    }

                    if (hasDescendantAncestor.Count > 0)
                    {
                        matches = matches.Where(r => !hasDescendantAncestor.Contains(r.Ancestor.PersonId)).ToList();
                    }
                }
            }

            return matches;
        }

        /// <summary>
        /// Multi-tree comparison: an ancestor is reported only if a matching person exists in every
        /// tree in treesByMatch. Failures are reported through ErrorMessage rather than by
        /// throwing. DiagnosticLines record how each tree was indexed and what each level found.
        /// </summary>
        public static TreeComparisonResult Compare(
            Dictionary<string, List<TreePerson>> treesByMatch,
            int matchLevel = 3)
        {
            var result = new TreeComparisonResult();
            var diag = result.DiagnosticLines;

            // With fewer than two trees the method returns at once, before any diagnostic line is
            // written.
            if (treesByMatch.Count < 2)
            {
                result.ErrorMessage = "At least two matches with tree data are required for comparison.";
                return result;
            }

            diag.Add("=== Tree Comparison Debug ===");
            diag.Add($"Comparing {treesByMatch.Count} match trees");

            // Build per-match lookups
            var personLookups = new Dictionary<string, Dictionary<string, TreePerson>>();
            var relidLookups = new Dictionary<string, Dictionary<long, TreePerson>>();
            var hasAhnentafel = new Dictionary<string, bool>();

            foreach (var kv in treesByMatch)
            {
                string matchGuid = kv.Key;
                var persons = kv.Value;

                // Person IDs compare ignoring case, and when a tree lists the same ID more than
                // once the first row wins.
                var byPid = new Dictionary<string, TreePerson>(StringComparer.OrdinalIgnoreCase);
                var byRelid = new Dictionary<long, TreePerson>();
                bool hasRelid = false;
                int emptyCount = 0;

                foreach (var p in persons)
                {
                    // Rows without a PersonId are only counted. They stay out of both lookups even
                    // if they carry a RelId.
                    if (string.IsNullOrEmpty(p.PersonId))
                        emptyCount++;
                    else
                    {
                        if (!byPid.ContainsKey(p.PersonId))
                            byPid[p.PersonId] = p;

                        if (p.RelId > 0)
                        {
                            // Unlike the ID lookup, a repeated RelId keeps the last row seen.
                            byRelid[p.RelId] = p;
                            hasRelid = true;
                        }
                    }
                }

                personLookups[matchGuid] = byPid;
                relidLookups[matchGuid] = byRelid;
                // A single positive RelId is enough to mark the whole tree as numbered, and that
                // decides how its descent paths are built later.
                hasAhnentafel[matchGuid] = hasRelid;

                // Diagnostics name the tree after its RelId 1 person, falling back to the first
                // row, or to (no root) when the tree is empty.
                string rootName = (byRelid.ContainsKey(1)
                    ? byRelid[1]
                    : persons.FirstOrDefault())?.DisplayName ?? "(no root)";
                diag.Add($"");
                diag.Add($"Match {matchGuid.Substring(0, Math.Min(8, matchGuid.Length))}... ({rootName}):");
                diag.Add($"  Total rows: {persons.Count}, Unique personIds: {byPid.Count}, Empty personIds: {emptyCount}");
                diag.Add($"  Has Ahnentafel: {hasRelid}, Relid count: {byRelid.Count}");

                // Samples the six persons with the lowest RelIds, so persons with RelId 0 sort
                // ahead of the root. IDs are cut to at most twelve characters.
                foreach (var p in byPid.Values.OrderBy(p => p.RelId).Take(6))
                {
                    string fatherId = string.IsNullOrEmpty(p.FatherId) ? "null" : p.FatherId.Substring(0, Math.Min(12, p.FatherId.Length));
                    string motherId = string.IsNullOrEmpty(p.MotherId) ? "null" : p.MotherId.Substring(0, Math.Min(12, p.MotherId.Length));
                    diag.Add($"  relid={p.RelId} pid={p.PersonId.Substring(0, Math.Min(12, p.PersonId.Length))}... \"{p.DisplayName}\" father={fatherId} mother={motherId}");
                }
                if (byPid.Count > 6)
                    diag.Add($"  ... and {byPid.Count - 6} more persons");
            }

            // The list follows the enumeration order of treesByMatch, and its first key acts as
            // the reference tree. BuildMrcaResults reports that tree's person as the ancestor, and
            // ResolveNameMatch picks that tree's candidate first.
            var matchGuids = personLookups.Keys.ToList();

            // Always use name matching — it crosses slot boundaries when ahnentafel
            // numbers differ between trees for the same person.
            diag.Add("");
            diag.Add("Running name + date matching across all tree positions...");
            var matches = CompareByNameMatch(personLookups, relidLookups, hasAhnentafel, matchGuids, diag, matchLevel);
            // An empty match list becomes an error message, which lets callers tell no overlap
            // apart from a successful comparison.
            if (matches.Count == 0)
            {
                diag.Add("Name matching found no common ancestors.");
                result.ErrorMessage = "No common ancestors found between these matches' family trees.";
                return result;
            }

            result.CommonAncestors = matches
                .OrderBy(a => a.Ancestor.Generation)
                .ThenBy(a => a.Ancestor.DisplayName)
                .ToList();

            return result;
        }

        /// <summary>
        /// Compares one reference tree with each other tree separately. An ancestor therefore
        /// qualifies by appearing in the reference tree and at least one other tree, not in all of
        /// them. Results from every pair are merged on the reference person's ID.
        /// </summary>
        public static TreeComparisonResult CompareAggregatePairwise(
            List<TreePerson> referenceTree,
            string referenceKey,
            Dictionary<string, List<TreePerson>> otherTrees,
            int matchLevel = 3)
        {
            var result = new TreeComparisonResult();
            var diag = result.DiagnosticLines;

            if (referenceTree == null || referenceTree.Count == 0)
            {
                result.ErrorMessage = "Reference tree has no data.";
                return result;
            }

            if (otherTrees == null || otherTrees.Count == 0)
            {
                result.ErrorMessage = "No other matches to compare against.";
                return result;
            }

            diag.Add("=== Aggregate Pairwise Comparison ===");
            diag.Add($"Reference key: {referenceKey.Substring(0, Math.Min(8, referenceKey.Length))}... ({referenceTree.Count} persons)");
            diag.Add($"Other trees to compare: {otherTrees.Count}");
            diag.Add($"Match level: {matchLevel}");

            // The reference tree is indexed once and reused for every pair, while each other tree
            // gets its own index inside the loop.
            TreeIndex userIndex = new TreeIndex(referenceTree);
            userIndex.EnsureNameIndexes();

            // Keyed by the reference tree's PersonId, ignoring case, because ComparePairwise
            // always reports the reference-side person as the ancestor.
            var aggregateByPid = new Dictionary<string, CommonAncestorResult>(StringComparer.OrdinalIgnoreCase);
            int matchesWithAncestors = 0;
            int ancestorHits = 0;
            int otherEmpty = 0;

            foreach (var kv in otherTrees)
            {
                var otherGuid = kv.Key;
                var otherPersons = kv.Value;

                if (otherPersons == null || otherPersons.Count == 0)
                {
                    otherEmpty++;
                    continue;
                }

                TreeIndex matchIndex = new TreeIndex(otherPersons);
                TreeComparisonResult pairResult = ComparePairwise(
                    userIndex,
                    referenceKey,
                    matchIndex,
                    otherGuid,
                    matchLevel);

                // matchesWithAncestors counts trees with any hit. ancestorHits counts every
                // ancestor across all pairs, so one ancestor shared with three trees adds three.
                if (pairResult.CommonAncestors.Count > 0)
                {
                    matchesWithAncestors++;
                    ancestorHits += pairResult.CommonAncestors.Count;
                }

                string shortKey = otherGuid.Length > 8 ? otherGuid.Substring(0, 8) : otherGuid;
                diag.Add($"Pair vs {shortKey}…: matched {pairResult.CommonAncestors.Count} ancestor(s)");
                foreach (var ma in pairResult.CommonAncestors)
                {
                    string life = string.IsNullOrEmpty(ma.Ancestor.DisplayYears) ? "" : $" ({ma.Ancestor.DisplayYears})";
                    string pid = string.IsNullOrEmpty(ma.Ancestor.PersonId) ? "?" : ma.Ancestor.PersonId;
                    diag.Add($"  - {ma.Ancestor.DisplayName}{life} [PersonId: {pid}]");
                }

                foreach (var ancestor in pairResult.CommonAncestors)
                {
                    var pid = ancestor.Ancestor.PersonId;
                    if (string.IsNullOrEmpty(pid)) continue;

                    // The first time an ancestor appears, it keeps the Ancestor and IsMRCA values
                    // and the reference-side path from this pair. Later pairs only add their own
                    // paths. Ancestors without a PersonId are left out.
                    if (!aggregateByPid.TryGetValue(pid, out var agg))
                    {
                        agg = new CommonAncestorResult
                        {
                            Ancestor = ancestor.Ancestor,
                            IsMRCA = ancestor.IsMRCA
                        };
                        if (ancestor.PathsByMatch.TryGetValue(referenceKey, out var refPath))
                            agg.PathsByMatch[referenceKey] = refPath;
                        aggregateByPid[pid] = agg;
                    }

                    if (ancestor.PathsByMatch.TryGetValue(otherGuid, out var otherPath))
                        agg.PathsByMatch[otherGuid] = otherPath;
                }
            }

            diag.Add($"Other trees skipped (empty): {otherEmpty}");
            diag.Add($"Matches with at least one shared ancestor: {matchesWithAncestors}");
            diag.Add($"Total pairwise ancestor hits: {ancestorHits}");
            diag.Add($"Unique shared ancestors: {aggregateByPid.Count}");
            foreach (var kv in aggregateByPid)
            {
                var ancestor = kv.Value.Ancestor;
                string life = string.IsNullOrEmpty(ancestor.DisplayYears) ? "" : $" ({ancestor.DisplayYears})";
                diag.Add($"  Aggregate: '{ancestor.DisplayName}'{life} [PersonId: {kv.Key}] — {kv.Value.PathsByMatch.Count} paths");
            }

            if (aggregateByPid.Count == 0)
            {
                result.ErrorMessage = "No common ancestors found between the reference match's tree and any other match's tree.";
                return result;
            }

            // Ancestors shared with the most trees come first. The path count is the reference
            // path plus one per matching tree, so an ancestor found in three other trees has four
            // paths.
            result.CommonAncestors = aggregateByPid.Values
                .OrderByDescending(a => a.PathsByMatch.Count)
                .ThenBy(a => a.Ancestor.Generation)
                .ThenBy(a => a.Ancestor.DisplayName)
                .ToList();

            return result;
        }

        /// <summary>
        /// Builds the line from an Ahnentafel number down to the root by repeated halving, since
        /// the child of number n is n / 2. For RelId 13 it visits 13, 6, 3 and 1 with
        /// GenerationsFromAncestor 0 to 3, so the ancestor comes first and the root last.
        /// </summary>
        private static List<PathStep> BuildDescentPath(
            long ancestorRelId,
            Dictionary<long, TreePerson> relidLookup)
        {
            var path = new List<PathStep>();
            if (ancestorRelId <= 0)
                return path;

            long current = ancestorRelId;
            int gen = 0;
            while (current >= 1)
            {
                // Numbers missing from the lookup are skipped, but gen still advances, so each
                // step keeps its true distance from the ancestor.
                if (relidLookup.TryGetValue(current, out var p))
                {
                    path.Add(new PathStep
                    {
                        Person = p,
                        GenerationsFromAncestor = gen
                    });
                }

                if (current == 1)
                    break;

                current /= 2;
                gen++;
            }

            return path;
        }

        /// <summary>
        /// Builds the same ancestor-to-root path for trees without Ahnentafel numbers, using father
        /// and mother links. A person who is nobody's parent becomes the root. A breadth-first
        /// search climbs through parents from that root, and the route is then read back from the
        /// ancestor.
        /// </summary>
        private static List<PathStep> BuildDescentPathViaParentLinks(
            string ancestorPersonId,
            Dictionary<string, TreePerson> personLookup)
        {
            // An empty lookup or ancestor ID gives an empty path. This check also ensures that the
            // First() call below has a person to return.
            if (string.IsNullOrEmpty(ancestorPersonId) || personLookup.Count == 0)
                return new List<PathStep>();

            var allParentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in personLookup.Values)
            {
                if (!string.IsNullOrEmpty(p.FatherId)) allParentIds.Add(p.FatherId);
                if (!string.IsNullOrEmpty(p.MotherId)) allParentIds.Add(p.MotherId);
            }

            string rootPid = null;
            // The first person in lookup order who is not listed as anyone's parent becomes the
            // root. When several people qualify, such as siblings or unlinked rows, only
            // enumeration order decides.
            foreach (var p in personLookup.Values)
            {
                if (!allParentIds.Contains(p.PersonId))
                {
                    rootPid = p.PersonId;
                    break;
                }
            }

            if (rootPid == null)
            {
                // No root found (possible cycle); pick first person as fallback.
                rootPid = personLookup.Values.First().PersonId;
            }

            // BFS from root to ancestor, tracking parent -> child edges.
            var childOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // childOf maps each parent to the child through which the search first reached it.
            // Breadth-first order makes that the route with the fewest generations.
            var queue = new Queue<string>();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            queue.Enqueue(rootPid);
            visited.Add(rootPid);

            while (queue.Count > 0)
            {
                string pid = queue.Dequeue();
                if (string.Equals(pid, ancestorPersonId, StringComparison.OrdinalIgnoreCase))
                    break;

                if (personLookup.TryGetValue(pid, out var person))
                {
                    // Only parents present in the lookup are followed, and visited.Add returns
                    // false for people already seen, so loops in the parent links cannot keep the
                    // search running.
                    if (!string.IsNullOrEmpty(person.FatherId) &&
                        personLookup.ContainsKey(person.FatherId) &&
                        visited.Add(person.FatherId))
                    {
                        childOf[person.FatherId] = pid;
                        queue.Enqueue(person.FatherId);
                    }
                    if (!string.IsNullOrEmpty(person.MotherId) &&
                        personLookup.ContainsKey(person.MotherId) &&
                        visited.Add(person.MotherId))
                    {
                        childOf[person.MotherId] = pid;
                        queue.Enqueue(person.MotherId);
                    }
                }
            }

            // Walk from ancestor up to root using childOf.
            var path = new List<PathStep>();
            string current = ancestorPersonId;
            int gen = 0;

            // If the ancestor ID is not in the lookup, the path is empty. If the search never
            // reached it, childOf has no entry, and the path holds just the ancestor at generation
            // 0.
            while (current != null && personLookup.TryGetValue(current, out var person))
            {
                path.Add(new PathStep { Person = person, GenerationsFromAncestor = gen });

                if (string.Equals(current, rootPid, StringComparison.OrdinalIgnoreCase))
                    break;

                if (!childOf.TryGetValue(current, out string child))
                    break;

                current = child;
                gen++;
            }

            return path;
        }

        /// <summary>
        /// Runs the multi-tree levels in order against one shared set of claimed IDs, then hands
        /// every matched group to BuildMrcaResults. Each group maps every tree key to one person.
        /// </summary>
        private static List<CommonAncestorResult> CompareByNameMatch(
            Dictionary<string, Dictionary<string, TreePerson>> personLookups,
            Dictionary<string, Dictionary<long, TreePerson>> relidLookups,
            Dictionary<string, bool> hasAhnentafel,
            List<string> matchGuids,
            List<string> diag,
            int matchLevel)
        {
            // Group non-root persons by match
            var personsPerTree = new Dictionary<string, List<TreePerson>>();
            // Each tree's RelId 1 person is left out, so the roots are never offered as
            // candidates.
            foreach (var mg in matchGuids)
                personsPerTree[mg] = personLookups[mg].Values.Where(p => p.RelId != 1).ToList();

            // Track already-matched PIDs to avoid duplicate results
            var alreadyMatched = new Dictionary<string, HashSet<string>>();
            foreach (var mg in matchGuids)
                alreadyMatched[mg] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var allMatched = new List<Dictionary<string, TreePerson>>(); // each = one ancestor across N trees

            // Level 1: match on full display name + birth date
            diag.Add("  Level 1: Exact full name + birth date matching...");
            // Level 1 runs for every matchLevel, including 0 or below, unlike ComparePairwise,
            // which returns nothing in that case.
            var l1 = RunNameMatchPass(personsPerTree, matchGuids, alreadyMatched, diag, NameKeyMode.ExactFullName, personLookups);
            allMatched.AddRange(l1);
            diag.Add($"  Level 1 found: {l1.Count} match(es)");

            if (matchLevel >= 2)
            {
                // Level 2: match on first name + birth date
                diag.Add("  Level 2: First-name + birth date matching...");
                var l2 = RunNameMatchPass(personsPerTree, matchGuids, alreadyMatched, diag, NameKeyMode.FirstNameOnly, personLookups);
                allMatched.AddRange(l2);
                diag.Add($"  Level 2 found: {l2.Count} match(es)");
            }

            if (matchLevel >= 3)
            {
                // Level 3: match on first initial + birth date (loosest, for poorly named trees)
                diag.Add("  Level 3: Initial + birth date matching...");
                var l3 = RunNameMatchPass(personsPerTree, matchGuids, alreadyMatched, diag, NameKeyMode.InitialOnly, personLookups);
                allMatched.AddRange(l3);
                diag.Add($"  Level 3 found: {l3.Count} match(es)");

                // Level 4: cross-surname matching for maiden/married name discrepancies.
                // Same given name + birth year where surnames DIFFER (e.g. one tree has
                // the maiden surname, the other has the married surname).
                diag.Add("  Level 4: cross-surname (maiden/married) — given name + birth year only...");
                // Level 4 runs only together with level 3, and it sees just the people that no
                // earlier level claimed.
                var l4 = RunCrossSurnameMatchPass(personsPerTree, matchGuids, alreadyMatched, diag, personLookups);
                allMatched.AddRange(l4);
                diag.Add($"  Level 4 found: {l4.Count} match(es) (maiden/married candidates)");
            }

            diag.Add($"  Total matched ancestors (levels 1-{(matchLevel >= 3 ? "4" : matchLevel.ToString())}): {allMatched.Count}");

            if (allMatched.Count == 0)
                return new List<CommonAncestorResult>();

            return BuildMrcaResults(allMatched, personLookups, relidLookups, hasAhnentafel, matchGuids, diag);
        }

        /// <summary>
        /// One matching level for all trees. Each tree's unclaimed people are grouped by name key,
        /// and only keys present in every tree are kept. Each remaining key is resolved to at most
        /// one person per tree.
        /// </summary>
        private static List<Dictionary<string, TreePerson>> RunNameMatchPass(
            Dictionary<string, List<TreePerson>> personsPerTree,
            List<string> matchGuids,
            Dictionary<string, HashSet<string>> alreadyMatched,
            List<string> diag,
            NameKeyMode mode,
            Dictionary<string, Dictionary<string, TreePerson>> personLookups = null)
        {
            // Build indexes: nameKey -> list of persons for each match
            var indexes = new Dictionary<string, Dictionary<string, List<TreePerson>>>();
            foreach (var mg in matchGuids)
            {
                var index = new Dictionary<string, List<TreePerson>>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in personsPerTree[mg])
                {
                    if (alreadyMatched[mg].Contains(p.PersonId))
                        continue;
                    // Names that MakeNameKey cannot key, such as single words or (UNKNOWN), take
                    // no part in this level.
                    string key = MakeNameKey(p.DisplayName, mode);
                    if (key == null) continue;
                    if (!index.TryGetValue(key, out var list)) { list = new List<TreePerson>(); index[key] = list; }
                    list.Add(p);
                }
                indexes[mg] = index;
            }

            // Intersect keys across all matches
            IEnumerable<string> matchingKeys = indexes[matchGuids[0]].Keys;
            // Each Intersect keeps the order of the first tree's keys, so keys are resolved in
            // that tree's insertion order.
            for (int i = 1; i < matchGuids.Count; i++)
                matchingKeys = matchingKeys.Intersect(indexes[matchGuids[i]].Keys, StringComparer.OrdinalIgnoreCase);

            var keyList = matchingKeys.ToList();
            if (keyList.Count == 0)
                return new List<Dictionary<string, TreePerson>>();

            var results = new List<Dictionary<string, TreePerson>>();

            foreach (var key in keyList)
            {
                var candidatesPerTree = matchGuids.Select(mg => indexes[mg][key]).ToList();

                var resolved = ResolveNameMatch(candidatesPerTree, matchGuids, diag, personLookups);
                if (resolved != null)
                {
                    results.Add(resolved);
                    // A person has at most one key per mode, so claiming them here only affects
                    // the later levels, which skip claimed IDs when building their indexes.
                    foreach (var mg in matchGuids)
                        alreadyMatched[mg].Add(resolved[mg].PersonId);
                }
            }

            return results;
        }

        // Cross-surname matching pass: pairs persons with DIFFERENT surnames
        // whose given names canonicalize to the same key (via NicknameMap) and whose
        // birth years fall into the same three-year bucket. Catches maiden/married
        // name discrepancies between trees.
        private static List<Dictionary<string, TreePerson>> RunCrossSurnameMatchPass(
            Dictionary<string, List<TreePerson>> personsPerTree,
            List<string> matchGuids,
            Dictionary<string, HashSet<string>> alreadyMatched,
            List<string> diag,
            Dictionary<string, Dictionary<string, TreePerson>> personLookups = null)
        {
            // Build indexes by GivenName|BirthYear (no surname)
            var indexes = new Dictionary<string, Dictionary<string, List<TreePerson>>>();
            foreach (var mg in matchGuids)
            {
                var index = new Dictionary<string, List<TreePerson>>(StringComparer.OrdinalIgnoreCase);
                // Per-tree lookups let keys use birth years estimated from children. Without them,
                // only the recorded display years count.
                var personLookup = personLookups != null ? personLookups.GetValueOrDefault(mg) : null;
                foreach (var p in personsPerTree[mg])
                {
                    if (alreadyMatched[mg].Contains(p.PersonId))
                        continue;
                    string key = MakeCrossSurnameKey(p, personLookup);
                    if (key == null) continue;
                    if (!index.TryGetValue(key, out var list)) { list = new List<TreePerson>(); index[key] = list; }
                    list.Add(p);
                }
                indexes[mg] = index;
            }

            // Intersect across all matches
            IEnumerable<string> matchingKeys = indexes[matchGuids[0]].Keys;
            for (int i = 1; i < matchGuids.Count; i++)
                matchingKeys = matchingKeys.Intersect(indexes[matchGuids[i]].Keys, StringComparer.OrdinalIgnoreCase);

            var keyList = matchingKeys.ToList();
            if (keyList.Count == 0)
                return new List<Dictionary<string, TreePerson>>();

            var results = new List<Dictionary<string, TreePerson>>();

            foreach (var key in keyList)
            {
                var candidatesPerTree = matchGuids.Select(mg => indexes[mg][key]).ToList();

                // A group is accepted only when the surnames do not all agree. Same-surname groups
                // are dropped here, and their people stay unclaimed.
                var resolved = ResolveNameMatch(candidatesPerTree, matchGuids, diag, personLookups);
                if (resolved != null && !SurnamesAllAgree(resolved, matchGuids))
                {
                    results.Add(resolved);
                    foreach (var mg in matchGuids)
                        alreadyMatched[mg].Add(resolved[mg].PersonId);
                    diag.Add($"    Cross-surname match: key={key}, surnames=" +
                        string.Join(" / ", matchGuids.Select(mg => GetSurname(resolved[mg].DisplayName))));
                }
            }

            return results;
        }

        /// <summary>
        /// Builds the level 4 key from the normalized first word and a three-year birth bucket.
        /// Returns null when the name has fewer than two words, is (UNKNOWN), or has no birth year
        /// that can be found.
        /// </summary>
        private static string MakeCrossSurnameKey(TreePerson p, Dictionary<string, TreePerson> lookup)
        {
            string name = (p.DisplayName ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(name) || name == "(UNKNOWN)")
                return null;

            var tokens = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2)
                return null;

            string firstName = NicknameMap.Normalize(tokens[0]);
            // When a lookup is given, a year estimated from the earliest child is also accepted.
            int birthYear = lookup != null ? GetEffectiveBirthYear(p, lookup) : ExtractBirthYear(p.DisplayYears);
            if (birthYear <= 0)
                return null;

            // Bucket = year / 3. Surname intentionally
            // excluded — that's what makes this a cross-surname match.
            int yearBucket = birthYear / 3;
            // Integer division puts 1848, 1849 and 1850 in bucket 616 and 1851 in bucket 617. Two
            // people a year apart can therefore land in different buckets and never share a key.
            return $"{firstName}|{yearBucket}";
        }

        /// <summary>
        /// Returns true only when every tree's person has a non-empty surname and all of them are
        /// equal ignoring case. Any missing surname counts as disagreement.
        /// </summary>
        private static bool SurnamesAllAgree(Dictionary<string, TreePerson> matched, List<string> matchGuids)
        {
            string firstSurname = null;
            foreach (var mg in matchGuids)
            {
                var p = matched[mg];
                string surname = GetSurname(p.DisplayName);
                if (string.IsNullOrEmpty(surname))
                    return false;
                if (firstSurname == null)
                    firstSurname = surname;
                else if (!string.Equals(firstSurname, surname, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return firstSurname != null;
        }

        /// <summary>
        /// Takes the last whitespace-separated word, uppercased. Whitespace-only or one-word names
        /// give an empty string. The word is used as written, without SurnameVariantMap.
        /// </summary>
        private static string GetSurname(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                return string.Empty;
            var tokens = displayName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2)
                return string.Empty;
            return tokens[tokens.Length - 1].ToUpperInvariant();
        }

        // Deduplicates name-matched ancestors to MRCA level and constructs output.
        // Turns a flat list of "X is in tree A at RelId N, matched to X in tree B at
        // RelId M" into proper CommonAncestorResult objects with descent paths.
        private static List<CommonAncestorResult> BuildMrcaResults(
            List<Dictionary<string, TreePerson>> matchedAncestors,
            Dictionary<string, Dictionary<string, TreePerson>> personLookups,
            Dictionary<string, Dictionary<long, TreePerson>> relidLookups,
            Dictionary<string, bool> hasAhnentafel,
            List<string> matchGuids,
            List<string> diag)
        {
            // Identify which ancestors have a descendant also matched (not to be MRCA)
            var ancestorRelids = new Dictionary<string, HashSet<long>>();
            // For each tree, holds the Ahnentafel numbers above 1 of every matched group, used to
            // spot groups that sit behind another matched person.
            foreach (var mg in matchGuids)
            {
                ancestorRelids[mg] = new HashSet<long>(
                    matchedAncestors.Where(ma => ma[mg].RelId > 1)
                                    .Select(ma => ma[mg].RelId));
            }

            var mrcaOnly = new List<Dictionary<string, TreePerson>>();
            foreach (var ma in matchedAncestors)
            {
                // Stays true, keeping the group, unless some tree shows another matched person
                // between this one and the root.
                bool hasDescendantMatch = true;
                foreach (var mg in matchGuids)
                {
                    long relid = ma[mg].RelId;
                    // A tree where this person has no number above 1 gives no evidence either way.
                    if (relid <= 1) continue;
                    // Walks toward the root by halving. In a tree where the group sits at 9, the
                    // check visits 4 and 2, and a matched group at either of them drops this one.
                    for (long ancestor = relid / 2; ancestor > 1; ancestor /= 2)
                    {
                        if (ancestorRelids[mg].Contains(ancestor))
                        {
                            hasDescendantMatch = false;
                            break;
                        }
                    }
                    if (!hasDescendantMatch)
                        break;
                }

                if (hasDescendantMatch)
                    mrcaOnly.Add(ma);
            }

            diag.Add($"  MRCAs: {mrcaOnly.Count}, deeper ancestors: {matchedAncestors.Count - mrcaOnly.Count}");

            // Build output
            var output = new List<CommonAncestorResult>();

            foreach (var ma in mrcaOnly)
            {
                var ref0 = ma[matchGuids[0]];
                // Generation is always recomputed here and written onto the first tree's person,
                // which stands for the group. RelId 6 gives floor(log2 6) = 2, and a missing RelId
                // gives 0.
                int gen = ref0.RelId > 0 ? (int)Math.Floor(Math.Log(ref0.RelId, 2)) : 0;
                ref0.Generation = gen;

                var ancResult = new CommonAncestorResult
                {
                    Ancestor = ref0,
                    IsMRCA = true
                };

                // Build descent paths per match
                foreach (var mg in matchGuids)
                {
                    var p = ma[mg];
                    // A numbered tree uses halving only when this person has a positive RelId.
                    // Otherwise the path comes from parent links.
                    if (hasAhnentafel[mg] && p.RelId > 0)
                    {
                        ancResult.PathsByMatch[mg] = BuildDescentPath(p.RelId, relidLookups[mg]);
                    }
                    else
                    {
                        ancResult.PathsByMatch[mg] = BuildDescentPathViaParentLinks(
                            p.PersonId, personLookups[mg]);
                    }
                }

                output.Add(ancResult);

                string relidSummary = string.Join(", ", matchGuids.Select(mg =>
                    $"{mg.Substring(0, Math.Min(8, mg.Length))}...:relid={ma[mg].RelId}"));
                diag.Add($"  MRCA \"{ref0.DisplayName}\" ({relidSummary}) gen={gen}");
            }

            if (output.Count > 0)
            {
                diag.Add("");
                diag.Add("Matched via name similarity across separate trees.");
            }

            return output;
        }

        /// <summary>
        /// Given a list of person candidates per tree (all sharing the same key),
        /// pick the best match or return null.
        /// </summary>
        private static Dictionary<string, TreePerson> ResolveNameMatch(
            List<List<TreePerson>> candidatesPerTree,
            List<string> matchGuids,
            List<string> diag,
            Dictionary<string, Dictionary<string, TreePerson>> personLookups = null)
        {
            // If any tree has no candidates, the ancestor doesn't exist in all trees
            if (candidatesPerTree.Any(c => c.Count == 0))
                return null;

            // Holds the chosen person for each tree key. One of the two branches below fills it,
            // and it is then checked as a whole.
            Dictionary<string, TreePerson> result2;

            // All trees have exactly 1 candidate with this key — likely same person
            if (candidatesPerTree.All(c => c.Count == 1))
            {
                // When every tree offers exactly one person, they are paired directly, and only
                // the final year check can reject them.
                result2 = new Dictionary<string, TreePerson>();
                for (int i = 0; i < matchGuids.Count; i++)
                    result2[matchGuids[i]] = candidatesPerTree[i][0];
            }
            else
            {
                // Multiple candidates per tree — pick the candidate in tree 0 with a
                // birth year, then find the candidate in each other tree closest in birth year.

                TreePerson bestInTree0 = candidatesPerTree[0][0];
                int ref0year = 0;
                var lookup0 = personLookups != null ? personLookups.GetValueOrDefault(matchGuids[0]) : null;
                // Tree 0's choice is the first candidate in list order with a known or estimated
                // birth year, not the one closest to the other trees. If none is dated, it stays
                // the first candidate and ref0year stays 0.
                foreach (var c in candidatesPerTree[0])
                {
                    int y = lookup0 != null ? GetEffectiveBirthYear(c, lookup0) : ExtractBirthYear(c.DisplayYears);
                    if (y > 0)
                    {
                        bestInTree0 = c;
                        ref0year = y;
                        break;
                    }
                }

                result2 = new Dictionary<string, TreePerson>();
                result2[matchGuids[0]] = bestInTree0;

                for (int t = 1; t < matchGuids.Count; t++)
                {
                    var candidates = candidatesPerTree[t];
                    // A lone candidate is taken here without comparing years; the final check
                    // covers it.
                    if (candidates.Count == 1)
                    {
                        result2[matchGuids[t]] = candidates[0];
                        continue;
                    }

                    var lookupT = personLookups != null ? personLookups.GetValueOrDefault(matchGuids[t]) : null;
                    TreePerson best = null;
                    int bestDiff = int.MaxValue;
                    foreach (var c in candidates)
                    {
                        int y = lookupT != null ? GetEffectiveBirthYear(c, lookupT) : ExtractBirthYear(c.DisplayYears);
                        // With ref0year at 0 no candidate is scored, best stays null, and the
                        // group is rejected.
                        if (ref0year > 0 && y > 0)
                        {
                            int diff = Math.Abs(ref0year - y);
                            if (diff < bestDiff)
                            {
                                bestDiff = diff;
                                best = c;
                            }
                        }
                    }

                    // The limit of 3 here is fixed even when a year was estimated from children. A
                    // closest year of 1854 against 1850 rejects the group.
                    if (best != null && bestDiff <= 3)
                    {
                        result2[matchGuids[t]] = best;
                    }
                    else
                    {
                        return null; // ambiguous — couldn't pick
                    }
                }
            }

            // Post-assignment: verify all resolved people have compatible birth years.
            var resolvedBirthYears = new List<(int birthYear, bool isFallback)>();
            // Only positive years are collected, so people with no year at all cannot make the
            // group fail.
            for (int i = 0; i < matchGuids.Count; i++)
            {
                var tp = result2[matchGuids[i]];
                var idxI = personLookups != null ? personLookups.GetValueOrDefault(matchGuids[i]) : null;
                // Without lookups, only the recorded display years count, and none is flagged as
                // estimated.
                var yi = idxI != null ? GetEffectiveBirthYearWithFlag(tp, idxI) : (birthYear: ExtractBirthYear(tp.DisplayYears), isFallback: false);
                if (yi.birthYear > 0)
                    resolvedBirthYears.Add(yi);
            }
            // Every pair of chosen people is compared, not just pairs with tree 0, so one outlying
            // year among three trees is enough to reject the group.
            if (resolvedBirthYears.Count >= 2)
            {
                for (int i = 0; i < resolvedBirthYears.Count - 1; i++)
                {
                    for (int j = i + 1; j < resolvedBirthYears.Count; j++)
                    {
                        if (!AreBirthYearsCompatible(resolvedBirthYears[i], resolvedBirthYears[j]))
                            return null;
                    }
                }
            }

            return result2;
        }

        /// <summary>
        /// Public helper that turns a display name into the lookup key for one matching level, or
        /// returns null when the name cannot be keyed. Names are uppercased first.
        /// </summary>
        public static string MakeNameKey(
            string displayName,
            NameKeyMode mode)
        {
            string name = displayName?.Trim().ToUpperInvariant() ?? "";
            if (string.IsNullOrEmpty(name) || name == "(UNKNOWN)")
                return null;

            var tokens = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) return null;

            // Surname = last token that contains at least one letter.
            // Trailing tokens like "1585" or "/1707" are years/date fragments.
            int surnameIndex = tokens.Length - 1;
            // Trailing words with no letter are dropped before the surname is picked, so JOHN
            // SMITH 1850 keeps JOHN SMITH. Only trailing words are removed; letterless words in
            // the middle stay.
            while (surnameIndex >= 0 && !ContainsLetter(tokens[surnameIndex]))
                surnameIndex--;

            if (surnameIndex < 0) return null;

            // Trim years from the full-name array too
            string[] nameTokens = surnameIndex == tokens.Length - 1
                ? tokens
                : tokens.Take(surnameIndex + 1).ToArray();
            if (nameTokens.Length < 2) return null;

            string surname = nameTokens[nameTokens.Length - 1];
            // A literal UNKNOWN as the first or last remaining word also rules out a key.
            if (surname == "UNKNOWN" || nameTokens[0] == "UNKNOWN") return null;

            surname = SurnameVariantMap.Canonicalize(surname);

            string nickFirst = NicknameMap.Normalize(nameTokens[0]);

            // For JOHN HENRY SMITH, ExactFullName gives the canonical surname, a bar, the
            // normalized first name and then HENRY as written. FirstNameOnly drops HENRY.
            // InitialOnly keeps only J, the raw first letter without nickname mapping.
            return mode switch
            {
                NameKeyMode.ExactFullName =>
                    surname + "|" + nickFirst +
                    (nameTokens.Length > 2 ? " " + string.Join(" ", nameTokens.Skip(1).Take(nameTokens.Length - 2)) : string.Empty),

                NameKeyMode.FirstNameOnly =>
                    surname + "|" + nickFirst,

                NameKeyMode.InitialOnly =>
                    surname + "|" + nameTokens[0].Substring(0, 1),

                _ => null
            };
        }

        private static bool ContainsLetter(string token)
        {
            for (int i = 0; i < token.Length; i++)
                if (char.IsLetter(token[i]))
                    return true;
            return false;
        }

        // Birth year with flag indicating whether it's a fallback (inferred from children).
        // When isFallback is true, compatibility tolerance should be wider (±30) because
        // the year is only estimated from the earliest child's birth year.
        private static (int birthYear, bool isFallback) GetEffectiveBirthYearWithFlag(
            TreePerson person, Dictionary<string, TreePerson> personLookup)
        {
            int yearFromPerson = ExtractBirthYear(person.DisplayYears);
            if (yearFromPerson > 0)
                return (yearFromPerson, false);

            // Otherwise every person in the lookup is scanned for those naming this person as
            // father or mother, so each call makes one full pass over the tree.
            int earliestChildYear = int.MaxValue;
            foreach (var p in personLookup.Values)
            {
                if ((!string.IsNullOrEmpty(p.FatherId) && string.Equals(p.FatherId, person.PersonId, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(p.MotherId) && string.Equals(p.MotherId, person.PersonId, StringComparison.OrdinalIgnoreCase)))
                {
                    int childYear = ExtractBirthYear(p.DisplayYears);
                    if (childYear > 0 && childYear < earliestChildYear)
                        earliestChildYear = childYear;
                }
            }

            // If no child has a usable year, the sentinel stays in place and the method yields 0,
            // meaning unknown.
            if (earliestChildYear >= int.MaxValue)
                return (0, false);

            // The estimate is fifteen years before the earliest child, so children born 1872 and
            // 1875 give 1857.
            return (earliestChildYear - 15, true);
        }

        private static int GetEffectiveBirthYear(
            TreePerson person, Dictionary<string, TreePerson> personLookup)
        {
            return GetEffectiveBirthYearWithFlag(person, personLookup).birthYear;
        }

        private static bool AreBirthYearsCompatible((int birthYear, bool isFallback) a, (int birthYear, bool isFallback) b)
        {
            if (a.birthYear <= 0 || b.birthYear <= 0)
                return true;
            // When either year is inferred from children (fallback), use a wider
            // tolerance because the inferred year is only approximate.
            int tolerance = (a.isFallback || b.isFallback) ? 30 : 3;
            // For example, 1850 and 1853 pass at the default tolerance, while 1850 and 1860 pass
            // only when one side is estimated. An unknown year on either side never blocks a
            // match.
            return Math.Abs(a.birthYear - b.birthYear) <= tolerance;
        }

        /// <summary>
        /// Public helper returning the first plausible four-digit year in display text, or 0 when
        /// there is none.
        /// </summary>
        public static int ExtractBirthYear(string displayYears)
        {
            if (string.IsNullOrEmpty(displayYears))
                return 0;

            // "d. 1900" or "d.1900" is a death year, not a birth year
            if (displayYears.TrimStart().StartsWith("d.", StringComparison.OrdinalIgnoreCase))
                return 0;

            // Scans every position for four consecutive digits and stops at the first run inside
            // 1000 to 2100, inclusive. Text such as 1850-1920 returns 1850, while a run like 0999
            // fails the range and the scan moves on by one character.
            for (int i = 0; i <= displayYears.Length - 4; i++)
            {
                if (char.IsDigit(displayYears[i]) && char.IsDigit(displayYears[i + 1])
                    && char.IsDigit(displayYears[i + 2]) && char.IsDigit(displayYears[i + 3]))
                {
                    if (int.TryParse(displayYears.Substring(i, 4), out int year) && year >= 1000 && year <= 2100)
                        return year;
                }
            }
            return 0;
        }

        /// <summary>
        /// Name key granularity used by MakeNameKey for levels 1 to 3. The cross-surname level
        /// builds its own key and has no mode here.
        /// </summary>
        public enum NameKeyMode
        {
            ExactFullName,
            FirstNameOnly,
            InitialOnly
        }
    }
}
