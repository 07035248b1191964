// Stands in for the maker's access client library (Dalrarel.Access), which no package serves.
// Written from ZenviRel's callers; only the members they use.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

namespace Dalrarel.Access.Backups
{
    /// <summary>Checks and unpacks backup packages: a zip holding manifest.json and the files it lists.</summary>
    public static class BackupArchive
    {
        const string ManifestName = "manifest.json";

        /// <summary>Lowercase hex SHA-256 of the file's content.</summary>
        public static string Digest(string filePath)
        {
            using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
                return AccessTokens.Hex(sha.ComputeHash(file));
        }

        /// <summary>
        /// A relative path with forward slashes that stays inside its folder: no root, drive,
        /// backslash, empty, "." or ".." segment, and no character Windows refuses in names.
        /// </summary>
        public static bool SafePath(string relative)
        {
            if (string.IsNullOrEmpty(relative) || relative.Length > 240) return false;
            if (relative.Any(c => c < ' ' || "\\:*?\"<>|".IndexOf(c) >= 0)) return false;
            return relative.Split('/').All(s => s.Length > 0 && s != "." && s != ".." && !s.EndsWith(".") && !s.EndsWith(" "));
        }

        /// <summary>
        /// Reads manifest.json and checks that the zip holds exactly the files it lists, each with
        /// its byte count and SHA-256, under safe paths. With a stage folder the files are then
        /// extracted there (the manifest itself is not). Any fault throws InvalidDataException.
        /// </summary>
        public static BackupPackageManifest Validate(string zipPath, string stageDirOrNull)
        {
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in zip.Entries)
                {
                    var name = entry.FullName.Replace('\\', '/');
                    // Folder entries carry no data; their files are checked one by one.
                    if (name.EndsWith("/") && entry.Length == 0) continue;
                    if (!SafePath(name)) throw new InvalidDataException("El respaldo contiene una ruta no válida: " + name);
                    if (entries.ContainsKey(name)) throw new InvalidDataException("El respaldo repite el archivo " + name + ".");
                    entries.Add(name, entry);
                }
                if (!entries.TryGetValue(ManifestName, out var manifestEntry)) throw new InvalidDataException("El respaldo no contiene su manifiesto.");
                BackupPackageManifest manifest;
                using (var stream = manifestEntry.Open())
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    manifest = WireJson.Decode<BackupPackageManifest>(buffer.ToArray());
                }
                if (manifest.Files == null || manifest.Files.Count == 0) throw new InvalidDataException("El manifiesto del respaldo no lista archivos.");
                var listed = new Dictionary<string, BackupPackageManifest.FileItem>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in manifest.Files)
                {
                    if (file == null || !SafePath(file.Path) || string.Equals(file.Path, ManifestName, StringComparison.OrdinalIgnoreCase) || listed.ContainsKey(file.Path))
                        throw new InvalidDataException("El manifiesto del respaldo contiene una ruta no válida o repetida.");
                    if (!entries.ContainsKey(file.Path)) throw new InvalidDataException("Falta en el respaldo el archivo " + file.Path + ".");
                    listed.Add(file.Path, file);
                }
                var extra = entries.Keys.FirstOrDefault(k => k != ManifestName && !listed.ContainsKey(k));
                if (extra != null) throw new InvalidDataException("El respaldo contiene un archivo que su manifiesto no lista: " + extra);

                foreach (var file in manifest.Files) Check(entries[file.Path], file, null);
                if (stageDirOrNull != null)
                {
                    var stage = Path.GetFullPath(stageDirOrNull);
                    Directory.CreateDirectory(stage);
                    foreach (var file in manifest.Files)
                    {
                        var target = Path.Combine(stage, file.Path.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                            Check(entries[file.Path], file, output);
                    }
                }
                return manifest;
            }
        }

        /// <summary>Reads the entry once, hashing it and copying it to output when one is given.</summary>
        static void Check(ZipArchiveEntry entry, BackupPackageManifest.FileItem file, Stream output)
        {
            if (entry.Length != file.Bytes) throw new InvalidDataException("El tamaño de " + file.Path + " no coincide con el manifiesto.");
            long total = 0;
            using (var sha = SHA256.Create())
            using (var input = entry.Open())
            {
                var buffer = new byte[81920];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += read;
                    if (total > file.Bytes) break;
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    output?.Write(buffer, 0, read);
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                if (total != file.Bytes || !string.Equals(AccessTokens.Hex(sha.Hash), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("El archivo " + file.Path + " del respaldo está dañado o fue modificado.");
            }
        }
    }
}
