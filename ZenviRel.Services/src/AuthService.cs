/*
 * Checks passwords and authorization PINs against hashes made by PasswordHasher, seeds the first
 * administrator, and validates new passwords and PINs. Users and their permission keys come from
 * the repository. PIN checks scan the list from Listar(false) and load permissions per user, so
 * another user can approve an action without replacing the logged-in session. The static Validar
 * methods only throw ArgumentException. EstablecerPin runs its own check, but CambiarPassword
 * hashes whatever it gets, so the password rules hold only if callers run ValidarPasswordNueva
 * first.
 */
using System;
using System.Collections.Generic;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;
using ZenviRel.Services.Security;

namespace ZenviRel.Services
{
    /// <summary>Autenticación y gestión básica de usuarios/permisos.</summary>
    public class AuthService
    {
        private readonly IUsuarioRepository _usuarios;

        public AuthService(IUsuarioRepository usuarios) { _usuarios = usuarios; }

        /// <summary>Valida credenciales; devuelve el usuario si son correctas.</summary>
        public Usuario Login(string nombreUsuario, string password)
        {
            if (string.IsNullOrWhiteSpace(nombreUsuario)) return null;
            // Only the user name is trimmed; the password is compared exactly as typed. Unknown,
            // inactive and mismatched accounts all yield null, so callers can't tell which one
            // failed.
            var u = _usuarios.ObtenerPorNombreUsuario(nombreUsuario.Trim());
            if (u == null || !u.Activo) return null;
            if (!PasswordHasher.Verificar(password, u.PasswordHash, u.Salt)) return null;
            return u;
        }

        public HashSet<string> ObtenerPermisos(int usuarioId) => _usuarios.ObtenerPermisos(usuarioId);

        /// <summary>Crea el usuario administrador inicial (admin / admin123) si no existe ninguno.
        /// Devuelve el usuario creado, o null si ya había usuarios.</summary>
        public Usuario AsegurarUsuarioAdmin()
        {
            // Seeding happens only when Listar(true) returns nobody; if any user exists, nothing
            // is created.
            if (_usuarios.Listar(true).Count > 0) return null;
            PasswordHasher.CrearHash("admin123", out var hash, out var salt);
            var nuevo = new Usuario
            {
                Nombre = "Administrador",
                NombreUsuario = "admin",
                PasswordHash = hash,
                Salt = salt,
                PinHash = PasswordHasher.CrearHashAutocontenido("1234"),
                RolId = 1, // Administrador
                Activo = true,
                FechaCreacion = DateTime.Now
            };
            nuevo.Id = _usuarios.Crear(nuevo);
            return nuevo;
        }

        public void CambiarPassword(int usuarioId, string nuevaPassword)
        {
            PasswordHasher.CrearHash(nuevaPassword, out var hash, out var salt);
            _usuarios.CambiarPassword(usuarioId, hash, salt);
        }

        public static void ValidarPasswordNueva(string password)
        {
            if (string.IsNullOrWhiteSpace(password) || password.Length < 8)
                throw new ArgumentException("La contraseña debe tener al menos 8 caracteres.");
            if (string.Equals(password, "admin123", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Elija una contraseña diferente a la contraseña inicial.");
        }

        /// <summary>Configura el PIN de autorización (se guarda cifrado; nunca en claro).
        /// Pasar pin vacío lo elimina.</summary>
        public void EstablecerPin(int usuarioId, string pin)
        {
            ValidarPinNuevo(pin, false);
            // An empty or null pin passes validation and is stored as a null hash, which removes
            // the PIN.
            string hash = string.IsNullOrEmpty(pin) ? null : PasswordHasher.CrearHashAutocontenido(pin);
            _usuarios.CambiarPin(usuarioId, hash);
        }

        public static void ValidarPinNuevo(string pin, bool obligatorio = false)
        {
            if (string.IsNullOrEmpty(pin))
            {
                if (obligatorio) throw new ArgumentException("El administrador debe tener un PIN para autorizar acciones.");
                return;
            }
            // For example, "123" fails the length check, "12a4" fails the digit loop, and "1234"
            // passes both only to be rejected by the last check.
            if (pin.Length < 4 || pin.Length > 8) throw new ArgumentException("El PIN debe tener entre 4 y 8 dígitos.");
            foreach (char c in pin)
                if (c < '0' || c > '9') throw new ArgumentException("El PIN solamente puede contener dígitos.");
            if (pin == "1234") throw new ArgumentException("El PIN público 1234 no está permitido. Elige otro PIN.");
        }

        public bool RequiereConfigurarPin(Usuario usuario)
            => usuario != null && usuario.Activo && !usuario.TienePin
               && _usuarios.ObtenerPermisos(usuario.Id).Contains("usuarios.administrar");

        /// <summary>
        /// Stops at the first user who has a PIN and the permission, doing one permission lookup
        /// for each PIN holder checked before that.
        /// </summary>
        public bool HayAutorizadorPorPin(string permisoClave)
        {
            foreach (var u in _usuarios.Listar(false))
                if (u.TienePin && _usuarios.ObtenerPermisos(u.Id).Contains(permisoClave)) return true;
            return false;
        }

        /// <summary>
        /// A null user yields false without calling the hasher.
        /// </summary>
        public bool VerificarPin(Usuario usuario, string pin)
            => usuario != null && PasswordHasher.VerificarAutocontenido(pin, usuario.PinHash);


        /// <summary>Busca un usuario ACTIVO cuyo PIN coincida con *pin* y que tenga el permiso
        /// indicado. Permite autorizar una acción restringida (p.ej. ofrecer una oferta) sin
        /// cambiar la sesión del cajero. Devuelve el usuario autorizador o null.</summary>
        public Usuario AutorizarPorPin(string pin, string permisoClave)
        {
            // A blank or whitespace-only pin returns null without scanning any users.
            if (string.IsNullOrWhiteSpace(pin)) return null;
            foreach (var u in _usuarios.Listar(false))
            {
                // The hash is checked before permissions are loaded. If several users match the
                // pin, the first one in list order that holds the permission is returned.
                if (u.TienePin && PasswordHasher.VerificarAutocontenido(pin, u.PinHash)
                    && _usuarios.ObtenerPermisos(u.Id).Contains(permisoClave))
                    return u;
            }
            return null;
        }
    }
}
