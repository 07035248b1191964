using System;
using System.Collections.Generic;
using ZenviRel.Core.Models;

namespace ZenviRel.Core.Dtos
{
    /// <summary>Inventario a exportar: los productos del alcance elegido y su valuación.</summary>
    public class ReporteInventario
    {
        public DateTime Generado { get; set; }
        /// <summary>Descripción de los filtros aplicados.</summary>
        public string Alcance { get; set; }
        public List<Producto> Productos { get; set; } = new List<Producto>();
        /// <summary>Cuántos productos del alcance están en bajo stock.</summary>
        public int BajoStock { get; set; }
        public decimal ValorCosto { get; set; }
        public decimal ValorVenta { get; set; }
    }
}
