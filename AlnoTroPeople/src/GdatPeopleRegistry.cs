/*
 * Serves Gather's people registry from a GDAT file instead of Gather's own database. Every public
 * override gets the database through OpenAsync, builds a short-lived repository or service over it
 * with the shared clock, and converts between GDAT rows and Gather's models. Reads go through
 * ForReadAsync, which turns a missing or broken file into a null database and keeps the error text
 * for the Project Manager. Writes go through ForWriteAsync, which creates the file when it is
 * absent. Kits and matches move between Gather guids and GDAT (source, key) pairs through
 * KitCrosswalk, and a person's keys are shown to Gather as "k:"-prefixed row ids.
 */
using System.Collections.Concurrent;
using System.Globalization;
using DatabaseCore;
using DatabaseCore.People;
using Gdat.Core;
using Gdat.Data;
using Gdat.Data.Import;
using Gdat.Data.Merge;
using Gdat.Data.Repositories;
using Microsoft.Extensions.Logging;

namespace AlnoTro.People;

/// <summary>
/// The gathered people, kept in a GDAT file rather than in the embedded Gather database.
///
/// This class translates Gather's ids into GDAT's keys on the way in and back again on the way
/// out, so that turning it on does not require correcting anything in the tree projects.
/// </summary>
public sealed class GdatPeopleRegistry : GatherPeopleRegistry, IAsyncDisposable
{
    /// <summary>
    /// Called again on every open instead of being read once. Its full path is compared with
    /// _dbPath to decide whether the cached database can be reused or must be closed and reopened.
    /// </summary>
    private readonly Func<string> _currentPath;
    /// <summary>
    /// Only called when a write needs the file and no file exists at the path. The database it
    /// returns still goes through the compatibility check and schema ensure, with upgradeExisting
    /// false because it is new.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<GdatDatabase>> _createFile;
    /// <summary>
    /// Handed to every repository, service and writer this class builds. SystemClock is used when
    /// the constructor gets none.
    /// </summary>
    private readonly IGdatClock _clock;
    /// <summary>
    /// Holds one slot, so only one OpenAsync runs at a time. It covers the checks and assignments
    /// of _db, _dbPath and _problem during an open, not the repository calls made afterwards.
    /// </summary>
    private readonly SemaphoreSlim _openLock = new(1, 1);

    /// <summary>The company each cluster was read under, so its members can be read back by id alone.</summary>
    private readonly ConcurrentDictionary<long, int> _hubSource = new();

    /// <summary>
    /// The cached open database, paired with _dbPath. It is null before the first successful open,
    /// after DisposeAsync, after a read finds no file, and after an open whose checks failed.
    /// </summary>
    private GdatDatabase? _db;
    private string? _dbPath;
    /// <summary>
    /// The message of the last GdatDatabaseException seen by ForReadAsync. OpenAsync clears it on
    /// every attempt that does not reuse the cached database, so a later good open erases an
    /// earlier problem.
    /// </summary>
    private string? _problem;

    /// <summary>Provenance on a person that came in from a GEDCOM tree.</summary>
    private const string GedcomPrefix = "gedcom:";

    /// <summary>The key of a Gather tree that has no downloaded tree id of its own.</summary>
    private const string LocalTreePrefix = "local:";

    /// <summary>The guid Gather sees for a person's key: the key's row id behind this prefix.</summary>
    private const string KeyIdPrefix = "k:";

    /// <summary>At most this many merge candidates are offered.</summary>
    private const int MaxMergeCandidates = 200;

    /// <param name="currentPath">The path of the file Gather has open. Asked for on every call, because
    /// it changes when a kit file is selected or switched in the UI.</param>
    /// <param name="createFile">Builds a brand-new, correctly-initialised GDAT file at the given path.
    /// GDAT will not invent one, so creation lives in the host next to the file dialogs.</param>
    public GdatPeopleRegistry(DatabaseCore.DBManager gather,
        Func<string> currentPath,
        Func<string, CancellationToken, Task<GdatDatabase>> createFile,
        IGdatClock? clock = null) : base(gather)
    {
        // Both delegates are required because every open depends on them. The clock is optional.
        _currentPath = currentPath ?? throw new ArgumentNullException(nameof(currentPath));
        _createFile = createFile ?? throw new ArgumentNullException(nameof(createFile));
        _clock = clock ?? new SystemClock();
    }

    // GDAT's one-writer rule is easiest to keep by funnelling the opening through one place.
    private async Task<GdatDatabase> OpenAsync(bool create)
    {
        // No cancellation token is passed, so a caller waits until any open already in progress
        // has finished. The finally block releases the slot even when the open throws.
        await _openLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // GetFullPath makes a relative path and its absolute form compare equal. The
            // comparison below is ordinal, so two spellings that differ only in case count as
            // different files and cause a reopen.
            string path = Path.GetFullPath(_currentPath());
            // The cached handle is only reused while its file still exists. If the file was
            // deleted, the handle is disposed and the missing-file branch below runs, which
            // returns null on a read and creates a new file on a write.
            if (_db is not null && string.Equals(_dbPath, path, StringComparison.Ordinal) && File.Exists(path))
                return _db;
            if (_db is not null)
            {
                // The old handle is closed before any new file is opened, so at most one
                // GdatDatabase is held. Because _db is set to null first, a failed open below
                // leaves nothing cached, and the next call tries again from scratch.
                await _db.DisposeAsync().ConfigureAwait(false);
                _db = null;
            }

            _problem = null;
            var created = false;
            GdatDatabase db;
            if (File.Exists(path))
            {
                db = await GdatDatabase.OpenAsync(path).ConfigureAwait(false);
            }
            else
            {
                // A read of a path with no file returns null. The null-forgiving operator only
                // silences the non-nullable return type, so every read path checks the result for
                // null before using it.
                if (!create) return null!;
                // Creation cannot be cancelled. The created flag records that the file is new, so
                // the schema step below does not try to upgrade it.
                db = await _createFile(path, CancellationToken.None).ConfigureAwait(false);
                created = true;
            }

            // If the compatibility check or the schema step throws, the new handle is disposed and
            // the exception rethrown. A file that fails the checks is therefore neither left open
            // nor cached.
            try
            {
                GdatFileStatus status = await GdatCompatibility.CheckAsync(db).ConfigureAwait(false);
                if (!status.IsPeopleReady)
                    throw new GdatDatabaseException(GdatDatabaseProblem.CannotOpen, status.Problem!);
                // Existing files may be upgraded to the current schema, while files just built by
                // _createFile are only ensured.
                await GdatSchemaEnsure.EnsureAsync(db, upgradeExisting: !created).ConfigureAwait(false);
            }
            catch
            {
                await db.DisposeAsync().ConfigureAwait(false);
                throw;
            }

            // The cache is filled only after every check has passed, so a later call reuses only a
            // database that opened cleanly.
            _db = db;
            _dbPath = path;
            return db;
        }
        finally
        {
            _openLock.Release();
        }
    }

    /// <summary>
    /// Only GdatDatabaseException is caught; other exceptions still reach the caller. A missing
    /// file and a broken file both come back as null, and _problem is what tells them apart: it
    /// stays null for a missing file and holds the message for a broken one.
    /// </summary>
    private async Task<GdatDatabase> ForReadAsync()
    {
        try { return await OpenAsync(create: false).ConfigureAwait(false); }
        catch (GdatDatabaseException ex)
        {
            // A broken file must not make every screen throw; the Project Manager shows this text instead.
            _problem = ex.Message;
            return null!;
        }
    }

    /// <summary>
    /// Never returns null: with create true, OpenAsync either returns a database or throws, and
    /// every exception reaches the caller unchanged.
    /// </summary>
    private Task<GdatDatabase> ForWriteAsync()
        => OpenAsync(create: true);

    /// <summary>
    /// A new repository is built for each call rather than kept, so each one wraps whatever
    /// database is current after the path check.
    /// </summary>
    private PeopleRepository People(GdatDatabase db) => new(db, _clock);
    private ManualMatchRepository Manual(GdatDatabase db) => new(db, _clock);
    private PersonMergeService Merges(GdatDatabase db) => new(db, _clock);

    /// <summary>
    /// Performs a read open first so the text reflects the file at the current path. The result is
    /// null both when the file is fine and when there is no file.
    /// </summary>
    public override async Task<string?> GetPersonStoreProblem()
    {
        await ForReadAsync().ConfigureAwait(false);
        return _problem;
    }

    /// <summary>
    /// Releases the cached database. A call made after this goes back through OpenAsync and opens
    /// the file again.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_db is not null) await _db.DisposeAsync().ConfigureAwait(false);
        _db = null;
    }

    // --- persons --------------------------------------------------------------------------------

    /// <summary>
    /// What a person came from, in the terms the rest of the program uses.
    /// </summary>
    private static string SourceOf(PersonRow p)
    {
        // The tester of a kit.
        if (p.OwnsProfile) return "kit_import";
        // A person read from a GEDCOM tree.
        if (!string.IsNullOrEmpty(p.TreeName)) return GedcomPrefix + p.TreeName;
        // A person known only through match keys.
        if (p.KeyCount > 0) return "auto_match";
        // Only reached for a person who owns no profile, has no tree name and holds no keys. The
        // checks run in order, so a tester who also has a tree name is still reported as
        // "kit_import".
        if (p.IsWikiTreeAncestor) return "wikitree";
        // Ordinary manual/unattributed people retain the old "user" provenance.
        return "user";
    }

    /// <summary>
    /// PrimaryKitGuid is not filled here; GetPerson adds it for testers, because working it out
    /// needs the person's kits.
    /// </summary>
    private static DNA_Person ToPerson(PersonRow p) => new()
    {
        PersonGuid = p.Guid,
        DisplayName = p.Name,
        FirstName = p.GivenName,
        LastName = p.Surname,
        BirthDate = p.BirthDate,
        BirthPlace = p.BirthPlace,
        DeathDate = p.DeathDate,
        DeathPlace = p.DeathPlace,
        Gender = p.Sex,
        WikiTreeId = p.WikiTreeId,
        Email = p.Email,
        Notes = p.Notes,
        Source = SourceOf(p),
    };

    /// <summary>
    /// A person's fields as GDAT stores them. A person added here is a tree-only person.
    /// </summary>
    private static PersonFields ToFields(DNA_Person p) => new(p.DisplayName ?? "")
    {
        GivenName = p.FirstName ?? "",
        Surname = p.LastName ?? "",
        Sex = p.Gender ?? "",
        WikiTreeId = p.WikiTreeId ?? "",
        BirthDate = p.BirthDate ?? "",
        BirthPlace = p.BirthPlace ?? "",
        DeathDate = p.DeathDate ?? "",
        DeathPlace = p.DeathPlace ?? "",
        Email = p.Email ?? "",
        Notes = p.Notes ?? "",
        IsTreeOnly = true,
    };

    /// <summary>
    /// Always uses the write path, so adding the first person creates the file when it is missing.
    /// </summary>
    public override async Task<string> AddPerson(DNA_Person person)
    {
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        // The generated guid is written back into the caller's object so the caller can refer to
        // the new person. The value returned is whatever CreateAsync returns.
        if (string.IsNullOrEmpty(person.PersonGuid)) person.PersonGuid = Guid.NewGuid().ToString("D");
        // The timestamps are set only on the caller's object; ToFields does not carry them into
        // GDAT.
        person.CreatedDate = person.UpdatedDate = DateTime.UtcNow;

        // ToFields marks the new person as tree-only and turns every null field into an empty
        // string.
        return await People(db).CreateAsync(ToFields(person), person.PersonGuid).ConfigureAwait(false);
    }

    public override async Task UpdatePerson(DNA_Person person)
    {
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);

        // False from UpdateAsync means no row has that guid. UpdatedDate is set only after the
        // update has succeeded.
        if (!await People(db).UpdateAsync(person.PersonGuid, ToFields(person)).ConfigureAwait(false))
            throw new InvalidOperationException("That person no longer exists.");
        person.UpdatedDate = DateTime.UtcNow;
    }

    public override async Task DeletePerson(string personGuid)
    {
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        // Deleting a guid that is not found does nothing and raises no error.
        PersonRow? person = await People(db).GetAsync(personGuid).ConfigureAwait(false);
        if (person is null) return;

        // A kit's tester owns the matches GDAT keeps, so it cannot be deleted outside GDAT.
        if (person.OwnsProfile)
            throw new InvalidOperationException(
                "This person is the tester of a kit whose matches are in GDAT, so cannot be deleted here. " +
                "Delete the profile in GDAT first.");

        // The deletion is done by the merge service, using the person's row id rather than its
        // guid.
        await Merges(db).DeleteAsync(person.Id).ConfigureAwait(false);
    }

    public override async Task<DNA_Person?> GetPerson(string personGuid)
    {
        // An empty guid returns null without opening the file.
        if (string.IsNullOrEmpty(personGuid)) return null;
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return null;

        PersonRow? p = await People(db).GetAsync(personGuid).ConfigureAwait(false);
        if (p is null) return null;

        var person = ToPerson(p);

        // A tester's primary kit is the first of its kits.
        if (p.OwnsProfile)
        {
            // Calls GetKitsForPerson, which reuses the cached database and reads the keys again.
            // Its kits are sorted by company and then kit name, so the primary kit is the first
            // one in that order, or null when the tester has no recognised kits.
            List<DNA_PersonKit> kits = await GetKitsForPerson(p.Guid).ConfigureAwait(false);
            person.PrimaryKitGuid = kits.FirstOrDefault()?.KitGuid;
        }

        return person;
    }

    /// <summary>
    /// The filter and limit go straight to the repository. A missing or broken file gives an empty
    /// list rather than an error.
    /// </summary>
    private async Task<List<DNA_Person>> ListAsync(string? filter, int limit = 0)
    {
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new List<DNA_Person>();
        return (await People(db).ListAsync(filter, limit).ConfigureAwait(false)).Select(ToPerson).ToList();
    }

    public override Task<List<DNA_Person>> GetAllPersons() => ListAsync(null);

    public override Task<List<DNA_Person>> SearchPersons(string nameFilter) => ListAsync(nameFilter);

    public override async Task<List<DNA_Person>> SearchPersonsExcluding(string nameFilter, string excludePersonGuid)
    {
        // Asks for 51 rows so that 50 can still be returned after one excluded person is dropped.
        // If the excluded person is among the 51, 50 are left; if not, Take trims 51 to 50.
        List<DNA_Person> all = await ListAsync(nameFilter, limit: 51).ConfigureAwait(false);
        // SameGuid is false whenever the row's guid is empty, so people with no guid are never
        // dropped as the excluded one.
        return all.Where(p => !SameGuid(p.PersonGuid, excludePersonGuid)).Take(50).ToList();
    }

    public override async Task<List<DNA_Person>> FindPersonsByName(string displayName)
    {
        // A blank name returns an empty list and the file is not opened.
        if (string.IsNullOrWhiteSpace(displayName)) return new List<DNA_Person>();
        // The trimmed name is used both as the repository filter and for the exact comparison that
        // follows. For example, " Ann Lee " matches "ann lee" but not "Ann Leeds".
        string name = displayName.Trim();

        // The search narrows the list; only an exact name (ignoring case) counts.
        return (await ListAsync(name, limit: 0).ConfigureAwait(false))
            .Where(p => string.Equals(p.DisplayName.Trim(), name, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// False when there is no readable file, as well as when the file has no people in it.
    /// </summary>
    public override async Task<bool> HasAnyPersons()
    {
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        return db is not null && await People(db).CountAsync().ConfigureAwait(false) > 0;
    }

    /// <summary>
    /// Does nothing. GetPerson derives a tester's primary kit from the order of its kits instead.
    /// </summary>
    public override Task SetPrimaryKit(string personGuid, string kitGuid)
        // GDAT has no preferred kit to set.
        => Task.CompletedTask;

    /// <summary>
    /// Always uses the write path, so the file is created if it is missing.
    /// </summary>
    public override async Task UpdatePersonWikiTreeId(string personGuid, string? wikiTreeId)
    {
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        await People(db).SetWikiTreeIdAsync(personGuid, wikiTreeId).ConfigureAwait(false);
    }

    // --- the Project Manager browser -------------------------------------------------------------

    public override async Task<List<PersonListItem>> GetPersonListWithCounts()
    {
        // One row per person, with key counts and companies taken from the repository's row; no
        // further query is made per person.
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new List<PersonListItem>();

        List<PersonRow> rows = await People(db).ListAsync().ConfigureAwait(false);
        var result = new List<PersonListItem>(rows.Count);
        foreach (PersonRow p in rows)
        {
            // The companies string is worked out once and placed on either the kit side or the
            // match side. For example, a tester whose KeyCount is 3 gets KitCount 3 and MatchCount
            // 0, while a non-tester with 3 keys gets MatchCount 3, KitCount 0 and MatchCompanies
            // set.
            string? companies = Companies(p.KeySources);
            result.Add(new PersonListItem
            {
                PersonGuid = p.Guid,
                DisplayName = p.Name,
                WikiTreeId = p.WikiTreeId,
                Notes = p.Notes,
                Gender = p.Sex,
                Source = SourceOf(p),
                BirthDate = p.BirthDate,
                BirthPlace = p.BirthPlace,
                DeathDate = p.DeathDate,
                DeathPlace = p.DeathPlace,
                // A tester's keys are its kits; anyone else's keys are matches.
                KitCount = !p.OwnsProfile ? 0 : p.KeyCount,
                Companies = p.OwnsProfile ? companies : null,
                MatchCount = p.OwnsProfile ? 0 : p.KeyCount,
                MatchCompanies = p.OwnsProfile ? null : companies,
                ManagedBy = ManagedByOther(p.ManagedBy, p.Name),
                MatchedKitCount = p.MatchedKitCount,
                BestKit = p.BestKit,
                BestCm = p.BestCm,
            });
        }
        return result;
    }

    /// <summary>The managed-by note, unless it is empty or only repeats the person's own name.</summary>
    private static string? ManagedByOther(string? managedBy, string? name)
    {
        // Trims both values and compares them ignoring case. For example, a managed-by value of "
        // ann lee " for the person "Ann Lee" gives null, "Bob Lee" gives "Bob Lee", and an empty
        // or whitespace-only value gives null.
        string? note = managedBy?.Trim();
        return note is { Length: > 0 } && !string.Equals(note, name?.Trim(), StringComparison.OrdinalIgnoreCase)
            ? note
            : null;
    }

    // "M"/"P"/"B" are the side codes; they are shown as words.
    private static string? SideName(string? side) => (side ?? "").Trim().ToUpperInvariant() switch
    {
        "M" => "Maternal",
        "P" => "Paternal",
        "B" => "Both sides",
        _ => null,
    };

    // --- the right-hand panel --------------------------------------------------------------------

    public override async Task<List<PersonTreeEntry>> GetGatheredTreeForPerson(string personGuid, int generations)
    {
        // The generations count goes to the repository unchanged. Each entry is copied field by
        // field into Gather's tree entry.
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new List<PersonTreeEntry>();

        return (await People(db).GetGatheredTreeAsync(personGuid, generations).ConfigureAwait(false))
            .Select(e => new PersonTreeEntry
            {
                Number = e.Number,
                Name = e.Name,
                Sex = e.Sex,
                BirthYear = e.BirthYear,
                BirthPlace = e.BirthPlace,
                DeathYear = e.DeathYear,
                DeathPlace = e.DeathPlace,
            })
            .ToList();
    }

    /// <summary>
    /// Returns an empty facts object both when there is no readable file and when the repository
    /// has no facts for the guid.
    /// </summary>
    public override async Task<PersonMatchFacts> GetMatchFactsForPerson(string personGuid)
    {
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new PersonMatchFacts();

        // One repository serves both the facts read and the name lookup below.
        PeopleRepository people = People(db);
        MatchFacts? facts = await people.GetMatchFactsAsync(personGuid).ConfigureAwait(false);
        if (facts is null) return new PersonMatchFacts();

        // The person's own name is needed to tell a managed-by note from a repeat of that name.
        PersonRow? person = await people.GetAsync(personGuid).ConfigureAwait(false);
        // If the person row is not found, its name is null and any non-empty managed-by note is
        // kept. Each kit's side code goes through SideName, so an unknown code becomes null.
        return new PersonMatchFacts
        {
            ManagedBy = ManagedByOther(facts.ManagedBy, person?.Name),
            Surnames = facts.Surnames,
            MaternalHaplogroup = facts.MaternalHaplogroup,
            PaternalHaplogroup = facts.PaternalHaplogroup,
            TreePeople = facts.TreePeople,
            SharedMatches = facts.SharedMatches,
            Kits = facts.Kits.Select(k => new PersonKitMatch
            {
                KitName = k.KitName,
                SharedCm = k.SharedCm,
                Segments = k.Segments,
                LargestSegment = k.LargestSegment,
                Relationship = k.Relationship,
                Side = SideName(k.Side),
                Group = k.Group,
                Note = k.Note,
            }).ToList(),
        };
    }

    // The key sources arrive as numeric source codes; each becomes its company's name, once.
    private static string? Companies(string? keySources)
    {
        // Null or empty input gives null, not an empty string.
        if (string.IsNullOrEmpty(keySources)) return null;

        // Each numeric code becomes KitCrosswalk.Company of that code, text that does not parse is
        // kept as it is, empty entries are skipped, and duplicates are removed ignoring case. For
        // example, "5,,5,abc" becomes the company name for 5, a comma, then "abc", with no spaces.
        return string.Join(",", keySources.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(code => int.TryParse(code, out int source) ? KitCrosswalk.Company(source) : code)
            .Distinct(StringComparer.OrdinalIgnoreCase));
    }

    // --- read-only imports -------------------------------------------------------------------------

    // GDAT already holds the kits, matches and trees these imports used to copy into Gather's
    // person table, so they do nothing here.

    public override Task<int> ImportKitsAsPersons(List<DNA_Kits> kits) => Task.FromResult(0);
    /// <summary>
    /// Returns zero without reading the rows; the progress callback is never called.
    /// </summary>
    public override Task<int> ImportMatchesAsPersons(List<MatchImportRow> matches, Action<int, int>? onProgress = null) => Task.FromResult(0);

    /// <summary>
    /// Like the import above, it returns zero and calls no progress callback.
    /// </summary>
    public override Task<int> ImportRelationshipsFromTree(List<Ancestry_matchTrees> treePersons, string sourceName, Action<int, int>? onProgress = null) => Task.FromResult(0);
    /// <summary>
    /// Returns zero without touching GDAT or the individuals given.
    /// </summary>
    public override Task<int> ImportRelationshipsFromDGIndividuals(List<DGIndividual> individuals, string sourceName, Action<int, int>? onProgress = null) => Task.FromResult(0);
    /// <summary>
    /// Reports no names updated, merged or relinked, and never reports progress.
    /// </summary>
    public override Task<(int Updated, int Merged, int Relinked)> NormalizePersonNamesAsync(IProgress<string>? progress = null) => Task.FromResult((0, 0, 0));

    // --- GEDCOM trees and their persons ------------------------------------------------------------

    public override async Task<List<PersonSourceCount>> GetGedcomPersonSources()
    {
        // Each source is written in the same "gedcom:"-prefixed form that SourceOf gives, so
        // GetPersonsBySource can take it back.
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new List<PersonSourceCount>();

        return (await People(db).GetTreeSourcesAsync().ConfigureAwait(false))
            .Select(t => new PersonSourceCount
            {
                Source = GedcomPrefix + t.Name,
                Count = t.Count,
            })
            .ToList();
    }

    public override async Task<List<DNA_Person>> GetPersonsBySource(string source)
    {
        // An empty source returns an empty list and the file is not opened.
        if (string.IsNullOrEmpty(source)) return new List<DNA_Person>();
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new List<DNA_Person>();

        // A source is one tree's name matched exactly.
        string treeName = source.StartsWith(GedcomPrefix, StringComparison.OrdinalIgnoreCase)
            ? source[GedcomPrefix.Length..]
            : source;

        // The tree name is matched exactly by ListFromTreeAsync; only the prefix is removed,
        // ignoring case, and a source without the prefix is taken as the tree name itself.
        return (await People(db).ListFromTreeAsync(treeName).ConfigureAwait(false)).Select(ToPerson).ToList();
    }

    /// <summary>
    /// Always uses the write path, since a person that does not exist yet is created.
    /// </summary>
    public override async Task<string> EnsureGedcomPersonGuid(int treeId, DGIndividual ind, string sourceName)
    {
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        // Takes off the "gedcom:" prefix, ignoring case; a sourceName without the prefix is passed
        // on unchanged.
        string treeName = (sourceName ?? "").StartsWith(GedcomPrefix, StringComparison.OrdinalIgnoreCase)
            ? sourceName[GedcomPrefix.Length..]
            : sourceName!;

        // Given and surname are trimmed and joined with one space. For example, given " Mary "
        // with a null surname gives "Mary", and when both are empty the seed name becomes
        // "(unnamed)".
        string name = ((ind.given?.Trim() ?? "") + " " + (ind.surname?.Trim() ?? "")).Trim();
        var seed = new PersonFields(name.Length == 0 ? "(unnamed)" : name)
        {
            GivenName = ind.given?.Trim(),
            Surname = ind.surname?.Trim(),
            Sex = ind.sex,
            BirthDate = ind.birthdate,
            BirthPlace = ind.birthplace,
            DeathDate = ind.deathdate,
            DeathPlace = ind.deathplace,
        };

        // The id is what lets a repeat import resolve the same person; a row without one still
        // gets a key, unique per import.
        string externalId = string.IsNullOrEmpty(ind.personId)
            ? "new:" + Guid.NewGuid().ToString("N")
            : ind.personId!;

        // The repository finds an existing person by the "gedcom" kind, the tree key and the
        // external id, or creates one from the seed, and returns its guid.
        PeopleRepository people = People(db);
        // Reads Gather's own tree table, so the same Gather tree gives the same key on every
        // import.
        string treeKey = await TreeKeyAsync(treeId).ConfigureAwait(false);
        return await people.GetOrCreateFromTreeAsync("gedcom", treeKey, externalId, treeName, seed).ConfigureAwait(false);
    }

    /// <summary>A Gather tree's key is its downloaded tree id; a tree without one falls back to a
    /// local token made from its row id.</summary>
    private async Task<string> TreeKeyAsync(int gatherTreeId)
    {
        // Reads Gather's database through its connection with a parameterised query. A missing
        // tree row gives null here.
        DGTree? tree = (await Gather.Connection.QueryAsync<DGTree>("SELECT * FROM DGTree WHERE Id = ?", gatherTreeId)
            .ConfigureAwait(false)).FirstOrDefault();

        // For example, tree row 12 with a blank treeid gets the key "local:12"; a tree with a
        // downloaded id uses that id as it is.
        return string.IsNullOrWhiteSpace(tree?.treeid) ? LocalTreePrefix + gatherTreeId : tree.treeid;
    }

    /// <summary>
    /// Reverses TreeKeyAsync. "local:12" gives 12, "local:x" gives null, and any other key gives
    /// the lowest Gather row id with that treeid, or null when none has it. When several Gather
    /// trees share one treeid, the lowest id is returned, which may not be the id the key was made
    /// from.
    /// </summary>
    private async Task<int?> GatherTreeIdAsync(string? treeKey)
    {
        if (string.IsNullOrEmpty(treeKey)) return null;
        if (treeKey.StartsWith(LocalTreePrefix, StringComparison.Ordinal))
        {
            return int.TryParse(treeKey.AsSpan(LocalTreePrefix.Length), out int localTreeId)
                ? localTreeId
                : null;
        }

        return (await Gather.Connection.QueryAsync<DGTree>(
                "SELECT * FROM DGTree WHERE treeid = ? ORDER BY Id", treeKey).ConfigureAwait(false))
            .FirstOrDefault()?.Id;
    }

    /// <summary>
    /// For example, KeyId 42 becomes "k:42", formatted with the invariant culture so it has no
    /// group separators.
    /// </summary>
    private static string KeyGuid(PersonKey key) => KeyIdPrefix + key.KeyId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reverses KeyGuid. NumberStyles.None rejects signs and whitespace, and the prefix check is
    /// ordinal. So "k:42" gives 42, while "k:-1", "k: 42", "K:42" and any other guid give null.
    /// </summary>
    private static long? KeyId(string? guid) => guid is not null && guid.StartsWith(KeyIdPrefix, StringComparison.Ordinal)
        && long.TryParse(guid.AsSpan(KeyIdPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out long id)
        ? id
        : null;

    /// <summary>
    /// AddManualMatch builds its synthetic match keys with this same prefix, so those keys are
    /// never counted as kits or matches.
    /// </summary>
    private static bool IsManual(PersonKey key) => key.Key.StartsWith("manual:", StringComparison.Ordinal);

    /// <summary>
    /// Turns a Gather kit guid into the (source, GDAT key) pairs it may be stored under. Every
    /// kit-based read and write here goes through it, and an empty guid gives no pairs, so those
    /// calls find nothing.
    /// </summary>
    private async Task<List<(int Source, string Key)>> KitRefsAsync(string? kitGuid)
    {
        if (string.IsNullOrEmpty(kitGuid)) return new List<(int, string)>();

        // The company the kit was tested by, when Gather still has the kit.
        var refs = new List<(int, string)>();
        // Reads all of Gather's kits on every call. A kit counts only if its guid matches,
        // ignoring case, and its company maps to a source code.
        foreach (DNA_Kits kit in await Gather.GetKits().ConfigureAwait(false))
        {
            if (SameGuid(kit.guid, kitGuid) && KitCrosswalk.Source(kit.company) is int source)
                refs.Add((source, KitCrosswalk.ToGdatKey(source, kit.guid)));
        }

        // When Gather has no usable kit row, one pair is built for each of the seven source codes
        // listed, in that order, all from the same guid. Callers try every pair; a pair under
        // which the kit is not stored simply finds nothing.
        if (refs.Count == 0)
        {
            // No kit row: every company's keys, so the answer does not hide a kit's data.
            refs.AddRange(new[] { 5, 2, 6, 3, 1, 8, 7 }.Select(source => (source, KitCrosswalk.ToGdatKey(source, kitGuid))));
        }

        return refs;
    }

    /// <summary>Which person keys are kits: those of Gather's kits, and those of kits pushed to GDAT.</summary>
    private async Task<Func<PersonKey, bool>> KitTestAsync(GdatDatabase db)
    {
        // Keys are upper-cased on both sides, so the test ignores case while source codes must
        // match exactly.
        var known = new HashSet<(int, string)>();
        foreach (DNA_Kits kit in await Gather.GetKits().ConfigureAwait(false))
        {
            if (KitCrosswalk.Source(kit.company) is { } source && !string.IsNullOrEmpty(kit.guid))
                known.Add((source, KitCrosswalk.ToGdatKey(source, kit.guid).ToUpperInvariant()));
        }

        // A pushed kit that Gather no longer has is still a kit.
        foreach (KitPushRecord push in await new KitImportWriter(db, _clock).GetPushStatesAsync().ConfigureAwait(false))
            known.Add((push.MatchSource, push.KitKey.ToUpperInvariant()));

        // Gather's kits and GDAT's pushed kits are both added to the set. The set is read once per
        // call, so the returned test reflects that moment. Manual keys never count as kits, even
        // if one matches.
        return key => !IsManual(key) && known.Contains((key.Source, key.Key.ToUpperInvariant()));
    }

    // --- kits and their people -------------------------------------------------------------------

    public override async Task<List<DNA_PersonKit>> GetKitsForPerson(string personGuid)
    {
        // Gives an empty list when there is no file, no keys, or the person is not a tester.
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new List<DNA_PersonKit>();

        List<PersonKey> keys = await People(db).GetKeysAsync(personGuid).ConfigureAwait(false);
        // The first key's OwnsProfile flag stands for the whole person, so a non-tester gets no
        // kits even if a key matches a known kit.
        if (keys.Count == 0 || !keys[0].OwnsProfile) return new List<DNA_PersonKit>();

        Func<PersonKey, bool> isKit = await KitTestAsync(db).ConfigureAwait(false);

        // PersonKitGuid is the "k:" form of the key's row id, which UnlinkKit reads back through
        // KeyId. The list is sorted by company name and then kit name.
        return keys.Where(isKit)
            .Select(k => new DNA_PersonKit
            {
                PersonKitGuid = KeyGuid(k),
                PersonGuid = k.PersonGuid,
                Company = KitCrosswalk.Company(k.Source),
                KitGuid = KitCrosswalk.ToGatherGuid(k.Source, k.Key),
                KitName = k.Name,
            })
            .OrderBy(k => k.Company).ThenBy(k => k.KitName)
            .ToList();
    }

    /// <summary>
    /// The keys of the name map below, which are upper-cased; the set also ignores case.
    /// </summary>
    public override async Task<HashSet<string>> GetLinkedKitGuids()
        => new((await GetKitGuidToPersonNameMap().ConfigureAwait(false)).Keys, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps each upper-cased Gather kit guid to its tester's name. TryAdd keeps the first tester
    /// seen when two keys give the same guid, and a missing name becomes "".
    /// </summary>
    public override async Task<Dictionary<string, string>> GetKitGuidToPersonNameMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return map;

        Func<PersonKey, bool> isKit = await KitTestAsync(db).ConfigureAwait(false);
        foreach (PersonKey row in (await People(db).GetOwnerKeysAsync().ConfigureAwait(false)).Where(isKit))
            map.TryAdd(KitCrosswalk.ToGatherGuid(row.Source, row.Key).ToUpperInvariant(), row.PersonName ?? "");

        return map;
    }

    public override async Task LinkKitToPerson(string personGuid, string company, string kitGuid, string? kitName)
    {
        // An unknown company or empty kit guid is ignored without error and without opening the
        // file.
        if (KitCrosswalk.Source(company) is not int source || string.IsNullOrEmpty(kitGuid)) return;

        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);

        PeopleRepository people = People(db);
        string key = KitCrosswalk.ToGdatKey(source, kitGuid);
        // Throws rather than creating a person when the guid is not found.
        PersonRow target = await people.GetAsync(personGuid).ConfigureAwait(false)
            ?? throw new InvalidOperationException("That person no longer exists.");

        PersonKey? existing = await people.FindKeyAsync(source, key).ConfigureAwait(false);
        // If the kit's key already belongs to another person, that person is merged into the
        // target first, so the target survives. If the merge throws, for example over conflicting
        // ids, the kit owner is not changed.
        if (existing is not null && existing.PersonId != target.Id)
        {
            // The kit is already under someone else: the two are the same person.
            await MergeIntoAsync(db, target, existing.PersonId).ConfigureAwait(false);
        }

        // The kit's profile becomes this person's.
        await people.MakeKitOwnerAsync(target.Guid, source, key, kitName).ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts only the "k:" guids that GetKitsForPerson hands out; anything else is ignored
    /// without opening the file.
    /// </summary>
    public override async Task UnlinkKit(string personKitGuid)
    {
        if (KeyId(personKitGuid) is not { } keyId) return;
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);

        // False means the key could not be detached, and the message tells the user what to do
        // instead.
        if (!await People(db).DetachUnpushedKitAsync(keyId).ConfigureAwait(false))
            throw new InvalidOperationException(
                "This kit's matches are in GDAT under this person, so it cannot be taken off them here. " +
                "If the kit was joined to this person by a merge, undo that merge instead.");
    }

    /// <summary>A kit GUID can name a kit under more than one company; this takes it off all of them.</summary>
    public override async Task UnlinkKitByGuid(string kitGuid)
    {
        // Uses the read path, so when there is no file there is nothing to unlink and nothing is
        // created.
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return;
        PeopleRepository people = People(db);

        List<(int Source, string Key)> refs = await KitRefsAsync(kitGuid).ConfigureAwait(false);
        foreach ((int source, string key) in refs)
        {
            // Every (source, key) pair for the guid is looked up, and only keys that own a profile
            // are detached. The detach result is not checked here, so a kit that cannot be
            // detached is left in place without an error.
            PersonKey? all = await people.FindKeyAsync(source, key).ConfigureAwait(false);
            if (all is { OwnsProfile: true })
                await people.DetachUnpushedKitAsync(all.KeyId).ConfigureAwait(false);
        }
    }

    // --- the identities under a person ------------------------------------------------------------

    public override async Task<List<DNA_PersonMatch>> GetMatchesForPerson(string personGuid)
    {
        // Returns an empty list when there is no file or the person holds no keys.
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new List<DNA_PersonMatch>();

        // Only a tester gets the kit test, which reads Gather's kits and GDAT's push states; for
        // anyone else every key passes as a possible match. Manual keys and the tester's own kits
        // are then left out, and the rest are sorted by company name.
        List<PersonKey> keys = await People(db).GetKeysAsync(personGuid).ConfigureAwait(false);
        if (keys.Count == 0) return new List<DNA_PersonMatch>();

        // Only a tester has kits among its keys.
        Func<PersonKey, bool> isKit = keys[0].OwnsProfile ? await KitTestAsync(db).ConfigureAwait(false) : _ => false;

        // A person's matches are the keys it holds that are neither manual nor its own kits.
        return keys.Where(k => !IsManual(k) && !isKit(k))
            .OrderBy(k => KitCrosswalk.Company(k.Source))
            .Select(k => new DNA_PersonMatch
            {
                PersonMatchGuid = KeyGuid(k),
                PersonGuid = k.PersonGuid,
                MatchGuid = k.Key,
                Company = KitCrosswalk.Company(k.Source),
            })
            .ToList();
    }

    /// <summary>
    /// Manual keys are not stored as person keys, so linking one does nothing.
    /// </summary>
    public override async Task LinkMatchToPerson(string personGuid, string matchGuid, string company)
    {
        // Manual matches are not keys.
        if (string.IsNullOrEmpty(matchGuid) || matchGuid.StartsWith("manual:", StringComparison.Ordinal)) return;

        // An unknown company throws here, while LinkKitToPerson simply returns in that case.
        if (KitCrosswalk.Source(company) is not int source)
            throw new InvalidOperationException($"Matches from {company} cannot be kept in GDAT.");

        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);

        PeopleRepository people = People(db);
        PersonRow target = await people.GetAsync(personGuid).ConfigureAwait(false)
            ?? throw new InvalidOperationException("That person no longer exists.");

        // A key no one holds is attached to the target and labelled with the target's name. A key
        // the target already holds leaves nothing to do.
        PersonKey? existing = await people.FindKeyAsync(source, matchGuid).ConfigureAwait(false);
        if (existing is null)
        {
            await people.AttachKeyAsync(target.Guid, source, matchGuid, target.Name).ConfigureAwait(false);
        }
        else if (existing.PersonId != target.Id)
        {
            // The match is already someone else's: joining the two is a merge, with its history.
            await MergeIntoAsync(db, target, existing.PersonId).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Accepts only "k:" guids; anything else is ignored without opening the file.
    /// </summary>
    public override async Task UnlinkMatch(string personMatchGuid)
    {
        if (KeyId(personMatchGuid) is not { } keyId) return;
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        PeopleRepository people = People(db);

        // If this key is the reason the people ended up together, taking it off undoes the whole merge.
        if (await people.FindMergeThatBroughtKeyAsync(keyId).ConfigureAwait(false) is { } mergeId)
        {
            // The whole merge is undone and the method returns, so the key goes back with the
            // person it came from instead of being removed.
            await Merges(db).UndoAsync(mergeId).ConfigureAwait(false);
            return;
        }

        // False means the key is still in use, and the person keeps it.
        if (!await people.RemoveUnusedKeyAsync(keyId).ConfigureAwait(false))
            throw new InvalidOperationException(
                "This match is how this person is known to the testing company, so there is nothing to separate it from.");
    }

    /// <summary>
    /// Turns a person key into a binding row, naming the company from the key's source and using
    /// the key's owner as the person.
    /// </summary>
    private static MatchPersonBindingRow ToBinding(PersonKey key) => new()
    {
        MatchGuid = key.Key,
        PersonGuid = key.PersonGuid,
        Company = KitCrosswalk.Company(key.Source),
        DisplayName = key.PersonName,
    };

    /// <summary>
    /// For each (source, key) pair of the kit, collects the match keys bound to people and the
    /// manual matches placed on a person. A null or empty kit guid gives no pairs and so an empty
    /// list.
    /// </summary>
    public override async Task<List<MatchPersonBindingRow>> GetMatchPersonBindings(string? kitGuid)
    {
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new List<MatchPersonBindingRow>();

        PeopleRepository people = People(db);
        var rows = new List<MatchPersonBindingRow>();
        foreach ((int source, string key) in await KitRefsAsync(kitGuid).ConfigureAwait(false))
        {
            rows.AddRange((await people.GetMatchKeysOfKitAsync(source, key).ConfigureAwait(false)).Select(ToBinding));
            foreach (ManualMatchRow manual in await Manual(db).ListForKitAsync(source, key).ConfigureAwait(false))
            {
                // Manual matches that are not placed on a person are not bindings and are skipped.
                if (manual.PersonGuid is string tree)
                {
                    // A manual match placed on a person is bound to that person.
                    PersonRow? subject = await people.GetAsync(tree).ConfigureAwait(false);
                    // The looked-up person's guid is preferred to the stored one, because GetAsync
                    // may return a row whose Guid differs from the guid asked for. If no person is
                    // found, the stored guid is kept and the display name is null.
                    rows.Add(new MatchPersonBindingRow
                    {
                        MatchGuid = manual.MatchKey,
                        PersonGuid = subject?.Guid ?? tree,
                        Company = KitCrosswalk.Company(manual.KitSource),
                        DisplayName = subject?.Name,
                    });
                }
            }
        }

        return rows;
    }

    /// <summary>
    /// Every tree-bound key as a binding; explicitOnly is left at the repository's default.
    /// </summary>
    public override async Task<List<MatchPersonBindingRow>> GetTreeBoundMatchBindings()
    {
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        return db is null ? new List<MatchPersonBindingRow>()
            : (await People(db).GetTreeBoundKeysAsync().ConfigureAwait(false)).Select(ToBinding).ToList();
    }

    /// <summary>
    /// Same as above, but the repository is asked for explicit bindings only.
    /// </summary>
    public override async Task<List<MatchPersonBindingRow>> GetExplicitTreeBoundMatchBindings()
    {
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        return db is null ? new List<MatchPersonBindingRow>()
            : (await People(db).GetTreeBoundKeysAsync(explicitOnly: true).ConfigureAwait(false)).Select(ToBinding).ToList();
    }

    /// <summary>
    /// Built from the full tree-bound bindings, as a set that ignores case.
    /// </summary>
    public override async Task<HashSet<string>> GetTreeBoundMatchGuids()
        => new((await GetTreeBoundMatchBindings().ConfigureAwait(false)).Select(b => b.MatchGuid),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Makes one Gather query per row to turn the stored tree key back into a Gather tree id, so a
    /// tree key that no longer resolves gives a null TreeId.
    /// </summary>
    private async Task<Manual_Match> ToManualAsync(ManualMatchRow row)
    {
        var row_ = new Manual_Match();
        row_.ManualMatchGuid = row.Guid;
        row_.SyntheticMatchGuid = row.MatchKey;
        row_.KitGuid = KitCrosswalk.ToGatherGuid(row.KitSource, row.KitKey);
        row_.KitCompany = KitCrosswalk.Company(row.KitSource);
        row_.DisplayName = row.DisplayName;
        row_.SharedCm = (decimal)row.SharedCm;
        row_.PersonGuid = row.PersonGuid;
        row_.TreeSource = row.TreeSource;
        row_.TreeId = await GatherTreeIdAsync(row.TreeKey).ConfigureAwait(false);
        row_.WikiTreeAnchorId = row.WikiTreeAnchorId;
        row_.Notes = row.Notes;
        row_.CreatedDate = ParseStamp(row.DateCreated);
        row_.UpdatedDate = ParseStamp(row.DateUpdated);
        return row_;
    }

    /// <summary>
    /// Reads with the invariant culture and AssumeLocal, so a stamp with no offset is taken as
    /// local time. A null or unreadable stamp gives default(DateTime), not an error.
    /// </summary>
    private static DateTime ParseStamp(string? stamp)
        => DateTime.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime parsed)
            ? parsed
            : default;

    /// <summary>
    /// An unknown kit company throws before the file is opened.
    /// </summary>
    public override async Task<string> AddManualMatch(Manual_Match m)
    {
        if (KitCrosswalk.Source(m.KitCompany) is not int source)
            throw new InvalidOperationException($"A manual match cannot be added to a {m.KitCompany} kit.");

        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);

        // Any guid already set by the caller is kept. The synthetic key is "manual:" plus that
        // guid, which is the prefix IsManual and LinkMatchToPerson check for.
        if (string.IsNullOrEmpty(m.ManualMatchGuid)) m.ManualMatchGuid = Guid.NewGuid().ToString("D");
        m.SyntheticMatchGuid = "manual:" + m.ManualMatchGuid;
        m.CreatedDate = m.UpdatedDate = DateTime.UtcNow;

        // The kit's GDAT key, built from the caller's kit guid under the company's source code.
        string key = KitCrosswalk.ToGdatKey(source, m.KitGuid);

        // A kit GDAT has no tester for yet gets one, named after Gather's kit where it has one.
        PersonKey? existing = await People(db).FindKeyAsync(source, key).ConfigureAwait(false);
        // When the key is missing or belongs to someone who is not its tester, a tester is
        // resolved first. It is named after Gather's kit name, trimmed, when Gather has the kit
        // and the name is not empty; otherwise after the key.
        if (existing is not { OwnsProfile: true })
        {
            List<DNA_Kits> kits = await Gather.GetKits().ConfigureAwait(false);
            string? kitLabel = kits.FirstOrDefault(k => SameGuid(k.guid, m.KitGuid))?.name?.Trim();

            await new KitImportWriter(db, _clock).ResolveOwnerAsync(source, key, string.IsNullOrEmpty(kitLabel) ? key : kitLabel).ConfigureAwait(false);
        }

        // A missing person guid or tree source is stored as null or "NONE". The tree id is turned
        // into a tree key through Gather's tree table.
        var row = new ManualMatchRow(m.ManualMatchGuid, source, key, m.DisplayName ?? "")
        {
            PersonGuid = string.IsNullOrEmpty(m.PersonGuid) ? null : m.PersonGuid,
            SharedCm = (double)m.SharedCm,
            TreeSource = string.IsNullOrEmpty(m.TreeSource) ? "NONE" : m.TreeSource!,
            TreeKey = m.TreeId is int treeId ? await TreeKeyAsync(treeId).ConfigureAwait(false) : null,
            WikiTreeAnchorId = m.WikiTreeAnchorId,
            Notes = m.Notes,
        };

        // Returns the manual match guid when the row was added, and throws when the repository
        // reports failure.
        return await Manual(db).AddAsync(row).ConfigureAwait(false)
            ? m.ManualMatchGuid
            : throw new InvalidOperationException("That kit could not be found in the GDAT file.");
    }

    /// <summary>
    /// Only the display name, shared cM and notes are written; the other fields of m are not.
    /// UpdatedDate is set on m after the write.
    /// </summary>
    public override async Task UpdateManualMatch(Manual_Match m)
    {
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        await Manual(db).UpdateAsync(m.ManualMatchGuid, m.DisplayName ?? "", (double)m.SharedCm, m.Notes).ConfigureAwait(false);
        m.UpdatedDate = DateTime.UtcNow;
    }

    /// <summary>
    /// Uses the write path, so the file is created if it is missing.
    /// </summary>
    public override async Task DeleteManualMatch(string manualMatchGuid)
    {
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        await Manual(db).DeleteAsync(manualMatchGuid).ConfigureAwait(false);
    }

    /// <summary>
    /// Collects the manual matches of every (source, key) pair of the kit. Each conversion may
    /// query Gather for a tree id.
    /// </summary>
    public override async Task<List<Manual_Match>> GetManualMatchesForKit(string? kitGuid)
    {
        var result = new List<Manual_Match>();
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return result;

        foreach ((int source, string key) in await KitRefsAsync(kitGuid).ConfigureAwait(false))
            foreach (ManualMatchRow row in await Manual(db).ListForKitAsync(source, key).ConfigureAwait(false))
                result.Add(await ToManualAsync(row).ConfigureAwait(false));
        return result;
    }

    /// <summary>
    /// An empty guid gives an empty list and the file is not opened.
    /// </summary>
    public override async Task<List<Manual_Match>> GetManualMatchesForPerson(string personGuid)
    {
        var result = new List<Manual_Match>();
        if (string.IsNullOrEmpty(personGuid)) return result;
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return result;

        // The matches placed on the person itself.
        foreach (ManualMatchRow row in await Manual(db).ListForPersonAsync(personGuid).ConfigureAwait(false))
            result.Add(await ToManualAsync(row).ConfigureAwait(false));

        // A tester's are also the matches its kits hold.
        foreach (DNA_PersonKit kit in await GetKitsForPerson(personGuid).ConfigureAwait(false))
        {
            // A kit whose company name does not map back to a source is skipped.
            if (KitCrosswalk.Source(kit.Company) is not int source) continue;
            // The GDAT key is rebuilt from the Gather guid, reversing the conversion
            // GetKitsForPerson made.
            foreach (ManualMatchRow row in await Manual(db).ListForKitAsync(source, KitCrosswalk.ToGdatKey(source, kit.KitGuid)).ConfigureAwait(false))
            {
                // Those placed on a person were listed under that person already.
                if (row.PersonGuid is null)
                    result.Add(await ToManualAsync(row).ConfigureAwait(false));
            }
        }
        return result;
    }

    // --- relationships ---------------------------------------------------------------------------

    private static bool IsParentType(string? type)
        => (type ?? "").ToLowerInvariant() is "father" or "mother" or "parent";

    /// <summary>
    /// RelationshipGuid takes the relation's GDAT id, so UpdateRelationship and DeleteRelationship
    /// can pass it back.
    /// </summary>
    private static DNA_PersonRelationship ToRelationship(PersonRelation r) => new()
    {
        RelationshipGuid = r.Id,
        PersonGuid = r.PersonGuid,
        RelatedPersonGuid = r.RelatedGuid,
        RelationType = r.Type,
        Confidence = r.Confidence,
        ConfidenceLabel = r.ConfidenceLabel,
        Sources = r.Sources,
        DnaConfirmed = r.DnaConfirmed,
        Notes = r.Notes,
    };

    /// <summary>
    /// Always uses the write path, so the file is created if it is missing.
    /// </summary>
    public override async Task AddRelationship(DNA_PersonRelationship relationship)
    {
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);

        // A child is stored the other way round, as the person being the child's parent,
        // named by the person's sex.
        PeopleRepository people = People(db);
        // For example, {Person A (sex "M"), Related B, "Son"} is stored as {B, A, "father"}: B is
        // the row's person and A is its parent. If A is "F" the type is "mother", and any other
        // value, or a person not found, gives "parent". The sex must equal "M" or "F" exactly.
        string kind = (relationship.RelationType ?? "").Trim().ToLowerInvariant();
        string person = relationship.PersonGuid!;
        string? related = relationship.RelatedPersonGuid;
        if (kind is "son" or "daughter" or "child")
        {
            string? sex = (await people.GetAsync(person).ConfigureAwait(false))?.Sex;
            kind = sex switch { "M" => "father", "F" => "mother", _ => "parent" };
            (person, related) = (related!, person);
        }

        // The empty id lets the repository choose one; the id it returns is written back into the
        // caller's object below.
        var relation = new PersonRelation("", person, related!, kind)
        {
            Confidence = relationship.Confidence,
            ConfidenceLabel = relationship.ConfidenceLabel,
            Sources = relationship.Sources,
            DnaConfirmed = relationship.DnaConfirmed,
            Notes = relationship.Notes,
        };

        relationship.RelationshipGuid = await people.AddRelationAsync(relation).ConfigureAwait(false);
        // The timestamps are set only on the caller's object, after the add has succeeded.
        relationship.CreatedDate = relationship.UpdatedDate = DateTime.UtcNow;
    }

    public override async Task UpdateRelationship(DNA_PersonRelationship relationship)
    {
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        // The relation type is stored as passed; unlike AddRelationship, child types are not
        // turned round here. A null type is stored as "".
        await People(db).UpdateRelationAsync(new PersonRelation(relationship.RelationshipGuid!, relationship.PersonGuid!, relationship.RelatedPersonGuid!, relationship.RelationType ?? "")
        {
            Confidence = relationship.Confidence,
            ConfidenceLabel = relationship.ConfidenceLabel,
            Sources = relationship.Sources,
            DnaConfirmed = relationship.DnaConfirmed,
            Notes = relationship.Notes,
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes by the GDAT relation id that ToRelationship put into RelationshipGuid.
    /// </summary>
    public override async Task DeleteRelationship(string relationshipGuid)
    {
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        await People(db).DeleteRelationAsync(relationshipGuid).ConfigureAwait(false);
    }

    /// <summary>
    /// Every relation in the file, in the order the repository gives them.
    /// </summary>
    public override async Task<List<DNA_PersonRelationship>> GetAllRelationships()
    {
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new List<DNA_PersonRelationship>();
        return (await People(db).GetRelationsAsync().ConfigureAwait(false)).Select(ToRelationship).ToList();
    }

    // The person all the family reads start from, resolved once: a merged person's relationships
    // sit on its surviving guid.
    private async Task<(string? Me, List<PersonRelation> Relations)> RelationsOfAsync(string? personGuid)
    {
        // A null or empty guid returns no relations without opening the file.
        GdatDatabase? db = string.IsNullOrEmpty(personGuid) ? null : await ForReadAsync().ConfigureAwait(false);
        if (db is null) return (null, new List<PersonRelation>());

        PeopleRepository people = People(db);
        PersonRow? person = await people.GetAsync(personGuid!).ConfigureAwait(false);

        // The resolved person's own guid is returned as Me and used to load relations, so callers
        // compare against it rather than against the guid they were given.
        return person is null
            ? (null, new List<PersonRelation>())
            : (person.Guid, await people.GetRelationsAsync(person.Guid).ConfigureAwait(false));
    }

    public override async Task<List<DNA_PersonRelationship>> GetRelationshipsForPerson(string personGuid)
    {
        (_, List<PersonRelation> relations) = await RelationsOfAsync(personGuid).ConfigureAwait(false);
        // Sorted by the stored type, ignoring case.
        return relations.OrderBy(r => r.Type, StringComparer.OrdinalIgnoreCase).Select(ToRelationship).ToList();
    }

    public override async Task<List<DNA_PersonRelationship>> GetParents(string personGuid)
    {
        (string? me, List<PersonRelation> relations) = await RelationsOfAsync(personGuid).ConfigureAwait(false);
        // In a stored parent relation, the row's person is the child and the related guid is the
        // parent, so a person's parents are the relations where they are the row's person.
        return relations.Where(r => IsParentType(r.Type) && SameGuid(r.PersonGuid, me)).Select(ToRelationship).ToList();
    }

    public override async Task<List<DNA_PersonRelationship>> GetChildren(string personGuid)
    {
        (string? me, List<PersonRelation> relations) = await RelationsOfAsync(personGuid).ConfigureAwait(false);
        // The reverse of GetParents: the relations in which this person is the parent.
        return relations.Where(r => IsParentType(r.Type) && SameGuid(r.RelatedGuid, me)).Select(ToRelationship).ToList();
    }

    public override async Task<List<RelationshipDisplayItem>> GetRelationshipDisplayItems(string personGuid)
    {
        (string? me, List<PersonRelation> relations) = await RelationsOfAsync(personGuid).ConfigureAwait(false);
        var items = new List<RelationshipDisplayItem>();
        // An unknown person gives no items.
        if (me is null) return items;

        // This reuses the database already opened by RelationsOfAsync; it is only null if the file
        // went away between the two calls.
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return items;
        PeopleRepository people = People(db);
        foreach (PersonRelation r in relations)
        {
            // Whichever side is not this person is looked up for its name, one query per relation.
            bool mine = SameGuid(r.PersonGuid, me);
            PersonRow? other = await people.GetAsync(mine ? r.RelatedGuid : r.PersonGuid).ConfigureAwait(false);
            // From the parent's side a stored parent relation reads as "child". For example, the
            // stored {B, A, "father"} shows as "father" when viewed from B and as "child" when
            // viewed from A; other types are shown as stored.
            items.Add(new RelationshipDisplayItem
            {
                RelationshipGuid = r.Id,
                PersonGuid = r.PersonGuid,
                RelatedPersonGuid = r.RelatedGuid,
                RelationType = r.Type,
                Confidence = r.Confidence,
                ConfidenceLabel = r.ConfidenceLabel,
                DnaConfirmed = r.DnaConfirmed,
                Notes = r.Notes,
                RelatedPersonName = other?.Name ?? "(unknown)",
                // The word the user would say, from either person's chair.
                EffectiveRelationType = !mine && IsParentType(r.Type) ? "child" : r.Type,
            });
        }
        // Sorted by stored type, then highest confidence first.
        return items
            .OrderBy(i => i.RelationType, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(i => i.Confidence)
            .ToList();
    }

    // --- merging and undoing people --------------------------------------------------------------

    // One merge, however the user found the pair: the target survives, and the merge service records
    // the history that its Undo takes back.
    private async Task MergeIntoAsync(GdatDatabase db, PersonRow target, long otherId)
    {
        // Merging a person with itself does nothing.
        if (otherId == target.Id) return;
        PersonMergeService service = Merges(db);
        // The result of CombineAsync is discarded, and every merge here is recorded with the
        // method "manual".
        try { _ = await service.CombineAsync(target.Id, otherId, "manual").ConfigureAwait(false); }
        catch (InvalidOperationException ex) when (ex.Message.Contains("WikiTreeId") || ex.Message.Contains("FamilySearchId"))
        {
            // Only errors whose message mentions either id are replaced with this text; other
            // InvalidOperationExceptions reach the caller unchanged.
            throw new InvalidOperationException(
                "These two have different WikiTree or FamilySearch ids, so they are recorded as two " +
                "different people. Correct or clear one of the ids first.");
        }
    }

    /// <summary>
    /// Both people must exist; either one missing throws before anything is changed.
    /// </summary>
    public override async Task MergePersons(string keepPersonGuid, string mergePersonGuid, string? newDisplayName = null)
    {
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        PeopleRepository people = People(db);
        PersonRow keep = await people.GetAsync(keepPersonGuid).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The person to keep no longer exists.");
        PersonRow other = await people.GetAsync(mergePersonGuid).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The person to merge no longer exists.");

        // The kept person survives and the other is merged into it, with history that UndoMerge
        // can take back.
        await MergeIntoAsync(db, keep, other.Id).ConfigureAwait(false);

        // The dialog's new merged name, applied to the surviving person.
        if (!string.IsNullOrWhiteSpace(newDisplayName) && newDisplayName != keep.Name)
            await people.UpdateAsync(keep.Guid, new PersonFields(newDisplayName.Trim())).ConfigureAwait(false);
    }

    /// <summary>
    /// An empty guid returns an empty list and the file is not opened.
    /// </summary>
    public override async Task<List<PersonMergeRecord>> GetMergeHistory(string? personGuid)
    {
        if (string.IsNullOrEmpty(personGuid)) return new List<PersonMergeRecord>();
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new List<PersonMergeRecord>();
        return (await People(db).GetMergeHistoryAsync(personGuid).ConfigureAwait(false))
            .Select(m => new PersonMergeRecord
            {
                MergeId = m.Id,
                MergedName = m.MergedName,
                MergedDate = m.Date,
                Method = m.Method,
                CanUndo = m.CanUndo,
            })
            .ToList();
    }

    /// <summary>
    /// Uses the write path and passes the merge id to the merge service.
    /// </summary>
    public override async Task UndoMerge(long mergeId)
    {
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        await Merges(db).UndoAsync(mergeId).ConfigureAwait(false);
    }

    /// <summary>
    /// Each group's count is the number of guids in it, the guids are joined with "|", and the
    /// largest groups come first.
    /// </summary>
    public override async Task<List<DuplicateGroup>> FindDuplicatesByName()
    {
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new List<DuplicateGroup>();

        return (await People(db).FindDuplicateNamesAsync().ConfigureAwait(false))
            .Select(g => new DuplicateGroup
            {
                NormalizedName = g.Name,
                Count = g.GuidList.Count,
                PersonGuids = string.Join("|", g.GuidList),
            })
            .OrderByDescending(g => g.Count)
            .ToList();
    }

    /// <summary>
    /// Scores every other person by name alone and returns at most MaxMergeCandidates of them with
    /// their key and relationship counts.
    /// </summary>
    public override async Task<List<MergeCandidateItem>> FindMergeCandidates(string personGuid)
    {
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new List<MergeCandidateItem>();
        PeopleRepository people = People(db);

        PersonRow? person = await people.GetAsync(personGuid).ConfigureAwait(false);
        if (person is null) return new List<MergeCandidateItem>();

        (string first, string last) = NameParts(person);
        // Display names are compared trimmed and upper-cased, so case and outer spaces do not
        // matter.
        string display = person.Name.Trim().ToUpperInvariant();

        var candidates = new List<(PersonRow Row, int Score)>();
        // Reads the whole person list once and skips the person itself.
        foreach (PersonRow p in await people.ListAsync().ConfigureAwait(false))
        {
            if (p.Id == person.Id) continue;
            (string f, string l) = NameParts(p);

            // Same display name, then same surname with the same or a like first name, then a
            // shared surname or first name alone.
            int score = p.Name.Trim().ToUpperInvariant() == display ? 100
                : l == last && f == first && last.Length > 0 ? 95
                : l == last && last.Length > 0 && f.Length > 0 && first.Length > 0 && f[0] == first[0] ? 80
                : l == last && last.Length > 0 ? 70
                : f == first && first.Length > 0 ? 40
                : 0;

            // Only people with a score above zero are kept. For example, for John Smith: "John
            // Smith" scores 100, given Jon with surname Smith scores 80 (same surname and first
            // letter), Mary Smith scores 70, John Brown scores 40, and Ann Brown is dropped.
            if (score > 0) candidates.Add((p, score));
        }

        // How many relationships each person takes part in.
        var linkCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Every relation counts once for each end, so a relation whose two ends are the same guid
        // counts twice for that person.
        foreach (PersonRelation r in await people.GetRelationsAsync().ConfigureAwait(false))
        {
            linkCounts[r.PersonGuid] = linkCounts.GetValueOrDefault(r.PersonGuid) + 1;
            linkCounts[r.RelatedGuid] = linkCounts.GetValueOrDefault(r.RelatedGuid) + 1;
        }

        // Highest score first, then by name ignoring case, cut to 200 before the counts are
        // attached.
        return candidates
            .OrderByDescending(c => c.Score).ThenBy(c => c.Row.Name, StringComparer.OrdinalIgnoreCase)
            .Take(MaxMergeCandidates)
            .Select(c => new MergeCandidateItem
            {
                PersonGuid = c.Row.Guid,
                DisplayName = c.Row.Name,
                FirstName = c.Row.GivenName,
                LastName = c.Row.Surname,
                BirthDate = c.Row.BirthDate,
                DeathDate = c.Row.DeathDate,
                WikiTreeId = c.Row.WikiTreeId,
                KitCount = c.Row.OwnsProfile ? c.Row.KeyCount : 0,
                MatchCount = c.Row.OwnsProfile ? 0 : c.Row.KeyCount,
                RelationshipCount = linkCounts.GetValueOrDefault(c.Row.Guid),
                MatchScore = c.Score,
            })
            .ToList();
    }

    // Uppercased first and last name. When neither is stored, the first word of the display name is
    // taken as the given name and the last as the surname.
    private static (string First, string Last) NameParts(PersonRow p)
    {
        // The display name is only used when neither part is stored; if just one is stored, the
        // other stays empty.
        string first = p.GivenName?.Trim() ?? "";
        string last = p.Surname?.Trim() ?? "";
        if (first.Length == 0 && last.Length == 0)
        {
            // For example, "Mary Ann Lee" gives first "MARY" and last "LEE", while "Cher" gives
            // first "CHER" and an empty last name.
            string[] words = p.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 0) first = words[0];
            if (words.Length > 1) last = words[^1];
        }

        return (first.ToUpperInvariant(), last.ToUpperInvariant());
    }

    // ========================================================================================
    // Merge-key aliases and questionable-pair exclusions, kept as tree decisions in GDAT.
    // ========================================================================================

    private Gdat.Data.Repositories.TreeDecisionRepository Decisions(GdatDatabase db) => new(db, _clock);

    /// <summary>
    /// Returns an empty list when there is no readable file. A missing display name becomes "", and
    /// the date is read with ParseStamp.
    /// </summary>
    public override async Task<List<MergeKeyAlias>> GetAllMergeKeyAliases()
    {
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new List<MergeKeyAlias>();

        return (await Decisions(db).GetSameAsync().ConfigureAwait(false))
            .Select(d => new MergeKeyAlias
            {
                AliasMergeKey = d.AliasKey,
                CanonicalMergeKey = d.CanonicalKey,
                AliasDisplayName = d.AliasDisplay ?? "",
                CanonicalDisplayName = d.CanonicalDisplay ?? "",
                AssignedAt = ParseStamp(d.Date),
            })
            .ToList();
    }

    public override async Task SetMergeKeyAlias(string aliasMergeKey, string canonicalMergeKey, string? aliasDisplayName, string? canonicalDisplayName)
    {
        // Empty keys and a key aliased to itself are ignored without opening the file.
        if (string.IsNullOrEmpty(aliasMergeKey) || string.IsNullOrEmpty(canonicalMergeKey) || aliasMergeKey == canonicalMergeKey) return;
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        await Decisions(db).SetSameAsync(aliasMergeKey, canonicalMergeKey, aliasDisplayName, canonicalDisplayName).ConfigureAwait(false);
    }

    public override async Task DeleteMergeKeyAlias(string aliasMergeKey)
    {
        if (string.IsNullOrEmpty(aliasMergeKey)) return;
        // Uses the read path, so when there is no file there is nothing to delete and nothing is
        // created.
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return;
        await Decisions(db).DeleteSameByAliasAsync(aliasMergeKey).ConfigureAwait(false);
    }

    public override async Task DeleteMergeKeyAliasesByCanonical(string canonicalMergeKey)
    {
        // An empty key does nothing and does not open the file.
        if (string.IsNullOrEmpty(canonicalMergeKey)) return;
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return;
        await Decisions(db).DeleteSameByCanonicalAsync(canonicalMergeKey).ConfigureAwait(false);
    }

    public override async Task<HashSet<(string, string)>> GetAllQuestionablePairExclusions()
    {
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new HashSet<(string, string)>();
        var exclusions = new HashSet<(string, string)>();
        // The pairs are copied in the order they are stored, so (a, b) and (b, a) are different
        // entries in the set.
        foreach ((string a, string b) pair in await Decisions(db).GetDistinctAsync().ConfigureAwait(false)) exclusions.Add(pair);
        return exclusions;
    }

    public override async Task AddQuestionablePairExclusion(string keyA, string keyB)
    {
        // Empty keys and a pair of identical keys are ignored.
        if (string.IsNullOrEmpty(keyA) || string.IsNullOrEmpty(keyB) || keyA == keyB) return;
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        await Decisions(db).SetDistinctAsync(keyA, keyB).ConfigureAwait(false);
    }

    public override async Task RemoveQuestionablePairExclusion(string keyA, string keyB)
    {
        // Uses the read path; with no file nothing is removed.
        if (string.IsNullOrEmpty(keyA) || string.IsNullOrEmpty(keyB)) return;
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return;
        await Decisions(db).DeleteDistinctAsync(keyA, keyB).ConfigureAwait(false);
    }

    // ========================================================================================
    // WikiTree assignments: the WikiTree identity recorded for a merge key.
    // ========================================================================================

    private static WikiTreeMergeKeyAssignment ToAssignment(TreeNodeIdentity i) => new()
    {
        MergeKey = i.MergeKey,
        WikiTreeId = i.ExternalId,
        DisplayName = i.DisplayName ?? "",
        Years = i.Years ?? "",
        AssignedAt = ParseStamp(i.Date),
    };

    /// <summary>
    /// Every stored identity of the "wikitree" kind, each turned into an assignment.
    /// </summary>
    public override async Task<List<WikiTreeMergeKeyAssignment>> GetAllWikiTreeAssignments()
    {
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        return db is null ? new List<WikiTreeMergeKeyAssignment>()
            : (await Decisions(db).GetIdentitiesAsync("wikitree").ConfigureAwait(false)).Select(ToAssignment).ToList();
    }

    public override async Task<WikiTreeMergeKeyAssignment?> GetWikiTreeAssignmentByMergeKey(string mergeKey)
    {
        // An empty merge key returns null and the file is not opened.
        if (string.IsNullOrEmpty(mergeKey)) return null;
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return null;

        // Null when the merge key has no "wikitree" identity.
        TreeNodeIdentity? i = await Decisions(db).GetIdentityAsync(mergeKey, "wikitree").ConfigureAwait(false);
        return i is null ? null : ToAssignment(i);
    }

    public override async Task SetWikiTreeAssignment(string mergeKey, string wikiTreeId, string? displayName, string? years)
    {
        // Both the merge key and the WikiTree id are required; otherwise nothing is written.
        if (string.IsNullOrEmpty(mergeKey) || string.IsNullOrEmpty(wikiTreeId)) return;
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        await Decisions(db).SetIdentityAsync(mergeKey, "wikitree", wikiTreeId, displayName, years).ConfigureAwait(false);
    }

    public override async Task DeleteWikiTreeAssignment(string mergeKey)
    {
        if (string.IsNullOrEmpty(mergeKey)) return;
        // Uses the read path; with no file there is nothing to delete.
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return;
        await Decisions(db).DeleteIdentityAsync(mergeKey, "wikitree").ConfigureAwait(false);
    }

    // ========================================================================================
    // Surname variants.
    // ========================================================================================

    public override async Task<List<Surname_Variant>> GetAllSurnameVariants()
    {
        // Returns an empty list when there is no readable file, and reads each variant's date with
        // ParseStamp.
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        return db is null ? new List<Surname_Variant>()
            : (await Decisions(db).GetSurnameVariantsAsync().ConfigureAwait(false))
                .Select(v => new Surname_Variant { PrimarySurname = v.Primary, AlternateSurname = v.Alternate, Source = v.Source, CreatedDate = ParseStamp(v.Date) })
                .ToList();
    }

    /// <summary>
    /// Returns the number of pairs the repository reports as added; a null sequence gives 0.
    /// </summary>
    public override async Task<int> RecordSurnameVariantsAsync(IEnumerable<string> rawSurnames, string source)
    {
        if (rawSurnames is null)
            return 0;

        // A surname the user typed in is recorded as given; others only when they sound alike.
        string kind = (source ?? "").Trim().ToLowerInvariant();
        // The source counts as manual when, trimmed and ignoring case, it is "user" or "manual",
        // or when it starts with "user:". A null source counts as not manual.
        bool manual = kind is "user" or "manual" || (source ?? "").StartsWith("user:", StringComparison.OrdinalIgnoreCase);

        // Keyed by "primary|alternate" ignoring case, so a pair seen twice, in any case, is
        // recorded once with its first spelling.
        var pairs = new Dictionary<string, (string Primary, string Alternate)>(StringComparer.OrdinalIgnoreCase);
        foreach (string raw in rawSurnames)
        {
            (string primary, List<string> alternates) = NameNormalizer.SplitSurname(raw);
            // A raw surname whose primary part comes out empty gives no pairs.
            if (string.IsNullOrEmpty(primary)) continue;

            foreach (string alt in alternates)
            {
                if (string.IsNullOrEmpty(alt) || string.Equals(alt, primary, StringComparison.OrdinalIgnoreCase)) continue;
                // An alternate equal to the primary, ignoring case, is never recorded. For any
                // other source, a pair is kept only when DoubleMetaphone treats the two as likely
                // variants.
                if (manual || DoubleMetaphone.AreLikelyVariants(primary, alt))
                    pairs.TryAdd(primary + "|" + alt, (primary, alt));
            }
        }

        // The file is not opened unless there is something to record.
        if (pairs.Count == 0) return 0;
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        // Uses the read path, so with no file nothing is recorded and 0 is returned.
        if (db is null) return 0;

        return await Decisions(db).AddSurnameVariantsAsync(pairs.Values, source).ConfigureAwait(false);
    }

    /// <summary>
    /// Reports zero people added, updated, removed or skipped. Only the individuals' surnames are
    /// passed on to RecordSurnameVariantsAsync, with the tree's source name.
    /// </summary>
    public override async Task<(int Added, int Updated, int Removed, int Skipped)> SyncGedcomTreeToPersons(int treeId, string sourceName, List<DGIndividual> individuals, Action<int, int>? onProgress = null)
    {
        // Only the surname variants are recorded; the tree's people are already in GDAT.
        if (individuals is { Count: > 0 })
            await RecordSurnameVariantsAsync(individuals.Select(i => i.surname), sourceName).ConfigureAwait(false);

        return (0, 0, 0, 0);
    }

    // ========================================================================================
    // WikiTree anchors, ancestor clusters and common ancestors.
    // ========================================================================================

    private Gdat.Data.Repositories.AncestralHubRepository Hubs(GdatDatabase db) => new(db, _clock);

    /// <summary>
    /// NumberStyles.None accepts digits only after trimming. For example, " 1850 " gives 1850,
    /// while "c.1850", "-5" and an empty string give null.
    /// </summary>
    private static int? ParseYear(string? text)
        => int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int year) ? year : null;

    /// <summary>
    /// An empty match guid does nothing.
    /// </summary>
    public override async Task ReplaceAnchorsForMatch(string testGuid, string matchGuid, List<Computed_WikiTreeAnchor> anchors)
    {
        if (string.IsNullOrEmpty(matchGuid)) return;
        // A null list is treated as empty, so the call can still clear the match's anchors.
        anchors ??= new List<Computed_WikiTreeAnchor>();

        // The anchors' own company, or else the first company the kit is known under.
        int? source = KitCrosswalk.Source(anchors.FirstOrDefault()?.Company)
            ?? (await KitRefsAsync(testGuid).ConfigureAwait(false)).Select(r => (int?)r.Source).FirstOrDefault();
        // The source comes from the first anchor's company, or else from the first (source, key)
        // pair of the kit. With no anchors and an empty kit guid, neither gives a source, and
        // nothing is written.
        if (source is null) return;

        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        // Anchors without a WikiTree id are dropped, and the first non-empty tree hash among all
        // anchors is stored for the whole set.
        await Hubs(db).ReplaceAnchorsAsync(source.Value, matchGuid,
            anchors.Where(a => !string.IsNullOrEmpty(a.WikiTreeId))
                .Select(a => new TreeAnchor(a.WikiTreeId, a.TreeName, a.Depth, a.Confidence))
                .ToList(),
            anchors.Select(a => a.TreeHash).FirstOrDefault(h => !string.IsNullOrEmpty(h))).ConfigureAwait(false);
    }

    /// <summary>
    /// Anchors from every (source, key) pair of the kit are put together, each labelled with the
    /// company of the pair it came from.
    /// </summary>
    public override async Task<List<Computed_WikiTreeAnchor>> GetAnchorsForKit(string testGuid)
    {
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new List<Computed_WikiTreeAnchor>();

        var rows = new List<Computed_WikiTreeAnchor>();
        foreach ((int source, string key) in await KitRefsAsync(testGuid).ConfigureAwait(false))
        {
            rows.AddRange((await Hubs(db).GetAnchorsOfKitAsync(source, key).ConfigureAwait(false))
                .Select(a => new Computed_WikiTreeAnchor
                {
                    TestGuid = testGuid,
                    MatchGuid = a.MatchKey,
                    Company = KitCrosswalk.Company(source),
                    WikiTreeId = a.WikiTreeId,
                    Depth = a.Depth,
                    TreeName = a.TreeName ?? "",
                    Confidence = a.Confidence,
                    TreeHash = a.TreeHash,
                    ComputeDate = ParseStamp(a.Date),
                }));
        }
        return rows;
    }

    /// <summary>
    /// One summary per match guid, ignoring case: how many anchors it has, the greatest tree hash
    /// among them, and the latest compute date.
    /// </summary>
    public override async Task<List<AnchorMatchSummary>> GetAnchorSummaryForKit(string testGuid)
        => (await GetAnchorsForKit(testGuid).ConfigureAwait(false))
            .GroupBy(a => a.MatchGuid, StringComparer.OrdinalIgnoreCase)
            .Select(g => new AnchorMatchSummary
            {
                MatchGuid = g.Key,
                TreeHash = g.Max(a => a.TreeHash),
                ComputeDate = g.Max(a => a.ComputeDate),
                AnchorCount = g.Count(),
            })
            .ToList();

    public override async Task ReplaceClustersForKit(string testGuid, List<(Computed_WikiTreeCluster, List<Computed_WikiTreeClusterMember>)> clusters)
    {
        // A null cluster list is treated as empty. Years go through ParseYear, so non-numeric
        // years are stored as null.
        List<AncestorHub> hubs = (clusters ?? new()).Select(c => new AncestorHub(c.Item1.AncestorWikiTreeId, c.Item1.AncestorName)
        {
            BirthYear = ParseYear(c.Item1.AncestorBirthYear),
            DeathYear = ParseYear(c.Item1.AncestorDeathYear),
            Sex = c.Item1.AncestorGender,
            MemberCount = c.Item1.MemberCount,
            MinGeneration = c.Item1.MinGeneration,
            Members = (c.Item2 ?? new()).Select(m => new HubMember(m.MatchGuid, m.ViaHandle, m.Generation, m.SharedCm)).ToList(),
        }).ToList();

        // The clusters' own company picks which of the kit's companies they belong to.
        string? company = clusters?.Select(c => c.Item1.Company).FirstOrDefault(c => !string.IsNullOrEmpty(c));

        // Opened before the loop, so the file is created if it is missing, even when no pair
        // accepts the clusters.
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        foreach ((int source, string key) in await KitRefsAsync(testGuid).ConfigureAwait(false))
        {
            // When the clusters name a company that maps to a source, pairs under other sources
            // are skipped; when no usable company is given, every pair is tried.
            if (company is not null && KitCrosswalk.Source(company) is int wanted && wanted != source) continue;
            // Stops at the first pair that accepts the clusters; if none does, the exception below
            // is thrown.
            if (await Hubs(db).ReplaceHubsAsync(source, key, hubs).ConfigureAwait(false)) return;
        }

        throw new InvalidOperationException("This kit is not in GDAT yet. Push it to GDAT first.");
    }

    /// <summary>
    /// Reads the clusters under every (source, key) pair of the kit and records each cluster's
    /// source, so GetClusterMembers can later be asked for a cluster by id alone.
    /// </summary>
    public override async Task<List<Computed_WikiTreeCluster>> GetClustersForKit(string testGuid)
    {
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new List<Computed_WikiTreeCluster>();

        var rows = new List<Computed_WikiTreeCluster>();
        var seen = new HashSet<long>();
        foreach ((int source, string key) in await KitRefsAsync(testGuid).ConfigureAwait(false))
        {
            foreach (AncestorHub hub in await Hubs(db).GetHubsOfKitAsync(source, key).ConfigureAwait(false))
            {
                // A cluster found under more than one pair is listed once.
                if (!seen.Add(hub.Id)) continue;

                // The members are later asked for by cluster id alone.
                _hubSource[hub.Id] = source;
                // The source is stored in _hubSource before the row is built. The hub id is cast
                // to int for Gather's model, which is the id GetClusterMembers receives later.
                rows.Add(new Computed_WikiTreeCluster
                {
                    Id = (int)hub.Id,
                    TestGuid = testGuid,
                    Company = KitCrosswalk.Company(source),
                    AncestorWikiTreeId = hub.WikiTreeId,
                    AncestorName = hub.Name,
                    AncestorBirthYear = hub.BirthYear?.ToString(CultureInfo.InvariantCulture),
                    AncestorDeathYear = hub.DeathYear?.ToString(CultureInfo.InvariantCulture),
                    AncestorGender = hub.Sex,
                    MemberCount = hub.MemberCount,
                    MinGeneration = hub.MinGeneration,
                    ComputeDate = ParseStamp(hub.Date),
                });
            }
        }
        return rows;
    }

    /// <summary>
    /// Returns an empty list when there is no readable file; otherwise the members are read by
    /// cluster id and the source recorded for it.
    /// </summary>
    public override async Task<List<Computed_WikiTreeClusterMember>> GetClusterMembers(int clusterId)
    {
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new List<Computed_WikiTreeClusterMember>();

        // The source is only known for clusters listed by GetClustersForKit on this instance. Any
        // other id passes source 0, the default for a missing entry.
        _hubSource.TryGetValue(clusterId, out int source);
        return (await Hubs(db).GetHubMembersAsync(clusterId, source).ConfigureAwait(false))
            .Select(m => new Computed_WikiTreeClusterMember
            {
                ClusterId = clusterId,
                MatchGuid = m.MatchKey,
                ViaHandle = m.ViaWikiTreeId,
                Generation = m.Generation,
                SharedCm = m.SharedCm,
            })
            .ToList();
    }

    // The person a guid names: a person's own guid, or else a match key under any company.
    private async Task<string?> PersonOfAsync(GdatDatabase db, string? guid)
    {
        // An empty guid resolves to no one.
        if (string.IsNullOrEmpty(guid)) return null;
        PeopleRepository people = new(db, _clock);
        // A person's own guid is tried first, giving that row's guid. Otherwise the seven source
        // codes are tried in the order listed, and the owner of the first key found is returned.
        if (await people.GetAsync(guid).ConfigureAwait(false) is { } person) return person.Guid;
        foreach (int source in new[] { 5, 2, 6, 3, 1, 8, 7 })
            if (await people.FindKeyAsync(source, guid).ConfigureAwait(false) is { } key) return key.PersonGuid;
        return null;
    }

    public override async Task SaveWikiTreeCommonAncestors(List<Computed_WikiTreeCommonAncestors> rows)
    {
        // A null or empty list returns at once without opening the file.
        if (rows is null || rows.Count == 0) return;
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        // Rows are grouped by their exact (A, B) guid pair, and each group replaces everything
        // stored for that pair of people.
        foreach (var pair in rows.GroupBy(r => (r.PersonAGuid, r.PersonBGuid)))
        {
            // One call per person pair, replacing what was stored for it.
            string? left = await PersonOfAsync(db, pair.Key.Item1).ConfigureAwait(false);
            string? right = await PersonOfAsync(db, pair.Key.Item2).ConfigureAwait(false);
            // A pair with either side unresolved is skipped without error.
            if (left is not null && right is not null)
                await Hubs(db).ReplaceSharedAncestorsAsync(left, right, pair.Select(r =>
                    new SharedAncestor(r.AncestorWikiTreeId, r.AncestorName, r.GenerationFromA, r.GenerationFromB, r.IsMRCA)
                    {
                        BirthYear = ParseYear(r.AncestorBirthYear), DeathYear = ParseYear(r.AncestorDeathYear),
                    }).ToList()).ConfigureAwait(false);
        }
    }

    public override async Task ClearWikiTreeCommonAncestorsForPair(string? personAGuid, string? personBGuid)
    {
        // Uses the read path; clearing is a replace with an empty list.
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return;
        string? left = await PersonOfAsync(db, personAGuid).ConfigureAwait(false);
        string? right = await PersonOfAsync(db, personBGuid).ConfigureAwait(false);
        if (left is not null && right is not null) await Hubs(db).ReplaceSharedAncestorsAsync(left, right, Array.Empty<SharedAncestor>()).ConfigureAwait(false);
    }

    /// <summary>
    /// Every row is marked as being about a person, and years are formatted with the invariant
    /// culture.
    /// </summary>
    private static Computed_WikiTreeCommonAncestors ToCommon(SharedAncestor s) => new()
    {
        PersonAGuid = s.PersonGuidA,
        PersonBGuid = s.PersonGuidB,
        AncestorWikiTreeId = s.WikiTreeId,
        AncestorName = s.Name,
        AncestorBirthYear = s.BirthYear?.ToString(CultureInfo.InvariantCulture),
        AncestorDeathYear = s.DeathYear?.ToString(CultureInfo.InvariantCulture),
        GenerationFromA = s.GenerationA,
        GenerationFromB = s.GenerationB,
        IsMRCA = s.IsMrca,
        ComputeDate = ParseStamp(s.Date),
        SubjectType = "person",
    };

    /// <summary>
    /// Returns an empty list when there is no file or either side does not resolve to a person.
    /// </summary>
    public override async Task<List<Computed_WikiTreeCommonAncestors>> GetWikiTreeCommonAncestorsForPair(string? personAGuid, string? personBGuid)
    {
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new();
        string? left = await PersonOfAsync(db, personAGuid).ConfigureAwait(false);
        string? right = await PersonOfAsync(db, personBGuid).ConfigureAwait(false);
        return left is null || right is null ? new()
            : (await Hubs(db).GetSharedAncestorsAsync(left, right).ConfigureAwait(false)).Select(ToCommon).ToList();
    }

    /// <summary>
    /// Uses the first (source, key) pair whose key belongs to a tester, and asks for ancestors
    /// stored for that person with no second person. No such pair gives an empty list.
    /// </summary>
    public override async Task<List<Computed_WikiTreeCommonAncestors>> GetWikiTreeAncestorsForKit(string kitGuid)
    {
        // The kit's ancestors are those stored for its tester alone.
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new();
        foreach ((int source, string key) in await KitRefsAsync(kitGuid).ConfigureAwait(false))
        {
            if (await People(db).FindKeyAsync(source, key).ConfigureAwait(false) is { OwnsProfile: true } kit)
                return (await Hubs(db).GetSharedAncestorsAsync(kit.PersonGuid, null).ConfigureAwait(false)).Select(ToCommon).ToList();
        }
        return new();
    }

    // ========================================================================================
    // WikiTree enrichment: people still to look up, and the candidates found for them.
    // ========================================================================================

    public override async Task<List<DNA_Person>> GetPersonsPendingWikiTreeEnrichment(int staleAfterDays = 30)
    {
        // Returns an empty list when there is no readable file.
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new();
        // For example, with the default 30 days, a person last queried within the past 30 days (in
        // UTC) is not offered again.
        DateTime cutoff = DateTime.UtcNow.AddDays(-staleAfterDays);

        // The query statuses are keyed by person guid and are read once before the loop.
        Dictionary<string, DNA_WikiTreeQueryStatus> asked = await GetWikiTreeQueryStatusesAsync().ConfigureAwait(false);

        PeopleRepository people = new(db, _clock);
        var pending = new List<DNA_Person>();
        // Each person the hubs list without an identity is looked up again; a guid that no longer
        // names a person is skipped.
        foreach ((string guid, _) in await Hubs(db).ListWithoutIdentityAsync().ConfigureAwait(false))
        {
            // Someone asked about recently is not asked again yet.
            if (asked.TryGetValue(guid, out DNA_WikiTreeQueryStatus? status) && status.LastQueriedDate >= cutoff)
                continue;
            if (await people.GetAsync(guid).ConfigureAwait(false) is { } found)
                pending.Add(ToPerson(found));
        }
        return pending;
    }

    /// <summary>
    /// A null list is treated as empty, which clears the person's candidates. A candidate without a
    /// status is stored as "suggested".
    /// </summary>
    public override async Task ReplaceWikiTreeCandidates(string personGuid, List<DNA_PersonWikiTreeCandidate> candidates)
    {
        candidates ??= new();

        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        await Hubs(db).ReplaceCandidatesAsync(personGuid, candidates.Select(c =>
            new IdentityCandidate(c.WikiTreeId, c.Confidence, c.MatchReason, string.IsNullOrEmpty(c.Status) ? "suggested" : c.Status)
            {
                NumericId = c.WikiTreeNumericId,
            }).ToList()).ConfigureAwait(false);

        // Keep the candidates' profiles too, without overwriting profiles already stored.
        List<WikiTreePersonRow> known = await GetAllWikiTreePersons().ConfigureAwait(false);
        // Profiles are only added for candidate ids not already stored, ignoring case, so an
        // existing profile is never overwritten. FetchedAt is stored in Unix seconds.
        var have = known.Select(p => p.WikiTreeId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        await UpsertWikiTreePersons(candidates.Where(c => !string.IsNullOrEmpty(c.WikiTreeId) && !have.Contains(c.WikiTreeId!))
            .Select(c => new WikiTreePersonRow
            {
                WikiTreeId = c.WikiTreeId,
                FirstName = c.CandidateFirstName,
                LastNameAtBirth = c.CandidateLastName,
                BirthDate = c.CandidateBirthDate,
                DeathDate = c.CandidateDeathDate,
                Gender = c.CandidateGender,
                FetchedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            })).ConfigureAwait(false);
    }

    /// <summary>
    /// Each candidate's stored profile is looked up one by one; when no profile is stored, the
    /// name, date and gender fields stay null.
    /// </summary>
    public override async Task<List<DNA_PersonWikiTreeCandidate>> GetWikiTreeCandidatesForPerson(string personGuid)
    {
        // Each candidate with what is stored of its profile.
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new();
        var rows = new List<DNA_PersonWikiTreeCandidate>();
        foreach (IdentityCandidate c in await Hubs(db).GetCandidatesAsync(personGuid).ConfigureAwait(false))
        {
            WikiTreePersonRow? profile = await GetWikiTreePerson(c.WikiTreeId).ConfigureAwait(false);
            rows.Add(new DNA_PersonWikiTreeCandidate
            {
                Id = (int)c.Id,
                PersonGuid = c.PersonGuid,
                WikiTreeId = c.WikiTreeId,
                WikiTreeNumericId = c.NumericId,
                CandidateFirstName = profile?.FirstName,
                CandidateLastName = profile?.LastNameAtBirth,
                CandidateBirthDate = profile?.BirthDate,
                CandidateDeathDate = profile?.DeathDate,
                CandidateGender = profile?.Gender,
                Confidence = c.Confidence,
                MatchReason = c.Reason,
                Status = c.Status,
                LastQueriedDate = ParseStamp(c.Date),
            });
        }
        return rows;
    }

    /// <summary>
    /// Uses the write path and passes the candidate id to the hub repository.
    /// </summary>
    public override async Task ConfirmWikiTreeCandidate(int candidateId)
    {
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        await Hubs(db).ConfirmCandidateAsync(candidateId).ConfigureAwait(false);
    }

    /// <summary>
    /// Like confirming, this opens for writing and leaves the rejection to the hub repository.
    /// </summary>
    public override async Task RejectWikiTreeCandidate(int candidateId)
    {
        GdatDatabase db = await ForWriteAsync().ConfigureAwait(false);
        await Hubs(db).RejectCandidateAsync(candidateId).ConfigureAwait(false);
    }

    /// <summary>
    /// The filter can be "confirmed", "rejected", "no_candidates" or "all"; any other value shows
    /// people that are not confirmed and have suggested candidates.
    /// </summary>
    public override async Task<List<WikiTreeMappingDisplayItem>> GetAllWikiTreeMappings(string statusFilter)
    {
        GdatDatabase db = await ForReadAsync().ConfigureAwait(false);
        if (db is null) return new();

        // People already asked about are listed too when the filter can show ones without candidates.
        Dictionary<string, DNA_WikiTreeQueryStatus> asked = await GetWikiTreeQueryStatusesAsync().ConfigureAwait(false);
        // People already queried are passed in only for "no_candidates" and "all", so that people
        // with no candidates can appear in those lists.
        List<IdentityMapping> mappings = await Hubs(db).ListMappingsAsync(
            statusFilter == "no_candidates" || statusFilter == "all" ? asked.Keys : null).ConfigureAwait(false);

        // Profiles are grouped by WikiTree id, ignoring case, and the first of each group is kept,
        // so duplicate ids do not break the dictionary.
        Dictionary<string, WikiTreePersonRow> profiles = (await GetAllWikiTreePersons().ConfigureAwait(false))
            .GroupBy(p => p.WikiTreeId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        return mappings.Where(m =>
        {
            // A mapping counts as confirmed as soon as it carries a WikiTree id.
            bool confirmed = !string.IsNullOrEmpty(m.WikiTreeId);
            return statusFilter switch
            {
                "confirmed" => confirmed,
                "rejected" => !confirmed && m.RejectedCount > 0,
                "no_candidates" => !confirmed && m.CandidateCount == 0,
                "all" => true,
                _ => !confirmed && m.SuggestedCount > 0,
            };
        }).Select(m =>
        {
            // The top candidate's name comes from its stored profile, if there is one. For
            // example, first name "Ann" with a null birth surname gives "Ann"; with no stored
            // profile the name is null.
            WikiTreePersonRow? top = m.TopId is not null && profiles.TryGetValue(m.TopId, out WikiTreePersonRow? profile)
                ? profile : null;
            return new WikiTreeMappingDisplayItem
            {
                PersonGuid = m.PersonGuid,
                PersonName = m.PersonName,
                PersonBirthDate = m.BirthDate,
                PersonDeathDate = m.DeathDate,
                ConfirmedWikiTreeId = m.WikiTreeId,
                CandidateCount = m.CandidateCount,
                TopCandidateId = m.TopId,
                TopCandidateName = top is null ? null : (top.FirstName + " " + top.LastNameAtBirth).Trim(),
                TopCandidateBirth = top?.BirthDate,
                TopConfidence = m.TopConfidence,
                TopReason = m.TopReason,
                TopStatus = m.TopStatus,
            };
        }).ToList();
    }

    /// <summary>
    /// An empty or null first value never matches, not even another empty value; otherwise the two
    /// are compared ignoring case.
    /// </summary>
    private static bool SameGuid(string? a, string? b) => !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
