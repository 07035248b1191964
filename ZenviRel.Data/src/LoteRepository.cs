/*
 * Reads and changes product lots, each with its own expiry date, quantity and cost, and each
 * method opens its own connection. Listing, discounting and re-entry all order lots the same way:
 * dated lots by earliest expiry first, undated lots last, ties broken by id. DescontarFefo walks
 * that order to take stock across lots inside one transaction. Reingresar puts stock back into the
 * first lot in that order, or creates an undated lot. Expiry dates are written as yyyy-MM-dd text,
 * and the expiry queries compare them as strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Data.Repositories
{
    /// <summary>
    /// Lotes de producto con caducidad y costo propios. Base de la regla FEFO
    /// (primero que caduca, primero que sale) y de la trazabilidad de caducidades.
    /// </summary>
    public class LoteRepository : RepositoryBase, ILoteRepository
    {
        /// <summary>
        /// Shared column list with the product name joined in as ProductoNombre; callers append
        /// their WHERE clause after the trailing space.
        /// </summary>
        private const string SelectBase =
            "SELECT l.id, l.producto_id, l.codigo_lote, l.fecha_caducidad, l.cantidad, l.costo, " +
            "l.activo, l.fecha_registro, p.nombre AS ProductoNombre " +
            "FROM lotes l JOIN productos p ON p.id = l.producto_id ";

        public LoteRepository(IDbConnectionFactory factory) : base(factory) { }

        public List<Lote> ListarPorProducto(int productoId, bool soloActivos)
        {
            // (fecha_caducidad IS NULL) is 0 for dated lots and 1 for undated ones, so a lot
            // expiring in March sorts before a lot with no date, and lots with the same date stay
            // in id order.
            var filtro = "WHERE l.producto_id = @productoId " + (soloActivos ? "AND l.activo = 1 " : "") +
                         "ORDER BY (l.fecha_caducidad IS NULL), l.fecha_caducidad ASC, l.id ASC";
            using (var c = Open())
                return c.Query<Lote>(SelectBase + filtro, new { productoId }).AsList();
        }

        public Lote ObtenerPorId(int id)
        {
            using (var c = Open())
                return c.QueryFirstOrDefault<Lote>(
                    "SELECT l.id, l.producto_id, l.codigo_lote, l.fecha_caducidad, l.cantidad, l.costo, " +
                    "l.activo, l.fecha_registro, p.nombre AS ProductoNombre " +
                    "FROM lotes l JOIN productos p ON p.id = l.producto_id WHERE l.id = @id", new { id });
        }

        /// <summary>
        /// Returns the new row id from last_insert_rowid in the same command; a null FechaCaducidad
        /// is stored as NULL and fecha_registro takes the current local time.
        /// </summary>
        public int Crear(Lote l)
        {
            using (var c = Open())
                return c.ExecuteScalar<int>(
                    "INSERT INTO lotes (producto_id, codigo_lote, fecha_caducidad, cantidad, costo, activo, fecha_registro) " +
                    "VALUES (@ProductoId, @CodigoLote, @Caducidad, @Cantidad, @Costo, @Activo, @Fecha); SELECT last_insert_rowid();",
                    new
                    {
                        l.ProductoId,
                        l.CodigoLote,
                        Caducidad = l.FechaCaducidad?.ToString("yyyy-MM-dd"),
                        l.Cantidad,
                        l.Costo,
                        Activo = l.Activo ? 1 : 0,
                        Fecha = DateTime.Now
                    });
        }

        /// <summary>
        /// Product and registration date keep their stored values; only code, expiry, quantity,
        /// cost and the active flag change.
        /// </summary>
        public void Actualizar(Lote l)
        {
            using (var c = Open())
                c.Execute(
                    "UPDATE lotes SET codigo_lote = @CodigoLote, fecha_caducidad = @Caducidad, cantidad = @Cantidad, costo = @Costo, activo = @Activo WHERE id = @Id",
                    new
                    {
                        l.CodigoLote,
                        Caducidad = l.FechaCaducidad?.ToString("yyyy-MM-dd"),
                        l.Cantidad,
                        l.Costo,
                        Activo = l.Activo ? 1 : 0,
                        l.Id
                    });
        }

        /// <summary>
        /// Marks the lot inactive instead of deleting the row, which drops it from the stock total,
        /// FEFO and the active-only listings.
        /// </summary>
        public void Eliminar(int id)
        {
            using (var c = Open())
                c.Execute("UPDATE lotes SET activo = 0 WHERE id = @id", new { id });
        }

        /// <summary>
        /// Sums only active lots; COALESCE makes a product with no active lots return 0 instead of
        /// NULL.
        /// </summary>
        public decimal ExistenciaTotal(int productoId)
        {
            using (var c = Open())
                return c.ExecuteScalar<decimal>(
                    "SELECT COALESCE(SUM(CAST(cantidad AS REAL)), 0) FROM lotes WHERE producto_id = @productoId AND activo = 1",
                    new { productoId });
        }

        public decimal DescontarFefo(int productoId, decimal cantidad)
        {
            // A request of zero or less changes nothing and reports 0 taken.
            if (cantidad <= 0) return 0m;
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // Lots already at zero are left out, and the read and every update share one
                // transaction, so the lot changes commit together or not at all.
                var rows = c.Query(
                    "SELECT id, CAST(cantidad AS REAL) AS cant FROM lotes " +
                    "WHERE producto_id = @productoId AND activo = 1 AND CAST(cantidad AS REAL) > 0 " +
                    "ORDER BY (fecha_caducidad IS NULL), fecha_caducidad ASC, id ASC",
                    new { productoId }, tx).ToList();

                decimal restante = cantidad;
                decimal descontado = 0m;
                foreach (var r in rows)
                {
                    // Example: a request of 5 against lots holding 3 and 4 in FEFO order sets the
                    // first to 0 and the second to 2, and returns 5. If the lots hold only 4 in
                    // total, every lot goes to 0 and 4 is returned, so the result can be less than
                    // the request.
                    if (restante <= 0) break;
                    // cant is read as REAL, so it arrives as a double and is converted to decimal
                    // here.
                    decimal disponible = (decimal)(double)r.cant;
                    decimal tomar = Math.Min(restante, disponible);
                    decimal nuevo = disponible - tomar;
                    c.Execute("UPDATE lotes SET cantidad = @nuevo WHERE id = @id",
                        new { nuevo, id = (long)r.id }, tx);
                    restante -= tomar;
                    descontado += tomar;
                }
                tx.Commit();
                return descontado;
            }
        }

        /// <summary>
        /// Adds stock back to the lot that sorts first in FEFO order, even when that lot is at
        /// zero; if the product has no active lot, a new one is created instead.
        /// </summary>
        public void Reingresar(int productoId, decimal cantidad)
        {
            if (cantidad <= 0) return;
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // With LIMIT 1 and a nullable scalar, the query yields null when no active lot
                // exists, which selects the insert branch.
                var loteId = c.ExecuteScalar<long?>(
                    "SELECT id FROM lotes WHERE producto_id = @productoId AND activo = 1 " +
                    "ORDER BY (fecha_caducidad IS NULL), fecha_caducidad ASC, id ASC LIMIT 1",
                    new { productoId }, tx);
                if (loteId.HasValue)
                {
                    c.Execute("UPDATE lotes SET cantidad = CAST(cantidad AS REAL) + @cantidad WHERE id = @id",
                        new { cantidad, id = loteId.Value }, tx);
                }
                else
                {
                    // El producto no tiene lotes activos: el reingreso crea un lote sin caducidad.
                    c.Execute(
                        "INSERT INTO lotes (producto_id, codigo_lote, fecha_caducidad, cantidad, costo, activo, fecha_registro) " +
                        "VALUES (@productoId, NULL, NULL, @cantidad, '0', 1, @fecha)",
                        new { productoId, cantidad, fecha = DateTime.Now }, tx);
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Lists active lots with stock whose expiry falls on or before today plus dias, soonest
        /// first.
        /// </summary>
        public List<Lote> ProximosACaducar(int dias)
        {
            var limite = DateTime.Today.AddDays(dias).ToString("yyyy-MM-dd");
            using (var c = Open())
                return c.Query<Lote>(
                    "SELECT l.id, l.producto_id, l.codigo_lote, l.fecha_caducidad, l.cantidad, l.costo, " +
                    "l.activo, l.fecha_registro, p.nombre AS ProductoNombre " +
                    "FROM lotes l JOIN productos p ON p.id = l.producto_id " +
                    "WHERE l.activo = 1 AND l.fecha_caducidad IS NOT NULL AND CAST(l.cantidad AS REAL) > 0 " +
                    "AND l.fecha_caducidad <= @limite ORDER BY l.fecha_caducidad ASC",
                    new { limite }).AsList();
        }

        /// <summary>
        /// Unlike ProximosACaducar, the comparison is strictly before today, so a lot expiring
        /// today is not listed yet.
        /// </summary>
        public List<Lote> Caducados()
        {
            var hoy = DateTime.Today.ToString("yyyy-MM-dd");
            using (var c = Open())
                return c.Query<Lote>(
                    "SELECT l.id, l.producto_id, l.codigo_lote, l.fecha_caducidad, l.cantidad, l.costo, " +
                    "l.activo, l.fecha_registro, p.nombre AS ProductoNombre " +
                    "FROM lotes l JOIN productos p ON p.id = l.producto_id " +
                    "WHERE l.activo = 1 AND l.fecha_caducidad IS NOT NULL AND CAST(l.cantidad AS REAL) > 0 " +
                    "AND l.fecha_caducidad < @hoy ORDER BY l.fecha_caducidad ASC",
                    new { hoy }).AsList();
        }
    }
}
