/*
 * Records supplier purchases and their effect on stock. Registrar opens a transaction and passes
 * it to a static core. For each line, the core writes the detail, raises the product's existencia,
 * optionally replaces its cost, logs an inventory movement and, when batch data is present,
 * creates a lot. Nothing is kept unless the final commit runs.
 */
using System;
using System.Collections.Generic;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;
using Dapper;
using System.Data;

namespace ZenviRel.Data.Repositories
{
    public class CompraRepository : RepositoryBase, ICompraRepository
    {
        public CompraRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// One ahora timestamp is shared by the header, product updates, movements and lots. Id and
        /// Fecha are set on the passed object only after Commit. If the core throws, the
        /// transaction ends uncommitted and the object stays unchanged.
        /// </summary>
        public Compra Registrar(Compra compra, bool actualizarCosto)
        {
            using (var connection = Open())
            using (var tx = connection.BeginTransaction())
            {
                DateTime ahora = DateTime.Now;
                int compraId = Registrar(connection, tx, compra, actualizarCosto, ahora);
                tx.Commit();
                compra.Id = compraId;
                compra.Fecha = ahora;
                return compra;
            }
        }

        // Núcleo transaccional reutilizable (recibe la conexión y transacción de quien lo llame).
        internal static int Registrar(System.Data.IDbConnection c, IDbTransaction tx, Compra compra, bool actualizarCosto, DateTime ahora)
        {
            // Every command passes tx, so all inserts and updates commit or roll back with the
            // caller's transaction.
            int compraId = c.ExecuteScalar<int>(@"INSERT INTO compras (proveedor_id, fecha, total, usuario_id, nota) VALUES (@ProveedorId, @ahora, @Total, @UsuarioId, @Nota); SELECT last_insert_rowid();", new { compra.ProveedorId, ahora, compra.Total, compra.UsuarioId, compra.Nota }, tx);

            foreach (var d in compra.Detalles)
            {
                c.Execute(@"INSERT INTO detalle_compras (compra_id, producto_id, cantidad, costo_unitario, subtotal) VALUES (@compraId, @ProductoId, @Cantidad, @CostoUnitario, @Subtotal)", new { compraId, d.ProductoId, d.Cantidad, d.CostoUnitario, d.Subtotal }, tx);

                // Stock is read and then written inside the same transaction. For example,
                // existencia 10 plus Cantidad 5 gives nueva 15, which goes to the product and to
                // the movement's existencia_resultante, with referencia "Compra #" and the new id.
                decimal existencia = c.ExecuteScalar<decimal>("SELECT CAST(existencia AS REAL) FROM productos WHERE id = @id", new { id = d.ProductoId }, tx);
                decimal nueva = existencia + d.Cantidad;
                if (actualizarCosto)
                    c.Execute(@"UPDATE productos SET existencia = @nueva, costo = @costo, fecha_modificacion = @ahora WHERE id = @id", new { nueva, costo = d.CostoUnitario, ahora, id = d.ProductoId }, tx);
                else
                    c.Execute(@"UPDATE productos SET existencia = @nueva, fecha_modificacion = @ahora WHERE id = @id", new { nueva, ahora, id = d.ProductoId }, tx);

                c.Execute(@"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha) VALUES (@id, 'compra', @cantidad, @nueva, 'Compra', @ref, @usuarioId, @ahora)", new { id = d.ProductoId, cantidad = d.Cantidad, nueva, @ref = "Compra #" + compraId, usuarioId = compra.UsuarioId, ahora }, tx);

                // A lot is created only when the line has a non-blank lot code or an expiry date.
                // The expiry is stored as "yyyy-MM-dd" text or null.
                if (!string.IsNullOrWhiteSpace(d.CodigoLote) || d.FechaCaducidad.HasValue)
                    c.Execute(@"INSERT INTO lotes (producto_id, codigo_lote, fecha_caducidad, cantidad, costo, activo, fecha_registro) VALUES (@ProductoId, @CodigoLote, @caducidad, @Cantidad, @CostoUnitario, 1, @ahora)", new { d.ProductoId, d.CodigoLote, d.Cantidad, d.CostoUnitario, caducidad = d.FechaCaducidad.HasValue ? d.FechaCaducidad.Value.ToString("yyyy-MM-dd") : (string)null, ahora }, tx);
            }
            return compraId;
        }

        public Compra ObtenerPorId(int id)
        {
            using (var connection = Open())
            {
                // The LEFT JOINs keep a purchase whose supplier or user row is missing, with null
                // names. The detail query uses an inner join, so lines whose product row is
                // missing are dropped.
                Compra c = connection.QueryFirstOrDefault<Compra>(@"SELECT co.id, co.proveedor_id, co.fecha, co.total, co.usuario_id, co.nota, p.nombre AS ProveedorNombre, u.nombre AS UsuarioNombre FROM compras co LEFT JOIN proveedores p ON p.id = co.proveedor_id LEFT JOIN usuarios u ON u.id = co.usuario_id WHERE co.id = @id", new { id });
                if (c == null) return null;
                c.Detalles = connection.Query<DetalleCompra>(@"SELECT dc.id, dc.compra_id, dc.producto_id, dc.cantidad, dc.costo_unitario, dc.subtotal, pr.nombre AS ProductoNombre FROM detalle_compras dc JOIN productos pr ON pr.id = dc.producto_id WHERE dc.compra_id = @id", new { id }).AsList();
                return c;
            }
        }

        public List<Compra> Listar(DateTime desde, DateTime hasta, int? proveedorId)
        {
            // The supplier filter is appended only when proveedorId has a value. The parameter is
            // passed either way.
            string filtro = proveedorId.HasValue ? "AND co.proveedor_id = @proveedorId " : "";
            string sql = @"SELECT co.id, co.proveedor_id, co.fecha, co.total, co.usuario_id, co.nota, p.nombre AS ProveedorNombre, u.nombre AS UsuarioNombre FROM compras co LEFT JOIN proveedores p ON p.id = co.proveedor_id LEFT JOIN usuarios u ON u.id = co.usuario_id WHERE co.fecha BETWEEN @desde AND @hasta " + filtro + "ORDER BY co.id DESC";
            using (var c = Open()) return c.Query<Compra>(sql, new { desde, hasta, proveedorId }).AsList();
        }
    }
}
