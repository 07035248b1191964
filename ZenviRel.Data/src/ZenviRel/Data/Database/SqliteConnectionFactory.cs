/*
 * Builds SQLite connections from one fixed connection string and opens each with foreign keys on,
 * a busy timeout, and a synchronous level chosen by the multi-register flag. DbInitializer reads
 * ModoMulticaja from this class to pick the journal mode, so both use the same flag.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Data.Database
{
    public class SqliteConnectionFactory : IDbConnectionFactory
    {
        private readonly string _connectionString;
        private readonly bool _modoMulticaja;

        /// <summary>
        /// DefaultTimeout is the command timeout in seconds; the 10000 ms busy_timeout set on open
        /// gives lock waits the same span.
        /// </summary>
        public SqliteConnectionFactory(string databasePath, bool modoMulticaja = false)
        {
            _modoMulticaja = modoMulticaja;
            _connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Private,
                DefaultTimeout = 10
            }.ToString();
        }

        public bool ModoMulticaja => _modoMulticaja;

        /// <summary>Sincronización FULL en modo multicaja; NORMAL en equipos individuales.</summary>
        public IDbConnection CreateOpenConnection()
        {
            var conn = new SqliteConnection(_connectionString);
            try
            {
                conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 10000; " +
                                      "PRAGMA synchronous = " + (_modoMulticaja ? "FULL;" : "NORMAL;");
                    cmd.ExecuteNonQuery();
                }
                return conn;
            }
            catch
            {
                conn.Dispose();
                throw;
            }
        }
    }
}
