using System;
using System.Collections.Generic;

namespace ZenviRel.Core.Dtos
{
    /// <summary>Venta con lo que necesita el sistema de facturación.</summary>
    public class VentaFacturacion
    {
        public int Id { get; set; }
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public string ClienteNombre { get; set; }
        public string ClienteRfc { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Total { get; set; }
        /// <summary>Métodos de pago separados por coma.</summary>
        public string FormasPago { get; set; }
        public List<ConceptoFacturacion> Conceptos { get; set; } = new List<ConceptoFacturacion>();
    }

    public class ConceptoFacturacion
    {
        public string Descripcion { get; set; }
        public decimal Cantidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        /// <summary>Importe con su parte del descuento general ya restada.</summary>
        public decimal Importe { get; set; }
    }
}
