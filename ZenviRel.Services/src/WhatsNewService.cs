/*
 * Records, in a text file under the given state directory, the latest release whose news was
 * shown. ShouldShow and MarkSeen compare versions reduced to major.minor.build. MarkSeen only
 * moves the stored version forward and writes it through a temporary file that then replaces or
 * becomes the target file.
 */
using System;
using System.IO;

namespace ZenviRel.Services
{
    public sealed class WhatsNewService
    {
        private readonly string path;
        public WhatsNewService(string stateDirectory) => this.path = Path.Combine(stateDirectory, "novedades-vistas.txt");
        private static Version Release(Version version)
            => new Version(version.Major, version.Minor, Math.Max(0, version.Build));
        public bool ShouldShow(Version current)
        {
            // Shows when the file is missing, unreadable as a version, or older. I/O and
            // permission errors return false, so the news is not shown.
            try { return !File.Exists(path) || !Version.TryParse(File.ReadAllText(path).Trim(), out var seen) || Release(seen) < Release(current); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        public void MarkSeen(Version current)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            current = Release(current);
            // Never lowers the stored version.
            if (File.Exists(path) && Version.TryParse(File.ReadAllText(path).Trim(), out var seen) && Release(seen) >= current) return;
            // A GUID makes the temporary name unique in the same directory.
            var temporal = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporal, current.ToString(3));
                // Replace is used when the file already exists and Move when it does not. The
                // finally block deletes any temporary file left after a failure.
                if (File.Exists(path)) File.Replace(temporal, path, null);
                else File.Move(temporal, path);
            }
            finally { if (File.Exists(temporal)) File.Delete(temporal); }
        }
    }
}
