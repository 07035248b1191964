/*
 * Brings a SQLite database up to the current schema each time it is opened through Inicializar. It
 * first refuses any database whose user_version is above VersionEsquemaActual. When an existing
 * database is older, it takes a verified backup copy. It then sets the journal and synchronous
 * modes from the factory's multi-register flag. Inside one transaction it re-checks the version,
 * runs the embedded schema.sql, adds unversioned columns, steps user_version through each numbered
 * migration, and finally ensures the unique index and the product identifier triggers; if any of
 * these steps throws, the transactional work of that run is rolled back.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using Dapper;
using Microsoft.Data.Sqlite;

namespace ZenviRel.Data.Database
{
    /// <summary>
    /// Crea el esquema SQLite la primera vez que se abre la base de datos.
    /// El esquema se lee del schema.sql embebido para que el binario
    /// sea autosuficiente.
    /// </summary>
    public static class DbInitializer
    {
        /// <summary>Versión del esquema SQLite (PRAGMA user_version).</summary>
        public const int VersionEsquemaActual = 11;

        /// <summary>
        /// Set by ConfigurarDapper after the first call, so the process-wide Dapper mapping flag is
        /// assigned only once.
        /// </summary>
        private static bool _dapperConfigured;

        /// <summary>
        /// The factory must return an open connection. The multi-register mode is read only when
        /// the factory is a SqliteConnectionFactory; any other implementation is treated as a
        /// single station.
        /// </summary>
        public static void Inicializar(ZenviRel.Core.Interfaces.IDbConnectionFactory factory)
        {
            // Configured here so that any later Dapper query against these snake_case tables maps
            // columns to properties.
            ConfigurarDapper();
            bool multicaja = (factory as SqliteConnectionFactory)?.ModoMulticaja ?? false;
            using (var conn = factory.CreateOpenConnection())
            {
                // Checked before the backup, so a database from a newer program is neither copied
                // nor altered.
                ValidarVersion(conn);
                RespaldarSiHayActualizacion(conn);
                // Example: modoMulticaja true gives journal mode 'delete' with synchronous FULL;
                // false gives 'wal' with synchronous NORMAL.
                string modoDiario = multicaja ? "delete" : "wal";
                using (var pragma = conn.CreateCommand())
                {
                    pragma.CommandText = "PRAGMA journal_mode = " + modoDiario;
                    // SQLite answers with the journal mode actually in force, which can differ
                    // from the one requested, so the reply is compared rather than assumed.
                    var modo = Convert.ToString(pragma.ExecuteScalar());
                    if (!string.Equals(modo, modoDiario, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(
                            "No se pudo configurar SQLite para esta ubicación de datos.");
                }
                // Uses the same flag that chose the journal mode, so the durability level stays
                // paired with it on this connection.
                Ejecutar(conn, "PRAGMA synchronous = " + (multicaja ? "FULL" : "NORMAL"));

                // El esquema es idempotente: primero agrega soporte a las bases anteriores;
                // luego se valida otra vez porque otra estación pudo completar la migración.
                using (var tx = conn.BeginTransaction())
                {
                    ValidarVersion(conn, tx);
                    // schema.sql runs first so that its tables exist before the following steps
                    // alter them or add indexes.
                    Ejecutar(conn, LeerSchema(), tx);
                    // Migrar runs before AplicarMigraciones, so the unversioned column additions
                    // are present whatever user_version says.
                    Migrar(conn, tx);
                    AplicarMigraciones(conn, tx);
                    // Comes after the migrations that add codigo_interno when it is missing;
                    // duplicate existing codes would make the index creation fail and abort the
                    // whole transaction.
                    AsegurarIndicesUnicos(conn, tx);
                    AsegurarCodigosProductos(conn, tx);
                    // Single commit point: if an earlier step throws, disposing tx rolls back
                    // everything in it, including the user_version writes.
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// tx is optional because the first call happens before the transaction exists. Older
        /// versions are accepted and upgraded; only a higher number blocks opening.
        /// </summary>
        private static void ValidarVersion(IDbConnection conn, IDbTransaction tx = null)
        {
            if (LeerVersion(conn, tx) > VersionEsquemaActual)
                throw new InvalidOperationException(
                    "La base de datos pertenece a una versión más nueva de ZenviRel. Actualice el programa antes de abrirla.");
        }

        private static int LeerVersion(IDbConnection conn, IDbTransaction tx = null)
        {
            using (var cmd = conn.CreateCommand())
            { cmd.Transaction = tx; cmd.CommandText = "PRAGMA user_version"; return Convert.ToInt32(cmd.ExecuteScalar()); }
        }

        /// <summary>
        /// Copies only when an upgrade will actually happen: the version is below the current one
        /// and at least one user table exists. Example: user_version 9 with tables present produces
        /// a file named antes-de-actualizar-v9-&lt;time&gt;-&lt;guid&gt;.db in a
        /// respaldos-actualizacion folder beside the database.
        /// </summary>
        private static void RespaldarSiHayActualizacion(IDbConnection conn)
        {
            int anterior = LeerVersion(conn);
            if (anterior >= VersionEsquemaActual) return;
            using (var existente = conn.CreateCommand())
            {
                existente.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";
                // A freshly created file also reads version 0 but has no tables, so there is
                // nothing to preserve.
                if (Convert.ToInt32(existente.ExecuteScalar()) == 0) return; // base nueva
            }
            var origen = conn as SqliteConnection;
            // Only Microsoft.Data.Sqlite connections can be copied here; for any other provider
            // the upgrade is refused rather than run without a copy.
            if (origen == null) throw new InvalidOperationException("No se puede respaldar este proveedor de base de datos.");
            string rutaOrigen = origen.DataSource;
            // In-memory or unnamed databases have no folder to write to, so they are upgraded
            // without a copy.
            if (string.IsNullOrWhiteSpace(rutaOrigen) || rutaOrigen == ":memory:") return;
            string destino = null;
            try
            {
                string carpeta = Path.Combine(Path.GetDirectoryName(rutaOrigen), "respaldos-actualizacion");
                Directory.CreateDirectory(carpeta);
                // The timestamp plus a GUID keeps names distinct even when several stations back
                // up the same shared database in the same second.
                destino = Path.Combine(carpeta, "antes-de-actualizar-v" + anterior + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".db");
                // Pooling is off so that disposing the connection releases the backup file, which
                // lets the catch block delete it.
                using (var destinoConn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = destino, Pooling = false }.ToString()))
                {
                    // BackupDatabase copies every page of the source into the new file through
                    // SQLite's online backup mechanism.
                    destinoConn.Open(); origen.BackupDatabase(destinoConn);
                    using (var verificacion = destinoConn.CreateCommand())
                    {
                        // quick_check returns the single row 'ok' when it finds no problems; any
                        // other text means the copy cannot be relied on.
                        verificacion.CommandText = "PRAGMA quick_check";
                        if (!string.Equals(Convert.ToString(verificacion.ExecuteScalar()), "ok", StringComparison.OrdinalIgnoreCase))
                            throw new IOException("El respaldo de la base no pasó la verificación de integridad.");
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Microsoft.Data.Sqlite.SqliteException)
            {
                // Un intento fallido no debe dejar un respaldo incompleto.
                if (destino != null) { try { File.Delete(destino); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                throw new IOException("No se pudo crear un respaldo verificable antes de actualizar la base. Revise los permisos y espacio de la carpeta de datos; la migración no se ejecutó.", ex);
            }
        }

        // Añade columnas nuevas a tablas ya existentes (instalaciones anteriores).
        // ALTER TABLE ADD COLUMN falla si la columna existe: se ignora sólo
        // ese error esperado, nunca para ocultar un fallo de E/S o corrupción.
        private static void Migrar(IDbConnection conn, IDbTransaction tx)
        {
            // These columns carry no version number: the whole list is replayed on every start,
            // and each entry either adds its column or hits the duplicate-column error.
            string[] alters = {
                "ALTER TABLE productos ADD COLUMN sustancia_activa TEXT",
                "ALTER TABLE productos ADD COLUMN laboratorio TEXT",
                "ALTER TABLE productos ADD COLUMN presentacion TEXT",
                "ALTER TABLE productos ADD COLUMN concentracion TEXT",
                "ALTER TABLE productos ADD COLUMN registro_sanitario TEXT",
                "ALTER TABLE productos ADD COLUMN requiere_receta INTEGER NOT NULL DEFAULT 0",
                "ALTER TABLE productos ADD COLUMN grupo_control TEXT NOT NULL DEFAULT 'libre'",
                "ALTER TABLE productos ADD COLUMN fraccionable INTEGER NOT NULL DEFAULT 0",
                "ALTER TABLE productos ADD COLUMN piezas_por_caja TEXT NOT NULL DEFAULT '1'",
                "ALTER TABLE productos ADD COLUMN iva_tasa TEXT NOT NULL DEFAULT '0'",
                "ALTER TABLE clientes ADD COLUMN limite_credito TEXT NOT NULL DEFAULT '0'",
                "ALTER TABLE clientes ADD COLUMN rfc TEXT",
                "ALTER TABLE clientes ADD COLUMN cp TEXT",
                "ALTER TABLE clientes ADD COLUMN regimen_fiscal TEXT",
                "ALTER TABLE clientes ADD COLUMN uso_cfdi TEXT",
                "ALTER TABLE ventas ADD COLUMN cliente_id INTEGER",
                "ALTER TABLE recetas ADD COLUMN imagen_path TEXT",
                "ALTER TABLE productos ADD COLUMN clave_prod_serv TEXT",
                "ALTER TABLE productos ADD COLUMN clave_unidad TEXT NOT NULL DEFAULT 'H87'",
                "ALTER TABLE productos ADD COLUMN objeto_imp TEXT NOT NULL DEFAULT '02'",
                "ALTER TABLE caja_sesiones ADD COLUMN equipo TEXT",
                "ALTER TABLE auditoria ADD COLUMN equipo TEXT",
                "ALTER TABLE promociones ADD COLUMN tipo TEXT NOT NULL DEFAULT 'precio_especial'",
                "ALTER TABLE detalle_ventas ADD COLUMN promocion_id INTEGER",
                "ALTER TABLE detalle_ventas ADD COLUMN promocion_nombre TEXT",
                "ALTER TABLE detalle_ventas ADD COLUMN promocion_tipo TEXT",
                "ALTER TABLE detalle_ventas ADD COLUMN pares_promocion INTEGER NOT NULL DEFAULT 0",
                "ALTER TABLE detalle_ventas ADD COLUMN ahorro_promocion TEXT NOT NULL DEFAULT '0'",
                "ALTER TABLE ventas ADD COLUMN puntos_canjeados TEXT NOT NULL DEFAULT '0'",
                "ALTER TABLE ventas ADD COLUMN descuento_puntos TEXT NOT NULL DEFAULT '0'",
                "ALTER TABLE ventas ADD COLUMN puntos_generados TEXT NOT NULL DEFAULT '0'",
                "ALTER TABLE cliente_puntos ADD COLUMN valor_pesos TEXT NOT NULL DEFAULT '0'",
                "ALTER TABLE cliente_puntos ADD COLUMN usuario_id INTEGER",
            };
            foreach (var sql in alters)
            {
                // A missing table also raises SQLite error code 1, but with a 'no such table'
                // message, so only the message test tells the expected case apart; anything else
                // propagates and rolls back the transaction.
                try { Ejecutar(conn, sql, tx); }
                catch (SqliteException ex)
                    when (ex.SqliteErrorCode == 1
                        && ex.Message.IndexOf("duplicate column name", StringComparison.OrdinalIgnoreCase) >= 0)
                { /* La columna ya existe: ruta esperada. */ }
            }
        }

        // ── Sistema de migraciones por versión (PRAGMA user_version) ──────
        private static void AplicarMigraciones(IDbConnection conn, IDbTransaction tx)
        {
            // Each block runs only when the stored version is below its number and writes that
            // number at its end. For example, a database at version 7 runs the blocks for 8, 9, 10
            // and 11 in order within the same transaction.
            int actual = LeerVersion(conn, tx);

            if (actual < 1)
            {
                Ejecutar(conn, @"PRAGMA user_version = 1;", tx);
                actual = 1;
            }

            if (actual < 2)
            {
                AgregarColumnaSiFalta(conn, "productos", "codigo_interno", "TEXT", tx);
                Ejecutar(conn, @"PRAGMA user_version = 2;", tx);
                actual = 2;
            }

            if (actual < 4)
            {
                // Estas columnas pudieron faltar en una base creada por la versión 2 antes de corregir versiones numeradas.
                AgregarColumnaSiFalta(conn, "productos", "codigo_interno", "TEXT", tx);
                AgregarColumnaSiFalta(conn, "ventas", "lotes_registrados", "INTEGER NOT NULL DEFAULT 0", tx);
                Ejecutar(conn, @"PRAGMA user_version = 4;", tx);
            }

            if (actual < 5)
            {
                Ejecutar(conn, @"PRAGMA user_version = 5;", tx);
            }

            if (actual < 6)
            {
                // The CHECK pins id to 1, so informes_config holds at most one row.
                Ejecutar(conn, @"CREATE TABLE IF NOT EXISTS informes_config (id INTEGER PRIMARY KEY CHECK(id=1), json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS informes_envios (id TEXT PRIMARY KEY, cliente TEXT NOT NULL, tipo TEXT NOT NULL, periodo TEXT NOT NULL,
 contenido TEXT NOT NULL, estado TEXT NOT NULL DEFAULT 'pendiente', intentos INTEGER NOT NULL DEFAULT 0,
 proximo INTEGER NOT NULL DEFAULT 0, error TEXT NOT NULL DEFAULT '');
CREATE INDEX IF NOT EXISTS informes_pendientes ON informes_envios(cliente,estado,proximo);
PRAGMA user_version = 6;", tx);
            }

            if (actual < 7)
            {
                // Further embedded scripts are loaded by file name from the same resource folder
                // as schema.sql.
                Ejecutar(conn, LeerSchema("transfers-schema.sql"), tx);
                Ejecutar(conn, @"PRAGMA user_version = 7;", tx);
            }

            if (actual < 8)
            {
                Ejecutar(conn, LeerSchema("transfer-returns-schema.sql"), tx);
                // INSERT OR IGNORE makes the permission and the grants to role ids 1 and 2
                // repeatable if this block ever runs again.
                Ejecutar(conn, @"INSERT OR IGNORE INTO permisos(clave,descripcion) VALUES('traspasos.devolver','Devolver lotes recibidos entre sucursales');
INSERT OR IGNORE INTO rol_permisos(rol_id,permiso_id) SELECT 1,id FROM permisos WHERE clave='traspasos.devolver';
INSERT OR IGNORE INTO rol_permisos(rol_id,permiso_id) SELECT 2,id FROM permisos WHERE clave='traspasos.devolver';
PRAGMA user_version=8;", tx);
            }

            if (actual < 9)
            {
                // AgregarColumnaSiFalta checks table_info first, so unlike Migrar it does not
                // depend on catching an error.
                AgregarColumnaSiFalta(conn, "venta_lotes", "detalle_venta_id", "INTEGER REFERENCES detalle_ventas(id)", tx);
                AgregarColumnaSiFalta(conn, "venta_lotes", "codigo_lote_venta", "TEXT", tx);
                AgregarColumnaSiFalta(conn, "venta_lotes", "caducidad_venta", "TEXT", tx);
                AgregarColumnaSiFalta(conn, "pendientes_detalle", "lotes_json", "TEXT", tx);
                AgregarColumnaSiFalta(conn, "ventas", "cliente_nombre_nota", "TEXT", tx);
                AgregarColumnaSiFalta(conn, "ventas", "cliente_rfc_nota", "TEXT", tx);
                Ejecutar(conn, @"CREATE INDEX IF NOT EXISTS ix_venta_lotes_detalle ON venta_lotes(detalle_venta_id); PRAGMA user_version=9;", tx);
            }

            // The backfill fills caja_devolucion_id only for cancelled sales whose own cash
            // session is still open. It needs exactly one 'salida' movement that names the folio,
            // was made by the cancelling user in a different session no earlier than the sale, and
            // equals the rounded cash payments total. Because of HAVING COUNT(*) = 1, zero or
            // several matches leave the column NULL.
            if (actual < 10)
            {
                AgregarColumnaSiFalta(conn, "pendientes", "descuento_general", "TEXT NOT NULL DEFAULT '0'", tx);
                AgregarColumnaSiFalta(conn, "pendientes", "descuento_general_porcentaje", "TEXT", tx);
                AgregarColumnaSiFalta(conn, "pendientes", "total_calculado", "TEXT", tx);
                AgregarColumnaSiFalta(conn, "pendientes_detalle", "descuento_porcentaje", "TEXT", tx);
                AgregarColumnaSiFalta(conn, "pendientes_detalle", "iva_tasa", "TEXT", tx);
                AgregarColumnaSiFalta(conn, "ventas", "caja_devolucion_id", "INTEGER REFERENCES caja_sesiones(id)", tx);
                AgregarColumnaSiFalta(conn, "cliente_creditos", "metodo_pago", "TEXT", tx);
                AgregarColumnaSiFalta(conn, "cliente_creditos", "caja_sesion_id", "INTEGER REFERENCES caja_sesiones(id)", tx);
                // Respaldo conservador y auditable para devoluciones de la beta: solo
                // cuando no hay ambigüedad, sin consultar ni reimprimir datos fiscales.
                Ejecutar(conn, @"UPDATE ventas
SET caja_devolucion_id = (
    SELECT MIN(m.caja_sesion_id)
    FROM movimientos_caja m
    WHERE m.tipo = 'salida' AND m.motivo = 'Devolución ' || ventas.folio
      AND m.caja_sesion_id <> ventas.caja_sesion_id AND m.usuario_id = ventas.usuario_cancela_id
      AND m.fecha >= ventas.fecha AND CAST(m.monto AS REAL) > 0
      AND ROUND(CAST(m.monto AS REAL), 2) = (
          SELECT ROUND(SUM(CAST(p.monto AS REAL)), 2) FROM pagos_venta p
          WHERE p.venta_id = ventas.id AND p.metodo = 'efectivo')
    HAVING COUNT(*) = 1)
WHERE estado = 'cancelada' AND caja_devolucion_id IS NULL
  AND caja_sesion_id IN (SELECT id FROM caja_sesiones WHERE estado = 'abierta');
PRAGMA user_version = 10;", tx);
            }

            if (actual < 11)
            {
                // El esquema idempotente ya añadió si faltaban las columnas y la tabla
                // de trazabilidad. Esta versión solo adopta ese estado verificado.
                Ejecutar(conn, @"PRAGMA user_version = 11;", tx);
            }
        }

        private static void AgregarColumnaSiFalta(IDbConnection conn, string tabla, string columna, string definicion, IDbTransaction tx)
        {
            bool existe = false;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // If the table does not exist, table_info returns no rows, existe stays false, and
                // the ALTER then fails with 'no such table'.
                cmd.CommandText = "PRAGMA table_info(" + tabla + ");";
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        if (string.Equals(Convert.ToString(reader[1]), columna, StringComparison.OrdinalIgnoreCase)) { existe = true; break; }
            }
            if (!existe) Ejecutar(conn, "ALTER TABLE " + tabla + " ADD COLUMN " + columna + " " + definicion + ";", tx);
        }

        /// <summary>
        /// The triggers enforce two rules, comparing trimmed values without regard to case: a
        /// non-blank SKU may not match another product's SKU or barcode, and a non-blank barcode
        /// may not match another product's SKU. Two products sharing one barcode are not blocked.
        /// Example: inserting clave ' ab1 ' when another product has codigo_barras 'AB1' aborts the
        /// insert.
        /// </summary>
        private static void AsegurarCodigosProductos(IDbConnection conn, IDbTransaction tx)
        {
            // El trigger valida también las altas de implementaciones existentes: la
            // interfaz local ya comprueba antes de guardar, pero esta última barrera
            // protege a otras sucursales que usen bases SQLite heredadas.
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The update trigger fires only when clave or codigo_barras is in the SET list. It
                // skips a value that did not change (the SKU compared trimmed and
                // case-insensitive, the barcode exactly), and id <> OLD.id excludes the edited
                // row, so re-saving a product never clashes with itself.
                cmd.CommandText = @"
CREATE INDEX IF NOT EXISTS idx_productos_sku_normalizado ON productos(TRIM(clave) COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS idx_productos_barras_normalizado ON productos(TRIM(codigo_barras) COLLATE NOCASE);

CREATE TRIGGER IF NOT EXISTS trg_productos_identificadores_alta
BEFORE INSERT ON productos
BEGIN
    SELECT RAISE(ABORT, 'La clave / SKU coincide con un SKU o código de barras de otro producto.')
    WHERE NULLIF(TRIM(NEW.clave), '') IS NOT NULL AND EXISTS (
        SELECT 1 FROM productos
        WHERE TRIM(clave) COLLATE NOCASE = TRIM(NEW.clave)
           OR TRIM(codigo_barras) COLLATE NOCASE = TRIM(NEW.clave)
    );
    SELECT RAISE(ABORT, 'El código de barras coincide con la clave / SKU de otro producto.')
    WHERE NULLIF(TRIM(NEW.codigo_barras), '') IS NOT NULL AND EXISTS (
        SELECT 1 FROM productos WHERE TRIM(clave) COLLATE NOCASE = TRIM(NEW.codigo_barras)
    );
END;

CREATE TRIGGER IF NOT EXISTS trg_productos_identificadores_edicion
BEFORE UPDATE OF clave, codigo_barras ON productos
BEGIN
    SELECT RAISE(ABORT, 'La clave / SKU coincide con un SKU o código de barras de otro producto.')
    WHERE NULLIF(TRIM(NEW.clave), '') IS NOT NULL
      AND TRIM(NEW.clave) COLLATE NOCASE IS NOT TRIM(OLD.clave)
      AND EXISTS (
        SELECT 1 FROM productos WHERE id <> OLD.id
          AND (TRIM(clave) COLLATE NOCASE = TRIM(NEW.clave)
               OR TRIM(codigo_barras) COLLATE NOCASE = TRIM(NEW.clave))
    );
    SELECT RAISE(ABORT, 'El código de barras coincide con la clave / SKU de otro producto.')
    WHERE NULLIF(TRIM(NEW.codigo_barras), '') IS NOT NULL
      AND NEW.codigo_barras IS NOT OLD.codigo_barras
      AND EXISTS (
        SELECT 1 FROM productos
        WHERE id <> OLD.id AND TRIM(clave) COLLATE NOCASE = TRIM(NEW.codigo_barras)
    );
END;
";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// SQLite lets a UNIQUE index hold several NULLs, so products without a codigo_interno do
        /// not conflict with each other.
        /// </summary>
        private static void AsegurarIndicesUnicos(IDbConnection conn, IDbTransaction tx)
        {
            // La unicidad impide reutilizar códigos internos en productos distintos.
            Ejecutar(conn, "CREATE UNIQUE INDEX IF NOT EXISTS idx_productos_codigo_interno ON productos(codigo_interno)", tx);
        }

        /// <summary>Normaliza nombres snake_case de SQLite como Pascal/camel.</summary>
        public static void ConfigurarDapper()
        {
            // Later calls return here, leaving the static Dapper setting untouched.
            if (_dapperConfigured) return;
            DefaultTypeMap.MatchNamesWithUnderscores = true;
            _dapperConfigured = true;
        }

        private static void Ejecutar(IDbConnection conn, string sql, IDbTransaction tx = null)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        private static string LeerSchema(string file = "schema.sql")
        {
            var asm = typeof(DbInitializer).Assembly;
            // Example: for an assembly named X this looks for X.Database.schema.sql; a missing or
            // renamed embedded file fails with the full name that was searched.
            var resourceName = asm.GetName().Name + ".Database." + file;
            using (var stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream == null) throw new InvalidOperationException("No se encontró el recurso de esquema: " + resourceName);
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }
    }
}
