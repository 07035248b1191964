using System;

namespace ZenviRel.Core.Models
{
    /// <summary>Promoción de un producto: 'precio_especial' o 'dos_por_uno'.</summary>
    public class Promocion
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public int ProductoId { get; set; }
        public string ProductoNombre { get; set; }
        /// <summary>'precio_especial' (como el valor por omisión de la tabla) o 'dos_por_uno'.</summary>
        public string Tipo { get; set; } = "precio_especial";
        /// <summary>Precio con la promoción (solo 'precio_especial').</summary>
        public decimal PrecioPromo { get; set; }
        public bool Activa { get; set; }
        /// <summary>null deja abierto ese extremo de la vigencia.</summary>
        public DateTime? Desde { get; set; }
        public DateTime? Hasta { get; set; }
    }

    /// <summary>Resultado de una promoción en un periodo.</summary>
    public class PromocionResultado
    {
        public int PromocionId { get; set; }
        public string Nombre { get; set; }
        public string Tipo { get; set; }
        public int Ventas { get; set; }
        public decimal Unidades { get; set; }
        public int Pares { get; set; }
        public decimal Ahorro { get; set; }
        public decimal Ingreso { get; set; }
    }
}
