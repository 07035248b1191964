/*
 * Runs the transfer jobs between two branches of one business from end to end. Negocio signs an
 * owner in through a temporary database, creates the business with two branches and links a
 * Sucursal to each, all against the shared server in nube, which keeps the transfer documents.
 * Tests then act through each branch's Traspasos service to dispatch, sync, receive and return
 * documents, and they compare each branch's lot and stock strings. Every test must call Negocio
 * first, because the branch fields stay null until then. Dispose closes both branches before the
 * server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access.BranchStock;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Transfers;
using Xunit;
using ZenviRel.Data.Repositories;
using ZenviRel.Services;
using ZenviRel.Tests.Nube;
using ZenviRel.UI;
using ZenviRel.UI.Forms;
using ZenviRel.UI.Transfers;

namespace ZenviRel.Tests.Traspasos
{
    /// <summary>Two branches of one business linked to the stand-in, as the jobs use them.</summary>
    [Collection("Formularios")]
    public class TraspasosTests : IDisposable
    {
        /// <summary>
        /// Shared by both branches and by the relay that the stock tests reach through its BaseUrl;
        /// Dispose releases it after the branches.
        /// </summary>
        readonly NubeStandIn nube = new NubeStandIn();
        Sucursal centro, norte;

        /// <summary>
        /// The setup database only serves the sign-in and branch creation and is disposed before
        /// linking. The first branch passes a null business id and a business name, which creates
        /// the business; the second passes that business's id and no name, so both branches end up
        /// in one business.
        /// </summary>
        async Task Negocio()
        {
            CloudReply owner; CloudBranch a, b;
            using (var db = new TempDb())
            {
                var cloud = nube.Cloud(db);
                owner = await cloud.SignIn("duena@farmacia.mx", "clave-segura-1", true);
                a = await cloud.CreateBranch(owner, null, "Farmacia Sol", "Centro");
                b = await cloud.CreateBranch(owner, a.BusinessId, null, "Norte");
            }
            centro = await Sucursal.Vinculada(nube, owner, a);
            norte = await Sucursal.Vinculada(nube, owner, b);
        }

        public void Dispose() { centro?.Dispose(); norte?.Dispose(); nube.Dispose(); }

        /// <summary>
        /// Gives a fresh 32-hex-digit string on each call, passed as the last argument of each
        /// transfer operation so that no two operations share one.
        /// </summary>
        static string Id() => Guid.NewGuid().ToString("N");

        /// <summary>Send two lots, receive them (one line into another local product, one expired lot accepted), return part, sync both ways.</summary>
        [Fact]
        public async Task EnvioRecepcionYDevolucion_MuevenLotesYExistenciasEnAmbasSucursales()
        {
            await Negocio();
            // Centro holds lot A1 with 10 units; sending 4 leaves A1:6 and a stock of 6 as soon as
            // the transfer is dispatched, before anyone receives it.
            int p1 = centro.Producto("Paracetamol 500 mg", "750100", "Paracetamol", ("A1", "2099-01-31", 10));
            int p2 = centro.Producto("Ibuprofeno 400 mg", "750200", "Ibuprofeno", ("B1", "2099-02-28", 5));
            int q1 = norte.Producto("Paracetamol 500 mg", "750100", "Paracetamol");
            int q2 = norte.Producto("Ibuprofeno genérico", "990200", "Ibuprofeno");

            var envio = await centro.Traspasos.DespacharAsync(norte.Id, new List<TransferSendItem>
            {
                new TransferSendItem { ProductId = p1, LotId = centro.Lote(p1, "A1"), Quantity = 4 },
                new TransferSendItem { ProductId = p2, LotId = centro.Lote(p2, "B1"), Quantity = 2 }
            }, "Surtido semanal", Id());
            Assert.Equal("en_transito", envio.Status);
            Assert.Equal("A1:6", centro.Lotes(p1));
            Assert.Equal(6m, centro.Existencia(p1));
            // The ibuprofen lot expired on the way.
            nube.Server.Store.TransferDocuments.Single().Lines.Single(l => l.LineNumber == 2).ExpiryDate = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");

            // Norte learns of the document only through this sync; GetDetalle then finds it under
            // the sender's id.
            await norte.Traspasos.SincronizarAsync();
            var recibido = norte.Traspasos.GetDetalle(envio.Id);
            var lineas = new List<TransferReceiveItem> { new TransferReceiveItem { LineNumber = 1, ProductId = q1, Quantity = 4 }, new TransferReceiveItem { LineNumber = 2, ProductId = q2, Quantity = 2 } };
            await Assert.ThrowsAsync<InvalidOperationException>(() => norte.Traspasos.RecibirAsync(envio.Id, lineas, "", Id()));
            lineas[1].AcceptExpired = true;
            await norte.Traspasos.RecibirAsync(recibido.Id, lineas, "Llegó completo", Id());
            Assert.Equal(4m, norte.Existencia(q1));
            Assert.Equal("A1:4", norte.Lotes(q1));
            Assert.Equal("B1:2", norte.Lotes(q2));
            // After receiving, Norte has nothing pending; Centro sees the complete receipt only
            // after its own TickAsync.
            Assert.Equal(0, norte.Traspasos.Estado.Pending);
            await centro.Traspasos.TickAsync();
            Assert.Equal("recibido_completo", centro.Traspasos.GetDetalle(envio.Id).Status);

            var opciones = await norte.Traspasos.OpcionesDevolucionAsync(envio.Id);
            Assert.Equal(new[] { 4m, 2m }, opciones.Returnable.Select(x => x.Available));
            var devolucion = await norte.Traspasos.DevolverAsync(envio.Id, new List<TransferReturnLine> { new TransferReturnLine { OriginalLineNumber = 1, ProductId = q1, Unit = "pieza", Quantity = 1 } }, "Caja dañada", Id());
            Assert.Equal("en_transito", devolucion.Status);
            Assert.Equal("A1:3", norte.Lotes(q1));
            Assert.Equal(3m, (await norte.Traspasos.OpcionesDevolucionAsync(envio.Id)).Returnable.First().Available);

            await centro.Traspasos.SincronizarAsync();
            // The return is a document of its own that Centro knows only after syncing, and it
            // points back to the original through ReturnOfTransferId.
            Assert.Equal(envio.Id, centro.Traspasos.GetDetalle(devolucion.Id).ReturnOfTransferId);
            await centro.Traspasos.RecibirAsync(devolucion.Id, new List<TransferReceiveItem> { new TransferReceiveItem { LineNumber = 1, ProductId = p1, Quantity = 1 } }, "", Id());
            // The returned unit comes back as a second A1 lot beside A1:6, not merged into it, so
            // Centro's stock is 6 + 1 = 7.
            Assert.Equal("A1:6 A1:1", centro.Lotes(p1));
            Assert.Equal(7m, centro.Existencia(p1));
        }
        /// <summary>Drafts: saved and cancelled without moving stock; more than the lot holds is refused.</summary>
        [Fact]
        public async Task Borrador_SeGuardaYCancela_YNoSeEnviaMasDeLoQueTieneElLote()
        {
            await Negocio();
            int p1 = centro.Producto("Paracetamol 500 mg", "750100", "Paracetamol", ("A1", "2099-01-31", 3));
            // Saving does not check the lot: 5 units are asked of a lot with 3 and the draft is
            // stored anyway; the check happens only when the draft is dispatched.
            var borrador = centro.Traspasos.GuardarBorrador(norte.Id, new List<TransferSendItem> { new TransferSendItem { ProductId = p1, LotId = centro.Lote(p1, "A1"), Quantity = 5 } }, "", Id());
            Assert.Equal("draft", borrador.Status);
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => centro.Traspasos.DespacharBorradorAsync(borrador.Id));
            Assert.Contains("existencia del lote", error.Message);
            centro.Traspasos.CancelarBorrador(borrador.Id);
            Assert.Equal("draft_cancelled", centro.Traspasos.GetDetalle(borrador.Id).Status);
            Assert.Equal("A1:3", centro.Lotes(p1));
            // Neither the draft nor its cancellation reached the server, and the lot kept its 3
            // units.
            Assert.Empty(nube.Server.Store.TransferDocuments);
        }

        /// <summary>A draft saved earlier names its destination when Traspasos is opened again.</summary>
        [Fact]
        public async Task Borrador_GuardadoAntes_NombraSuDestinoAlAbrirTraspasos()
        {
            await Negocio();
            int p1 = centro.Producto("Paracetamol 500 mg", "750100", "Paracetamol", ("A1", "2099-01-31", 3));
            centro.Traspasos.GuardarBorrador(norte.Id, new List<TransferSendItem> { new TransferSendItem { ProductId = p1, LotId = centro.Lote(p1, "A1"), Quantity = 1 } }, "", Id());
            // Only Traspasos, Session and Config are set on this otherwise empty AppServices,
            // through reflection, and that is all the form gets.
            var s = new AppServices();
            typeof(AppServices).GetProperty("Traspasos").SetValue(s, centro.Traspasos);
            typeof(AppServices).GetProperty("Session").SetValue(s, centro.Session);
            typeof(AppServices).GetProperty("Config").SetValue(s, new ConfiguracionService(new ConfiguracionRepository(centro.Db.Factory)));
            // Saved so that the finally block can restore the test runner's context.
            var previous = SynchronizationContext.Current;
            var pump = new AccountServicesTests.Pump();
            // The Shown sync's continuations run on the test's thread, not in a Windows Forms context.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(pump);
            try
            {
                using (var form = new TraspasosForm(new TransferWorkspaceAdapter(s), null, true))
                {
                    form.Show();
                    // Lets the form handle Shown, which starts a sync; Until then runs the
                    // continuations posted to the pump on this thread until the detail box names
                    // Norte.
                    Application.DoEvents();
                    var detail = (TextBox)form.Controls.Find("DetalleTraspaso", true).Single();
                    pump.Until(() => detail.Text.Contains("Norte"));
                    Assert.Contains("Centro → Norte", detail.Text);
                }
            }
            finally { WindowsFormsSynchronizationContext.AutoInstall = true; SynchronizationContext.SetSynchronizationContext(previous); }
        }

        /// <summary>The background round never throws, offline or unlinked; the error is kept for the screen.</summary>
        [Fact]
        public async Task Tick_SinServidorNoLanza_YGuardaElError()
        {
            await Negocio();
            // With the server gone the tick cannot reach it, yet it must return normally and leave
            // the failure in Estado.LastError.
            nube.Server.Dispose();
            await centro.Traspasos.TickAsync();
            Assert.NotNull(centro.Traspasos.Estado.LastError);
            // A service whose connection callback returns null, so no branch is linked, must also
            // finish a tick without throwing.
            using (var db = new TempDb())
                await new TransferService(db.Factory, new TransferClient(null, "http://127.0.0.1:9/"), () => null, true, new AppSession()).TickAsync();
        }

        /// <summary>The directory lists the business's branches; only the others with transfers on are destinations.</summary>
        [Fact]
        public async Task Directorio_MuestraLasSucursalesDelNegocio()
        {
            await Negocio();
            var sucursales = await centro.Traspasos.DirectorioSucursalesAsync();
            // The directory lists both branches, the caller's own included; ListarSucursalesAsync
            // keeps only destinations, which leaves Norte alone for Centro.
            Assert.Equal(new[] { "Centro", "Norte" }, sucursales.Select(x => x.Name));
            Assert.All(sucursales, x => Assert.True(x.Enabled && x.HasPrimary));
            Assert.Equal(new[] { norte.Id }, (await centro.Traspasos.ListarSucursalesAsync()).Select(x => x.BranchId));
        }

        /// <summary>A search from one branch's primary is answered by the other branch's primary through the relay.</summary>
        [Fact]
        public async Task Existencias_LasContestaLaPrincipalDeLaOtraSucursal()
        {
            await Negocio();
            norte.Producto("Amoxicilina 500 mg", "750300", "Amoxicilina", ("C1", "2099-01-31", 7));
            using (var agente = new CancellationTokenSource())
            {
                // Norte's agent runs on the thread pool until it is cancelled; it answers the
                // search that Centro sends through the relay.
                var respuesta = Task.Run(() => Existencias(norte).RunAgent(agente.Token));
                var reply = await Existencias(centro).Search(new StockQuery { Text = "amoxi", ExactCode = false });
                // Cancelled once the reply is in; awaiting respuesta afterwards lets the agent end
                // and raises any exception it threw.
                agente.Cancel();
                var sucursal = Assert.Single(reply.Branches);
                Assert.Equal(("Norte", "checked"), (sucursal.BranchName, sucursal.Status));
                Assert.Equal(("Amoxicilina 500 mg", 7m), (sucursal.Items.Single().Name, sucursal.Items.Single().Quantity));
                await respuesta;
            }
        }

        /// <summary>
        /// Builds a branch's stock service over that branch's database and the server's relay path.
        /// The connection callback reads the branch's cloud state each time it is called, taking
        /// the token, device, branch, business and generation from it.
        /// </summary>
        BranchStockService Existencias(Sucursal s) => new BranchStockService(s.Db.Factory, new BranchStockClient(nube.Server.BaseUrl + "farmacia-local-respaldos/api/v1/inventario-sucursales/"), () =>
        {
            var estado = s.Cloud.State();
            return new BranchStockConnection { DeviceToken = estado.DeviceToken, DeviceId = estado.DeviceId, BranchId = estado.Branch.Id, BusinessId = estado.Branch.BusinessId, Generation = estado.Branch.Generation };
        });
    }
}
