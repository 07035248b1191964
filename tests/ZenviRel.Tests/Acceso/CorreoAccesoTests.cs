/*
 * Exercises EmailAccessService against a NubeServer run by NubeLocal. It covers registering and
 * changing the recovery address, and resetting the password with an e-mailed code, with a link
 * passed through AccessLinkChannel, and offline with emergency codes. It also covers the inputs
 * the service must refuse. Each test builds its own NubeLocal, so the database and the server
 * start empty. Codes are never typed in: n.Code and n.LinkCode read them from the last mail the
 * server recorded, so each read must follow the step that sent that mail. Results are checked
 * through the service's Profile, Accounts and Pending queries and by signing in through
 * AuthService.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Xunit;
using ZenviRel.UI;

namespace ZenviRel.Tests.Acceso
{
    /// <summary>Recovery e-mail, reset by code, by link and offline through EmailAccessService and the stand-in.</summary>
    public class CorreoAccesoTests
    {
        /// <summary>
        /// Registers the recovery address for the signed-in admin and returns its emergency codes;
        /// the padded, mixed-case input ends up stored trimmed and lowercased, as the first test
        /// shows.
        /// </summary>
        static async Task<string[]> Registrar(NubeLocal n)
        {
            var inicio = await n.Correo.BeginEmail(" Duena@Farmacia.MX ", "admin123");
            var guardado = await n.Correo.ConfirmEmail(inicio.RequestId, n.Code);
            return guardado.EmergencyCodes;
        }

        [Fact]
        public async Task RegistraYVerificaElCorreoYEntregaCodigosDeEmergencia()
        {
            using (var n = new NubeLocal())
            {
                var codigos = await Registrar(n);
                // Ten codes, none of them repeated.
                Assert.Equal(10, codigos.Distinct().Count());
                Assert.Equal("duena@farmacia.mx", n.Correo.Profile(n.Session.UsuarioActual.Id, true).Email);
                Assert.Equal("admin", n.Correo.Accounts("duena@farmacia.mx").Single().Username);
                // A new address: the current one confirms first, then the new one, under the same request.
                n.Nube.Store.AccessSent.Clear();
                var cambio = await n.Correo.BeginEmail("nueva@farmacia.mx", "admin123");
                // n.Code is read again for each confirmation: the first confirmation only reports
                // that the new address still needs its own code, and the second, with the code
                // from the last recorded mail, returns ten new emergency codes.
                Assert.True((await n.Correo.ConfirmEmail(cambio.RequestId, n.Code)).NeedsNewEmailCode);
                Assert.Equal(10, (await n.Correo.ConfirmEmail(cambio.RequestId, n.Code)).EmergencyCodes.Length);
                // Once the change completes, the old address lists no accounts and the profile
                // shows the new address.
                Assert.Empty(n.Correo.Accounts("duena@farmacia.mx"));
                Assert.Equal("nueva@farmacia.mx", n.Correo.Profile(n.Session.UsuarioActual.Id, true).Email);
            }
        }

        [Fact]
        public async Task RestableceConElCodigoDelCorreoYAvisaAlServicio()
        {
            using (var n = new NubeLocal())
            {
                await Registrar(n);
                var inicio = await n.Correo.BeginReset("duena@farmacia.mx", 0);
                // Reset takes the request id, the code from the last mail and the new password
                // twice; the username it returns names the account that was changed.
                var guardado = await n.Correo.Reset(inicio.RequestId, n.Code, "NuevaClave1", "NuevaClave1");
                Assert.Equal("admin", guardado.Username);
                Assert.NotNull(n.Auth.Login("admin", "NuevaClave1"));
                // The notice goes out in the background, so Eventually polls until the last
                // recorded mail begins with Aviso.
                Assert.True(n.Eventually(() => n.Nube.Store.AccessMail.Last().Item2.StartsWith("Aviso")));
            }
        }

        [Fact]
        public async Task ElEnlaceDelCorreoLlegaPorElCanalYAutorizaElCambio()
        {
            using (var n = new NubeLocal())
            {
                await Registrar(n);
                var inicio = await n.Correo.BeginReset("duena@farmacia.mx", 0);
                // The link is built as the mail would carry it, from the request id and the second
                // word of the last mail.
                var enlace = AccessLink.Parse("zenvirel-acceso://confirmar?solicitud=" + inicio.RequestId + "&codigo=" + n.LinkCode);
                AccessLinkChannel.Start();
                // Forward is retried until it returns true because the channel has only just been
                // started; Peek is then polled until it holds this request.
                Assert.True(n.Eventually(() => AccessLinkChannel.Forward(enlace)));
                Assert.True(n.Eventually(() => AccessLinkChannel.Peek?.RequestId == inicio.RequestId));
                var recibido = AccessLinkChannel.Peek;
                // The forwarded request is still pending with kind reset, and its code completes
                // the reset just like the e-mailed code.
                Assert.Equal("reset", n.Correo.Pending(recibido.RequestId).Kind);
                await n.Correo.Reset(recibido.RequestId, recibido.Code, "ClaveDelEnlace1", "ClaveDelEnlace1");
                Assert.NotNull(n.Auth.Login("admin", "ClaveDelEnlace1"));
            }
        }

        [Fact]
        public async Task CadaCodigoDeEmergenciaSirveUnaSolaVezSinInternet()
        {
            using (var n = new NubeLocal())
            {
                // Same registration as Registrar, chained with ContinueWith and Unwrap instead.
                var codigos = await n.Correo.BeginEmail("duena@farmacia.mx", "admin123").ContinueWith(t => n.Correo.ConfirmEmail(t.Result.RequestId, n.Code)).Unwrap();
                // Disposing the server leaves no service to reach, so everything after this runs
                // without the network.
                n.Nube.Dispose();
                // The fourth code, lowercased and with spaces in place of dashes, is still
                // accepted, so ResetOffline does not demand the printed form.
                var codigo = codigos.EmergencyCodes[3].ToLowerInvariant().Replace("-", " ");
                Assert.Equal("admin", n.Correo.ResetOffline(codigo, "SinInternet1", "SinInternet1").Username);
                Assert.NotNull(n.Auth.Login("admin", "SinInternet1"));
                // Once used, the same code is refused even in its exact printed form.
                var otra = Assert.Throws<InvalidOperationException>(() => n.Correo.ResetOffline(codigos.EmergencyCodes[3], "OtraClave12", "OtraClave12"));
                Assert.Equal("El código de emergencia no es válido o ya se usó.", otra.Message);
                n.Correo.FlushNotifications();
            }
        }

        [Fact]
        public async Task RechazaCodigoEquivocadoCorreoMalEscritoYRespuestasDeOtraLlave()
        {
            using (var n = new NubeLocal())
            {
                // An address with nothing after the @ is refused before any request is started.
                Assert.Equal("Escribe un correo válido al que tengas acceso.",
                    (await Assert.ThrowsAsync<ArgumentException>(() => n.Correo.BeginEmail("duena@", "admin123"))).Message);
                await Registrar(n);
                var inicio = await n.Correo.BeginReset("duena@farmacia.mx", 0);
                Assert.Equal("El código no es correcto.",
                    (await Assert.ThrowsAsync<InvalidOperationException>(() => n.Correo.Reset(inicio.RequestId, "00000000", "NuevaClave1", "NuevaClave1"))).Message);
                // The service's answers, checked with a key that is not the service's, change nothing.
                n.Nube.Store.AccessSent.Clear();
                // A service built with the modulus of a freshly made 2048-bit RSA key cannot
                // verify the server's signed answers.
                var ajena = n.Access(Convert.ToBase64String(new System.Security.Cryptography.RSACryptoServiceProvider(2048).ExportParameters(false).Modulus));
                inicio = await ajena.BeginEmail("otra@farmacia.mx", "admin123");
                // Confirmation fails and no profile is stored through that service; the registered
                // address and the admin password stay as they were.
                await Assert.ThrowsAsync<InvalidOperationException>(() => ajena.ConfirmEmail(inicio.RequestId, n.Code));
                Assert.Null(ajena.Profile(n.Session.UsuarioActual.Id, true));
                Assert.Equal("duena@farmacia.mx", n.Correo.Profile(n.Session.UsuarioActual.Id, true).Email);
                Assert.NotNull(n.Auth.Login("admin", "admin123"));
            }
        }

        [Fact]
        public async Task UnaSolicitudVenceYNoSePideOtroCorreoAntesDeTiempo()
        {
            using (var n = new NubeLocal())
            {
                await Registrar(n);
                var inicio = await n.Correo.BeginReset("duena@farmacia.mx", 0);
                // A second reset for the same address right away is refused with a message that
                // begins with Espera.
                var espera = await Assert.ThrowsAsync<InvalidOperationException>(() => n.Correo.BeginReset("duena@farmacia.mx", 0));
                Assert.StartsWith("Espera ", espera.Message);
                using (var cn = n.Db.Factory.CreateOpenConnection())
                    cn.Execute("UPDATE acceso_solicitudes SET expira = @ayer", new { ayer = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds() });
                // An expired request is no longer pending, and its code no longer resets the
                // password.
                Assert.Null(n.Correo.Pending(inicio.RequestId));
                await Assert.ThrowsAsync<InvalidOperationException>(() => n.Correo.Reset(inicio.RequestId, n.Code, "NuevaClave1", "NuevaClave1"));
                // An expired request no longer holds the next one back.
                n.Nube.Store.AccessSent.Clear();
                Assert.NotNull((await n.Correo.BeginReset("duena@farmacia.mx", 0)).RequestId);
            }
        }
    }
}
