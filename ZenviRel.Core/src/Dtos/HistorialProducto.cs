using System;

namespace ZenviRel.Core.Dtos
{
    /// <summary>Producto que un cliente ha comprado, con su última compra.</summary>
    public class HistorialProducto
    {
        public string Producto { get; set; }
        public DateTime UltimaCompra { get; set; }
        public int Veces { get; set; }
        public decimal CantidadTotal { get; set; }

        /// <summary>Whole calendar days from the last purchase to today.</summary>
        public int DiasDesdeUltima => (DateTime.Today - UltimaCompra.Date).Days;
    }
}
