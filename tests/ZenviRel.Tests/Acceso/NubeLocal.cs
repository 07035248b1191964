/*
 * Sets up each access and report test: a TempDb, the demo admin signed into an AppSession, and a
 * NubeServer on a loopback port. EmailAccessService and EmailReportService are then built over
 * these. Tests read mail codes from the server's store and wait on background sends with
 * Eventually. Dispose stops the server before it removes the database.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FarmaciaNube;
using ZenviRel.Data.Repositories;
using ZenviRel.Services;

namespace ZenviRel.Tests.Acceso
{
    /// <summary>A fresh database with the demo administrator signed in, and the farmacia-nube stand-in on a free loopback port.</summary>
    public sealed class NubeLocal : IDisposable
    {
        public TempDb Db { get; } = new TempDb();
        public NubeServer Nube { get; }
        public AppSession Session { get; } = new AppSession();
        public AuthService Auth { get; }
        public EmailAccessService Correo { get; }

        public NubeLocal(string modulus = null)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding to port 0 lets the system pick a free port, which is released again so
            // NubeServer can listen on it.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Nube = new NubeServer(port) { Log = TextWriter.Null };
            Nube.Start();
            Auth = new AuthService(new UsuarioRepository(Db.Factory));
            var admin = Auth.AsegurarUsuarioAdmin();
            Session.Iniciar(admin, Auth.ObtenerPermisos(admin.Id));
            // By default the service checks answers with the modulus of the server's own
            // AccessKey; a test can pass another modulus to see the answers rejected.
            Correo = Access(modulus ?? Convert.ToBase64String(Nube.Store.AccessKey.ExportParameters(false).Modulus));
        }

        /// <summary>
        /// Each call builds a new service over the same database, session and server, with EQUIPO-1
        /// as this machine.
        /// </summary>
        public EmailAccessService Access(string modulus) =>
            new EmailAccessService(Db.Factory, Auth, Session, new ConfiguracionService(new ConfiguracionRepository(Db.Factory)),
                new EmailAccessClient(Nube.BaseUrl + "acceso-pos/api/v1/"), "EQUIPO-1", modulus, "AQAB", "pos-access-20261026");

        /// <summary>
        /// baseUrl lets a test aim at an address with no service behind it; because the database is
        /// shared, services from separate calls see the same history.
        /// </summary>
        public EmailReportService Reports(string baseUrl = null) =>
            new EmailReportService(Db.Factory, new ReportIdentity(Db.Path, Db.Folder), new EmailReportClient(baseUrl ?? Nube.BaseUrl + "informes-pos/api/v1/"),
                Session, "EQUIPO-1", false);

        /// <summary>The short code of the last e-mail the stand-in would have sent, and its link.</summary>
        public string Code => Nube.Store.AccessMail.Last().Item2.Split(' ')[0];
        /// <summary>
        /// Both read the last recorded mail, so they must be read after the mail being confirmed
        /// was sent.
        /// </summary>
        public string LinkCode => Nube.Store.AccessMail.Last().Item2.Split(' ')[1];

        /// <summary>Waits for a background send to reach the stand-in.</summary>
        public bool Eventually(Func<bool> condition)
        {
            // Checks up to 100 times, 50 ms apart (about five seconds), then returns the result of
            // one last check.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        public void Dispose()
        {
            Nube.Dispose();
            Db.Dispose();
        }
    }
}
