using System;

namespace ZenviRel.Core.Models
{
    /// <summary>Lote de un producto con su caducidad.</summary>
    public class Lote
    {
        public int Id { get; set; }
        public int ProductoId { get; set; }
        public string ProductoNombre { get; set; }
        public string CodigoLote { get; set; }
        public DateTime? FechaCaducidad { get; set; }
        public decimal Cantidad { get; set; }
        public decimal Costo { get; set; }
        public bool Activo { get; set; }
        public DateTime FechaRegistro { get; set; }

        /// <summary>
        /// Days from today to the expiry date, negative once it has passed; null without a date.
        /// </summary>
        public int? DiasParaCaducar =>
            FechaCaducidad.HasValue ? (int?)(FechaCaducidad.Value.Date - DateTime.Today).Days : null;

        /// <summary>
        /// Same rule as LoteRepository.Caducados: the expiry date is before today, so a lot is still
        /// sellable on its expiry day.
        /// </summary>
        public bool Caducado => FechaCaducidad.HasValue && FechaCaducidad.Value.Date < DateTime.Today;
    }
}
