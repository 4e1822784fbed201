// Stand-in configuration, not part of the library: no SQL Server can be had on these machines, so
// Entity Framework 6 is pointed at SQLite's provider, and at SqlClient's for the SQL Server stand-in.
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.SqlServer;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.Data.SqlClient;

namespace Stubs
{
    public class SqliteConfiguration : DbConfiguration
    {
        private static readonly object Gate = new object();
        private static bool used;

        public SqliteConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            SetProviderFactory("System.Data.SqlClient", SqlClientFactory.Instance);
            SetProviderServices("System.Data.SqlClient", SqlProviderServices.Instance);
        }

        /// <summary>
        /// Sets this configuration for the process; Entity Framework takes it only once.
        /// </summary>
        public static void Use()
        {
            lock (Gate)
            {
                if (used) return;
                SetConfiguration(new SqliteConfiguration());
                used = true;
            }
        }
    }
}
