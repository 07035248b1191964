/*
 * Records stock losses against a single lot, either as waste or as a return to the supplier, and
 * lists them by date. Registrar reads the lot and the product's total stock and checks the
 * quantity against both. It then lowers each with guarded updates, writes a negative inventory
 * movement and inserts the loss row, all in one transaction so that a failure at any step leaves
 * nothing changed. Crear inserts a loss row as given, without touching stock. Dates are stored as
 * yyyy-MM-dd HH:mm:ss text, the same form Listar compares against.
 */
using System;
using System.Collections.Generic;
using Dapper;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Data.Repositories
{
    public class MermaRepository : RepositoryBase, IMermaRepository
    {
        public MermaRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Returns the saved Merma with its new id. Throws ArgumentException for a quantity of zero
        /// or less. Throws InvalidOperationException when the lot is missing or inactive, when the
        /// quantity exceeds the lot or the product stock, or when either row changed between the
        /// read and the update.
        /// </summary>
        public Merma Registrar(int loteId, decimal cantidad, string motivo, string tipo,
                               int? proveedorId, int usuarioId)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // The transaction is already open here; any exception leaves it uncommitted, and
                // disposal rolls it back.
                if (cantidad <= 0) throw new ArgumentException("La cantidad debe ser mayor a cero.");
                var lote = c.QueryFirstOrDefault<Lote>(
                    "SELECT l.*, p.nombre AS ProductoNombre FROM lotes l JOIN productos p ON p.id = l.producto_id WHERE l.id = @loteId",
                    new { loteId }, tx);
                if (lote == null) throw new InvalidOperationException("El lote no existe.");
                if (!lote.Activo) throw new InvalidOperationException("El lote está inactivo.");
                if (cantidad > lote.Cantidad) throw new InvalidOperationException("La cantidad supera la existencia del lote (" + lote.Cantidad.ToString("0.###") + ").");
                // La existencia del producto también debe alcanzar.
                var existenciaProducto = c.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id = @id", new { id = lote.ProductoId }, tx);
                if (cantidad > existenciaProducto) throw new InvalidOperationException("La cantidad supera la existencia del producto (" + existenciaProducto.ToString("0.###") + "). Revise el inventario y sus lotes.");
                // Any tipo other than exactly "canje" is stored as "merma", including null or a
                // different casing.
                tipo = (tipo == "canje") ? "canje" : "merma";

                var fecha = DateTime.Now;
                // Example: a lot at 10, a product at 25 and a cantidad of 4 give 6 for the lot and
                // 21 for the product, plus a movement of -4 with 21 as the resulting stock.
                var restanteLote = lote.Cantidad - cantidad;
                // Each update below matches only while the row still holds at least cantidad, so a
                // concurrent change that lowered the stock affects zero rows and throws instead of
                // writing a stale value.
                var restanteProducto = existenciaProducto - cantidad;
                // Solo se descuenta si el lote sigue activo y todavía alcanza.
                if (c.Execute("UPDATE lotes SET cantidad = @restanteLote WHERE id = @loteId AND producto_id = @productoId AND activo = 1 AND CAST(cantidad AS REAL) >= @cantidad",
                    new
                    {
                        restanteLote,
                        loteId,
                        productoId = lote.ProductoId,
                        cantidad
                    }, tx) != 1)
                    throw new InvalidOperationException("El lote cambió. Vuelva a consultar sus existencias.");
                // La existencia total del producto baja la misma cantidad.
                if (c.Execute("UPDATE productos SET existencia = @restanteProducto, fecha_modificacion = @fecha WHERE id = @id AND CAST(existencia AS REAL) >= @cantidad",
                    new
                    {
                        restanteProducto,
                        fecha,
                        id = lote.ProductoId,
                        cantidad
                    }, tx) != 1)
                    throw new InvalidOperationException("La existencia del producto cambió. Vuelva a consultar el inventario.");
                // A blank motivo gives the movement a default text chosen by tipo, while the Merma
                // row keeps the motivo as passed; the reference carries the lot code.
                c.Execute(
                    "INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha) " +
                    "VALUES (@ProductoId, @tipo, @delta, @restanteProducto, @motivoMovimiento, @referencia, @usuarioId, @fecha)",
                    new
                    {
                        lote.ProductoId,
                        tipo,
                        delta = -cantidad,
                        restanteProducto,
                        motivoMovimiento = string.IsNullOrWhiteSpace(motivo) ? (tipo == "canje" ? "Canje a proveedor" : "Merma") : motivo,
                        referencia = "lote " + lote.CodigoLote, usuarioId,
                        fecha
                    }, tx);

                // Costo is copied from the lot, not taken from the caller.
                var m = new Merma
                {
                    Fecha = fecha,
                    ProductoId = lote.ProductoId,
                    LoteId = loteId,
                    CodigoLote = lote.CodigoLote,
                    Cantidad = cantidad,
                    Costo = lote.Costo,
                    Motivo = motivo,
                    Tipo = tipo,
                    ProveedorId = proveedorId,
                    UsuarioId = usuarioId,
                    ProductoNombre = lote.ProductoNombre
                };
                // The returned object keeps the DateTime, while the row stores it formatted as
                // text.
                m.Id = c.ExecuteScalar<int>(
                    "INSERT INTO mermas (fecha, producto_id, lote_id, codigo_lote, cantidad, costo, motivo, tipo, proveedor_id, usuario_id) " +
                    "VALUES (@fecha, @ProductoId, @LoteId, @CodigoLote, @Cantidad, @Costo, @Motivo, @Tipo, @ProveedorId, @UsuarioId); SELECT last_insert_rowid();",
                    new
                    {
                        fecha = fecha.ToString("yyyy-MM-dd HH:mm:ss"),
                        m.ProductoId,
                        m.LoteId,
                        m.CodigoLote,
                        m.Cantidad,
                        m.Costo,
                        m.Motivo,
                        m.Tipo,
                        m.ProveedorId,
                        m.UsuarioId
                    }, tx);
                tx.Commit();
                return m;
            }
        }

        /// <summary>
        /// Inserts the row only; no lot, product or movement changes. A default Fecha is replaced
        /// with the current local time.
        /// </summary>
        public int Crear(Merma m)
        {
            using (var c = Open())
                return c.ExecuteScalar<int>(
                    "INSERT INTO mermas (fecha, producto_id, lote_id, codigo_lote, cantidad, costo, motivo, tipo, proveedor_id, usuario_id) " +
                    "VALUES (@Fecha, @ProductoId, @LoteId, @CodigoLote, @Cantidad, @Costo, @Motivo, @Tipo, @ProveedorId, @UsuarioId); SELECT last_insert_rowid();",
                    new
                    {
                        Fecha = (m.Fecha == default(DateTime) ? DateTime.Now : m.Fecha).ToString("yyyy-MM-dd HH:mm:ss"),
                        m.ProductoId,
                        m.LoteId,
                        m.CodigoLote,
                        m.Cantidad,
                        m.Costo,
                        m.Motivo,
                        m.Tipo,
                        m.ProveedorId,
                        m.UsuarioId
                    });
        }

        /// <summary>
        /// Both bounds are inclusive and compared as formatted text, so a hasta at midnight leaves
        /// out entries later that day. Losses with no supplier still appear through the LEFT JOIN
        /// with a null ProveedorNombre, and the newest come first.
        /// </summary>
        public List<Merma> Listar(DateTime desde, DateTime hasta)
        {
            using (var c = Open())
                return c.Query<Merma>(
                    "SELECT m.id, m.fecha, m.producto_id, m.lote_id, m.codigo_lote, m.cantidad, m.costo, " +
                    "m.motivo, m.tipo, m.proveedor_id, m.usuario_id, p.nombre AS ProductoNombre, pr.nombre AS ProveedorNombre " +
                    "FROM mermas m JOIN productos p ON p.id = m.producto_id " +
                    "LEFT JOIN proveedores pr ON pr.id = m.proveedor_id " +
                    "WHERE m.fecha >= @desde AND m.fecha <= @hasta ORDER BY m.fecha DESC, m.id DESC",
                    new
                    {
                        desde = desde.ToString("yyyy-MM-dd HH:mm:ss"),
                        hasta = hasta.ToString("yyyy-MM-dd HH:mm:ss")
                    }).AsList();
        }
    }
}
