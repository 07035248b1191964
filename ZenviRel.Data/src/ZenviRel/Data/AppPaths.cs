using System;
using System.IO;
using System.Reflection;
using System.Security;
using Microsoft.Data.Sqlite;

namespace ZenviRel.Data
{
    /// <summary>Rutas de la carpeta de datos, raíz de la multicaja.
    /// Por defecto: %ProgramData%\ZenviRel\datos (compartida entre usuarios de Windows).
    /// Si existe un archivo "portable.flag" junto al ejecutable, usa ./datos (portable).
    /// Si se elige una ruta con el aviso de multicaja, se persiste en "datos.ruta" junto al ejecutable.</summary>
    public static class AppPaths
    {
        private static string _dataDir;
        private static bool _rutaMulticaja, _rutaPortable;
        public const string ArchivoRutaDatos = "datos.ruta";

        /// <summary>Ruta configurada con el aviso de multicaja, o null si no hay ninguna.</summary>
        public static string RutaDatosConfigurada()
        {
            // Only a missing datos.ruta means no shared folder. A blank file throws instead, so a
            // broken configuration never quietly falls back to the default folder.
            try
            {
                string valor = File.ReadAllText(Path.Combine(AppDirectory ?? ".", ArchivoRutaDatos)).Trim();
                if (string.IsNullOrWhiteSpace(valor))
                    throw new IOException("El archivo datos.ruta está vacío. Revise la carpeta compartida configurada con soporte.");
                return Environment.ExpandEnvironmentVariables(valor);
            }
            catch (FileNotFoundException) { return null; }
        }

        /// <summary>Guarda la ruta de multicaja. Con null o vacía se elimina el archivo (ruta por defecto).</summary>
        public static void GuardarRutaDatos(string ruta)
        {
            string archivo = Path.Combine(AppDirectory ?? ".", ArchivoRutaDatos);
            if (string.IsNullOrWhiteSpace(ruta))
            { if (File.Exists(archivo)) File.Delete(archivo); }
            else File.WriteAllText(archivo, ruta.Trim());
        }

        /// <summary>True si la carpeta de datos está en un recurso compartido (otra caja).</summary>
        public static bool EsMulticaja => RutaDatosConfigurada() != null;

        public static string AppDirectory =>
            Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);

        public static bool EsPortable => File.Exists(Path.Combine(AppDirectory ?? ".", "portable.flag"));

        public static string DataDirectory
        {
            get
            {
                // Resolved once per process, in order: datos.ruta, then portable.flag, then
                // ProgramData. A path saved later with GuardarRutaDatos takes effect only after a
                // restart.
                if (_dataDir == null)
                {
                    string configurada = RutaDatosConfigurada();
                    if (configurada != null) { _dataDir = configurada; _rutaMulticaja = true; }
                    else if (EsPortable) { _dataDir = Path.Combine(AppDirectory, "datos"); _rutaPortable = true; }
                    else _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZenviRel", "datos");
                    Directory.CreateDirectory(_dataDir);
                }
                return _dataDir;
            }
        }

        public static string DatabasePath => Path.Combine(DataDirectory, "zenvirel.db");

        /// <summary>Falla antes de abrir SQLite si la ubicación elegida no permite modificar realmente la base.
        /// No mueve datos ni cambia de carpeta: respeta la ruta elegida explícitamente por el cliente.</summary>
        public static void AsegurarUbicacionEscribible()
        {
            string directorio;
            try { directorio = DataDirectory; }
            catch (Exception e) when (e is IOException || e is System.UnauthorizedAccessException || e is SecurityException)
            {
                // _dataDir is set before the folder is created, so a creation failure still
                // reports the chosen path. It is null only when reading datos.ruta failed.
                throw new IOException("No se pudo acceder a la carpeta de datos configurada: " + (_dataDir ?? AppDirectory) + "\n\n" + e.Message + "\nPida a soporte que revise la ubicación y sus permisos. No se ha elegido otra carpeta de datos.", e);
            }
            AsegurarUbicacionEscribible(directorio, _rutaMulticaja, _rutaPortable);
        }

        /// <summary>Comprueba crear, escribir, leer y borrar un archivo temporal en la carpeta elegida.
        /// También prueba que la base pueda abrirse con escritura y las zonas de trabajo de SQLite.</summary>
        public static void AsegurarUbicacionEscribible(string directorio, bool multicaja = false, bool portable = false)
        {
            if (string.IsNullOrWhiteSpace(directorio)) throw new ArgumentException("La carpeta de datos no es válida.", nameof(directorio));
            string prueba = null;
            try
            {
                Directory.CreateDirectory(directorio);
                // These are the database and the WAL, shared-memory and rollback journal files
                // that SQLite may create next to it. Each one that exists must be writable.
                string[] archivos = { "zenvirel.db", "zenvirel.db-wal", "zenvirel.db-shm", "zenvirel.db-journal" };
                foreach (string nombre in archivos)
                {
                    string ruta = Path.Combine(directorio, nombre);
                    FileAttributes atributos;
                    try { atributos = File.GetAttributes(ruta); }
                    catch (FileNotFoundException) { continue; }
                    catch (DirectoryNotFoundException) { continue; }
                    // A directory or link in place of a database file is rejected rather than
                    // followed.
                    if ((atributos & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                        throw new IOException("Un archivo de la base apunta a una ubicación que requiere revisión de soporte: " + ruta);
                    // The read-only flag is cleared on purpose, so the read-write open below can
                    // succeed.
                    if ((atributos & FileAttributes.ReadOnly) != 0) File.SetAttributes(ruta, atributos & ~FileAttributes.ReadOnly);
                    // Opening for ReadWrite proves modify rights. The share flags keep the open
                    // from clashing with another till that holds the database. A side file that
                    // disappears meanwhile is ignored, but a missing zenvirel.db fails the
                    // check.
                    try { using (new FileStream(ruta, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete)) { } }
                    catch (FileNotFoundException) when (nombre != "zenvirel.db") { }
                }
                // The GUID name and CreateNew stop two tills testing at once from colliding or
                // overwriting a file.
                prueba = Path.Combine(directorio, ".zenvirel-escritura-" + Guid.NewGuid().ToString("N") + ".tmp");
                using (var f = new FileStream(prueba, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    // One byte is written and read back, so the check covers the full
                    // write-and-read path, not just file creation.
                    f.WriteByte(1); f.Flush(); f.Position = 0;
                    if (f.ReadByte() != 1) throw new IOException("No se pudo comprobar la escritura en la carpeta de datos.");
                }
                // Clearing prueba stops the finally block from deleting it a second time.
                File.Delete(prueba); prueba = null;
            }
            catch (Exception e) when (e is IOException || e is System.UnauthorizedAccessException || e is SecurityException)
            {
                // Every access failure becomes one IOException with support instructions. The
                // original exception is kept as the inner exception.
                throw new IOException(MensajePermisos(directorio, multicaja, portable), e);
            }
            finally
            {
                // Cleanup errors are swallowed so the first failure is the one reported.
                if (prueba != null) try { File.Delete(prueba); } catch (IOException) { } catch (System.UnauthorizedAccessException) { }
            }
        }

        private static string MensajePermisos(string directorio, bool multicaja, bool portable)
        {
            string ayuda = multicaja
                ? "Pida a soporte que revise los permisos de modificación de esta carpeta y del recurso compartido con el usuario habitual de Windows."
                : portable
                    ? "Compruebe que la carpeta portable esté completamente extraída y permita modificar sus datos. Pida a soporte que revise sus permisos."
                    : "Ejecute el instalador actualizado de ZenviRel para reparar los permisos de la carpeta de datos y vuelva a abrir con su usuario habitual de Windows.";
            return "Windows no permite modificar la base de datos o su carpeta:\n" + directorio + "\n\n" + ayuda + "\nNo borre ni reemplace la base de datos para resolver este mensaje.";
        }

        /// <summary>Convierte la causa real de la excepción en instrucciones de soporte.
        /// Nunca intenta usar otra ubicación ni modifica la base elegida por el usuario.</summary>
        public static string DescribirErrorInicio(Exception error)
        {
            // Inner exceptions are searched because the SQLite error usually arrives wrapped. Code
            // 8 is SQLITE_READONLY.
            for (Exception actual = error; actual != null; actual = actual.InnerException)
                if (actual is SqliteException sqlite && sqlite.SqliteErrorCode == 8)
                    return MensajePermisos(_dataDir ?? "(ubicación no disponible; solicite revisión de soporte)", _rutaMulticaja, _rutaPortable)
                        + "\n\nDetalle SQLite: " + sqlite.SqliteErrorCode + "/" + sqlite.SqliteExtendedErrorCode + ".";
            // Any other error passes through unchanged. A null error gets a fixed text.
            return error?.Message ?? "No se recibió el detalle del error.";
        }
        /// <summary>
        /// These subfolder getters create the folder on every access, so callers can write into it
        /// straight away.
        /// </summary>
        public static string DefaultBackupsDirectory
        {
            get { string d = Path.Combine(DataDirectory, "respaldos"); Directory.CreateDirectory(d); return d; }
        }
        public static string LogosDirectory
        {
            get { string d = Path.Combine(DataDirectory, "logos"); Directory.CreateDirectory(d); return d; }
        }
        public static string ImagenesDirectory
        {
            get { string d = Path.Combine(DataDirectory, "imagenes"); Directory.CreateDirectory(d); return d; }
        }
        /// <summary>Carpeta de las copias escaneadas de las recetas toxicológicas (PDF/JPG).</summary>
        public static string RecetasDirectory
        {
            get { string d = Path.Combine(DataDirectory, "recetas"); Directory.CreateDirectory(d); return d; }
        }
    }
}
