using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using ZenviRel.Data;
using ZenviRel.Licensing;

namespace ZenviRel.Services
{
    /// <summary>Estado de la licencia en la computadora actual.</summary>
    public class LicenseEstado
    {
        public bool Activado { get; set; }
        public bool EnPrueba { get; set; }
        public int DiasPruebaRestantes { get; set; }
        public DateTime? Expira { get; set; }
        public string MachineCodigo { get; set; }
        public string Mensaje { get; set; }

        /// <summary>Puede usar el producto: licencia válida o periodo de prueba vigente.</summary>
        public bool PuedeUsar { get { return Activado || (EnPrueba && DiasPruebaRestantes > 0); } }
    }

    /// <summary>
    /// Licencia offline ligada a la computadora, con CANDADO ANTI-RETROCESO del
    /// periodo de prueba persistido en TRES lugares independientes (archivo oculto
    /// en App_Data + archivo oculto en LocalAppData + registro de Windows). La
    /// prueba corre por días del calendario desde su inicio. Si se retrocede el
    /// reloj del equipo, el periodo queda VENCIDO: no sirve fijar la hora atrás.
    /// </summary>
    public class LicenseService
    {
        /// <summary>Días que dura la prueba sin licencia.</summary>
        public const int DiasPrueba = 15;

        /// <summary>
        /// Keys whose Edicion differs from this value are rejected both in Estado and in Activar.
        /// </summary>
        private const byte EdicionProducto = 2;   // ZenviRel POS

        private string RutaLlave
        {
            get { return Path.Combine(AppPaths.DataDirectory, "licencia.key"); }
        }

        private string RutaMarcaA
        {
            get { return Path.Combine(AppPaths.DataDirectory, ".activacion"); }
        }

        /// <summary>
        /// Lives in the user's LocalApplicationData rather than the data directory, so removing one
        /// location still leaves the other marks.
        /// </summary>
        private string RutaMarcaB
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZenviRel", "estado.dat");
            }
        }

        /// <summary>Salt del hash autoverificable del periodo de prueba.</summary>
        private const string SaltPrueba = "TRIAL_SALT_PLACEHOLDER";

        /// <summary>
        /// The registry copy is per user under HKCU.
        /// </summary>
        private const string RegPath = @"Software\ZenviRel";
        private const string RegMarca = "td";

        public string MachineCodigo { get { return MachineFingerprint.ObtenerCodigo(); } }

        /// <summary>Evalúa el estado actual (licencia válida o prueba vigente).</summary>
        public LicenseEstado Estado()
        {
            var e = new LicenseEstado { MachineCodigo = MachineFingerprint.ObtenerCodigo() };

            string llave = LeerLlaveGuardada();
            if (!string.IsNullOrWhiteSpace(llave))
            {
                LicenseData data;
                string error;
                if (LicenseManager.Verificar(llave, out data, out error))
                {
                    // A key that fails verification, edition or machine matching falls through to
                    // the trial with no message. An expired key sets a message, which is kept only
                    // if the trial has also ended.
                    if (data.Edicion == EdicionProducto && CoincideEquipo(data))
                    {
                        if (data.EsPerpetua)
                        {
                            e.Activado = true;
                            e.Mensaje = "Licencia activada (perpetua).";
                            return e;
                        }
                        // The comparison is by date, so the key still works for the whole of its
                        // expiry day.
                        if (data.FechaExpiracion.Value.Date >= DateTime.Today)
                        {
                            e.Activado = true;
                            e.Expira = data.FechaExpiracion;
                            e.Mensaje = "Licencia activada. Vence el " + data.FechaExpiracion.Value.ToShortDateString() + ".";
                            return e;
                        }
                        e.Mensaje = "La licencia venció el " + data.FechaExpiracion.Value.ToShortDateString() + ".";
                    }
                }
            }

            // The trial is evaluated whenever no valid key applies. DiasPruebaRestantes writes the
            // marks, so every call to Estado has that side effect.
            int dias = DiasPruebaRestantes();
            e.EnPrueba = dias > 0;
            e.DiasPruebaRestantes = dias;
            if (dias > 0) e.Mensaje = "Versión de prueba: te quedan " + dias + " día(s).";
            else if (string.IsNullOrEmpty(e.Mensaje)) e.Mensaje = "El periodo de prueba terminó. Activa el producto para continuar.";
            return e;
        }

        /// <summary>Activa el producto con una llave. Devuelve false y el motivo si no es válida.</summary>
        public bool Activar(string llave, out string error)
        {
            error = null;
            LicenseData data;
            if (!LicenseManager.Verificar(llave, out data, out error)) return false;

            if (data.Edicion != EdicionProducto) { error = "Esta llave es de otro producto (no es de ZenviRel POS)."; return false; }
            if (!CoincideEquipo(data)) { error = "Esta llave es para otro equipo. Pide una llave para el Machine ID de esta computadora."; return false; }
            if (!data.EsPerpetua && data.FechaExpiracion.Value.Date < DateTime.Today)
            { error = "La llave ya venció (" + data.FechaExpiracion.Value.ToShortDateString() + ")."; return false; }

            // Overwrites any earlier key. Activar never touches the trial marks.
            try { File.WriteAllText(RutaLlave, llave.Trim()); }
            catch (Exception ex) { error = "No se pudo guardar la licencia: " + ex.Message; return false; }
            return true;
        }

        /// <summary>
        /// Byte-by-byte comparison. A missing hash or a different length counts as another machine.
        /// </summary>
        private bool CoincideEquipo(LicenseData d)
        {
            byte[] h = MachineFingerprint.ObtenerHash();
            if (d.MachineHash == null || d.MachineHash.Length != h.Length) return false;
            for (int i = 0; i < h.Length; i++) if (d.MachineHash[i] != h[i]) return false;
            return true;
        }

        private string LeerLlaveGuardada()
        {
            // Any read failure is treated as having no key.
            try { return File.Exists(RutaLlave) ? File.ReadAllText(RutaLlave).Trim() : null; }
            catch { return null; }
        }

        // ---------------- Periodo de prueba anti-retroceso ----------------

        /// <summary>
        /// Días de PRUEBA que quedan (0 = expirada). El periodo corre por días del
        /// calendario desde la fecha de inicio registrada. Cada ejecución guarda la
        /// última fecha observada; si la fecha de hoy es menor a esa fecha o al inicio,
        /// la prueba queda vencida, así retroceder el reloj no rehabilita nada.
        /// </summary>
        private int DiasPruebaRestantes()
        {
            DateTime hoy = DateTime.Today;
            var registros = new List<string>
            {
                LeerArchivo(RutaMarcaA),
                LeerArchivo(RutaMarcaB),
                LeerReg()
            };
            // Counts any non-blank mark, valid or not. A damaged mark therefore never restarts the
            // trial; only when all three are absent does a new period begin.
            bool existeAlguna = registros.Any(s => !string.IsNullOrWhiteSpace(s));

            var validas = registros.Select(Parsear).Where(m => m.Valido).ToList();

            // Primera ejecución (no hay prueba previa en ningún lado): empieza el periodo
            // anclado a hoy y se escribe en los TRES lugares.
            if (!existeAlguna)
            {
                EscribirTodas(hoy, hoy);
                return DiasPrueba;
            }

            // Hay registros pero ninguno verificable (corruptos/manipulados): prueba vencida.
            if (validas.Count == 0) return 0;

            // Takes the earliest start and the latest seen date across valid marks. A single valid
            // mark is enough, and the rewrite below restores the other two.
            DateTime inicio = validas.Min(m => m.Inicio);
            DateTime visto = validas.Max(m => m.Visto); // última fecha observada entre los tres

            // Anti-retroceso: hoy no puede ser anterior a lo ya observado (retroceder el
            // reloj no rehabilita), ni anterior al inicio del periodo.
            if (hoy < visto || hoy < inicio) return 0;

            // Actualiza la última fecha observada y reescribe los tres lugares.
            if (hoy > visto) visto = hoy;
            // Rewrites all three each run, so a deleted mark is recreated from the ones that
            // remain.
            EscribirTodas(inicio, visto);

            // Días del calendario transcurridos desde el inicio del periodo.
            int restantes = DiasPrueba - (hoy - inicio).Days;
            // Here hoy >= inicio, so the difference is never negative. The clamps keep the result
            // within 0..DiasPrueba.
            if (restantes < 0) restantes = 0;
            if (restantes > DiasPrueba) restantes = DiasPrueba;
            return restantes;
        }

        /// <summary>"yyyyMMdd|yyyyMMdd|HASH" con HASH = SHA-256(cuerpo+salt) truncado a 16 hex.</summary>
        private string Serializar(DateTime inicio, DateTime visto)
        {
            // Day precision only. Runs on the same day write identical content.
            string cuerpo = inicio.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "|"
                            + visto.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            return cuerpo + "|" + Hash(cuerpo);
        }

        /// <summary>Parsea y verifica una marca. Null/ruido/hash alterado = inválida.</summary>
        private Marca Parsear(string s)
        {
            var m = new Marca { Valido = false };
            if (string.IsNullOrWhiteSpace(s)) return m;
            string[] partes = s.Trim().Split('|');
            if (partes.Length != 3) return m;
            // The hash is checked before the dates are parsed, and the hex is compared without
            // regard to case.
            if (!string.Equals(Hash(partes[0] + "|" + partes[1]), partes[2], StringComparison.OrdinalIgnoreCase)) return m;

            DateTime inicio;
            if (!DateTime.TryParseExact(partes[0], "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out inicio)) return m;
            DateTime visto;
            if (!DateTime.TryParseExact(partes[1], "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out visto)) return m;

            m.Inicio = inicio;
            m.Visto = visto;
            m.Valido = true;
            return m;
        }

        private static string Hash(string cuerpo)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Changing SaltPrueba or the layout invalidates every existing mark. Marks would
                // still exist but none would verify, so the trial reads as expired.
                byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(cuerpo + "|" + SaltPrueba));
                var sb = new StringBuilder(16);
                for (int i = 0; i < 8; i++) sb.Append(b[i].ToString("x2")); // 8 bytes = 16 hex
                return sb.ToString();
            }
        }

        private void EscribirTodas(DateTime inicio, DateTime visto)
        {
            string contenido = Serializar(inicio, visto);
            EscribirArchivo(RutaMarcaA, contenido);
            EscribirArchivo(RutaMarcaB, contenido);
            EscribirReg(contenido);
        }

        /// <summary>Lee la marca del archivo oculto (ruta dada). Null si falta o no se puede leer.</summary>
        private string LeerArchivo(string ruta)
        {
            try { return File.Exists(ruta) ? File.ReadAllText(ruta).Trim() : null; }
            catch { return null; }
        }

        /// <summary>Escribe (crea o sobreescribe) el archivo de marca y lo deja oculto.</summary>
        private void EscribirArchivo(string ruta, string contenido)
        {
            try
            {
                string dir = Path.GetDirectoryName(ruta);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The Hidden attribute is cleared first because File.WriteAllText throws
                // UnauthorizedAccessException on an existing hidden file.
                if (File.Exists(ruta)) File.SetAttributes(ruta, FileAttributes.Normal);
                File.WriteAllText(ruta, contenido);
                File.SetAttributes(ruta, FileAttributes.Hidden);
            }
            catch { /* tolerante: un tercero sigue resguardando la prueba */ }
        }

        /// <summary>Lee la marca del registro (HKCU\Software\ZenviRel). Null si falta o no se puede leer.</summary>
        private string LeerReg()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    // Whatever type the stored value has, it is converted with ToString.
                    object valor = k?.GetValue(RegMarca);
                    return valor == null ? null : valor.ToString();
                }
            }
            catch { return null; }
        }

        /// <summary>Escribe la marca en el registro. Best-effort: no debe romper el arranque.</summary>
        private void EscribirReg(string contenido)
        {
            try
            {
                // CreateSubKey opens the key or creates it if absent.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath))
                    if (k != null) k.SetValue(RegMarca, contenido);
            }
            catch { /* best-effort */ }
        }

        private struct Marca
        {
            public DateTime Inicio;
            public DateTime Visto;
            public bool Valido;
        }
    }
}
