/*
 * Wraps the user repository with input checks and hashing: create and update trim and validate the
 * user, and passwords and PINs are hashed through PasswordHasher before reaching the repository.
 * Role and permission queries and individual overrides go straight to the repository unchanged.
 * Crear, Actualizar, CambiarPassword and EstablecerPin throw ArgumentException, or
 * ArgumentNullException for a null user, before calling the repository when input is rejected.
 */
using System;
using System.Collections.Generic;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;
using ZenviRel.Services.Security;

namespace ZenviRel.Services
{
    /// <summary>
    /// Administración de usuarios y roles.
    /// </summary>
    public class UsuarioService
    {
        private readonly IUsuarioRepository _usuarios;

        public UsuarioService(IUsuarioRepository usuarios) { _usuarios = usuarios; }

        /// <summary>
        /// Inactive users are included unless the caller passes false.
        /// </summary>
        public List<Usuario> Listar(bool incluirInactivos = true) => _usuarios.Listar(incluirInactivos);
        public List<Rol> ListarRoles() => _usuarios.ListarRoles();

        public Usuario ObtenerPorId(int id) => _usuarios.ObtenerPorId(id);

        /// <summary>
        /// Checks run in a fixed order: required fields, then a non-blank password, then a lookup
        /// by the trimmed user name. The trimmed form is the same one that gets stored, so " ana "
        /// is looked up as "ana". Returns whatever the repository's Crear returns.
        /// </summary>
        public int Crear(Usuario usuario, string password, string pin)
        {
            Validar(usuario);
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentException("La contraseña es obligatoria.");
            if (_usuarios.ObtenerPorNombreUsuario(usuario.NombreUsuario.Trim()) != null)
                throw new ArgumentException("Ya existe un usuario con ese nombre de usuario.");

            // CrearHash yields a separate hash and salt, and both are stored.
            PasswordHasher.CrearHash(password, out string hash, out string salt);
            usuario.NombreUsuario = usuario.NombreUsuario.Trim();
            usuario.Nombre = usuario.Nombre.Trim();
            usuario.PasswordHash = hash;
            usuario.Salt = salt;
            // The PIN is checked only after the names and password hash are already written onto
            // the caller's object. A PIN rejected here therefore throws with those changes left on
            // the instance, and nothing is saved.
            AuthService.ValidarPinNuevo(pin, obligatorio: false);
            // A null or empty PIN stores no PIN hash. Any other PIN uses the self-contained hash
            // form, which has no separate salt.
            usuario.PinHash = string.IsNullOrEmpty(pin) ? null : PasswordHasher.CrearHashAutocontenido(pin);
            usuario.Activo = true;
            // Local time, not UTC.
            usuario.FechaCreacion = DateTime.Now;
            return _usuarios.Crear(usuario);
        }

        /// <summary>
        /// Only validates and trims the names. The password and PIN change solely through
        /// CambiarPassword and EstablecerPin.
        /// </summary>
        public void Actualizar(Usuario usuario)
        {
            Validar(usuario);
            usuario.NombreUsuario = usuario.NombreUsuario.Trim();
            usuario.Nombre = usuario.Nombre.Trim();
            _usuarios.Actualizar(usuario);
        }

        public void CambiarPassword(int usuarioId, string nuevaPassword)
        {
            // Whitespace-only passwords are rejected. Each change gets a fresh salt from
            // CrearHash.
            if (string.IsNullOrWhiteSpace(nuevaPassword)) throw new ArgumentException("La contraseña es obligatoria.");
            PasswordHasher.CrearHash(nuevaPassword, out string hash, out string salt);
            _usuarios.CambiarPassword(usuarioId, hash, salt);
        }

        public void EstablecerPin(int usuarioId, string pin)
        {
            AuthService.ValidarPinNuevo(pin, obligatorio: false);
            // Passing null or an empty PIN clears the stored PIN by sending a null hash to
            // CambiarPin.
            string hash = string.IsNullOrEmpty(pin) ? null : PasswordHasher.CrearHashAutocontenido(pin);
            _usuarios.CambiarPin(usuarioId, hash);
        }

        public void CambiarActivo(int usuarioId, bool activo) => _usuarios.CambiarActivo(usuarioId, activo);

        // --- Permisos finos ---

        public List<Permiso> ListarPermisos() => _usuarios.ListarPermisos();

        /// <summary>Permisos que otorga el rol base de un usuario.</summary>
        public HashSet<string> PermisosDeRol(int rolId) => _usuarios.ObtenerPermisosDeRol(rolId);

        /// <summary>Ajustes individuales de un usuario (id de permiso → concedido/denegado).</summary>
        public Dictionary<int, bool> ObtenerOverrides(int usuarioId) => _usuarios.ObtenerOverrides(usuarioId);

        /// <summary>Permisos efectivos del usuario.</summary>
        public HashSet<string> PermisosEfectivos(int usuarioId) => _usuarios.ObtenerPermisos(usuarioId);

        /// <summary>Fija un ajuste individual de permiso.</summary>
        public void EstablecerOverride(int usuarioId, int permisoId, bool? permitido) =>
            _usuarios.EstablecerOverride(usuarioId, permisoId, permitido);

        /// <summary>
        /// Shared by Crear and Actualizar. It requires a non-null user, a non-blank name and user
        /// name, and a positive RolId; a RolId of 0 means no role was selected.
        /// </summary>
        private static void Validar(Usuario u)
        {
            if (u == null) throw new ArgumentNullException(nameof(u));
            if (string.IsNullOrWhiteSpace(u.Nombre)) throw new ArgumentException("El nombre es obligatorio.");
            if (string.IsNullOrWhiteSpace(u.NombreUsuario)) throw new ArgumentException("El nombre de usuario es obligatorio.");
            if (u.RolId <= 0) throw new ArgumentException("Debe seleccionar un rol.");
        }
    }
}
