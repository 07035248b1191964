using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace ZenviRel.Cfdi
{
    /// <summary>
    /// Certificado de Sello Digital (CSD) del SAT: el .cer con la identidad y el .key con la
    /// llave privada (cifrada con la contraseña del CSD). Con esos dos archivos se obtiene el
    /// "Sello" que firma el CFDI.
    /// </summary>
    public class Csd
    {
        private readonly X509Certificate2 _cert;
        private readonly AsymmetricKeyParameter _llavePrivada;

        /// <summary>Número de certificado de 20 dígitos (lo lleva el XML).</summary>
        public string NumeroCertificado { get; private set; }
        /// <summary>Certificado en Base64, contenido del atributo Certificado.</summary>
        public string CertificadoBase64 { get; private set; }
        /// <summary>RFC del titular del certificado.</summary>
        public string RfcEmisor { get; private set; }
        public DateTime VigenciaInicio { get; private set; }
        public DateTime VigenciaFin { get; private set; }

        /// <summary>
        /// All public values are derived once here from the certificate.
        /// </summary>
        private Csd(X509Certificate2 cert, AsymmetricKeyParameter llave)
        {
            _cert = cert;
            _llavePrivada = llave;
            NumeroCertificado = NumeroDeCertificado(cert);
            // The raw DER bytes, which is the form the Certificado attribute expects.
            CertificadoBase64 = Convert.ToBase64String(cert.GetRawCertData());
            RfcEmisor = ExtraerRfc(cert.Subject);
            VigenciaInicio = cert.NotBefore;
            VigenciaFin = cert.NotAfter;
        }

        /// <param name="rutaCer">Ruta al archivo .cer.</param>
        /// <param name="rutaKey">Ruta al archivo .key.</param>
        /// <param name="password">Contraseña con la que se generó el CSD.</param>
        public static Csd Cargar(string rutaCer, string rutaKey, string password)
        {
            if (!File.Exists(rutaCer))
                throw new CsdException("No se encontró el archivo .cer del CSD.");
            if (!File.Exists(rutaKey))
                throw new CsdException("No se encontró el archivo .key del CSD.");

            return CargarDeBytes(File.ReadAllBytes(rutaCer), File.ReadAllBytes(rutaKey), password);
        }

        public static Csd CargarDeBytes(byte[] cer, byte[] key, string password)
        {
            X509Certificate2 cert;
            try
            {
                cert = new X509Certificate2(cer);
            }
            catch (Exception ex)
            {
                throw new CsdException("El archivo .cer no es un certificado válido.", ex);
            }

            AsymmetricKeyParameter llave;
            try
            {
                // El .key del SAT va en DER y cifrado (PKCS#8 encrypted).
                llave = PrivateKeyFactory.DecryptKey((password ?? "").ToCharArray(), key);
            }
            catch (Exception ex)
            {
                throw new CsdException(
                    "No se pudo abrir la llave privada (.key). Revisa la contraseña del CSD.", ex);
            }

            if (!llave.IsPrivate)
                throw new CsdException("El archivo .key no contiene una llave privada.");

            return new Csd(cert, llave);
        }

        /// <summary>
        /// Firma la cadena original con SHA-256 y RSA y devuelve el Sello en Base64.
        /// </summary>
        public string Sellar(string cadenaOriginal)
        {
            if (cadenaOriginal == null) throw new ArgumentNullException("cadenaOriginal");

            // The signature covers these exact UTF-8 bytes, so the cadena must not change after
            // sealing.
            byte[] buffer = Encoding.UTF8.GetBytes(cadenaOriginal);

            // BouncyCastle's SHA-256withRSA is PKCS#1 v1.5.
            ISigner firmador = SignerUtilities.GetSigner("SHA-256withRSA");
            firmador.Init(true, _llavePrivada);
            firmador.BlockUpdate(buffer, 0, buffer.Length);
            byte[] firma = firmador.GenerateSignature();

            return Convert.ToBase64String(firma);
        }

        /// <summary>¿Está vigente en una fecha?</summary>
        public bool VigenteEn(DateTime fecha)
        {
            // Both ends are inclusive. X509Certificate2 reports NotBefore and NotAfter in local
            // time, so the fecha should be local as well.
            return fecha >= VigenciaInicio && fecha <= VigenciaFin;
        }

        // --------------------------------------------------------------------
        /// <summary>
        /// El número de certificado va en el número de serie: cada par de dígitos hexadecimales
        /// es un carácter. Si el resultado no tiene 20 caracteres se devuelve la serie tal cual.
        /// </summary>
        private static string NumeroDeCertificado(X509Certificate2 cert)
        {
            string serie = cert.SerialNumber;
            var sb = new StringBuilder();
            // A trailing odd hex digit is ignored. A 40-digit serial gives 20 characters.
            for (int i = 0; i + 1 < serie.Length; i += 2)
                sb.Append((char)Convert.ToInt32(serie.Substring(i, 2), 16));
            string numero = sb.ToString();
            // A serial that does not decode to exactly 20 characters is returned as the raw hex.
            return numero.Length == 20 ? numero : serie;
        }

        /// <summary>
        /// El RFC del CSD viene en el campo OID 2.5.4.45 (x500UniqueIdentifier) del Subject,
        /// normalmente con el formato "RFC / CURP".
        /// </summary>
        private static string ExtraerRfc(string subject)
        {
            if (string.IsNullOrEmpty(subject)) return "";
            // Subject parts are split on commas only, and parts without "=" are skipped.
            foreach (string parte in subject.Split(','))
            {
                string p = parte.Trim();
                int eq = p.IndexOf('=');
                if (eq < 0) continue;
                string etiqueta = p.Substring(0, eq).Trim();
                string valor = p.Substring(eq + 1).Trim();
                if (etiqueta.IndexOf("2.5.4.45", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    etiqueta.Equals("OID.2.5.4.45", StringComparison.OrdinalIgnoreCase))
                {
                    // This keeps the text before "/", trimmed, minus any leading "&". Example:
                    // "ABC / XYZ" → "ABC".
                    return valor.Split('/')[0].Trim().TrimStart('&');
                }
            }
            // No matching OID gives an empty RFC, not an error.
            return "";
        }
    }
}
