namespace ZenviRel.Core.Dtos
{
    public class TotalesVenta
    {
        public decimal Subtotal { get; set; }
        /// <summary>Descuentos de línea, de promociones y general.</summary>
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Total { get; set; }
    }
}
