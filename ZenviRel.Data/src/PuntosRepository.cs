/*
 * Keeps a ledger of customer points in cliente_puntos, where each row holds a positive amount and
 * its tipo gives the sign. Balances are not stored; they are summed from the ledger each time with
 * SaldoSql. Registrar validates a movement, then checks the balance and duplicate sales, inserts
 * the row and reads the new balance, all in one transaction. Reversing a sale does not delete
 * rows; it appends compensating revierte rows. The internal static helpers take the caller's
 * connection and transaction, so they can run inside a transaction that is already open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Data.Repositories
{
    public class PuntosRepository : RepositoryBase, IPuntosRepository
    {
        /// <summary>
        /// Rows of type acumula and revierte_canje add, rows of type canje and revierte_acumula
        /// subtract, and any other tipo counts as 0. For example, acumula 100, canje 30 and
        /// revierte_canje 30 give 100 - 30 + 30 = 100. With no rows, COALESCE returns 0. Because of
        /// the REAL cast, callers read a double and convert it to decimal.
        /// </summary>
        internal const string SaldoSql =
            "COALESCE(SUM(CASE WHEN tipo IN ('acumula', 'revierte_canje') THEN CAST(puntos AS REAL) " +
            "WHEN tipo IN ('canje', 'revierte_acumula') THEN -CAST(puntos AS REAL) ELSE 0 END), 0)";

        public PuntosRepository(IDbConnectionFactory factory) : base(factory) { }

        public decimal Registrar(MovimientoPuntos m)
        {
            if (m == null || m.ClienteId <= 0 || m.Puntos <= 0)
            {
                throw new ArgumentException("El movimiento de puntos no es válido.");
            }
            // Callers may register only acumula and canje. The revierte types are written only by
            // RevertirVentaEnTransaccion.
            if (m.Tipo != "acumula" && m.Tipo != "canje")
            {
                throw new ArgumentException("El tipo de movimiento de puntos no es válido.");
            }

            using (IDbConnection c = Open())
            using (IDbTransaction tx = c.BeginTransaction())
            {
                if (m.Tipo == "canje")
                {
                    // The balance is read inside the transaction before the insert. If the balance
                    // is 50, redeeming 60 throws but redeeming 50 is allowed. On a throw, the
                    // transaction is disposed without Commit.
                    decimal saldoInicio = SaldoEnTransaccion(c, tx, m.ClienteId);
                    if (m.Puntos > saldoInicio)
                    {
                        throw new InvalidOperationException(
                            "El cliente sólo tiene " + saldoInicio.ToString("0.##") +
                            " puntos disponibles.");
                    }
                }

                // Each sale may hold at most one row per type. Reversal rows do not remove the
                // original, so registering acumula again for a reversed sale still throws.
                // Movements without a VentaId skip this check.
                if (m.VentaId.HasValue &&
                    c.ExecuteScalar<int>(
                        "SELECT COUNT(*) FROM cliente_puntos WHERE venta_id = @ventaId AND tipo = @tipo",
                        new { ventaId = m.VentaId.Value, tipo = m.Tipo }, tx) > 0)
                {
                    throw new InvalidOperationException(
                        "Los puntos de esta venta ya fueron registrados.");
                }

                c.Execute(
                    "INSERT INTO cliente_puntos (cliente_id, venta_id, tipo, puntos, valor_pesos, usuario_id, fecha) " +
                    "VALUES (@ClienteId, @VentaId, @Tipo, @Puntos, @ValorPesos, @UsuarioId, @Fecha)",
                    new
                    {
                        m.ClienteId,
                        m.VentaId,
                        m.Tipo,
                        m.Puntos,
                        m.ValorPesos,
                        m.UsuarioId,
                        Fecha = (m.Fecha == new DateTime()
                            ? DateTime.Now : m.Fecha).ToString("yyyy-MM-dd HH:mm:ss")
                    }, tx);

                // Reading the balance within the same transaction includes the row just inserted.
                decimal saldo = SaldoEnTransaccion(c, tx, m.ClienteId);
                tx.Commit();
                return saldo;
            }
        }

        /// <summary>
        /// Using the caller's transaction means the sum includes rows that have been written but
        /// not yet committed.
        /// </summary>
        internal static decimal SaldoEnTransaccion(IDbConnection c, IDbTransaction tx, int clienteId)
        {
            return (decimal)c.ExecuteScalar<double>(
                "SELECT " + SaldoSql + " FROM cliente_puntos WHERE cliente_id = @clienteId",
                new { clienteId }, tx);
        }

        public decimal Saldo(int clienteId)
        {
            using (IDbConnection c = Open())
                return (decimal)c.ExecuteScalar<double>(
                    "SELECT " + SaldoSql + " FROM cliente_puntos WHERE cliente_id = @clienteId",
                    new { clienteId });
        }

        /// <summary>
        /// The LEFT JOIN keeps rows that have no matching sale; their Folio is null. Within the
        /// same second, a higher id sorts first.
        /// </summary>
        public List<MovimientoPuntos> Movimientos(int clienteId)
        {
            using (IDbConnection c = Open())
                return c.Query<MovimientoPuntos>(
                    "SELECT cp.id, cp.cliente_id, cp.venta_id, cp.tipo, cp.puntos, cp.valor_pesos, " +
                    "cp.usuario_id, cp.fecha, v.folio AS Folio FROM cliente_puntos cp " +
                    "LEFT JOIN ventas v ON v.id = cp.venta_id WHERE cp.cliente_id = @clienteId " +
                    "ORDER BY cp.fecha DESC, cp.id DESC", new { clienteId }).ToList();
        }

        public void EliminarPorVenta(int ventaId)
        {
            using (IDbConnection c = Open())
            using (IDbTransaction tx = c.BeginTransaction())
            {
                string estado = c.ExecuteScalar<string>(
                    "SELECT estado FROM ventas WHERE id = @ventaId", new { ventaId }, tx);
                // A missing sale gives a null estado, so it fails this check too.
                if (estado != "cancelada")
                {
                    throw new InvalidOperationException(
                        "La venta debe estar cancelada antes de revertir sus puntos.");
                }

                RevertirVentaEnTransaccion(c, tx, ventaId);
                tx.Commit();
            }
        }

        internal static void RevertirVentaEnTransaccion(
            IDbConnection c, IDbTransaction tx, int ventaId)
        {
            // The value is null when the sale has no cancelling user, and also when the sale does
            // not exist.
            int? usuarioId = c.ExecuteScalar<int?>(
                "SELECT usuario_cancela_id FROM ventas WHERE id = @ventaId", new { ventaId }, tx);
            List<MovimientoPuntos> movimientos = c.Query<MovimientoPuntos>(
                "SELECT cliente_id, tipo, puntos, valor_pesos FROM cliente_puntos WHERE venta_id = @ventaId",
                new { ventaId }, tx).ToList();
            // Net amounts are computed per client, so reversals already written are subtracted
            // first. If a sale has acumula 100 and revierte_acumula 100, the net is 0 and nothing
            // is inserted, so a second call adds no further reversal. If it has canje 40 for 20
            // pesos, a revierte_canje of 40 points and 20 pesos is written.
            foreach (var grupo in movimientos.GroupBy(m => m.ClienteId))
            {
                decimal acumula = grupo.Where(m => m.Tipo == "acumula").Sum(m => m.Puntos)
                    - grupo.Where(m => m.Tipo == "revierte_acumula").Sum(m => m.Puntos);
                decimal canje = grupo.Where(m => m.Tipo == "canje").Sum(m => m.Puntos)
                    - grupo.Where(m => m.Tipo == "revierte_canje").Sum(m => m.Puntos);
                decimal pesos = grupo.Where(m => m.Tipo == "canje").Sum(m => m.ValorPesos)
                    - grupo.Where(m => m.Tipo == "revierte_canje").Sum(m => m.ValorPesos);
                string fecha = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                if (acumula > 0)
                {
                    // A reversed accumulation carries no peso value.
                    c.Execute(
                        "INSERT INTO cliente_puntos (cliente_id, venta_id, tipo, puntos, valor_pesos, usuario_id, fecha) " +
                        "VALUES (@clienteId, @ventaId, 'revierte_acumula', @puntos, '0', @usuarioId, @fecha)",
                        new { clienteId = grupo.Key, ventaId, puntos = acumula, usuarioId, fecha }, tx);
                }
                if (canje > 0)
                {
                    c.Execute(
                        "INSERT INTO cliente_puntos (cliente_id, venta_id, tipo, puntos, valor_pesos, usuario_id, fecha) " +
                        "VALUES (@clienteId, @ventaId, 'revierte_canje', @puntos, @valorPesos, @usuarioId, @fecha)",
                        new { clienteId = grupo.Key, ventaId, puntos = canje, valorPesos = pesos, usuarioId, fecha }, tx);
                }
            }
        }

        /// <summary>
        /// Gives the net points earned by the sale across all clients. After a full reversal this
        /// is 0.
        /// </summary>
        public decimal AcumuladoDeVenta(int ventaId)
        {
            using (IDbConnection c = Open())
                return (decimal)c.ExecuteScalar<double>(
                    "SELECT COALESCE(SUM(CASE WHEN tipo = 'acumula' THEN CAST(puntos AS REAL) " +
                    "WHEN tipo = 'revierte_acumula' THEN -CAST(puntos AS REAL) ELSE 0 END),0) " +
                    "FROM cliente_puntos WHERE venta_id = @ventaId", new { ventaId });
        }
    }
}
