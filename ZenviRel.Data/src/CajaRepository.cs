/*
 * Keeps cash-register sessions, their cash movements and their closing cuts in a SQLite-style
 * database through Dapper. Every public method opens its own connection through Open() from
 * RepositoryBase, and each write runs inside one transaction that is committed only at the end. A
 * session begins with AbrirCaja in state 'abierta'. RegistrarMovimiento adds movements to it only
 * while it is still open and owned by the given user. CerrarCaja then computes the summary, stores
 * a cut and marks the session 'cerrada', all in one transaction. ExigirAbierta and
 * InsertarMovimiento are internal static and take the caller's connection and transaction, so
 * other code in the assembly can enlist them in its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Data.Repositories
{
    public class CajaRepository : RepositoryBase, ICajaRepository
    {
        /// <summary>
        /// Shared session query. It ends with a space so callers can append a WHERE clause
        /// directly. The inner JOIN on usuarios drops any session whose user row does not exist.
        /// </summary>
        private const string SelectSesion =
            "SELECT s.id, s.usuario_id, s.fecha_apertura, s.monto_inicial, s.fecha_cierre, s.estado, s.equipo, " +
            "u.nombre AS UsuarioNombre FROM caja_sesiones s JOIN usuarios u ON u.id = s.usuario_id ";

        public CajaRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Returns the open session with the highest id from any user, or null when no session is
        /// open.
        /// </summary>
        public CajaSesion ObtenerAbierta()
        {
            using (var c = Open())
                return c.QueryFirstOrDefault<CajaSesion>(
                    SelectSesion + "WHERE s.estado = 'abierta' ORDER BY s.id DESC LIMIT 1");
        }

        /// <summary>
        /// Same as ObtenerAbierta but limited to one user; the COUNT check in AbrirCaja keeps this
        /// to at most one open session per user.
        /// </summary>
        public CajaSesion ObtenerAbiertaPorUsuario(int usuarioId)
        {
            using (var c = Open())
                return c.QueryFirstOrDefault<CajaSesion>(
                    SelectSesion + "WHERE s.estado = 'abierta' AND s.usuario_id = @usuarioId ORDER BY s.id DESC LIMIT 1",
                    new { usuarioId });
        }

        /// <summary>
        /// Returns every open session in ascending id order, or an empty list when none is open.
        /// </summary>
        public List<CajaSesion> ListarAbiertas()
        {
            using (var c = Open())
                return c.Query<CajaSesion>(
                    SelectSesion + "WHERE s.estado = 'abierta' ORDER BY s.id").AsList();
        }

        /// <summary>
        /// Returns null for an unknown id; the session can be in any state.
        /// </summary>
        public CajaSesion ObtenerPorId(int id)
        {
            using (var c = Open())
                return c.QueryFirstOrDefault<CajaSesion>(SelectSesion + "WHERE s.id = @id", new { id });
        }

        /// <summary>
        /// The duplicate check and the insert share one transaction, so a user who already has an
        /// open session gets an exception and nothing is written. Returns the new session id.
        /// </summary>
        public int AbrirCaja(int usuarioId, decimal montoInicial, string equipo)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                if (c.ExecuteScalar<int>(
                        "SELECT COUNT(*) FROM caja_sesiones WHERE usuario_id = @usuarioId AND estado = 'abierta'",
                        new { usuarioId }, tx) > 0)
                    throw new InvalidOperationException("Usted ya tiene una caja abierta.");

                // The same timestamp is used for the session and for its opening movement.
                var ahora = DateTime.Now;
                // last_insert_rowid() runs in the same command and connection, so it returns the
                // id of this insert.
                var id = c.ExecuteScalar<int>(
                    "INSERT INTO caja_sesiones (usuario_id, fecha_apertura, monto_inicial, estado, equipo) " +
                    "VALUES (@usuarioId, @ahora, @montoInicial, 'abierta', @equipo); SELECT last_insert_rowid();",
                    new { usuarioId, ahora, montoInicial, equipo }, tx);
                // Records the starting float as an 'apertura' movement. CalcularResumen does not
                // sum this movement; it reads MontoInicial from the session instead.
                c.Execute(
                    "INSERT INTO movimientos_caja (caja_sesion_id, tipo, monto, motivo, usuario_id, fecha) " +
                    "VALUES (@id, 'apertura', @montoInicial, 'Apertura de caja', @usuarioId, @ahora)",
                    new { id, montoInicial, usuarioId, ahora }, tx);
                // Nothing is committed unless both inserts succeed.
                tx.Commit();
                return id;
            }
        }

        public void RegistrarMovimiento(MovimientoCaja movimiento)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // The check and the insert share one transaction, so the movement is only written
                // while the session is still open for this user.
                ExigirAbierta(c, tx, movimiento.CajaSesionId, movimiento.UsuarioId);
                InsertarMovimiento(c, tx, movimiento);
                tx.Commit();
            }
        }

        /// <summary>
        /// Throws unless the session exists, is open and belongs to usuarioId. A null cajaSesionId
        /// compares as NULL in SQL, matches no row and also throws. Returns the session so callers
        /// such as CerrarCaja can reuse it.
        /// </summary>
        internal static CajaSesion ExigirAbierta(IDbConnection c, IDbTransaction tx, int? cajaSesionId, int usuarioId)
        {
            var sesion = c.QuerySingleOrDefault<CajaSesion>(
                SelectSesion + "WHERE s.id = @cajaSesionId AND s.usuario_id = @usuarioId AND s.estado = 'abierta'",
                new { cajaSesionId, usuarioId }, tx);
            if (sesion == null)
                throw new InvalidOperationException(
                    "La caja ya no está abierta o pertenece a otro usuario. Abra su caja para continuar.");
            return sesion;
        }

        /// <summary>
        /// Does no validation of its own; callers that need the open-session rule must call
        /// ExigirAbierta first within the same transaction. A default Fecha is replaced by the
        /// current time.
        /// </summary>
        internal static void InsertarMovimiento(IDbConnection c, IDbTransaction tx, MovimientoCaja movimiento)
        {
            c.Execute(
                "INSERT INTO movimientos_caja (caja_sesion_id, tipo, monto, motivo, usuario_id, fecha) " +
                "VALUES (@CajaSesionId, @Tipo, @Monto, @Motivo, @UsuarioId, @Fecha)",
                new
                {
                    movimiento.CajaSesionId,
                    movimiento.Tipo,
                    movimiento.Monto,
                    movimiento.Motivo,
                    movimiento.UsuarioId,
                    Fecha = movimiento.Fecha == default(DateTime) ? DateTime.Now : movimiento.Fecha
                }, tx);
        }

        /// <summary>
        /// Returns all movement types, including 'apertura', in insertion order.
        /// </summary>
        public List<MovimientoCaja> ListarMovimientos(int cajaSesionId)
        {
            using (var c = Open())
                return c.Query<MovimientoCaja>(
                    "SELECT id, caja_sesion_id, tipo, monto, motivo, usuario_id, fecha " +
                    "FROM movimientos_caja WHERE caja_sesion_id = @cajaSesionId ORDER BY id",
                    new { cajaSesionId }).AsList();
        }

        /// <summary>
        /// Works for open and closed sessions alike and runs without a transaction. Returns null
        /// when the session id is unknown.
        /// </summary>
        public ResumenCorte CalcularResumen(int cajaSesionId)
        {
            using (var c = Open())
            {
                var sesion = c.QueryFirstOrDefault<CajaSesion>(
                    SelectSesion + "WHERE s.id = @id", new { id = cajaSesionId });
                return sesion == null ? null : CalcularResumen(c, null, sesion);
            }
        }

        /// <summary>
        /// Fills the summary from the session row and then from three aggregate queries. A payment
        /// method or movement type with no rows leaves its total unassigned.
        /// </summary>
        private static ResumenCorte CalcularResumen(IDbConnection c, IDbTransaction tx, CajaSesion sesion)
        {
            int id = sesion.Id;
            var resumen = new ResumenCorte
            {
                CajaSesionId = id,
                CajeroNombre = sesion.UsuarioNombre,
                FechaApertura = sesion.FechaApertura,
                MontoInicial = sesion.MontoInicial
            };

            // COUNT together with COALESCE always yields one row, with zeros when the session has
            // no completed sales. Amounts are summed as REAL and converted back to decimal.
            var totales = c.QueryFirstOrDefault(
                "SELECT COUNT(1) AS num, COALESCE(SUM(CAST(total AS REAL)),0) AS total " +
                "FROM ventas WHERE caja_sesion_id = @id AND estado = 'completada'", new { id }, tx);
            resumen.NumeroVentas = Convert.ToInt32(totales.num);
            resumen.TotalVentas = Convert.ToDecimal(totales.total);

            // Counts payments of completed sales, plus cash payments of cancelled sales whose
            // return was booked in a different session. For example, a cash sale of 100 in session
            // 5 that is cancelled with caja_devolucion_id 7 still adds 100 to session 5's cash;
            // with caja_devolucion_id 5 it adds nothing. A NULL caja_devolucion_id makes the
            // comparison NULL, so that payment is excluded.
            foreach (var fila in c.Query(
                "SELECT pv.metodo AS metodo, COALESCE(SUM(CAST(pv.monto AS REAL)),0) AS monto " +
                "FROM pagos_venta pv JOIN ventas v ON v.id = pv.venta_id " +
                "WHERE v.caja_sesion_id = @id AND (v.estado = 'completada' " +
                "OR (pv.metodo = 'efectivo' AND v.estado = 'cancelada' " +
                "AND v.caja_devolucion_id <> v.caja_sesion_id)) " +
                "GROUP BY pv.metodo", new { id }, tx))
            {
                string metodo = fila.metodo;
                decimal monto = Convert.ToDecimal(fila.monto);
                // Methods other than these three are ignored.
                if (metodo == "efectivo") resumen.TotalEfectivo = monto;
                else if (metodo == "tarjeta") resumen.TotalTarjeta = monto;
                else if (metodo == "transferencia") resumen.TotalTransferencia = monto;
            }

            // Only 'entrada' and 'salida' are summed, so the opening movement is not counted twice
            // on top of MontoInicial.
            foreach (var fila in c.Query(
                "SELECT tipo AS tipo, COALESCE(SUM(CAST(monto AS REAL)),0) AS monto " +
                "FROM movimientos_caja WHERE caja_sesion_id = @id AND tipo IN ('entrada','salida') " +
                "GROUP BY tipo", new { id }, tx))
            {
                string tipo = fila.tipo;
                decimal monto = Convert.ToDecimal(fila.monto);
                if (tipo == "entrada") resumen.TotalEntradas = monto;
                else if (tipo == "salida") resumen.TotalSalidas = monto;
            }

            return resumen;
        }

        /// <summary>
        /// Throws if the session is not open or not owned by usuarioId, so closing the same session
        /// twice fails on the second call. Diferencia is the counted cash minus the expected cash:
        /// if efectivoReal is 950 and EfectivoEsperado is 1000, it is -50.
        /// </summary>
        public CorteCaja CerrarCaja(int cajaSesionId, decimal efectivoReal, int usuarioId)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                var sesion = ExigirAbierta(c, tx, cajaSesionId, usuarioId);
                // Computed inside the transaction, so the stored totals match the state that is
                // being closed.
                var resumen = CalcularResumen(c, tx, sesion);
                decimal esperado = resumen.EfectivoEsperado;
                decimal diferencia = efectivoReal - esperado;
                DateTime ahora = DateTime.Now;

                int corteId = c.ExecuteScalar<int>(
                    "INSERT INTO cortes_caja (caja_sesion_id, fecha, total_ventas, total_efectivo, total_tarjeta, " +
                    "total_transferencia, efectivo_esperado, efectivo_real, diferencia, usuario_id) " +
                    "VALUES (@cajaSesionId, @ahora, @TotalVentas, @TotalEfectivo, @TotalTarjeta, @TotalTransferencia, " +
                    "@esperado, @efectivoReal, @diferencia, @usuarioId); SELECT last_insert_rowid();",
                    new
                    {
                        cajaSesionId,
                        ahora,
                        resumen.TotalVentas,
                        resumen.TotalEfectivo,
                        resumen.TotalTarjeta,
                        resumen.TotalTransferencia,
                        esperado,
                        efectivoReal,
                        diferencia,
                        usuarioId
                    }, tx);

                // The cut and the state change commit together; if either fails, the session stays
                // open.
                c.Execute("UPDATE caja_sesiones SET estado = 'cerrada', fecha_cierre = @ahora WHERE id = @cajaSesionId",
                    new { ahora, cajaSesionId }, tx);

                tx.Commit();

                // Built from values already in memory rather than read back from the database.
                return new CorteCaja
                {
                    Id = corteId,
                    CajaSesionId = cajaSesionId,
                    Fecha = ahora,
                    TotalVentas = resumen.TotalVentas,
                    TotalEfectivo = resumen.TotalEfectivo,
                    TotalTarjeta = resumen.TotalTarjeta,
                    TotalTransferencia = resumen.TotalTransferencia,
                    EfectivoEsperado = esperado,
                    EfectivoReal = efectivoReal,
                    Diferencia = diferencia,
                    UsuarioId = usuarioId,
                    UsuarioNombre = resumen.CajeroNombre,
                    MontoInicial = resumen.MontoInicial,
                    FechaApertura = resumen.FechaApertura
                };
            }
        }

        /// <summary>
        /// BETWEEN includes both bounds and compares against the cut's fecha; results are newest
        /// first. The LEFT JOIN keeps cuts whose session row is missing, with null Equipo,
        /// MontoInicial and FechaApertura. The inner JOIN on usuarios drops cuts with no matching
        /// user.
        /// </summary>
        public List<CorteCaja> ListarCortes(DateTime desde, DateTime hasta)
        {
            using (var c = Open())
                return c.Query<CorteCaja>(
                    "SELECT cc.id, cc.caja_sesion_id, cc.fecha, cc.total_ventas, cc.total_efectivo, " +
                    "cc.total_tarjeta, cc.total_transferencia, cc.efectivo_esperado, cc.efectivo_real, cc.diferencia, " +
                    "cc.usuario_id, u.nombre AS UsuarioNombre, s.equipo AS Equipo, " +
                    "CAST(s.monto_inicial AS REAL) AS MontoInicial, s.fecha_apertura AS FechaApertura " +
                    "FROM cortes_caja cc JOIN usuarios u ON u.id = cc.usuario_id " +
                    "LEFT JOIN caja_sesiones s ON s.id = cc.caja_sesion_id " +
                    "WHERE cc.fecha BETWEEN @desde AND @hasta ORDER BY cc.id DESC",
                    new { desde, hasta }).AsList();
        }
    }
}
