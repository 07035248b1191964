/*
 * Coordinates update checks and installs for the UI, using UpdateClient and UpdateTrust.
 * BackgroundCheck refreshes update state at most once every six hours per process, and never in
 * portable mode. Show opens the updates dialog. It goes on to Install only for a session allowed
 * to edit configuration, outside portable and multicaja modes, when the sale form has no unpaid
 * tickets. Install re-verifies the release, stages the installer, backs up data, starts a copied
 * updater helper, waits for its ready file and then exits. Any failure shows a warning and leaves
 * the app running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZenviRel.Data;
using ZenviRel.Updates;

namespace ZenviRel.UI
{
    internal static class UpdateCoordinator
    {
        static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenviRel", "actualizaciones");
        internal static readonly UpdateClient Client = new UpdateClient(Folder);
        /// <summary>
        /// This timestamp lives only in memory, so the six-hour throttle starts over after a
        /// restart.
        /// </summary>
        static DateTime _lastCheck = DateTime.MinValue;
        static Version Current => typeof(UpdateCoordinator).Assembly.GetName().Version;

        internal static async Task BackgroundCheck()
        {
            if (AppPaths.EsPortable || DateTime.UtcNow - _lastCheck < TimeSpan.FromHours(6)) return;
            // It is set before the await, so a second call made while a check is still running
            // returns early.
            _lastCheck = DateTime.UtcNow;
            Client.LoadCached(Current);
            await Client.CheckAsync(Current, System.Threading.CancellationToken.None);
        }

        internal static void Show(Form owner, AppServices services)
        {
            // Cached state is loaded first, so the dialog reflects what is on disk even when no
            // background check has run.
            Client.LoadCached(Current);
            // This flag is passed to the dialog and also gates the install, so for other users OK
            // only closes the dialog.
            bool actualizar = services.Session.TienePermiso("configuracion.editar")
                              && !AppPaths.EsPortable && !AppPaths.EsMulticaja;
            using (var dlg = new Forms.ActualizacionesForm(Client, actualizar))
                if (dlg.ShowDialog(owner) != DialogResult.OK || !actualizar) return;
            var venta = Application.OpenForms.OfType<Forms.VentaForm>().FirstOrDefault();
            // The install proceeds only when a VentaForm is open and reports no unpaid tickets.
            // With no VentaForm open, the same message is shown.
            if (venta == null || venta.TieneTicketsSinCobrar)
            {
                MessageBox.Show(owner, "Guarda o cobra los tickets abiertos antes de actualizar.", "Actualizaciones",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Install(owner, services);
        }

        static void Install(Form owner, AppServices services)
        {
            // This is the version the user was offered. The release verified below must match it.
            string version = Client.Ready?.Version;
            if (version == null) return;
            if (MessageBox.Show(owner,
                $"Se creará un respaldo y se cerrará ZenviRel para instalar la versión {version}." +
                " Windows puede solicitar permiso de administrador.\n\n¿Actualizar ahora?", "Actualizaciones",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                var procesos = Process.GetProcessesByName("ZenviRel");
                // Refuses while another ZenviRel process is running. The process handles are
                // disposed whether or not this throws.
                try { if (procesos.Any(p => p.Id != Process.GetCurrentProcess().Id)) throw new IOException("Cierra las demás ventanas de ZenviRel antes de instalar."); }
                finally { foreach (var pr in procesos) pr.Dispose(); }
                // The envelope is read once into memory, so the bytes that are verified are the
                // same bytes written to the staging release.json.
                byte[] envelope = File.ReadAllBytes(Client.EnvelopePath);
                var verified = UpdateTrust.Verify(envelope);
                if (verified.Version != version) throw new IOException("La versión disponible cambió. Vuelve a revisar sus mejoras.");
                UpdateTrust.RequireUpgrade(verified, Current);
                // The installer is checked where it was downloaded and checked again after it is
                // copied to staging, so the copy the helper uses is the verified one.
                UpdateTrust.VerifyFile(verified, Client.InstallerPath(verified));
                string staging = Path.Combine(Folder, "instalar-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staging);
                string installer = Path.Combine(staging, Path.GetFileName(Client.InstallerPath(verified)));
                File.Copy(Client.InstallerPath(verified), installer);
                UpdateTrust.VerifyFile(verified, installer);
                File.WriteAllBytes(Path.Combine(staging, "release.json"), envelope);
                string backups = AppPaths.DefaultBackupsDirectory;
                // The folder name combines a second-resolution timestamp with 8 GUID hex
                // characters, so two backups made in the same second get different names.
                string backup = Path.Combine(backups, "antes-actualizacion-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                services.Backup.CrearRespaldo(backup);
                // Each of these files is copied only if it exists.
                foreach (var name in new[] { "licencia.key", ".activacion" })
                {
                    string src = Path.Combine(AppPaths.DataDirectory, name);
                    if (File.Exists(src)) File.Copy(src, Path.Combine(backup, name));
                }
                // CopyDirectory does nothing for a missing folder, so absent image folders are
                // simply skipped.
                foreach (var folder in new[] { "logos", "imagenes", "recetas" })
                    CopyDirectory(Path.Combine(AppPaths.DataDirectory, folder), Path.Combine(backup, folder));
                File.WriteAllText(Path.Combine(backup, "LEEME.txt"),
                    "Respaldo previo a ZenviRel " + verified.Version + ". Incluye base consistente, licencia e imágenes. No restaures datos anteriores si ya existen ventas nuevas.");
                // The updater and its library are copied into a fresh folder, so the helper does
                // not run from the application directory.
                string helperRoot = Path.Combine(Folder, "helper-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(helperRoot);
                foreach (var name in new[] { "ZenviRel.Updater.exe", "ZenviRel.Updates.dll" })
                    File.Copy(Path.Combine(AppPaths.AppDirectory, name), Path.Combine(helperRoot, name));
                string nonce = Guid.NewGuid().ToString("N");
                // The arguments are this process's id, the quoted executable path, the quoted
                // staging folder and the nonce.
                var psi = new ProcessStartInfo(Path.Combine(helperRoot, "ZenviRel.Updater.exe"))
                {
                    UseShellExecute = false,
                    Arguments = Process.GetCurrentProcess().Id.ToString() + " \"" + Application.ExecutablePath + "\" \"" + staging + "\" " + nonce,
                };
                var helper = Process.Start(psi);
                var helperWatch = Stopwatch.StartNew();
                // The ready file name contains the nonce, and the process polls for it every 50 ms
                // for up to 8 seconds.
                string ready = Path.Combine(staging, "ready-" + nonce);
                while (!File.Exists(ready) && helperWatch.ElapsedMilliseconds < 8000) Thread.Sleep(50);
                // On timeout the helper is killed if it is still alive, and the thrown error keeps
                // ZenviRel open.
                if (!File.Exists(ready))
                {
                    try { if (!helper.HasExited) helper.Kill(); } catch { }
                    helper.Dispose();
                    throw new IOException("No se pudo iniciar el instalador. ZenviRel seguirá abierto.");
                }
                helper.Dispose();
                // The app exits only after the helper has signaled that it is ready.
                Application.Exit();
            }
            catch (Exception ex) { MessageBox.Show(owner, "No se inició la actualización. Puedes seguir trabajando.\n\n" + ex.Message, "Actualizaciones", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Copies a folder recursively, and returns without doing anything when the source folder
        /// is missing. File.Copy without overwrite throws if a target file already exists.
        /// </summary>
        private static void CopyDirectory(string from, string to)
        {
            if (!Directory.Exists(from)) return;
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from)) CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
