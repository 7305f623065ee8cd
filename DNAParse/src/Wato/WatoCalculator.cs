using System;
using System.Collections.Generic;
using System.Linq;
using DNAParse.Probability;
using DNAParse.TreeComparison;

namespace DNAParse.Wato
{
    // WATO algorithm implementation.
    // Walks every match leaf under a chosen ancestor subtree and scores each candidate anchor
    // by the log-likelihood of the matches' shared-cM values under the cM model.
    public static class WatoCalculator
    {
        // expectedTestKitDepth, when given, pulls the chosen test-kit depth toward that generation
        // with a Gaussian penalty. log receives skipped-path messages.
        public static WatoResult Calculate(MergedTreeNode focusRoot, IReadOnlyDictionary<string, decimal> sharedCmByMatchGuid = null, int topK = 10, int? expectedTestKitDepth = null, ICmModel cmModel = null, Action<string> log = null)
        {
            if (focusRoot == null) { throw new ArgumentNullException(nameof(focusRoot)); }
            var model = cmModel ?? CmModelProvider.Current;

            var candidateAnchors = new List<MergedTreeNode>();
            var matchLeaves = new List<(MergedTreeNode Match, int Depth, double Cm)>();
            var visited = new HashSet<MergedTreeNode>();
            var stack = new Queue<MergedTreeNode>();
            stack.Enqueue(focusRoot);

            while (stack.Count > 0)
            {
                // Breadth-first; the visited set means a node reachable through more than one
                // parent is processed once, so a match leaf is never counted twice.
                var node = stack.Dequeue();
                if (!visited.Add(node)) { continue; }

                if (node.IsMatch)
                {
                    // The node's own cM value wins; the lookup is used only when it is zero or
                    // negative, and a leaf still at or below zero afterwards is dropped.
                    double cm = (double)node.MatchSharedCm;
                    if (cm <= 0 && sharedCmByMatchGuid != null && !string.IsNullOrEmpty(node.MatchGuid)
                        && sharedCmByMatchGuid.TryGetValue(node.MatchGuid, out var entryCm)) { cm = (double)entryCm; }
                    if (cm > 0) { matchLeaves.Add((node, node.GenerationsFromAncestor, cm)); }
                }
                else
                {
                    // Only non-match nodes with children can be anchors, and focusRoot itself
                    // qualifies when it has children.
                    if (node.Children.Count > 0) { candidateAnchors.Add(node); }
                }

                foreach (var child in node.Children)
                {
                    stack.Enqueue(child);
                }
            }

            if (matchLeaves.Count < 2)
            {
                return new WatoResult
                {
                    InsufficientData = true,
                    InsufficientDataReason = matchLeaves.Count == 0
                        ? "No match leaves with shared-cM data are reachable from this ancestor."
                        : "Only one match has shared-cM data — WATO needs at least two relatives to triangulate.",
                    UsableMatchCount = matchLeaves.Count,
                    CandidateCount = candidateAnchors.Count
                };
            }

            // Precompute per-anchor enumeration of every match-leaf path under it, so the depth sweep
            // below reads from this dictionary instead of re-walking the subtree.
            var pathsPerAnchor = new Dictionary<MergedTreeNode, Dictionary<MergedTreeNode, List<int>>>();
            foreach (var anchor in candidateAnchors)
            {
                pathsPerAnchor[anchor] = EnumerateMatchPathsUnder(anchor);
            }

            // For each candidate anchor, sweep across candidate "depths for the test subject on this branch" and find the value
            // that gives the highest total log-likelihood across match leaves.
            int maxMatchDepth = matchLeaves.Max(m => m.Depth);
            var bpUpper = maxMatchDepth + 1; // the subject can at most be one generation deeper than the deepest match

            var resultsPerAnchor = new List<(MergedTreeNode Anchor, int BestDepth, double LogLik, int Used, string ModalRel)>();

            foreach (var anchor in candidateAnchors)
            {
                int anchorGen = anchor.GenerationsFromAncestor;
                // When minBp exceeds bpUpper the sweep below never runs, bestUsed stays 0 and the
                // anchor is dropped from the results.
                int minBp = anchorGen + 1; // at minimum one generation deeper than the anchor itself

                double bestLogLik = double.NegativeInfinity;
                int bestBp = minBp;
                int bestUsed = 0;
                string bestModalRel = string.Empty;
                var anchorPaths = pathsPerAnchor[anchor];

                for (int bp = minBp; bp <= bpUpper; bp++)
                {
                    double logSum = 0.0;
                    int used = 0;
                    bool aborted = false;
                    var labelCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                    foreach (var (match, matchDepth, cm) in matchLeaves)
                    {
                        // matches in this anchor's subtree are measured from the anchor; matches
                        // outside it use their distance from focusRoot directly.
                        int testKitDistFromLca;
                        List<int> matchDistsPerPath;
                        if (anchorPaths.TryGetValue(match, out var anchorDists) && anchorDists.Count >= 1)
                        {
                            // For a match under this anchor both distances are measured from the
                            // anchor, e.g. bp 5 with anchorGen 2 puts the test kit 3 generations
                            // below it.
                            testKitDistFromLca = bp - anchorGen;
                            matchDistsPerPath = anchorDists.Count != 1 ? anchorDists : new List<int> { matchDepth - anchorGen };
                        }
                        else
                        {
                            testKitDistFromLca = bp;
                            matchDistsPerPath = new List<int> { matchDepth };
                        }

                        // A match whose paths all fail to resolve is skipped without aborting the
                        // depth; only the remaining matches count toward used.
                        if (!TryCombinedDistribution(model, testKitDistFromLca, matchDistsPerPath, log, out double mean, out double sd, out double matchMax, out string modalLabel)) { continue; }

                        // a shared-cM value more than 20% above the model's maximum rules out this depth.
                        if (cm > matchMax * 1.20) { aborted = true; break; }

                        // A log density of negative infinity makes logSum negative infinity, so
                        // that depth can never beat bestLogLik.
                        logSum += LogNormalPdf(cm, mean, sd);
                        used++;
                        labelCounts[modalLabel] = (labelCounts.TryGetValue(modalLabel, out var lc) ? lc : 0) + 1;
                    }

                    if (aborted || used == 0) { continue; }

                    // Regularizer towards the expected test-kit depth, when the caller knows it.
                    double score = logSum;
                    if (expectedTestKitDepth.HasValue)
                    {
                        // Gaussian penalty in generations, e.g. a depth 3 generations from the
                        // expected one costs -0.5 × (3 / 1.5)² = -2.
                        double penaltyDelta = bp - expectedTestKitDepth.Value;
                        const double sigmaGen = 1.5;
                        score += -0.5 * (penaltyDelta / sigmaGen) * (penaltyDelta / sigmaGen);
                    }

                    // A strict comparison keeps the shallower depth on a tie.
                    if (score > bestLogLik)
                    {
                        bestLogLik = score;
                        bestBp = bp;
                        bestUsed = used;
                        // OrderByDescending is stable, so on equal counts the label first seen in
                        // matchLeaves order wins.
                        bestModalRel = labelCounts.OrderByDescending(kv => kv.Value).First().Key;
                    }
                }

                if (bestUsed > 0)
                {
                    resultsPerAnchor.Add((anchor, bestBp, bestLogLik, bestUsed, bestModalRel));
                }
            }

            if (resultsPerAnchor.Count == 0)
            {
                return new WatoResult
                {
                    InsufficientData = true,
                    InsufficientDataReason = "No anchor + depth combination yielded a usable relationship for any match. The match relationships may all fall outside the distribution table.",
                    UsableMatchCount = matchLeaves.Count,
                    CandidateCount = candidateAnchors.Count
                };
            }

            // Softmax over log-likelihoods to turn them into pseudo-probabilities across candidates.
            double max = resultsPerAnchor.Max(r => r.LogLik);
            // Subtracting the maximum keeps Math.Exp from overflowing; the best anchor contributes
            // exp(0) = 1. With log-likelihoods of -10 and -11 the ratios are 0.731 and 0.269.
            double sum = resultsPerAnchor.Sum(r => Math.Exp(r.LogLik - max));

            var ranked = resultsPerAnchor
                .Select(r => (r.Anchor, r.BestDepth, r.Used, r.ModalRel, Prob: Math.Exp(r.LogLik - max) / sum))
                .OrderByDescending(x => x.Prob)
                .Take(topK)
                .Select((x, idx) => (
                    Candidate: x.Anchor,
                    Payload: new WatoCandidatePayload
                    {
                        Rank = idx + 1,
                        Probability = x.Prob,
                        ImpliedRelationship = x.ModalRel,
                        Description = $"test kit at depth {x.BestDepth} from {focusRoot.DisplayName} via {x.Anchor.DisplayName}'s line; ≈{x.ModalRel} to {x.Used} matches"
                    }))
                .ToList();

            // Average |z-score| of the top candidate's matches against its best-fit distribution: a tight fit lands below 1, a poor fit suggests the tree may be missing data on that branch.
            var top = resultsPerAnchor.OrderByDescending(r => r.LogLik).First();
            double avgZ = ComputeAvgAbsZ(model, top.Anchor, top.BestDepth, matchLeaves, pathsPerAnchor[top.Anchor]);

            string fitQuality = double.IsNaN(avgZ) ? "Unknown"
                : avgZ < 1.0 ? "Strong"
                : avgZ < 2.0 ? "Moderate"
                : "Weak";

            return new WatoResult
            {
                Ranked = ranked,
                InsufficientData = false,
                UsableMatchCount = matchLeaves.Count,
                CandidateCount = candidateAnchors.Count,
                BestCandidateAvgZ = avgZ,
                FitQuality = fitQuality
            };
        }

        // Additive merge of the model's per-relationship distributions: means and maxima are summed
        // across paths, SDs summed in quadrature. A path whose relationship label is missing from the
        // ladder or the model is skipped; returns false when no path resolves.
        private static bool TryCombinedDistribution(ICmModel model, int testKitDistFromLca, List<int> matchDistsPerPath, Action<string> log, out double combinedMean, out double combinedSd, out double combinedMax, out string modalLabel)
        {
            combinedMean = 0;
            combinedSd = 0;
            double varSum = 0;
            combinedMax = 0;
            modalLabel = string.Empty;

            // resolve each path's label once, track the first one as modal.
            int resolved = 0;
            string modalOne = null;
            foreach (var matchDist in matchDistsPerPath)
            {
                string label = RelationshipCalculator.GetRelationship(testKitDistFromLca, matchDist);
                if (label == null)
                {
                    log?.Invoke($"WATO: skipping path (testKit={testKitDistFromLca}, match={matchDist}) — no relationship label in the supported ladder.");
                    continue;
                }
                if (!model.TryGet(label, out double mean, out double sd, out double maxThreshold))
                {
                    log?.Invoke($"WATO: skipping path label '{label}' — not present in cM model '{model.Name}'.");
                    continue;
                }
                // A non-positive SD is treated as 1 so that every resolved path adds variance.
                if (sd <= 0) { sd = 1; }
                // For example, paths with means 50 and 30 and SDs 3 and 4 combine to a mean of 80
                // and an SD of 5.
                combinedMean += mean;
                varSum += sd * sd;
                combinedMax += maxThreshold;
                if (modalOne == null) { modalOne = label; }
                resolved++;
            }

            if (resolved == 0) { return false; }
            combinedSd = Math.Sqrt(varSum);
            // Only the first resolved label is named; two resolved paths with label X produce
            // "X×2".
            modalLabel = resolved == 1 ? modalOne : $"{modalOne}×{resolved}";
            return true;
        }

        // Enumerate every path-length (in generations below `anchor`) from anchor down to each
        // match leaf in its subtree. A per-path on-stack set keeps genuine multi-path cases while
        // still terminating cycles.
        private static Dictionary<MergedTreeNode, List<int>> EnumerateMatchPathsUnder(MergedTreeNode anchor)
        {
            var result = new Dictionary<MergedTreeNode, List<int>>();
            var onPath = new HashSet<MergedTreeNode>();

            void Dfs(MergedTreeNode n, int edgeDepth)
            {
                // Removing the node on exit lets a node reached by two distinct routes be recorded
                // once per route, e.g. lengths [2, 3] under pedigree collapse.
                if (!onPath.Add(n)) { return; }

                // A depth of 0 excludes the anchor itself when it is a match.
                if (n.IsMatch && edgeDepth > 0)
                {
                    if (!result.TryGetValue(n, out var list)) { list = new List<int>(); result[n] = list; }
                    list.Add(edgeDepth);
                }

                foreach (var child in n.Children)
                {
                    Dfs(child, edgeDepth + 1);
                }

                onPath.Remove(n);
            }

            Dfs(anchor, 0);
            return result;
        }

        // mean of |z| across matches at the scored depth, a feedback signal for fit classification rather than a statistical test.
        // Reads the same precomputed paths dictionary the score sweep used.
        private static double ComputeAvgAbsZ(ICmModel model, MergedTreeNode anchor, int testKitDepth, List<(MergedTreeNode Match, int Depth, double Cm)> matches, Dictionary<MergedTreeNode, List<int>> pathsUnderAnchor)
        {
            int anchorGen = anchor.GenerationsFromAncestor;
            double sum = 0;
            int n = 0;

            foreach (var (match, matchDepth, cm) in matches)
            {
                int testKitDistFromLca;
                List<int> matchDistsPerPath;
                if (pathsUnderAnchor.TryGetValue(match, out var anchorDists) && anchorDists.Count >= 1)
                {
                    testKitDistFromLca = testKitDepth - anchorGen;
                    matchDistsPerPath = anchorDists.Count != 1 ? anchorDists : new List<int> { matchDepth - anchorGen };
                }
                else
                {
                    testKitDistFromLca = testKitDepth;
                    matchDistsPerPath = new List<int> { matchDepth };
                }

                // Logging is passed as null so skipped paths are not reported a second time after
                // the sweep.
                if (!TryCombinedDistribution(model, testKitDistFromLca, matchDistsPerPath, null, out double mean, out double sd, out _, out _)) { continue; }

                if (sd <= 0) { sd = 1; }
                // For example, 90 cM against a mean of 80 and an SD of 5 gives |z| = 2.
                sum += Math.Abs((cm - mean) / sd);
                n++;
            }

            // NaN when no match resolves, which the caller maps to "Unknown".
            if (n <= 0) { return double.NaN; }
            return sum / n;
        }

        // log density of a lognormal with the given mean and standard deviation, evaluated at `x`. cM values are strictly positive so the lognormal fits better
        // than a normal.
        private static double LogNormalPdf(double x, double mean, double sd)
        {
            if (x <= 0 || mean <= 0 || sd <= 0) { return double.NegativeInfinity; }

            // Moment matching: sigma² = ln(1 + cv²) and mu = ln(mean) - sigma²/2 give a lognormal
            // with exactly this mean and SD. With a mean of 100 and an SD of 50: cv² = 0.25,
            // sigma² ≈ 0.2231 and mu ≈ 4.4936.
            double cv2 = (sd / mean) * (sd / mean);
            double sigma2 = Math.Log(1.0 + cv2);
            double sigma = Math.Sqrt(sigma2);
            double mu = Math.Log(mean) - 0.5 * sigma2;
            double logX = Math.Log(x);
            return -logX - Math.Log(sigma) - 0.5 * Math.Log(2.0 * Math.PI) - 0.5 * (logX - mu) * (logX - mu) / sigma2;
        }
    }
}
