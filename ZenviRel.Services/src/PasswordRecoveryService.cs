/*
 * Runs a two-step password reset for an active user. CrearSolicitud issues a request tied to the
 * user name, this machine's fingerprint hash and the UTC time, and stores it as the single active
 * request. Restablecer accepts an authorization for that stored request and sets the new password.
 * CrearSolicitud must run first, and a newer request replaces the stored one.
 */
using System;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;
using ZenviRel.Licensing;

namespace ZenviRel.Services
{
    public class PasswordRecoveryService
    {
        private readonly IUsuarioRepository _usuarios;
        private readonly AuthService _auth;
        private readonly ConfiguracionService _config;

        public PasswordRecoveryService(IUsuarioRepository usuarios, AuthService auth, ConfiguracionService config)
        {
            _usuarios = usuarios;
            _auth = auth;
            _config = config;
        }

        public string CrearSolicitud(string nombreUsuario)
        {
            string nombre = (nombreUsuario ?? "").Trim();
            Usuario usuario = _usuarios.ObtenerPorNombreUsuario(nombre);
            if (usuario == null || !usuario.Activo)
                throw new ArgumentException("No existe un usuario activo con ese nombre.");
            string solicitud = PasswordRecoveryManager.CrearSolicitud(
                usuario.NombreUsuario, MachineFingerprint.ObtenerHash(), DateTime.UtcNow);
            _config.Guardar("seguridad.recuperacion.solicitud", solicitud);
            return solicitud;
        }

        public Usuario Restablecer(string autorizacion, string nuevaPassword)
        {
            string activa = _config.Get("seguridad.recuperacion.solicitud", "");
            if (string.IsNullOrWhiteSpace(activa))
                throw new InvalidOperationException("No hay una solicitud de recuperación activa. Genere una nueva.");
            PasswordRecoveryRequest solicitud;
            string motivo;
            if (!PasswordRecoveryManager.VerificarAutorizacion(
                    autorizacion, activa, MachineFingerprint.ObtenerHash(), DateTime.UtcNow, out solicitud, out motivo))
                throw new InvalidOperationException(motivo);
            // Only the fingerprint of the last authorization used is kept, so this check rejects a
            // replay of that one.
            string huella = PasswordRecoveryManager.HuellaAutorizacion(autorizacion);
            if (string.Equals(_config.Get("seguridad.recuperacion.consumida", ""), huella, StringComparison.Ordinal))
                throw new InvalidOperationException("Esta autorización ya fue utilizada.");
            Usuario usuario = _usuarios.ObtenerPorNombreUsuario(solicitud.Usuario);
            if (usuario == null || !usuario.Activo)
                throw new InvalidOperationException("El usuario ya no existe o está desactivado.");
            // Valida fortaleza sin cambiar la contraseña anterior hasta marcar el uso.
            AuthService.ValidarPasswordNueva(nuevaPassword);
            // The authorization is recorded as used before the password changes, so it cannot be
            // used again once the change has begun, even if that change throws.
            _config.Guardar("seguridad.recuperacion.consumida", huella);
            _auth.CambiarPassword(usuario.Id, nuevaPassword);
            // Clearing the active request after the change forces a new CrearSolicitud for the
            // next reset.
            _config.Guardar("seguridad.recuperacion.solicitud", "");
            return usuario;
        }
    }
}
