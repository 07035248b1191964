/*
 * Tests TransferRepository directly, without a server. The constructor runs first-run setup,
 * inserts one product, and binds a context for branch Aqui of business Negocio with the
 * repository's own epoch, then accepts it. Documento builds a valid in-transit transfer from
 * Origen to Aqui with one line of 5 units, which each test bends to check one rule. The tests
 * cover page validation and cursor order, receipts (prepare, reserve, apply, acknowledge),
 * blocking by a later server checkpoint, and limits on returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrarel.Access.Transfers;
using Dapper;
using Xunit;
using ZenviRel.Data.Repositories;
using ZenviRel.Services;

namespace ZenviRel.Tests.Traspasos
{
    /// <summary>The local rules the transfer service rests on: what the server's documents, receipts and acknowledgements must satisfy.</summary>
    public class TransferRulesTests : IDisposable
    {
        /// <summary>
        /// Static, so every test in the class and Documento share the same business and branch ids.
        /// </summary>
        static readonly string Negocio = G(), Aqui = G(), Origen = G();
        readonly TempDb db = new TempDb();
        readonly TransferRepository repo;
        readonly TransferContext context;
        readonly int producto;

        public TransferRulesTests()
        {
            new FirstRunService(db.Factory).Completar("Ana", "ana", "clave-segura1", "Farmacia Sol", "", "", (EmailServicesSetupDraft)null, "4826");
            using (var c = db.Factory.CreateOpenConnection())
                producto = c.ExecuteScalar<int>("INSERT INTO productos(nombre) VALUES('Paracetamol 500 mg');SELECT last_insert_rowid();");
            repo = new TransferRepository(db.Factory);
            context = new TransferContext { AccountId = G(), BusinessId = Negocio, BranchId = Aqui, DatabaseId = G(), DeviceId = G(), Generation = 1 };
            repo.Bind(context);
            // The epoch is read back after Bind and copied into the context before it is accepted,
            // so the context matches the repository's own state.
            context.Epoch = repo.State().Epoch;
            context.Enabled = true;
            repo.AcceptContext(new TransferReply { Context = context });
        }

        public void Dispose() => db.Dispose();

        static string G() => Guid.NewGuid().ToString("N");

        static TransferDocument Documento(Action<TransferDocument> cambio = null)
        {
            // The baseline document has a lowercase 32-hex id, sequence 1, a whole quantity of 5,
            // control group "libre" and an ISO expiry date.
            var d = new TransferDocument { Id = G(), BusinessId = Negocio, FromBranchId = Origen, ToBranchId = Aqui, Status = "en_transito", Actor = "Beto", Note = "", Sequence = 1 };
            d.Lines.Add(new TransferLine { LineNumber = 1, ProductKey = G(), SourceProductId = 9, SourceLotKey = G(), SourceLotId = 9, LotCode = "L1", ExpiryDate = "2099-01-31", Medication = new TransferMedication { ControlGroup = "libre", PiecesPerBox = 1 }, Name = "Paracetamol", Unit = "pieza", Quantity = 5, UnitCost = 10 });
            cambio?.Invoke(d);
            return d;
        }

        /// <summary>
        /// Wraps documents in a page whose NextSequence becomes the new sync cursor.
        /// </summary>
        static TransferReply Pagina(long next, params TransferDocument[] documentos) => new TransferReply { Transfers = documentos.ToList(), NextSequence = next };

        /// <summary>Caches a document and receives qty of its line into the local product, as the service does once the server reserved it.</summary>
        TransferDocument Recibido(decimal qty)
        {
            // Cache, prepare, confirm the reservation with the identical request, then apply: the
            // same order the receipt test checks.
            var d = Documento();
            repo.CachePage(Pagina(1, d));
            string op = G();
            var receipt = repo.PrepareReceipt(op, d.Id, new List<TransferReceiveItem> { new TransferReceiveItem { LineNumber = 1, ProductId = producto, Quantity = qty } }, "", 1);
            repo.ConfirmReserved(op, new TransferOperation { Id = op, TransferId = d.Id, Kind = "receipt", State = "reserved", Receipt = receipt.Request });
            repo.ApplyReceipt(op);
            return d;
        }

        [Fact]
        public void Pagina_RechazaDocumentosAjenosOInvalidos_YElCursorNoRetrocede()
        {
            // Each change breaks one rule: a foreign business, the same origin and destination, an
            // uppercase id, a repeated line, a reused source lot, received plus reserved above 5,
            // a fractional quantity, an unknown control group, or a non-ISO date.
            foreach (var malo in new Action<TransferDocument>[]
            {
                d => d.BusinessId = G(),
                d => d.FromBranchId = d.ToBranchId,
                d => d.Id = d.Id.ToUpperInvariant(),
                d => d.Lines.Add(Documento().Lines[0]),
                d => d.Lines.Add(Documento(x => { x.Lines[0].LineNumber = 2; x.Lines[0].SourceLotKey = d.Lines[0].SourceLotKey; }).Lines[0]),
                d => { d.Lines[0].ReceivedQuantity = 3; d.Lines[0].ReservedQuantity = 3; },
                d => d.Lines[0].Quantity = 2.5m,
                d => d.Lines[0].Medication.ControlGroup = "VII",
                d => d.Lines[0].ExpiryDate = "31/01/2099"
            })
                Assert.ThrowsAny<Exception>(() => repo.CachePage(Pagina(1, Documento(malo))));
            // Every bad page was rejected whole, so nothing was cached.
            Assert.Empty(repo.List());
            repo.CachePage(Pagina(5, Documento()));
            // With the cursor at 5, a page going back to 4 is refused, as is an empty page
            // claiming more; the cursor stays at 5.
            Assert.Throws<InvalidOperationException>(() => repo.CachePage(Pagina(4)));
            Assert.Throws<InvalidOperationException>(() => repo.CachePage(new TransferReply { NextSequence = 5, HasMore = true }));
            Assert.Equal(5, repo.State().SyncCursor);
        }

        [Fact]
        public void Recepcion_ExigeLaMismaReservaYElAcuseDeSuSecuencia()
        {
            var d = Documento();
            repo.CachePage(Pagina(1, d));
            string op = G();
            var receipt = repo.PrepareReceipt(op, d.Id, new List<TransferReceiveItem> { new TransferReceiveItem { LineNumber = 1, ProductId = producto, Quantity = 3 } }, "", 1);
            // Applying before the server's reservation is confirmed fails.
            Assert.Throws<InvalidOperationException>(() => repo.ApplyReceipt(op));
            var otra = receipt.Request;
            otra.Lines[0].Quantity = 4;
            // A reservation for quantity 4 instead of the prepared 3 is refused.
            Assert.Throws<InvalidOperationException>(() => repo.ConfirmReserved(op, new TransferOperation { Id = op, TransferId = d.Id, Kind = "receipt", State = "reserved", Receipt = otra }));
            repo.ConfirmReserved(op, new TransferOperation { Id = op, TransferId = d.Id, Kind = "receipt", State = "reserved", Receipt = receipt.Request });
            repo.ApplyReceipt(op);
            // Applying twice has no further effect: the stock sequence stays at 1, with a single
            // outbox entry.
            repo.ApplyReceipt(op);
            Assert.Equal(1, repo.State().LocalStockSequence);
            Assert.Equal(1, repo.PendingOutbox().Single().LocalSequence);
            // Only an acknowledgement with 1 and 1, matching the receipt's local sequence, is
            // accepted; it clears the outbox and marks the receipt "acked".
            Assert.Throws<InvalidOperationException>(() => repo.Acknowledge(op, 2, 2));
            Assert.Throws<InvalidOperationException>(() => repo.Acknowledge(op, 1, 2));
            repo.Acknowledge(op, 1, 1);
            Assert.Empty(repo.PendingOutbox());
            Assert.Equal("acked", repo.Receipt(op).Phase);
            using (var c = db.Factory.CreateOpenConnection())
                Assert.Equal(3m, c.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id=@producto", new { producto }));
        }

        /// <summary>A server that knows more than this database (an older copy restored) blocks every later stock change.</summary>
        [Fact]
        public void Contexto_ConPuntoDeControlPosteriorBloqueaLosTraspasos()
        {
            // A checkpoint of 3 is ahead of this database, so accepting the context fails and
            // records a blocked reason.
            context.ServerCheckpoint = 3;
            Assert.Throws<InvalidOperationException>(() => repo.AcceptContext(new TransferReply { Context = context }));
            Assert.NotNull(repo.State().BlockedReason);
            // Later stock changes fail with exactly the recorded reason.
            var error = Assert.Throws<InvalidOperationException>(() => repo.PrepareReceipt(G(), G(), new List<TransferReceiveItem> { new TransferReceiveItem { LineNumber = 1, ProductId = producto, Quantity = 1 } }, "", 1));
            Assert.Equal(repo.State().BlockedReason, error.Message);
        }

        [Fact]
        public void Devolucion_SoloLoRecibidoYTodaviaNoDevuelto()
        {
            // 4 of the 5 units were received, so a return of 5 is refused.
            var d = Recibido(4);
            var linea = new TransferReturnLine { OriginalLineNumber = 1, ProductId = producto, Unit = "pieza", Quantity = 5 };
            Assert.Throws<InvalidOperationException>(() => repo.SaveReturnDraft(d.Id, new List<TransferReturnLine> { linea }, "Dañado", 1, G()));
            linea.Quantity = 3;
            // The return goes back to the origin branch and refers to the original transfer.
            var primera = repo.SaveReturnDraft(d.Id, new List<TransferReturnLine> { linea }, "Dañado", 1, G());
            Assert.Equal((Origen, d.Id), (primera.ToBranchId, primera.ReturnOfTransferId));
            // Once the first draft's reservation is marked, its 3 units count as returned: 3 + 2
            // exceeds the 4 received, while 3 + 1 fits.
            repo.MarkReturnReservation(primera.Id, false);
            linea.Quantity = 2;
            Assert.Throws<InvalidOperationException>(() => repo.SaveReturnDraft(d.Id, new List<TransferReturnLine> { linea }, "Dañado", 1, G()));
            linea.Quantity = 1;
            repo.SaveReturnDraft(d.Id, new List<TransferReturnLine> { linea }, "Dañado", 1, G());
        }
    }
}
