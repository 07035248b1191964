/*
 * Holds one open sale ticket: its lines, an optional pending id, and a general discount given
 * either as a fixed amount or as a percentage.
 */
using System;
using System.Collections.Generic;
using ZenviRel.Core.Dtos;

namespace ZenviRel.UI
{
    public class TicketEnVenta
    {
        public int Numero { get; set; }
        public List<VentaLinea> Lineas { get; } = new List<VentaLinea>();
        public int? PendienteId { get; set; }
        public decimal DescuentoGeneral { get; set; }
        public decimal? DescuentoGeneralPorcentaje { get; set; }

        public void LimpiarDescuentos() { DescuentoGeneral = 0; DescuentoGeneralPorcentaje = null; }
        /// <summary>
        /// Each line recalculates its own discount, then the line amounts are summed. A percentage,
        /// when set, replaces the fixed amount; for example, a total of 250 at 10% gives 25.00. The
        /// result is clamped between 0 and the total, so 150% of 250 becomes 250.
        /// </summary>
        public void RecalcularDescuentos()
        {
            decimal total = 0;
            foreach (var l in Lineas) { l.RecalcularDescuento(); total += l.Importe; }
            if (DescuentoGeneralPorcentaje.HasValue) DescuentoGeneral = Math.Round(total * DescuentoGeneralPorcentaje.Value / 100m, 2);
            if (DescuentoGeneral < 0) DescuentoGeneral = 0;
            if (DescuentoGeneral > total) DescuentoGeneral = total;
        }
    }
}
