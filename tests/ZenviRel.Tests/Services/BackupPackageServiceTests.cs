/*
 * Creates a backup package from a database folder and checks that Validate lists zenvirel.db in
 * its manifest. It then alters one byte of the zipped database in place and expects validation to
 * fail with InvalidDataException.
 */
using System.IO;
using System.IO.Compression;
using Dalrarel.Access.Backups;
using Xunit;
using ZenviRel.Services;

namespace ZenviRel.Tests.Services
{
    public class BackupPackageServiceTests
    {
        [Fact]
        public void UnPaqueteCreadoSeValidaYUnoConUnArchivoCambiadoSeRechaza()
        {
            using (var db = new TempDb())
            {
                string zip = new BackupPackageService(db.Folder).Create(Path.Combine(db.Folder, "paquetes"), new BackupPackageManifest { LocalOnly = true });
                var manifiesto = BackupArchive.Validate(zip, null);
                Assert.Contains(manifiesto.Files, f => f.Path == "zenvirel.db");

                using (var archivo = ZipFile.Open(zip, ZipArchiveMode.Update))
                using (var s = archivo.GetEntry("zenvirel.db").Open())
                {
                    // Overwrites a single byte inside the stored database entry and leaves the
                    // rest of the archive as it was, so only the content check can catch the
                    // change.
                    s.Position = 200;
                    s.WriteByte((byte)(s.ReadByte() ^ 0xFF));
                }
                Assert.Throws<InvalidDataException>(() => BackupArchive.Validate(zip, null));
            }
        }
    }
}
