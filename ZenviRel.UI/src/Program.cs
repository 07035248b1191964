/*
 * Starts the point-of-sale program. Main checks for an optional "--acceso" link argument, then
 * holds two named system mutexes, so it refuses to start during an update or when another instance
 * is open. A link can be forwarded to the instance that is already open. Run sets the culture,
 * prepares the database, runs the first-run wizard and the license check, then loops between login
 * and the sales window until the user closes without asking to log out. The static Services field
 * is set in Run and read again in Main's finally block, which is why that block tolerates null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ZenviRel.Data;
using ZenviRel.Services;
using ZenviRel.UI.Forms;

namespace ZenviRel.UI
{
    internal static class Program
    {
        public static AppServices Services;
        private static AccessLink initialLink;

        [STAThread]
        private static void Main(string[] args)
        {
            if (args != null && args.Length != 0 && args[0] == "--acceso")
            {
                // The link must be the only extra argument. Any other count, or a link that does
                // not parse, shows a message and the program exits before taking either mutex.
                initialLink = args.Length == 2 ? AccessLink.Parse(args[1]) : null;
                if (initialLink == null)
                {
                    MessageBox.Show("El enlace no es válido. Abre el correo completo o escribe el código en ZenviRel.");
                    return;
                }
            }
            using (var mutexActualizacion = new Mutex(false, "Global\\Dalrarel.ZenviRel.Update"))
            {
                bool actualizacionTomada = false;
                try
                {
                    // WaitOne(0) does not block. An abandoned mutex still grants ownership, so a
                    // crashed holder does not lock the program out.
                    try { actualizacionTomada = mutexActualizacion.WaitOne(0); }
                    catch (AbandonedMutexException) { actualizacionTomada = true; }
                    if (!actualizacionTomada)
                    {
                        MessageBox.Show("Hay una actualización de ZenviRel en curso.");
                        return;
                    }
                    using (var mutexPos = new Mutex(false, "Global\\Dalrarel.ZenviRel.POS"))
                    {
                        bool posTomado = false;
                        try
                        {
                            try { posTomado = mutexPos.WaitOne(0); }
                            catch (AbandonedMutexException) { posTomado = true; }
                            if (!posTomado)
                            {
                                // A second instance first tries to hand its link to the running
                                // one. It exits silently if the hand-off succeeds and shows a
                                // message otherwise.
                                if (initialLink != null && AccessLinkChannel.Forward(initialLink)) return;
                                MessageBox.Show(initialLink == null ? "ZenviRel ya está abierto en este equipo." : "Vuelve a ZenviRel y escribe el código del correo para continuar.");
                                return;
                            }
                            // The update mutex is only held during the startup check. Once the POS
                            // mutex is owned it is released, and the flag is cleared so the outer
                            // finally does not release it a second time.
                            mutexActualizacion.ReleaseMutex();
                            actualizacionTomada = false;
                            try
                            {
                                Run(args);
                            }
                            finally
                            {
                                // Services is still null if Run returned before creating it, such
                                // as when the install choice was cancelled or startup failed.
                                Services?.CerrarStockSucursales();
                            }
                        }
                        finally
                        {
                            if (posTomado) mutexPos.ReleaseMutex();
                        }
                    }
                }
                finally
                {
                    if (actualizacionTomada) mutexActualizacion.ReleaseMutex();
                }
            }
        }

        private static void Run(string[] args)
        {
            var cultura = new CultureInfo("es-MX");
            // Both the process defaults and the current thread are set, so new threads and the UI
            // thread format numbers and dates as es-MX.
            CultureInfo.DefaultThreadCurrentCulture = cultura;
            CultureInfo.DefaultThreadCurrentUICulture = cultura;
            Thread.CurrentThread.CurrentCulture = cultura;
            Thread.CurrentThread.CurrentUICulture = cultura;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (s, e) => MostrarError(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => MostrarError(e.ExceptionObject as Exception);

            bool nuevaSucursal = false;
            bool autenticadoEnAsistente = false;
            bool primerInicio;
            try
            {
                AppPaths.AsegurarUbicacionEscribible();
                // The install choice appears only when no database file exists and "--demo" was
                // not passed. Cancelling it, or cancelling the recovery restore, ends the program.
                if (!File.Exists(AppPaths.DatabasePath))
                {
                    if (args == null || Array.IndexOf(args, "--demo") < 0)
                    {
                        using (var eleccion = new InstallationChoiceForm())
                        {
                            if (eleccion.ShowDialog() != DialogResult.OK) return;
                            nuevaSucursal = eleccion.AddBranch;
                            if (eleccion.Recover)
                            {
                                using (var respaldo = new CloudBackupForm(null, AppPaths.DataDirectory, null, false, false, null))
                                {
                                    if (respaldo.ShowDialog() != DialogResult.OK) return;
                                }
                            }
                        }
                    }
                }
                Services = AppServices.Crear(null, null, null, null);
                AccessLinkChannel.Set(initialLink);
                AccessLinkChannel.Start();
                // The stored theme is applied before any form opens; "azul" is the default when no
                // theme is saved.
                UiTheme.Aplicar(Services.Config.Get("ui.tema", "azul"));
                if (args != null && Array.IndexOf(args, "--demo") >= 0)
                {
                    // An admin user is ensured before seeding. DemoSeeder skips the data when
                    // products already exist.
                    Services.Auth.AsegurarUsuarioAdmin();
                    DemoSeeder.Sembrar(Services);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo iniciar la base de datos:\n\n" + AppPaths.DescribirErrorInicio(ex), "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            primerInicio = new FirstRunService(Services.Factory).Pendiente;
            if (primerInicio)
            {
                // The new-branch intent is saved before the wizard opens, so it is still read if
                // the wizard is cancelled and the program starts again.
                if (nuevaSucursal) Services.Config.Guardar("inicio.intencion.sucursal", "new-branch");
                nuevaSucursal = nuevaSucursal || Services.Config.Get("inicio.intencion.sucursal", "") == "new-branch";
                using (var asistente = new AsistenteInicialForm(Services, null, nuevaSucursal))
                {
                    if (asistente.ShowDialog() != DialogResult.OK) return;
                    autenticadoEnAsistente = asistente.AutenticadoEnEstaInstalacion;
                }
                Services.EjecutarRespaldoAutomatico();
            }

            if (!VerificarLicencia()) return;
            Services.IniciarStockSucursales();

            while (true)
            {
                // The wizard's login counts only on the first pass, and only if the session is
                // still authenticated. The flag is cleared right away, so every later pass shows
                // the login form.
                bool yaAutenticado = autenticadoEnAsistente && Services.Session.Autenticado;
                autenticadoEnAsistente = false;
                if (!yaAutenticado)
                {
                    using (var login = new LoginForm(Services))
                    {
                        if (login.ShowDialog() != DialogResult.OK) break;
                    }
                }
                using (var venta = new VentaForm(Services))
                {
                    // The release-notes form is not shown while an access link is waiting to be
                    // handled.
                    if (AccessLinkChannel.Peek == null) WhatsNewForm.ShowOnce(primerInicio);
                    primerInicio = false;
                    Application.Run(venta);
                    // Closing the sales window without asking to log out ends the loop. Logging
                    // out closes the session and returns to the login form.
                    if (!venta.CerrarSesionSolicitado) break;
                }
                Services.Session.Cerrar();
            }
        }

        /// <summary>
        /// An activated license returns true at once. Otherwise the activation form is shown:
        /// cancelling returns false, and confirming returns PuedeUsar from a fresh state check.
        /// </summary>
        private static bool VerificarLicencia()
        {
            var licencia = new LicenseService();
            if (licencia.Estado().Activado) return true;
            using (var activacion = new ActivacionForm(licencia))
            {
                if (activacion.ShowDialog() != DialogResult.OK) return false;
            }
            return licencia.Estado().PuedeUsar;
        }

        private static void MostrarError(Exception ex)
        {
            // Null is ignored, which covers an unhandled exception object that is not an
            // Exception, because the cast then yields null.
            if (ex == null) return;
            MessageBox.Show("Ocurrió un error inesperado:\n\n" + ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
    }
}
