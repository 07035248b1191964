/*
 * Business indicators for a period, with a month-over-month comparison and a per-weekday breakdown
 * alongside the best-day fields. Every value, including average ticket, margin and variation, is
 * stored as given; this class derives none of them from the other fields.
 */
using System;
using System.Collections.Generic;

namespace ZenviRel.Core.Dtos
{
    /// <summary>Indicadores del negocio en un periodo, con la comparación mes contra mes.</summary>
    public class ResumenNegocio
    {
        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }
        public int NumeroVentas { get; set; }
        public decimal TotalVendido { get; set; }
        public decimal TicketPromedio { get; set; }
        public decimal UtilidadEstimada { get; set; }
        public decimal MargenPorcentaje { get; set; }
        public string ProductoEstrella { get; set; }
        public decimal ProductoEstrellaCantidad { get; set; }
        public decimal ProductoEstrellaImporte { get; set; }
        /// <summary>
        /// Starts empty, so a period with no sales still yields a list to iterate.
        /// </summary>
        public List<VentaPorDiaSemana> PorDiaSemana { get; set; } = new List<VentaPorDiaSemana>();
        /// <summary>
        /// The best day's name and total are stored apart from PorDiaSemana, so a view can show
        /// them without searching the list.
        /// </summary>
        public string MejorDiaNombre { get; set; }
        public decimal MejorDiaTotal { get; set; }
        public string MesActualNombre { get; set; }
        public decimal MesActualTotal { get; set; }
        public string MesAnteriorNombre { get; set; }
        public decimal MesAnteriorTotal { get; set; }
        public decimal VariacionPorcentaje { get; set; }
    }

    /// <summary>
    /// One weekday row. Nombre is stored independently, and nothing here ties it to DiaSemana.
    /// </summary>
    public class VentaPorDiaSemana
    {
        /// <summary>0 = domingo, como strftime('%w').</summary>
        public int DiaSemana { get; set; }
        public string Nombre { get; set; }
        public int NumeroVentas { get; set; }
        public decimal Total { get; set; }
    }
}
