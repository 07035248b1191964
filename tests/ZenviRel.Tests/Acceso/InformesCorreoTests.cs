/*
 * Exercises EmailReportService with NubeLocal's database and NubeServer. It checks that a cash cut
 * reaches the server, when daily reports, weekly reports and cuts are queued, and how the wait
 * grows between failed sends. Each test turns reports on through Activar and makes cash cuts with
 * Corte through CajaRepository. Queue, Tick and SendPending take the clock as an argument, so due
 * times and retries are tested without waiting.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using ZenviRel.Data.Repositories;
using ZenviRel.Services;

namespace ZenviRel.Tests.Acceso
{
    /// <summary>E-mail reports through EmailReportService and the stand-in: due times and retries.</summary>
    public class InformesCorreoTests
    {
        /// <summary>
        /// Starts reports for a mixed-case address and branch, then confirms with the code the
        /// server holds for its single report client; the cut test shows the address kept
        /// lowercased.
        /// </summary>
        static async Task<EmailReportService> Activar(NubeLocal n, EmailReportService informes)
        {
            await informes.BeginReports("Duena@Farmacia.mx", "Centro");
            await informes.ConfirmReports(n.Nube.Store.ReportClients.Values.Single().Code);
            return informes;
        }

        /// <summary>
        /// Opens and closes a drawer on EQUIPO-1 with 500 in and 500 counted, which yields one cash
        /// cut.
        /// </summary>
        static void Corte(NubeLocal n)
        {
            var cajas = new CajaRepository(n.Db.Factory);
            int usuario = n.Session.UsuarioActual.Id;
            cajas.CerrarCaja(cajas.AbrirCaja(usuario, 500m, "EQUIPO-1"), 500m, usuario);
        }

        [Fact]
        public async Task ElCorteLlegaFirmadoAlServicio()
        {
            using (var n = new NubeLocal())
            {
                // This first cut happens before reports are on, so only the second cut is sent,
                // yet its subject numbers it #2.
                Corte(n);
                var informes = await Activar(n, n.Reports());
                Corte(n);
                informes.Tick(DateTime.Now);
                var recibido = n.Nube.Store.Reports.Single(r => r.Message.Kind == "corte");
                Assert.Equal("duena@farmacia.mx", recibido.Email);
                Assert.StartsWith("Corte de caja #2", recibido.Message.Subject);
                Assert.Equal("aceptado", informes.History().Single(h => h.Kind == "corte").State);
            }
        }

        [Fact]
        public async Task CadaInformeVenceASuHoraUnaVez()
        {
            using (var n = new NubeLocal())
            {
                var informes = await Activar(n, n.Reports());
                informes.SaveSettings(true, true, true, true, false, 8);
                // At 07:59 on this Monday nothing is queued. At 08:00 the daily report for the day
                // before and the weekly report for the week before are queued. At 13:00 nothing is
                // added twice.
                var lunes = new DateTime(2026, 3, 2, 7, 59, 0);
                informes.Queue(informes.Settings(), lunes);
                Assert.Empty(informes.History());
                informes.Queue(informes.Settings(), lunes.AddMinutes(1));
                informes.Queue(informes.Settings(), lunes.AddHours(5));
                Assert.Equal(new[] { "diario 2026-03-01", "semanal 2026-02-23" }, informes.History().Select(h => h.Kind + " " + h.Period).OrderBy(x => x));
                // Tuesday: the next day only; a cut is queued at once, by its number.
                Corte(n);
                // The Tuesday 03:00 call adds only Monday's daily report and the new cut, which is
                // queued at once by its number; LastCut then records cut 1.
                informes.Queue(informes.Settings(), lunes.AddDays(1).AddHours(3));
                Assert.Equal(new[] { "diario 2026-03-02", "corte 1", "semanal 2026-02-23", "diario 2026-03-01" },
                    informes.History().Select(h => h.Kind + " " + h.Period));
                Assert.Equal(1, informes.Settings().LastCut);
            }
        }

        [Fact]
        public async Task UnEnvioFallidoSeReintentaConEsperaCreciente()
        {
            using (var n = new NubeLocal())
            {
                var informes = await Activar(n, n.Reports());
                informes.SaveSettings(true, true, false, false, false, 8);
                var cliente = informes.Settings().ClientId;
                // Same database, but this client aims at loopback port 9, so every send fails as
                // no connection.
                var sinRed = n.Reports("http://127.0.0.1:9/informes-pos/api/v1/");
                Corte(n);
                var ahora = DateTime.Now;
                sinRed.Queue(sinRed.Settings(), ahora);
                // The first try, at the start, fails; at 59 seconds nothing is retried yet.
                sinRed.SendPending(cliente, ahora);
                sinRed.SendPending(cliente, ahora.AddSeconds(59));
                var envio = sinRed.History().Single();
                Assert.Equal(1, envio.Attempts);
                Assert.Equal("No hay conexión con el servicio de informes.", envio.LastError);
                // At 60 seconds the second try runs. The next try waits 120 seconds, so at 179
                // seconds the attempts stay at 2.
                sinRed.SendPending(cliente, ahora.AddSeconds(60));
                Assert.Equal(2, sinRed.History().Single().Attempts);
                sinRed.SendPending(cliente, ahora.AddSeconds(60 + 119));
                Assert.Equal(2, sinRed.History().Single().Attempts);
                // A service with the working client sends the pending report at 180 seconds.
                // sinRed sees it accepted because both services share the database.
                n.Reports().SendPending(cliente, ahora.AddSeconds(60 + 120));
                Assert.Equal("aceptado", sinRed.History().Single().State);
                Assert.Single(n.Nube.Store.Reports);
            }
        }
    }
}
