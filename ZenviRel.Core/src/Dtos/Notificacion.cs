namespace ZenviRel.Core.Dtos
{
    public enum SeveridadNotif
    {
        Info,
        Warning,
        Danger
    }

    /// <summary>Aviso del panel de notificaciones.</summary>
    public class Notificacion
    {
        /// <summary>'caducado', 'caducar', 'stock', 'cartera', 'caja', 'respaldo', 'nube'.</summary>
        public string Tipo { get; set; }
        public SeveridadNotif Severidad { get; set; }
        public string Icono { get; set; }
        public string Titulo { get; set; }
        public string Detalle { get; set; }
        public int Conteo { get; set; }
        /// <summary>Pantalla que abre el botón del aviso; vacía = solo informativo.</summary>
        public string Accion { get; set; }
    }
}
