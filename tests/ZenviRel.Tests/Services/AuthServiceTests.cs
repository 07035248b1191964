/*
 * Tests first-run setup and AuthService over a UsuarioRepository. The setup wizard creates an
 * administrator who then logs in with the password. PIN authorisation depends on the PIN owner's
 * permissions. An administrator with no PIN must set one. Demo mode creates its admin once.
 */
using System;
using Dapper;
using Xunit;
using ZenviRel.Core.Models;
using ZenviRel.Data.Repositories;
using ZenviRel.Services;
using ZenviRel.Services.Security;

namespace ZenviRel.Tests.Services
{
    public class AuthServiceTests
    {
        [Fact]
        public void ElAsistenteCreaAlAdministradorQueLuegoIniciaSesionSoloConSuContrasena()
        {
            using (var db = new TempDb())
            {
                var inicio = new FirstRunService(db.Factory);
                Assert.True(inicio.Pendiente);
                // Wizard inputs: display name, username, password, business name, two empty
                // fields, no email setup, and the administrator's PIN "4826".
                inicio.Completar("Ana", "ana", "clave-segura1", "Farmacia Sol", "", "", (EmailServicesSetupDraft)null, "4826");
                Assert.False(inicio.Pendiente);

                var auth = new AuthService(new UsuarioRepository(db.Factory));
                // Spaces around the username are accepted, while a wrong password or an unknown
                // user gives null.
                var ana = auth.Login(" ana ", "clave-segura1");
                Assert.NotNull(ana);
                Assert.Null(auth.Login("ana", "clave-segura2"));
                Assert.Null(auth.Login("nadie", "clave-segura1"));
                // The wizard already stored a PIN, so no PIN setup is required.
                Assert.False(auth.RequiereConfigurarPin(ana));
                Assert.Contains("usuarios.administrar", auth.ObtenerPermisos(ana.Id));
            }
        }

        [Fact]
        public void SoloElPinDeQuienTieneElPermisoAutoriza()
        {
            using (var db = new TempDb())
            {
                new FirstRunService(db.Factory).Completar("Ana", "ana", "clave-segura1", "Farmacia Sol", "", "", (EmailServicesSetupDraft)null, "4826");
                var usuarios = new UsuarioRepository(db.Factory);
                var auth = new AuthService(usuarios);
                PasswordHasher.CrearHash("beto-clave1", out var hash, out var salt);
                // Beto has role 3, a salted password hash and a self-contained PIN hash for
                // "5555".
                usuarios.Crear(new Usuario { Nombre = "Beto", NombreUsuario = "beto", PasswordHash = hash, Salt = salt, PinHash = PasswordHasher.CrearHashAutocontenido("5555"), RolId = 3, Activo = true, FechaCreacion = DateTime.Now });

                Assert.True(auth.HayAutorizadorPorPin("reportes.ver"));
                // Only Ana's PIN authorises "reportes.ver", and the call returns her user; a PIN
                // one digit off gives null.
                Assert.Equal("ana", auth.AutorizarPorPin("4826", "reportes.ver")?.NombreUsuario);
                Assert.Null(auth.AutorizarPorPin("4827", "reportes.ver"));
                // The cashier's own PIN does not grant a permission the cashier lacks.
                Assert.Null(auth.AutorizarPorPin("5555", "reportes.ver"));
                // "1234" is rejected as a new PIN.
                Assert.Throws<ArgumentException>(() => AuthService.ValidarPinNuevo("1234"));
            }
        }

        [Fact]
        public void UnAdministradorSinPinDebeConfigurarloAntesDeEntrar()
        {
            using (var db = new TempDb())
            {
                var usuarios = new UsuarioRepository(db.Factory);
                var auth = new AuthService(usuarios);
                PasswordHasher.CrearHash("clave-segura1", out var hash, out var salt);
                int id = usuarios.Crear(new Usuario { Nombre = "Ana", NombreUsuario = "ana", PasswordHash = hash, Salt = salt, PinHash = PasswordHasher.CrearHashAutocontenido("4826"), RolId = 1, Activo = true, FechaCreacion = DateTime.Now });
                // An administrator saved before PINs were required.
                using (var cn = db.Factory.CreateOpenConnection()) cn.Execute("UPDATE usuarios SET pin_hash = NULL WHERE id = @id", new { id });

                // With pin_hash cleared, the password login still works, but the user must set a
                // PIN until EstablecerPin stores one.
                var ana = auth.Login("ana", "clave-segura1");
                Assert.True(auth.RequiereConfigurarPin(ana));
                auth.EstablecerPin(id, "4826");
                Assert.False(auth.RequiereConfigurarPin(auth.Login("ana", "clave-segura1")));
            }
        }

        [Fact]
        public void ElModoDemoCreaAdminUnaSolaVez()
        {
            using (var db = new TempDb())
            {
                var auth = new AuthService(new UsuarioRepository(db.Factory));
                // The first call creates the admin, and the second returns null because one
                // already exists; "admin"/"admin123" then logs in.
                Assert.NotNull(auth.AsegurarUsuarioAdmin());
                Assert.Null(auth.AsegurarUsuarioAdmin());
                Assert.NotNull(auth.Login("admin", "admin123"));
            }
        }
    }
}
