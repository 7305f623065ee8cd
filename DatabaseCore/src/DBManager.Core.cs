using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlnoTro.Logging;
using SQLite;

namespace DatabaseCore
{
    /// <summary>
    /// The database file's lifecycle: open, create or migrate the schema, check and repair,
    /// rebuild into a new file, close; plus the raw query helpers the gatherers use.
    /// </summary>
    public partial class DBManager
    {
        /// <summary>One gate per database file, so write transactions from the many managers on
        /// one file run one at a time.</summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> TransactionGates =
            new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        protected internal SQLiteAsyncConnection dbConnection;

        /// <summary>The open connection (null before InitDB).</summary>
        public SQLiteAsyncConnection Connection => dbConnection;

        /// <summary>The folder of the database file; exports are written here too.</summary>
        public string ExportDir { get; set; }

        /// <summary>Problems met while opening or migrating, each "Type|Table|Path|Message".</summary>
        public List<string> ErrorMessages { get; } = new List<string>();

        /// <summary>Full path of the open database file.</summary>
        public string DatabasePath { get; private set; }

        /// <summary>
        /// Opens the database file <paramref name="dbName"/> in <see cref="ExportDir"/>, creating it if
        /// needed. With <paramref name="migrate"/> every table and index is created or brought up to
        /// date. Returns false when the file could not be opened or a step failed (see ErrorMessages).
        /// </summary>
        public async Task<bool> InitDB(string dbName, bool migrate = false)
        {
            if (!await OpenAsync(dbName, create: true)) return false;
            if (!migrate) return true;

            int errorsBefore = ErrorMessages.Count;
            await CreateTablesAsync();

            var ancestry = new DBAncestry { dbConnection = dbConnection, ExportDir = ExportDir, DatabasePath = DatabasePath };
            await ancestry.AncestryCreateDB();
            await ancestry.AncestryInitDB();
            ErrorMessages.AddRange(ancestry.ErrorMessages);

            return ErrorMessages.Count == errorsBefore;
        }

        /// <summary>Opens an existing file as it is, without creating or migrating anything.</summary>
        public Task<bool> OpenWithoutMigrationAsync(string dbName) => OpenAsync(dbName, create: false);

        private async Task<bool> OpenAsync(string dbName, bool create)
        {
            string folder = ExportDir ?? "";
            DatabasePath = Path.Combine(folder, dbName);
            try
            {
                if (!create && !File.Exists(DatabasePath))
                {
                    ErrorMessages.Add($"NotFound|Database|{DatabasePath}|The database file does not exist.");
                    return false;
                }
                if (folder.Length > 0) Directory.CreateDirectory(folder);
                dbConnection = new SQLiteAsyncConnection(
                    SqliteConnections.For(DatabasePath, SqliteConnections.SharedAsync(create)));
                await dbConnection.SetBusyTimeoutAsync(TimeSpan.FromSeconds(30));
                await dbConnection.EnableWriteAheadLoggingAsync();
                // Reading the schema proves the file is a database this library can use.
                await dbConnection.ExecuteScalarAsync<int>("SELECT count(*) FROM sqlite_master");
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessages.Add($"{ErrorType(ex)}|Database|{DatabasePath}|{ex.Message}");
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, "Could not open database " + DatabasePath, nameof(InitDB));
                return false;
            }
        }

        /// <summary>Closes this file's pooled connection.</summary>
        public async Task CloseDB()
        {
            if (dbConnection == null) return;
            await dbConnection.CloseAsync();
            dbConnection = null;
        }

        /// <summary>Closes and reopens the file, so later queries see it as it now is on disk.</summary>
        public async Task RefreshDB()
        {
            if (DatabasePath == null) return;
            string name = Path.GetFileName(DatabasePath);
            await CloseDB();
            await OpenAsync(name, create: false);
        }

        /// <summary>
        /// Runs one schema step; a failure is logged and recorded in ErrorMessages, and the other
        /// steps still run.
        /// </summary>
        protected async Task<bool> TryMigrationStep(string name, Func<Task> step)
        {
            try
            {
                await step();
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessages.Add($"{ErrorType(ex)}|{name}|{DatabasePath}|{ex.Message}");
                AppInsightsLogger.LogErrorWithProperties(ex, AppInsightsLogger.ServiceArea.Database,
                    "Database migration step failed: " + name,
                    new Dictionary<string, object> { { "Step", name }, { "DatabasePath", DatabasePath ?? "" } },
                    nameof(TryMigrationStep));
                return false;
            }
        }

        private static string ErrorType(Exception ex)
        {
            if (ex is SQLiteException sx)
            {
                switch (sx.Result)
                {
                    case SQLite3.Result.Busy:
                    case SQLite3.Result.Locked: return "Locked";
                    case SQLite3.Result.Corrupt:
                    case SQLite3.Result.NonDBFile: return "Corrupt";
                    case SQLite3.Result.Full: return "DiskFull";
                    case SQLite3.Result.CannotOpen: return "CannotOpen";
                    case SQLite3.Result.ReadOnly: return "ReadOnly";
                }
            }
            return ex is UnauthorizedAccessException or IOException ? "CannotOpen" : "Error";
        }

        /// <summary>Every table of the gather database, beside the Ancestry ones that DBAncestry makes.</summary>
        private async Task CreateTablesAsync()
        {
            foreach (var type in TableTypes)
            {
                await TryMigrationStep(type.Name, () => dbConnection.CreateTableAsync(type));
            }
            foreach (var (name, table, columns, unique) in TableIndexes)
            {
                await TryMigrationStep(name, () => dbConnection.CreateIndexAsync(name, table, columns, unique));
            }
        }

        /// <summary>
        /// Runs <paramref name="action"/> in one transaction, one at a time per database file.
        /// </summary>
        public async Task RunInTransactionGatedAsync(Action<SQLiteConnection> action)
        {
            var gate = TransactionGates.GetOrAdd(DatabasePath ?? "", _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync();
            try
            {
                await dbConnection.RunInTransactionAsync(action);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Checks the whole file. Index damage is repaired by rebuilding the indexes; the result
        /// is (true, report) when the file ends up sound, (false, report) when damage remains.
        /// </summary>
        public async Task<(bool, string)> CheckAndRepairIntegrityAsync()
        {
            List<string> problems;
            try
            {
                problems = await IntegrityProblemsAsync();
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, "Integrity check could not run", nameof(CheckAndRepairIntegrityAsync));
                return (false, "The database could not be checked: " + ex.Message
                    + "\n\nUse Rebuild Database to copy what can still be read into a new file.");
            }
            if (problems.Count == 0) return (true, null);

            string found = string.Join("\n", problems.Take(10));
            try
            {
                await dbConnection.ExecuteAsync("REINDEX");
                if ((await IntegrityProblemsAsync()).Count == 0)
                    return (true, "Problems were found and repaired:\n" + found);
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, "Index rebuild failed", nameof(CheckAndRepairIntegrityAsync));
            }
            return (false, "The database is damaged and could not be repaired:\n" + found
                + "\n\nUse Rebuild Database to copy what can still be read into a new file.");
        }

        private async Task<List<string>> IntegrityProblemsAsync()
        {
            var rows = await dbConnection.QueryScalarsAsync<string>("PRAGMA integrity_check");
            return rows.Where(r => !string.Equals(r, "ok", StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>The outcome of <see cref="RebuildDatabaseAsync"/>.</summary>
        public class RebuildResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public string NewDatabasePath { get; set; }
            /// <summary>Rows of the old file that did not reach the new one.</summary>
            public long RowsLost { get; set; }
            /// <summary>Tables whose rows could not be counted in the old file.</summary>
            public int TablesUnverified { get; set; }
            /// <summary>One line a table: "T: N rows copied", "…, M lost" or "…, completeness unknown".</summary>
            public List<string> TableReport { get; set; } = new List<string>();
        }

        /// <summary>
        /// Copies every row that can still be read into a new file beside the open one, with the
        /// current schema. The open file is only read.
        /// </summary>
        public async Task<RebuildResult> RebuildDatabaseAsync()
        {
            var result = new RebuildResult();
            string folder = Path.GetDirectoryName(DatabasePath) ?? "";
            string newName = Path.GetFileNameWithoutExtension(DatabasePath) + "_rebuilt_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".db";
            result.NewDatabasePath = Path.Combine(folder, newName);

            var target = new DBManager { ExportDir = folder };
            try
            {
                await target.InitDB(newName, true);
                var tables = await dbConnection.QueryAsync<SqliteMasterRow>(
                    "SELECT name, sql FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name");

                await target.dbConnection.ExecuteAsync("ATTACH DATABASE ? AS src", DatabasePath);
                try
                {
                    foreach (var table in tables)
                    {
                        result.TableReport.Add(await CopyTableAsync(target.dbConnection, table, result));
                    }
                }
                finally
                {
                    await target.dbConnection.ExecuteAsync("DETACH DATABASE src");
                }
                result.Success = true;
                result.Message = result.RowsLost == 0 && result.TablesUnverified == 0
                    ? $"All {tables.Count} tables were copied."
                    : $"{tables.Count} tables were copied; {result.RowsLost} rows could not be read.";
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, "Rebuild failed", nameof(RebuildDatabaseAsync));
                result.Success = false;
                result.Message = "The rebuild failed: " + ex.Message;
            }
            finally
            {
                await target.CloseDB();
            }
            return result;
        }

        private class SqliteMasterRow
        {
            public string name { get; set; }
            public string sql { get; set; }
        }

        private static async Task<string> CopyTableAsync(SQLiteAsyncConnection target, SqliteMasterRow table, RebuildResult result)
        {
            string q = "\"" + table.name.Replace("\"", "\"\"") + "\"";
            var targetColumns = (await target.QueryAsync<TableColumn>($"PRAGMA main.table_info({q})")).Select(c => c.name).ToList();
            if (targetColumns.Count == 0)
            {
                // A table this version no longer defines keeps its own definition.
                await target.ExecuteAsync(table.sql);
                targetColumns = (await target.QueryAsync<TableColumn>($"PRAGMA main.table_info({q})")).Select(c => c.name).ToList();
            }
            var sourceColumns = (await target.QueryAsync<TableColumn>($"PRAGMA src.table_info({q})")).Select(c => c.name).ToList();
            string cols = string.Join(", ", sourceColumns
                .Where(c => targetColumns.Contains(c, StringComparer.OrdinalIgnoreCase))
                .Select(c => "\"" + c.Replace("\"", "\"\"") + "\""));

            long? sourceCount = null;
            try { sourceCount = await target.ExecuteScalarAsync<long>($"SELECT count(*) FROM src.{q}"); } catch { }

            // Rows the new schema made (default settings) give way to the old file's own.
            await target.ExecuteAsync($"DELETE FROM main.{q}");
            try
            {
                await target.ExecuteAsync($"INSERT OR IGNORE INTO main.{q} ({cols}) SELECT {cols} FROM src.{q}");
            }
            catch
            {
                // A damaged page stops the bulk copy: copy what can be read, a block of rows at a time.
                await CopyReadableRowsAsync(target, q, cols);
            }
            long copied = await target.ExecuteScalarAsync<long>($"SELECT count(*) FROM main.{q}");

            if (sourceCount == null)
            {
                result.TablesUnverified++;
                return $"{table.name}: {copied} rows copied, completeness unknown";
            }
            long lost = Math.Max(0, sourceCount.Value - copied);
            result.RowsLost += lost;
            return lost > 0 ? $"{table.name}: {copied} rows copied, {lost} lost" : $"{table.name}: {copied} rows copied";
        }

        private static async Task CopyReadableRowsAsync(SQLiteAsyncConnection target, string q, string cols)
        {
            long maxRowId;
            try { maxRowId = await target.ExecuteScalarAsync<long>($"SELECT ifnull(max(rowid), 0) FROM src.{q}"); }
            catch { return; }
            const long block = 500;
            for (long start = 0; start <= maxRowId; start += block)
            {
                try
                {
                    await target.ExecuteAsync($"INSERT OR IGNORE INTO main.{q} ({cols}) SELECT {cols} FROM src.{q} WHERE rowid > ? AND rowid <= ?", start, start + block);
                }
                catch
                {
                    for (long id = start + 1; id <= start + block; id++)
                    {
                        try { await target.ExecuteAsync($"INSERT OR IGNORE INTO main.{q} ({cols}) SELECT {cols} FROM src.{q} WHERE rowid = ?", id); }
                        catch { }
                    }
                }
            }
        }

        private class TableColumn
        {
            public string name { get; set; }
        }

        // ---- raw helpers ----

        public Task<List<T>> QueryAsync<T>(string sql, params object[] args) where T : new()
            => dbConnection.QueryAsync<T>(sql, args);

        /// <summary>Same as QueryAsync; kept under the name the GDAT export uses.</summary>
        public Task<List<T>> GdatQueryAsync<T>(string sql, params object[] args) where T : new()
            => dbConnection.QueryAsync<T>(sql, args);

        /// <summary>The first column of the first row as a number (0 when there is none).</summary>
        public Task<int> ExecuteScalar(string sql, params object[] args)
            => dbConnection.ExecuteScalarAsync<int>(sql, args);

        /// <summary>Runs a statement; returns the number of rows it changed.</summary>
        public Task<int> ExecuteQuery(string sql, params object[] args)
            => dbConnection.ExecuteAsync(sql, args);

        public Task<int> ExecuteRawSQL(string sql) => dbConnection.ExecuteAsync(sql);

        public Task<int> InsertItem(object item) => dbConnection.InsertAsync(item);

        /// <summary>
        /// Writes the rows of <paramref name="sql"/> to a CSV file, one column a public property of
        /// <typeparamref name="T"/>, with a header line.
        /// </summary>
        public Task ExportToCSVfile<T>(string file, string sql, CancellationToken token = default) where T : new()
            => ExportFTDNAReport<T>(file, sql, token);

        /// <summary>
        /// Quotes a CSV value, doubling its quotes, when it contains a comma, quote or line break;
        /// null gives an empty field.
        /// </summary>
        public static string CsvField(string value)
        {
            if (value == null) return "";
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        }

        // ---- kits ----

        public Task<List<DNA_Kits>> GetKits()
            => dbConnection.QueryAsync<DNA_Kits>("SELECT * FROM DNA_Kits ORDER BY company, name");

        /// <summary>The kit of that company with that guid (any case), or null.</summary>
        public async Task<DNA_Kits> GetKitByGuid(string company, string guid)
            => (await dbConnection.QueryAsync<DNA_Kits>(
                "SELECT * FROM DNA_Kits WHERE company = ? AND upper(guid) = upper(?) LIMIT 1", company, guid)).FirstOrDefault();

        /// <summary>Adds the kit, or refreshes the name and ids of the kit already stored under its company and guid.</summary>
        public async Task Add_DNAKit(DNA_Kits kit)
        {
            var existing = await GetKitByGuid(kit.company, kit.guid);
            if (existing == null)
            {
                kit.created_date ??= DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                await dbConnection.InsertAsync(kit);
                return;
            }
            existing.name = string.IsNullOrEmpty(kit.name) ? existing.name : kit.name;
            existing.id2 = kit.id2 ?? existing.id2;
            existing.id3 = kit.id3 ?? existing.id3;
            existing.role = kit.role ?? existing.role;
            await dbConnection.UpdateAsync(existing);
            kit.Id = existing.Id;
        }

        /// <summary>Adds a tag to a match unless the match already has it.</summary>
        public async Task Add_DNATag(DNA_Tag tag)
        {
            int count = await dbConnection.ExecuteScalarAsync<int>(
                "SELECT count(*) FROM DNA_Tag WHERE company = ? AND testguid = ? AND matchguid = ? AND name = ?",
                tag.company, tag.testguid, tag.matchguid, tag.name);
            if (count == 0) await dbConnection.InsertAsync(tag);
        }

        /// <summary>The birth year saved for the kit, or null.</summary>
        public async Task<int?> GetKitBirthYear(string company, string kitId)
        {
            var kit = await GetKitByGuid(company, kitId);
            return int.TryParse(kit?.birthYear, out int year) ? year : null;
        }

        public Task SetKitBirthYear(string company, string kitId, int? year)
            => dbConnection.ExecuteAsync("UPDATE DNA_Kits SET birthYear = ? WHERE company = ? AND upper(guid) = upper(?)",
                year?.ToString(), company, kitId);

        /// <summary>The kit summary rows by kit identifier (any case).</summary>
        public async Task<Dictionary<string, DNA_KitSummary>> GetKitSummaryDict()
        {
            var rows = await dbConnection.QueryAsync<DNA_KitSummary>("SELECT * FROM DNA_KitSummary");
            var dict = new Dictionary<string, DNA_KitSummary>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows.Where(r => r.KitIdentifier != null)) dict[row.KitIdentifier] = row;
            return dict;
        }

        /// <summary>Kits with matches and in-common-with data: the ones clustering can work on.</summary>
        public Task<List<DNA_Kits>> GetKitsWithMatchAndICW() => KitsWhere(k => k.MatchCount > 0 && k.ICWCount > 0);

        /// <summary>Kits with matches, for the CMA tool.</summary>
        public Task<List<DNA_Kits>> GetCMAKits() => KitsWhere(k => k.MatchCount > 0);

        private async Task<List<DNA_Kits>> KitsWhere(Func<KSKit, bool> wanted)
        {
            var keys = new HashSet<string>((await KSLoadKitsFromRollup()).Where(wanted).Select(k => k.KitIdentifier ?? ""),
                StringComparer.OrdinalIgnoreCase);
            // The summary names a MyHeritage kit "D-…" where DNA_Kits has "dnakit-…", and an FTDNA kit by its ekit (id3).
            return (await GetKits()).Where(k => keys.Contains(k.guid ?? "") || keys.Contains(k.id3 ?? "")
                || keys.Contains((k.guid ?? "").Replace("dnakit-", "D-", StringComparison.OrdinalIgnoreCase))).ToList();
        }
    }
}
