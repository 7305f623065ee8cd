using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using AlnoTro.Logging;
using DatabaseCore;
using SQLite;

namespace DNAParse.Gather
{
    /// <summary>Copies one kit's rows into another SQLite database, using a
    /// per-vendor manifest of the tables that hold that kit's data.</summary>
    public sealed class KitCopyEngine
    {
        /// <summary>
        /// Optional sink for progress lines; Log ignores it when null.
        /// </summary>
        private readonly Action<string> _log;

        public KitCopyEngine(Action<string> log = null) => _log = log;

        /// <summary>One table of a vendor's manifest: the filter selecting the kit's
        /// rows, how often the kit key binds into it, whether the table is shared
        /// across kits, and optional key columns the shared-table merge uses.
        /// {s} in FilterTemplate is replaced with "src."/"main." per side.</summary>
        private sealed class CopyTable
        {
            public readonly string Table;
            public readonly string FilterTemplate;
            /// <summary>
            /// Must equal the number of ? in FilterTemplate, because the key is bound once per
            /// placeholder. GM_ICW has two, so it binds [kitKey, kitKey].
            /// </summary>
            public readonly int KitParamCount;
            public readonly bool Shared;
            /// <summary>
            /// When null on a shared table, CopyOneKit falls back to the unique indexes of the
            /// target or source.
            /// </summary>
            public readonly string[] KeyColumns;

            public CopyTable(string table, string filterTemplate, int kitParamCount = 1,
                             bool shared = false, string[] keyColumns = null)
            {
                Table = table; FilterTemplate = filterTemplate; KitParamCount = kitParamCount;
                Shared = shared; KeyColumns = keyColumns;
            }
        }

        // ── Per-vendor manifests ──

        // Ancestry: match-level tables are shared between kits and merged; the kit's
        // own match groups and profile are replaced.
        private static readonly CopyTable[] Ancestry = new[]
        {
            new CopyTable("Ancestry_ICW",
                "matchid IN (SELECT matchGuid FROM {s}Ancestry_matchGroups WHERE testGuid = ?)", 1, shared: true),
            new CopyTable("Ancestry_matchTrees",
                "matchid IN (SELECT matchGuid FROM {s}Ancestry_matchGroups WHERE testGuid = ?)", 1, shared: true),
            new CopyTable("Ancestry_MatchProfile",
                "matchGuid IN (SELECT matchGuid FROM {s}Ancestry_matchGroups WHERE testGuid = ?)", 1,
                shared: true),
            new CopyTable("Ancestry_MatchEthnicityRegion",
                "matchGuid IN (SELECT matchGuid FROM {s}Ancestry_matchGroups WHERE testGuid = ?)", 1,
                shared: true, keyColumns: new[] { "matchGuid", "regionKey" }),
            new CopyTable("Ancestry_EthnicityRegion",
                "regionKey IN (SELECT regionKey FROM {s}Ancestry_MatchEthnicityRegion "
                + "WHERE matchGuid IN (SELECT matchGuid FROM {s}Ancestry_matchGroups WHERE testGuid = ?))", 1,
                shared: true),
            new CopyTable("Ancestry_TreeData",
                "TestGuid IN (SELECT matchGuid FROM {s}Ancestry_matchGroups WHERE testGuid = ?)", 1,
                shared: true),

            new CopyTable("Ancestry_matchGroups", "testGuid = ?"),
            new CopyTable("Ancestry_Profiles", "guid = ?"),
        };

        /// <summary>
        /// Every table here is kit-only, so each one is deleted within the kit and reinserted.
        /// </summary>
        private static readonly CopyTable[] FtdnaFolders = new[]
        {
            new CopyTable("FTDNA_Chromo2", "eKit1 = ?"),
            new CopyTable("FTDNA_ICW2", "eKitKit = ?"),
            new CopyTable("FTDNA_Matches2", "eKit1 = ?"),
        };

        /// <summary>
        /// MH_ICW is scoped through MH_Match and is listed before it. A delete on MH_ICW therefore
        /// still sees the target's old match rows.
        /// </summary>
        private static readonly CopyTable[] MyHeritage = new[]
        {
            new CopyTable("MH_Chromo", "guid1 = ?"),
            new CopyTable("MH_ICW",
                "id1 IN (SELECT matchid FROM {s}MH_Match WHERE testid = ?)", 1, shared: true),
            new CopyTable("MH_Match", "testid = ?"),
        };

        // GedMatch: GM_ICW and GM_Kit are shared between kits and limited to the
        // kit itself and the kits on its match list.
        private static readonly CopyTable[] Gedmatch = new[]
        {
            new CopyTable("GM_Segment", "kita = ?"),
            new CopyTable("GM_ICW",
                "kita IN (SELECT kitb FROM {s}GM_Match WHERE kita = ?) "
                + "AND kitb IN (SELECT kitb FROM {s}GM_Match WHERE kita = ?)", 2, shared: true),
            new CopyTable("GM_Kit",
                "kit_num = ? OR kit_num IN (SELECT kitb FROM {s}GM_Match WHERE kita = ?)", 2, shared: true),
            new CopyTable("GM_Match", "kita = ?"),
        };

        private static readonly CopyTable[] TwentyThreeAndMe = new[]
        {
            new CopyTable("MeAnd23W_FIANew", "ShareID1 = ?"),
            new CopyTable("MeAnd23W_ICW",
                "id1 IN (SELECT ehid FROM {s}MeAnd23W_Relatives WHERE psid = ?)", 1, shared: true,
                keyColumns: new[] { "id1", "id2" }),
            new CopyTable("MeAnd23W_Relatives", "psid = ?"),
        };

        /// <summary>
        /// LivingDNA_Segments is kit-only but scoped through LivingDNA_Matches. Because it comes
        /// first, its delete uses the target's existing match rows before those rows are replaced.
        /// </summary>
        private static readonly CopyTable[] LivingDna = new[]
        {
            new CopyTable("LivingDNA_Segments",
                "rel_id IN (SELECT rel_id FROM {s}LivingDNA_Matches WHERE barcode = ?)"),
            new CopyTable("LivingDNA_Dashboard", "barcode = ?"),
            new CopyTable("LivingDNA_Matches", "barcode = ?"),
        };

        /// <summary>
        /// The vendor name is trimmed and lower-cased, so " Ancestry " works. A null or unknown
        /// name yields an empty list, which CopyOneKit reports as an unknown vendor.
        /// </summary>
        private static IReadOnlyList<CopyTable> Manifest(string vendorName) =>
            (vendorName ?? "").Trim().ToLowerInvariant() switch
            {
                "ancestry" => Ancestry,
                "ftdna" => FtdnaFolders,
                "myheritage" => MyHeritage,
                "gedmatch" => Gedmatch,
                "23andme" => TwentyThreeAndMe,
                "livingdna" => LivingDna,
                _ => Array.Empty<CopyTable>(),
            };

        /// <summary>Copy the named kits (vendor name, kit key) from
        /// <paramref name="sourcePath"/> into <paramref name="targetPath"/>.
        /// The source is read through an ATTACH; each kit is copied in its own
        /// transaction, and a kit that fails is reported as skipped.</summary>
        public List<CopyResult> CopyKits(
            string sourcePath,
            string targetPath,
            IReadOnlyList<(string vendorName, string kitKey)> kits)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
                throw new ArgumentException("Source database path is required.", nameof(sourcePath));
            if (string.IsNullOrWhiteSpace(targetPath))
                throw new ArgumentException("Target database path is required.", nameof(targetPath));

            var normSource = NormalizePath(sourcePath);
            var normTarget = NormalizePath(targetPath);
            if (string.Equals(normSource, normTarget, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Source and target are the same database. Choose two different files.");
            if (!File.Exists(normSource))
                throw new FileNotFoundException("Source database not found.", normSource);
            if (!File.Exists(normTarget))
                throw new FileNotFoundException("Target database not found.", normTarget);

            var results = new List<CopyResult>();

            // BusyTimeout makes statements wait up to 30 seconds for a locked database instead of
            // failing at once.
            var conn = new SQLiteConnection(SqliteConnections.For(normTarget,
                SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex))
            { BusyTimeout = TimeSpan.FromSeconds(30) };
            try
            {
                // The target is checked before attaching. A file that is not a kit database is
                // refused with no changes made.
                if (!TableExists(conn, "main", "DNA_Kits"))
                    throw new InvalidDataException(
                        "The target file does not look like a AlnoTro database (no DNA_Kits table). "
                        + "Choose a AlnoTro database, or create one first.");

                // Every "src." prefix in the generated SQL depends on this alias. The path is
                // bound as a parameter and not spliced into the SQL.
                conn.Execute("ATTACH DATABASE ? AS src", normSource);
                try
                {
                    foreach (var (vendor, kitKey) in kits)
                    {
                        try
                        {
                            // Any failure, including one thrown out of the kit's transaction, is
                            // caught per kit. The result records the message, and the loop moves
                            // on to the next kit.
                            results.Add(CopyOneKit(conn, vendor, kitKey));
                        }
                        catch (Exception ex)
                        {
                            var r = new CopyResult { Vendor = vendor, KitKey = kitKey, Skipped = true };
                            r.Warnings.Add(ex.Message);
                            results.Add(r);
                            Log($"ERROR copying [{vendor}] {kitKey}: {ex.Message}");
                            AppInsightsLogger.LogError(ex,
                                AppInsightsLogger.ServiceArea.Ftp,
                                $"Kit copy failed for {vendor} kit",
                                "KitCopy.CopyOneKit");
                        }
                    }
                }
                finally
                {
                    // Detach errors are swallowed so that the connection is still closed below.
                    try { conn.Execute("DETACH DATABASE src"); } catch { }
                }
            }
            finally
            {
                conn.Close();
                conn.Dispose();
            }

            return results;
        }

        private CopyResult CopyOneKit(SQLiteConnection db, string vendorName, string kitKey)
        {
            var result = new CopyResult { Vendor = vendorName, KitKey = kitKey };
            // A blank key would match nothing or bind an empty string, so it is refused before any
            // SQL runs.
            if (string.IsNullOrWhiteSpace(kitKey))
            {
                result.Skipped = true;
                result.Warnings.Add("Empty kit key — skipped.");
                return result;
            }

            var manifest = Manifest(vendorName);
            if (manifest.Count == 0)
            {
                result.Skipped = true;
                result.Warnings.Add($"Unknown vendor '{vendorName}' — skipped.");
                Log($"[{vendorName}] {kitKey}: unknown vendor — skipped");
                return result;
            }

            db.RunInTransaction(() =>
            {
                foreach (var t in manifest)
                {
                    // A table missing from either side only adds a warning. The other tables still
                    // copy.
                    if (!TableExists(db, "main", t.Table))
                    {
                        result.Warnings.Add($"{t.Table} absent in target — skipped.");
                        continue;
                    }

                    if (!TableExists(db, "src", t.Table))
                    {
                        result.Warnings.Add($"{t.Table} absent in source — skipped.");
                        continue;
                    }

                    // These columns come from the target's schema, and the source SELECT must
                    // supply the same names.
                    var cols = CopyableColumns(db, t.Table);
                    if (cols.Count == 0)
                    {
                        result.Warnings.Add($"{t.Table} has no copyable columns — skipped.");
                        continue;
                    }

                    var kitParams = Enumerable.Repeat<object>((object)kitKey, t.KitParamCount).ToArray();

                    var mergeKeys = t.KeyColumns;

                    // Kit-only tables are replaced within the kit's scope. Shared tables
                    // are merged so rows other kits contributed stay; a shared table
                    // without declared keys borrows the source's unique index, and is
                    // replaced like a kit-only table when it has none.
                    var replaceScope = !t.Shared;
                    // There are three outcomes for a shared table with no declared keys. If the
                    // target has a unique index, it keeps merge mode and the upsert resolves
                    // conflicts on that index. Otherwise the source's unique index becomes the
                    // merge key. If neither side has one, the table is deleted within the kit and
                    // reinserted like a kit-only table.
                    if (t.Shared && mergeKeys == null && UniqueKey(db, "main", t.Table) == null)
                    {
                        mergeKeys = UniqueKey(db, "src", t.Table);
                        replaceScope = mergeKeys == null;
                    }

                    if (replaceScope)
                    {
                        // The delete uses "main." so that the scope comes from the target's own
                        // rows, for example its own Ancestry_matchGroups.
                        var scopedFilter = t.FilterTemplate.Replace("{s}", "main.");
                        db.Execute($"DELETE FROM main.\"{t.Table}\" WHERE {scopedFilter}", kitParams);
                    }

                    var columnList = string.Join(", ", cols.Select(c => $"\"{c}\""));
                    // On conflict, a null or empty source value keeps the target's value. A source
                    // value of '' with a target value of 'x' gives 'x', and a source value of 'y'
                    // gives 'y'.
                    var refreshSet = string.Join(", ", cols.Select(c =>
                        $"\"{c}\" = COALESCE(NULLIF(excluded.\"{c}\", ''), \"{t.Table}\".\"{c}\")"));
                    var filter = t.FilterTemplate.Replace("{s}", "src.");

                    int changed;
                    if (mergeKeys != null)
                    {
                        // Keyed merge: refresh the target's rows with the source's non-empty
                        // values, then insert the keys the target lacks.
                        var tEqS = string.Join(" AND ", mergeKeys.Select(k => $"t.\"{k}\" = s.\"{k}\""));
                        // Key columns are left out of SET because they are the join condition.
                        var nonKeyCols = cols.Where(c => !mergeKeys.Contains(c)).ToList();
                        var refreshValues = string.Join(", ", nonKeyCols.Select(c =>
                            $"\"{c}\" = COALESCE(NULLIF(s.\"{c}\", ''), t.\"{c}\")"));
                        // Only target rows whose keys appear in the kit's filtered source rows are
                        // refreshed.
                        var updated = db.Execute(
                            $"UPDATE main.\"{t.Table}\" AS t SET {refreshValues}"
                            + $" FROM (SELECT * FROM src.\"{t.Table}\" WHERE {filter}) AS s WHERE {tEqS}",
                            kitParams);
                        // This runs after the update, so newly inserted rows are not also updated
                        // and counted twice.
                        var inserted = db.Execute(
                            $"INSERT INTO main.\"{t.Table}\" ({columnList})"
                            + $" SELECT {string.Join(", ", cols.Select(c => "s.\"" + c + "\""))}"
                            + $" FROM (SELECT * FROM src.\"{t.Table}\" WHERE {filter}) AS s"
                            + $" WHERE NOT EXISTS (SELECT 1 FROM main.\"{t.Table}\" AS t WHERE {tEqS})",
                            kitParams);
                        // The count includes updated rows even when their values did not change.
                        result.RowsByTable[t.Table] = updated + inserted;
                        result.TotalRows += updated + inserted;
                    }
                    else
                    {
                        // Execute returns the number of rows inserted or updated by the upsert.
                        changed = db.Execute(
                            $"INSERT INTO main.\"{t.Table}\" ({columnList})"
                            + $" SELECT {columnList} FROM src.\"{t.Table}\" WHERE {filter}"
                            + $" ON CONFLICT DO UPDATE SET {refreshSet}",
                            kitParams);
                        result.RowsByTable[t.Table] = changed;
                        result.TotalRows += changed;
                    }
                }

                // Trees are copied in the same transaction, so a tree failure undoes the kit's
                // table copies as well.
                CopyTrees(db, vendorName, kitKey, result);

                if (TableExists(db, "main", "DNA_Kits") &&
                    TableExists(db, "src", "DNA_Kits"))
                {
                    // DNA_Kits rows are found by company and guid: the kit's target row
                    // is replaced by the source's.
                    var cols = CopyableColumns(db, "DNA_Kits");
                    if (cols.Count > 0)
                    {
                        // The row is found by a case-insensitive company name plus the guid that
                        // GdatPush.DnaKitsGuid derives for this vendor and kit.
                        object[] kitRowParams = new object[] { vendorName, GdatPush.DnaKitsGuid(vendorName, kitKey) };
                        db.Execute($"DELETE FROM main.\"DNA_Kits\" WHERE lower(company) = lower(?) AND guid = ?", kitRowParams);

                        var columnList = string.Join(", ", cols.Select(c => $"\"{c}\""));
                        var insertedKit = db.Execute(
                            $"INSERT INTO main.\"DNA_Kits\" ({columnList})"
                            + $" SELECT {columnList} FROM src.\"DNA_Kits\" WHERE lower(company) = lower(?) AND guid = ?",
                            kitRowParams);
                        result.RowsByTable["DNA_Kits"] = insertedKit;
                        result.TotalRows += insertedKit;
                    }
                }
            });

            // This runs only after the transaction returns, for example "MH_Match=12, MH_ICW=40".
            var tableSummary = string.Join(", ",
                result.RowsByTable.Select(kv => $"{kv.Key}={kv.Value}"));
            Log($"[{vendorName}] {kitKey}: {result.TotalRows} row(s) copied ({tableSummary})");
            return result;
        }

        // ── Shared-table tree copies ──
        // FTDNA: DGTree/DGIndividual trees from the FTDNA and MyHeritage sources for
        // the kit's matches. MyHeritage: MH_Tree/MH_Ancestors trees of the kit's
        // matches. The target's trees for those matches are replaced by the source's.
        private void CopyTrees(SQLiteConnection db, string vendorName, string kitKey, CopyResult result)
        {
            // Vendors other than ftdna and myheritage have no tree copy, so nothing happens for
            // them.
            switch ((vendorName ?? "").Trim().ToLowerInvariant())
            {
                case "ftdna":
                    // The three ? in parentFilter bind in order to "FTDNA", "MyHeritage" and the
                    // kit key. The subquery names src.FTDNA_Matches2 explicitly, so it reads the
                    // source's match list on both sides.
                    CopyTreePair(db, result,
                        parentTable: "DGTree", childTable: "DGIndividual", childFkCol: "treeid",
                        parentKeyCol: "matchID",
                        parentFilter: "source IN (?, ?) AND matchID IN (SELECT \"eKit2\" FROM src.\"FTDNA_Matches2\" WHERE \"eKit1\" = ?)",
                        parentParams: new object[] { "FTDNA", "MyHeritage", kitKey },
                        childScopeClause: "source IN (?, ?)",
                        childScopeParams: new object[] { "FTDNA", "MyHeritage" });
                    break;

                case "myheritage":
                    CopyTreePair(db, result,
                        parentTable: "MH_Tree", childTable: "MH_Ancestors", childFkCol: "TreeId",
                        parentKeyCol: "treeurl",
                        parentFilter: "treeurl IN (SELECT tree_url FROM src.\"MH_Match\" WHERE testid = ?)",
                        parentParams: new object[] { kitKey },
                        childScopeClause: "", childScopeParams: Array.Empty<object>());
                    break;
            }
        }

        // Pair-scoped copy of a shared (parent, children) tree table: remove
        // the target's pairs that the source wants to place, then copy the
        // source's parent rows with a fresh target id and that id's children.
        private void CopyTreePair(SQLiteConnection db, CopyResult result,
            string parentTable, string childTable, string childFkCol, string parentKeyCol,
            string parentFilter, object[] parentParams,
            string childScopeClause, object[] childScopeParams)
        {
            // Trees are copied only when all four tables exist in both databases; otherwise it
            // returns without a warning.
            if (!TableExists(db, "src", parentTable) || !TableExists(db, "src", childTable)
                || !TableExists(db, "main", parentTable) || !TableExists(db, "main", childTable))
                return;

            string childClause = string.IsNullOrEmpty(childScopeClause) ? "" : childScopeClause + " AND ";

            var wanted = db.Query<IdRow>($"SELECT Id FROM src.\"{parentTable}\" WHERE " + parentFilter, parentParams);
            // If the source has no wanted parents, the target's trees are left as they are.
            if (wanted.Count == 0) return;

            // The filter appears twice, once on the target and once in the source subquery, so its
            // parameters are doubled. For FTDNA that gives [FTDNA, MyHeritage, kit, FTDNA,
            // MyHeritage, kit]. A target tree is removed only if a source tree has the same key
            // value.
            var removeIds = db.Query<IdRow>(
                $"SELECT Id FROM main.\"{parentTable}\" WHERE {parentFilter}"
                + $" AND \"{parentKeyCol}\" IN (SELECT \"{parentKeyCol}\" FROM src.\"{parentTable}\" WHERE {parentFilter})",
                parentParams.Concat(parentParams).ToArray());
            if (removeIds.Count > 0)
            {
                // The ids are longs read back from the query and written into the IN list as
                // literals. Children are deleted before their parents.
                var idList = string.Join(",", removeIds.Select(x => x.Id));
                db.Execute($"DELETE FROM main.\"{childTable}\" WHERE {childClause}\"{childFkCol}\" IN ({idList})",
                    childScopeParams);
                db.Execute($"DELETE FROM main.\"{parentTable}\" WHERE Id IN ({idList})");
            }

            var parentCols = CopyableColumns(db, parentTable);
            var childCols = CopyableColumns(db, childTable);
            var parentList = string.Join(", ", parentCols.Select(c => $"\"{c}\""));
            var childList = string.Join(", ", childCols.Select(c => $"\"{c}\""));
            // The foreign-key column is replaced by ? so that copied children point at the
            // parent's new target id and not at its source id.
            var childSel = string.Join(", ", childCols.Select(c =>
                string.Equals(c, childFkCol, StringComparison.OrdinalIgnoreCase) ? "?" : $"\"{c}\""));

            int pCopied = 0, cCopied = 0;
            foreach (var p in wanted)
            {
                db.Execute(
                    $"INSERT INTO main.\"{parentTable}\" ({parentList}) SELECT {parentList} FROM src.\"{parentTable}\" WHERE Id = ?",
                    p.Id);
                // This must run immediately after the parent insert on the same connection, or the
                // id belongs to a different row.
                var newId = db.ExecuteScalar<long>("SELECT last_insert_rowid()");
                // The binding order follows the SQL text: the new id for the ? in the SELECT list,
                // then the scope parameters, then the old parent id. For FTDNA that is [newId,
                // FTDNA, MyHeritage, oldId].
                var childParams = new List<object> { newId };
                childParams.AddRange(childScopeParams);
                childParams.Add(p.Id);
                cCopied += db.Execute(
                    $"INSERT INTO main.\"{childTable}\" ({childList}) SELECT {childSel} FROM src.\"{childTable}\""
                    + $" WHERE {childClause}\"{childFkCol}\" = ?",
                    childParams.ToArray());
                pCopied++;
            }
            // Counts are added to any existing counts for these tables instead of replacing them.
            result.RowsByTable[parentTable] = result.RowsByTable.TryGetValue(parentTable, out var pt) ? pt + pCopied : pCopied;
            result.RowsByTable[childTable] = result.RowsByTable.TryGetValue(childTable, out var ct) ? ct + cCopied : cCopied;
            result.TotalRows += pCopied + cCopied;
        }

        /// <summary>Copyable column list: the table's main-side columns minus
        /// integer primary-key columns (both the INSERT list and the
        /// source select derive from this one list, so column order always agrees).</summary>
        private static List<string> CopyableColumns(SQLiteConnection db, string table)
        {
            // A column is dropped when it is a primary-key column whose declared type is exactly
            // "integer", ignoring case. The target then assigns those values itself. A primary key
            // declared as, for example, INT is still copied.
            return db.Query<TableInfoRow>($"PRAGMA main.table_info(\"{table}\")")
                .Where(c => !string.IsNullOrEmpty(c.name)
                    && (c.pk == 0 || !string.Equals(c.type, "integer", StringComparison.OrdinalIgnoreCase)))
                .Select(c => c.name)
                .ToList();
        }

        // PRAGMA index_list / index_info rows.
        private sealed class IndexListRow { public string name { get; set; } public int unique { get; set; } public int partial { get; set; } }
        private sealed class IndexInfoRow { public int seqno { get; set; } public string name { get; set; } }

        /// <summary>Column names of the table's first full (non-partial) unique
        /// index, in index order; null if none.</summary>
        private static string[] UniqueKey(SQLiteConnection db, string schema, string table)
        {
            foreach (var idx in db.Query<IndexListRow>($"PRAGMA {schema}.index_list(\"{table}\")"))
            {
                if (idx.unique != 1 || idx.partial == 1 || string.IsNullOrEmpty(idx.name)) continue;
                var cols = db.Query<IndexInfoRow>($"PRAGMA {schema}.index_info(\"{idx.name}\")")
                    .OrderBy(c => c.seqno).Select(c => c.name).ToList();
                if (cols.Count != 0 && cols.All(c => !string.IsNullOrEmpty(c))) return cols.ToArray();
            }
            return null;
        }

        /// <summary>
        /// The schema name is placed into the SQL text and only "main" or "src" are passed; the
        /// table name is bound.
        /// </summary>
        private static bool TableExists(SQLiteConnection db, string schema, string table) =>
            db.ExecuteScalar<int>(
                $"SELECT count(*) FROM {schema}.sqlite_master WHERE type='table' AND name = ?",
                table) > 0;

        private static string NormalizePath(string path)
        {
            // Strip a file:// prefix and resolve to a full path; an unusable path
            // is returned as it is.
            var clean = (path ?? "").Replace("file://", "");
            try
            {
                return Path.GetFullPath(clean);
            }
            catch
            {
                return clean;
            }
        }

        /// <summary>
        /// Messages are silently dropped when no log callback was given.
        /// </summary>
        private void Log(string message) => _log?.Invoke(message);

        /// <summary>Outcome of one kit copy.</summary>
        public sealed class CopyResult
        {
            /// <summary>
            /// TotalRows is the sum of all entries in RowsByTable. Skipped is set for unknown
            /// vendors, blank keys and failed copies.
            /// </summary>
            public string Vendor = "";
            public string KitKey = "";
            public bool Skipped;
            public int TotalRows;
            public readonly Dictionary<string, int> RowsByTable = new Dictionary<string, int>();
            public readonly List<string> Warnings = new List<string>();
        }

        // Row of «SELECT Id FROM …».
        private sealed class IdRow { public long Id { get; set; } }

        // PRAGMA table_info rows.
        private sealed class TableInfoRow { public int cid { get; set; } public string name { get; set; } public string type { get; set; } public int notnull { get; set; } public string dflt_value { get; set; } public int pk { get; set; } }
    }
}
