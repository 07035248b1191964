using System;
using System.Globalization;
using System.Security.Cryptography;

namespace ZenviRel.Services.Security
{
    /// <summary>
    /// Hash lento con sal (PBKDF2 HMAC-SHA256, Rfc2898DeriveBytes) para contraseñas y PIN. Nunca
    /// se guarda el valor en claro y la comparación toma el mismo tiempo acierte o no.
    /// </summary>
    public static class PasswordHasher
    {
        private const int Iteraciones = 20000;
        private const int BytesSal = 16;
        private const int BytesHash = 32;
        /// <summary>Prefijo del formato autocontenido "pbkdf2$iteraciones$sal$hash" (base64).</summary>
        private const string Prefijo = "pbkdf2";

        /// <summary>Hash y sal en base64, guardados en columnas separadas.</summary>
        public static void CrearHash(string password, out string hash, out string salt)
        {
            if (password == null) throw new ArgumentNullException(nameof(password));
            byte[] sal = Sal();
            salt = Convert.ToBase64String(sal);
            hash = Convert.ToBase64String(Derivar(password, sal, Iteraciones));
        }

        /// <summary>False si falta algún dato, no es base64 válido o la sal tiene menos de 8 bytes.</summary>
        public static bool Verificar(string password, string hash, string salt)
        {
            if (password == null || string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt)) return false;
            byte[] esperado, sal;
            try { esperado = Convert.FromBase64String(hash); sal = Convert.FromBase64String(salt); }
            catch (FormatException) { return false; }
            return esperado.Length > 0 && sal.Length >= 8 && Iguales(Derivar(password, sal, Iteraciones), esperado);
        }

        /// <summary>Sal, iteraciones y hash en una sola cadena, para el PIN.</summary>
        public static string CrearHashAutocontenido(string secreto)
        {
            if (secreto == null) throw new ArgumentNullException(nameof(secreto));
            byte[] sal = Sal();
            return Prefijo + "$" + Iteraciones.ToString(CultureInfo.InvariantCulture) + "$" + Convert.ToBase64String(sal)
                + "$" + Convert.ToBase64String(Derivar(secreto, sal, Iteraciones));
        }

        /// <summary>False si falta algún dato o la cadena no tiene el formato autocontenido.</summary>
        public static bool VerificarAutocontenido(string secreto, string hashAutocontenido)
        {
            if (secreto == null || string.IsNullOrEmpty(hashAutocontenido)) return false;
            string[] partes = hashAutocontenido.Split('$');
            int iteraciones;
            if (partes.Length != 4 || partes[0] != Prefijo
                || !int.TryParse(partes[1], NumberStyles.None, CultureInfo.InvariantCulture, out iteraciones) || iteraciones < 1)
                return false;
            byte[] sal, esperado;
            try { sal = Convert.FromBase64String(partes[2]); esperado = Convert.FromBase64String(partes[3]); }
            catch (FormatException) { return false; }
            return esperado.Length > 0 && sal.Length >= 8 && Iguales(Derivar(secreto, sal, iteraciones), esperado);
        }

        private static byte[] Sal()
        {
            byte[] sal = new byte[BytesSal];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(sal);
            return sal;
        }

        private static byte[] Derivar(string secreto, byte[] sal, int iteraciones)
        {
            using (var kdf = new Rfc2898DeriveBytes(secreto, sal, iteraciones, HashAlgorithmName.SHA256))
                return kdf.GetBytes(BytesHash);
        }

        /// <summary>Recorre siempre todos los bytes, así el tiempo no revela dónde difieren.</summary>
        private static bool Iguales(byte[] a, byte[] b)
        {
            int diferencia = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++) diferencia |= a[i] ^ b[i];
            return diferencia == 0;
        }
    }
}
