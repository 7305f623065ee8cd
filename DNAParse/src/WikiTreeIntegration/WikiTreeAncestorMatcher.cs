/*
 * Finds ancestors that a user's WikiTree tree shares with DNA matches stored in the local
 * database. FindCommonAncestorsAsync fetches the user's ancestors once, indexes them by WikiTree
 * ID, then fetches each match's ancestors in turn and records every ID found in both. Status,
 * MatchesProcessed and MatchesTotal change as the run proceeds and raise PropertyChanged so a
 * bound view can show progress.
 */
using DatabaseCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace DNAParse.WikiTreeIntegration
{
    public class WikiTreeAncestorMatcher
        : INotifyPropertyChanged
    {
        private readonly WikiTreeApi _api = new();
        private int _matchesProcessed;
        private int _matchesTotal;
        private string _status = string.Empty;

        //ancestor depth is the number of generations of ancestors to look for
        public async Task<List<WikiTreeAncestorMatch>> FindCommonAncestorsAsync(
            string userWikiTreeId,
            string kitGuid,
            int ancestorDepth,
            string dbFolder,
            string dbName,
            CancellationToken ct)
        {
            var results = new List<WikiTreeAncestorMatch>();
            // The database is initialized before it is queried for matches carrying WikiTree IDs.
            var dbM = new DBManager();
            dbM.ExportDir = dbFolder;

            await dbM.InitDB(dbName, false);

            // Step 1: Get user's ancestors from WikiTree
            Status = "Fetching your WikiTree ancestors...";
            var userAncestors = await _api.GetAncestorsAsync(userWikiTreeId, ancestorDepth, ct);
            if (userAncestors.Count == 0)
            {
                Status = "No ancestors found for your WikiTree profile.";
                return results;
            }

            // Build a lookup set of their WikiTree IDs for fast matching
            var userAncestorIndex = new Dictionary<string, WikiTreePerson>(StringComparer.OrdinalIgnoreCase);
            foreach (var person in userAncestors)
            {
                // Empty IDs and "0" are left out of the index, and the same check on the match
                // side keeps those placeholders from ever matching. Later duplicates overwrite
                // earlier ones, ignoring case.
                if (!string.IsNullOrEmpty(person.Id) && person.Id != "0")
                    userAncestorIndex[person.Id] = person;
            }

            Status = $"Found {userAncestorIndex.Count} of your ancestors on WikiTree.";

            // Step 2: Get matches with WikiTree IDs from local DB
            var matchesWithWt = await dbM.GetGedMatchMatchesWithWikiTree(kitGuid);
            if (matchesWithWt.Count == 0)
            {
                Status = "No GEDMatch matches have WikiTree IDs.";
                return results;
            }

            MatchesTotal = matchesWithWt.Count;
            Status = $"Checking {matchesWithWt.Count} matches with WikiTree IDs...";

            // Step 3: For each match with a WikiTree ID, pull their ancestors and look for overlap
            for (int i = 0; i < matchesWithWt.Count; i++)
            {
                if (ct.IsCancellationRequested)
                    break;

                var match = matchesWithWt[i];
                string matchWtId;
                // The text WikiTree name ID is preferred; the numeric WTId is used only when it is
                // empty.
                if (string.IsNullOrEmpty(match.WTNameID))
                {
                    matchWtId= match.WTId.ToString();
                }
                else
                    matchWtId = match.WTNameID;

                MatchesProcessed = i + 1;
                Status = $"WikiTree match {i + 1} of {matchesWithWt.Count}: {match.KitName ?? matchWtId}";

                try
                {
                    var matchAncestors = await _api.GetAncestorsAsync(matchWtId, ancestorDepth, ct);

                    foreach (var matchAncestor in matchAncestors)
                    {
                        if (string.IsNullOrEmpty(matchAncestor.Id) || matchAncestor.Id == "0")
                            continue;

                        // Each shared ancestor gives its own result, so one match can contribute
                        // several rows.
                        if (userAncestorIndex.TryGetValue(matchAncestor.Id, out var commonAncestor))
                        {
                            results.Add(new WikiTreeAncestorMatch
                            {
                                MatchKitGuid = match.kitb ?? string.Empty,
                                MatchWikiTreeId = matchWtId,
                                Ancestor = commonAncestor,
                                Generation = EstimateGeneration(commonAncestor, userAncestors)
                            });
                        }
                    }
                }
                catch (Exception)
                {
                    // Don't derail the whole search for one bad match
                }

                // Rate limit
                await Task.Delay(500, CancellationToken.None);
            }

            // MatchesProcessed counts matches started, so after a cancellation it reflects how far
            // the loop got.
            Status = $"Complete. Found {results.Count} common ancestor(s) across {MatchesProcessed} matches.";
            return results;
        }

        /// <summary>
        /// Treats the ancestor's position in the user's list as a place in a tree where each
        /// generation doubles: floor(log2(index+1)). Index 1 or 2 gives 1, and 3 to 6 give 2, e.g.
        /// index 5 gives floor(log2 6) = 2. Position 0 and an ID not in the list both give 0.
        /// </summary>
        private static int EstimateGeneration(WikiTreePerson person, List<WikiTreePerson> allAncestors)
        {
            var index = allAncestors.FindIndex(a => a.Id == person.Id);
            if (index <= 0) return 0;
            return (int)Math.Floor(Math.Log(index + 1, 2));
        }

        public string Status
        {
            get => _status;
            // Setters are private, and each raises PropertyChanged with its own name via
            // CallerMemberName.
            private set { _status = value; OnPropertyChanged(); }
        }

        public int MatchesProcessed
        {
            get => _matchesProcessed;
            private set { _matchesProcessed = value; OnPropertyChanged(); }
        }

        public int MatchesTotal
        {
            get => _matchesTotal;
            private set { _matchesTotal = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
