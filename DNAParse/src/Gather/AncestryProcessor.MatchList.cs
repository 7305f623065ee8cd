/*
 * Processes one page of a kit's DNA match list JSON: it checks the page belongs to the selected
 * kit, commits the page position, saves one group row per match, and queues follow-up visits for
 * matches that need them. Pages are handled one at a time behind _matchListSemaphore, and they
 * share the page counters (matchPage, matchTotalPages), the stale-page counts, the locked filter,
 * the registry of dispatched matches and the visit and index queues. Within a page the order is
 * fixed: position and total are read before the stale check, resume state is saved before the
 * match loop, and the next-page decision comes last. The method ends by queuing the next page URL
 * or, when nothing needed visiting, flagging the page for fast pagination.
 */
using DatabaseCore;
using AlnoTro.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace DNAParse.Gather
{
	public partial class AncestryProcessor : IBrowserProcessor
	{
		/// <summary>
		/// When fromRebuiltSurface is true, star and note come from the cached tag state instead of
		/// the page's own tags; all other fields are read the same way.
		/// </summary>
		private async Task HandleMatchList(Uri uri, string query, string jsonResponse, bool fromRebuiltSurface = false)
		{
			// Counted before the wait, so the pending count includes callers still queued on the
			// semaphore; the finally block decrements it on every exit.
			Interlocked.Increment(ref _matchListPending);
			// Everything after this runs inside the try, so every return path, including the early
			// ones, releases the semaphore and clears _processingMatchList.
			await _matchListSemaphore.WaitAsync();
			_processingMatchList = true;
			try
			{
				// Sentinel for an unknown total; it stays when the response has no totalPages, and
				// the status message below checks for it.
				int totalPages = 999999;
				int currentPages = 1;
				string[] pathParts = uri.AbsolutePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
				// The kit is the sixth non-empty path segment. A shorter path throws here, and the
				// finally block still releases the semaphore.
				string kitGuid = pathParts[5].ToUpper();
				// A page is dropped only when a kit is selected, the segment parses as a Guid, and
				// the two differ; an unparseable segment is still processed.
				if (_selectedKitGuid.HasValue && Guid.TryParse(kitGuid, out Guid pageKit) && (pageKit != _selectedKitGuid.Value))
				{
					AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry,
						$"Ignoring match list for kit {pageKit} (gathering {_selectedKitGuid.Value})",
						"HandleMatchList.KitMismatch");
					return;
				}
				AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry, $"Processing Matches List for {uri}", "HandleMatchList");
				// These request parameters give currentPage for the last-page math further down.
				NameValueCollection queryParams = HttpUtility.ParseQueryString(query);
				if (string.IsNullOrEmpty(queryParams["itemsPerPage"]))
				{
					queryParams["itemsPerPage"] = "50";
				}
				// Validate JSON before deserializing — Ancestry can return truncated responses
				// mid-gather when the HttpClient context is disrupted.
				dynamic json;
				try
				{
					// Parsing as a JObject first rejects truncated text and any non-object top
					// level before the dynamic deserialize runs.
					JObject.Parse(jsonResponse);
					json = JsonConvert.DeserializeObject(jsonResponse);
				}
				catch (Exception parseEx)
				{
					AppInsightsLogger.LogError(parseEx, AppInsightsLogger.ServiceArea.Ancestry,
						$"HandleMatchList: Failed to parse JSON for page (length={jsonResponse?.Length}): {parseEx.Message}",
						"HandleMatchList.ParseError");
					// Request the next page anyway so the gather doesn't stall
					if (!int.TryParse(queryParams["currentPage"], out int parseEarlyCurrentPage))
					{
						// Falls back to the last committed page when the request query has no
						// usable currentPage.
						parseEarlyCurrentPage = matchPage;
					}
					// Here the next page is added only when the known total says more pages exist
					// and a kit is selected. Unlike the normal path, there is no duplicate check.
					if (parseEarlyCurrentPage < matchTotalPages && _selectedKitGuid.HasValue)
					{
						_indexQueue.Add(BuildNextMatchPageUrl(parseEarlyCurrentPage + 1));
					}
					return;
				}
				if (json != null)
				{
					try
					{
						// A missing or non-numeric currentPage throws into the empty catch, so
						// currentPages stays 1 and _pageRetryCount is not reset. Example:
						// matchPage 4 and a response for page 5 moves matchPage to 5.
						currentPages = (int)json["currentPage"];
						// Only commit forward progress. Late responses can carry lower
						// page numbers and would otherwise overwrite the real position.
						if (currentPages >= matchPage)
						{
							matchPage = currentPages;
							// Forward progress — this page isn't stuck.
							_matchListStaleRetries.Clear();
						}
						_pageRetryCount = 0;
					}
					catch
					{
					}
					try
					{
						// When missing, totalPages stays at the sentinel and matchTotalPages keeps
						// its earlier value.
						totalPages = (int)json["totalPages"];
						matchTotalPages = totalPages;
					}
					catch
					{
					}
					// Stale response guard: if this page's position is BEHIND what we've
					// already processed, it's a late response — skip processing entirely.
					if (currentPages < matchPage)
					{
						// Only count stale hits while the gather is still running.
						if (_isRunning)
						{
							// Counts are kept per page number. Example: with matchPage 5, a third
							// stale arrival of page 3 reaches the limit of 3 and stops the gather.
							int staleAttempt = _matchListStaleRetries.TryGetValue(currentPages, out int prevStale) ? prevStale + 1 : 1;
							_matchListStaleRetries[currentPages] = staleAttempt;
							AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry,
								$"Ignoring stale match page {currentPages} (current matchPage={matchPage}, attempt {staleAttempt}/3)",
								"HandleMatchList.StaleResponse");
							// If this page keeps coming back stale, stop the gather.
							if (staleAttempt >= 3)
							{
								AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry,
									$"Match list stuck: page {currentPages} returned {staleAttempt} times while expecting page {matchPage}+ — stopping gather",
									"HandleMatchList.StuckBail");
								// Clearing before firing Stop means the next gather starts with no
								// carried-over counts.
								_matchListStaleRetries.Clear();
								_isRunning = false;
								await _stateMachine.FireAsync(Trigger.Stop);
							}
						}
						else
						{
							AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry,
								$"Ignoring stale match page {currentPages} (current matchPage={matchPage}, idle — not counted)",
								"HandleMatchList.StaleResponseIdle");
						}
						// Returning here skips saving, visits and the next-page request, so a
						// stale page never queues anything.
						return;
					}
					// Save page position so gather can resume from near where it stopped
					if (matchPage > 0 && matchTotalPages > 0)
					{
						// Only currentPage is replaced and the other filter parameters are kept.
						// Example: "?sort=DATE" with matchPage 7 becomes
						// "?sort=DATE&currentPage=7".
						NameValueCollection filterParams = HttpUtility.ParseQueryString(_currentFilter ?? "");
						filterParams["currentPage"] = matchPage.ToString();
						_currentFilter = "?" + filterParams.ToString();
						// Raised after _currentFilter is updated, so handlers read the new
						// position.
						ResumeStateSaved?.Invoke(this, EventArgs.Empty);
					}
					AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry, $"Processing match page {currentPages} of {totalPages} for kit {kitGuid}", "HandleMatchList.PageProcessed");

					// Request the DNA subnav (privacy/settings) page once per gather,
					// in the background.
					if (!_dnaSubnavFetched)
					{
						// The flag is set before the event is raised, so later pages skip the
						// request while it stays set.
						_dnaSubnavFetched = true;
						RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
						{
							Action = BrowserAction.Background,
							Url = AncestryDnaSubnavTestsUrl
						});
					}

					// Fire once per page so consumers see progress.
					if (totalPages == 999999)
					{
						// The sentinel check picks the message without "of N" when the total is
						// unknown.
						StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = $"Processing Match Page {currentPages}" });
					}
					else
					{
						StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = $"Processing Match Page {currentPages} of {totalPages}" });
					}
					// These start at the opposite extremes so the first value sets both ends; they
					// are still at the extremes afterwards only when no value was seen.
					long minCreatedDate = long.MaxValue;
					long maxCreatedDate = long.MinValue;
					decimal minCM = decimal.MaxValue;
					decimal maxCM = decimal.MinValue;
					Stopwatch matchLoopSw = Stopwatch.StartNew();
					long tagsMs = 0, addGroupMs = 0, needCheckMs = 0;
					int matchCount = 0, skippedCount = 0;
					// This return also skips the next-page request, so pagination does not
					// continue from a page without a matchList.
					if (json.matchList == null)
					{
						AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry,
							$"HandleMatchList: page {currentPages} returned with null matchList — skipping",
							"HandleMatchList.NullMatchList");
						return;
					}
					foreach (dynamic match in json.matchList)
					{
						try
						{
							decimal centimorgans;
							try
							{
								// A match without a cM value is counted as skipped and gets no
								// row, no tags and no visits.
								centimorgans = (decimal)match.relationship.sharedCentimorgans;
							}
							catch
							{
								// Skip matches without CM values (new match types, unexpected format)
								skippedCount++;
								continue;
							}
							if (centimorgans < minCM)
							{
								minCM = centimorgans;
							}
							if (centimorgans > maxCM)
							{
								maxCM = centimorgans;
							}
							Ancestry_matchGroups dbItem = new Ancestry_matchGroups();
							dbItem.testGuid = kitGuid;
							// Match ids are upper-cased so they compare with the upper-cased kit
							// and the cached tag-state keys.
							dbItem.matchGuid = ((string)match.sampleId).ToUpper();
							dbItem.matchTestDisplayName = string.Empty;
							dbItem.matchTestAdminDisplayName = string.Empty;
							try
							{
								// Confidence, segment count and meiosis are optional; when absent
								// they keep their defaults.
								dbItem.confidence = (float)match.relationship.confidence;
							}
							catch
							{
							}
							dbItem.sharedCentimorgans = centimorgans;
							try
							{
								dbItem.sharedSegment = (int)match.relationship.numSharedSegments;
							}
							catch
							{
							}

							if (match.tags != null)
							{
								// Tag keys: "1" = viewed, "2" = starred, "3" = note,
								// "5" = relationship code, "6" = paternal, "7" = maternal.
								if (((IDictionary<string, JToken>)match.tags).ContainsKey("1"))
								{
									dbItem.viewed = "True";
								}
								else
								{
									dbItem.viewed = "False";
								}
								if (fromRebuiltSurface)
								{
									// Rebuilt surface: take star and note from the cached tag state.
									if (_matchTagState.TryGetValue((kitGuid.ToUpperInvariant(), dbItem.matchGuid), out AncestryMatchTagState cachedState))
									{
										dbItem.starred = cachedState.Starred ? "True" : "False";
										dbItem.note = cachedState.Note;
									}
								}
								else
								{
									if (((IDictionary<string, JToken>)match.tags).ContainsKey("2"))
									{
										dbItem.starred = "True";
									}
									else
									{
										dbItem.starred = "False";
									}
									// The JObject indexer gives null for an absent key, which
									// stores an empty note.
									if (match.tags["3"] != null)
									{
										dbItem.note = match.tags["3"].ToString();
									}
									else
									{
										dbItem.note = string.Empty;
									}
								}
								if (((IDictionary<string, JToken>)match.tags).ContainsKey("5"))
								{
									string relationshipKey = match.tags["5"].ToString();
									try
									{
										string kinshipValue = null;
										// The lookup order is the dictionary, then
										// ParseKinshipCode, then the raw code. A parse result
										// equal to its input counts as a failed parse. A blank
										// code leaves kinshipValue null.
										if (_kin.ContainsKey(relationshipKey))
										{
											kinshipValue = _kin[relationshipKey];
										}
										else if (!string.IsNullOrWhiteSpace(relationshipKey))
										{
											// Not in dictionary — try to parse the code;
											// if that fails, keep the raw code
											var parsed = ParseKinshipCode(relationshipKey);
											if (parsed != relationshipKey)
											{
												kinshipValue = parsed;
											}
											else
											{
												AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry,
													$"Kinship code '{relationshipKey}' not found in dictionary and couldn't be parsed (dict size: {_kin.Count})",
													"HandleMatchList.Kinship");
												kinshipValue = relationshipKey;
											}
										}

										// Only keep a relationship label that is plausible for the shared cM.
										if (kinshipValue != null && IsRelationshipLabelPlausible(kinshipValue, dbItem.sharedCentimorgans))
										{
											dbItem.groupName = kinshipValue;
										}
									}
									catch (Exception kinEx)
									{
										AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry,
											"Error looking up kinship code '" + relationshipKey + "': " + kinEx.Message,
											"HandleMatchList.Kinship");
										dbItem.groupName = relationshipKey;
									}
								}
								if (((IDictionary<string, JToken>)match.tags).ContainsKey("6"))
								{
									dbItem.paternal = true;
								}
								else
								{
									dbItem.paternal = false;
								}
								if (((IDictionary<string, JToken>)match.tags).ContainsKey("7"))
								{
									dbItem.maternal = true;
								}
								else
								{
									dbItem.maternal = false;
								}
							}
							else
							{
								// Without tags, a rebuilt-surface row keeps starred unset. Note,
								// relationship, paternal and maternal are not assigned on this
								// path.
								if (!fromRebuiltSurface)
								{
									dbItem.starred = "False";
								}
								dbItem.viewed = "False";
							}
							dbItem.userPhoto = string.Empty;
							dbItem.matchTestAdminUcdmId = string.Empty;
							dbItem.subjectGender = string.Empty;
							try
							{
								dbItem.meiosisValue = (int)match.relationship.meiosis;
							}
							catch
							{
							}
							string clusterType = match.matchClusterCode;
							// A blocked cluster code is never stored as parentCluster.
							if (!string.IsNullOrEmpty(clusterType) && !string.Equals(clusterType, "blocked", StringComparison.OrdinalIgnoreCase))
							{
								dbItem.parentCluster = clusterType;
							}
							dbItem.created_date = match.createdDate;
							// Track date range for the filter info line
							try
							{
								// A non-numeric date throws into the empty catch, and only
								// positive epochs widen the range.
								long createdEpoch = match.createdDate;
								if (createdEpoch > 0)
								{
									if (createdEpoch < minCreatedDate) minCreatedDate = createdEpoch;
									if (createdEpoch > maxCreatedDate) maxCreatedDate = createdEpoch;
								}
							}
							catch { }
							long tagStart = matchLoopSw.ElapsedMilliseconds;
							try
							{
								// Second pass over the tags to store named tag rows. Object tags
								// are keyed by property name and array tags by element text; only
								// keys found in _tags produce a row.
								JToken matchTags = match.tags as JToken;
								if (matchTags != null
									&& (matchTags.Type == JTokenType.Object || matchTags.Type == JTokenType.Array))
								{
									foreach (JToken tag in matchTags)
									{
										string tagKey = (tag is JProperty jProp)
											? jProp.Name
											: tag.ToString();
										if (_tags.TryGetValue(tagKey, out string tagName))
										{
											DNA_Tag t = new DNA_Tag
											{
												name = tagName,
												matchguid = dbItem.matchGuid,
												testguid = dbItem.testGuid,
												company = "Ancestry",
												created_date = DateTime.Now.ToString("yyyy-MM-dd")
											};
											// Failures here are swallowed, so a tag error never
											// blocks saving the group row.
											await _dbAdmin.Add_DNATag(t);
										}
									}
								}
							}
							catch
							{
							}
							tagsMs += matchLoopSw.ElapsedMilliseconds - tagStart;
							long addStart = matchLoopSw.ElapsedMilliseconds;
							// The returned row's run dates drive the visit decision below; null
							// means nothing was stored before.
							Ancestry_matchGroups savedItem = await _dbAdmin.AddGroupItem(dbItem);
							addGroupMs += matchLoopSw.ElapsedMilliseconds - addStart;
							matchCount++;
							// A kit segment that is not a Guid still saves the row, but no visits
							// are queued.
							if (Guid.TryParse(kitGuid, out Guid kitGuidResult))
							{
								// Decide which follow-up visits this match needs, based on the
								// stored row's last run dates.
								Guid visitKit = _selectedKitGuid.GetValueOrDefault(kitGuidResult);
								// A non-Guid match id leaves Guid.Empty, which is then used as the
								// registry key.
								Guid.TryParse(dbItem.matchGuid, out Guid matchGuidResult);
								// Pairs already registered are counted as skipped, so skippedCount
								// mixes these with matches that had no cM.
								if (_matches.ContainsKey((visitKit, matchGuidResult)))
								{
									skippedCount++;
								}
								else
								{
									long t1 = matchLoopSw.ElapsedMilliseconds;
									bool needsTree;
									bool needsIcw;
									bool needsMatch;
									bool needsEthnicity;
									if (savedItem == null)
									{
										// Row never existed — queue everything enabled.
										needsTree = Tree;
										needsIcw = ICWSetting != IcwSetting.None;
										// The match visit follows the Tree setting; there is no
										// separate switch for it.
										needsMatch = Tree;
										needsEthnicity = Ethnicity;
									}
									else if (ForceRefresh)
									{
										// Refresh: walk every row.
										needsTree = Tree;
										needsIcw = ICWSetting != IcwSetting.None;
										needsMatch = Tree;
										needsEthnicity = Ethnicity;
									}
									else
									{
										// Steady-state: queue when treeRunDate / icwRunDate /
										// matchRunDate is missing or older than RefreshDaysThreshold.
										bool ancestryTreeCall = false;
										// An empty date means the step never ran; an unparseable
										// date leaves false. Example: with RefreshDaysThreshold
										// 30, a tree run 40 days ago gives 40 > 30, so it is due.
										if (!string.IsNullOrEmpty(savedItem.treeRunDate))
										{
											if (DateTime.TryParse(savedItem.treeRunDate, out DateTime treeRun))
											{
												TimeSpan dt = DateTime.Now - treeRun;
												ancestryTreeCall = dt.TotalDays > RefreshDaysThreshold;
											}
										}
										else
										{
											ancestryTreeCall = true;
										}
										bool ancestryIcwCall = false;
										if (!string.IsNullOrEmpty(savedItem.icwRunDate))
										{
											if (DateTime.TryParse(savedItem.icwRunDate, out DateTime icwRun))
											{
												TimeSpan dt = DateTime.Now - icwRun;
												ancestryIcwCall = dt.TotalDays > RefreshDaysThreshold;
											}
										}
										else
										{
											ancestryIcwCall = true;
										}
										bool icwExpired = ancestryIcwCall;

										bool ancestryMatchCall = false;
										if (!string.IsNullOrEmpty(savedItem.matchRunDate))
										{
											if (DateTime.TryParse(savedItem.matchRunDate, out DateTime matchRun))
											{
												TimeSpan dt = DateTime.Now - matchRun;
												ancestryMatchCall = dt.TotalDays > RefreshDaysThreshold;
											}
										}
										else
										{
											ancestryMatchCall = true;
										}
										bool matchExpired = ancestryMatchCall;

										// Short-circuiting means the database tree check runs only
										// when the date is due and Tree is on.
										needsTree = ancestryTreeCall && Tree
											&& await _dbAdmin.AncestryNeedTree(matchGuidResult.ToString(), false, RefreshDaysThreshold);
										needsIcw = icwExpired && ICWSetting != IcwSetting.None;
										needsMatch = matchExpired && Tree;
										needsEthnicity = Ethnicity
											&& await _dbAdmin.AncestryNeedEthnicity(matchGuidResult.ToString());
									}
									long t2 = matchLoopSw.ElapsedMilliseconds;
									needCheckMs += t2 - t1;
									// Non-short-circuit OR; all four flags are already computed.
									if (needsMatch | needsTree | needsIcw | needsEthnicity)
									{
										// Register the (kit, match) pair so the same match
										// isn't dispatched twice.
										_matches[(visitKit, matchGuidResult)] =
											(dbItem.sharedCentimorgans, needsTree, needsIcw);
										// Tree and match needs share one compare-page visit.
										if (needsTree || needsMatch)
										{
											VisitItem item = new VisitItem
											{
												cM = dbItem.sharedCentimorgans,
												url = $"https://www.ancestry.com/discoveryui-matches/compare/{visitKit}/with/{matchGuidResult}",
												matchGuid = matchGuidResult.ToString(),
												urlType = VisitType.match
											};
											// BinarySearch returns the complement of the insertion
											// point when there is no equal item, so ~index keeps
											// _visitQueue in VisitItem order. Every insert in this
											// method uses this path, which keeps the list sorted
											// for later searches.
											int index = _visitQueue.BinarySearch(item);
											if (index < 0)
											{
												index = ~index;
											}
											// Once the gather has stopped, nothing is added to the
											// visit queue.
											if (_isRunning)
											{
												_visitQueue.Insert(index, item);
											}
										}
										if (needsIcw)
										{
											VisitItem item = new VisitItem
											{
												cM = dbItem.sharedCentimorgans,
												url = BuildIcwUrl(visitKit, matchGuidResult),
												matchGuid = matchGuidResult.ToString(),
												urlType = VisitType.pop
											};
											int index = _visitQueue.BinarySearch(item);
											if (index < 0)
											{
												index = ~index;
											}
											if (_isRunning)
											{
												_visitQueue.Insert(index, item);
											}
										}
										if (needsEthnicity)
										{
											VisitItem item = new VisitItem
											{
												cM = dbItem.sharedCentimorgans,
												url = $"https://www.ancestry.com/discoveryui-matches/compare/{visitKit}/with/{matchGuidResult}/ethnicity",
												matchGuid = matchGuidResult.ToString(),
												urlType = VisitType.ethnicity
											};
											int index = _visitQueue.BinarySearch(item);
											if (index < 0)
											{
												index = ~index;
											}
											if (_isRunning)
											{
												_visitQueue.Insert(index, item);
											}
										}
									}
								}
							}
						}
						catch (Exception matchEx)
						{
							// A failure in one match is logged and the loop moves on to the next
							// match.
							AppInsightsLogger.LogError(matchEx, AppInsightsLogger.ServiceArea.Ancestry, $"Error Processing Match {match.sampleId}", "ProcessMatchList");
						}
					}
					matchLoopSw.Stop();
					AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry, $"HandleMatchList page {currentPages}: {matchCount} matches in {matchLoopSw.ElapsedMilliseconds}ms (tags={tagsMs}ms, addGroup={addGroupMs}ms, needChecks={needCheckMs}ms, skipped={skippedCount})", "HandleMatchList.Timing");
					// Determine what the filter was for the info line.
					// Prefer _currentFilter (locked at session start) over the response query.
					string filterForInfo = _currentFilter ?? query;
					NameValueCollection filterParsed = HttpUtility.ParseQueryString(filterForInfo);
					string sortValue = filterParsed["sort"];
					// A date sort with at least one positive date reports a date range. Otherwise
					// any seen cM reports a cM range, and with neither, nothing is emitted.
					if (string.Equals(sortValue, "DATE", StringComparison.OrdinalIgnoreCase) && minCreatedDate < long.MaxValue && maxCreatedDate > long.MinValue)
					{
						EmitFilterInfo(filterForInfo, FormatDateRange(minCreatedDate, maxCreatedDate));
					}
					else if (minCM < decimal.MaxValue && maxCM > decimal.MinValue)
					{
						EmitFilterInfo(filterForInfo, FormatCmRange(minCM, maxCM));
					}
				}
				// This page number comes from the request query, not the JSON, and defaults to 1.
				// It drives only the last-page math and the log lines.
				if (!int.TryParse(queryParams["currentPage"], out int currentPage))
				{
					currentPage = 1;
				}
				bool isLastPage = true;
				// Prefer Ancestry's own 'isLastPage' flag; fall back to comparing the
				// page number with totalPages when it is missing or can't be parsed.
				dynamic isLastPageVal = (json != null) ? json["isLastPage"] : null;
				if (isLastPageVal != null)
				{
					// Example: "True" or "false" parse; any other text falls back to the page
					// comparison.
					if (!bool.TryParse(isLastPageVal.ToString(), out isLastPage))
					{
						// Unparseable field — apply math
						isLastPage = currentPage >= matchTotalPages;
						AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry,
							$"isLastPage not parseable (value='{isLastPageVal}'), falling back to page comparison: {currentPage}/{matchTotalPages}",
							"HandleMatchList.IsLastPageFallback");
					}
				}
				else
				{
					// Field missing — apply math
					isLastPage = currentPage >= matchTotalPages;
					AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry,
						$"isLastPage field missing, falling back to page comparison: {currentPage}/{matchTotalPages}",
						"HandleMatchList.IsLastPageFallback");
				}

				// Continues only while not on the last page and with a kit selected; otherwise the
				// completion log runs.
				if (!isLastPage && _selectedKitGuid.HasValue)
				{
					// The next-page URL is built from _currentFilter so pagination stays
					// consistent; log when the response's sort differs from it.
					NameValueCollection responseParams = HttpUtility.ParseQueryString(query);
					NameValueCollection filterParams = HttpUtility.ParseQueryString(_currentFilter ?? "");
					string respSort = responseParams["sort"];
					string filterSort = filterParams["sort"];
					if (!string.Equals(respSort, filterSort, StringComparison.OrdinalIgnoreCase))
					{
						AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry,
							$"Next page {matchPage + 1}: response query differed from locked filter "
							+ $"(response='{query}', filter='{_currentFilter}') — using locked filter",
							"HandleMatchList.NextPage");
					}
					// Built from the committed matchPage rather than this request's page, so a
					// late or repeated page cannot move the position backwards.
					string nextPageUrl = BuildNextMatchPageUrl(matchPage + 1);
					// The membership check stops the same page URL from being queued twice.
					if (!_indexQueue.Contains(nextPageUrl))
					{
						_indexQueue.Add(nextPageUrl);
					}
				}
				else
				{
					AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry, $"Completed all match pages ({currentPage} of {matchTotalPages}) for kit {kitGuid}", "HandleMatchList.Complete");
				}

				// Fast pagination: when this page queued nothing to visit, flag it so the
				// next page can be requested right away.
				if (_visitQueue.Count == 0 && _pendingPagination == null && !isLastPage)
				{
					_matchPageProcessedNoVisits = true;
					AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry,
						$"Match page {currentPage} processed with no visits needed — fast pagination enabled",
						"HandleMatchList.FastPagination");
				}
			}
			finally
			{
				// Cleared before the release, so the next page to enter sets the flag again for
				// itself.
				_processingMatchList = false;
				_matchListSemaphore.Release();
				Interlocked.Decrement(ref _matchListPending);
			}
		}
	}
}
