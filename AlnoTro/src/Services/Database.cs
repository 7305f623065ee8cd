/*
 * Creates one shared DBManager the first time Get is called and hands that same object to every
 * later caller. A semaphore makes concurrent first calls build it only once. Reset drops the
 * shared object so the next Get builds a fresh one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using AlnoTro.Logging;
using AlnoTro.Utilities;

namespace AlnoTro.Services
{
    /// <summary>
    /// Lazy-initialized shared DBManager.
    /// Thread safe.
    /// </summary>
    public static class Database
    {
        private static DBManager _instance;
        private static readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        public static async Task<DBManager> Get()
        {
            if (_instance != null) return _instance;

            await _lock.WaitAsync();
            try
            {
                // Checked again after the wait, because another caller may have built the instance
                // while this one was blocked.
                if (_instance != null) return _instance;

                var dbM = new DBManager { ExportDir = AppSettings.Instance.DBFolder };
                // A failed open or schema check is only logged; the manager is still stored and
                // returned.
                if (!await dbM.InitDB(AppSettings.Instance.DBName, false))
                {
                    AppInsightsLogger.LogError(
                        new System.Exception(
                            "Database open/verify failed in Database.Get: " + string.Join(" | ", dbM.ErrorMessages)),
                        AppInsightsLogger.ServiceArea.Database,
                        "Shared database instance failed open/schema verification",
                        "DatabaseGet.InitFailed");
                }
                _instance = dbM;
                return _instance;
            }
            finally
            {
                _lock.Release();
            }
        }

        public static void Reset()
        {
            var old = _instance;
            _instance = null;
            if (old != null)
            {
                // The close is not awaited, so Reset returns before the old manager has finished
                // closing.
                Task.Run(() => old.CloseDB());
            }
        }
    }
}
