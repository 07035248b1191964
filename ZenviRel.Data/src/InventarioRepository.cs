/*
 * Applies signed stock changes to a product and, optionally, to one of its batches, and keeps a
 * log of them. AplicarMovimiento does everything in one transaction. It rereads the stock and
 * compares it with what the caller expected. It also keeps the product total non-negative and no
 * lower than the sum of its active batches. Then it updates the batch and the product and inserts
 * a movement row. That row's existencia_resultante is what balance reports later read as opening
 * stock. ListarPorProducto returns the most recent movements of one product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Data.Repositories
{
    public class InventarioRepository : RepositoryBase, IInventarioRepository
    {
        public InventarioRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// m.Cantidad is signed: positive adds stock and negative removes it. existenciaEsperada
        /// and loteEsperado are the values the caller saw, and any mismatch aborts the whole
        /// change. Returns the product's new total stock.
        /// </summary>
        public decimal AplicarMovimiento(InventarioMovimiento m, decimal? existenciaEsperada = null, Lote loteEsperado = null)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // Relee la existencia dentro de la misma transacción para no perder unidades
                // si dos operaciones ocurren casi al mismo tiempo.
                var actual = c.ExecuteScalar<decimal?>(
                    "SELECT existencia FROM productos WHERE id = @id AND activo = 1",
                    new { id = m.ProductoId }, tx);
                // Null here means the product is missing or inactive.
                if (actual == null)
                    throw new InvalidOperationException("El producto ya no está disponible.");
                // For example, if the caller saw 10 but the stock is now 8, nothing is written.
                if (existenciaEsperada.HasValue && actual.Value != existenciaEsperada.Value)
                    throw new InvalidOperationException("Cambió la existencia del producto. Cierra el ajuste y consulta el inventario actualizado.");

                // For example, stock 10 with Cantidad -4 gives 6, while Cantidad -12 would give -2
                // and is rejected.
                var resultante = actual.Value + m.Cantidad;
                if (resultante < 0)
                    throw new InvalidOperationException("La existencia no puede quedar en negativo.");

                // La suma de lotes no debe superar al total general, así que una salida
                // puede faltarle a la fila agregada: se cubre primero esa parte y el lote
                // seleccionado se mueve aparte.
                var lotes = c.Query<Lote>(
                    "SELECT id, codigo_lote, cantidad FROM lotes WHERE producto_id = @ProductoId AND activo = 1", new { m.ProductoId }, tx).AsList();
                // Batches with a negative quantity count as 0 toward the sum.
                var sumaLotes = lotes.Sum(l => Math.Max(0m, l.Cantidad));

                var referencia = m.Referencia;
                Lote loteDestino = null;
                decimal resultanteLote = 0m;
                if (loteEsperado != null)
                {
                    // The chosen batch must be one of this product's active batches and must still
                    // hold the quantity the caller saw.
                    loteDestino = lotes.Find(l => l.Id == loteEsperado.Id);
                    if (loteDestino == null || loteDestino.Cantidad != loteEsperado.Cantidad)
                        throw new InvalidOperationException("Cambió la existencia del lote. Cierra el ajuste y consulta el inventario actualizado.");
                    resultanteLote = loteDestino.Cantidad + m.Cantidad;
                    if (resultanteLote < 0)
                        throw new InvalidOperationException("La cantidad del lote no puede quedar en negativo.");
                    // Swaps the batch's old contribution for its new one. For example, batches of
                    // 5 and 3 sum to 8, and taking 2 from the 5 gives resultanteLote 3 and
                    // sumaLotes 8 + 3 - 5 = 6.
                    sumaLotes += resultanteLote - Math.Max(0m, loteDestino.Cantidad);
                    // Replaces the caller's reference with the batch id, plus its code when there
                    // is one.
                    referencia = "Lote #" + loteDestino.Id + (string.IsNullOrWhiteSpace(loteDestino.CodigoLote) ? "" : " · " + loteDestino.CodigoLote);
                }

                // For example, stock 10 with batches summing to 8 and Cantidad -4: with no batch
                // chosen, 6 < 8 is rejected. Choosing the batch of 5 lowers sumaLotes to 6 and
                // lets the change pass.
                if (resultante < sumaLotes)
                    throw new InvalidOperationException("La existencia general quedaría por debajo de sus lotes. Selecciona el lote que quieres ajustar o concilia las cantidades.");

                if (loteDestino != null)
                    c.Execute("UPDATE lotes SET cantidad = @cantidadLote WHERE id = @Id",
                        new { cantidadLote = resultanteLote, loteDestino.Id }, tx);

                c.Execute("UPDATE productos SET existencia = @resultante, fecha_modificacion = @f WHERE id = @id",
                    new { resultante, f = DateTime.Now, id = m.ProductoId }, tx);

                const string ins = @"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
 VALUES (@ProductoId, @Tipo, @Cantidad, @resultante, @Motivo, @Referencia, @UsuarioId, @Fecha)";
                // The movement keeps the signed quantity and the resulting total. A default Fecha
                // is replaced by the current time.
                c.Execute(ins, new
                {
                    m.ProductoId,
                    m.Tipo,
                    m.Cantidad,
                    resultante,
                    m.Motivo,
                    Referencia = referencia,
                    m.UsuarioId,
                    Fecha = m.Fecha == default ? DateTime.Now : m.Fecha
                }, tx);

                // Any exception before this point leaves the batch, the product and the log
                // unchanged.
                tx.Commit();
                return resultante;
            }
        }

        /// <summary>
        /// Returns at most limite movements, with the highest id first. The inner join drops
        /// movements whose product row no longer exists.
        /// </summary>
        public List<InventarioMovimiento> ListarPorProducto(int productoId, int limite)
        {
            using (var c = Open())
            {
                const string sql = @"SELECT im.id, im.producto_id, im.tipo, im.cantidad, im.existencia_resultante, im.motivo, im.referencia, im.usuario_id, im.fecha,
 p.nombre AS ProductoNombre
 FROM inventario_movimientos im JOIN productos p ON p.id = im.producto_id
 WHERE im.producto_id = @productoId ORDER BY im.id DESC LIMIT @limite";
                return c.Query<InventarioMovimiento>(sql, new { productoId, limite }).AsList();
            }
        }
    }
}
