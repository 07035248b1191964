/*
 * Reads controlled-product data for a date range and turns each result row into a report object.
 * Libro lists the sale lines of completed sales whose product is not in the 'libre' control group,
 * with prescription data when there is any. Balance works per active controlled product from
 * inventory movements, giving opening stock, inflows, outflows and closing stock. Both methods
 * send their date bounds as text through F, read each row as a column dictionary and pass the
 * numeric columns through Dec. Each call opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using Dapper;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Data.Repositories
{
    /// <summary>Agrega las ventas de productos controlados y arma el libro y el balance.</summary>
    public class ControladosRepository : RepositoryBase, IControladosRepository
    {
        public ControladosRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Renders a date as fixed-width year-first text, for example 5 March 2024 14:07:09 becomes
        /// "2024-03-05 14:07:09". Text in this form sorts in the same order as the dates. Because
        /// seconds are kept, a hasta of midnight excludes anything later on that day.
        /// </summary>
        private static string F(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss");
        /// <summary>
        /// A null column, such as one emptied by a LEFT JOIN or a COALESCE that found no row,
        /// becomes 0M. Any other value goes through Convert.ToDecimal, so a REAL 2.0 read as a
        /// double becomes 2M.
        /// </summary>
        private static decimal Dec(object o) => o == null ? 0M : Convert.ToDecimal(o);

        /// <summary>Movimientos controlados (venta y devolución) del periodo, ordenados para reportar.</summary>
        public List<MovimientoControlado> Libro(DateTime desde, DateTime hasta)
        {
            var lista = new List<MovimientoControlado>();
            using (var c = Open())
            {
                // The LEFT JOIN to recetas keeps sales that have no prescription, leaving Medico,
                // Cedula and Paciente null. A sale with several recetas rows repeats each of its
                // lines once per prescription. Both bounds are inclusive, and rows come out by
                // date and then by folio.
                const string sql = @"SELECT v.fecha AS Fecha, v.folio AS Folio, p.nombre AS Producto,
 p.sustancia_activa AS Sustancia, p.grupo_control AS Grupo, p.registro_sanitario AS Registro,
 CAST(dv.cantidad AS REAL) AS Cantidad, r.medico AS Medico, r.cedula AS Cedula, r.paciente AS Paciente
 FROM detalle_ventas dv JOIN ventas v ON v.id = dv.venta_id JOIN productos p ON p.id = dv.producto_id
 LEFT JOIN recetas r ON r.venta_id = v.id
 WHERE p.grupo_control <> 'libre' AND v.estado = 'completada' AND v.fecha >= @desde AND v.fecha <= @hasta
 ORDER BY v.fecha, v.folio";
                foreach (dynamic r in c.Query(sql, new { desde = F(desde), hasta = F(hasta) }))
                {
                    // Dapper's dynamic row also works as a dictionary, so each column can be read
                    // by its alias.
                    IDictionary<string, object> d = r;
                    // If the stored text does not parse, fecha stays at DateTime.MinValue and the
                    // line is still added; no exception is thrown.
                    DateTime.TryParse(Convert.ToString(d["Fecha"]), out var fecha);
                    lista.Add(new MovimientoControlado
                    {
                        Fecha = fecha,
                        Folio = d["Folio"] as string,
                        Producto = d["Producto"] as string,
                        Sustancia = d["Sustancia"] as string,
                        Grupo = d["Grupo"] as string,
                        RegistroSanitario = d["Registro"] as string,
                        Cantidad = Dec(d["Cantidad"]),
                        Medico = d["Medico"] as string,
                        Cedula = d["Cedula"] as string,
                        Paciente = d["Paciente"] as string
                    });
                }
            }
            return lista;
        }

        /// <summary>Balance por producto controlado: existencia inicial + entradas − salidas = existencia final.</summary>
        public List<BalanceControlado> Balance(DateTime desde, DateTime hasta)
        {
            var lista = new List<BalanceControlado>();
            using (var c = Open())
            {
                // Inicial is the existencia_resultante of the movement with the highest id dated
                // before desde, or 0 if there is none. Entradas sums the positive quantities in
                // the range. Salidas sums the negative ones with their sign flipped, so it comes
                // out positive. Inactive products are left out.
                const string sql = @"SELECT p.id AS ProductoId, p.nombre AS Producto, p.sustancia_activa AS Sustancia,
 p.grupo_control AS Grupo, p.registro_sanitario AS Registro,
 COALESCE((SELECT CAST(existencia_resultante AS REAL) FROM inventario_movimientos m
           WHERE m.producto_id = p.id AND m.fecha < @desde ORDER BY m.id DESC LIMIT 1), 0) AS Inicial,
 COALESCE((SELECT SUM(CAST(cantidad AS REAL)) FROM inventario_movimientos m
           WHERE m.producto_id = p.id AND m.fecha >= @desde AND m.fecha <= @hasta AND CAST(cantidad AS REAL) > 0), 0) AS Entradas,
 COALESCE((SELECT SUM(-CAST(cantidad AS REAL)) FROM inventario_movimientos m
           WHERE m.producto_id = p.id AND m.fecha >= @desde AND m.fecha <= @hasta AND CAST(cantidad AS REAL) < 0), 0) AS Salidas
 FROM productos p WHERE p.activo = 1 AND p.grupo_control <> 'libre' ORDER BY p.grupo_control, p.nombre";
                foreach (dynamic r in c.Query(sql, new { desde = F(desde), hasta = F(hasta) }))
                {
                    IDictionary<string, object> d = r;
                    // Worked example: Inicial 10, Entradas 5 and Salidas 3 give a closing stock of
                    // 12. The closing figure is computed here from the three totals and never read
                    // from productos.existencia.
                    var ini = Dec(d["Inicial"]); var ent = Dec(d["Entradas"]); var sal = Dec(d["Salidas"]);
                    lista.Add(new BalanceControlado
                    {
                        ProductoId = Convert.ToInt32(d["ProductoId"]),
                        Producto = d["Producto"] as string,
                        Sustancia = d["Sustancia"] as string,
                        Grupo = d["Grupo"] as string,
                        RegistroSanitario = d["Registro"] as string,
                        ExistenciaInicial = ini,
                        Entradas = ent,
                        Salidas = sal,
                        ExistenciaFinal = ini + ent - sal
                    });
                }
            }
            return lista;
        }
    }
}
