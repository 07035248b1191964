/*
 * Reads and writes rows of the productos table through Dapper, each method opening its own
 * connection from the base class and disposing it when done. Reads share SelectBase, so every
 * lookup returns the same Producto shape with its category name. Lookups by code, key, GTIN and
 * search see only active rows, ObtenerInactivoPorCodigo sees only inactive ones, and ObtenerPorId
 * sees both. Eliminar only clears the active flag, and Reactivar sets it again after re-checking
 * the row and auditing the change in one transaction. Crear and Actualizar fill in the same
 * defaults for blank unit, control group, pieces per box and the two code fields.
 */
using System;
using System.Collections.Generic;
using Dapper;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Data.Repositories
{
    /// <summary>
    /// Holds no state beyond the connection factory passed to the base class, so calls do not
    /// depend on each other's order and no connection outlives a call.
    /// </summary>
    public class ProductoRepository : RepositoryBase, IProductoRepository
    {
        /// <summary>
        /// The trailing space lets callers append WHERE or ORDER BY text directly. The LEFT JOIN
        /// keeps products whose category is missing, with CategoriaNombre null, and the AS aliases
        /// give names to columns whose property names differ from the column names.
        /// </summary>
        private const string SelectBase =
            @"SELECT p.id, p.codigo_barras, p.clave, p.nombre, p.categoria_id, p.costo, p.precio_venta,
                     p.precio_mayoreo, p.existencia, p.stock_minimo, p.unidad, p.imagen_path, p.activo,
                     p.fecha_creacion, p.fecha_modificacion,
                     p.sustancia_activa, p.laboratorio, p.presentacion, p.concentracion,
                     p.registro_sanitario, p.requiere_receta, p.grupo_control, p.fraccionable, p.piezas_por_caja,
                     p.iva_tasa, p.clave_prod_serv AS ClaveProdServ,
                     p.clave_unidad AS ClaveUnidad, p.objeto_imp AS ObjetoImp,
                     c.nombre AS CategoriaNombre
              FROM productos p
              LEFT JOIN categorias c ON c.id = p.categoria_id ";

        public ProductoRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// No activo filter, so inactive products are returned too; gives null when the id does not
        /// exist.
        /// </summary>
        public Producto ObtenerPorId(int id)
        {
            using (var cn = Open())
                return cn.QueryFirstOrDefault<Producto>(SelectBase + "WHERE p.id = @id", new { id });
        }

        /// <summary>
        /// Only active rows match; if none does the result is null.
        /// </summary>
        public Producto ObtenerPorCodigo(string codigoBarras)
        {
            using (var cn = Open())
                return cn.QueryFirstOrDefault<Producto>(
                    SelectBase + "WHERE p.codigo_barras = @codigoBarras AND p.activo = 1",
                    new { codigoBarras });
        }

        /// <summary>
        /// Blank input returns null without a query. Worked example, input "00012345678905": full
        /// code, trimmed "12345678905", last 13 "0012345678905" (trimmed again "12345678905") and
        /// last 12 "012345678905", so the set holds four distinct candidates.
        /// </summary>
        public Producto ObtenerPorGtin(string gtin)
        {
            if (string.IsNullOrWhiteSpace(gtin)) return null;
            gtin = gtin.Trim();

            // Búsqueda tolerante a relleno y largo de GTIN: se prueban la lectura
            // completa, la versión sin ceros de relleno y los dígitos finales
            // (GTIN-14/13/12 <-> EAN-13/UPC-A).
            var aliases = new HashSet<string>();
            aliases.Add(gtin);
            aliases.Add(gtin.TrimStart('0'));
            if (gtin.Length >= 13)
            {
                var ultimos13 = gtin.Substring(gtin.Length - 13);
                aliases.Add(ultimos13);
                aliases.Add(ultimos13.TrimStart('0'));
            }
            if (gtin.Length >= 12)
            {
                var ultimos12 = gtin.Substring(gtin.Length - 12);
                aliases.Add(ultimos12);
                aliases.Add(ultimos12.TrimStart('0'));
            }
            // Drops empty candidates so only non-empty strings reach the IN list; the HashSet has
            // already removed duplicates.
            aliases.RemoveWhere(string.IsNullOrEmpty);

            // Dapper expands the list into one parameter per candidate. With no ORDER BY, if
            // several active products match different candidates, whichever row comes first is
            // returned.
            using (var cn = Open())
                return cn.QueryFirstOrDefault<Producto>(
                    SelectBase + "WHERE p.activo = 1 AND p.codigo_barras IN @set",
                    new { set = new List<string>(aliases) });
        }

        /// <summary>
        /// Mirror of ObtenerPorCodigo for inactive rows only, giving a soft-deleted product that
        /// can be passed to Reactivar.
        /// </summary>
        public Producto ObtenerInactivoPorCodigo(string codigoBarras)
        {
            using (var cn = Open())
                return cn.QueryFirstOrDefault<Producto>(
                    SelectBase + "WHERE p.codigo_barras = @codigoBarras AND p.activo = 0",
                    new { codigoBarras });
        }

        public Producto ObtenerPorClave(string clave)
        {
            using (var cn = Open())
                return cn.QueryFirstOrDefault<Producto>(
                    SelectBase + "WHERE p.clave = @clave AND p.activo = 1", new { clave });
        }

        /// <summary>
        /// A row matches when barcode or key equals the term exactly, or when the term appears
        /// anywhere in name, barcode, key or active substance. For term "ibu" the pattern is
        /// "%ibu%". Results are active only, ordered by name, and cut to limite rows.
        /// </summary>
        public List<Producto> Buscar(string termino, int limite)
        {
            var like = "%" + termino + "%";
            using (var cn = Open())
                return cn.Query<Producto>(
                    SelectBase + @"WHERE p.activo = 1
                                     AND (p.codigo_barras = @exacto OR p.clave = @exacto
                                          OR p.nombre LIKE @like OR p.codigo_barras LIKE @like
                                          OR p.clave LIKE @like OR p.sustancia_activa LIKE @like)
                                   ORDER BY p.nombre
                                   LIMIT @limite",
                    new { exacto = termino, like = like, limite }).AsList();
        }

        /// <summary>
        /// With soloActivos false the WHERE is empty and inactive products are listed as well.
        /// </summary>
        public List<Producto> Listar(bool soloActivos)
        {
            var where = soloActivos ? "WHERE p.activo = 1 " : "";
            using (var cn = Open())
                return cn.Query<Producto>(SelectBase + where + "ORDER BY p.nombre").AsList();
        }

        /// <summary>
        /// Returns other active products whose active substance equals the given product's,
        /// ignoring letter case, cheapest first. The product itself is excluded, and it need not be
        /// active. If its substance is null the subquery yields null, nothing compares equal, and
        /// the list is empty.
        /// </summary>
        public List<Producto> Equivalentes(int productoId)
        {
            using (var cn = Open())
                return cn.Query<Producto>(
                    SelectBase + @"WHERE p.activo = 1 AND p.id <> @productoId
                                      AND p.sustancia_activa IS NOT NULL AND p.sustancia_activa <> ''
                                      AND LOWER(p.sustancia_activa) = (SELECT LOWER(sustancia_activa) FROM productos WHERE id = @productoId)
                                   ORDER BY p.precio_venta ASC",
                    new { productoId }).AsList();
        }

        /// <summary>
        /// Both sides are cast to REAL so the comparison is numeric whatever type the stored values
        /// have. Existencia 3 with minimum 5 is listed, and so is 5 with 5.
        /// </summary>
        public List<Producto> ListarBajoStock()
        {
            using (var cn = Open())
                return cn.Query<Producto>(
                    SelectBase + "WHERE p.activo = 1 AND CAST(p.existencia AS REAL) <= CAST(p.stock_minimo AS REAL) ORDER BY p.nombre")
                    .AsList();
        }

        /// <summary>
        /// For each active product, sums the quantities sold on completed sales dated on or after
        /// desde; COALESCE turns a product with no such sales into 0 instead of null.
        /// </summary>
        public List<SugerenciaCompra> DatosSugerido(DateTime desde)
        {
            var lista = new List<SugerenciaCompra>();
            using (var cn = Open())
            {
                // desde is passed as formatted text, so the date filter is a text comparison that
                // orders correctly only against fechas stored in the same layout.
                var filas = cn.Query(
                    @"SELECT p.id AS ProductoId, p.codigo_barras AS Codigo, p.nombre AS Nombre,
                             CAST(p.existencia AS REAL) AS Existencia, CAST(p.stock_minimo AS REAL) AS StockMinimo,
                             COALESCE((SELECT SUM(CAST(dv.cantidad AS REAL)) FROM detalle_ventas dv
                                       JOIN ventas v ON v.id = dv.venta_id
                                       WHERE dv.producto_id = p.id AND v.estado = 'completada'
                                         AND v.fecha >= @desde), 0) AS VendidoPeriodo
                      FROM productos p WHERE p.activo = 1 ORDER BY p.nombre",
                    new { desde = desde.ToString("yyyy-MM-dd HH:mm:ss") });
                foreach (var f in filas)
                {
                    // Rows come back as dynamic objects, read here by column name. Convert handles
                    // whatever numeric type the driver boxes, and as string leaves a null code or
                    // name as null.
                    IDictionary<string, object> d = f;
                    lista.Add(new SugerenciaCompra
                    {
                        ProductoId = Convert.ToInt32(d["ProductoId"]),
                        Codigo = d["Codigo"] as string,
                        Nombre = d["Nombre"] as string,
                        Existencia = Convert.ToDecimal(d["Existencia"]),
                        StockMinimo = Convert.ToDecimal(d["StockMinimo"]),
                        VendidoPeriodo = Convert.ToDecimal(d["VendidoPeriodo"])
                    });
                }
            }
            return lista;
        }

        /// <summary>
        /// Counts active and inactive rows alike. idExcluir lets an edit ignore the product's own
        /// row. Blank codes are never reported as taken.
        /// </summary>
        public bool ExisteCodigo(string codigoBarras, int idExcluir)
        {
            if (string.IsNullOrWhiteSpace(codigoBarras)) return false;
            using (var cn = Open())
                return cn.ExecuteScalar<int>(
                    "SELECT COUNT(1) FROM productos WHERE codigo_barras = @codigoBarras AND id <> @idExcluir",
                    new { codigoBarras, idExcluir }) > 0;
        }

        /// <summary>
        /// Inserts the product and returns its new id from last_insert_rowid() on the same
        /// connection. Both date columns get the same timestamp. Booleans are stored as 1 or 0,
        /// blank text fields get fixed defaults, and a PiezasPorCaja of 0 or -3 is stored as 1.
        /// </summary>
        public int Crear(Producto p)
        {
            using (var cn = Open())
                return cn.ExecuteScalar<int>(
                    @"INSERT INTO productos
                        (codigo_barras, clave, nombre, categoria_id, costo, precio_venta, precio_mayoreo,
                         existencia, stock_minimo, unidad, imagen_path, activo,
                         fecha_creacion, fecha_modificacion,
                         sustancia_activa, laboratorio, presentacion, concentracion,
                         registro_sanitario, requiere_receta, grupo_control, fraccionable, piezas_por_caja,
                         iva_tasa, clave_prod_serv, clave_unidad, objeto_imp)
                      VALUES
                        (@CodigoBarras, @Clave, @Nombre, @CategoriaId, @Costo, @PrecioVenta, @PrecioMayoreo,
                         @Existencia, @StockMinimo, @Unidad, @ImagenPath, @Activo, @Fecha, @Fecha,
                         @SustanciaActiva, @Laboratorio, @Presentacion, @Concentracion,
                         @RegistroSanitario, @RequiereReceta, @GrupoControl, @Fraccionable, @PiezasPorCaja,
                         @IvaTasa, @ClaveProdServ, @ClaveUnidad, @ObjetoImp);
                     SELECT last_insert_rowid();",
                    new
                    {
                        p.CodigoBarras,
                        p.Clave,
                        p.Nombre,
                        p.CategoriaId,
                        p.Costo,
                        p.PrecioVenta,
                        p.PrecioMayoreo,
                        p.Existencia,
                        p.StockMinimo,
                        Unidad = string.IsNullOrEmpty(p.Unidad) ? "pieza" : p.Unidad,
                        p.ImagenPath,
                        Activo = p.Activo ? 1 : 0,
                        Fecha = DateTime.Now,
                        p.SustanciaActiva,
                        p.Laboratorio,
                        p.Presentacion,
                        p.Concentracion,
                        p.RegistroSanitario,
                        RequiereReceta = p.RequiereReceta ? 1 : 0,
                        GrupoControl = string.IsNullOrEmpty(p.GrupoControl) ? "libre" : p.GrupoControl,
                        Fraccionable = p.Fraccionable ? 1 : 0,
                        PiezasPorCaja = p.PiezasPorCaja <= 0 ? 1m : p.PiezasPorCaja,
                        p.IvaTasa,
                        p.ClaveProdServ,
                        ClaveUnidad = string.IsNullOrEmpty(p.ClaveUnidad) ? "H87" : p.ClaveUnidad,
                        ObjetoImp = string.IsNullOrEmpty(p.ObjetoImp) ? "02" : p.ObjetoImp
                    });
        }

        /// <summary>
        /// Writes every editable column of row Id with the same defaults as Crear, but leaves
        /// existencia and fecha_creacion untouched, so this method never changes stock. If no row
        /// has that Id, nothing happens and no error is raised.
        /// </summary>
        public void Actualizar(Producto p)
        {
            using (var cn = Open())
                cn.Execute(
                    @"UPDATE productos
                      SET codigo_barras = @CodigoBarras, clave = @Clave, nombre = @Nombre,
                          categoria_id = @CategoriaId, costo = @Costo, precio_venta = @PrecioVenta,
                          precio_mayoreo = @PrecioMayoreo,
                          stock_minimo = @StockMinimo, unidad = @Unidad,
                          imagen_path = @ImagenPath,
                          activo = @Activo, fecha_modificacion = @Fecha,
                          sustancia_activa = @SustanciaActiva, laboratorio = @Laboratorio,
                          presentacion = @Presentacion, concentracion = @Concentracion,
                          registro_sanitario = @RegistroSanitario, requiere_receta = @RequiereReceta,
                          grupo_control = @GrupoControl, fraccionable = @Fraccionable, piezas_por_caja = @PiezasPorCaja,
                          iva_tasa = @IvaTasa, clave_prod_serv = @ClaveProdServ,
                          clave_unidad = @ClaveUnidad, objeto_imp = @ObjetoImp
                      WHERE id = @Id",
                    new
                    {
                        p.CodigoBarras,
                        p.Clave,
                        p.Nombre,
                        p.CategoriaId,
                        p.Costo,
                        p.PrecioVenta,
                        p.PrecioMayoreo,
                        p.StockMinimo,
                        Unidad = string.IsNullOrEmpty(p.Unidad) ? "pieza" : p.Unidad,
                        p.ImagenPath,
                        Activo = p.Activo ? 1 : 0,
                        Fecha = DateTime.Now,
                        p.SustanciaActiva,
                        p.Laboratorio,
                        p.Presentacion,
                        p.Concentracion,
                        p.RegistroSanitario,
                        RequiereReceta = p.RequiereReceta ? 1 : 0,
                        GrupoControl = string.IsNullOrEmpty(p.GrupoControl) ? "libre" : p.GrupoControl,
                        Fraccionable = p.Fraccionable ? 1 : 0,
                        PiezasPorCaja = p.PiezasPorCaja <= 0 ? 1m : p.PiezasPorCaja,
                        p.IvaTasa,
                        p.ClaveProdServ,
                        ClaveUnidad = string.IsNullOrEmpty(p.ClaveUnidad) ? "H87" : p.ClaveUnidad,
                        ObjetoImp = string.IsNullOrEmpty(p.ObjetoImp) ? "02" : p.ObjetoImp
                        ,
                        p.Id
                    });
        }

        /// <summary>
        /// Soft delete: the row stays, so its code is still counted by ExisteCodigo and can be
        /// found by ObtenerInactivoPorCodigo.
        /// </summary>
        public void Eliminar(int id)
        {
            using (var cn = Open())
                cn.Execute("UPDATE productos SET activo = 0, fecha_modificacion = @f WHERE id = @id",
                           new { id, f = DateTime.Now });
        }

        /// <summary>
        /// The caller passes the code and modification time it saw. Inside one transaction the row
        /// is re-read and must still exist, be inactive, have exactly that code and exactly that
        /// timestamp, or the call throws. The UPDATE repeats the code and inactive checks and must
        /// touch exactly one row. The audit insert runs in the same transaction, so any throw
        /// before Commit leaves nothing applied.
        /// </summary>
        public void Reactivar(int id, string codigoEsperado, DateTime fechaModificacionEsperada, int usuarioId)
        {
            using (var cn = Open())
            using (var tx = cn.BeginTransaction())
            {
                var actual = cn.QueryFirstOrDefault<Producto>(
                    SelectBase + "WHERE p.id = @id", new { id }, tx);
                if (actual == null
                    || actual.Activo
                    || !string.Equals(actual.CodigoBarras, codigoEsperado, StringComparison.Ordinal)
                    || actual.FechaModificacion != fechaModificacionEsperada)
                    throw new InvalidOperationException("La ficha cambió o ya está activa. Cierre y vuelva a revisar el código antes de reactivar.");
                // Guards on codigo_barras and activo a second time, so the row changes only if it
                // still matches what was checked.
                var filas = cn.Execute(
                    @"UPDATE productos
                      SET activo = 1, fecha_modificacion = @fecha
                      WHERE id = @id AND codigo_barras = @codigoEsperado AND activo = 0",
                    new { id, codigoEsperado, fecha = DateTime.Now }, tx);
                if (filas != 1)
                    throw new InvalidOperationException("No se pudo reactivar la ficha confirmada.");
                // The audit text is built from the row as read before the update. The id is stored
                // as text and the local machine name identifies the workstation.
                cn.Execute(
                    @"INSERT INTO auditoria (usuario_id, accion, entidad, entidad_id, detalle, fecha, equipo)
                      VALUES (@usuarioId, 'producto.reactivar', 'productos', @entidadId, @detalle, @fecha, @equipo)",
                    new
                    {
                        usuarioId,
                        entidadId = id.ToString(),
                        detalle = "Reactivación de ficha original: " + actual.Nombre + " | " + actual.Concentracion + " | " + actual.Presentacion + " | Código: " + actual.CodigoBarras + ". Sin cambios de ficha ni inventario.",
                        fecha = DateTime.Now,
                        equipo = Environment.MachineName
                    }, tx);
                // Only here do the flag change and its audit row become visible together.
                tx.Commit();
            }
        }
    }
}
