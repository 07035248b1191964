using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ZenviRel.Licensing
{
    /// <summary>
    /// Huella de esta computadora: nombre del equipo, sistema, número de procesadores y el
    /// identificador del sistema (MachineGuid de Windows o /etc/machine-id); sin este último se
    /// usa la dirección MAC física más baja. No cambia entre ejecuciones del mismo equipo.
    /// </summary>
    public static class MachineFingerprint
    {
        private static readonly Lazy<byte[]> hash = new Lazy<byte[]>(Calcular);

        /// <summary>SHA-256 de la huella (32 bytes). Se devuelve una copia.</summary>
        public static byte[] ObtenerHash()
        {
            return (byte[])hash.Value.Clone();
        }

        /// <summary>
        /// Machine ID que el usuario dicta para pedir su llave: los primeros 10 bytes de la
        /// huella en hexadecimal, en cinco grupos de cuatro, p. ej. "3FA2-91C0-7B4E-0D15-A8C3".
        /// </summary>
        public static string ObtenerCodigo()
        {
            byte[] h = hash.Value;
            var sb = new StringBuilder(24);
            for (int i = 0; i < 10; i++)
            {
                if (i > 0 && i % 2 == 0) sb.Append('-');
                sb.Append(h[i].ToString("X2"));
            }
            return sb.ToString();
        }

        private static byte[] Calcular()
        {
            string huella = string.Join("|", "ZenviRel", Environment.MachineName.ToUpperInvariant(),
                Environment.OSVersion.Platform.ToString(), Environment.ProcessorCount.ToString(),
                IdentificadorSistema() ?? MacFisica() ?? "");
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(huella));
        }

        private static string IdentificadorSistema()
        {
            try
            {
                // La vista de 64 bits evita la copia redirigida que ve un proceso de 32 bits.
                using (RegistryKey raiz = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = raiz.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string guid = k?.GetValue("MachineGuid") as string;
                    if (!string.IsNullOrWhiteSpace(guid)) return guid.Trim().ToLowerInvariant();
                }
            }
            catch { /* sin registro de Windows */ }
            foreach (string ruta in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try
                {
                    if (File.Exists(ruta))
                    {
                        string id = File.ReadAllText(ruta).Trim();
                        if (id.Length > 0) return id.ToLowerInvariant();
                    }
                }
                catch { /* se prueba la siguiente fuente */ }
            }
            return null;
        }

        private static string MacFisica()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .Where(m => m.Length > 0 && m.Any(c => c != '0'))
                    .OrderBy(m => m, StringComparer.Ordinal)
                    .FirstOrDefault();
            }
            catch { return null; }
        }
    }
}
