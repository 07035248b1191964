using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZenviRel.Licensing
{
    /// <summary>Solicitud de recuperación contenida en una autorización.</summary>
    public sealed class PasswordRecoveryRequest
    {
        public string Usuario { get; set; }
    }

    /// <summary>
    /// Recuperación de contraseña autorizada por el fabricante. La solicitud se crea aquí; la
    /// autorización es una respuesta firmada por el fabricante y este código no incluye su llave
    /// pública, así que VerificarAutorizacion RECHAZA TODAS.
    /// </summary>
    public static class PasswordRecoveryManager
    {
        /// <summary>
        /// Código de solicitud: "ZRR1." seguido del base64url (sin relleno) del texto UTF-8
        /// "usuario\nhuella\nfecha\nazar", con la huella del equipo en 16 hex (8 bytes), la fecha
        /// UTC en ISO 8601 al segundo y 8 hex aleatorios.
        /// </summary>
        public static string CrearSolicitud(string usuario, byte[] machineHash, DateTime utcNow)
        {
            if (string.IsNullOrWhiteSpace(usuario)) throw new ArgumentException("Indica el usuario que recupera su contraseña.");
            if (machineHash == null || machineHash.Length < 8) throw new ArgumentException("No se pudo obtener la huella de esta computadora.");
            byte[] azar = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(azar);
            string texto = usuario.Trim() + "\n" + Hex(machineHash, 8) + "\n"
                + utcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + "\n" + Hex(azar, 4);
            return "ZRR1." + Convert.ToBase64String(Encoding.UTF8.GetBytes(texto)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static bool VerificarAutorizacion(string autorizacion, string solicitudActiva, byte[] machineHash, DateTime utcNow,
            out PasswordRecoveryRequest solicitud, out string motivo)
        {
            solicitud = null;
            if (string.IsNullOrWhiteSpace(autorizacion))
            {
                motivo = "Escribe la autorización que recibiste.";
                return false;
            }
            motivo = "No se pudo verificar la autorización: requiere la firma del fabricante y este programa no incluye su llave pública. La contraseña no se cambió.";
            return false;
        }

        /// <summary>SHA-256 en hex minúsculas del texto sin espacios al inicio ni al final.</summary>
        public static string HuellaAutorizacion(string autorizacion)
        {
            using (SHA256 sha = SHA256.Create())
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes((autorizacion ?? "").Trim())), 32);
        }

        private static string Hex(byte[] bytes, int cuantos)
        {
            var sb = new StringBuilder(cuantos * 2);
            for (int i = 0; i < cuantos; i++) sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }
    }
}
