/*
 * Describes one purchase line during capture, with an optional lot and expiry date.
 */
using System;

namespace ZenviRel.Core.Dtos
{
    /// <summary>Línea de una compra en captura.</summary>
    public class CompraLinea
    {
        public int ProductoId { get; set; }
        public string Nombre { get; set; }
        public decimal Cantidad { get; set; }
        public decimal CostoUnitario { get; set; }
        public string CodigoLote { get; set; }
        public DateTime? FechaCaducidad { get; set; }

        /// <summary>
        /// Recomputed and rounded to cents on every read, midpoint to even: 3 × 12.345 = 37.035
        /// gives 37.04.
        /// </summary>
        public decimal Subtotal => Math.Round(Cantidad * CostoUnitario, 2);
    }
}
