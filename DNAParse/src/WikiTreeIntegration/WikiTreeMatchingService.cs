using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using DatabaseCore.People;

namespace DNAParse.WikiTreeIntegration
{
    /// <summary>
    /// Pulls <see cref="DNA_Person"/> rows that still need a WikiTree lookup,
    /// queries a WikiTree provider for each, and stores the scored hits in
    /// <see cref="DNA_PersonWikiTreeCandidate"/> for later review. Also computes
    /// common WikiTree ancestors between pairs of persons once their WikiTree
    /// IDs are known.
    /// </summary>
    public class WikiTreeMatchingService : INotifyPropertyChanged
    {
        string _status = string.Empty;
        public string Status { get => _status; private set { _status = value; OnPropertyChanged(); } }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name. Setters raise the event even when
        /// the value is unchanged.
        /// </summary>
        void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        bool _isRunning;
        public bool IsRunning
        {
            get => _isRunning;
            private set { _isRunning = value; OnPropertyChanged(); }
        }

        int _progress;
        public int Progress { get => _progress; private set { _progress = value; OnPropertyChanged(); } }

        int _personsProcessed;
        public int PersonsProcessed { get => _personsProcessed; private set { _personsProcessed = value; OnPropertyChanged(); } }

        int _personsTotal;
        public int PersonsTotal { get => _personsTotal; private set { _personsTotal = value; OnPropertyChanged(); } }

        int _suggestionsCreated;
        public int SuggestionsCreated { get => _suggestionsCreated; private set { _suggestionsCreated = value; OnPropertyChanged(); } }

        string _lastError;
        public string LastError { get => _lastError; private set { _lastError = value; OnPropertyChanged(); } }

        // Optional injected provider. When null, the service resolves one
        // via WikiTreeProviderFactory, per call.
        private readonly IWikiTreeProvider _injectedProvider;

        public WikiTreeMatchingService(IWikiTreeProvider provider = null)
        {
            _injectedProvider = provider;
        }

        /// <summary>The batch provider, if configured.</summary>
        private IWikiTreeProvider BatchProvider
        {
            get
            {
                // An injected provider serves batch work only if it supports batch. Otherwise the
                // factory's batch source is used, which may be null and sends the work down the
                // live path.
                if (_injectedProvider is not null && _injectedProvider.SupportsBatch) return _injectedProvider;
                return WikiTreeProviderFactory.Batch;
            }
        }

        /// <summary>The interactive fallback used when no batch source serves a query.</summary>
        private IWikiTreeProvider LiveProvider =>
            _injectedProvider ?? WikiTreeProviderFactory.CreateLive();

        /// <summary>"live" or "dumpservice".</summary>
        public string ProviderName => BatchProvider is null ? WikiTreeProviderFactory.LiveKind : WikiTreeProviderFactory.DumpServiceKind;
        /// <summary>
        /// This re-reads BatchProvider each time, so it can change after reconfiguration or when
        /// the hosted login token changes.
        /// </summary>
        public bool UsingDumpService => BatchProvider is not null;

        /// <summary>Latest health snapshot from the dump service.</summary>
        WtServiceHealth _lastHealth;
        public WtServiceHealth LastHealth { get => _lastHealth; set { _lastHealth = value; OnPropertyChanged(); } }

        /// <summary>
        /// Exposed so a progress readout can show calls used against the daily cap.
        /// </summary>
        public int CallsToday => WikiTreeRateLimiter.CallsToday;
        public int MaxCallsPerDay => WikiTreeRateLimiter.MaxCallsPerDay;

        // Batch size sent to the service per request.
        private const int ServiceBatchSize = 300;

        /// <summary>
        /// Refreshes WikiTree candidates for every person the database reports
        /// as pending a WikiTree lookup, given <paramref name="staleAfterDays"/>.
        /// </summary>
        public async Task EnrichPendingAsync(int staleAfterDays, CancellationToken ct)
        {
            // A second call while a run is active returns immediately. The finally block clears
            // the flag, so an exception still frees it.
            if (IsRunning) return;

            try
            {
                IsRunning = true;
                LastError = null;
                Progress = 0;
                PersonsProcessed = 0;
                SuggestionsCreated = 0;

                IPeopleRegistry pDb = await PeopleRegistryProvider.GetAsync();

                Status = "Finding persons needing WikiTree lookup...";
                List<DNA_Person> pending = await pDb.GetPersonsPendingWikiTreeEnrichment(staleAfterDays);
                PersonsTotal = pending.Count;

                if (pending.Count == 0)
                {
                    Status = "Nothing to enrich — all eligible persons are up to date.";
                    return;
                }

                // The provider is read once so the whole run uses one source, even if
                // configuration or login changes mid-run.
                IWikiTreeProvider batch = BatchProvider;

                if (batch is not null)
                {
                    await EnrichViaServiceAsync(batch, pDb, pending, ct);
                }
                else
                {
                    await EnrichViaLiveAsync(pDb, pending, ct);
                }

                // After cancellation or an error, Status keeps the last progress or error text
                // instead of the summary.
                if (!ct.IsCancellationRequested && LastError == null)
                    Status = $"Done. {SuggestionsCreated} suggestion(s) created across {PersonsProcessed} person(s).";
            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// One-person variant: no progress/cancel plumbing, no long loop. With a
        /// batch provider the person is sent as a single-item batch; otherwise
        /// the live per-person path is used. Returns the number of candidate
        /// rows written, or 0 when the person is unknown or has too little data.
        /// </summary>
        public async Task<int> EnrichPersonAsync(string personGuid, CancellationToken ct)
        {
            IPeopleRegistry pDb = await PeopleRegistryProvider.GetAsync();

            DNA_Person person = await pDb.GetPerson(personGuid);
            if (person is null) return 0;

            IWikiTreeProvider batch = BatchProvider;

            if (batch is not null)
            {
                List<PersonParentRelative> parents = await pDb.GetParentRelativesForPersons(new List<string> { person.PersonGuid });
                WtPersonQuery query = BuildQuery(person, parents);
                if (query is null) return 0;

                // Exceptions from the provider reach the caller here, with no status row written.
                var results = await batch.MatchBatchAsync(new List<WtPersonQuery> { query }, ct);
                // An empty result list returns 0 without writing candidates or a status row.
                WtMatchResult result = results.FirstOrDefault();
                if (result is null) return 0;

                return await ApplyServiceResultAsync(pDb, person, result);
            }

            return await EnrichPersonViaLiveAsync(person, pDb, ct);
        }

        /// <summary>
        /// Batch path: one round-trip per chunk of <see cref="ServiceBatchSize"/>
        /// persons. A service outage mid-run just records <see cref="LastError"/>
        /// and leaves un-processed persons for the next run.
        /// </summary>
        private async Task EnrichViaServiceAsync(IWikiTreeProvider batch, IPeopleRegistry pDb, List<DNA_Person> pending, CancellationToken ct)
        {
            Status = $"Loading relatives for {pending.Count} person(s)...";
            List<PersonParentRelative> allParents = await pDb.GetParentRelativesForPersons(pending.Select(p => p.PersonGuid).ToList());
            Dictionary<string, List<PersonParentRelative>> parentsByChild = allParents
                .GroupBy(p => p.ChildPersonGuid)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Index persons by GUID once so each result row can write back
            // without a second pass over `pending`.
            var personsByGuid = pending.ToDictionary(p => p.PersonGuid);

            var queries = new List<WtPersonQuery>();
            foreach (DNA_Person p in pending)
            {
                // A person with no parent rows gets null here, which BuildQuery accepts.
                parentsByChild.TryGetValue(p.PersonGuid, out var parents);
                WtPersonQuery q = BuildQuery(p, parents);
                if (q is not null) queries.Add(q);
            }

            Status = $"Querying the WikiTree service for {queries.Count} person(s)...";
            try
            {
                int offset = 0;
                while (offset < queries.Count)
                {
                    // Cancellation is checked only between chunks. The request in flight receives
                    // ct.
                    if (ct.IsCancellationRequested) break;
                    // With 650 queries the chunks are 300, 300 and 50.
                    var chunk = queries.Skip(offset).Take(ServiceBatchSize).ToList();
                    var results = await batch.MatchBatchAsync(chunk, ct);

                    foreach (WtMatchResult result in results)
                    {
                        // Results are matched back by Id, which BuildQuery sets to PersonGuid. A
                        // result whose Id is not in the pending set is dropped and not counted.
                        if (!personsByGuid.TryGetValue(result.Id, out var person)) continue;
                        SuggestionsCreated += await ApplyServiceResultAsync(pDb, person, result);
                        PersonsProcessed++;
                    }

                    // Math.Round uses banker's rounding by default. 125 of 200 gives 62.5, which
                    // shows as 62.
                    Progress = PersonsTotal == 0 ? 0 : (int)Math.Round(100.0 * PersonsProcessed / PersonsTotal);
                    Status = $"Processed {PersonsProcessed}/{PersonsTotal} — {SuggestionsCreated} suggestion(s) so far";
                    offset += ServiceBatchSize;
                }

                // Persons that had too little data to build a query still get a
                // query-status row so the next run doesn't retry them instantly.
                var queried = new HashSet<string>(queries.Select(q => q.Id));
                // A service outage jumps to the catch and skips this loop, so persons without a
                // query get no status row on that run. After cancellation the check below exits at
                // once.
                foreach (DNA_Person p in pending.Where(p => !queried.Contains(p.PersonGuid)))
                {
                    if (ct.IsCancellationRequested) break;
                    await pDb.SaveWikiTreeQueryStatus(new DNA_WikiTreeQueryStatus
                    {
                        PersonGuid = p.PersonGuid,
                        LastQueriedDate = DateTime.UtcNow,
                        LastQueryResultCount = 0,
                        LastError = "not enough data to search (needs a surname or birth date)"
                    });
                    PersonsProcessed++;
                }
            }
            catch (WikiTreeServiceUnavailableException ex)
            {
                // Setting LastError stops EnrichPendingAsync from replacing this Status with the
                // "Done" text.
                LastError = ex.Message;
                Status = "WikiTree service unreachable — check Settings → WikiTree Service. (" + ex.Message + ")";
            }
        }

        /// <summary>
        /// Writes one service result to the local database: an accepted id is
        /// written to the person and stored as a "confirmed" candidate; an
        /// ambiguous result stores its candidate and alternates as "suggested".
        /// </summary>
        private static async Task<int> ApplyServiceResultAsync(IPeopleRegistry pDb, DNA_Person person, WtMatchResult result)
        {
            DateTime now = DateTime.UtcNow;
            var candidates = new List<DNA_PersonWikiTreeCandidate>();

            // All three conditions are needed before the person's WikiTree id is overwritten.
            // Otherwise the result falls through to the ambiguous branch or to an empty list.
            if (result.IsAccepted && !string.IsNullOrEmpty(result.WikiTreeId) && result.Candidate is not null)
            {
                await pDb.UpdatePersonWikiTreeId(person.PersonGuid, result.WikiTreeId);
                candidates.Add(ToCandidateRow(person.PersonGuid, result.Candidate, result.Confidence, result.Tier,
                    "confirmed", now));
            }
            else if (result.IsAmbiguous)
            {
                if (result.Candidate is not null)
                    candidates.Add(ToCandidateRow(person.PersonGuid, result.Candidate, result.Confidence, result.Tier, "suggested", now));
                foreach (WtAlternate alt in result.Alternates)
                    candidates.Add(ToCandidateRow(person.PersonGuid, alt, alt.Confidence, alt.Tier, "suggested", now));
            }

            // This is called even with an empty list, so a result that is neither accepted nor
            // ambiguous clears this person's stored candidates.
            await pDb.ReplaceWikiTreeCandidates(person.PersonGuid, candidates);
            await pDb.SaveWikiTreeQueryStatus(new DNA_WikiTreeQueryStatus
            {
                PersonGuid = person.PersonGuid,
                LastQueriedDate = now,
                LastQueryResultCount = candidates.Count,
                LastError = null
            });
            return candidates.Count;
        }

        private static DNA_PersonWikiTreeCandidate ToCandidateRow(string personGuid, WikiTreePerson hit,
            int confidence, string tier, string status, DateTime now)
        {
            return new DNA_PersonWikiTreeCandidate
            {
                PersonGuid = personGuid,
                WikiTreeId = hit.Name,
                WikiTreeNumericId = hit.Id,
                CandidateFirstName = hit.FirstName,
                CandidateLastName = hit.LastNameAtBirth,
                CandidateBirthDate = hit.BirthDate,
                CandidateDeathDate = hit.DeathDate,
                CandidateGender = hit.Gender,
                Confidence = confidence,
                MatchReason = tier,
                Status = status,
                LastQueriedDate = now
            };
        }

        private static WtPersonQuery BuildQuery(DNA_Person person, List<PersonParentRelative> parents)
        {
            // Whitespace counts as missing, and either a surname or a birth date is enough.
            // EnrichPersonViaLiveAsync applies the same rule.
            if (string.IsNullOrWhiteSpace(person.LastName) && string.IsNullOrWhiteSpace(person.BirthDate))
                return null; // not enough data to search with

            var q = new WtPersonQuery
            {
                Id = person.PersonGuid,
                FirstName = person.FirstName,
                LastName = person.LastName,
                BirthDate = person.BirthDate,
                DeathDate = person.DeathDate,
                Gender = person.Gender,
                BirthPlace = person.BirthPlace,
                DeathPlace = person.DeathPlace
            };

            if (parents is not null)
            {
                foreach (PersonParentRelative parent in parents)
                {
                    WtRelative rel = new WtRelative
                    {
                        FirstName = parent.FirstName,
                        LastName = parent.LastName,
                        BirthYear = ExtractYearInt(parent.BirthDate)
                    };

                    // The first father row and the first mother row win, compared
                    // case-insensitively. Further parent rows and other relation types are
                    // ignored.
                    if (string.Equals(parent.RelationType, "father", StringComparison.OrdinalIgnoreCase) && q.Father is null)
                        q.Father = rel;
                    else if (string.Equals(parent.RelationType, "mother", StringComparison.OrdinalIgnoreCase) && q.Mother is null)
                        q.Mother = rel;
                }
            }

            return q;
        }

        /// <summary>
        /// Interactive fallback — iterates every pending person one at a time
        /// through the live provider, sharing its daily cap.
        /// </summary>
        private async Task EnrichViaLiveAsync(IPeopleRegistry pDb, List<DNA_Person> pending, CancellationToken ct)
        {
            Status = $"Querying WikiTree for {pending.Count} person(s)...";

            foreach (DNA_Person person in pending)
            {
                if (ct.IsCancellationRequested) break;

                try
                {
                    int count = await EnrichPersonViaLiveAsync(person, pDb, ct);
                    SuggestionsCreated += count;
                }
                catch (WikiTreeDailyCapException capEx)
                {
                    LastError = capEx.Message;
                    Status = capEx.Message;
                    break;
                }
                catch (Exception ex)
                {
                    await pDb.SaveWikiTreeQueryStatus(new DNA_WikiTreeQueryStatus
                    {
                        PersonGuid = person.PersonGuid,
                        LastQueriedDate = DateTime.UtcNow,
                        LastQueryResultCount = 0,
                        LastError = ex.Message
                    });
                }

                // Failed persons count as processed, so Progress still reaches 100 when every
                // lookup throws.
                PersonsProcessed++;
                Progress = PersonsTotal == 0 ? 0 : (int)Math.Round(100.0 * PersonsProcessed / PersonsTotal);
                // CallsToday is computed rather than stored, so its change has to be raised by
                // hand.
                OnPropertyChanged(nameof(CallsToday));
                // Status text is refreshed only on every fifth person, while Progress updates on
                // each one.
                if (PersonsProcessed % 5 == 0)
                    Status = $"Processed {PersonsProcessed}/{PersonsTotal} — {SuggestionsCreated} suggestion(s) so far";
            }
        }

        /// <summary>
        /// Searches WikiTree by name and dates, ranks the top hits, and writes
        /// the result set to DNA_PersonWikiTreeCandidate. Returns the number of
        /// candidate rows written.
        /// </summary>
        private async Task<int> EnrichPersonViaLiveAsync(DNA_Person person, IPeopleRegistry pDb, CancellationToken ct)
        {
            // This returns before any status row is written, unlike the batch path, which records
            // "not enough data" for such persons.
            if (string.IsNullOrWhiteSpace(person.LastName) && string.IsNullOrWhiteSpace(person.BirthDate))
                return 0; // not enough data to search usefully

            var criteria = new WikiTreeSearchCriteria
            {
                FirstName = person.FirstName,
                LastName = person.LastName,
                BirthDate = person.BirthDate,
                DeathDate = person.DeathDate,
                Gender = person.Gender
            };

            List<WikiTreePerson> hits = await LiveProvider.SearchPersonAsync(criteria, 10, ct);

            List<(WikiTreePerson hit, int confidence, string tier)> scored =
                WikiTreeCandidateScorer.RankTop(person, hits, 5);

            DateTime now = DateTime.UtcNow;
            // Every live candidate is stored as "suggested". Only the service path writes
            // "confirmed" or sets the person's WikiTree id.
            List<DNA_PersonWikiTreeCandidate> candidates = scored.Select(r => new DNA_PersonWikiTreeCandidate
            {
                PersonGuid = person.PersonGuid,
                WikiTreeId = r.hit.Name,
                WikiTreeNumericId = r.hit.Id,
                CandidateFirstName = r.hit.FirstName,
                CandidateLastName = r.hit.LastNameAtBirth,
                CandidateBirthDate = r.hit.BirthDate,
                CandidateDeathDate = r.hit.DeathDate,
                CandidateGender = r.hit.Gender,
                Confidence = r.confidence,
                MatchReason = r.tier,
                Status = "suggested",
                LastQueriedDate = now
            }).ToList();

            await pDb.ReplaceWikiTreeCandidates(person.PersonGuid, candidates);
            // This path records the raw hit count. The service path records the number of
            // candidate rows written.
            await pDb.SaveWikiTreeQueryStatus(new DNA_WikiTreeQueryStatus
            {
                PersonGuid = person.PersonGuid,
                LastQueriedDate = now,
                LastQueryResultCount = hits.Count,
                LastError = null
            });

            return candidates.Count;
        }

        /// <summary>
        /// Computes common WikiTree ancestors between two persons, given as
        /// DNA-Person GUIDs so the pair direction is carried through to the
        /// saved rows. Returns the number of common-ancestor rows found;
        /// returns 0 when either person is unknown or has no linked WikiTree
        /// ID yet.
        /// </summary>
        public async Task<int> ComputeCrossTreeAncestorsAsync(string personAGuid, string personBGuid, int depth, CancellationToken ct)
        {
            IPeopleRegistry pDb = await PeopleRegistryProvider.GetAsync();

            DNA_Person personA = await pDb.GetPerson(personAGuid);
            DNA_Person personB = await pDb.GetPerson(personBGuid);

            if (personA is null || personB is null) return 0;

            if (string.IsNullOrEmpty(personA.WikiTreeId) || string.IsNullOrEmpty(personB.WikiTreeId))
            {
                // Not a failure — someone just hasn't been linked to WikiTree yet.
                return 0;
            }

            IWikiTreeProvider batch = BatchProvider;
            List<Computed_WikiTreeCommonAncestors> common;

            if (batch is not null)
            {
                Status = $"Asking the WikiTree service how {personA.DisplayName} and {personB.DisplayName} connect...";
                try
                {
                    common = await ConnectViaServiceAsync(batch, personA, personB, personAGuid, personBGuid, depth, ct);
                }
                catch (WikiTreeServiceUnavailableException ex)
                {
                    Status = "WikiTree service unreachable — check Settings → WikiTree Service. (" + ex.Message + ")";
                    // Returning here leaves the rows already stored for the pair untouched.
                    return 0;
                }
            }
            else
            {
                common = await ConnectViaLiveAsync(personA, personB, personAGuid, personBGuid, depth, ct);
            }

            // Stored rows for the pair are cleared before saving, so an empty result still removes
            // an earlier set.
            await pDb.ClearWikiTreeCommonAncestorsForPair(personAGuid, personBGuid);
            await pDb.SaveWikiTreeCommonAncestors(common);

            Status = $"Found {common.Count} shared WikiTree ancestor(s).";
            return common.Count;
        }

        /// <summary>
        /// Batch path — one ConnectAsync call returns every common ancestor
        /// already computed by the service; IsMRCA and GenerationFromA/B are
        /// taken directly from the service.
        /// </summary>
        private static async Task<List<Computed_WikiTreeCommonAncestors>> ConnectViaServiceAsync(IWikiTreeProvider batch, DNA_Person personA, DNA_Person personB, string personAGuid, string personBGuid, int depth, CancellationToken ct)
        {
            var common = new List<Computed_WikiTreeCommonAncestors>();
            // The same WikiTree id on both sides makes no service call. The caller still clears
            // and saves, leaving the pair with no rows.
            if (string.Equals(personA.WikiTreeId, personB.WikiTreeId, StringComparison.OrdinalIgnoreCase)) return common;

            var result = await batch.ConnectAsync(new List<string> { personA.WikiTreeId, personB.WikiTreeId }, depth, ct);
            WtPair pair = result.Pairs.FirstOrDefault();
            // A pair-level error gives an empty list, which the caller also stores as "no shared
            // ancestors".
            if (pair is null || !string.IsNullOrEmpty(pair.Error)) return common;

            DateTime computeDate = DateTime.UtcNow;

            foreach (WtCommonAncestorRow row in pair.CommonAncestors)
            {
                common.Add(new Computed_WikiTreeCommonAncestors
                {
                    PersonAGuid = personAGuid,
                    PersonBGuid = personBGuid,
                    AncestorWikiTreeId = row.AncestorWikiTreeId,
                    AncestorName = row.AncestorName,
                    AncestorBirthYear = row.AncestorBirthYear,
                    AncestorDeathYear = row.AncestorDeathYear,
                    GenerationFromA = row.GenerationFromA,
                    GenerationFromB = row.GenerationFromB,
                    IsMRCA = row.IsMRCA,
                    ComputeDate = computeDate
                });
            }

            return common;
        }

        /// <summary>
        /// Interactive fallback — walks both ancestor lists via the live
        /// provider and intersects them. Generations are estimated from each
        /// ancestor's position in its list.
        /// </summary>
        private async Task<List<Computed_WikiTreeCommonAncestors>> ConnectViaLiveAsync(DNA_Person personA, DNA_Person personB, string personAGuid, string personBGuid, int depth, CancellationToken ct)
        {
            Status = $"Walking WikiTree ancestors for {personA.DisplayName} and {personB.DisplayName}...";
            IWikiTreeProvider live = LiveProvider;
            List<WikiTreePerson> aAncestors = await live.GetAncestorsAsync(personA.WikiTreeId, depth, ct);
            List<WikiTreePerson> bAncestors = await live.GetAncestorsAsync(personB.WikiTreeId, depth, ct);

            // Only the first occurrence of each Id in B's list is kept, so B's generation comes
            // from its earliest position.
            var bById = new Dictionary<string, (WikiTreePerson person, int gen)>();
            for (int i = 0; i < bAncestors.Count; i++)
            {
                if (!string.IsNullOrEmpty(bAncestors[i].Id) && !bById.ContainsKey(bAncestors[i].Id))
                    bById[bAncestors[i].Id] = (bAncestors[i], EstimateGeneration(i));
            }

            var common = new List<Computed_WikiTreeCommonAncestors>();
            for (int i = 0; i < aAncestors.Count; i++)
            {
                WikiTreePerson ap = aAncestors[i];
                // Matching uses the numeric Id, but the row stores Name as AncestorWikiTreeId, and
                // the MRCA pass below works on those Name values.
                if (string.IsNullOrEmpty(ap.Id) || !bById.TryGetValue(ap.Id, out var b)) continue;
                // Each row takes its own UtcNow, so ComputeDate can differ slightly within one
                // run. The service path uses a single timestamp.
                common.Add(new Computed_WikiTreeCommonAncestors
                {
                    PersonAGuid = personAGuid,
                    PersonBGuid = personBGuid,
                    AncestorWikiTreeId = ap.Name,
                    AncestorName = ap.DisplayName,
                    AncestorBirthYear = ExtractYear(ap.BirthDate),
                    AncestorDeathYear = ExtractYear(ap.DeathDate),
                    GenerationFromA = EstimateGeneration(i),
                    GenerationFromB = b.gen,
                    IsMRCA = false, // computed below against the full set
                    ComputeDate = DateTime.UtcNow
                });
            }

            // A shared ancestor is only an MRCA if no other shared ancestor is
            // one of its own descendants — i.e. it is not the father or mother
            // of another shared ancestor in A's ancestor list.
            var sharedIds = new HashSet<string>(common.Select(c => c.AncestorWikiTreeId), StringComparer.OrdinalIgnoreCase);
            // A shared ancestor that turns up as the father or mother of another shared ancestor
            // in A's list is marked not MRCA. If a couple and their child are all shared, only the
            // child keeps IsMRCA true. Parent links are looked up only in A's list, so a parent
            // missing from that list cannot clear anyone.
            var idsWithDescendantsInSharedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (WikiTreePerson ap in aAncestors)
            {
                if (!sharedIds.Contains(ap.Name)) continue;
                // FirstOrDefault scans the whole list for each parent, so this pass grows with the
                // square of the list length.
                if (!string.IsNullOrEmpty(ap.FatherId) &&
                    aAncestors.FirstOrDefault(x => x.Id == ap.FatherId)?.Name is string f && !string.IsNullOrEmpty(f) && sharedIds.Contains(f))
                    idsWithDescendantsInSharedSet.Add(f);
                if (!string.IsNullOrEmpty(ap.MotherId) &&
                    aAncestors.FirstOrDefault(x => x.Id == ap.MotherId)?.Name is string mo && !string.IsNullOrEmpty(mo) && sharedIds.Contains(mo))
                    idsWithDescendantsInSharedSet.Add(mo);
            }
            foreach (Computed_WikiTreeCommonAncestors c in common)
                c.IsMRCA = !idsWithDescendantsInSharedSet.Contains(c.AncestorWikiTreeId);

            return common;
        }

        /// <summary>
        /// Worked values: index 0 → 0, 1 → 1, 2 → 1, 3 → 2, 6 → 2, 7 → 3, because floor(log2(i +
        /// 1)) steps up at 1, 3, 7, 15.
        /// </summary>
        private static int EstimateGeneration(int indexInList)
        {
            // A log2 of the list position is only a rough approximation of
            // true ancestor depth.
            return indexInList <= 0 ? 0 : (int)Math.Floor(Math.Log(indexInList + 1, 2));
        }

        private static string ExtractYear(string date)
        {
            // "1850-03-00" gives "1850", and "0000-04-12" gives null. A value with no hyphen is
            // returned whole.
            if (string.IsNullOrEmpty(date) || date == "0000-00-00") return null;
            var parts = date.Split('-');
            return parts.Length > 0 && parts[0] != "0000" ? parts[0] : null;
        }

        /// <summary>
        /// This returns the first four-digit run between 1000 and 2100. "abt 1850" gives 1850, and
        /// "0000-00-00" gives null.
        /// </summary>
        private static int? ExtractYearInt(string date)
        {
            if (string.IsNullOrWhiteSpace(date)) return null;
            for (int i = 0; i + 4 <= date.Length; i++)
            {
                if (char.IsDigit(date[i]) && char.IsDigit(date[i + 1]) && char.IsDigit(date[i + 2]) && char.IsDigit(date[i + 3]))
                {
                    if (int.TryParse(date.Substring(i, 4), out int y) && y >= 1000 && y <= 2100)
                        return y;
                }
            }
            return null;
        }
    }
}
