/*
 * Fills the Conceptos text of each sale summary with one line per sold item. A single query loads
 * detail rows for all completed sales in the date range, and the rows are grouped by sale id in
 * memory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using ZenviRel.Core.Dtos;

namespace ZenviRel.Data.Repositories
{
    internal static class ConceptosVentaReporte
    {
        public static void Cargar(IDbConnection connection, DateTime desde, DateTime hasta, IList<VentaResumen> ventas)
        {
            if (ventas == null || ventas.Count == 0) return;
            var rows = connection.Query<Fila>("SELECT d.venta_id AS VentaId, d.descripcion AS Descripcion, CAST(d.cantidad AS REAL) AS Cantidad, CAST(d.precio_unitario AS REAL) AS Precio, CAST(d.subtotal AS REAL) AS Importe FROM detalle_ventas d JOIN ventas v ON v.id=d.venta_id WHERE v.estado='completada' AND v.fecha BETWEEN @desde AND @hasta ORDER BY d.venta_id,d.id", new { desde, hasta });
            var dict = rows.GroupBy(x => x.VentaId).ToDictionary(g => g.Key, g => string.Join("\n", g.Select(Texto)));
            // Sales with no matching rows, including ones outside the range or not completed, get
            // "Sin conceptos registrados".
            foreach (var v in ventas) v.Conceptos = dict.TryGetValue(v.Id, out var c) ? c : "Sin conceptos registrados";
        }
        private static string Texto(Fila f)
        {
            string d = string.IsNullOrWhiteSpace(f.Descripcion) ? "Concepto sin descripción registrada" : f.Descripcion;
            // For example, Cantidad 2.5, Precio 30 and Importe 75 render as "2.5 × description ·
            // 30.00 = 75.00" in a culture using a decimal point. The 0.### pattern drops trailing
            // zeros and rounds past three decimals.
            return string.Format(CultureInfo.CurrentCulture, "{0:0.###} × {1} · {2:N2} = {3:N2}", f.Cantidad, d, f.Precio, f.Importe);
        }
        private sealed class Fila { public int VentaId { get; set; } public string Descripcion { get; set; } public decimal Cantidad { get; set; } public decimal Precio { get; set; } public decimal Importe { get; set; } }
    }
}
