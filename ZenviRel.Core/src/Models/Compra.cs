/*
 * Plain data holders for a purchase header and its lines. The header carries its lines in
 * Detalles, which starts as an empty list, so callers can add lines without a null check.
 */
using System;
using System.Collections.Generic;

namespace ZenviRel.Core.Models
{
    /// <summary>Compra / entrada de mercancía.</summary>
    public class Compra
    {
        public int Id { get; set; }
        public DateTime Fecha { get; set; }
        /// <summary>
        /// Nullable, so a purchase can be stored without a supplier.
        /// </summary>
        public int? ProveedorId { get; set; }
        public string ProveedorNombre { get; set; }
        public decimal Total { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public string Nota { get; set; }
        public List<DetalleCompra> Detalles { get; set; } = new List<DetalleCompra>();
    }

    public class DetalleCompra
    {
        public int Id { get; set; }
        public int CompraId { get; set; }
        public int ProductoId { get; set; }
        public string ProductoNombre { get; set; }
        /// <summary>
        /// Decimal rather than integer, so fractional quantities can be stored.
        /// </summary>
        public decimal Cantidad { get; set; }
        public decimal CostoUnitario { get; set; }
        /// <summary>
        /// Stored as its own value, not computed here from Cantidad and CostoUnitario.
        /// </summary>
        public decimal Subtotal { get; set; }
        /// <summary>Con lote o caducidad, la compra crea el lote del producto.</summary>
        public string CodigoLote { get; set; }
        public DateTime? FechaCaducidad { get; set; }
    }
}
