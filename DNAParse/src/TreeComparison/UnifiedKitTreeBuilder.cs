/*
 * Merges the reference tree, each match's tree and any enrichment trees into one graph of ancestor
 * nodes. Nodes are keyed by a merge key built from a first-name key and a three-year birth bucket,
 * so people recorded by several contributors collapse onto one node. Build runs the passes in a
 * fixed order: scaffold and wire each tree, fuse user aliases, auto-fuse undated parents into
 * dated namesakes, and resolve same-name pairs in adjacent buckets. It then picks roots, attaches
 * one leaf per match under its parents, and stamps descendant counts and WikiTree ids. Every
 * fusion goes through FuseNode, which rewrites Parents/Children edges and the tree's lookup maps,
 * so later passes see the merged graph; Phase logs each pass's time.
 */
using AlnoTro.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DNAParse.TreeComparison
{
    /// <summary>
    /// Holds no fields of its own; every helper reads and changes only the UnifiedKitTree passed to
    /// it, plus the maps it builds locally.
    /// </summary>
    public static class UnifiedKitTreeBuilder
    {

        /// <summary>
        /// Returns a new UnifiedKitTree. Match GUIDs are upper-cased before use, so the scaffold
        /// and leaf passes build the same keys for a match. matchTreesByMatchGuid is enumerated
        /// directly, twice, while the other dictionaries are optional and checked for null. Roots
        /// are collected before leaves are attached, and leaf nodes are never added to
        /// NodesByMergeKey. Leaves therefore stay out of Roots, TotalUniqueAncestors and the
        /// WikiTree stamp.
        /// </summary>
        public static UnifiedKitTree Build(
            List<TreePerson> referenceTree,
            string referenceMatchGuid,
            Dictionary<string, List<TreePerson>> matchTreesByMatchGuid,
            Dictionary<string, MatchContext> matchContextByMatchGuid,
            IProgress<string>? progress = null,
            Dictionary<string, string>? wikiTreeAssignmentsByMergeKey = null,
            List<(string branchLabel, List<TreePerson> people)>? enrichmentTrees = null,
            Dictionary<string, string>? matchIdentificationsByMatchGuid = null,
            Dictionary<string, string>? mergeKeyAliases = null,
            Dictionary<string, PersonBinding>? matchPersonBindingsByMatchGuid = null,
            HashSet<(string, string)>? questionablePairExclusions = null)
        {
            var tree = new UnifiedKitTree();
            // An empty refKey means no reference: the reference scaffold is skipped, no match is
            // excluded as the reference, and RecordedByCount counts every contributor.
            var refKey = referenceMatchGuid?.ToUpperInvariant() ?? string.Empty;
            var matchCount = matchTreesByMatchGuid?.Count ?? 0;
            var sw = new Stopwatch();

            if (referenceTree != null && !string.IsNullOrEmpty(refKey))
            {
                progress?.Report($"Unified tree: scaffolding reference tree ({referenceTree.Count:N0} persons)…");
                sw.Restart();
                // The reference tree goes first with isReference set, so its PersonIds land in
                // NodesByReferencePersonId before any match tree adds to the same nodes.
                var refScaffold = ScaffoldNodesFromTree(tree, referenceTree, refKey, isReference: true);
                WireParentEdgesFromTree(tree, referenceTree, refScaffold);
                Phase("reference-tree-scaffold-wire", sw.ElapsedMilliseconds, referenceTree.Count);
            }

            int processed = 0;
            // Aims at about fifty reports per run. With 1,000 matches the interval is 20, so every
            // twentieth wired tree reports. With fewer than 50 matches, integer division gives 0
            // and Math.Max lifts it to 1, so every tree reports.
            var progressInterval = Math.Max(1, matchCount / 50);
            sw.Restart();
            foreach (var kv in matchTreesByMatchGuid)
            {
                // Upper-casing makes this the same contributor key the leaf pass builds later,
                // which matters for '(unknown)' merge keys that embed the contributor GUID.
                var contributorGuid = kv.Key.ToUpperInvariant();
                // The reference GUID may also appear among the matches; skipping it keeps its
                // people from being scaffolded a second time as a match contributor.
                if (!string.IsNullOrEmpty(refKey) && string.Equals(contributorGuid, refKey, StringComparison.OrdinalIgnoreCase))
                    continue;

                var people = kv.Value;
                if (people == null) continue;

                // Scaffolding merges each person into any node already holding the same merge key.
                // Wiring then adds parent edges only between persons of this one tree, through the
                // PersonId map returned for it.
                var scaffold = ScaffoldNodesFromTree(tree, people, contributorGuid, isReference: false);
                WireParentEdgesFromTree(tree, people, scaffold);

                processed++;
                if (processed % progressInterval == 0 || processed == matchCount)
                {
                    progress?.Report($"Unified tree: wiring match {processed:N0} of {matchCount:N0} ({tree.NodesByMergeKey.Count:N0} unique ancestors so far)…");
                }
            }
            Phase("match-trees-scaffold-wire", sw.ElapsedMilliseconds, processed);

            if (enrichmentTrees != null && enrichmentTrees.Count > 0)
            {
                progress?.Report($"Unified tree: applying {enrichmentTrees.Count:N0} enrichment tree(s)…");
                sw.Restart();
                foreach (var (label, people) in enrichmentTrees)
                {
                    if (people == null || people.Count == 0) continue;
                    // A label-less enrichment tree gets a random contributor key, so its
                    // '(unknown)' persons never share nodes with any other tree's persons.
                    var branchGuid = !string.IsNullOrEmpty(label) ? label : $"enrich_{Guid.NewGuid():N}";
                    var scaffold = ScaffoldNodesFromTree(tree, people, branchGuid, isReference: false);
                    WireParentEdgesFromTree(tree, people, scaffold);
                }
                Phase("enrichment-trees-scaffold-wire", sw.ElapsedMilliseconds, enrichmentTrees.Count);
            }

            if (mergeKeyAliases != null && mergeKeyAliases.Count > 0)
            {
                progress?.Report($"Unified tree: applying {mergeKeyAliases.Count:N0} user-curated alias(es)…");
                sw.Restart();
                // Running curated aliases first means the automatic passes below scan the graph as
                // already fused by the user.
                ApplyUserAliasFusion(tree, mergeKeyAliases);
                Phase("user-alias-fusion", sw.ElapsedMilliseconds, mergeKeyAliases.Count);
            }

            sw.Restart();
            var autoFusions = ApplyAutoFusion(tree);
            Phase("auto-fusion", sw.ElapsedMilliseconds, autoFusions);
            if (autoFusions > 0)
            {
                progress?.Report($"Unified tree: auto-fused {autoFusions:N0} obvious same-person pair(s) (no-year first name ⊂ year-bearing full name).");
            }

            sw.Restart();
            // Adjacency resolution either fuses a pair or only links it as questionable; pairs in
            // questionablePairExclusions are never considered.
            var (adjacencyFusions, adjacencyQuestionable) = ApplyAdjacencyResolution(tree, questionablePairExclusions, progress);
            Phase("adjacency-resolution", sw.ElapsedMilliseconds, adjacencyFusions + adjacencyQuestionable);
            if (adjacencyFusions > 0)
            {
                progress?.Report($"Unified tree: adjacency-fused {adjacencyFusions:N0} same-name ±1-year-bucket pair(s) (confident: shared parent or spouse).");
            }
            if (adjacencyQuestionable > 0)
            {
                progress?.Report($"Unified tree: marked {adjacencyQuestionable:N0} questionable same-name ±1-year-bucket pair(s) — no confident parent/spouse evidence either way.");
            }

            // Build Roots after the alias, auto and adjacency fusions so nodes that were
            // fused into real parents are not left as false roots.
            progress?.Report($"Unified tree: identifying roots across {tree.NodesByMergeKey.Count:N0} ancestor nodes…");
            sw.Restart();
            foreach (var node in tree.NodesByMergeKey.Values)
            {
                // A node with no parents after all fusions is a root, including '(unknown)' nodes
                // and anyone whose parents no tree recorded.
                if (node.Parents.Count == 0)
                    tree.Roots.Add(node);
            }
            Phase("roots-identification", sw.ElapsedMilliseconds, tree.Roots.Count);

            progress?.Report("Unified tree: attaching match leaves to ancestors…");
            sw.Restart();

            // personToCurated maps a binding's PersonGuid to the first leaf created for it, so
            // later matches bound to the same person reuse that leaf. curatedNodes gains a
            // PersonGuid only when a second match collapses onto it, so its count is the number of
            // persons with two or more matches.
            var personToCurated = new Dictionary<string, UnifiedKitTreeNode>(StringComparer.OrdinalIgnoreCase);
            var curatedNodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int personBindingCollapses = 0;

            foreach (var kv in matchTreesByMatchGuid)
            {
                var matchGuid = kv.Key.ToUpperInvariant();
                if (!string.IsNullOrEmpty(refKey) && string.Equals(matchGuid, refKey, StringComparison.OrdinalIgnoreCase))
                    continue;
                var matchTree = kv.Value;
                if (matchTree == null) continue;

                // The match's own person is the first entry with RelId 1. Scaffolding skipped
                // these entries, so the root becomes a leaf here rather than an ancestor node; a
                // tree without one gets no leaf.
                TreePerson? rootPerson = null;
                foreach (var p in matchTree)
                {
                    if (p.RelId == 1)
                    {
                        rootPerson = p;
                        break;
                    }
                }
                if (rootPerson == null) continue;

                // Without a supplied context, the leaf falls back to the root person's name and 0
                // cM.
                var context = matchContextByMatchGuid != null
                    && matchContextByMatchGuid.TryGetValue(matchGuid, out var ctx)
                    ? ctx
                    : new MatchContext { DisplayName = rootPerson.DisplayName, SharedCm = 0m };

                // An identification names an existing ancestor merge key. That node is marked as
                // the leaf and keeps its own parents, so no node is created and no edges are
                // wired. An identified key missing from NodesByMergeKey, such as one already fused
                // away, falls through to the normal path.
                if (matchIdentificationsByMatchGuid != null
                    && matchIdentificationsByMatchGuid.TryGetValue(matchGuid, out var identifiedMk)
                    && !string.IsNullOrEmpty(identifiedMk)
                    && tree.NodesByMergeKey.TryGetValue(identifiedMk, out var identifiedNode))
                {
                    identifiedNode.IsMatchLeaf = true;
                    identifiedNode.LeafMatchGuid = matchGuid;
                    identifiedNode.LeafMatchDisplayName = context.DisplayName;
                    identifiedNode.LeafSharedCm = context.SharedCm;
                    identifiedNode.ContributorsByMatch[matchGuid] = rootPerson;
                    tree.MatchLeavesByGuid[matchGuid] = identifiedNode;
                    continue;
                }

                var personBinding = matchPersonBindingsByMatchGuid != null
                    && matchPersonBindingsByMatchGuid.TryGetValue(matchGuid, out var pb)
                    ? pb
                    : null;

                // Later matches bound to an already-seen PersonGuid collapse onto the first one's
                // leaf. The leaf gains this match as a contributor and a per-service cM entry, and
                // is wired to this match tree's parents too, so it can end up with parents drawn
                // from several trees.
                if (personBinding != null && !string.IsNullOrEmpty(personBinding.PersonGuid)
                    && personToCurated.TryGetValue(personBinding.PersonGuid, out var existingCurated))
                {
                    existingCurated.ContributorsByMatch[matchGuid] = rootPerson;

                    existingCurated.LeafServiceCms.Add(new LeafServiceCm
                    {
                        Company = personBinding.Company,
                        SharedCm = context.SharedCm,
                        MatchGuid = matchGuid,
                    });
                    tree.MatchLeavesByGuid[matchGuid] = existingCurated;

                    WireLeafToParents(tree, existingCurated, rootPerson, matchTree, matchGuid);

                    curatedNodes.Add(personBinding.PersonGuid);
                    personBindingCollapses++;
                    continue;
                }

                // A new leaf keyed 'leaf|' plus the match GUID, with no Years. It is reachable
                // only through MatchLeavesByGuid and its parents' Children.
                var leaf = new UnifiedKitTreeNode
                {
                    DisplayName = context.DisplayName,
                    Years = string.Empty,
                    Gender = rootPerson.Gender,
                    MergeKey = "leaf|" + matchGuid,
                    IsMatchLeaf = true,
                    LeafMatchGuid = matchGuid,
                    LeafMatchDisplayName = context.DisplayName,
                    LeafSharedCm = context.SharedCm,
                };
                leaf.ContributorsByMatch[matchGuid] = rootPerson;
                tree.MatchLeavesByGuid[matchGuid] = leaf;

                if (personBinding != null && !string.IsNullOrEmpty(personBinding.PersonGuid))
                {
                    // A non-blank curated name replaces the match display name on both name
                    // fields.
                    if (!string.IsNullOrWhiteSpace(personBinding.DisplayName))
                    {
                        leaf.DisplayName = personBinding.DisplayName;
                        leaf.LeafMatchDisplayName = personBinding.DisplayName;
                    }

                    leaf.LeafServiceCms.Add(new LeafServiceCm
                    {
                        Company = personBinding.Company,
                        SharedCm = context.SharedCm,
                        MatchGuid = matchGuid,
                    });

                    // Registering the leaf lets later matches with this PersonGuid take the
                    // collapse branch above.
                    personToCurated[personBinding.PersonGuid] = leaf;

                    WireLeafToParents(tree, leaf, rootPerson, matchTree, matchGuid);
                }
                else
                {
                    WireLeafToParents(tree, leaf, rootPerson, matchTree, matchGuid);
                }
            }

            Phase("pass4-attach-match-leaves", sw.ElapsedMilliseconds, tree.MatchLeavesByGuid.Count);

            if (personBindingCollapses > 0)
            {
                progress?.Report($"Unified tree: collapsed {personBindingCollapses:N0} match-leaves into {curatedNodes.Count:N0} curated Persons.");
            }

            progress?.Report($"Unified tree: computing descendant stats for {tree.NodesByMergeKey.Count:N0} ancestors…");
            sw.Restart();
            // One memo is shared by all nodes, so each node's set is computed once and reused by
            // every ancestor that reaches it.
            var memo = new Dictionary<UnifiedKitTreeNode, HashSet<string>>();
            foreach (var node in tree.NodesByMergeKey.Values)
            {
                ComputeDescendingMatchSet(node, memo);
            }
            Phase("pass5-descendant-stats-memoize", sw.ElapsedMilliseconds, tree.NodesByMergeKey.Count);

            sw.Restart();
            foreach (var node in tree.NodesByMergeKey.Values)
            {
                // The reference tree's own entry is left out: a node recorded by the reference and
                // two matches gets 2.
                node.RecordedByCount = string.IsNullOrEmpty(refKey)
                    ? node.ContributorsByMatch.Count
                    : node.ContributorsByMatch.Keys.Count(k =>
                        !string.Equals(k, refKey, StringComparison.OrdinalIgnoreCase));
                // Counts distinct match GUIDs, so a leaf reached from this node through two
                // different children counts once.
                node.MatchesDescending = memo.TryGetValue(node, out var set) ? set.Count : 0;
                // Counts children with at least one match below. A leaf child always counts,
                // because its set holds its own GUID.
                node.BranchesWithMatches = node.Children.Count(c =>
                    memo.TryGetValue(c, out var s) && s.Count > 0);
            }
            Phase("pass5-stats-stamp", sw.ElapsedMilliseconds, tree.NodesByMergeKey.Count);

            if (wikiTreeAssignmentsByMergeKey != null && wikiTreeAssignmentsByMergeKey.Count > 0)
            {
                sw.Restart();
                foreach (var kv in tree.NodesByMergeKey)
                {
                    // Only ancestor nodes are stamped; match leaves are not in NodesByMergeKey and
                    // never receive a WikiTreeId here.
                    if (wikiTreeAssignmentsByMergeKey.TryGetValue(kv.Key, out var wtId))
                        kv.Value.WikiTreeId = wtId;
                }
                Phase("wikitree-id-stamp", sw.ElapsedMilliseconds, wikiTreeAssignmentsByMergeKey.Count);
            }

            tree.TotalUniqueAncestors = tree.NodesByMergeKey.Count;
            tree.TotalMatchLeaves = tree.MatchLeavesByGuid.Count;

            return tree;
        }

        /// <summary>
        /// Links a leaf to the ancestor nodes for its root person's father and mother in one match
        /// tree. Each parent is found by recomputing its merge key with the match GUID, the same
        /// key scaffolding produced. A parent missing from the tree, or whose key is empty or no
        /// longer in NodesByMergeKey, is skipped. Calling it again for another tree of the same
        /// leaf adds only parents not already linked.
        /// </summary>
        private static void WireLeafToParents(
            UnifiedKitTree tree,
            UnifiedKitTreeNode leafNode,
            TreePerson rootPerson,
            List<TreePerson> matchTree,
            string matchGuid)
        {
            // The first person seen for each PersonId wins, the same first-wins rule as the
            // scaffold's map.
            var personIdToPerson = new Dictionary<string, TreePerson>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in matchTree)
            {
                if (!string.IsNullOrEmpty(p.PersonId) && !personIdToPerson.ContainsKey(p.PersonId))
                    personIdToPerson[p.PersonId] = p;
            }

            foreach (var parentId in new[] { rootPerson.FatherId, rootPerson.MotherId })
            {
                if (string.IsNullOrEmpty(parentId)) continue;
                if (!personIdToPerson.TryGetValue(parentId, out var parentPerson)) continue;

                var parentKey = MakeMergeKey(parentPerson, matchGuid);
                if (string.IsNullOrEmpty(parentKey)) continue;
                if (!tree.NodesByMergeKey.TryGetValue(parentKey, out var parentNode)) continue;

                if (!leafNode.Parents.Contains(parentNode))
                {
                    leafNode.Parents.Add(parentNode);
                    parentNode.Children.Add(leafNode);
                }
            }
        }

        /// <summary>
        /// Returns the set of match GUIDs of leaves at or below node, storing it in memo. A leaf
        /// stops the walk and returns only its own GUID, so anything hung beneath a leaf is not
        /// counted.
        /// </summary>
        private static HashSet<string> ComputeDescendingMatchSet(
            UnifiedKitTreeNode node,
            Dictionary<UnifiedKitTreeNode, HashSet<string>> memo)
        {
            if (memo.TryGetValue(node, out var existing))
                return existing;

            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Pre-register before recursing to guard during construction. The graph is a DAG
            // post-data-entry-fold, but the guard protects against any cycle that slips through.
            memo[node] = result;

            if (node.IsMatchLeaf && !string.IsNullOrEmpty(node.LeafMatchGuid))
            {
                result.Add(node.LeafMatchGuid!);
                return result;
            }

            // A non-leaf's set is the union of all its children's sets, computed depth-first.
            foreach (var child in node.Children)
            {
                var childSet = ComputeDescendingMatchSet(child, memo);
                foreach (var g in childSet) result.Add(g);
            }
            return result;
        }

        /// <summary>
        /// Add TreePerson entries (skipping unknown-PersonId or root persons) as UnifiedKitTreeNodes
        /// tagged with <paramref name="contributorGuid"/>. Returns a per-tree PersonId → node map.
        /// Does not wire Parents — that's done in Pass 2 once all nodes from a tree exist. kit-dna-47.
        /// </summary>
        private static Dictionary<string, UnifiedKitTreeNode> ScaffoldNodesFromTree(
            UnifiedKitTree tree,
            List<TreePerson> people,
            string contributorGuid,
            bool isReference)
        {
            // Per-tree map from PersonId to node. It lets the wiring pass link parents within this
            // tree even when the nodes are shared with other trees.
            var personIdToNode = new Dictionary<string, UnifiedKitTreeNode>(StringComparer.OrdinalIgnoreCase);

            foreach (var p in people)
            {
                if (string.IsNullOrEmpty(p.PersonId)) continue;
                if (p.RelId == 1) continue; // skip match root (each match's main person is in their own tree as RelId=1)

                // Two persons with the same merge key, from this tree or another, resolve to the
                // same node; only the first one's name, years and gender are kept.
                var mergeKey = MakeMergeKey(p, contributorGuid);
                if (string.IsNullOrEmpty(mergeKey)) continue;

                if (!tree.NodesByMergeKey.TryGetValue(mergeKey, out var node))
                {
                    node = new UnifiedKitTreeNode
                    {
                        DisplayName = p.DisplayName,
                        Years = p.DisplayYears,
                        Gender = p.Gender,
                        MergeKey = mergeKey,
                        ReferencePersonId = isReference ? p.PersonId : null,
                    };
                    tree.NodesByMergeKey[mergeKey] = node;
                }
                else
                {
                    // An existing node keeps the first reference PersonId it was given.
                    if (isReference && string.IsNullOrEmpty(node.ReferencePersonId))
                    {
                        node.ReferencePersonId = p.PersonId;
                    }
                }

                if (!string.IsNullOrEmpty(contributorGuid))
                {
                    // If one tree has two persons with the same merge key, the later person
                    // replaces the earlier one as this contributor's entry.
                    node.ContributorsByMatch[contributorGuid] = p;
                }
                if (isReference)
                {
                    // Every reference PersonId maps to its node, so several reference ids can
                    // point to one node.
                    tree.NodesByReferencePersonId[p.PersonId] = node;
                }

                // A PersonId repeated in the list keeps the node of its first occurrence.
                if (!personIdToNode.ContainsKey(p.PersonId))
                    personIdToNode[p.PersonId] = node;
            }

            return personIdToNode;
        }

        /// <summary>
        /// For each person in <paramref name="people"/> that has a known mapped UnifiedKitTreeNode,
        /// look up the father/mother PersonIds and wire Parents/Children edges
        /// between the mapped nodes. Skip pairs with no mapping (e.g. parent isn't in this tree).
        /// </summary>
        private static void WireParentEdgesFromTree(
            UnifiedKitTree tree,
            List<TreePerson> people,
            Dictionary<string, UnifiedKitTreeNode> personIdToNode)
        {
            // Pass 2 — wire each person's FatherId/MotherId onto the child's node.
            foreach (var p in people)
            {
                if (string.IsNullOrEmpty(p.PersonId)) continue;
                // Read the node from the mapping rather than re-calling MakeMergeKey — fast.
                if (!personIdToNode.TryGetValue(p.PersonId, out var childNode)) continue;

                foreach (var parentId in new[] { p.FatherId, p.MotherId })
                {
                    if (string.IsNullOrEmpty(parentId)) continue;
                    if (!personIdToNode.TryGetValue(parentId, out var parentNode)) continue;
                    // A father or son who shares the child's name key and birth bucket merges into
                    // the same node. Skipping the self-edge keeps that node from becoming its own
                    // parent.
                    if (childNode == parentNode) continue;
                    // Checking Parents also keeps Children free of duplicates, since both lists
                    // are changed together here.
                    if (childNode.Parents.Contains(parentNode)) continue;

                    childNode.Parents.Add(parentNode);
                    parentNode.Children.Add(childNode);
                }
            }
        }

        /// <summary>
        /// For each user-curated alias (key = source MergeKey, value = canonical MergeKey), fuse the
        /// source node into the canonical node. Pure data-layer mutation — see <c>FuseNode</c>.
        /// Aliases are resolved through chains (A→B→C ⇒ A maps to C) to guard against the rare
        /// case where the user has marked something as canonical and then later aliases the canonical.
        /// Cycles are guarded by a max-resolution-depth bound.
        /// </summary>
        private static void ApplyUserAliasFusion(UnifiedKitTree tree, Dictionary<string, string> aliases)
        {
            // Entries run in dictionary order, and FuseNode removes each source from
            // NodesByMergeKey. Resolving each target to the end of its chain makes the order
            // irrelevant: with A→B and B→C, A is fused into C whichever entry runs first.
            foreach (var kv in aliases)
            {
                var sourceKey = kv.Key;
                var canonicalKey = ResolveAliasChain(aliases, kv.Value);
                // Empty keys are skipped, as are aliases that resolve back to their own source. A
                // source or target no longer in NodesByMergeKey, for example one already fused, is
                // also passed over without error.
                if (string.IsNullOrEmpty(sourceKey) || string.IsNullOrEmpty(canonicalKey)) continue;
                if (string.Equals(sourceKey, canonicalKey, StringComparison.Ordinal)) continue;
                if (!tree.NodesByMergeKey.TryGetValue(sourceKey, out var source)) continue;
                if (!tree.NodesByMergeKey.TryGetValue(canonicalKey, out var canonical)) continue;

                FuseNode(tree, source, canonical);
            }
        }

        /// <summary>
        /// Walk alias chains starting at <paramref name="start"/> until reaching a key that has
        /// no further alias entry, or the bound is exceeded. Stops cycles silently.
        /// </summary>
        private static string ResolveAliasChain(Dictionary<string, string> aliases, string start)
        {
            var current = start;
            // At most 16 hops. For a cycle A→B→A starting at B, the walk alternates and returns
            // the key it holds after the sixteenth hop, which is B.
            for (int depth = 0; depth < 16; depth++)
            {
                if (!aliases.TryGetValue(current, out var next)) return current;
                // A key aliased to itself ends the chain at once.
                if (string.Equals(next, current, StringComparison.Ordinal)) return current;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// Auto-fuse "obvious same person" pairs among parents of any node (at most 100 fusions).
        /// Conservative — only fires when all signals hold simultaneously:
        ///   (1) The first MergeKey segment (before the first <c>|</c>) matches case-insensitively, and
        ///   (2) The alias has '?' as its bucket segment while the canonical has a real bucket, and
        ///   (3) The alias's second MergeKey segment is a whitespace-delimited token of the canonical's
        ///       DisplayName, and the canonical's DisplayName has more tokens than the alias's.
        /// </summary>
        private static int ApplyAutoFusion(UnifiedKitTree tree)
        {
            int fused = 0;
            int safety = 100;
            // Each fusion changes Parents lists and NodesByMergeKey, so the search restarts from
            // scratch after every fusion instead of resuming an enumeration of changed
            // collections. The cap of 100 also bounds the number of rescans.
            while (safety-- > 0)
            {
                var pair = FindNextAutoFusionPair(tree);
                if (pair == null) break;
                FuseNode(tree, pair.Value.source, pair.Value.canonical);
                fused++;
            }
            return fused;
        }

        /// <summary>
        /// Moves a "leaf|" match leaf onto a non-leaf sibling whose name matches it by token subset,
        /// then detaches the leaf from its parents. Returns the number of leaves moved.
        /// </summary>
        public static int ApplyMatchLeafToSiblingNodeFusion(UnifiedKitTree tree)
        {
            int fused = 0;
            // Snapshots are taken because detaching a leaf removes it from its parents' Children
            // while the loop runs.
            foreach (var parent in tree.NodesByMergeKey.Values.ToList())
            {
                // A leaf needs at least one sibling to move onto.
                if (parent.Children.Count < 2) continue;

                var siblings = parent.Children.ToList();
                foreach (var leaf in siblings)
                {
                    if (!leaf.IsMatchLeaf || string.IsNullOrEmpty(leaf.LeafMatchGuid)) continue;
                    if (!leaf.MergeKey.StartsWith("leaf|", StringComparison.OrdinalIgnoreCase)) continue;

                    var leafName = (leaf.DisplayName ?? string.Empty).Trim();
                    if (leafName.Length == 0) continue;

                    UnifiedKitTreeNode? target = null;
                    foreach (var sibling in siblings)
                    {
                        // A sibling already marked as a leaf is never a target, including one that
                        // absorbed an earlier leaf in this pass, so each non-leaf sibling takes at
                        // most one leaf per parent.
                        if (sibling == leaf || sibling.IsMatchLeaf) continue;
                        var siblingName = (sibling.DisplayName ?? string.Empty).Trim();
                        // Example: 'John Smith' and 'Smith, John A.' tokenize to {John, Smith} and
                        // {Smith, John, A}; the first is a subset, so they match.
                        if (siblingName.Length != 0 && NamesMatchByTokenSubset(siblingName, leafName))
                        {
                            target = sibling;
                            break;
                        }
                    }
                    if (target == null) continue;

                    target.IsMatchLeaf = true;
                    target.LeafMatchGuid = leaf.LeafMatchGuid;
                    target.LeafMatchDisplayName = leaf.LeafMatchDisplayName ?? leaf.DisplayName;
                    // A positive cM already on the target is kept; only a zero or negative value
                    // is replaced by the leaf's.
                    if (target.LeafSharedCm <= 0m)
                    {
                        target.LeafSharedCm = leaf.LeafSharedCm;
                    }
                    if (leaf.LeafServiceCms != null)
                    {
                        foreach (var serviceCm in leaf.LeafServiceCms)
                            target.LeafServiceCms.Add(serviceCm);
                    }
                    // Contributors already on the target win on a shared key.
                    foreach (var kv in leaf.ContributorsByMatch)
                    {
                        if (!target.ContributorsByMatch.ContainsKey(kv.Key))
                            target.ContributorsByMatch[kv.Key] = kv.Value;
                    }
                    tree.MatchLeavesByGuid[leaf.LeafMatchGuid!] = target;

                    // The leaf is unlinked from every parent, not only the one being scanned, so
                    // later parents' snapshots no longer contain it.
                    foreach (var leafParent in leaf.Parents.ToList())
                    {
                        leafParent.Children.Remove(leaf);
                    }
                    leaf.Parents.Clear();
                    leaf.Children.Clear();
                    fused++;
                }
            }
            return fused;
        }

        /// <summary>
        /// True when the names are equal ignoring case, or when either name's token set is
        /// contained in the other's.
        /// </summary>
        private static bool NamesMatchByTokenSubset(string first, string second)
        {
            if (string.Equals(first, second, StringComparison.OrdinalIgnoreCase)) return true;

            var firstTokens = TokenizeName(first);
            var secondTokens = TokenizeName(second);
            // A name made only of separators yields no tokens and never matches by subset.
            if (firstTokens.Count == 0 || secondTokens.Count == 0) return false;

            return IsTokenSubset(firstTokens, secondTokens) || IsTokenSubset(secondTokens, firstTokens);
        }

        /// <summary>
        /// Splits on space, tab, period and comma into a case-insensitive set, so repeated words
        /// and case differences do not affect the comparison.
        /// </summary>
        private static HashSet<string> TokenizeName(string name)
        {
            var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(name)) return tokens;

            foreach (var part in name.Split(new[] { ' ', '\t', '.', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var token = part.Trim();
                if (token.Length > 0)
                    tokens.Add(token);
            }
            return tokens;
        }

        /// <summary>
        /// An empty small set returns true; NamesMatchByTokenSubset rules that case out before
        /// calling.
        /// </summary>
        private static bool IsTokenSubset(HashSet<string> small, HashSet<string> large)
        {
            foreach (var token in small)
            {
                if (!large.Contains(token)) return false;
            }
            return true;
        }

        /// <summary>
        /// Same-name ±1-year-bucket adjacency resolution. Nodes sharing a name key whose buckets are
        /// at most one apart are fused when they share a parent or a spouse, left alone when both have
        /// parents, and otherwise marked as a questionable pair. Pairs in <paramref name="exclusions"/>
        /// are skipped. Returns the number of fusions and of questionable pairs.
        /// </summary>
        internal static (int fused, int questionable) ApplyAdjacencyResolution(
            UnifiedKitTree tree,
            HashSet<(string, string)>? exclusions,
            IProgress<string>? progress = null)
        {
            int fused = 0;
            int questionable = 0;
            var byNameKey = BuildAdjacencyIndex(tree);
            progress?.Report($"Unified tree: adjacency resolution scanning {tree.NodesByMergeKey.Count:N0} year-bearing nodes across {byNameKey.Count:N0} name bucket(s)…");

            // Each iteration handles one fusion or one questionable pair, so this caps both
            // together at four per node, with a floor of 10,000. 1,000 nodes still get 10,000
            // steps; 5,000 nodes get 20,000.
            var maxSteps = Math.Max(10000, tree.NodesByMergeKey.Count * 4);
            var nameKeys = byNameKey.Keys.ToList();
            // Maps each name key to its position in nameKeys, so a fusion can tell whether a
            // touched node's name key was already passed.
            var nameKeyIndex = new Dictionary<string, int>(nameKeys.Count, StringComparer.Ordinal);
            for (int i = 0; i < nameKeys.Count; i++)
            {
                nameKeyIndex[nameKeys[i]] = i;
            }

            // cursor walks the name keys once in order. revisit holds earlier positions to examine
            // again, and the smallest of them is served before the cursor moves on.
            int cursor = 0;
            var revisit = new SortedSet<int>();
            for (int iteration = 0; iteration < maxSteps; iteration++)
            {
                (CandidatePairDecision Decision, UnifiedKitTreeNode Alias, UnifiedKitTreeNode Canonical)? next = null;
                // A position with no remaining step is dropped: removed from revisit if it came
                // from there, otherwise passed by advancing the cursor. The loop ends with no step
                // once revisit is empty and the cursor is past the last name key.
                while (next == null)
                {
                    bool fromRevisit = revisit.Count > 0;
                    int index = fromRevisit ? revisit.Min : cursor;
                    if (index >= nameKeys.Count) break;

                    next = FindNextAdjacencyResolutionStep(byNameKey, exclusions, nameKeys[index]);
                    if (next != null) break;

                    if (fromRevisit)
                        revisit.Remove(index);
                    else
                        cursor++;
                }
                if (next == null) break;

                if (next.Value.Decision == CandidatePairDecision.ConfidentMerge)
                {
                    var canonical = next.Value.Canonical;
                    FuseNode(tree, next.Value.Alias, canonical);
                    // The alias must leave the index so it is never paired again after FuseNode
                    // has removed it from the tree.
                    RemoveNodeFromAdjacencyIndex(byNameKey, next.Value.Alias);
                    fused++;

                    // Re-examine already-passed name keys touched by the fusion.
                    var bucket = BucketOf(canonical, nameKeyIndex, int.MaxValue);
                    if (bucket < cursor) revisit.Add(bucket);
                    foreach (var child in canonical.Children)
                    {
                        bucket = BucketOf(child, nameKeyIndex, int.MaxValue);
                        if (bucket < cursor) revisit.Add(bucket);
                    }
                }
                else
                {
                    // Linking the pair both ways makes the step search skip it from now on, which
                    // is what lets the loop move past a questionable pair.
                    var first = next.Value.Canonical;
                    var second = next.Value.Alias;
                    if (!first.QuestionableMatches.Contains(second))
                        first.QuestionableMatches.Add(second);
                    if (!second.QuestionableMatches.Contains(first))
                        second.QuestionableMatches.Add(first);

                    // Stored with the ordinally smaller key first, the same normalized order
                    // IsExcluded looks up.
                    var (lowKey, highKey) = string.CompareOrdinal(first.MergeKey, second.MergeKey) > 0
                        ? (second.MergeKey, first.MergeKey)
                        : (first.MergeKey, second.MergeKey);
                    tree.QuestionablePairs.Add((lowKey, highKey));
                    questionable++;
                }

                if ((iteration + 1) % 100 == 0)
                {
                    progress?.Report($"Unified tree: adjacency resolution processed {iteration + 1:N0} candidate(s) ({fused:N0} fused, {questionable:N0} questionable so far)…");
                }
            }

            // Each completed iteration adds exactly one to this sum, so reaching maxSteps means
            // every allowed step was used.
            if (fused + questionable >= maxSteps)
            {
                progress?.Report($"Unified tree: adjacency resolution stopped at its safety limit of {maxSteps:N0} steps; some same-name pairs were not examined.");
            }
            return (fused, questionable);
        }

        /// <summary>
        /// Returns the position of the node's name key, the part of MergeKey before the last '|',
        /// in the name-key list. Returns otherwise when there is no such part or the key was never
        /// indexed.
        /// </summary>
        private static int BucketOf(UnifiedKitTreeNode node, Dictionary<string, int> bucketIndex, int otherwise)
        {
            var mergeKey = node.MergeKey;
            if (string.IsNullOrEmpty(mergeKey)) return otherwise;

            var separator = mergeKey.LastIndexOf('|');
            if (separator <= 0) return otherwise;

            if (!bucketIndex.TryGetValue(mergeKey.Substring(0, separator), out var index)) return otherwise;
            return index;
        }

        /// <summary>
        /// Index the year-bearing nodes by name key (MergeKey before the last <c>|</c>) and then by
        /// bucket. Unknown-name keys and '?' buckets are left out.
        /// </summary>
        private static Dictionary<string, SortedDictionary<int, List<UnifiedKitTreeNode>>> BuildAdjacencyIndex(UnifiedKitTree tree)
        {
            var byNameKey = new Dictionary<string, SortedDictionary<int, List<UnifiedKitTreeNode>>>(StringComparer.Ordinal);
            foreach (var node in tree.NodesByMergeKey.Values)
            {
                if (string.IsNullOrEmpty(node.MergeKey)) continue;

                var separator = node.MergeKey.LastIndexOf('|');
                if (separator <= 0) continue;

                var nameKey = node.MergeKey.Substring(0, separator);
                // '(unknown)' keys end in a PersonId that may parse as an integer, so they are
                // excluded by prefix rather than by the bucket check.
                if (nameKey.StartsWith("(unknown)", StringComparison.OrdinalIgnoreCase)) continue;
                if (!int.TryParse(node.MergeKey.Substring(separator + 1), out var bucket)) continue;

                if (!byNameKey.TryGetValue(nameKey, out var byBucket))
                {
                    // Buckets are kept sorted so the step search can stop at the first bucket more
                    // than one above the current one.
                    byBucket = new SortedDictionary<int, List<UnifiedKitTreeNode>>();
                    byNameKey[nameKey] = byBucket;
                }
                if (!byBucket.TryGetValue(bucket, out var nodes))
                {
                    nodes = new List<UnifiedKitTreeNode>();
                    byBucket[bucket] = nodes;
                }
                nodes.Add(node);
            }
            return byNameKey;
        }

        /// <summary>
        /// Parses the alias's key the same way the index did to find its list, then prunes emptied
        /// lists and name keys. A pruned name key makes the step search return null for it, so its
        /// position is dropped from then on.
        /// </summary>
        private static void RemoveNodeFromAdjacencyIndex(
            Dictionary<string, SortedDictionary<int, List<UnifiedKitTreeNode>>> byNameKey,
            UnifiedKitTreeNode alias)
        {
            if (string.IsNullOrEmpty(alias.MergeKey)) return;

            var separator = alias.MergeKey.LastIndexOf('|');
            if (separator <= 0) return;

            var nameKey = alias.MergeKey.Substring(0, separator);
            if (!byNameKey.TryGetValue(nameKey, out var byBucket)) return;
            if (!int.TryParse(alias.MergeKey.Substring(separator + 1), out var bucket)) return;
            if (!byBucket.TryGetValue(bucket, out var nodes)) return;

            nodes.Remove(alias);
            if (nodes.Count == 0)
                byBucket.Remove(bucket);
            if (byBucket.Count == 0)
                byNameKey.Remove(nameKey);
        }

        /// <summary>
        /// Returns the first actionable pair in one name key, scanning buckets in ascending order
        /// and pairing each bucket with itself and the next higher one. Example: buckets 616, 617
        /// and 619 compare 616–616, 616–617, 617–617 and 619–619; 617 and 619 are two apart and are
        /// never compared. Nothing is mutated, so the call can be repeated after the graph changes.
        /// </summary>
        private static (CandidatePairDecision Decision, UnifiedKitTreeNode Alias, UnifiedKitTreeNode Canonical)? FindNextAdjacencyResolutionStep(
            Dictionary<string, SortedDictionary<int, List<UnifiedKitTreeNode>>> byNameKey,
            HashSet<(string, string)>? exclusions,
            string nameKey)
        {
            if (!byNameKey.TryGetValue(nameKey, out var byBucket)) return null;

            var buckets = byBucket.Keys.ToList();
            for (int i = 0; i < buckets.Count; i++)
            {
                for (int k = i; k < buckets.Count; k++)
                {
                    if (buckets[k] - buckets[i] > 1) break;

                    var lowerNodes = byBucket[buckets[i]];
                    var upperNodes = byBucket[buckets[k]];
                    foreach (var first in lowerNodes)
                    {
                        foreach (var second in upperNodes)
                        {
                            // When k equals i both lists are the same, and self-pairs are skipped
                            // here.
                            if (first == second) continue;
                            // Only first's list is checked; the caller links questionable pairs
                            // both ways, so this covers either order.
                            if (first.QuestionableMatches.Contains(second)) continue;
                            if (IsExcluded(first.MergeKey, second.MergeKey, exclusions)) continue;

                            var decision = EvaluateCandidatePair(first, second);
                            if (decision == CandidatePairDecision.ConfidentSplit) continue;

                            if (decision == CandidatePairDecision.ConfidentMerge)
                            {
                                var canonical = PickCanonicalForAdjacency(first, second);
                                var alias = canonical == first ? second : first;
                                return (CandidatePairDecision.ConfidentMerge, alias, canonical);
                            }
                            // For a questionable pair the order only decides which node is
                            // reported as canonical; nothing is fused.
                            return (CandidatePairDecision.Questionable, second, first);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Orders the two keys ordinally, smaller first, before the lookup, so an exclusion matches
        /// whichever node comes first.
        /// </summary>
        private static bool IsExcluded(string keyA, string keyB, HashSet<(string, string)>? exclusions)
        {
            if (exclusions == null || exclusions.Count == 0) return false;

            var (lowKey, highKey) = string.CompareOrdinal(keyA, keyB) > 0
                ? (keyB, keyA)
                : (keyA, keyB);
            return exclusions.Contains((lowKey, highKey));
        }

        /// <summary>
        /// Shared parent or shared spouse ⇒ confident merge; both have parents (none shared) ⇒
        /// confident split; otherwise questionable.
        /// </summary>
        private static CandidatePairDecision EvaluateCandidatePair(UnifiedKitTreeNode first, UnifiedKitTreeNode second)
        {
            if (first == second) return CandidatePairDecision.ConfidentSplit;

            foreach (var firstParent in first.Parents)
            {
                foreach (var secondParent in second.Parents)
                {
                    // Parents and spouses are compared by MergeKey rather than by reference.
                    if (string.Equals(firstParent.MergeKey, secondParent.MergeKey, StringComparison.Ordinal))
                        return CandidatePairDecision.ConfidentMerge;
                }
            }

            foreach (var firstSpouse in first.SpouseRefs)
            {
                // Spouse references without a target give no evidence either way.
                if (firstSpouse.Target == null) continue;
                foreach (var secondSpouse in second.SpouseRefs)
                {
                    if (secondSpouse.Target != null
                        && string.Equals(firstSpouse.Target.MergeKey, secondSpouse.Target.MergeKey, StringComparison.Ordinal))
                        return CandidatePairDecision.ConfidentMerge;
                }
            }

            // Two nodes with parents but none in common are treated as different people. If either
            // node has no parents, the pair stays questionable.
            if (first.Parents.Count > 0 && second.Parents.Count > 0)
                return CandidatePairDecision.ConfidentSplit;

            return CandidatePairDecision.Questionable;
        }

        /// <summary>
        /// Prefer the node with more contributors, then the one with more name tokens, then the
        /// ordinally smaller MergeKey.
        /// </summary>
        internal static UnifiedKitTreeNode PickCanonicalForAdjacency(UnifiedKitTreeNode first, UnifiedKitTreeNode second)
        {
            // Example: 3 contributors against 1 picks the first. With equal contributors, 'John
            // Henry Smith' (3 tokens) beats 'John Smith' (2). With equal tokens too, the ordinally
            // smaller MergeKey is kept.
            var firstContributors = first.ContributorsByMatch.Count;
            var secondContributors = second.ContributorsByMatch.Count;
            if (firstContributors != secondContributors)
                return firstContributors > secondContributors ? first : second;

            var firstTokens = (first.DisplayName ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
            var secondTokens = (second.DisplayName ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
            if (firstTokens != secondTokens)
                return firstTokens > secondTokens ? first : second;

            return string.Compare(first.MergeKey, second.MergeKey, StringComparison.Ordinal) > 0 ? second : first;
        }

        /// <summary>
        /// Looks only at nodes with two or more parents; a node can gather more than two because
        /// each tree wires its own parents onto a shared node. Parents are grouped by the first
        /// MergeKey segment, and every ordered pair in a group is tested in both directions, since
        /// IsObviousSamePerson needs the undated node as alias. The first hit is returned unfused,
        /// so the caller changes the graph outside this enumeration.
        /// </summary>
        private static (UnifiedKitTreeNode source, UnifiedKitTreeNode canonical)? FindNextAutoFusionPair(UnifiedKitTree tree)
        {
            foreach (var node in tree.NodesByMergeKey.Values)
            {
                if (node.Parents.Count < 2) continue;

                var parentsBySurname = new Dictionary<string, List<UnifiedKitTreeNode>>(StringComparer.OrdinalIgnoreCase);
                foreach (var parent in node.Parents)
                {
                    // Only a parent with an empty key is left ungrouped.
                    var surname = ExtractSurnameFromKey(parent.MergeKey);
                    if (string.IsNullOrEmpty(surname)) continue;
                    if (!parentsBySurname.TryGetValue(surname, out var group))
                    {
                        group = new List<UnifiedKitTreeNode>();
                        parentsBySurname[surname] = group;
                    }
                    group.Add(parent);
                }

                foreach (var group in parentsBySurname.Values)
                {
                    if (group.Count < 2) continue;
                    for (int i = 0; i < group.Count; i++)
                    {
                        for (int k = 0; k < group.Count; k++)
                        {
                            if (i == k) continue;
                            if (IsObviousSamePerson(group[i], group[k]))
                                return (group[i], group[k]);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Example: alias key 'smith|john|?' with DisplayName 'John Smith', canonical key
        /// 'smith|john|616' with DisplayName 'Smith, John William'. The first segments match and
        /// only the canonical is dated. The token 'John' equals 'john' ignoring case, and 3 tokens
        /// exceed 2, so the pair qualifies.
        /// </summary>
        private static bool IsObviousSamePerson(UnifiedKitTreeNode alias, UnifiedKitTreeNode canonical)
        {
            if (alias == canonical) return false;

            var aliasParts = (alias.MergeKey ?? string.Empty).Split('|');
            var canonicalParts = (canonical.MergeKey ?? string.Empty).Split('|');
            // Keys with fewer than three '|' segments, including '(unknown)'-style keys built from
            // fewer parts, cannot qualify.
            if (aliasParts.Length < 3 || canonicalParts.Length < 3) return false;
            if (!string.Equals(aliasParts[0], canonicalParts[0], StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(aliasParts[2], "?", StringComparison.Ordinal)) return false;
            if (string.Equals(canonicalParts[2], "?", StringComparison.Ordinal)) return false;

            var aliasFirstName = aliasParts[1];
            if (string.IsNullOrEmpty(aliasFirstName)) return false;

            var canonicalTokens = (canonical.DisplayName ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (canonicalTokens.Length == 0) return false;

            bool found = false;
            foreach (var token in canonicalTokens)
            {
                // Trimming commas lets a 'Surname, Given' display name still match on its tokens.
                if (string.Equals(token.Trim(','), aliasFirstName, StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                    break;
                }
            }
            if (!found) return false;

            var aliasTokens = (alias.DisplayName ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // The canonical must have strictly more name tokens than the alias's display name, so
            // two equally short names never fuse.
            return canonicalTokens.Length > aliasTokens.Length;
        }

        /// <summary>
        /// Returns the text before the first '|', or the whole key when there is none or the key
        /// starts with '|'. It is empty only for an empty key.
        /// </summary>
        private static string ExtractSurnameFromKey(string mergeKey)
        {
            if (string.IsNullOrEmpty(mergeKey)) return string.Empty;

            var separator = mergeKey.IndexOf('|');
            if (separator <= 0) return mergeKey;
            return mergeKey.Substring(0, separator);
        }

        /// <summary>
        /// Move the alias's children and parents onto the canonical node, union the contributors,
        /// hand over match-leaf ownership when only the alias was a leaf, and drop the alias from
        /// <c>NodesByMergeKey</c>.
        /// </summary>
        internal static void FuseNode(UnifiedKitTree tree, UnifiedKitTreeNode alias, UnifiedKitTreeNode canonical)
        {
            // Fusing a node into itself would remove it from NodesByMergeKey, so it returns
            // without change.
            if (alias == canonical) return;

            // Edges are moved on snapshots because each step edits the lists being walked. A child
            // that is the canonical itself is not re-linked, so the canonical never becomes its
            // own parent, and existing edges are not duplicated.
            foreach (var child in alias.Children.ToList())
            {
                child.Parents.Remove(alias);
                if (child != canonical && !child.Parents.Contains(canonical))
                {
                    child.Parents.Add(canonical);
                    canonical.Children.Add(child);
                }
            }
            alias.Children.Clear();

            // Parents are moved the same way; a parent shared with the canonical keeps a single
            // edge.
            foreach (var parent in alias.Parents.ToList())
            {
                parent.Children.Remove(alias);
                if (parent != canonical && !parent.Children.Contains(canonical))
                {
                    parent.Children.Add(canonical);
                    canonical.Parents.Add(parent);
                }
            }
            alias.Parents.Clear();

            // Canonical entries win on a shared contributor key.
            foreach (var kv in alias.ContributorsByMatch)
            {
                if (!canonical.ContributorsByMatch.ContainsKey(kv.Key))
                    canonical.ContributorsByMatch[kv.Key] = kv.Value;
            }

            // Leaf data moves only when the canonical is not already a leaf.
            if (alias.IsMatchLeaf && !canonical.IsMatchLeaf)
            {
                canonical.IsMatchLeaf = true;
                canonical.LeafMatchGuid = alias.LeafMatchGuid;
                canonical.LeafMatchDisplayName = alias.LeafMatchDisplayName;
                canonical.LeafSharedCm = alias.LeafSharedCm;
                if (!string.IsNullOrEmpty(alias.LeafMatchGuid))
                {
                    tree.MatchLeavesByGuid[alias.LeafMatchGuid!] = canonical;
                }
            }

            if (!string.IsNullOrEmpty(alias.ReferencePersonId))
            {
                if (string.IsNullOrEmpty(canonical.ReferencePersonId))
                    canonical.ReferencePersonId = alias.ReferencePersonId;
                // Every reference PersonId pointing at the alias is repointed to the canonical;
                // this scans the whole map on each fusion of a reference node.
                foreach (var refId in tree.NodesByReferencePersonId.Where(e => e.Value == alias).Select(e => e.Key).ToList())
                    tree.NodesByReferencePersonId[refId] = canonical;
            }

            // After removal, lookups by the alias's key fail. This is why WireLeafToParents skips
            // parents whose key was fused away.
            tree.NodesByMergeKey.Remove(alias.MergeKey);
        }

        /// <summary>
        /// Builds the key that decides node identity: a first-name-only name key from
        /// TreeComparisonEngine plus a birth-year bucket. A person with no usable name gets an
        /// '(unknown)' key carrying the contributor and PersonId, so unnamed people never merge
        /// across persons.
        /// </summary>
        private static string MakeMergeKey(TreePerson p, string contributorGuid)
        {
            var nameKey = TreeComparisonEngine.MakeNameKey(p.DisplayName, TreeComparisonEngine.NameKeyMode.FirstNameOnly);
            if (string.IsNullOrEmpty(nameKey))
            {
                return "(unknown)|" + contributorGuid + "|" + (p.PersonId ?? string.Empty);
            }
            // Integer division by 3 groups years in threes: 1848, 1849 and 1850 all give 616, and
            // 1851 gives 617. Neighbours across a boundary land in adjacent buckets, which
            // adjacency resolution compares. A missing or non-positive year gives '?'.
            var bucket = TreeComparisonEngine.ExtractBirthYear(p.DisplayYears) is var y && y > 0
                ? (y / 3).ToString()
                : "?";
            return $"{nameKey}|{bucket}";
        }

        /// <summary>
        /// Logs one timing line per pass through AppInsightsLogger under the LocalCache area, with
        /// the item count appended when given, such as ' (n=1,234)'.
        /// </summary>
        internal static void Phase(string phase, long ms, int? count = null)
        {
            string suffix = count.HasValue ? $" (n={count.Value:N0})" : string.Empty;
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.LocalCache, $"UnifiedKitTreeBuilder phase '{phase}' took {ms:N0} ms{suffix}", "UnifiedKitTreeBuilder.Build.Phase");
        }

        /// <summary>
        /// Per-match values copied onto the match's leaf: the name shown for it and its shared cM.
        /// </summary>
        public class MatchContext
        {
            public decimal SharedCm { get; set; }

            public string DisplayName { get; set; } = string.Empty;
        }

        /// <summary>
        /// Links a match to a curated person. Matches with the same PersonGuid share one leaf, each
        /// adding a LeafServiceCm with its Company and cM. A non-blank DisplayName renames only the
        /// leaf created for the first such match.
        /// </summary>
        public class PersonBinding
        {
            public string? DisplayName { get; set; }

            public string PersonGuid { get; set; } = string.Empty;

            public string Company { get; set; } = string.Empty;
        }

        /// <summary>
        /// Outcome of comparing two same-name nodes in adjacent buckets: merge fuses them, split
        /// passes them over, and questionable links them as a questionable pair.
        /// </summary>
        private enum CandidatePairDecision
        {
            ConfidentMerge = 0,
            ConfidentSplit = 1,
            Questionable = 2,
        }
    }
}
