/*
 * Starts a NubeServer on a free loopback port with logging off and creates CloudBackupService
 * instances aimed at its backup API. Dispose stops the server and deletes its backup folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Dapper;
using FarmaciaNube;
using ZenviRel.Services;

namespace ZenviRel.Tests.Nube
{
    /// <summary>The farmacia-nube stand-in, in process on a free loopback port.</summary>
    public sealed class NubeStandIn : IDisposable
    {
        public NubeServer Server { get; }
        public string BackupUrl => Server.BaseUrl + "farmacia-local-respaldos/api/v1/";

        public NubeStandIn()
        {
            // Binding to port 0 lets the operating system choose a free port; the probe is stopped
            // so the server can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new NubeServer(port) { Log = null };
            Server.Start();
        }

        /// <summary>
        /// Each call returns a new service for the given database, reporting version "1.0.0".
        /// </summary>
        public CloudBackupService Cloud(TempDb db) => new CloudBackupService(db.Factory, db.Folder, "1.0.0", true, BackupUrl);

        public static void AddProduct(TempDb db, string name)
        {
            using (var c = db.Factory.CreateOpenConnection())
                c.Execute("INSERT INTO productos(nombre) VALUES(@name)", new { name });
        }

        public void Dispose()
        {
            Server.Dispose();
            if (Directory.Exists(Server.Store.BackupFolder)) Directory.Delete(Server.Store.BackupFolder, true);
        }
    }
}
