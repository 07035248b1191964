namespace ZenviRel.Core.Dtos
{
    /// <summary>Producto con su venta del periodo y la cantidad sugerida a comprar.</summary>
    public class SugerenciaCompra
    {
        public int ProductoId { get; set; }
        public string Codigo { get; set; }
        public string Nombre { get; set; }
        public decimal Existencia { get; set; }
        public decimal StockMinimo { get; set; }
        public decimal VendidoPeriodo { get; set; }
        /// <summary>Unidades vendidas por día en el periodo.</summary>
        public decimal VelocidadDiaria { get; set; }
        public decimal Sugerido { get; set; }
    }
}
