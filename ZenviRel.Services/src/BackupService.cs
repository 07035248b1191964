using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZenviRel.Services
{
    /// <summary>
    /// Respalda la base de datos SQLite de la sucursal.
    /// El archivo único de la base en uso, usando la API backup de SQLite.
    /// Nunca copia cruda un WAL activo ni un archivo a la mitad de escribirse.
    /// </summary>
    public class BackupService
    {
        /// <summary>
        /// Path of the live database. Restaurar overwrites it in place, and backups and integrity
        /// checks read from it.
        /// </summary>
        private readonly string _dbPath;

        public BackupService(string databasePath)
        {
            _dbPath = databasePath;
        }

        /// <summary>Crea un respaldo con marca de tiempo en la carpeta indicada. Devuelve la ruta.</summary>
        public string CrearRespaldo(string carpetaDestino)
        {
            if (string.IsNullOrWhiteSpace(carpetaDestino)) throw new ArgumentException("No se indicó la carpeta de respaldo.");
            Directory.CreateDirectory(carpetaDestino);
            // The "zenvirel_" prefix must match the pattern in ListarRespaldos, or pruning won't
            // see the file. The 8 GUID hex characters keep two backups made in the same second
            // from sharing a name.
            string nombre = "zenvirel_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_"
                + Guid.NewGuid().ToString("N").Substring(0, 8) + ".db";
            string destino = Path.Combine(carpetaDestino, nombre);
            // The SQLite backup API copies a consistent snapshot even while the app has the source
            // open, so no WAL or half-written file is copied raw.
            CopiarBaseDatos(_dbPath, destino, soloLecturaOrigen: true);
            return destino;
        }

        /// <summary>
        /// Reemplaza la base con un respaldo. Valida el archivo completo primero y guarda una copia
        /// de la base actual para regresarla si la restauración falla.
        /// </summary>
        public void Restaurar(string archivoRespaldo)
        {
            if (!File.Exists(archivoRespaldo)) throw new FileNotFoundException("No se encontró el archivo de respaldo.", archivoRespaldo);
            // Structural validation runs first, so ValidarVinculoNube can assume the backup has a
            // configuracion table.
            ValidarBaseDatos(archivoRespaldo);
            ValidarVinculoNube(archivoRespaldo);

            // The safety copy goes to the temp folder, not the backup folder, so pruning and
            // listing never count it.
            string seguro = Path.Combine(Path.GetTempPath(), "zenvirel_pre_restauracion_" + Guid.NewGuid().ToString("N") + ".db");
            CopiarBaseDatos(_dbPath, seguro, soloLecturaOrigen: true);
            bool conservarSeguro = false;
            try
            {
                // Si el respaldo está corrompido se detiene antes de alterar el archivo en uso.
                CopiarBaseDatos(archivoRespaldo, _dbPath, soloLecturaOrigen: true);
                // The restored live file is checked again, so a copy that fails validation also
                // triggers the rollback below.
                ValidarBaseDatos(_dbPath);
            }
            catch
            {
                // Puts the pre-restore snapshot back over the live file, then rethrows the
                // original error.
                try { CopiarBaseDatos(seguro, _dbPath, soloLecturaOrigen: true); }
                catch { conservarSeguro = true; }
                throw;
            }
            finally
            {
                try { if (!conservarSeguro && File.Exists(seguro)) File.Delete(seguro); }
                catch { /* un temporal que no se pudo borrar no afecta la restauración */ }
            }
        }

        private static void ValidarBaseDatos(string ruta)
        {
            // Pooling is off so no pooled connection keeps the file open after the check. That
            // matters because the file may be copied over right after.
            string cadena = new SqliteConnectionStringBuilder
            {
                DataSource = ruta, Mode = SqliteOpenMode.ReadOnly, Pooling = false
            }.ToString();
            try
            {
                using (SqliteConnection cn = new SqliteConnection(cadena))
                {
                    cn.Open();
                    using (SqliteCommand cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA integrity_check;";
                        // integrity_check returns a single "ok" row when clean. Otherwise
                        // ExecuteScalar gets only the first reported problem.
                        string resultado = Convert.ToString(cmd.ExecuteScalar());
                        if (!string.Equals(resultado, "ok", StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("El respaldo está dañado: " + resultado);
                        cmd.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name IN ('usuarios','productos','ventas','configuracion')";
                        if (Convert.ToInt32(cmd.ExecuteScalar()) != 4)
                            throw new InvalidDataException("El archivo no es un respaldo válido de ZenviRel.");
                        cmd.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name IN ('lotes','recetas')";
                        if (Convert.ToInt32(cmd.ExecuteScalar()) != 2)
                            throw new InvalidDataException("El archivo no contiene la estructura de ZenviRel; puede pertenecer a otro producto.");
                    }
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex) { throw new InvalidDataException("No se pudo validar el respaldo: " + ex.Message, ex); }
        }

        private void ValidarVinculoNube(string respaldo)
        {
            // With no live database there is no link to protect, so any valid backup may be
            // restored.
            if (!File.Exists(_dbPath)) return;
            string actual = new SqliteConnectionStringBuilder
            { DataSource = _dbPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();
            string origen = new SqliteConnectionStringBuilder
            { DataSource = respaldo, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();
            using (SqliteConnection a = new SqliteConnection(actual))
            using (SqliteConnection b = new SqliteConnection(origen))
            {
                a.Open(); b.Open();
                if (string.IsNullOrEmpty(Read(a, "nube.cuenta-id"))) return; // nunca vinculada
                // All four keys must match exactly (ordinal). A key missing on one side reads as
                // an empty string and only matches another missing key.
                foreach (string key in new[] { "nube.cuenta-id", "nube.negocio-id", "nube.sucursal-id", "nube.base-id" })
                    if (Read(a, key) != Read(b, key))
                        throw new InvalidDataException("Este respaldo no corresponde a la cuenta y sucursal vinculadas. No se permite mezclar datos. Recupera la copia correcta en una instalación nueva.");
            }
            string Read(SqliteConnection cn, string key)
            {
                using (SqliteCommand cmd = cn.CreateCommand())
                {
                    cmd.CommandText = "SELECT valor FROM configuracion WHERE clave=@k";
                    cmd.Parameters.AddWithValue("@k", key);
                    return Convert.ToString(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// True si todavía no hay respaldo de hoy. Compara por fecha calendario a propósito:
        /// no se vuelve a respaldar si el último es de este día aunque sea de hace dos minutos.
        /// </summary>
        public bool DebeRespaldarHoy(string ultimaFechaIso)
        {
            string hoy = DateTime.Now.ToString("yyyy-MM-dd");
            // Expects "yyyy-MM-dd" in local time. Null or any other format never matches, so it
            // returns true.
            return !string.Equals(ultimaFechaIso, hoy, StringComparison.Ordinal);
        }

        /// <summary>Crea el respaldo y deja solo los N más recientes.</summary>
        public string CrearRespaldoYPodar(string carpetaDestino, int conservar)
        {
            string creado = CrearRespaldo(carpetaDestino);
            // If conservar is zero or negative, nothing is pruned.
            if (conservar > 0)
            {
                var archivos = ListarRespaldos(carpetaDestino);
                // The list is newest first and includes the backup just created. Starting at index
                // conservar keeps the N newest, e.g. conservar 7 with 10 files deletes the 3
                // oldest.
                for (int i = conservar; i < archivos.Count; i++)
                {
                    try { archivos[i].Delete(); }
                    catch { /* no eliminar es preferible a detener el respaldo */ }
                }
            }
            return creado;
        }

        /// <summary>Respaldos existentes en la carpeta, del más reciente al más antiguo.</summary>
        public List<FileInfo> ListarRespaldos(string carpeta)
        {
            if (string.IsNullOrWhiteSpace(carpeta) || !Directory.Exists(carpeta))
                return new List<FileInfo>();
            // Sorted by last write time, not by the timestamp in the name. A file copied or
            // touched later counts as newer.
            return new DirectoryInfo(carpeta).GetFiles("zenvirel_*.db")
                .OrderByDescending(f => f.LastWriteTime)
                .ToList();
        }

        private static void CopiarBaseDatos(string origen, string destino, bool soloLecturaOrigen)
        {
            string srcCadena = new SqliteConnectionStringBuilder
            {
                DataSource = origen,
                Mode = soloLecturaOrigen ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite,
                Pooling = false
            }.ToString();
            string dstCadena = new SqliteConnectionStringBuilder
            {
                DataSource = destino, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false
            }.ToString();
            using (SqliteConnection src = new SqliteConnection(srcCadena))
            using (SqliteConnection dst = new SqliteConnection(dstCadena))
            {
                src.Open();
                dst.Open();
                src.BackupDatabase(dst);
            }
        }
    }
}
