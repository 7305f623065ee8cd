using System;
using System.Threading;
using System.Threading.Tasks;

namespace DatabaseCore.People
{
    /// <summary>
    /// Hands out the people registry. By default it is kept in the gather database itself
    /// (<see cref="GatherPeopleRegistry"/>), the file the host names with <see cref="Configure"/>.
    /// </summary>
    public static class PeopleRegistryProvider
    {
        private static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private static string _dbFolder;
        private static string _dbName;
        private static IPeopleRegistry _registry;

        /// <summary>
        /// Names the gather database the registry lives in (the folder and file name the host opens
        /// with DBManager.InitDB). A new name takes effect on the next <see cref="GetAsync"/>.
        /// </summary>
        public static void Configure(string dbFolder, string dbName)
        {
            _gate.Wait();
            try
            {
                if (_registry != null && string.Equals(_dbFolder, dbFolder, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(_dbName, dbName, StringComparison.OrdinalIgnoreCase))
                    return;
                _dbFolder = dbFolder;
                _dbName = dbName;
                _registry = null;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// The registry over the configured database, opened on first use. Throws when no
        /// database was configured or the file cannot be opened.
        /// </summary>
        public static async Task<IPeopleRegistry> GetAsync()
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_registry != null) return _registry;
                if (string.IsNullOrEmpty(_dbName))
                    throw new InvalidOperationException("The people registry has no database: PeopleRegistryProvider.Configure was not called.");

                var gather = new DBManager { ExportDir = _dbFolder };
                if (!await gather.InitDB(_dbName, false).ConfigureAwait(false))
                    throw new InvalidOperationException("The people registry could not open its database: " + string.Join("; ", gather.ErrorMessages));
                _registry = new GatherPeopleRegistry(gather);
                return _registry;
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
