/*
 * Creates and upgrades the SQLite tables and indexes for Ancestry DNA data on the connection
 * inherited from DBManager. AncestryCreateDB registers each table and index as a named migration
 * step, removing duplicates before a unique index needs that. AncestryInitDB then works on those
 * tables in a fixed order: a one-time ICW date reset, the GUID uppercase migration, and a final
 * duplicate sweep. The uppercase migration goes table by table through GuidUpperStep, which first
 * runs statements built by DedupeOnUpperSql for tables that need them, folding rows that differ
 * only by GUID case into one. Both one-time migrations record a key in the Settings table so later
 * runs skip them, and both public methods log failures through AppInsightsLogger instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlnoTro.Logging;

namespace DatabaseCore
{
    /// <summary>
    /// Adds Ancestry-specific schema creation and data migrations to DBManager; all SQL runs
    /// against the inherited dbConnection, and the GUID migration also uses the inherited
    /// RunInTransactionGatedAsync.
    /// </summary>
    public class DBAncestry : DBManager
    {
        private static readonly object _init = new object();

        public DBAncestry() 
        { 

        }
        public async Task AncestryCreateDB()
        {
            try
            {
                // Each table and index is created in its own migration step.
                await TryMigrationStep(nameof(Ancestry_Kit), () => dbConnection.CreateTableAsync<Ancestry_Kit>());

                // Profile info (people tab / tree data)
                await TryMigrationStep(nameof(Ancestry_Profiles), () => dbConnection.CreateTableAsync<Ancestry_Profiles>());
                // CreateIndexAsync without the trailing flag builds a plain index, so several
                // profiles may share a guid; the calls below that pass true build unique indexes,
                // whose creation fails while duplicate keys exist.
                await TryMigrationStep("IDX_Ancestry_Profiles_guid", () => dbConnection.CreateIndexAsync("IDX_Ancestry_Profiles_guid", "Ancestry_Profiles", new[] { "guid" }));
                // SQLite rejects ADD COLUMN for a column that already exists, so once treeId is
                // present this statement throws on each later call and the empty catch discards
                // that; it is not wrapped in TryMigrationStep.
                try { await dbConnection.ExecuteAsync("ALTER TABLE Ancestry_Profiles ADD COLUMN treeId TEXT"); } catch { }

                await TryMigrationStep(nameof(Ancestry_TreeData), () => dbConnection.CreateTableAsync<Ancestry_TreeData>());
                // Unique on testGuid alone, so the table holds at most one row per exact testGuid
                // value.
                await TryMigrationStep("IDX_Ancestry_TreeData", () => dbConnection.CreateIndexAsync("IDX_Ancestry_TreeData", "Ancestry_TreeData", new[] { "testGuid" }, true));

                await TryMigrationStep(nameof(AncestryAncestorCouple), () => dbConnection.CreateTableAsync<AncestryAncestorCouple>());
                await TryMigrationStep("IDX_AncestryAncestorCouple", () => dbConnection.CreateIndexAsync("IDX_AncestryAncestorCouple", "AncestryAncestorCouple", new[] { "testGuid", "matchGuid" }, true));

                // Ancestry ethnicity data
                await TryMigrationStep(nameof(Ancestry_Ethnicity), () => dbConnection.CreateTableAsync<Ancestry_Ethnicity>());

                // Matches tab
                await TryMigrationStep(nameof(Ancestry_matchGroups), () => dbConnection.CreateTableAsync<Ancestry_matchGroups>());
                // Unique per (testGuid, matchGuid) pair; the wider unique indexes below all
                // contain both columns, so any row set accepted here also satisfies them.
                await TryMigrationStep("IDX_Ancestry_matchGroups", () => dbConnection.CreateIndexAsync("IDX_Ancestry_matchGroups", "Ancestry_matchGroups", new[] { "testGuid", "matchGuid" }, true));
                // Non-unique because the unique pair index still allows the same matchGuid under
                // different testGuid values.
                await TryMigrationStep("IDX_Ancestry_matchGroups2", () => dbConnection.CreateIndexAsync("IDX_Ancestry_matchGroups2", "Ancestry_matchGroups", new[] { "matchGuid" }, false));
                await TryMigrationStep("IDX_Ancestry_matchGroups3", () => dbConnection.CreateIndexAsync("IDX_Ancestry_matchGroups3", "Ancestry_matchGroups", new[] { "testGuid", "matchGuid", "groupName" }, true));
                await TryMigrationStep("IDX_Ancestry_matchGroups4", () => dbConnection.CreateIndexAsync("IDX_Ancestry_matchGroups4", "Ancestry_matchGroups", new[] { "testGuid", "matchGuid", "sharedCentimorgans" }, true));
                await TryMigrationStep("IDX_Ancestry_matchGroups5", () => dbConnection.CreateIndexAsync("IDX_Ancestry_matchGroups5", "Ancestry_matchGroups", new[] { "matchGuid", "testGuid", "sharedCentimorgans", "groupName" }, true));

                await TryMigrationStep(nameof(Ancestry_matchTrees), () => dbConnection.CreateTableAsync<Ancestry_matchTrees>());
                await TryMigrationStep("IDX_Ancestry_matchTrees", () => dbConnection.CreateIndexAsync("IDX_Ancestry_matchTrees", "Ancestry_matchTrees", new[] { "matchid", "relid" }));

                // delete duplicates before creating the unique index
                await TryMigrationStep("Ancestry_matchTrees_dedup", () => dbConnection.ExecuteAsync(@"DELETE FROM Ancestry_matchTrees WHERE matchid IS NOT NULL AND personId IS NOT NULL AND Id NOT IN (SELECT MIN(Id) FROM Ancestry_matchTrees WHERE matchid IS NOT NULL AND personId IS NOT NULL GROUP BY matchid, personId)"));
                // The DELETE above keeps the lowest Id of each (matchid, personId) group and
                // leaves rows where either is NULL alone; SQLite lets NULLs repeat in a unique
                // index, so those rows cannot block its creation. Example: Ids 4, 9 and 12 with
                // matchid 'M' and personId 'P' leave only Id 4.
                await TryMigrationStep("IDX_Ancestry_matchTrees_personid", () => dbConnection.CreateIndexAsync("IDX_Ancestry_matchTrees_personid", "Ancestry_matchTrees", new[] { "matchid", "personid" }, true));

                await TryMigrationStep(nameof(Ancestry_matchDetail), () => dbConnection.CreateTableAsync<Ancestry_matchDetail>());
                await TryMigrationStep("IDX_Ancestry_matchDetail", () => dbConnection.CreateIndexAsync("IDX_Ancestry_matchDetail", "Ancestry_matchDetail", new[] { "testGuid", "matchGuid" }, true));

                // ICW
                await TryMigrationStep(nameof(Ancestry_ICW), () => dbConnection.CreateTableAsync<Ancestry_ICW>());
                await TryMigrationStep("IDX_Ancestry_ICW", () => dbConnection.CreateIndexAsync("IDX_Ancestry_ICW", "Ancestry_ICW", new[] { "matchid", "icwid" }, true));
                // Mirrors the previous index in column order, giving lookups that start from
                // icwid; both enforce uniqueness of the same pair.
                await TryMigrationStep("IDX_Ancestry_ICW2", () => dbConnection.CreateIndexAsync("IDX_Ancestry_ICW2", "Ancestry_ICW", new[] { "icwid", "matchid" }, true));

                // Shared birth locations
                await TryMigrationStep(nameof(Ancestry_Locations), () => dbConnection.CreateTableAsync<Ancestry_Locations>());
                // locationName is unique, so inserting a name that is already stored fails.
                await TryMigrationStep("IDX_Ancestry_Locations", () => dbConnection.CreateIndexAsync("IDX_Ancestry_Locations", "Ancestry_Locations", new[] { "locationName" }, true));
                await TryMigrationStep(nameof(Ancestry_SharedBirthLocations), () => dbConnection.CreateTableAsync<Ancestry_SharedBirthLocations>());
                // A test/match pair may appear with several locationId values, but with each one
                // only once.
                await TryMigrationStep("IDX_Ancestry_SharedBirthLocations", () => dbConnection.CreateIndexAsync("IDX_Ancestry_SharedBirthLocations", "Ancestry_SharedBirthLocations", new[] { "testGuid", "matchGuid", "locationId" }, true));

                // Relationship predictions
                await TryMigrationStep(nameof(Ancestry_RelationshipPredictions), () => dbConnection.CreateTableAsync<Ancestry_RelationshipPredictions>());
                // Non-unique, so several prediction rows may exist for one test/match pair.
                await TryMigrationStep("IDX_ARP_match", () => dbConnection.CreateIndexAsync("IDX_ARP_match", "Ancestry_RelationshipPredictions", new[] { "testGuid", "matchGuid" }, false));

                // Ethnicity regions (per-test) and per-match region shares
                await TryMigrationStep(nameof(Ancestry_EthnicityRegion), () => dbConnection.CreateTableAsync<Ancestry_EthnicityRegion>());
                await TryMigrationStep(nameof(Ancestry_MatchEthnicityRegion), () => dbConnection.CreateTableAsync<Ancestry_MatchEthnicityRegion>());
                await TryMigrationStep("IDX_AMER_match", () => dbConnection.CreateIndexAsync("IDX_AMER_match", "Ancestry_MatchEthnicityRegion", new[] { "matchGuid" }, false));

                // Ethnicity chromosome segments
                await TryMigrationStep(nameof(Ancestry_EthnicitySegment), () => dbConnection.CreateTableAsync<Ancestry_EthnicitySegment>());
                // Lookup index by kit and version, not unique.
                await TryMigrationStep("IDX_AES_kit", () => dbConnection.CreateIndexAsync("IDX_AES_kit", "Ancestry_EthnicitySegment", new[] { "testGuid", "version" }));

                // Shared Journeys
                await TryMigrationStep(nameof(Ancestry_SharedJourneys), () => dbConnection.CreateTableAsync<Ancestry_SharedJourneys>());

                // Match profile info
                await TryMigrationStep(nameof(Ancestry_MatchProfile), () => dbConnection.CreateTableAsync<Ancestry_MatchProfile>());

                // Drop an obsolete index if it exists.
                try { await dbConnection.ExecuteAsync("DROP INDEX IF EXISTS IDX_Ancestry_MatchProfile_matchGuid"); } catch { }
            }
            catch (Exception e)
            {
                // Falls back to the system temp path when ExportDir is null, so the logged
                // property never holds null.
                var exportDir = ExportDir ?? System.IO.Path.GetTempPath();
                // Any exception that escapes a step lands here, ends the remaining steps, and is
                // logged, not rethrown.
                AppInsightsLogger.LogErrorWithProperties(e, AppInsightsLogger.ServiceArea.AncestryDNA,
                    "Error creating Ancestry database tables",
                    new Dictionary<string, object> { { "Service", "Ancestry" }, { "ExportDir", exportDir }, { "InnerException", e.InnerException?.Message ?? "none" } },
                    nameof(AncestryCreateDB));
            }
        }
        
        /// <summary>
        /// The duplicate sweep runs last, after the uppercase migration has folded case variants,
        /// so its exact-value grouping also covers rows that once differed only by GUID case.
        /// </summary>
        public async Task AncestryInitDB()
        {
            try
            {
                string sql = "select * from Settings where key='DGVer'";
                 
                var bv_list = await dbConnection.QueryAsync<Settings>(sql);
                // The DGVer key works as a one-time flag: while no Settings row has it, the ICW
                // run dates are reset, then the key is inserted so the reset does not repeat.
                if (bv_list.Count == 0)
                {
                    // One-time migration: reset ICW run dates
                    await dbConnection.ExecuteAsync("update Ancestry_MatchGroups set icwRunDate=null where  icwRunDate >= '2019-07-01'");
                    // The insert comes after the update, so if the update throws the key stays
                    // absent and the reset runs again on the next call.
                    await dbConnection.ExecuteAsync("insert into Settings (key, val) values ('DGVer','3.0.6.7')");
                }

                AncestryConvertTreeDates();

                // Normalize stored GUIDs to uppercase
                await MigrateAncestryGuidsToUpperCase();
            
                // remove duplicate treeng data
                await CleanupDuplicateMatchTreeRows();
            }
            catch (Exception e)
            {
                var exportDir = ExportDir ?? System.IO.Path.GetTempPath();
                AppInsightsLogger.LogErrorWithProperties(e, AppInsightsLogger.ServiceArea.AncestryDNA,
                    "Error initializing Ancestry database schema",
                    new Dictionary<string, object> { { "Service", "Ancestry" }, { "ExportDir", exportDir }, { "InnerException", e.InnerException?.Message ?? "none" } },
                    nameof(AncestryInitDB));
            }
        }

        private void AncestryConvertTreeDates()
        {
        }

        /// <summary>
        /// One-time migration that uppercases the GUID columns of the Ancestry tables,
        /// removing rows that would clash with an existing row once uppercased. Gated on a
        /// Settings key that is only written once every table step has succeeded.
        /// </summary>
        private async Task MigrateAncestryGuidsToUpperCase()
        {
            try
            {
                // The key is written only after every table step returned true, so its presence
                // means all tables were migrated.
                if ((await dbConnection.QueryAsync<Settings>("select * from Settings where key='GuidUpperMigration'")).Count > 0) return;

                // &= evaluates its right side even when allSucceeded is already false, so a failed
                // table does not stop later ones; a failure on Ancestry_matchGroups still lets
                // Ancestry_TreeData run, but the final key is not written.
                bool allSucceeded = true;

                // Dedupe must come before the updates: with rows Id 5 ('abc','X') and Id 9
                // ('ABC','X') under the unique (testGuid, matchGuid) index, uppercasing Id 5 would
                // collide with Id 9, so Id 5 is removed first. Afterwards no two rows share both
                // uppercased values, so updating one column at a time cannot clash.
                allSucceeded &= await GuidUpperStep("Ancestry_matchGroups",
                    db => DedupeOnUpperSql(db, "Ancestry_matchGroups", new[] { "testGuid", "matchGuid" }),
                    "update Ancestry_matchGroups set testGuid = upper(testGuid) where testGuid <> upper(testGuid)",
                    "update Ancestry_matchGroups set matchGuid = upper(matchGuid) where matchGuid <> upper(matchGuid)");

                // A single DELETE keeps the highest Id per UPPER(TestGuid) regardless of which row
                // is already uppercase, and copies no columns from removed rows; all NULL TestGuid
                // rows form one group as well.
                allSucceeded &= await GuidUpperStep("Ancestry_TreeData",
                    "DELETE FROM Ancestry_TreeData WHERE Id NOT IN (SELECT MAX(Id) FROM Ancestry_TreeData GROUP BY UPPER(TestGuid))",
                    "update Ancestry_TreeData set TestGuid = upper(TestGuid) where TestGuid <> upper(TestGuid)");

                allSucceeded &= await GuidUpperStep("AncestryAncestorCouple",
                    "DELETE FROM AncestryAncestorCouple WHERE Id NOT IN (SELECT MAX(Id) FROM AncestryAncestorCouple GROUP BY UPPER(TestGuid), UPPER(MatchGuid))",
                    "update AncestryAncestorCouple set TestGuid = upper(TestGuid) where TestGuid <> upper(TestGuid)",
                    "update AncestryAncestorCouple set MatchGuid = upper(MatchGuid) where MatchGuid <> upper(MatchGuid)");

                // Groups by uppercased matchid but exact personId, matching the unique (matchid,
                // personid) index once matchid is uppercased; the highest Id is kept.
                allSucceeded &= await GuidUpperStep("Ancestry_matchTrees",
                    "DELETE FROM Ancestry_matchTrees WHERE Id NOT IN (SELECT MAX(Id) FROM Ancestry_matchTrees GROUP BY UPPER(matchid), personId)",
                    "update Ancestry_matchTrees set matchid = upper(matchid) where matchid <> upper(matchid)");

                // No dedupe, because the guid index on Ancestry_Profiles is not unique and
                // uppercasing cannot conflict with it.
                allSucceeded &= await GuidUpperStep("Ancestry_Profiles",
                    "update Ancestry_Profiles set guid = upper(guid) where guid <> upper(guid)");

                // Both unique ICW indexes cover the same pair, so one dedupe on (matchid, icwid)
                // serves both.
                allSucceeded &= await GuidUpperStep("Ancestry_ICW",
                    db => DedupeOnUpperSql(db, "Ancestry_ICW", new[] { "matchid", "icwid" }),
                    "update Ancestry_ICW set matchid = upper(matchid) where matchid <> upper(matchid)",
                    "update Ancestry_ICW set icwid = upper(icwid) where icwid <> upper(icwid)");

                allSucceeded &= await GuidUpperStep("Ancestry_matchDetail",
                    db => DedupeOnUpperSql(db, "Ancestry_matchDetail", new[] { "testGuid", "matchGuid" }),
                    "update Ancestry_matchDetail set testGuid = upper(testGuid) where testGuid <> upper(testGuid)",
                    "update Ancestry_matchDetail set matchGuid = upper(matchGuid) where matchGuid <> upper(matchGuid)");

                // locationId is part of the unique key and is compared as stored, so rows for
                // different locations of the same pair stay separate.
                allSucceeded &= await GuidUpperStep("Ancestry_SharedBirthLocations",
                    db => DedupeOnUpperSql(db, "Ancestry_SharedBirthLocations", new[] { "testGuid", "matchGuid" },
                        otherKeyColumns: new[] { "locationId" }),
                    "update Ancestry_SharedBirthLocations set testGuid = upper(testGuid) where testGuid <> upper(testGuid)",
                    "update Ancestry_SharedBirthLocations set matchGuid = upper(matchGuid) where matchGuid <> upper(matchGuid)");

                // The scope limits grouping, merging and deletion to Ancestry kits, and the update
                // repeats the company filter, so kits of other companies keep their guid case.
                allSucceeded &= await GuidUpperStep("DNA_Kits",
                    db => DedupeOnUpperSql(db, "DNA_Kits", new[] { "guid" }, otherKeyColumns: new[] { "company" }, scope: "company = 'Ancestry'"),
                    "update DNA_Kits set guid = upper(guid) where company = 'Ancestry' and guid <> upper(guid)");

                if (!allSucceeded) return; // retried on next launch; every statement is idempotent

                // insert or replace keeps this valid if the key already exists; the stored value
                // is the local completion time.
                await dbConnection.ExecuteAsync("insert or replace into Settings (key, val) values ('GuidUpperMigration', ?)",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch (Exception e)
            {
                // Logging without rethrow lets AncestryInitDB continue to
                // CleanupDuplicateMatchTreeRows; a cancellation rethrown by GuidUpperStep also
                // ends here and leaves the key unwritten.
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.AncestryDNA, "Error during Ancestry GUID uppercase migration", nameof(MigrateAncestryGuidsToUpperCase));
            }
        }

        private Task<bool> GuidUpperStep(string table, params string[] statements)
        {
            // Forwards the statements with no dedupe callback, for tables whose duplicates are
            // removed by a plain SQL statement or need no removal.
            return GuidUpperStep(table, dedupe: null, statements);
        }

        /// <summary>
        /// Runs one table's duplicate removal and uppercase statements in a single gated
        /// transaction. Returns true when the table does not exist or the statements
        /// succeeded, false when the step failed (logged, retried on the next launch).
        /// </summary>
        private async Task<bool> GuidUpperStep(string table, Func<SQLite.SQLiteConnection, IEnumerable<string>> dedupe, params string[] statements)
        {
            try
            {
                // A table missing from sqlite_master counts as done, so a database without it can
                // still reach the final Settings key.
                var tableExists = await dbConnection.ExecuteScalarAsync<int>("SELECT count(*) FROM sqlite_master WHERE type='table' AND name = ?", table) > 0;
                if (!tableExists) return true;

                // DedupeOnUpperSql is a lazy iterator, so GetTableInfo and statement building run
                // only when this foreach enumerates it, on the connection passed to the callback;
                // its statements always run before the uppercase updates.
                await RunInTransactionGatedAsync(db =>
                {
                    if (dedupe != null)
                    {
                        foreach (var sql in dedupe(db)) db.Execute(sql);
                    }
                    foreach (var sql in statements) db.Execute(sql);
                });
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not counted as a failed table: it propagates and skips every
                // remaining table.
                throw;
            }
            catch (Exception e)
            {
                AppInsightsLogger.LogErrorWithProperties(e, AppInsightsLogger.ServiceArea.AncestryDNA,
                    "Ancestry GUID uppercase migration step failed (continuing with the other tables)",
                    new Dictionary<string, object> { { "Table", table } }, nameof(MigrateAncestryGuidsToUpperCase));
                // Returning false instead of throwing lets the caller go on to the next table
                // while keeping the Settings key unwritten.
                return false;
            }
        }

        /// <summary>
        /// Builds the statements that remove rows whose key differs only by GUID case.
        /// Within each group the already-uppercase row wins, then the highest Id; empty
        /// columns of the kept row are filled from the removed rows before they are deleted.
        /// </summary>
        /// <remarks>
        /// otherKeyColumns are further key columns compared as they are; scope filters the
        /// rows taken into account.
        /// </remarks>
        private static IEnumerable<string> DedupeOnUpperSql(SQLite.SQLiteConnection db, string table, string[] guidColumns, string[] otherKeyColumns = null, string scope = null)
        {
            // partition holds the grouping expressions (uppercased GUID columns, then other key
            // columns as stored), filter keeps rows with every key column non-NULL plus the
            // optional scope, and alreadyUpper marks rows whose GUID columns are all uppercase.
            var partition = new List<string>();
            var filter = new List<string>();
            var alreadyUpper = new List<string>();
            foreach (var col in guidColumns)
            {
                partition.Add($"UPPER({col})");
                filter.Add($"{col} IS NOT NULL");
                alreadyUpper.Add($"{col} = UPPER({col})");
            }
            foreach (var col in otherKeyColumns ?? Array.Empty<string>())
            {
                partition.Add(col);
                filter.Add($"{col} IS NOT NULL");
            }
            if (!string.IsNullOrEmpty(scope)) filter.Add($"({scope})");

            // Id and the key columns are excluded from merging, compared case-insensitively as
            // SQLite column names are; every other column, read from the live table, may be filled
            // in the kept row.
            var keyColumns = new HashSet<string>(guidColumns.Concat(otherKeyColumns ?? Array.Empty<string>()), StringComparer.OrdinalIgnoreCase) { "Id" };
            var mergeColumns = db.GetTableInfo(table)
                .Select(c => c.Name)
                .Where(n => !keyColumns.Contains(n))
                .ToList();

            // Removes a temp table left by an interrupted earlier run, so the CREATE below cannot
            // fail on an existing name.
            yield return "DROP TABLE IF EXISTS temp._guid_dedupe";
            // Only groups with more than one row are stored. Example for Ancestry_matchGroups: Id
            // 3 ('abc','def'), Id 7 ('ABC','DEF') and Id 8 ('Abc','def') all get grp 'ABC|DEF'; Id
            // 7 is already uppercase so it gets rn 1, then Id 8 rn 2 and Id 3 rn 3 by descending
            // Id. Rows with a NULL key column never enter a group.
            yield return $"CREATE TEMP TABLE _guid_dedupe AS " +
                         $"SELECT Id, grp, rn FROM (" +
                         $"SELECT Id, {string.Join(" || '|' || ", partition)} AS grp, ROW_NUMBER() OVER (PARTITION BY {string.Join(", ", partition)} ORDER BY CASE WHEN {string.Join(" AND ", alreadyUpper)} THEN 0 ELSE 1 END, Id DESC) AS rn " +
                         $"FROM {table} WHERE {string.Join(" AND ", filter)}) " +
                         $"WHERE grp IN (SELECT {string.Join(" || '|' || ", partition)} FROM {table} WHERE {string.Join(" AND ", filter)} GROUP BY {string.Join(", ", partition)} HAVING count(*) > 1)";
            // The Id index serves the per-row lookups in the merge updates and the final DELETE;
            // the (grp, rn) index serves the searches for removed rows of the same group.
            yield return "CREATE INDEX temp._guid_dedupe_id ON _guid_dedupe(Id)";
            yield return "CREATE INDEX temp._guid_dedupe_grp ON _guid_dedupe(grp, rn)";

            // Fill each empty column of the kept row from the first removed row that has a value.
            foreach (var col in mergeColumns)
            {
                // A kept row (rn 1) whose value is NULL or '' takes the value of the lowest-ranked
                // removed row that has a non-empty one; in the example, if Id 7 is empty in this
                // column but Id 8 and Id 3 are not, Id 8's value is copied. The EXISTS clause
                // skips rows with nothing to copy, so an empty string is not turned into NULL.
                yield return $"UPDATE {table} SET \"{col}\" = " +
                             $"(SELECT t2.\"{col}\" FROM temp._guid_dedupe d2 JOIN {table} t2 ON t2.Id = d2.Id " +
                             $"WHERE d2.grp = (SELECT d.grp FROM temp._guid_dedupe d WHERE d.Id = {table}.Id) AND d2.rn > 1 AND NULLIF(t2.\"{col}\", '') IS NOT NULL ORDER BY d2.rn LIMIT 1) " +
                             $"WHERE Id IN (SELECT Id FROM temp._guid_dedupe WHERE rn = 1) AND NULLIF(\"{col}\", '') IS NULL " +
                             $"AND EXISTS (SELECT 1 FROM temp._guid_dedupe d2 JOIN {table} t2 ON t2.Id = d2.Id " +
                             $"WHERE d2.grp = (SELECT d.grp FROM temp._guid_dedupe d WHERE d.Id = {table}.Id) AND d2.rn > 1 AND NULLIF(t2.\"{col}\", '') IS NOT NULL)";
            }

            // Runs after every merge update has read from the removed rows, leaving exactly one
            // row per group.
            yield return $"DELETE FROM {table} WHERE Id IN (SELECT Id FROM temp._guid_dedupe WHERE rn > 1)";
            yield return "DROP TABLE temp._guid_dedupe";
        }

        /// <summary>
        /// Removes duplicate rows from Ancestry_matchTrees (per matchid, personId) and
        /// AncestryAncestorCouple (per TestGuid, MatchGuid), keeping the highest Id.
        /// </summary>
        private async Task CleanupDuplicateMatchTreeRows()
        {
            try
            {
                // Groups by exact values and keeps the highest Id; unlike the DELETE in
                // AncestryCreateDB, rows with NULL matchid or personId are included, and GROUP BY
                // places all NULLs of a column in one group.
                await dbConnection.ExecuteAsync(@"DELETE FROM Ancestry_matchTrees WHERE Id NOT IN
                    (SELECT MAX(Id) FROM Ancestry_matchTrees GROUP BY matchid, personId)");
                // Both statements share one try, so if the first throws the second is skipped
                // until the next call.
                await dbConnection.ExecuteAsync(@"DELETE FROM AncestryAncestorCouple WHERE Id NOT IN
                    (SELECT MAX(Id) FROM AncestryAncestorCouple GROUP BY TestGuid, MatchGuid)");
            }
            catch (Exception e)
            {
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.AncestryDNA, "Error during tree data duplicate cleanup", nameof(CleanupDuplicateMatchTreeRows));
            }
        }
    }
}
