using System;

namespace ZenviRel.Core.Models
{
    /// <summary>
    /// Ficha de producto. It is not sealed, and it keeps a public parameterless constructor, because
    /// TransferRepository maps its rows into a derived class.
    /// </summary>
    public class Producto
    {
        public int Id { get; set; }
        public string CodigoBarras { get; set; }
        /// <summary>Clave interna (SKU); la usan también las etiquetas de báscula.</summary>
        public string Clave { get; set; }
        public string Nombre { get; set; }
        public int? CategoriaId { get; set; }
        public string CategoriaNombre { get; set; }
        public decimal Costo { get; set; }
        public decimal PrecioVenta { get; set; }
        public decimal? PrecioMayoreo { get; set; }
        public decimal Existencia { get; set; }
        public decimal StockMinimo { get; set; }
        /// <summary>'pieza', 'granel', etc.</summary>
        public string Unidad { get; set; }
        public string ImagenPath { get; set; }
        public bool Activo { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime FechaModificacion { get; set; }

        // Farmacia
        public string SustanciaActiva { get; set; }
        public string Laboratorio { get; set; }
        public string Presentacion { get; set; }
        public string Concentracion { get; set; }
        public string RegistroSanitario { get; set; }
        public bool RequiereReceta { get; set; }
        public string GrupoControl { get; set; }
        public bool Fraccionable { get; set; }
        public decimal PiezasPorCaja { get; set; }

        // Datos fiscales (CFDI)
        public decimal IvaTasa { get; set; }
        public string ClaveProdServ { get; set; }
        public string ClaveUnidad { get; set; }
        public string ObjetoImp { get; set; }

        /// <summary>Same rule as ProductoRepository.ListarBajoStock: existence at or below the minimum.</summary>
        public bool BajoStock => Existencia <= StockMinimo;

        /// <summary>Copia superficial, para editar sin tocar el original.</summary>
        public Producto Copiar() => (Producto)MemberwiseClone();
    }
}
