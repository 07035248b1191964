namespace ZenviRel.Core.Models
{
    /// <summary>Servicio del catálogo rápido de venta (sin producto ni existencias).</summary>
    public class ServicioCatalogo
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        /// <summary>Precio en centavos enteros: 12.50 se guarda como 1250.</summary>
        public long PrecioCentavos { get; set; }
        public bool Activo { get; set; }
        /// <summary>Cada cambio la incrementa; una edición con una revisión vieja se rechaza.</summary>
        public int Revision { get; set; }

        public decimal Precio => PrecioCentavos / 100m;
    }
}
