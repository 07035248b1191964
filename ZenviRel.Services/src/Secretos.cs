using System;
using System.Security.Cryptography;
using System.Text;

namespace ZenviRel.Services
{
    /// <summary>
    /// Protege secretos de configuración (llaves opcionales remotas) con la
    /// cuenta del usuario de Windows (DPAPI): cifrados en disco, legibles
    /// únicamente en esta computadora para este usuario. Si DPAPI no está
    /// disponible, se devuelve el valor tal cual para no bloquear al POS
    /// (misma filosofía que FieSecretStore).
    /// </summary>
    public static class Secretos
    {
        /// <summary>
        /// Both methods rely on this prefix to tell protected values from plain ones.
        /// </summary>
        private const string Prefijo = "enc:";

        public static string Proteger(string texto)
        {
            // Values already carrying the prefix are returned unchanged, so protecting twice is
            // harmless.
            if (string.IsNullOrEmpty(texto) || texto.StartsWith(Prefijo)) return texto;
            try
            {
                // Only the same Windows user can decrypt, which is the rule stated in the class
                // summary.
                var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(texto), null,
                    DataProtectionScope.CurrentUser);
                return Prefijo + Convert.ToBase64String(bytes);
            }
            catch { return texto; }
        }

        public static string Desproteger(string valor)
        {
            // On any failure (another user or machine, bad base64), the prefixed text comes back
            // unchanged, so callers still see "enc:".
            if (string.IsNullOrEmpty(valor) || !valor.StartsWith(Prefijo)) return valor;
            try
            {
                var bytes = ProtectedData.Unprotect(
                    Convert.FromBase64String(valor.Substring(Prefijo.Length)), null,
                    DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch { return valor; }
        }
    }
}
