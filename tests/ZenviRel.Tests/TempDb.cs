/*
 * Gives each test its own folder under the temp path with a GUID name, plus a SQLite connection
 * factory for zenvirel.db inside it. The schema is initialised unless the constructor is passed
 * false.
 */
using System;
using System.IO;
using ZenviRel.Data.Database;

namespace ZenviRel.Tests
{
    /// <summary>A fresh, initialised database file in a temporary folder, deleted on Dispose.</summary>
    public sealed class TempDb : IDisposable
    {
        public string Folder { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zenvirel-test-" + Guid.NewGuid().ToString("N"));
        public string Path => System.IO.Path.Combine(Folder, "zenvirel.db");
        public SqliteConnectionFactory Factory { get; }

        public TempDb(bool inicializar = true)
        {
            Directory.CreateDirectory(Folder);
            Factory = new SqliteConnectionFactory(Path);
            // Tests that need only a folder pass false and get no schema.
            if (inicializar) DbInitializer.Inicializar(Factory);
        }

        public void Dispose()
        {
            // Pooled connections can keep the file open, so the pools are cleared first; an
            // IOException on delete is ignored so cleanup never fails a test.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
