using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NLog;

namespace AlnoTro.Logging
{
    /// <summary>
    /// The program's diagnostics log. Every entry is written through NLog, tagged with its
    /// service area, source and the session's context; nothing is sent anywhere.
    /// Database errors are also reported to <see cref="OnDatabaseError"/>, and the first
    /// fatal one (a damaged, full or unopenable file) to <see cref="OnDatabaseFatal"/>.
    /// </summary>
    public static class AppInsightsLogger
    {
        public enum ServiceArea
        {
            General, App, UI, Config, Update, Authentication, Network, HTTP, Ftp, NetworkFileIO, RateLimit,
            Database, DatabaseOperation, DB, DATABASE, LocalCache, Read, DataHandling, DataProcessing, Processing,
            ImportExport, Infrastructure, Business, Analysis, DynamicQueryGenerator, DropDowns, Express, HTML,
            Browser, BrowserAutomation, BrowserInterface, BrowserProcessing, BrowserProcessor, PAGE_SCAN,
            DNA, DNAParse, GeneticData, Kits, Matches, MatchTreeProcessing, BIRTHLOC, ASMatchWin,
            Gather, GATHER, GATHERING, Ancestry, AncestryDNA, AncestryProcessor, FTDNA, FTDNA_Gather, FtdnaGatherer,
            Gedmatch, GEDmatchGather, MyHeritageGather, TwentyThreeAndMe, LivingDNA, Genomelink, WikiTreeSync,
            Gedcom, GedcomProcessing, GEDCOMLoad, CLM3D, CMA, GarravikCluster
        }

        private static readonly Logger NLogger = LogManager.GetLogger("AlnoTro");
        private static readonly string SessionId = Guid.NewGuid().ToString("N");
        private static volatile bool _enabled = true;
        private static int _databaseFatalRaised;
        private static string _lastDailyVersionDate;

        /// <summary>The signed-in user, added to every entry.</summary>
        public static string DGUsername { get; set; }
        public static string AppVersion { get; set; } = "unknown";
        public static string AppChannel { get; set; } = "stable";
        /// <summary>Set from the client settings; the browser gatherers then skip their captcha checks.</summary>
        public static bool CaptchaDetectionDisabled { get; set; }

        /// <summary>Called with (message, isCritical) for every database error logged.</summary>
        public static Action<string, bool> OnDatabaseError { get; set; }
        /// <summary>Called once, until <see cref="ResetDatabaseFatalTracking"/>, on a fatal database error.</summary>
        public static Action<string> OnDatabaseFatal { get; set; }

        /// <summary>Turns diagnostics on or off; errors are always written.</summary>
        public static void SetEnabled(bool enabled) => _enabled = enabled;

        public static void ResetDatabaseFatalTracking() => Interlocked.Exchange(ref _databaseFatalRaised, 0);

        public static void LogInfo(ServiceArea area, string message, string source = null)
        {
            if (_enabled) Write(LogLevel.Info, area, message, source, null, null);
        }

        public static void LogWarning(ServiceArea area, string message, string source = null)
        {
            if (_enabled) Write(LogLevel.Warn, area, message, source, null, null);
        }

        public static void LogError(ServiceArea area, string message, string source = null)
            => LogError(null, area, message, source);

        public static void LogError(Exception ex, ServiceArea area, string message = null, string source = null)
        {
            Write(LogLevel.Error, area, message ?? ex?.Message, source, ex, null);
            ReportDatabaseError(ex, area, message);
        }

        public static void LogErrorWithProperties(Exception ex, ServiceArea area = ServiceArea.General, string message = null,
            Dictionary<string, object> properties = null, string source = null)
        {
            Write(LogLevel.Error, area, message ?? ex?.Message, source, ex, properties);
            ReportDatabaseError(ex, area, message);
        }

        /// <summary>Logs a named event with its properties.</summary>
        public static void Log(string name, params (string Key, object Value)[] properties)
        {
            if (!_enabled) return;
            Write(LogLevel.Info, ServiceArea.General, name, name, null,
                properties.ToDictionary(p => p.Key, p => p.Value));
        }

        public static void LogStartupVersion()
        {
            _lastDailyVersionDate = DateTime.Now.ToString("yyyy-MM-dd");
            LogInfo(ServiceArea.App, $"Startup {AppVersion} ({AppChannel}) on {Environment.OSVersion}", nameof(LogStartupVersion));
        }

        /// <summary>Writes the version once a calendar day, so a long session still shows up each day.</summary>
        public static void LogDailyVersionIfNeeded()
        {
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            if (today == _lastDailyVersionDate) return;
            _lastDailyVersionDate = today;
            LogInfo(ServiceArea.App, $"Daily version {AppVersion} ({AppChannel})", nameof(LogDailyVersionIfNeeded));
        }

        /// <summary>The properties stamped on every entry for the area and source.</summary>
        public static Dictionary<string, object> ContextProperties(ServiceArea area, string source)
        {
            return new Dictionary<string, object>
            {
                { "ServiceArea", area.ToString() },
                { "Source", source ?? "" },
                { "SessionId", SessionId },
                { "AppVersion", AppVersion },
                { "AppChannel", AppChannel },
                { "User", DGUsername ?? "" }
            };
        }

        /// <summary>The innermost exception's first stack frame ("Type.Method"), or null when it has none.</summary>
        public static string ThrowSite(Exception ex)
        {
            while (ex?.InnerException != null) ex = ex.InnerException;
            var method = ex == null ? null : new System.Diagnostics.StackTrace(ex, false).GetFrame(0)?.GetMethod();
            return method == null ? null : $"{method.DeclaringType?.FullName}.{method.Name}";
        }

        private static void Write(LogLevel level, ServiceArea area, string message, string source, Exception ex,
            Dictionary<string, object> properties)
        {
            try
            {
                var evt = new LogEventInfo(level, NLogger.Name, message) { Exception = ex };
                foreach (var kv in ContextProperties(area, source)) evt.Properties[kv.Key] = kv.Value;
                if (properties != null)
                    foreach (var kv in properties) evt.Properties[kv.Key] = kv.Value;
                NLogger.Log(evt);
            }
            catch
            {
                // Logging must never take the program down.
            }
        }

        private static readonly string[] FatalDatabaseText =
        {
            "database disk image is malformed", "file is not a database", "database or disk is full",
            "disk i/o error", "unable to open database file", "readonly database"
        };

        private static void ReportDatabaseError(Exception ex, ServiceArea area, string message)
        {
            var text = ex?.Message ?? message ?? "";
            bool isDbArea = area is ServiceArea.Database or ServiceArea.DatabaseOperation or ServiceArea.DB or ServiceArea.DATABASE;
            bool isSqlite = ex is SQLite.SQLiteException || ex?.InnerException is SQLite.SQLiteException;
            bool isFatal = FatalDatabaseText.Any(f => text.Contains(f, StringComparison.OrdinalIgnoreCase));
            if (!isDbArea && !isSqlite && !isFatal) return;
            try
            {
                OnDatabaseError?.Invoke(message ?? text, isFatal);
                if (isFatal && Interlocked.Exchange(ref _databaseFatalRaised, 1) == 0)
                    OnDatabaseFatal?.Invoke(text);
            }
            catch
            {
                // A failing listener must not break the caller's error handling.
            }
        }
    }
}
