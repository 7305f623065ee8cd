/*
 * Pushes DNA kits read from a Gather SQLite file into a GDAT database, one named group of kits at
 * a time. PushGroupsAsync first refuses a GDAT file that fails SQLite's integrity check and then
 * brings its schema up to date. For each group, the first pushed kit settles the owner profile,
 * and later kits are attached, merged or left on their own profile. PushKitAsync then reads that
 * kit's matches, shared matches, segments and trees from Gather and hands them to the import
 * writer. Each kit's outcome and warnings go into a PushResult.
 */
using System.Text;
using DNAParse.Gather;
using static DNAParse.Gather.GdatPush;
using Gdat.Core;
using Gdat.Data;
using Gdat.Data.Import;
using Gdat.Data.Merge;
using Microsoft.Data.Sqlite;
using SQLite;
using ParseGdatPush = DNAParse.Gather.GdatPush;

namespace AlnoTro.People.Push;

/// <summary>
/// Pushes kits from the Gather SQLite database into a GDAT database.
///
/// The unit is a named GROUP of kits (<see cref="PushGroup"/>): one person owns N kits and is
/// shown once. An ungrouped kit is its own group.
/// </summary>
public sealed class GdatKitPusher
{
    /// <summary>
    /// The writer and the merge service both act on this database with the same clock, so every
    /// write in a push goes to one file.
    /// </summary>
    private readonly GdatDatabase _gdat;
    private readonly Action<string>? _log;
    private readonly string? _clientVersion;
    private readonly KitImportWriter _writer;
    private readonly PersonMergeService _merge;

    // Prefixed to every push fingerprint.
    internal const int PushFormat = 2;

    /// <summary>
    /// When no clock is given, a SystemClock is used for both the writer and the merge service.
    /// </summary>
    public GdatKitPusher(GdatDatabase gdat, Action<string>? log = null, string? clientVersion = null,
        IGdatClock? clock = null)
    {
        _gdat = gdat;
        _log = log;
        _clientVersion = clientVersion;
        _writer = new KitImportWriter(gdat, clock ?? new SystemClock());
        _merge = new PersonMergeService(gdat, clock ?? new SystemClock());
    }

    /// <summary>
    /// The vendor's fingerprint is prefixed with the format, so a vendor fingerprint "X" becomes
    /// "p2/X". Changing PushFormat changes every fingerprint recorded from then on.
    /// </summary>
    internal static string PushFingerprint(VendorSpec vendor, SQLiteConnection gather, string kitKey)
        => $"p{PushFormat}/" + vendor.Fingerprint(gather, kitKey);

    // ---- Push all: one group per distinct owner name, as today ----

    public Task<List<PushResult>> PushAllAsync(string gatherDbPath, CancellationToken ct = default)
    {
        // Each discovered kit becomes a group holding only that kit, named by its owner name, so
        // kits are never joined under one person here.
        var groups = new GdatPush(_log).DiscoverKits(gatherDbPath)
            .Select(k => new PushGroup { PersonName = k.OwnerName, Kits = { new PushKitRef { VendorName = k.Vendor, KitKey = k.KitKey } } })
            .ToList();
        return PushGroupsAsync(gatherDbPath, groups, ct);
    }

    // ---- Push selection: named groups ----

    public async Task<List<PushResult>> PushGroupsAsync(
        string gatherDbPath, IReadOnlyList<PushGroup> groups, CancellationToken ct = default)
    {
        // Never push into a damaged GDAT file as if it were healthy.
        _log?.Invoke("Checking the GDAT file...");
        // The check runs inside a read on the GDAT connection and returns its output lines joined
        // by "; ". A healthy file yields the single row "ok".
        string integrity = await _gdat.ReadAsync(async conn =>
        {
            await using var cmd = conn.CreateCommand();
            // The argument 3 caps how many problems SQLite reports, which keeps the message short
            // on a badly damaged file.
            cmd.CommandText = "PRAGMA integrity_check(3)";
            // A timeout of zero lets the check run as long as it needs on a large file.
            cmd.CommandTimeout = 0;
            var lines = new List<string>();
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            try
            {
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    string line = reader.GetString(0);
                    // Lines starting with "***" are dropped, so only real problem lines reach the
                    // message.
                    if (!line.StartsWith("***", StringComparison.Ordinal)) lines.Add(line);
                }
            }
            catch (SqliteException x) when (x.SqliteErrorCode is 11 or 26)
            {
                // These SQLite error codes mark a corrupt file or a file that is not a database.
                // The error's message becomes a result line, so the push is refused below instead
                // of throwing a raw SqliteException.
                lines.Add(x.Message);
            }
            return string.Join("; ", lines);
        }, ct).ConfigureAwait(false);
        // Anything other than exactly "ok" stops the push before anything is written. For example,
        // a joined result of "a; b" throws and quotes both lines.
        if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
            throw new GdatDatabaseException(GdatDatabaseProblem.Corrupt,
                "This GDAT database is damaged, so nothing was pushed into it. "
                + "Restore it from a backup, or push into a new GDAT file by clearing the GDAT file box."
                + (integrity.Length > 0 ? $" (SQLite: {integrity})" : ""));

        // The schema is updated only after the file passed the check. A backup may be taken, and
        // its path is reported.
        var ensure = await GdatSchemaEnsure.EnsureAsync(_gdat, eligibleForBackup: true, ct).ConfigureAwait(false);
        if (ensure.BackupPath != null)
            _log?.Invoke($"Prepared the GDAT file for AlnoTro (backup: {Path.GetFileName(ensure.BackupPath)})");
        if (!ensure.HasUniqueGuidIndex)
            _log?.Invoke("WARN this GDAT file has people sharing an identifier; it still works, but is worth repairing in GDAT");

        // The Gather connection stays open for every group and kit, and it is disposed when the
        // method returns.
        using var gather = ParseGdatPush.OpenGather(gatherDbPath);
        var results = new List<PushResult>();
        // Across the whole group set, each kit is pushed once: a kit listed in two groups is
        // refused by the second one rather than pushed twice.
        var pushed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var group in groups)
        {
            // A null or blank group name becomes "", which later makes each kit link under its own
            // kit key.
            string person = (group.PersonName ?? "").Trim();
            KitOwner? owner = null;
            // The source codes already used in this group, so that only one kit per company can
            // join a person.
            var sourcesThisPerson = new HashSet<int>();
            foreach (PushKitRef kit in group.Kits)
            {
                ct.ThrowIfCancellationRequested();
                // The result is added before any check, so skipped kits also appear in the output
                // with their warnings. Anchor-only kits are the exception and are removed again
                // below.
                var result = new PushResult { Vendor = kit.VendorName, KitKey = kit.KitKey, PersonName = person };
                results.Add(result);

                VendorSpec? vendor = GdatPush.VendorByName(kit.VendorName);
                if (vendor == null) { Warn(result, $"unknown vendor '{kit.VendorName}' — kit skipped"); continue; }
                // From here on the result and its warnings carry the vendor's own spelling of its
                // name, not the spelling the caller gave.
                result.Vendor = vendor.Name;

                if (string.IsNullOrWhiteSpace(kit.KitKey)) { Warn(result, "empty kit key — skipped"); continue; }
                // The key is the vendor name and the kit key, compared without case, so "A|k1" and
                // "a|K1" collide. It is recorded before the later checks, so a second listing is
                // refused even if the first one was skipped further down.
                if (!pushed.Add(vendor.Name + "|" + kit.KitKey))
                {
                    Warn(result, $"kit {kit.KitKey} listed more than once — skipped");
                    continue;
                }

                // A group can list a vendor whose tables the Gather file lacks. Such a kit is
                // skipped, not failed.
                if (!vendor.TablesPresent(gather))
                {
                    Warn(result, $"{vendor.Name} tables missing in gather DB — kit skipped");
                    continue;
                }

                // Two kits of one company for one person cannot both be imported: segments and
                // shared matches are kept per company per person.
                if (!sourcesThisPerson.Add(vendor.SourceCode))
                {
                    Warn(result, $"two {vendor.Name} kits in one group are not supported "
                        + "(segments and shared matches are kept per company per person) — kit skipped");
                    continue;
                }

                // A null source ID means the vendor's code is already taken by another company in
                // this GDAT file.
                int? sourceId = await _writer.EnsureSourceCodeAsync(vendor.SourceCode, ct).ConfigureAwait(false);
                if (sourceId == null)
                {
                    Warn(result, $"this GDAT file uses source code {vendor.SourceCode} for another company "
                        + $"and has no {vendor.Name} source — kit skipped");
                    continue;
                }
                int source = sourceId.Value;

                // The name the kit is linked under: the group's person, else the kit key.
                string? linkName = person.Length > 0 ? person : kit.KitKey;

                // Where GDAT already knows this kit, if anywhere.
                long? existingOwner = await _writer.FindOwnerOfKitAsync(
                    source, kit.KitKey, ct).ConfigureAwait(false);

                // Anchor-only kits have already used up their dedupe key and their company slot in
                // this group above.
                if (kit.AnchorOnly)
                {
                    // An anchor-only kit is not pushed itself; it only settles the person's owner
                    // when GDAT already knows it and no earlier kit of the group has done so.
                    results.Remove(result);
                    // Only an anchor that GDAT already knows can settle the owner, and only if no
                    // earlier kit has.
                    if (owner == null && existingOwner != null)
                        owner = await _writer.ResolveOwnerAsync(
                            source, kit.KitKey, linkName, ct).ConfigureAwait(false);
                    continue;
                }

                KitOwner target;
                // The first kit that is pushed fixes the owner for the rest of the group.
                if (owner == null)
                {
                    owner = await _writer.ResolveOwnerAsync(source, kit.KitKey, linkName, ct).ConfigureAwait(false);
                    target = owner.Value;
                }
                else
                {
                    // The kit belongs to another owner who has a profile of their own. It is
                    // refreshed there rather than moved, and the group's owner stays as it was.
                    bool separateProfile = existingOwner != null && existingOwner != owner.Value.OwnerId
                        && await _writer.OwnsProfileAsync(existingOwner.Value, ct).ConfigureAwait(false);
                    if (separateProfile)
                    {
                        target = await _writer.ResolveOwnerAsync(source, kit.KitKey, linkName, ct).ConfigureAwait(false);
                        Warn(result, $"kit {kit.KitKey} was already pushed as separate profile {target.ProfileId}; "
                            + $"data refreshed there — it was not moved to '{person}'");
                    }
                    else if (existingOwner != null && existingOwner != owner.Value.OwnerId)
                    {
                        try
                        {
                            await _merge.MergeAsync(owner.Value.OwnerId, existingOwner.Value, "auto", ct).ConfigureAwait(false);
                        }
                        catch (InvalidOperationException)
                        {
                            // The kit is already a match inside GDAT who cannot be merged into
                            // this person.
                            Warn(result, $"kit {kit.KitKey} is already in GDAT as a match who cannot be merged "
                                + "into this person (they differ on an identifier) — kit skipped");
                            // The result stays unpushed with its warning, and the group goes on
                            // with its next kit.
                            continue;
                        }
                        await _writer.AttachKitAsync(source, kit.KitKey, linkName, owner.Value.OwnerId, ct).ConfigureAwait(false);
                        target = owner.Value;
                        _log?.Invoke($"[{vendor.Name}] kit {kit.KitKey} was already in GDAT as a match; merged into profile {target.ProfileId}");
                    }
                    else
                    {
                        // The kit is new to GDAT or already belongs to this owner, so it is only
                        // linked.
                        await _writer.AttachKitAsync(source, kit.KitKey, linkName, owner.Value.OwnerId, ct).ConfigureAwait(false);
                        target = owner.Value;
                    }
                }

                result.ProfileId = target.ProfileId;
                _log?.Invoke($"[{vendor.Name}] pushing kit {kit.KitKey} ({linkName}) → profile {target.ProfileId}");
                await PushKitAsync(vendor, source, gather, kit.KitKey, target, result, ct).ConfigureAwait(false);
            }
        }

        return results;
    }

    private async Task PushKitAsync(VendorSpec vendor, int source, SQLiteConnection gather, string kitKey,
        KitOwner owner, PushResult result, CancellationToken ct)
    {
        // The fingerprint is taken from the Gather data before the import and is saved only after
        // the import returns.
        string fingerprint = PushFingerprint(vendor, gather, kitKey);

        var relatives = vendor.ReadRelatives(gather, kitKey);
        var icws = vendor.ReadIcws(gather, kitKey);
        var segments = vendor.ReadSegments(gather, kitKey);
        var trees = vendor.ReadTrees(gather, kitKey, _log);
        _log?.Invoke($"[{vendor.Name}] gather: {relatives.Count} matches, {icws.Count} ICW pairs, "
            + $"{segments.Count} segments, {trees.Count} tree rows");

        // Rows missing the key that ties them to a match are dropped: relatives without
        // RelativeKey, shared-match pairs missing either ID, segments without Id2 and tree rows
        // without RelativeKey.
        var import = new KitImport(source, owner.OwnerId, owner.ProfileId)
        {
            Matches = relatives
                .Where(r => !string.IsNullOrEmpty(r.RelativeKey))
                .Select(r => new KitMatch(r.RelativeKey!, r.RelativeName ?? "")
                {
                    ContactName = r.ContactName,
                    Sex = r.Gender,
                    Side = r.Side,
                    Email = r.Email,
                    MaternalHaplogroup = r.MaternalHaplogroup,
                    PaternalHaplogroup = r.PaternalHaplogroup,
                    Surnames = r.Surnames,
                    SharedCm = r.SharedCM,
                    Segments = r.Segments,
                    LongestSegment = r.LongestSegment,
                    Notes = r.Notes,
                    TreeUrl = r.TreeUrl,
                    ProfileUrl = r.ProfileUrl,
                    Ethnicity = r.Ethnicity,
                    Locations = r.Locations,
                }).ToList(),
            Icws = icws.Where(i => i.Id1 != null && i.Id2 != null)
                .Select(i => new KitIcw(i.Id1!, i.Id2!, i.TotalCM, i.Segments)).ToList(),
            Segments = segments.Where(s => s.Id2 != null)
                .Select(s => new KitSegment(s.Id2!, s.Chr, s.StartPoint, s.EndPoint, s.CM, s.SNPs)).ToList(),
            Trees = trees.Where(t => t.RelativeKey != null)
                .Select(t => new KitTreeRow(t.RelativeKey!, t.Seq)
                {
                    Name = t.Name,
                    Surname = t.Surname,
                    BirthYear = YearOrNull(t.BirthDateRaw),
                    BirthPlace = t.BirthPlace,
                    DeathYear = YearOrNull(t.DeathDateRaw),
                    DeathPlace = t.DeathPlace,
                }).ToList(),
        };

        KitImportCounts counts = await _writer.ImportAsync(import, ct).ConfigureAwait(false);
        // The push is recorded after ImportAsync returns, so an import that throws leaves no push
        // record.
        await _writer.RecordPushAsync(source, kitKey, owner.ProfileId, fingerprint, _clientVersion, ct).ConfigureAwait(false);

        result.Pushed = true;
        // The owner's own person is counted once, as new or as existing. For example, 5 inserted
        // match people plus a newly created owner gives 6.
        result.PersonsInserted = counts.PersonsInserted + (owner.PersonCreated ? 1 : 0);
        result.PersonsExisting = counts.PersonsExisting + (!owner.PersonCreated ? 1 : 0);
        result.ProfileToRelativeUpserts = counts.MatchRows;
        result.OwnerIcwInserted = counts.OwnerIcwInserted;
        result.OwnerIcwExisting = counts.OwnerIcwExisting;
        result.IcwInserted = counts.IcwInserted;
        result.IcwExisting = counts.IcwExisting;
        result.SegmentsInserted = counts.SegmentsInserted;
        result.SegmentUserDataCarried = counts.SegmentUserDataCarried;
        result.AhnentafelRows = counts.AhnentafelRows;
        result.MatchesWithTrees = counts.MatchesWithTrees;
        result.LockedTreesSkipped = counts.LockedTreesSkipped;

        _log?.Invoke($"[{vendor.Name}] matches: {counts.MatchRows}/{relatives.Count} " +
                     $"({counts.PersonsInserted} new people); shared matches: {counts.IcwInserted} added, " +
                     $"{counts.IcwExisting} already recorded (from an earlier push or the reverse pair)");
        // The segment line is logged whenever Gather had segments, even if none were inserted.
        if (counts.SegmentsInserted > 0 || segments.Count > 0)
            _log?.Invoke($"[{vendor.Name}] segments: {counts.SegmentsInserted}"
                + (counts.SegmentUserDataCarried > 0 ? $" ({counts.SegmentUserDataCarried} kept your group/side/flags)" : ""));
        if (trees.Count > 0)
            _log?.Invoke($"[{vendor.Name}] trees: {counts.AhnentafelRows} people across {counts.MatchesWithTrees} matches"
                + (counts.LockedTreesSkipped > 0 ? $" ({counts.LockedTreesSkipped} locked in GDAT, left alone)" : ""));
    }

    /// <summary>
    /// A year that ExtractYear cannot find, or any value of zero or less, becomes null. This keeps
    /// a missing year from being stored as 0.
    /// </summary>
    private static int? YearOrNull(string? date)
    {
        int y = DNAParse.Gather.GdatPush.ExtractYear(date);
        return y > 0 ? y : null;
    }

    /// <summary>
    /// The warning is both stored on the result and logged, tagged with the result's vendor name at
    /// that point.
    /// </summary>
    private void Warn(PushResult result, string message)
    {
        result.Warnings.Add(message);
        _log?.Invoke($"WARN [{result.Vendor}] {message}");
    }
}
