/*
 * Holds the logged-in user, their permission keys and the open cash session. Iniciar and Cerrar
 * replace that state as a unit, and each one bumps Revision.
 */
using System.Collections.Generic;
using ZenviRel.Core.Models;

namespace ZenviRel.Services
{
    /// <summary>Sesión de la aplicación: usuario autenticado, permisos y caja activa.</summary>
    public class AppSession
    {
        public Usuario UsuarioActual { get; private set; }
        public HashSet<string> Permisos { get; private set; } = new HashSet<string>();
        /// <summary>
        /// Iniciar leaves this untouched, so a cash session survives a new login unless Cerrar ran
        /// first.
        /// </summary>
        public CajaSesion CajaActual { get; set; }

        public bool Autenticado => UsuarioActual != null;
        public long Revision { get; private set; }

        public bool HayCajaAbierta => CajaActual != null;

        public void Iniciar(Usuario usuario, HashSet<string> permisos)
        {
            // This rises on every start or close, so a saved value that no longer matches shows
            // the session changed in the meantime.
            Revision++;
            UsuarioActual = usuario;
            Permisos = permisos ?? new HashSet<string>();
        }

        public void Cerrar()
        {
            Revision++;
            UsuarioActual = null;
            Permisos = new HashSet<string>();
            CajaActual = null;
        }

        public bool TienePermiso(string clave) => Permisos != null && Permisos.Contains(clave);
    }
}
