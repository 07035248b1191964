// Stand-in for the maker's transfer relay (farmacia-local-traspasos/api/v1/): keeps each business's
// transfer documents, numbers every change with the business's sequence, holds the quantities a receipt
// or a return reserves, hands each branch the pages that concern it and acknowledges each branch's
// operations in its local sequence. Not the maker's service; see README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dalrarel.Access;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Transfers;

namespace FarmaciaNube
{
    public sealed partial class NubeStore
    {
        /// <summary>A branch's transfer state: the epoch its database chose, and the last local sequence applied.</summary>
        public sealed class TransferLink { public string BranchId; public string Epoch; public bool Enabled; public long Checkpoint; public string LastCommunicationUtc; }
        /// <summary>Kind dispatch or receipt; State reserved, pending_ack (applied, ack not yet seen) or acked.</summary>
        public sealed class TransferOp { public string Id; public string Kind; public string State; public string BranchId; public string TransferId; public string Hash; public long LocalSequence; public TransferReceiptRequest Receipt; }
        /// <summary>State reserved, dispatched or cancelled.</summary>
        public sealed class TransferReturn { public string Id; public string BranchId; public string State; public string Hash; public TransferReturnRequest Request; }

        public readonly List<TransferLink> TransferLinks = new List<TransferLink>();
        public readonly List<TransferDocument> TransferDocuments = new List<TransferDocument>();
        public readonly List<TransferOp> TransferOps = new List<TransferOp>();
        public readonly List<TransferReturn> TransferReturns = new List<TransferReturn>();
        /// <summary>Last change number given out, per business.</summary>
        public readonly Dictionary<string, long> TransferSequences = new Dictionary<string, long>();

        public long NextTransferSequence(string businessId)
        {
            long last;
            TransferSequences.TryGetValue(businessId, out last);
            return TransferSequences[businessId] = last + 1;
        }
    }

    public sealed class TraspasosModule : INubeModule
    {
        const string Root = "farmacia-local-traspasos/api/v1/";
        const int PageSize = 20;

        public sealed class EnableRequest { public string OwnerToken { get; set; } public TransferContextRequest Request { get; set; } }
        public sealed class Push { public string OperationId { get; set; } public string OperationType { get; set; } public string DocumentId { get; set; } public string Payload { get; set; } public string PayloadHash { get; set; } public long LocalSequence { get; set; } }
        public sealed class Ack { public string OperationId { get; set; } public long AppliedSequence { get; set; } public long ServerCheckpoint { get; set; } }

        NubeServer server;
        NubeStore store;

        public void Register(NubeServer server)
        {
            this.server = server;
            store = server.Store;
            server.Map("POST", Root + "habilitacion", Enable);
            server.Map("POST", Root + "sincronizacion", Sync);
            server.Map("POST", Root + "operaciones", Operation);
            server.Map("POST", Root + "recepciones", Reserve);
            server.Map("GET", Root + "sucursales", Directory);
            server.Map("POST", Root + "devoluciones", ReserveReturn);
            server.Map("POST", Root + "devoluciones/cancelacion", CancelReturn);
            server.Map("GET", Root + "devoluciones/*", ReturnOptions);
        }

        static T Body<T>(NubeRequest request)
        {
            try { return TransfersJson.Decode<T>(request.Body, 8388608); }
            catch (InvalidDataException) { throw new NubeException(400, "La solicitud no tiene un formato válido."); }
        }

        static NubeResponse Ok<T>(T value) => NubeResponse.Json(200, TransfersJson.Encode(value));

        /// <summary>The operation's content is refused; the POS rejects it without moving stock.</summary>
        static NubeException Refuse(string message) => new NubeException(422, message);

        static string Digest(string text)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        static string Now() => DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

        static bool Guid32(string value) { Guid id; return Guid.TryParseExact(value, "N", out id) && id != Guid.Empty && value == id.ToString("N"); }

        /// <summary>Only the branch's current primary works with transfers.</summary>
        NubeStore.Device Primary(NubeRequest request)
        {
            var device = store.DeviceFor(request.BearerToken);
            if (!store.IsPrimary(device)) throw new NubeException(409, "Otra computadora es ahora la principal de esta sucursal.");
            return device;
        }

        NubeStore.TransferLink Link(NubeStore.Device device)
        {
            var link = store.TransferLinks.FirstOrDefault(l => l.BranchId == device.BranchId);
            if (link == null || !link.Enabled) throw new NubeException(403, "Los traspasos no están habilitados en esta sucursal. El dueño los habilita desde Cuenta y servicios.");
            link.LastCommunicationUtc = Now();
            return link;
        }

        string BranchName(string id) => store.Branches.FirstOrDefault(b => b.Id == id)?.Name;

        TransferContext Context(NubeStore.Device device, NubeStore.TransferLink link)
        {
            var branch = store.BranchOf(device);
            return new TransferContext
            {
                AccountId = device.AccountId, BusinessId = branch.BusinessId, BusinessName = store.Businesses.First(n => n.Id == branch.BusinessId).Name,
                BranchId = branch.Id, BranchName = branch.Name, DatabaseId = branch.DatabaseId, DeviceId = device.Id, Generation = device.Generation,
                Epoch = link.Epoch, ServerCheckpoint = link.Checkpoint, Enabled = link.Enabled, ReconciliationRequired = false
            };
        }

        /// <summary>
        /// The owner's sign-in turns transfers on for the branch. The first epoch a branch brings is
        /// kept; a database that later brings another one gets the kept epoch back and stops.
        /// </summary>
        NubeResponse Enable(NubeRequest request)
        {
            var device = Primary(request);
            var body = Body<EnableRequest>(request);
            var owner = store.OwnerFor(body.OwnerToken);
            if (owner.Id != device.AccountId) throw new NubeException(403, "La cuenta del dueño no corresponde a esta sucursal.");
            if (body.Request == null || !Guid32(body.Request.Epoch)) throw new NubeException(400, "Falta el contexto de traspasos de la sucursal.");
            var link = store.TransferLinks.FirstOrDefault(l => l.BranchId == device.BranchId);
            if (link == null) store.TransferLinks.Add(link = new NubeStore.TransferLink { BranchId = device.BranchId, Epoch = body.Request.Epoch });
            link.Enabled = true;
            server.Say("Traspasos: habilitados en " + store.BranchOf(device).Name);
            return Ok(Reply(device, Link(device), body.Request));
        }

        NubeResponse Sync(NubeRequest request) { var device = Primary(request); return Ok(Reply(device, Link(device), Body<TransferContextRequest>(request))); }

        /// <summary>
        /// Context, the operations the branch still has to settle, and one page of the documents
        /// that concern it after its cursor. Applied operations the branch no longer lists as
        /// pending are taken as acknowledged.
        /// </summary>
        TransferReply Reply(NubeStore.Device device, NubeStore.TransferLink link, TransferContextRequest request)
        {
            if (request == null || request.ClientProtocol != 2) throw new NubeException(400, "Versión de protocolo de traspasos no compatible.");
            var pending = request.PendingOperationIds ?? new List<string>();
            if (request.Epoch == link.Epoch && request.LocalSequence >= link.Checkpoint)
                foreach (var op in store.TransferOps.Where(o => o.BranchId == device.BranchId && o.State == "pending_ack" && !pending.Contains(o.Id)))
                    op.State = "acked";
            var changed = store.TransferDocuments.Where(d => d.BusinessId == device.BusinessId && (d.FromBranchId == device.BranchId || d.ToBranchId == device.BranchId) && d.Sequence > request.AfterSequence)
                .OrderBy(d => d.Sequence).ToList();
            var page = changed.Take(PageSize).ToList();
            bool more = changed.Count > PageSize;
            long last;
            store.TransferSequences.TryGetValue(device.BusinessId, out last);
            return new TransferReply
            {
                Context = Context(device, link),
                Operations = store.TransferOps.Where(o => o.BranchId == device.BranchId && (o.State == "reserved" || o.State == "pending_ack"))
                    .Select(o => new TransferOperation { Id = o.Id, Kind = o.Kind, State = o.State, TransferId = o.TransferId, Receipt = o.Receipt }).ToList(),
                Transfers = page,
                HasMore = more,
                NextSequence = more ? page.Last().Sequence : Math.Max(request.AfterSequence, last)
            };
        }

        /// <summary>
        /// A dispatch or a receipt the branch already applied locally. Each must carry the next
        /// local sequence after the branch's checkpoint and the hash of its exact payload; a
        /// repeated one is acknowledged again.
        /// </summary>
        NubeResponse Operation(NubeRequest request)
        {
            var device = Primary(request);
            var link = Link(device);
            var push = Body<Push>(request);
            if (push.Payload == null || Digest(push.Payload) != push.PayloadHash) throw new NubeException(400, "La carga no coincide con su hash.");
            var known = store.TransferOps.FirstOrDefault(o => o.Id == push.OperationId);
            if (known != null && known.BranchId == device.BranchId && known.Hash == push.PayloadHash && (known.State == "pending_ack" || known.State == "acked"))
                return Ok(new Ack { OperationId = known.Id, AppliedSequence = known.LocalSequence, ServerCheckpoint = link.Checkpoint });
            if (push.LocalSequence != link.Checkpoint + 1)
                throw new NubeException(409, "La secuencia local no sigue a la última aplicada (" + link.Checkpoint + "); revisa el respaldo de esta sucursal.");
            var bytes = Encoding.UTF8.GetBytes(push.Payload);
            if (push.OperationType == "dispatch") Dispatch(device, link, push, Decode<TransferDispatchRequest>(bytes));
            else if (push.OperationType == "receipt") Receive(device, link, push, known, Decode<TransferReceiptRequest>(bytes));
            else throw new NubeException(400, "Tipo de operación desconocido.");
            link.Checkpoint = push.LocalSequence;
            return Ok(new Ack { OperationId = push.OperationId, AppliedSequence = push.LocalSequence, ServerCheckpoint = link.Checkpoint });
        }

        static T Decode<T>(byte[] bytes)
        {
            try { return TransfersJson.Decode<T>(bytes, 1048576); }
            catch (InvalidDataException) { throw new NubeException(400, "La carga no tiene un formato válido."); }
        }

        void Dispatch(NubeStore.Device device, NubeStore.TransferLink link, Push push, TransferDispatchRequest dispatch)
        {
            var branch = store.BranchOf(device);
            if (dispatch.OperationId != push.OperationId || dispatch.TransferId != push.OperationId || push.DocumentId != dispatch.TransferId || !Guid32(dispatch.TransferId)
                || dispatch.LocalSequence != push.LocalSequence || dispatch.Epoch != link.Epoch || dispatch.BusinessId != branch.BusinessId
                || dispatch.FromBranchId != branch.Id || dispatch.DatabaseId != branch.DatabaseId)
                throw Refuse("El envío no corresponde a esta sucursal, su base o su secuencia.");
            var to = store.Branches.FirstOrDefault(b => b.Id == dispatch.ToBranchId && b.BusinessId == branch.BusinessId);
            if (to == null || to.Id == branch.Id || store.TransferLinks.FirstOrDefault(l => l.BranchId == to.Id)?.Enabled != true)
                throw Refuse("La sucursal destino no tiene traspasos habilitados en este negocio.");
            if (store.TransferDocuments.Any(d => d.Id == dispatch.TransferId)) throw Refuse("El folio ya existe.");
            Lines(dispatch.Lines);
            if (string.IsNullOrWhiteSpace(dispatch.Actor) || dispatch.Actor.Length > 150 || (dispatch.Note ?? "").Length > 1000) throw Refuse("Revisa el usuario y la nota del envío.");
            // A return must leave exactly as reserved, to the branch that sent the original.
            var reserved = store.TransferReturns.FirstOrDefault(r => r.Id == dispatch.TransferId);
            string original = null;
            if (reserved != null)
            {
                var source = store.TransferDocuments.FirstOrDefault(d => d.Id == reserved.Request.OriginalTransferId);
                if (source == null || reserved.State != "reserved" || reserved.BranchId != branch.Id || to.Id != source.FromBranchId || reserved.Request.Lines.Count != dispatch.Lines.Count
                    || reserved.Request.Lines.Any(r => !dispatch.Lines.Any(l => l.LineNumber == r.ReturnLineNumber && l.SourceProductId == r.ProductId && l.SourceLotId == r.LotId && l.Quantity == r.Quantity)))
                    throw Refuse("La devolución no coincide con las cantidades autorizadas.");
                reserved.State = "dispatched";
                original = source.Id;
            }
            foreach (var line in dispatch.Lines) { line.ReceivedQuantity = 0; line.ReservedQuantity = 0; }
            store.TransferDocuments.Add(new TransferDocument
            {
                Id = dispatch.TransferId, BusinessId = branch.BusinessId, FromBranchId = branch.Id, FromBranchName = branch.Name, ToBranchId = to.Id, ToBranchName = to.Name,
                Status = "en_transito", Actor = dispatch.Actor, Note = dispatch.Note ?? "", CreatedUtc = dispatch.OccurredUtc, UpdatedUtc = Now(),
                ReturnOfTransferId = original, Lines = dispatch.Lines, Sequence = store.NextTransferSequence(branch.BusinessId)
            });
            store.TransferOps.Add(new NubeStore.TransferOp { Id = push.OperationId, Kind = "dispatch", State = "pending_ack", BranchId = branch.Id, TransferId = dispatch.TransferId, Hash = push.PayloadHash, LocalSequence = push.LocalSequence });
            server.Say("Traspasos: " + (original == null ? "envío " : "devolución ") + dispatch.TransferId.Substring(0, 8) + " " + branch.Name + " → " + to.Name + " (" + dispatch.Lines.Count + " líneas, secuencia local " + push.LocalSequence + ")");
        }

        /// <summary>Same limits the POS checks on a document's lines.</summary>
        static void Lines(List<TransferLine> lines)
        {
            if (lines == null || lines.Count < 1 || lines.Count > 100 || lines.Any(l => l == null)
                || lines.Select(l => l.LineNumber).Distinct().Count() != lines.Count || lines.Select(l => l.SourceLotKey).Distinct().Count() != lines.Count)
                throw Refuse("El envío debe tener de 1 a 100 lotes distintos.");
            foreach (var l in lines)
                if (l.LineNumber < 1 || l.LineNumber > 100 || l.SourceProductId < 1 || l.SourceLotId < 1 || !Guid32(l.ProductKey) || !Guid32(l.SourceLotKey)
                    || string.IsNullOrWhiteSpace(l.Name) || (l.Unit != "pieza" && l.Unit != "granel") || l.Quantity <= 0 || l.Quantity > 1000000m
                    || decimal.Round(l.Quantity, 3) != l.Quantity || l.UnitCost < 0 || l.Medication == null || l.Medication.PiecesPerBox <= 0)
                    throw Refuse("Una línea del envío no es válida.");
        }

        /// <summary>The reservation becomes received: reserved quantities move to received.</summary>
        void Receive(NubeStore.Device device, NubeStore.TransferLink link, Push push, NubeStore.TransferOp op, TransferReceiptRequest receipt)
        {
            if (op == null || op.Kind != "receipt" || op.BranchId != device.BranchId || op.State != "reserved" || op.Hash != push.PayloadHash
                || receipt.OperationId != op.Id || push.DocumentId != op.TransferId)
                throw Refuse("La recepción no corresponde a una reserva de esta sucursal.");
            var document = store.TransferDocuments.First(d => d.Id == op.TransferId);
            foreach (var line in op.Receipt.Lines)
            {
                var source = document.Lines.First(l => l.LineNumber == line.LineNumber);
                source.ReservedQuantity -= line.Quantity;
                source.ReceivedQuantity += line.Quantity;
            }
            document.Status = document.Lines.All(l => l.ReceivedQuantity >= l.Quantity) ? "recibido_completo" : "recibido_parcial";
            document.UpdatedUtc = Now();
            document.Sequence = store.NextTransferSequence(document.BusinessId);
            op.State = "pending_ack";
            op.LocalSequence = push.LocalSequence;
            server.Say("Traspasos: recepción " + op.Id.Substring(0, 8) + " en " + BranchName(device.BranchId) + " de " + document.Id.Substring(0, 8) + " → " + document.Status);
        }

        /// <summary>
        /// Holds the quantities of a receipt before the destination adds them to stock. The reply
        /// carries the receipt exactly as received, which the POS hashes against its own.
        /// </summary>
        NubeResponse Reserve(NubeRequest request)
        {
            var device = Primary(request);
            var link = Link(device);
            var receipt = Body<TransferReceiptRequest>(request);
            string hash = Digest(Encoding.UTF8.GetString(TransfersJson.Encode(receipt)));
            var known = store.TransferOps.FirstOrDefault(o => o.Id == receipt.OperationId);
            if (known != null)
            {
                if (known.Kind != "receipt" || known.BranchId != device.BranchId || known.Hash != hash) throw Refuse("La operación de recepción ya existe con otros datos.");
                return Ok(Operation(known));
            }
            if (!Guid32(receipt.OperationId) || receipt.Epoch != link.Epoch || receipt.CurrentLocalSequence < link.Checkpoint)
                throw new NubeException(409, "La recepción no corresponde al historial de esta sucursal; revisa su respaldo.");
            var document = store.TransferDocuments.FirstOrDefault(d => d.Id == receipt.TransferId);
            if (document == null || document.ToBranchId != device.BranchId || (document.Status != "en_transito" && document.Status != "recibido_parcial"))
                throw Refuse("Este envío no está disponible para recibir en esta sucursal.");
            var lines = receipt.Lines ?? new List<TransferReceiptLine>();
            if (lines.Count < 1 || lines.Select(l => l.LineNumber).Distinct().Count() != lines.Count) throw Refuse("Confirma cada línea una sola vez.");
            string today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            foreach (var line in lines)
            {
                var source = document.Lines.FirstOrDefault(l => l.LineNumber == line.LineNumber);
                if (source == null || line.DestinationProductId < 1 || line.Unit != source.Unit || line.Quantity <= 0 || decimal.Round(line.Quantity, 3) != line.Quantity
                    || line.Quantity > source.Quantity - source.ReceivedQuantity - source.ReservedQuantity)
                    throw Refuse("La cantidad de la línea " + line.LineNumber + " supera lo pendiente o no corresponde al envío.");
                if (source.ExpiryDate != null && string.CompareOrdinal(source.ExpiryDate, today) < 0 && !line.AcceptExpired)
                    throw Refuse("El lote " + source.LotCode + " caducó; su recepción requiere aceptación explícita.");
            }
            foreach (var line in lines) document.Lines.First(l => l.LineNumber == line.LineNumber).ReservedQuantity += line.Quantity;
            document.UpdatedUtc = Now();
            document.Sequence = store.NextTransferSequence(document.BusinessId);
            var op = new NubeStore.TransferOp { Id = receipt.OperationId, Kind = "receipt", State = "reserved", BranchId = device.BranchId, TransferId = document.Id, Hash = hash, Receipt = receipt };
            store.TransferOps.Add(op);
            server.Say("Traspasos: recepción " + op.Id.Substring(0, 8) + " reservada en " + BranchName(device.BranchId));
            return Ok(Operation(op));
        }

        static TransferOperation Operation(NubeStore.TransferOp op) => new TransferOperation { Id = op.Id, Kind = op.Kind, State = op.State, TransferId = op.TransferId, Receipt = op.Receipt };

        /// <summary>Every branch of the device's business, with its transfer and backup state; also before transfers are on here.</summary>
        NubeResponse Directory(NubeRequest request)
        {
            var device = Primary(request);
            return Ok(store.Branches.Where(b => b.BusinessId == device.BusinessId).OrderBy(b => b.Name).Select(b =>
            {
                var link = store.TransferLinks.FirstOrDefault(l => l.BranchId == b.Id);
                string folder = store.BranchFolder(b.Id);
                var last = System.IO.Directory.Exists(folder) ? System.IO.Directory.GetFiles(folder, "*.zip").Select(File.GetLastWriteTimeUtc).DefaultIfEmpty().Max() : default(DateTime);
                return new TransferPeer
                {
                    BusinessId = b.BusinessId, BranchId = b.Id, Name = b.Name, HasPrimary = b.PrimaryDeviceId != null,
                    Enabled = link?.Enabled == true, ReturnsSupported = link?.Enabled == true, LastCommunicationUtc = link?.LastCommunicationUtc,
                    LastBackupUtc = last == default(DateTime) ? null : last.ToString("o", CultureInfo.InvariantCulture)
                };
            }).ToList());
        }

        /// <summary>
        /// What each received line can still return: received into a local product, less the
        /// returns reserved or dispatched (other than the one named by ignore).
        /// </summary>
        List<TransferReturnLine> Returnable(TransferDocument original, string ignore)
        {
            var received = store.TransferOps.Where(o => o.Kind == "receipt" && o.TransferId == original.Id && (o.State == "pending_ack" || o.State == "acked")).SelectMany(o => o.Receipt.Lines).ToList();
            var returned = store.TransferReturns.Where(r => r.Request.OriginalTransferId == original.Id && r.Id != ignore && (r.State == "reserved" || r.State == "dispatched")).SelectMany(r => r.Request.Lines).ToList();
            return received.GroupBy(l => new { l.LineNumber, l.DestinationProductId }).Select(g => new TransferReturnLine
            {
                OriginalLineNumber = g.Key.LineNumber, ProductId = g.Key.DestinationProductId, Unit = g.First().Unit, Name = g.First().DestinationProductName,
                Available = g.Sum(l => l.Quantity) - returned.Where(r => r.OriginalLineNumber == g.Key.LineNumber && r.ProductId == g.Key.DestinationProductId).Sum(r => r.Quantity)
            }).OrderBy(l => l.OriginalLineNumber).ToList();
        }

        TransferDocument Original(NubeStore.Device device, string id)
        {
            var original = store.TransferDocuments.FirstOrDefault(d => d.Id == id);
            if (original == null || original.ToBranchId != device.BranchId || !string.IsNullOrEmpty(original.ReturnOfTransferId))
                throw Refuse("Selecciona un envío original recibido en esta sucursal.");
            return original;
        }

        NubeResponse ReturnOptions(NubeRequest request)
        {
            var device = Primary(request);
            Link(device);
            var original = Original(device, request.Path.Substring((Root + "devoluciones/").Length));
            return Ok(new TransferReply { Transfer = original, Returnable = Returnable(original, null) });
        }

        /// <summary>Holds the quantities of a return until it is dispatched or cancelled.</summary>
        NubeResponse ReserveReturn(NubeRequest request)
        {
            var device = Primary(request);
            var link = Link(device);
            var body = Body<TransferReturnRequest>(request);
            string hash = Digest(Encoding.UTF8.GetString(TransfersJson.Encode(body.Lines)) + "|" + body.OriginalTransferId);
            var known = store.TransferReturns.FirstOrDefault(r => r.Id == body.ReturnId);
            if (known != null)
            {
                if (known.BranchId != device.BranchId || known.Hash != hash || known.State != "reserved") throw Refuse("Esta devolución ya fue " + (known.State == "cancelled" ? "cancelada." : "despachada o tiene otros datos."));
                return Ok(new TransferReply { Transfer = store.TransferDocuments.First(d => d.Id == body.OriginalTransferId) });
            }
            if (!Guid32(body.ReturnId) || body.Epoch != link.Epoch || body.CurrentLocalSequence < link.Checkpoint)
                throw new NubeException(409, "La devolución no corresponde al historial de esta sucursal; revisa su respaldo.");
            var original = Original(device, body.OriginalTransferId);
            var available = Returnable(original, body.ReturnId);
            if (string.IsNullOrWhiteSpace(body.Reason) || body.Lines == null || body.Lines.Count < 1 || body.Lines.Select(l => l.OriginalLineNumber).Distinct().Count() != body.Lines.Count)
                throw Refuse("Escribe el motivo y elige productos distintos recibidos en este envío.");
            foreach (var line in body.Lines)
            {
                var left = available.FirstOrDefault(a => a.OriginalLineNumber == line.OriginalLineNumber && a.ProductId == line.ProductId);
                if (left == null || line.Unit != left.Unit || line.Quantity <= 0 || line.Quantity > left.Available)
                    throw Refuse("Sólo puedes devolver cantidades recibidas y todavía no devueltas de ese producto.");
            }
            store.TransferReturns.Add(new NubeStore.TransferReturn { Id = body.ReturnId, BranchId = device.BranchId, State = "reserved", Hash = hash, Request = body });
            server.Say("Traspasos: devolución " + body.ReturnId.Substring(0, 8) + " reservada en " + BranchName(device.BranchId) + " sobre " + original.Id.Substring(0, 8));
            return Ok(new TransferReply { Transfer = original, Returnable = Returnable(original, null) });
        }

        /// <summary>Releases a reserved return. Cancelling one never reserved marks it so it cannot be reserved later.</summary>
        NubeResponse CancelReturn(NubeRequest request)
        {
            var device = Primary(request);
            Link(device);
            var body = Body<TransferReturnRequest>(request);
            var known = store.TransferReturns.FirstOrDefault(r => r.Id == body.ReturnId);
            if (known == null) store.TransferReturns.Add(new NubeStore.TransferReturn { Id = body.ReturnId, BranchId = device.BranchId, State = "cancelled", Request = body });
            else if (known.BranchId != device.BranchId || known.State == "dispatched") throw Refuse("Esta devolución ya se despachó; conserva el documento y sincroniza.");
            else known.State = "cancelled";
            server.Say("Traspasos: devolución " + (body.ReturnId ?? "").Substring(0, Math.Min(8, (body.ReturnId ?? "").Length)) + " cancelada");
            return Ok(new CloudReply { State = "cancelled" });
        }
    }
}
