/*
 * Keeps each customer's credit ledger in cliente_creditos, where 'cargo' rows add to the balance
 * and rows of any other tipo subtract from it. Registrar runs in one transaction: it checks a
 * payment against the current balance, books cash payments into the user's open cash session
 * through CajaRepository, inserts the ledger row and returns the new balance. LeerSaldo is the
 * balance reader the methods share. It accepts the transaction so that Registrar sees its own
 * uncommitted row. The other methods read balance, history and the list of customers who owe
 * money, or delete and sum the rows tied to a sale.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Dapper;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Data.Repositories
{
    public class CreditoRepository : RepositoryBase, ICreditoRepository
    {
        public CreditoRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Balance expression. For example, a cargo of 500 and an abono of 200 give 300, and a
        /// customer with no rows gives 0.
        /// </summary>
        private const string SaldoSql =
            "COALESCE(SUM(CASE WHEN tipo = 'cargo' THEN CAST(monto AS REAL) ELSE -CAST(monto AS REAL) END), 0)";

        /// <summary>
        /// Returns the customer's balance after the row is inserted. If anything throws before the
        /// commit, disposing the uncommitted transaction saves none of the writes.
        /// </summary>
        public decimal Registrar(MovimientoCredito m)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // Sesión de caja que recibe el abono: si la pantalla no indicó una,
                // se toma la abierta del usuario para que el efectivo cuadre solo.
                var cajaSesionId = m.CajaSesionId;

                // Only payments are validated; a cargo row is inserted without any balance check.
                if (m.Tipo == "abono")
                {
                    // No se cobra de más ni con el cliente ya en ceros, y todo va en la
                    // misma transacción: o se guarda el abono completo o no se guarda nada.
                    var saldo = decimal.Round(LeerSaldo(c, tx, m.ClienteId), 2);
                    if (saldo <= 0)
                        throw new InvalidOperationException("El cliente no tiene saldo pendiente.");
                    if (m.Monto > saldo)
                        throw new InvalidOperationException(
                            $"El abono supera el saldo pendiente de {saldo:C2}. Revisa el importe.");

                    // Only cash payments create a cash-session movement; other payment methods
                    // write just the ledger row.
                    if (m.MetodoPago == "efectivo")
                    {
                        if (!m.UsuarioId.HasValue)
                            throw new InvalidOperationException("El abono en efectivo requiere un usuario.");
                        var usuarioId = m.UsuarioId.Value;

                        // Takes the user's open session with the highest id. Whatever is found,
                        // including nothing, goes to CajaRepository.ExigirAbierta.
                        if (!cajaSesionId.HasValue)
                            cajaSesionId = c.ExecuteScalar<int?>(
                                "SELECT id FROM caja_sesiones WHERE usuario_id = @usuarioId AND estado = 'abierta' " +
                                "ORDER BY id DESC LIMIT 1", new { usuarioId }, tx);

                        var sesion = CajaRepository.ExigirAbierta(c, tx, cajaSesionId, usuarioId);
                        CajaRepository.InsertarMovimiento(c, tx, new MovimientoCaja
                        {
                            CajaSesionId = sesion.Id,
                            Tipo = "entrada",
                            Monto = m.Monto,
                            Motivo = "Abono a crédito · cliente #" + m.ClienteId,
                            UsuarioId = usuarioId,
                            Fecha = m.Fecha
                        });
                    }
                }

                const string ins = @"INSERT INTO cliente_creditos (cliente_id, venta_id, tipo, monto, fecha, usuario_id, nota, metodo_pago, caja_sesion_id)
 VALUES (@ClienteId, @VentaId, @Tipo, @Monto, @Fecha, @UsuarioId, @Nota, @MetodoPago, @cajaSesionId)";
                // cajaSesionId holds the value that was resolved above, so a cash payment is
                // linked to the same session as its cash movement.
                c.Execute(ins, new
                {
                    m.ClienteId,
                    m.VentaId,
                    m.Tipo,
                    m.Monto,
                    m.UsuarioId,
                    m.Nota,
                    m.MetodoPago,
                    cajaSesionId,
                    Fecha = (m.Fecha == default ? DateTime.Now : m.Fecha).ToString("yyyy-MM-dd HH:mm:ss")
                }, tx);
                // This read comes before the commit and inside the transaction, so the new row is
                // already part of the returned balance.
                var nuevoSaldo = LeerSaldo(c, tx, m.ClienteId);
                tx.Commit();
                return nuevoSaldo;
            }
        }

        /// <summary>
        /// Unlike Registrar, this balance is not rounded and runs without a transaction.
        /// </summary>
        public decimal Saldo(int clienteId)
        { using (var c = Open()) return LeerSaldo(c, null, clienteId); }

        /// <summary>
        /// SQL REAL arithmetic yields a double, which is then cast to decimal.
        /// </summary>
        private static decimal LeerSaldo(IDbConnection c, IDbTransaction tx, int clienteId) =>
            (decimal)c.ExecuteScalar<double>($@"SELECT {SaldoSql} FROM cliente_creditos WHERE cliente_id = @clienteId",
                new { clienteId }, tx);

        public List<MovimientoCredito> Movimientos(int clienteId)
        {
            using (var c = Open())
            {
                // Newest first, with id breaking ties between equal dates. Rows not tied to a sale
                // keep a null Folio.
                const string sql = "SELECT cc.id, cc.cliente_id, cc.venta_id, cc.tipo, cc.monto, cc.fecha, cc.usuario_id, cc.nota, cc.metodo_pago, cc.caja_sesion_id, v.folio AS Folio " +
                                   "FROM cliente_creditos cc LEFT JOIN ventas v ON v.id = cc.venta_id " +
                                   "WHERE cc.cliente_id = @clienteId ORDER BY cc.fecha DESC, cc.id DESC";
                return c.Query<MovimientoCredito>(sql, new { clienteId }).AsList();
            }
        }

        public List<Cliente> Cartera()
        {
            using (var c = Open())
            {
                // Repeats the SaldoSql expression for each customer, inactive ones included. The
                // 0.005 threshold drops balances left as tiny floating-point remainders, such as
                // 0.0000001 after equal charges and payments. The largest debts come first.
                const string sql = @"SELECT * FROM (
 SELECT cl.id, cl.nombre, cl.telefono, cl.correo, cl.notas, cl.limite_credito AS LimiteCredito, cl.activo,
    (SELECT COALESCE(SUM(CASE WHEN tipo = 'cargo' THEN CAST(monto AS REAL) ELSE -CAST(monto AS REAL) END), 0)
     FROM cliente_creditos cc WHERE cc.cliente_id = cl.id) AS Saldo
  FROM clientes cl)
 WHERE Saldo > 0.005 ORDER BY Saldo DESC";
                return c.Query<Cliente>(sql).AsList();
            }
        }

        /// <summary>Quita los movimientos ligados a una venta (se llama al cancelarla) para que el saldo cuadre.</summary>
        public void EliminarPorVenta(int ventaId)
        {
            // Removes every row carrying that venta_id, whatever its tipo. It runs on its own
            // connection, outside any transaction the caller may hold.
            using (var c = Open())
                c.Execute("DELETE FROM cliente_creditos WHERE venta_id = @ventaId", new { ventaId });
        }

        /// <summary>Importe que el cliente debe por una venta (0 si se pagó de contado o ya se cubrió).</summary>
        public decimal CargoDeVenta(int ventaId)
        {
            // Adds up only the cargo rows of the sale and returns 0 when there are none.
            using (var c = Open())
                return (decimal)c.ExecuteScalar<double>(
                    "SELECT COALESCE(SUM(CAST(monto AS REAL)),0) FROM cliente_creditos WHERE venta_id = @ventaId AND tipo = 'cargo'",
                    new { ventaId });
        }
    }
}
