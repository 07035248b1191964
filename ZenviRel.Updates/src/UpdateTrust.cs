/*
 * Defines the release notice format and the checks that decide whether a notice and an installer
 * file may be trusted. Verify parses a JSON envelope, checks an RSA signature over the raw payload
 * bytes, then deserializes and range-checks the manifest and requires the installer URL derived
 * from its version. IsNewer and RequireUpgrade compare versions against the running one.
 * VerifyFile checks a file on disk against a manifest by size, SHA-256, and its embedded version
 * resource.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ZenviRel.Updates
{
    /// <summary>
    /// Every member is required, so a payload missing any of them fails deserialization with
    /// SerializationException.
    /// </summary>
    [DataContract]
    public sealed class UpdateManifest
    {
        [DataMember(IsRequired = true)] public string Product;
        [DataMember(IsRequired = true)] public string Version;
        [DataMember(IsRequired = true)] public string MinimumVersion;
        [DataMember(IsRequired = true)] public string Url;
        [DataMember(IsRequired = true)] public string Sha256;
        [DataMember(IsRequired = true)] public long Bytes;
        [DataMember(IsRequired = true)] public string Notes;
    }
    /// <summary>
    /// Payload holds the manifest JSON as base64, and Signature is the base64 RSA signature over
    /// exactly those decoded bytes.
    /// </summary>
    [DataContract]
    public sealed class SignedUpdate { [DataMember(IsRequired = true)] public string Payload; [DataMember(IsRequired = true)] public string Signature; }
    /// <summary>Verifies a signed release manifest and a downloaded installer.</summary>
    public static class UpdateTrust
    {
        public const string Feed = "https://updates.example/actualizaciones/zenvirel-pos/windows/stable.json";
        public const string AppMutex = @"Global\Dalrarel.ZenviRel.POS";
        public const string UpdateMutex = @"Global\Dalrarel.ZenviRel.Update";
        /// <summary>
        /// Read from an embedded XML key resource on every access, in the format RSA.FromXmlString
        /// expects.
        /// </summary>
        public static string PublicKey { get { using (var stream = typeof(UpdateTrust).Assembly.GetManifestResourceStream("ZenviRel.Updates.update-public-key.xml")) using (var reader = new StreamReader(stream)) return reader.ReadToEnd(); } }
        public static T Read<T>(byte[] bytes) { using (var stream = new MemoryStream(bytes)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream); }
        public static UpdateManifest Verify(byte[] envelope, string publicKey = null)
        {
            // The size cap applies before any parsing.
            if (envelope == null || envelope.Length > 64 * 1024) throw new InvalidDataException("Aviso de actualización inválido.");
            var signed = Read<SignedUpdate>(envelope);
            if (signed == null || string.IsNullOrEmpty(signed.Payload) || string.IsNullOrEmpty(signed.Signature)) throw new InvalidDataException("Aviso de actualización incompleto.");
            // Invalid base64 throws FormatException, which CheckAsync treats as a failed check.
            var payload = Convert.FromBase64String(signed.Payload);
            using (var key = RSA.Create())
            {
                key.FromXmlString(publicKey ?? PublicKey);
                // The signature is checked on the raw payload before it is parsed as a manifest.
                if (!key.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new InvalidDataException("La actualización no tiene una firma válida de Dalrarel.");
            }
            var m = Read<UpdateManifest>(payload);
            // Rejects a minimum above the version, sizes outside 1 byte to 200 MiB, hashes that
            // are not 64 lowercase hex digits, and notes over 4000 characters.
            if (m == null || m.Product != "zenvirel-pos/windows" || !IsVersion(m.Version) || !IsVersion(m.MinimumVersion) || new Version(m.MinimumVersion) > new Version(m.Version) || m.Bytes < 1 || m.Bytes > 200L * 1024 * 1024 || m.Sha256 == null || !Regex.IsMatch(m.Sha256, @"\A[a-f0-9]{64}\z") || m.Notes == null || m.Notes.Length > 4000) throw new InvalidDataException("La actualización no corresponde a este sistema o contiene datos inválidos.");
            string expected = "https://updates.example/descargas/zenvirel-pos/" + m.Version + "/ZenviRel-Setup-" + m.Version + ".exe";
            // The URL must match the one derived from the version exactly, so a signed manifest
            // cannot point the download anywhere else.
            if (m.Url != expected) throw new InvalidDataException("La dirección del instalador no está autorizada.");
            return m;
        }
        /// <summary>
        /// Accepts exactly three numeric parts of 1 to 4 digits, e.g. "2.10.3". \z, unlike $,
        /// rejects a trailing newline.
        /// </summary>
        static bool IsVersion(string value) { return value != null && Regex.IsMatch(value, @"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}\z"); }
        public static bool IsNewer(UpdateManifest m, Version current) { return new Version(m.Version) > new Version(current.Major, current.Minor, Math.Max(0, current.Build)); }
        public static void RequireUpgrade(UpdateManifest m, Version current)
        { if (!IsNewer(m, current) || new Version(m.MinimumVersion) > current) throw new InvalidDataException("Esta actualización no es compatible con la versión instalada."); }
        /// <summary>
        /// Produces lowercase hex without dashes, the same form Verify requires for Sha256.
        /// </summary>
        public static string Hash(string path) { using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        public static void VerifyFile(UpdateManifest m, string path)
        {
            // The size check short-circuits before hashing, so a wrong-sized file is never read in
            // full.
            if (!File.Exists(path) || new FileInfo(path).Length != m.Bytes || Hash(path) != m.Sha256) throw new InvalidDataException("La descarga está incompleta o fue modificada. Vuelve a buscar la actualización.");
            var info = FileVersionInfo.GetVersionInfo(path);
            Version shown;
            if (!string.Equals(info.ProductName?.Trim(), "ZenviRel POS", StringComparison.Ordinal) || !string.Equals(info.FileDescription?.Trim(), "Instalador oficial de ZenviRel POS", StringComparison.Ordinal) || !Version.TryParse(info.FileVersion?.Trim(), out shown) || shown.Build < 0 || !string.Equals(shown.ToString(3), m.Version, StringComparison.Ordinal))
                throw new InvalidDataException("El instalador no pertenece a ZenviRel POS.");
        }
    }
}
