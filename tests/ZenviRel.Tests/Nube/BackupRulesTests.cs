/*
 * Checks the rules around local backups, cloud backup packages and schema migration, each over
 * temporary SQLite databases. Bind writes the account, business, branch and database ids into the
 * configuracion table, and those ids tie a database or a copy to one branch. Package binds a
 * database to the fixed Branch and packs it with a matching manifest. PrepareRestore must refuse
 * any package whose identity, file contents, file list or schema does not fit. Rebuild produces a
 * consistent package with one deliberate change, so only the intended rule can reject it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Dalrarel.Access;
using Dalrarel.Access.Backups;
using Dapper;
using Xunit;
using ZenviRel.Data.Database;
using ZenviRel.Services;

namespace ZenviRel.Tests.Nube
{
    public class BackupRulesTests
    {
        /// <summary>
        /// These are the fixed ids that Package writes into both the database and the manifest.
        /// </summary>
        static readonly CloudReply Owner = new CloudReply { AccountId = "a1", Email = "a@farmacia.mx", Token = "t", State = "verified" };
        static readonly CloudBranch Branch = new CloudBranch { Id = "s1", BusinessId = "n1", DatabaseId = "d1" };

        static void Bind(TempDb db, string branch)
        {
            // INSERT OR REPLACE lets a database be bound again, replacing the earlier ids under
            // the same keys.
            using (var c = db.Factory.CreateOpenConnection())
                foreach (var kv in new[] { ("nube.cuenta-id", Owner.AccountId), ("nube.negocio-id", Branch.BusinessId), ("nube.sucursal-id", branch), ("nube.base-id", Branch.DatabaseId) })
                    c.Execute("INSERT OR REPLACE INTO configuracion(clave,valor) VALUES(@k,@v)", new { k = kv.Item1, v = kv.Item2 });
        }

        static string Package(TempDb db, string folder)
        {
            Bind(db, Branch.Id);
            // The manifest repeats the bound ids, so a package from this helper matches Owner and
            // Branch.
            return new BackupPackageService(db.Folder).Create(folder, new BackupPackageManifest
                { AccountId = Owner.AccountId, BusinessId = Branch.BusinessId, BranchId = Branch.Id, DatabaseId = Branch.DatabaseId });
        }

        /// <summary>Unpacks, lets change run on the files, lists them again in the manifest and packs.</summary>
        static string Rebuild(string zip, Action<string, BackupPackageManifest> change)
        {
            // The working folder and the output are named from the zip's path; CreateFromDirectory
            // fails if the output already exists, so each zip can be rebuilt only once.
            string dir = zip + ".d", rebuilt = zip + ".nuevo.zip";
            ZipFile.ExtractToDirectory(zip, dir);
            var manifest = WireJson.Decode<BackupPackageManifest>(File.ReadAllBytes(Path.Combine(dir, "manifest.json")));
            // The old manifest is removed so that the file listing below does not include
            // manifest.json itself.
            File.Delete(Path.Combine(dir, "manifest.json"));
            change(dir, manifest);
            // Microsoft.Data.Sqlite pools connections, which can keep the database file open after
            // change closes its connection. Clearing the pools releases the file before it is
            // hashed and zipped.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // Each remaining file is listed by its path relative to dir with forward slashes, its
            // size and its SHA-256. The rebuilt package therefore passes the integrity checks, and
            // only the edit made by change can be refused.
            manifest.Files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => new BackupPackageManifest.FileItem
                { Path = f.Substring(dir.Length + 1).Replace('\\', '/'), Bytes = new FileInfo(f).Length, Sha256 = BackupArchive.Digest(f) }).ToList();
            File.WriteAllBytes(Path.Combine(dir, "manifest.json"), WireJson.Encode(manifest));
            ZipFile.CreateFromDirectory(dir, rebuilt);
            return rebuilt;
        }

        [Fact]
        public void LocalBackup_RestoresTheCopy_AndKeepsOnlyTheNewest()
        {
            using (var db = new TempDb())
            {
                var backup = new BackupService(db.Path);
                string folder = Path.Combine(db.Folder, "respaldos");
                NubeStandIn.AddProduct(db, "Antes");
                // Three runs with a limit of 2: each run prunes, so two copies remain.
                for (int i = 0; i < 3; i++) backup.CrearRespaldoYPodar(folder, 2);
                Assert.Equal(2, backup.ListarRespaldos(folder).Count);

                NubeStandIn.AddProduct(db, "Después");
                // Every copy was taken before "Después" was added, so restoring one brings back
                // only "Antes".
                backup.Restaurar(backup.ListarRespaldos(folder)[0].FullName);
                using (var c = db.Factory.CreateOpenConnection())
                    Assert.Equal(new[] { "Antes" }, c.Query<string>("SELECT nombre FROM productos"));
            }
        }

        [Fact]
        public void LocalRestore_RefusesACopyOfAnotherBranch()
        {
            using (var db = new TempDb())
            using (var other = new TempDb())
            {
                // The two databases differ only in branch id, so the refusal comes from the branch
                // check.
                Bind(db, "s1");
                Bind(other, "s2");
                // A plain local copy carries the branch binding written inside the database.
                string copy = new BackupService(other.Path).CrearRespaldo(Path.Combine(other.Folder, "respaldos"));
                Assert.Throws<InvalidDataException>(() => new BackupService(db.Path).Restaurar(copy));
            }
        }

        [Fact]
        public void PrepareRestore_RefusesAnotherAccountBranchOrDatabase()
        {
            using (var db = new TempDb())
            {
                string zip = Package(db, Path.Combine(db.Folder, "paquetes"));
                // Each call stages into a new folder named by a fresh GUID.
                string Stage() => Path.Combine(db.Folder, "etapa-" + Guid.NewGuid().ToString("N"));
                var otherOwner = new CloudReply { AccountId = "a2" };
                // Exactly one id differs in each case: the account, then the branch id, then the
                // database id. Each mismatch raises InvalidDataException.
                Assert.Throws<InvalidDataException>(() => BackupPackageService.PrepareRestore(zip, Stage(), otherOwner, Branch));
                Assert.Throws<InvalidDataException>(() => BackupPackageService.PrepareRestore(zip, Stage(), Owner, new CloudBranch { Id = "s2", BusinessId = "n1", DatabaseId = "d1" }));
                Assert.Throws<InvalidDataException>(() => BackupPackageService.PrepareRestore(zip, Stage(), Owner, new CloudBranch { Id = "s1", BusinessId = "n1", DatabaseId = "d2" }));
                // With every id matching, the prepared restore reports the package's branch.
                Assert.Equal(Branch.Id, BackupPackageService.PrepareRestore(zip, Stage(), Owner, Branch).BranchId);
            }
        }

        [Fact]
        public void PrepareRestore_RefusesAChangedFile_AnUnlistedFile_AndANewerSchema()
        {
            using (var db = new TempDb())
            {
                string zip = Package(db, Path.Combine(db.Folder, "paquetes"));
                string stage = Path.Combine(db.Folder, "etapa");

                string changed = Path.Combine(db.Folder, "cambiado.zip");
                File.Copy(zip, changed);
                using (var archive = ZipFile.Open(changed, ZipArchiveMode.Update))
                using (var entry = archive.GetEntry("zenvirel.db").Open()) { entry.Seek(100, SeekOrigin.Begin); entry.WriteByte(0x5A); }
                Assert.Throws<InvalidDataException>(() => BackupPackageService.PrepareRestore(changed, stage, Owner, Branch));

                string extra = Path.Combine(db.Folder, "extra.zip");
                File.Copy(zip, extra);
                using (var archive = ZipFile.Open(extra, ZipArchiveMode.Update))
                using (var writer = new StreamWriter(archive.CreateEntry("leeme.txt").Open())) writer.Write("sin listar");
                Assert.Throws<InvalidDataException>(() => BackupPackageService.PrepareRestore(extra, stage, Owner, Branch));

                // Sets the database's user_version and the manifest's Schema to one above what
                // this build supports. The package is rebuilt with correct hashes, so the schema
                // is the only mismatch.
                string newer = Rebuild(zip, (dir, manifest) =>
                {
                    using (var c = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(dir, "zenvirel.db")))
                    { c.Open(); c.Execute("PRAGMA user_version = " + (DbInitializer.VersionEsquemaActual + 1)); }
                    manifest.Schema = DbInitializer.VersionEsquemaActual + 1;
                });
                var error = Assert.Throws<InvalidDataException>(() => BackupPackageService.PrepareRestore(newer, stage, Owner, Branch));
                // The refusal message asks the user to update the program.
                Assert.Contains("actualizar el programa", error.Message);
            }
        }

        /// <summary>Before migrating an older database, a verified copy is kept.</summary>
        [Fact]
        public void Migration_KeepsAVerifiedCopyFirst()
        {
            using (var db = new TempDb())
            {
                // Marks the database as schema version 10 so that Inicializar sees it as older and
                // migrates it.
                using (var c = db.Factory.CreateOpenConnection()) c.Execute("PRAGMA user_version = 10");
                DbInitializer.Inicializar(db.Factory);
                // Exactly one copy named with the old version exists in respaldos-actualizacion.
                Assert.Single(Directory.GetFiles(Path.Combine(db.Folder, "respaldos-actualizacion"), "antes-de-actualizar-v10-*.db"));
                // After the copy is made, the migration raises user_version to
                // VersionEsquemaActual.
                using (var c = db.Factory.CreateOpenConnection()) Assert.Equal(DbInitializer.VersionEsquemaActual, c.ExecuteScalar<int>("PRAGMA user_version"));
            }
        }
    }
}
