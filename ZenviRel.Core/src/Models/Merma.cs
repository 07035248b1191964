/*
 * Plain data holder for one write-off of stock from a specific lot. It records the quantity, cost,
 * reason, kind and the user who made it.
 */
using System;

namespace ZenviRel.Core.Models
{
    /// <summary>Baja de un lote por merma o canje a proveedor.</summary>
    public class Merma
    {
        public int Id { get; set; }
        public DateTime Fecha { get; set; }
        public int ProductoId { get; set; }
        public string ProductoNombre { get; set; }
        public int LoteId { get; set; }
        public string CodigoLote { get; set; }
        public decimal Cantidad { get; set; }
        public decimal Costo { get; set; }
        public string Motivo { get; set; }
        /// <summary>'merma' o 'canje'.</summary>
        public string Tipo { get; set; }
        /// <summary>
        /// Nullable, so a write-off can be stored without a supplier.
        /// </summary>
        public int? ProveedorId { get; set; }
        public string ProveedorNombre { get; set; }
        public int UsuarioId { get; set; }
    }
}
