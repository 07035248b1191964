using System;
using System.IO;
using System.Threading.Tasks;
using Dapper;
using Xunit;
using ZenviRel.Data.Database;
using ZenviRel.Services;

namespace ZenviRel.Tests.Nube
{
    public class CloudBackupTests : IDisposable
    {
        readonly NubeStandIn nube = new NubeStandIn();
        public void Dispose() => nube.Dispose();

        /// <summary>Upload, then recovery on a new computer, which replaces the old primary.</summary>
        [Fact]
        public async Task Upload_ThenRecoverTheBranchIntoAFreshFolder_AndTheOldComputerStopsUploading()
        {
            using (var db = new TempDb())
            {
                NubeStandIn.AddProduct(db, "Paracetamol 500 mg");
                var cloud = nube.Cloud(db);
                bool retired = false;
                // The callback only sets a flag, so the test can later prove that the old computer
                // was told it had been replaced.
                cloud.AfterPrimaryReplacement = () => retired = true;
                // The same credentials are used later with false on the recovering computer; only
                // this first call passes true.
                var owner = await cloud.SignIn("duena@farmacia.mx", "clave-segura-1", true);
                var branch = await cloud.CreateBranch(owner, null, "Farmacia Sol", "Centro");
                await cloud.Link(owner, branch);
                // One tick on a freshly linked branch produces exactly one backup, as
                // Assert.Single checks next.
                cloud.Tick(false);
                Assert.Null(cloud.LastError);
                var backups = await cloud.Backups(owner, branch);
                Assert.Single(backups);

                string folder = Path.Combine(Path.GetTempPath(), "zenvirel-recuperada-" + Guid.NewGuid().ToString("N"));
                try
                {
                    var fresh = new CloudBackupService(new SqliteConnectionFactory(Path.Combine(folder, "zenvirel.db")), folder, "1.0.0", true, nube.BackupUrl);
                    var again = await fresh.SignIn("duena@farmacia.mx", "clave-segura-1", false);
                    // Restores the account's first branch from the single backup uploaded above.
                    await fresh.Restore(again, (await fresh.Branches(again))[0], backups[0]);
                    Assert.Null(fresh.LastError);
                    Assert.True(fresh.IsPrimary);
                    // Generation 2 and the restored product row are the checks that this install
                    // took over the branch and its data.
                    Assert.Equal(2, fresh.State().Branch.Generation);
                    using (var c = new SqliteConnectionFactory(Path.Combine(folder, "zenvirel.db")).CreateOpenConnection())
                        Assert.Equal(1, c.ExecuteScalar<int>("SELECT COUNT(*) FROM productos WHERE nombre='Paracetamol 500 mg'"));

                    // The forced tick on the old install must fail, set LastError, clear IsPrimary
                    // and fire AfterPrimaryReplacement.
                    cloud.Tick(true);
                    Assert.NotNull(cloud.LastError);
                    Assert.False(cloud.IsPrimary);
                    Assert.True(retired);
                }
                finally
                {
                    // Pooled SQLite connections can keep the restored database file open, which
                    // would make the directory delete fail.
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public async Task Upload_IsDueOnlyAfterTheInterval_AndNotWhilePaused()
        {
            using (var db = new TempDb())
            {
                var cloud = nube.Cloud(db);
                var owner = await cloud.SignIn("dueno@farmacia.mx", "clave-segura-1", true);
                var branch = await cloud.CreateBranch(owner, null, "Farmacia Luna", "Norte");
                await cloud.Link(owner, branch);
                // A second tick straight after the first adds no backup, because the interval has
                // not yet passed.
                cloud.Tick(false);
                cloud.Tick(false);
                Assert.Single(await cloud.Backups(owner, branch));

                // Backdating the last-upload setting by 61 minutes puts it past the 60-minute
                // interval, so the next tick would be due.
                using (var c = db.Factory.CreateOpenConnection())
                    c.Execute("UPDATE configuracion SET valor=@v WHERE clave='nube.ultimo'", new { v = DateTimeOffset.UtcNow.AddMinutes(-61).ToString("o") });
                // Paused with the upload due, the tick must still leave the count at one.
                cloud.SetAutomatic(false, 60);
                cloud.Tick(false);
                Assert.Single(await cloud.Backups(owner, branch));
                // Resuming with the same interval lets the overdue upload run, bringing the count
                // to 2.
                cloud.SetAutomatic(true, 60);
                cloud.Tick(false);
                Assert.Equal(2, (await cloud.Backups(owner, branch)).Count);
            }
        }

        [Fact]
        public async Task Link_RefusesAnotherAccountsDatabase_AndABranchWithItsOwnDatabase()
        {
            using (var db = new TempDb())
            using (var other = new TempDb())
            {
                var cloud = nube.Cloud(db);
                var owner = await cloud.SignIn("a@farmacia.mx", "clave-segura-1", true);
                var branch = await cloud.CreateBranch(owner, null, "Farmacia A", "Centro");
                await cloud.Link(owner, branch);

                var stranger = await cloud.SignIn("b@farmacia.mx", "clave-segura-2", true);
                // Once the database is linked to the first account, a link from a different
                // account is refused with InvalidOperationException, unlike the
                // CloudRequestException refusals below.
                await Assert.ThrowsAsync<InvalidOperationException>(() => cloud.Link(stranger, branch));
                // A second, unlinked database cannot take a branch that already has its own.
                await Assert.ThrowsAsync<CloudRequestException>(() => nube.Cloud(other).Link(owner, branch));
                // Signing in with a wrong password for an existing account fails as a request
                // error.
                await Assert.ThrowsAsync<CloudRequestException>(() => cloud.SignIn("a@farmacia.mx", "otra-clave-9", false));
            }
        }
    }
}
