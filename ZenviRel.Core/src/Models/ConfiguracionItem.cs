namespace ZenviRel.Core.Models
{
    /// <summary>Fila de la tabla configuracion.</summary>
    public class ConfiguracionItem
    {
        public string Clave { get; set; }
        public string Valor { get; set; }
    }
}
