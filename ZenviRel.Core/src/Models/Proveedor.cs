/*
 * Plain data holder for a supplier's contact details, with an active flag.
 */
namespace ZenviRel.Core.Models
{
    public class Proveedor
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Contacto { get; set; }
        public string Telefono { get; set; }
        public string Direccion { get; set; }
        public string Notas { get; set; }
        public bool Activo { get; set; }
    }
}
