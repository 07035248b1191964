/*
 * Plain data holder for a product category with an active flag.
 */
namespace ZenviRel.Core.Models
{
    public class Categoria
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public bool Activo { get; set; }
    }
}
