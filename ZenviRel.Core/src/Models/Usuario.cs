using System;

namespace ZenviRel.Core.Models
{
    public class Usuario
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        /// <summary>Nombre de inicio de sesión (columna usuario).</summary>
        public string NombreUsuario { get; set; }
        public string PasswordHash { get; set; }
        public string Salt { get; set; }
        public string PinHash { get; set; }
        public int RolId { get; set; }
        public string RolNombre { get; set; }
        public bool Activo { get; set; }
        public DateTime FechaCreacion { get; set; }

        /// <summary>A blank hash counts as no PIN, as in UsuarioRepository's TRIM check.</summary>
        public bool TienePin => !string.IsNullOrWhiteSpace(PinHash);
    }

    public class Rol
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Descripcion { get; set; }
    }

    public class Permiso
    {
        public int Id { get; set; }
        /// <summary>Llave del permiso, p. ej. "venta.cancelar" (ver <see cref="Permisos"/>).</summary>
        public string Clave { get; set; }
        public string Descripcion { get; set; }
    }
}
