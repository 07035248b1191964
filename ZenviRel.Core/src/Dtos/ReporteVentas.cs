/*
 * Shapes for a period's sales report: summary totals, the ticket list, totals per cashier and the
 * best-selling products. They are property bags with no logic. The three lists start empty, so a
 * report with no sales still has collections to iterate.
 */
using System;
using System.Collections.Generic;

namespace ZenviRel.Core.Dtos
{
    /// <summary>Reporte de ventas completadas de un periodo.</summary>
    public class ReporteVentas
    {
        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }
        public int NumeroVentas { get; set; }
        public decimal TotalVendido { get; set; }
        public decimal TotalDescuentos { get; set; }
        /// <summary>
        /// Totals are kept per payment method for cash, card and transfer only; unlike the
        /// MetodoPago enum, there is no credit total here.
        /// </summary>
        public decimal TotalEfectivo { get; set; }
        public decimal TotalTarjeta { get; set; }
        public decimal TotalTransferencia { get; set; }
        public decimal UtilidadEstimada { get; set; }
        public List<VentaResumen> Ventas { get; set; } = new List<VentaResumen>();
        public List<VentaPorUsuario> PorUsuario { get; set; } = new List<VentaPorUsuario>();
        public List<ProductoVendido> MasVendidos { get; set; } = new List<ProductoVendido>();
    }

    /// <summary>Renglón de la lista de tickets.</summary>
    public class VentaResumen
    {
        public int Id { get; set; }
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public string UsuarioNombre { get; set; }
        public decimal Total { get; set; }
        public decimal Descuento { get; set; }
        /// <summary>
        /// Free text; this class does not restrict which states it holds.
        /// </summary>
        public string Estado { get; set; }
        /// <summary>Descripción de las líneas del ticket.</summary>
        public string Conceptos { get; set; }
    }

    public class VentaPorUsuario
    {
        public string UsuarioNombre { get; set; }
        public int NumeroVentas { get; set; }
        public decimal Total { get; set; }
    }

    public class ProductoVendido
    {
        /// <summary>0 en conceptos sin producto del catálogo.</summary>
        public int ProductoId { get; set; }
        /// <summary>
        /// The name is kept next to the id, so concepts with ProductoId 0 still have a label to
        /// show.
        /// </summary>
        public string Nombre { get; set; }
        public decimal CantidadVendida { get; set; }
        public decimal ImporteTotal { get; set; }
        public decimal UtilidadEstimada { get; set; }
    }
}
