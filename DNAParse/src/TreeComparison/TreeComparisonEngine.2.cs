/*
 * Finds the common ancestors shared by the family trees of several matches, each given as a flat
 * list of TreePerson rows keyed by match id. Compare first indexes every tree by PersonId and by
 * Ahnentafel RelId. It then intersects PersonIds across all trees and drops common persons who are
 * parents of other common persons, leaving the most recent ones. If no PersonId is shared, it
 * falls back to tiered name keys that get looser at each level, with birth years used to settle
 * ties. For every surviving ancestor it builds one descent path per tree, and it writes progress
 * lines to the result's diagnostic list throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DNAParse.TreeComparison
{
    public static class TreeComparisonEngine
    {
        /// <summary>
        /// matchLevel: 1=exact name+date, 2=first name+date (default), 3=initial+date
        /// </summary>
        public static TreeComparisonResult Compare(
            Dictionary<string, List<TreePerson>> treesByMatch,
            int matchLevel = 2)
        {
            // Both branches sort results by Generation and then DisplayName, and both report
            // failure through ErrorMessage rather than by throwing. DiagnosticLines fills up even
            // on the error paths after the two-tree check.
            TreeComparisonResult result = new();
            List<string> diag = result.DiagnosticLines;

            // With fewer than two trees there is nothing to compare, so the result comes back with
            // an error message and no diagnostics.
            if (treesByMatch.Count < 2)
            {
                result.ErrorMessage = "At least two matches with tree data are required for comparison.";
                return result;
            }

            AppendCompareHeader(diag, treesByMatch.Count);

            // Each of the three tables is keyed by match id and filled once by
            // BuildPersonLookupTables; every later step reads from them instead of the raw lists.
            Dictionary<string, Dictionary<string, TreePerson>> personLookups = new();
            Dictionary<string, Dictionary<long, TreePerson>> relidLookups = new();
            Dictionary<string, bool> hasAhnentafel = new();

            BuildPersonLookupTables(treesByMatch, personLookups, relidLookups, hasAhnentafel, diag);

            List<string> matchGuids = personLookups.Keys.ToList();

            // The intersection is folded lazily tree by tree. For example, PersonIds {A,B,C},
            // {B,C,D} and {C,B} reduce to {B,C}, and case differences such as "b" and "B" count as
            // the same id.
            IEnumerable<string> intersection = personLookups[matchGuids[0]].Keys;
            for (int i = 1; i < matchGuids.Count; i++)
            {
                intersection = intersection.Intersect(personLookups[matchGuids[i]].Keys, StringComparer.OrdinalIgnoreCase);
            }

            // Materialising the set once stops the deferred Intersect chain from being
            // re-evaluated on every Contains and enumeration below.
            HashSet<string> commonPersonIds = new(intersection, StringComparer.OrdinalIgnoreCase);

            diag.Add("");
            diag.Add($"PersonId intersection (case-insensitive): {commonPersonIds.Count} common person(s)");

            if (commonPersonIds.Count > 0)
            {
                DiagnoseCommonPersonIdExamples(diag, personLookups, matchGuids, commonPersonIds);
            }

            // Separate trees normally share no PersonIds, so in that case the name-and-birth-year
            // fallback is the only way to pair people, and its outcome decides the result.
            if (commonPersonIds.Count == 0)
            {
                diag.Add("");
                diag.Add("PersonId intersection empty — trying name + date matching (separate trees)...");

                List<CommonAncestorResult> nameMatches = CompareByNameMatch(personLookups, relidLookups, hasAhnentafel, matchGuids, diag, matchLevel);
                if (nameMatches.Count > 0)
                {
                    result.CommonAncestors = nameMatches
                        .OrderBy((CommonAncestorResult a) => a.Ancestor.Generation)
                        .ThenBy((CommonAncestorResult a) => a.Ancestor.DisplayName)
                        .ToList();
                    return result;
                }

                diag.Add("Name matching found no common ancestors.");
                result.ErrorMessage = "No common ancestors found between these matches' family trees.";
                return result;
            }

            // Only the first tree's parent links are consulted, because every common PersonId is
            // guaranteed to exist there.
            HashSet<string> ancestorOfCommon = FindAncestorsOfCommonPersons(
                personLookups[matchGuids[0]], commonPersonIds);

            DiagnoseMrcaExclusionStep(diag, personLookups, matchGuids, commonPersonIds, ancestorOfCommon);

            List<CommonAncestorResult> commonAncestors = BuildCommonAncestorResultsFromPersonIds(
                personLookups,
                relidLookups,
                hasAhnentafel,
                matchGuids,
                commonPersonIds,
                ancestorOfCommon);

            // An empty list here means every common person was flagged as a parent of another
            // common person.
            if (commonAncestors.Count == 0)
            {
                result.ErrorMessage = "No most recent common ancestors found between these matches' family trees.";
                return result;
            }

            result.CommonAncestors = commonAncestors
                .OrderBy((CommonAncestorResult a) => a.Ancestor.Generation)
                .ThenBy((CommonAncestorResult a) => a.Ancestor.DisplayName)
                .ToList();

            return result;
        }

        private static void AppendCompareHeader(List<string> diag, int matchCount)
        {
            diag.Add("=== Tree Comparison Debug ===");
            diag.Add($"Comparing {matchCount} match trees");
        }

        /// <summary>
        /// Fills one PersonId table and one RelId table per match and records whether that tree
        /// carries any positive RelId. It also logs a six-row sample ordered by RelId.
        /// </summary>
        private static void BuildPersonLookupTables(
            Dictionary<string, List<TreePerson>> treesByMatch,
            Dictionary<string, Dictionary<string, TreePerson>> personLookups,
            Dictionary<string, Dictionary<long, TreePerson>> relidLookups,
            Dictionary<string, bool> hasAhnentafel,
            List<string> diag)
        {
            foreach (KeyValuePair<string, List<TreePerson>> entry in treesByMatch)
            {
                string matchGuid = entry.Key;
                List<TreePerson> persons = entry.Value;
                Dictionary<string, TreePerson> personLookup = new(StringComparer.OrdinalIgnoreCase);
                Dictionary<long, TreePerson> relidLookup = new();
                bool hasRelid = false;
                int emptyPersonIdCount = 0;

                foreach (TreePerson person in persons)
                {
                    // Rows without a PersonId are only counted. They never reach either table,
                    // even when they have a RelId.
                    if (string.IsNullOrEmpty(person.PersonId))
                    {
                        emptyPersonIdCount++;
                        continue;
                    }

                    // For duplicate PersonIds, compared without case, the first row is kept. The
                    // RelId table below still takes every duplicate's RelId, and a later row
                    // overwrites an earlier one with the same RelId.
                    if (!personLookup.ContainsKey(person.PersonId))
                    {
                        personLookup[person.PersonId] = person;
                    }

                    // A single positive RelId is enough to mark the whole tree as
                    // Ahnentafel-numbered, and that flag later chooses the path-building method
                    // for every person in the tree.
                    if (person.RelId > 0)
                    {
                        relidLookup[person.RelId] = person;
                        hasRelid = true;
                    }
                }

                personLookups[matchGuid] = personLookup;
                relidLookups[matchGuid] = relidLookup;
                hasAhnentafel[matchGuid] = hasRelid;

                // The root's name is taken from RelId 1 if present, otherwise from the first raw
                // row (which may lack a PersonId), otherwise the text "(no root)".
                string rootName = (relidLookup.ContainsKey(1) ? relidLookup[1] : persons.FirstOrDefault())?.DisplayName ?? "(no root)";
                diag.Add("");
                diag.Add("Match " + matchGuid.Substring(0, Math.Min(8, matchGuid.Length)) + "... (" + rootName + "):");
                diag.Add($"  Total rows: {persons.Count}, Unique personIds: {personLookup.Count}, Empty personIds: {emptyPersonIdCount}");
                diag.Add($"  Has Ahnentafel: {hasRelid}, Relid count: {relidLookup.Count}");

                // Persons without a RelId (0) sort ahead of RelId 1, so in partly numbered trees
                // the sample can skip the root.
                List<TreePerson> criticalSample = personLookup.Values.OrderBy((TreePerson p) => p.RelId).Take(6).ToList();
                foreach (TreePerson cp in criticalSample)
                {
                    string fatherStr = string.IsNullOrEmpty(cp.FatherId) ? "null" : cp.FatherId.Substring(0, Math.Min(12, cp.FatherId.Length));
                    string motherStr = string.IsNullOrEmpty(cp.MotherId) ? "null" : cp.MotherId.Substring(0, Math.Min(12, cp.MotherId.Length));
                    string pidShort = cp.PersonId.Substring(0, Math.Min(12, cp.PersonId.Length));
                    diag.Add($"  relid={cp.RelId} pid={pidShort}... \"{cp.DisplayName}\" father={fatherStr} mother={motherStr}");
                }

                if (personLookup.Count > 6)
                {
                    diag.Add($"  ... and {personLookup.Count - 6} more persons");
                }
            }
        }

        private static void DiagnoseCommonPersonIdExamples(
            List<string> diag,
            Dictionary<string, Dictionary<string, TreePerson>> personLookups,
            List<string> matchGuids,
            HashSet<string> commonPersonIds)
        {
            diag.Add("Sample common PersonIds:");
            foreach (string commonPid in commonPersonIds.Take(5))
            {
                diag.Add("  \"" + commonPid + "\"");
                foreach (string matchGuid in matchGuids)
                {
                    if (personLookups[matchGuid].TryGetValue(commonPid, out TreePerson? sample))
                    {
                        diag.Add("    Match " + matchGuid.Substring(0, Math.Min(8, matchGuid.Length)) + "...: exact key=\"" + sample.PersonId + "\"");
                    }
                }
            }
        }

        /// <summary>
        /// Marks each common person who is the father or mother of another common person. For
        /// example, with common {A,B,C}, where B is A's father and C is B's mother, the result is
        /// {B,C}, so only A is treated as a most recent common ancestor. A common person linked to
        /// another only through a non-common intermediate is not marked.
        /// </summary>
        private static HashSet<string> FindAncestorsOfCommonPersons(
            Dictionary<string, TreePerson> personLookup,
            HashSet<string> commonPersonIds)
        {
            HashSet<string> ancestorOfCommon = new(StringComparer.OrdinalIgnoreCase);
            foreach (string pid in commonPersonIds)
            {
                TreePerson person = personLookup[pid];
                // A parent is added only when it is itself common, because this set is later
                // subtracted from commonPersonIds.
                if (!string.IsNullOrEmpty(person.FatherId) && commonPersonIds.Contains(person.FatherId))
                {
                    ancestorOfCommon.Add(person.FatherId);
                }

                if (!string.IsNullOrEmpty(person.MotherId) && commonPersonIds.Contains(person.MotherId))
                {
                    ancestorOfCommon.Add(person.MotherId);
                }
            }

            return ancestorOfCommon;
        }

        private static void DiagnoseMrcaExclusionStep(
            List<string> diag,
            Dictionary<string, Dictionary<string, TreePerson>> personLookups,
            List<string> matchGuids,
            HashSet<string> commonPersonIds,
            HashSet<string> ancestorOfCommon)
        {
            diag.Add($"Ancestors with common descendants (NOT MRCA): {ancestorOfCommon.Count}");
            // The subtraction is a valid count because every id added to ancestorOfCommon came
            // from commonPersonIds.
            diag.Add($"MRCA candidates: {commonPersonIds.Count - ancestorOfCommon.Count}");

            foreach (string pid in commonPersonIds)
            {
                TreePerson sample = personLookups[matchGuids[0]][pid];
                bool isMrca = !ancestorOfCommon.Contains(pid);
                string tag = isMrca ? "MRCA" : "    ";
                string pidDisp = pid.Substring(0, Math.Min(12, pid.Length));
                diag.Add($"  {tag} pid={pidDisp}... \"{sample.DisplayName}\" gen={sample.Generation}");
            }
        }

        /// <summary>
        /// Makes one CommonAncestorResult per common PersonId not marked as an ancestor of another,
        /// with a descent path for each tree.
        /// </summary>
        private static List<CommonAncestorResult> BuildCommonAncestorResultsFromPersonIds(
            Dictionary<string, Dictionary<string, TreePerson>> personLookups,
            Dictionary<string, Dictionary<long, TreePerson>> relidLookups,
            Dictionary<string, bool> hasAhnentafel,
            List<string> matchGuids,
            HashSet<string> commonPersonIds,
            HashSet<string> ancestorOfCommon)
        {
            List<CommonAncestorResult> commonAncestors = new();
            foreach (string commonPersonId in commonPersonIds)
            {
                if (ancestorOfCommon.Contains(commonPersonId))
                {
                    continue;
                }

                // The first tree's TreePerson object stands for the ancestor. Setting its
                // Generation below changes that shared object in place.
                TreePerson anchor = personLookups[matchGuids[0]][commonPersonId];
                CommonAncestorResult ancestorResult = new()
                {
                    Ancestor = anchor,
                    IsMRCA = true
                };

                foreach (string matchGuid in matchGuids)
                {
                    TreePerson person = personLookups[matchGuid][commonPersonId];

                    List<PathStep> path;
                    // The flag applies to the whole tree, so a person with RelId 0 in a numbered
                    // tree gets an empty path from BuildDescentPath instead of a parent-link path.
                    if (hasAhnentafel[matchGuid])
                    {
                        path = BuildDescentPath(person.RelId, relidLookups[matchGuid]);
                    }
                    else
                    {
                        path = BuildDescentPathViaParentLinks(commonPersonId, personLookups[matchGuid]);
                    }

                    ancestorResult.PathsByMatch[matchGuid] = path;
                }

                // A missing generation is taken from the longest non-empty path minus one. For
                // example, paths of 4 and 3 steps give 3. If every path is empty, DefaultIfEmpty
                // makes it 0.
                if (anchor.Generation == 0 && ancestorResult.PathsByMatch.Count > 0)
                {
                    int computed = ancestorResult.PathsByMatch.Values
                        .Where((List<PathStep> p) => p.Count > 0)
                        .Select((List<PathStep> p) => p.Count - 1)
                        .DefaultIfEmpty(0)
                        .Max();
                    anchor.Generation = computed;
                }

                commonAncestors.Add(ancestorResult);
            }

            return commonAncestors;
        }

        /// <summary>
        /// Walks Ahnentafel numbers from the ancestor down to the root by halving, since the child
        /// of position n is position n/2. For example, 13 → 6 → 3 → 1 gives steps at generations 0,
        /// 1, 2, 3. A non-positive RelId gives an empty path.
        /// </summary>
        private static List<PathStep> BuildDescentPath(long ancestorRelId, Dictionary<long, TreePerson> relidLookup)
        {
            List<PathStep> path = new();
            if (ancestorRelId <= 0)
            {
                return path;
            }

            long relid = ancestorRelId;
            int genFromAncestor = 0;

            while (relid >= 1)
            {
                // Positions with no person in the table are skipped, but the generation counter
                // still advances, so the steps keep their true distance from the ancestor.
                if (relidLookup.TryGetValue(relid, out TreePerson? person))
                {
                    path.Add(new PathStep
                    {
                        Person = person,
                        GenerationsFromAncestor = genFromAncestor
                    });
                }

                // Position 1 is the root. Stopping here matters because 1 / 2 is 0, and the loop
                // condition alone would also end there.
                if (relid == 1)
                {
                    break;
                }

                relid /= 2;
                genFromAncestor++;
            }

            return path;
        }

        /// <summary>
        /// Gives the same kind of ancestor-to-root path for trees without RelIds. It picks a root,
        /// runs a breadth-first search upward through father and mother links while recording each
        /// parent's child, then walks those links back down from the ancestor. If the ancestor is
        /// never reached, the path holds only the ancestor.
        /// </summary>
        private static List<PathStep> BuildDescentPathViaParentLinks(string ancestorPersonId, Dictionary<string, TreePerson> personLookup)
        {
            if (string.IsNullOrEmpty(ancestorPersonId) || personLookup.Count == 0)
            {
                return new List<PathStep>();
            }

            // Every id that appears as someone's father or mother goes into this set, so any
            // person outside it has no child in the tree and can serve as the start of the search.
            HashSet<string> parentIds = new(StringComparer.OrdinalIgnoreCase);
            foreach (TreePerson p in personLookup.Values)
            {
                if (!string.IsNullOrEmpty(p.FatherId))
                {
                    parentIds.Add(p.FatherId);
                }

                if (!string.IsNullOrEmpty(p.MotherId))
                {
                    parentIds.Add(p.MotherId);
                }
            }

            // The first non-parent found in the table's enumeration becomes the root. If several
            // people have no children listed, only that first one is used.
            string? root = null;
            foreach (TreePerson p in personLookup.Values)
            {
                if (!parentIds.Contains(p.PersonId))
                {
                    root = p.PersonId;
                    break;
                }
            }

            // When every person is listed as someone's parent, so that no non-parent exists, the
            // first stored person becomes the root so the search can still run.
            if (root == null)
            {
                root = personLookup.Values.First().PersonId;
            }

            Dictionary<string, string> parentToChild = new(StringComparer.OrdinalIgnoreCase);
            Queue<string> queue = new();
            HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);

            // Marking the root as visited before the loop stops a parent link that leads back to
            // it from adding it to the queue again.
            queue.Enqueue(root);
            visited.Add(root);

            while (queue.Count > 0)
            {
                string current = queue.Dequeue();
                // Breadth-first order means the first time the ancestor is dequeued, the recorded
                // child links hold a shortest link path from the root to it.
                if (string.Equals(current, ancestorPersonId, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                if (!personLookup.TryGetValue(current, out TreePerson? person))
                {
                    continue;
                }

                // A parent is followed only if it exists in this tree and has not been visited.
                // visited.Add doubles as the check, which keeps each person's first-found child
                // and stops cycles.
                if (!string.IsNullOrEmpty(person.FatherId) && personLookup.ContainsKey(person.FatherId) && visited.Add(person.FatherId))
                {
                    parentToChild[person.FatherId] = current;
                    queue.Enqueue(person.FatherId);
                }

                if (!string.IsNullOrEmpty(person.MotherId) && personLookup.ContainsKey(person.MotherId) && visited.Add(person.MotherId))
                {
                    parentToChild[person.MotherId] = current;
                    queue.Enqueue(person.MotherId);
                }
            }

            // The path is read from the ancestor downward through parentToChild, so generation 0
            // is the ancestor and the last step is the root.
            List<PathStep> path = new();
            string? pathPid = ancestorPersonId;
            int gen = 0;

            while (pathPid != null && personLookup.TryGetValue(pathPid, out TreePerson? step))
            {
                path.Add(new PathStep
                {
                    Person = step,
                    GenerationsFromAncestor = gen
                });

                // Reaching the root ends the walk. The root has no entry in parentToChild, so the
                // lookup below would also stop it.
                if (string.Equals(pathPid, root, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                // If the ancestor was never reached by the search, it has no child entry and the
                // path stays at a single step.
                if (!parentToChild.TryGetValue(pathPid, out string? child))
                {
                    break;
                }

                pathPid = child;
                gen++;
            }

            return path;
        }

        // ==================== NAME-BASED MATCHING ====================

        private static List<CommonAncestorResult> CompareByNameMatch(
            Dictionary<string, Dictionary<string, TreePerson>> personLookups,
            Dictionary<string, Dictionary<long, TreePerson>> relidLookups,
            Dictionary<string, bool> hasAhnentafel,
            List<string> matchGuids,
            List<string> diag,
            int matchLevel)
        {
            // Build per-tree candidate lists, excluding each tree's root person
            Dictionary<string, List<TreePerson>> personsPerTree = new();
            foreach (string mg in matchGuids)
            {
                personsPerTree[mg] = personLookups[mg].Values.Where(p => p.RelId != 1).ToList();
            }

            // Track which PersonIds are already matched at previous levels
            Dictionary<string, HashSet<string>> alreadyMatched = new();
            foreach (string mg in matchGuids)
            {
                alreadyMatched[mg] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            List<Dictionary<string, TreePerson>> matchedAncestors = new();

            // The levels run in order and share alreadyMatched, so a person paired at a stricter
            // level cannot be paired again at a looser one. matchLevel only controls whether
            // levels 2 and 3 run, and level 1 always runs.
            diag.Add("  Level 1: Exact full name + birth date matching...");
            List<Dictionary<string, TreePerson>> level1 = RunNameMatchPass(
                personsPerTree, matchGuids, alreadyMatched, diag, NameKeyMode.ExactFullName);
            matchedAncestors.AddRange(level1);
            diag.Add($"  Level 1 found: {level1.Count} match(es)");

            // For example, the default matchLevel of 2 runs the exact-full-name and first-name
            // passes and skips the initial-only pass.
            if (matchLevel >= 2)
            {
                diag.Add("  Level 2: First-name + birth date matching...");
                List<Dictionary<string, TreePerson>> level2 = RunNameMatchPass(
                    personsPerTree, matchGuids, alreadyMatched, diag, NameKeyMode.FirstNameOnly);
                matchedAncestors.AddRange(level2);
                diag.Add($"  Level 2 found: {level2.Count} match(es)");
            }

            if (matchLevel >= 3)
            {
                diag.Add("  Level 3: Initial + birth date matching...");
                List<Dictionary<string, TreePerson>> level3 = RunNameMatchPass(
                    personsPerTree, matchGuids, alreadyMatched, diag, NameKeyMode.InitialOnly);
                matchedAncestors.AddRange(level3);
                diag.Add($"  Level 3 found: {level3.Count} match(es)");
            }

            diag.Add($"  Total matched ancestors (levels 1-{matchLevel}): {matchedAncestors.Count}");

            // Returning an empty list here tells Compare to fall through to its "no common
            // ancestors" error.
            if (matchedAncestors.Count == 0)
            {
                return new List<CommonAncestorResult>();
            }

            return BuildMrcaResults(matchedAncestors, personLookups, relidLookups, hasAhnentafel, matchGuids, diag);
        }

        /// <summary>
        /// Controls how much of the given names goes into the key. The last word is always kept as
        /// the surname.
        /// </summary>
        private enum NameKeyMode
        {
            ExactFullName,
            FirstNameOnly,
            InitialOnly
        }

        /// <summary>
        /// Runs one name-key level. Each tree's unmatched persons are indexed by key, the keys
        /// shared by every tree are kept, and each shared key is resolved to one person per tree.
        /// Every accepted person is added to alreadyMatched, and that affects only later levels,
        /// since this level's indexes are already built.
        /// </summary>
        private static List<Dictionary<string, TreePerson>> RunNameMatchPass(
            Dictionary<string, List<TreePerson>> personsPerTree,
            List<string> matchGuids,
            Dictionary<string, HashSet<string>> alreadyMatched,
            List<string> diag,
            NameKeyMode mode)
        {
            // Build name indexes per tree (excluding already matched)
            Dictionary<string, Dictionary<string, List<TreePerson>>> indexes = new();
            foreach (string mg in matchGuids)
            {
                Dictionary<string, List<TreePerson>> index = new(StringComparer.OrdinalIgnoreCase);
                foreach (TreePerson p in personsPerTree[mg])
                {
                    // People paired at an earlier level are left out of the index, so a tree whose
                    // only candidate was already used drops that key from the intersection.
                    if (alreadyMatched[mg].Contains(p.PersonId))
                    {
                        continue;
                    }

                    // Persons whose name yields no key, such as a single word, an empty name or
                    // "(UNKNOWN)", can never be name-matched at any level.
                    string? key = MakeNameKey(p.DisplayName, mode);
                    if (key == null)
                    {
                        continue;
                    }

                    if (!index.TryGetValue(key, out List<TreePerson>? candidates))
                    {
                        candidates = new List<TreePerson>();
                        index[key] = candidates;
                    }
                    candidates.Add(p);
                }
                indexes[mg] = index;
            }

            // Find name keys present in ALL trees
            IEnumerable<string> nameKeyIntersection = indexes[matchGuids[0]].Keys;
            // As with the PersonId step, a key survives only if it occurs in every tree. One tree
            // lacking it is enough to drop it.
            for (int i = 1; i < matchGuids.Count; i++)
            {
                nameKeyIntersection = nameKeyIntersection.Intersect(indexes[matchGuids[i]].Keys, StringComparer.OrdinalIgnoreCase);
            }

            List<string> commonNameKeys = nameKeyIntersection.ToList();
            if (commonNameKeys.Count == 0)
            {
                return new List<Dictionary<string, TreePerson>>();
            }

            List<Dictionary<string, TreePerson>> results = new();
            foreach (string key in commonNameKeys)
            {
                // The candidate lists are in the same order as matchGuids, and ResolveNameMatch
                // depends on that index match.
                List<List<TreePerson>> candidatesPerTree = matchGuids.Select(mg => indexes[mg][key]).ToList();

                // A null result means the birth years could not settle the ambiguity, so the key
                // is dropped at this level and its people stay free for looser levels.
                Dictionary<string, TreePerson>? resolved = ResolveNameMatch(candidatesPerTree, matchGuids, diag);
                if (resolved != null)
                {
                    results.Add(resolved);

                    // Mark as matched so lower levels skip them
                    foreach (string mg in matchGuids)
                    {
                        alreadyMatched[mg].Add(resolved[mg].PersonId);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Among name-matched ancestors, keeps those with no other matched ancestor at any
        /// descendant position in any numbered tree, then builds each one's generation and per-tree
        /// paths.
        /// </summary>
        private static List<CommonAncestorResult> BuildMrcaResults(
            List<Dictionary<string, TreePerson>> matchedAncestors,
            Dictionary<string, Dictionary<string, TreePerson>> personLookups,
            Dictionary<string, Dictionary<long, TreePerson>> relidLookups,
            Dictionary<string, bool> hasAhnentafel,
            List<string> matchGuids,
            List<string> diag)
        {
            // Find ancestors that are ancestors of other matched ancestors (not MRCA)
            Dictionary<string, HashSet<long>> allRelidsPerTree = new();
            foreach (string mg in matchGuids)
            {
                // Only RelIds above 1 are collected, because the descendant walk below stops
                // before position 1.
                allRelidsPerTree[mg] = new HashSet<long>(
                    matchedAncestors.Where(ma => ma[mg].RelId > 1)
                        .Select(ma => ma[mg].RelId));
            }

            List<Dictionary<string, TreePerson>> mrcaAncestors = new();
            foreach (Dictionary<string, TreePerson> ma in matchedAncestors)
            {
                bool isMrca = true;
                foreach (string mg in matchGuids)
                {
                    long relid = ma[mg].RelId;
                    // Trees without Ahnentafel numbers have no relid positions to check here.
                    if (!hasAhnentafel[mg])
                    {
                        continue;
                    }

                    // In a numbered tree, a matched person with RelId 0 or below has no position
                    // to check and is rejected outright as a most recent common ancestor.
                    if (relid <= 1)
                    {
                        isMrca = false;
                        break;
                    }

                    // Despite the name, halving moves toward the root, through the person's
                    // descendants. For example, with matched RelIds 6 and 13, 13 / 2 = 6 rejects
                    // 13, while 6 → 3 finds nothing and 6 is kept.
                    long parentRelid = relid / 2;
                    while (parentRelid > 1)
                    {
                        if (allRelidsPerTree[mg].Contains(parentRelid))
                        {
                            isMrca = false;
                            break;
                        }
                        parentRelid /= 2;
                    }

                    if (!isMrca)
                    {
                        break;
                    }
                }

                if (isMrca)
                {
                    mrcaAncestors.Add(ma);
                }
            }

            diag.Add($"  MRCAs: {mrcaAncestors.Count}, deeper ancestors: {matchedAncestors.Count - mrcaAncestors.Count}");

            List<CommonAncestorResult> commonAncestors = new();
            foreach (Dictionary<string, TreePerson> ma in mrcaAncestors)
            {
                TreePerson anchor = ma[matchGuids[0]];
                // The generation is the floor of log2 of the first tree's RelId, for example 13 →
                // 3 and 8 → 3, with 0 used when there is no RelId. It overwrites any earlier value
                // on that shared TreePerson.
                int anchorGen = anchor.RelId > 0
                    ? (int)Math.Floor(Math.Log(anchor.RelId, 2))
                    : 0;
                anchor.Generation = anchorGen;

                CommonAncestorResult result = new()
                {
                    Ancestor = anchor,
                    IsMRCA = true
                };

                foreach (string mg in matchGuids)
                {
                    TreePerson person = ma[mg];
                    // This check is per person, unlike the PersonId branch, so an unnumbered
                    // person in a numbered tree still gets a parent-link path.
                    if (hasAhnentafel[mg] && person.RelId > 0)
                    {
                        result.PathsByMatch[mg] = BuildDescentPath(person.RelId, relidLookups[mg]);
                    }
                    else
                    {
                        result.PathsByMatch[mg] = BuildDescentPathViaParentLinks(person.PersonId, personLookups[mg]);
                    }
                }

                commonAncestors.Add(result);

                string matchedPids = string.Join(", ",
                    matchGuids.Select(mg => $"{mg.Substring(0, Math.Min(8, mg.Length))}...:relid={ma[mg].RelId}"));
                diag.Add($"  MRCA \"{anchor.DisplayName}\" ({matchedPids}) gen={anchorGen}");
            }

            if (commonAncestors.Count > 0)
            {
                diag.Add("");
                diag.Add("Matched via name similarity across separate trees.");
            }

            return commonAncestors;
        }

        /// <summary>
        /// Resolves a name-match candidate list into one person per tree.
        /// Uses the single candidate per tree directly, otherwise birth year proximity (within 3 years).
        /// Returns null if ambiguity cannot be resolved.
        /// </summary>
        private static Dictionary<string, TreePerson> ResolveNameMatch(
            List<List<TreePerson>> candidatesPerTree,
            List<string> matchGuids,
            List<string> diag)
        {
            if (candidatesPerTree.Any((List<TreePerson> c) => c.Count == 0))
            {
                return null!;
            }

            // Single candidate per tree — direct match
            if (candidatesPerTree.All((List<TreePerson> c) => c.Count == 1))
            {
                Dictionary<string, TreePerson> direct = new();
                for (int i = 0; i < matchGuids.Count; i++)
                {
                    direct[matchGuids[i]] = candidatesPerTree[i][0];
                }
                return direct;
            }

            // Multiple candidates — disambiguate by birth year
            TreePerson refPerson = candidatesPerTree[0][0];
            // The reference is the first tree's first candidate that has a birth year. If none has
            // one, the first candidate is kept and refYear stays 0, which makes every
            // multi-candidate tree below fail.
            int refYear = 0;
            foreach (TreePerson v in candidatesPerTree[0])
            {
                int y = ExtractBirthYear(v.DisplayYears);
                if (y > 0)
                {
                    refPerson = v;
                    refYear = y;
                    break;
                }
            }

            Dictionary<string, TreePerson> resolved = new();
            resolved[matchGuids[0]] = refPerson;

            // Trees with one candidate are accepted without comparing years here. The spread check
            // after the loop is what guards them.
            for (int i = 1; i < matchGuids.Count; i++)
            {
                List<TreePerson> candidates = candidatesPerTree[i];
                if (candidates.Count == 1)
                {
                    resolved[matchGuids[i]] = candidates[0];
                    continue;
                }

                TreePerson? bestPerson = null;
                int bestDelta = int.MaxValue;

                foreach (TreePerson candidate in candidates)
                {
                    int candidateYear = ExtractBirthYear(candidate.DisplayYears);
                    // Candidates with no usable year are never chosen, so a tree whose candidates
                    // all lack years fails the match.
                    if (refYear <= 0 || candidateYear <= 0)
                    {
                        continue;
                    }

                    int delta = Math.Abs(refYear - candidateYear);
                    if (delta < bestDelta)
                    {
                        bestDelta = delta;
                        bestPerson = candidate;
                    }
                }

                // The nearest year wins, and on a tie the earlier candidate stays, because the
                // comparison is strict. For example, a reference of 1850 against 1852 and 1860
                // picks 1852 with a gap of 2, while against 1856 alone it fails with a gap of 6.
                if (bestPerson != null && bestDelta <= 3)
                {
                    resolved[matchGuids[i]] = bestPerson;
                }
                else
                {
                    return null!;
                }
            }

            // The final check covers the years actually chosen, including single candidates. For
            // example, 1850, 1852 and 1855 span 5 years and are rejected. With fewer than two
            // known years there is nothing to compare and the match stands.
            List<int> years = resolved.Values.Select((TreePerson p) => ExtractBirthYear(p.DisplayYears))
                .Where((int y) => y > 0).ToList();
            if (years.Count >= 2)
            {
                int minYear = years.Min();
                int maxYear = years.Max();
                if (maxYear - minYear > 3)
                {
                    return null!;
                }
            }

            return resolved;
        }

        /// <summary>
        /// Builds an uppercase "SURNAME|given" key from a space-separated display name whose last
        /// word is the surname. For example, "John Henry Smith" gives "SMITH|JOHN HENRY",
        /// "SMITH|JOHN" or "SMITH|J", depending on the mode.
        /// </summary>
        private static string? MakeNameKey(string displayName, NameKeyMode mode)
        {
            // Trimming and converting to uppercase with invariant rules makes keys ignore spacing
            // at the ends and letter case. A null name becomes empty and is rejected.
            string name = displayName?.Trim().ToUpperInvariant() ?? "";
            if (string.IsNullOrEmpty(name) || name == "(UNKNOWN)")
            {
                return null;
            }

            string[] parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return null;
            }

            string lastName = parts[^1];
            // A one-word name has no separate given name, so it yields no key rather than a
            // surname-only key that would pair unrelated people.
            if (parts.Length < 2)
            {
                return null;
            }

            return mode switch
            {
                NameKeyMode.ExactFullName => lastName + "|" + string.Join(" ", parts.Take(parts.Length - 1)),
                NameKeyMode.FirstNameOnly => lastName + "|" + parts[0],
                NameKeyMode.InitialOnly => lastName + "|" + parts[0].Substring(0, 1),
                _ => null
            };
        }

        /// <summary>
        /// Returns the first run of four digits that falls between 1000 and 2100, or 0 if there is
        /// none. For example, "abt 1843 - 1901" gives 1843, and "0999-1850" skips "0999" and gives
        /// 1850.
        /// </summary>
        private static int ExtractBirthYear(string displayYears)
        {
            if (string.IsNullOrEmpty(displayYears))
            {
                return 0;
            }

            // The loop bound keeps the four-character window inside the string, so strings shorter
            // than four characters return 0 without indexing.
            for (int i = 0; i <= displayYears.Length - 4; i++)
            {
                if (char.IsDigit(displayYears[i]) && char.IsDigit(displayYears[i + 1]) &&
                    char.IsDigit(displayYears[i + 2]) && char.IsDigit(displayYears[i + 3]))
                {
                    // The range check also rejects four-digit runs taken from longer numbers when
                    // they fall outside it. A run that is in range is returned even if it is part
                    // of a longer number.
                    if (int.TryParse(displayYears.Substring(i, 4), out int year) && year >= 1000 && year <= 2100)
                    {
                        return year;
                    }
                }
            }
            return 0;
        }
    }
}
