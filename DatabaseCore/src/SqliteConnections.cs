using SQLite;
using SQLitePCL;

namespace DatabaseCore
{
    /// <summary>
    /// Connection construction for application databases: every connection built here
    /// re-enables double-quoted string literals once it is opened.
    /// </summary>
    public static class SqliteConnections
    {
        /// <summary>
        /// SQLite db-config verbs that allow double-quoted string literals in DML and DDL
        /// respectively.
        /// </summary>
        private const int SQLITE_DBCONFIG_DQS_DML = 1013;
        private const int SQLITE_DBCONFIG_DQS_DDL = 1014;

        public static SQLiteConnectionString For(string path, SQLiteOpenFlags flags, bool storeDateTimeAsTicks = true)
        {
            // postKeyAction runs on every open after any key is applied, so each connection gets
            // the setting. The string format applies only when ticks are off.
            return new SQLiteConnectionString(path, flags,
                storeDateTimeAsTicks: storeDateTimeAsTicks,
                postKeyAction: AllowDoubleQuotedStrings,
                dateTimeStringFormat: "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff",
                storeTimeSpanAsTicks: true);
        }

        /// <summary>Async connection flags: read/write, plus create when requested.</summary>
        public static SQLiteOpenFlags SharedAsync(bool create)
        {
            // Without create, opening a missing file fails.
            return SQLiteOpenFlags.ReadWrite
                 | (create ? SQLiteOpenFlags.Create : 0);
        }

        public static void AllowDoubleQuotedStrings(SQLiteConnection connection)
        {
            int rc;
            // Passing 1 enables the setting. rc receives the resulting state.
            raw.sqlite3_db_config(connection.Handle, SQLITE_DBCONFIG_DQS_DML, 1, out rc);
            raw.sqlite3_db_config(connection.Handle, SQLITE_DBCONFIG_DQS_DDL, 1, out rc);
        }
    }
}
