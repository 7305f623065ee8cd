using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.Json;
using DatabaseCore;

namespace AlnoTro.Utilities
{
    public class Data
    {
        /// <summary>
        /// Returns a DBManager initialized with the configured database name, exporting to the
        /// configured folder.
        /// </summary>
        public static async Task<DBManager> GetDb()
        {
			var dbM = new DBManager
			{
				ExportDir = AppSettings.Instance.DBFolder
			};

			await dbM.InitDB(AppSettings.Instance.DBName, false);

			return dbM;
		}
    }
}
