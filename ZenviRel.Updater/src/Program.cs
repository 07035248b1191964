/*
 * Runs as a separate helper that installs a staged ZenviRel update after the point-of-sale process
 * exits. Arguments are the POS process id, the path to ZenviRel.exe, the staging folder and a
 * token. Under a machine-wide mutex it checks release.json and the setup file through UpdateTrust,
 * then writes a ready file so the waiting POS can close. It then checks that no other ZenviRel
 * session is running, runs the installer elevated and confirms the installed version. Failures
 * show a warning, and once the POS has exited a relaunch is attempted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ZenviRel.Updates;

namespace ZenviRel.Updater;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Any argument count other than four exits with no message.
        if (args.Length != 4) { return; }
        var target = Path.GetFullPath(args[1]);
        var staging = Path.GetFullPath(args[2]);
        // The token must be a GUID in "N" form (32 hex digits, no dashes), so the file name is
        // "ready-" followed by those digits.
        var readyFile = Path.Combine(staging, "ready-" + args[3]);
        // El helper sólo puede actualizar una instalación local de ZenviRel;
        // una orden alterada no convierte este proceso en una ruta general.
        if (!Guid.TryParseExact(args[3], "N", out _) ||
            Path.GetFileName(target) != "ZenviRel.exe" ||
            !File.Exists(target) || FileVersionInfo.GetVersionInfo(target).ProductName != "ZenviRel POS")
        {
            return;
        }
        var installed = false;
        // A name in the Global namespace is shared across user sessions, so only one helper at a
        // time can hold it.
        using var global = new Mutex(false, "Global\\Dalrarel.ZenviRel.Update");
        var owns = false;
        try
        {
            // Se toma antes de cerrar la app: nunca queda esperando un instalador oculto.
            try { owns = global.WaitOne(0); }
            catch (AbandonedMutexException) { owns = true; }
            if (!owns) { throw new IOException("Ya hay otra actualización en curso."); }
            var current = Version.Parse(FileVersionInfo.GetVersionInfo(target).FileVersion);
            var manifest = UpdateTrust.Verify(File.ReadAllBytes(Path.Combine(staging, "release.json")), null);
            UpdateTrust.RequireUpgrade(manifest, current);
            var staged = Path.Combine(staging, "ZenviRel-Setup-" + manifest.Version + ".exe");
            UpdateTrust.VerifyFile(manifest, staged);
            using (var first = Process.GetProcessById(int.Parse(args[0])))
            {
                // The ready file is written only after the manifest and installer pass their
                // checks. The POS then gets 120000 ms, two minutes, to exit.
                File.WriteAllText(readyFile, "ready");
                if (!first.WaitForExit(120000)) { throw new IOException("El punto de venta sigue abierto. Se canceló la actualización."); }
            }
            // Past this point the POS has closed, so the final block relaunches it even if
            // installation later fails.
            installed = true;
            Process[] main = Process.GetProcessesByName("ZenviRel");
            try
            {
                // Una nueva sesión de POS no debe poder comenzar durante la copia/instalación.
                if (main.Length != 0)
                {
                    throw new IOException("Hay otra ventana de ZenviRel abierta. No se instalará mientras esté en uso.");
                }
            }
            finally { foreach (Process item in main) { item.Dispose(); } }
            using (var posLock = new Mutex(false, "Global\\Dalrarel.ZenviRel.POS"))
            {
                var posOwned = false;
                // The mutex is taken and released at once, only to test whether a running POS
                // holds it; it is not held during installation.
                try { posOwned = posLock.WaitOne(0); }
                catch (AbandonedMutexException) { posOwned = true; }
                if (!posOwned) { throw new IOException("Otra sesión tiene abierto ZenviRel. Ciérrala antes de actualizar."); }
                posLock.ReleaseMutex();
            }
            // Se retiene el archivo durante Inno Setup para que nadie lo reemplace;
            // el SHA se repite justo antes de ejecutarlo.
            using (new FileStream(staged, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                UpdateTrust.VerifyFile(manifest, staged);
                var inicioInstalador = new ProcessStartInfo(staged)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    Arguments = "/SP- /SILENT /NORESTART /SUPPRESSMSGBOXES /NOCLOSEAPPLICATIONS /NORESTARTAPPLICATIONS /DIR=\"" + Path.GetDirectoryName(target) + "\" /LOG=\"" + Path.Combine(staging, "instalacion.log") + "\""
                };
                using var setup = Process.Start(inicioInstalador)!;
                // This wait has no timeout.
                setup.WaitForExit();
                if (setup.ExitCode != 0) { throw new IOException("Windows no completó la instalación (código " + setup.ExitCode + ")."); }
            }
            // A lower version after a zero exit code still counts as failure; an equal or higher
            // version passes.
            if (Version.Parse(FileVersionInfo.GetVersionInfo(target).FileVersion) < new Version(manifest.Version))
            {
                throw new IOException("No se pudo confirmar la nueva versión instalada.");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se completó la actualización.\n\n" + ex.Message + "\n\nEl respaldo previo se conserva. Si el sistema no abre, contacta a soporte; no restaures datos antiguos mientras haya ventas nuevas.", "ZenviRel — Actualizaciones", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { if (owns) { global.ReleaseMutex(); } }
        if (installed)
        {
            // The working directory is the install folder, matching a normal start from a
            // shortcut.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(target)! }); }
            catch (Exception ex) { MessageBox.Show("Abre ZenviRel desde su acceso directo.\n" + ex.Message); }
        }
    }
}
