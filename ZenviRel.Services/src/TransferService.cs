using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Dalrarel.Access;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Transfers;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;
using ZenviRel.Data.Repositories;

namespace ZenviRel.Services
{
    /// <summary>Traspasos entre sucursales: trabajo local (TransferRepository) y sincronización con el servidor.</summary>
    public sealed class TransferService
    {
        private readonly TransferRepository repo;
        private readonly TransferClient client;
        /// <summary>
        /// Read on every call, so a re-link or unlink takes effect without rebuilding the service.
        /// </summary>
        private readonly Func<TransferConnection> connection;
        private readonly AppSession session;
        /// <summary>
        /// One exchange with the server at a time: the background tick skips a round while a
        /// screen's operation runs, and the screens wait for a running tick.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private bool isPrimary;
        private DateTime? lastSync;
        private string lastError;
        private List<TransferPeer> peers = new List<TransferPeer>();

        public TransferService(IDbConnectionFactory factory, TransferClient client, Func<TransferConnection> connection, bool isPrimary, AppSession session)
        {
            repo = new TransferRepository(factory);
            this.client = client;
            this.connection = connection;
            this.isPrimary = isPrimary;
            this.session = session;
        }

        public TransferStatus Estado
        {
            get
            {
                TransferConnection link = connection();
                TransferLocalState local = repo.State();
                return new TransferStatus
                {
                    IsPrimary = isPrimary,
                    Linked = !string.IsNullOrEmpty(link?.DeviceToken),
                    Enabled = local?.Enabled == true,
                    BlockedReason = local?.BlockedReason,
                    Pending = local == null ? 0 : repo.PendingOutbox().Count,
                    LastSyncUtc = lastSync,
                    LastError = lastError,
                    Context = link?.Context,
                    Peers = peers
                };
            }
        }

        public List<TransferDocument> Listar() { return repo.List(); }
        public TransferDocument GetDetalle(string id) { return repo.Detail(id); }
        public List<Lote> ListarLotesDisponibles(int productId) { return repo.AvailableLots(productId); }

        /// <summary>Destinos posibles de un envío: las otras sucursales del negocio con traspasos habilitados.</summary>
        public async Task<List<TransferPeer>> ListarSucursalesAsync()
        {
            string own = connection()?.Context?.BranchId;
            return (await DirectorioSucursalesAsync().ConfigureAwait(false)).Where(p => p.Enabled && p.BranchId != own).ToList();
        }

        public async Task HabilitarAsync(CloudReply owner)
        {
            Primary();
            await Enable(owner).ConfigureAwait(false);
        }

        /// <summary>
        /// Called by the account services flow, which has just made this computer the branch's
        /// primary; from then on this service works as the primary without a restart.
        /// </summary>
        public async Task HabilitarDesdeCuentaAsync(CloudReply owner, AccountServicesAuthorization authority)
        {
            authority.RequireTransfers();
            await Enable(owner).ConfigureAwait(false);
            isPrimary = true;
        }

        /// <summary>
        /// The owner's sign-in authorises this branch on the server. The first bind fixes the
        /// local epoch, which the server keeps and echoes from then on.
        /// </summary>
        private async Task Enable(CloudReply owner)
        {
            TransferConnection link = Linked();
            if (string.IsNullOrEmpty(owner?.Token) || owner.AccountId != link.Context.AccountId)
                throw new InvalidOperationException("Verifica la cuenta del dueño con la que se vinculó esta sucursal.");
            repo.RequirePermission(User(), "traspasos.configurar");
            repo.Bind(link.Context);
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                repo.AcceptContext(await client.Enable(link.DeviceToken, owner.Token, repo.ContextRequest()).ConfigureAwait(false));
                await Run(link).ConfigureAwait(false);
            }
            finally { gate.Release(); }
        }

        public async Task<List<TransferPeer>> DirectorioSucursalesAsync()
        {
            TransferConnection link = Primary();
            repo.RequirePermission(User(), "traspasos.ver");
            List<TransferPeer> list = await client.Directory(link.DeviceToken).ConfigureAwait(false);
            if (list.Any(p => p == null || p.BusinessId != link.Context.BusinessId))
                throw new InvalidOperationException("La lista recibida no corresponde al negocio de esta sucursal.");
            peers = list;
            return list;
        }

        public async Task<TransferReply> OpcionesDevolucionAsync(string id)
        {
            TransferConnection link = Primary();
            repo.RequirePermission(User(), "traspasos.devolver");
            TransferReply reply = await client.ReturnOptions(link.DeviceToken, id).ConfigureAwait(false);
            if (reply.Transfer?.Id != id || reply.Returnable == null)
                throw new InvalidOperationException("La respuesta no corresponde al envío seleccionado.");
            // The server's copy is validated and kept, so the return is checked against it.
            repo.CacheDocument(reply.Transfer);
            return reply;
        }

        /// <summary>The return leaves as a new outgoing transfer back to the original sender.</summary>
        public async Task<TransferDocument> DevolverAsync(string id, List<TransferReturnLine> lines, string reason, string operationId)
        {
            Primary();
            repo.SaveReturnDraft(id, lines, reason, User(), operationId);
            await DespacharBorradorAsync(operationId).ConfigureAwait(false);
            return repo.Detail(operationId);
        }

        public async Task<TransferDocument> DespacharAsync(string branch, List<TransferSendItem> lines, string note, string operationId)
        {
            Primary();
            GuardarBorrador(branch, lines, note, operationId);
            await DespacharBorradorAsync(operationId).ConfigureAwait(false);
            return repo.Detail(operationId);
        }

        public TransferDocument GuardarBorrador(string branch, List<TransferSendItem> lines, string note, string operationId)
        {
            return repo.SaveDraft(operationId, branch, lines, note, User());
        }

        /// <summary>
        /// Stock leaves the lots only after the server confirmed the destination (and, for a
        /// return, reserved its quantities). Sending the operation afterwards may fail without
        /// harm: it stays in the outbox and the background tick delivers it.
        /// </summary>
        public async Task DespacharBorradorAsync(string id)
        {
            TransferConnection link = Primary();
            int user = User();
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                TransferDocument document = repo.Detail(id) ?? throw new InvalidOperationException("No se encontró el borrador del envío.");
                if (document.Status == "draft")
                {
                    List<TransferPeer> list = await client.Directory(link.DeviceToken).ConfigureAwait(false);
                    if (!list.Any(p => p.BranchId == document.ToBranchId && p.BusinessId == link.Context.BusinessId && p.Enabled))
                        throw new InvalidOperationException("La sucursal destino no tiene traspasos habilitados en este negocio.");
                    TransferReturnRequest request = repo.ReturnRequest(id);
                    if (request != null)
                    {
                        await client.ReserveReturn(link.DeviceToken, request).ConfigureAwait(false);
                        repo.MarkReturnReservation(id, false);
                    }
                }
                repo.Dispatch(id, user);
                await Quietly(link).ConfigureAwait(false);
            }
            finally { gate.Release(); }
        }

        public void CancelarBorrador(string id) { repo.CancelDraft(id, User()); }

        /// <summary>A return draft first releases its reservation on the server.</summary>
        public async Task CancelarBorradorAsync(string id)
        {
            TransferReturnRequest request = repo.ReturnRequest(id);
            if (request != null)
            {
                TransferConnection link = Primary();
                await client.CancelReturn(link.DeviceToken, request).ConfigureAwait(false);
                repo.MarkReturnReservation(id, true);
            }
            repo.CancelDraft(id, User());
        }

        /// <summary>
        /// Prepared locally, reserved on the server, then added to stock; the acknowledgement
        /// follows with the next exchange.
        /// </summary>
        public async Task RecibirAsync(string id, List<TransferReceiveItem> lines, string note, string operationId)
        {
            TransferConnection link = Primary();
            TransferLocalReceipt receipt = repo.PrepareReceipt(operationId, id, lines, note, User());
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await Settle(link.DeviceToken, receipt).ConfigureAwait(false);
                await Quietly(link).ConfigureAwait(false);
            }
            finally { gate.Release(); }
        }

        public async Task SincronizarAsync()
        {
            TransferConnection link = Primary();
            repo.RequirePermission(User(), "traspasos.ver");
            if (repo.State() == null) throw new InvalidOperationException("El dueño debe habilitar los traspasos en esta sucursal.");
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                repo.Bind(link.Context);
                await Run(link).ConfigureAwait(false);
            }
            catch (Exception ex) { lastError = ex.Message; throw; }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Background round: outbox out, pages in. Does nothing on a secondary register, without a
        /// link or before transfers were enabled here, and never throws.
        /// </summary>
        public async Task TickAsync()
        {
            try
            {
                TransferConnection link = connection();
                if (!isPrimary || string.IsNullOrEmpty(link?.DeviceToken) || link.Context == null || repo.State() == null) return;
                if (!await gate.WaitAsync(0).ConfigureAwait(false)) return;
                try
                {
                    repo.Bind(link.Context);
                    await Run(link).ConfigureAwait(false);
                }
                finally { gate.Release(); }
            }
            catch (Exception ex) { lastError = ex.Message; }
        }

        /// <summary>
        /// The context comes first, so a restored or foreign database is blocked before anything
        /// is sent. Pending receipts are settled, the outbox goes out in sequence order, and the
        /// pages are read again to see the server's copies.
        /// </summary>
        private async Task Run(TransferConnection link)
        {
            await Pull(link.DeviceToken).ConfigureAwait(false);
            foreach (TransferLocalReceipt receipt in repo.PendingReceipts())
                await Settle(link.DeviceToken, receipt).ConfigureAwait(false);
            List<TransferOutboxEntry> outbox = repo.PendingOutbox();
            foreach (TransferOutboxEntry entry in outbox)
            {
                TransferAck ack = await client.Push(link.DeviceToken, entry).ConfigureAwait(false);
                if (ack.OperationId != entry.OperationId) throw new InvalidOperationException("El acuse no corresponde a la operación enviada.");
                repo.Acknowledge(entry.OperationId, ack.AppliedSequence, ack.ServerCheckpoint);
            }
            if (outbox.Count > 0) await Pull(link.DeviceToken).ConfigureAwait(false);
            lastSync = DateTime.UtcNow;
            lastError = null;
        }

        private async Task Pull(string token)
        {
            TransferReply page;
            do
            {
                page = await client.Sync(token, repo.ContextRequest()).ConfigureAwait(false);
                repo.AcceptContext(page);
                repo.CachePage(page);
            }
            while (page.HasMore);
        }

        /// <summary>
        /// A receipt the server refuses for its content is rejected locally, with no stock change;
        /// any other failure leaves it prepared for the next round.
        /// </summary>
        private async Task Settle(string token, TransferLocalReceipt receipt)
        {
            if (receipt.Phase == "prepared")
            {
                TransferOperation reserved;
                try { reserved = await client.Reserve(token, receipt.Request).ConfigureAwait(false); }
                catch (TransferRequestException ex) when (ex.Status == 422)
                {
                    repo.RejectUnreservedReceipt(receipt.Id);
                    throw;
                }
                repo.ConfirmReserved(receipt.Id, reserved);
            }
            repo.ApplyReceipt(receipt.Id);
        }

        /// <summary>After a local stock change the exchange may fail; the tick finishes it.</summary>
        private async Task Quietly(TransferConnection link)
        {
            try { await Run(link).ConfigureAwait(false); }
            catch (Exception ex) { lastError = ex.Message; }
        }

        private TransferConnection Linked()
        {
            TransferConnection link = connection();
            if (string.IsNullOrEmpty(link?.DeviceToken) || link.Context == null)
                throw new InvalidOperationException("Vincula esta sucursal desde Cuenta y servicios con la cuenta del dueño.");
            return link;
        }

        private TransferConnection Primary()
        {
            if (!isPrimary) throw new InvalidOperationException("Los traspasos se operan en la computadora principal de la sucursal.");
            return Linked();
        }

        private int User() { return session.UsuarioActual?.Id ?? 0; }
    }

    /// <summary>Token del equipo y contexto del vínculo con que se habla con el servidor de traspasos.</summary>
    public sealed class TransferConnection
    {
        public string DeviceToken { get; set; }
        public TransferContext Context { get; set; }
    }

    /// <summary>Habilitación: la sesión del dueño que la autoriza y el contexto local.</summary>
    public sealed class TransferEnableRequest
    {
        public string OwnerToken { get; set; }
        public TransferContextRequest Request { get; set; }
    }

    /// <summary>Una operación de la bandeja de salida, con su carga exacta y su secuencia local.</summary>
    public sealed class TransferPush
    {
        public string OperationId { get; set; }
        public string OperationType { get; set; }
        public string DocumentId { get; set; }
        public string Payload { get; set; }
        public string PayloadHash { get; set; }
        public long LocalSequence { get; set; }
    }

    /// <summary>Acuse del servidor: secuencia aplicada y punto de control de la sucursal.</summary>
    public sealed class TransferAck
    {
        public string OperationId { get; set; }
        public long AppliedSequence { get; set; }
        public long ServerCheckpoint { get; set; }
    }

    /// <summary>Cliente JSON del servicio de traspasos.</summary>
    public sealed class TransferClient : IDisposable
    {
        private const int MaxReply = 8388608;
        private readonly HttpClient http;

        /// <summary>A null handler gives the default one: no redirects.</summary>
        public TransferClient(HttpMessageHandler handler, string baseUrl = "https://farmacia-nube.example/farmacia-local-traspasos/api/v1/")
        {
            Uri uri = new Uri(baseUrl);
            // Only https is accepted, except plain http to a loopback address.
            if (uri.Scheme != "https" && !(uri.IsLoopback && uri.Scheme == "http"))
                throw new ArgumentException("Los traspasos requieren HTTPS.");
            http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, MaxConnectionsPerServer = 4 })
            {
                BaseAddress = uri,
                Timeout = TimeSpan.FromSeconds(30),
                MaxResponseContentBufferSize = MaxReply
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenviRel/" + typeof(TransferClient).Assembly.GetName().Version.ToString(3));
        }

        public async Task<TransferReply> Sync(string token, TransferContextRequest request)
            => Decode<TransferReply>(await Send(HttpMethod.Post, "sincronizacion", token, TransfersJson.Encode(request)).ConfigureAwait(false));

        public async Task<TransferReply> Enable(string token, string ownerToken, TransferContextRequest request)
            => Decode<TransferReply>(await Send(HttpMethod.Post, "habilitacion", token, TransfersJson.Encode(new TransferEnableRequest { OwnerToken = ownerToken, Request = request })).ConfigureAwait(false));

        public async Task<TransferAck> Push(string token, TransferOutboxEntry entry)
            => Decode<TransferAck>(await Send(HttpMethod.Post, "operaciones", token, TransfersJson.Encode(new TransferPush
            {
                OperationId = entry.OperationId,
                OperationType = entry.OperationType,
                DocumentId = entry.DocumentId,
                Payload = entry.Payload,
                PayloadHash = entry.PayloadHash,
                LocalSequence = entry.LocalSequence
            })).ConfigureAwait(false));

        public async Task<TransferOperation> Reserve(string token, TransferReceiptRequest request)
            => Decode<TransferOperation>(await Send(HttpMethod.Post, "recepciones", token, TransfersJson.Encode(request)).ConfigureAwait(false));

        public async Task<List<TransferPeer>> Directory(string token)
            => Decode<List<TransferPeer>>(await Send(HttpMethod.Get, "sucursales", token, null).ConfigureAwait(false));

        public async Task<TransferReply> ReturnOptions(string token, string id)
            => Decode<TransferReply>(await Send(HttpMethod.Get, "devoluciones/" + Uri.EscapeDataString(id ?? ""), token, null).ConfigureAwait(false));

        public Task ReserveReturn(string token, TransferReturnRequest request)
            => Send(HttpMethod.Post, "devoluciones", token, TransfersJson.Encode(request));

        public Task CancelReturn(string token, TransferReturnRequest request)
            => Send(HttpMethod.Post, "devoluciones/cancelacion", token, TransfersJson.Encode(request));

        /// <summary>
        /// Routes are relative to BaseAddress, so the base URL must end with "/". Any reply other
        /// than 2xx, a 3xx included, raises TransferRequestException with the server's message.
        /// </summary>
        private async Task<byte[]> Send(HttpMethod method, string route, string token, byte[] body)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(method, route))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body != null)
                {
                    request.Content = new ByteArrayContent(body);
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                }
                using (HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false))
                {
                    byte[] data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    if (response.IsSuccessStatusCode) return data;
                    string message = null;
                    try { message = WireJson.Decode<CloudReply>(data).Message; }
                    catch (InvalidDataException) { /* la respuesta de error no era JSON */ }
                    throw new TransferRequestException((int)response.StatusCode,
                        message ?? "El servicio de traspasos no está disponible en este momento.");
                }
            }
        }

        private static T Decode<T>(byte[] data)
        {
            try { return TransfersJson.Decode<T>(data, MaxReply); }
            catch (InvalidDataException ex) { throw new InvalidOperationException("La respuesta de traspasos no se pudo leer.", ex); }
        }

        public void Dispose() { http.Dispose(); }
    }

    /// <summary>
    /// Derives from InvalidOperationException, so handlers for that type also catch it. Status
    /// carries the HTTP code; 422 means the server refused the operation's content.
    /// </summary>
    public sealed class TransferRequestException : InvalidOperationException
    {
        public int Status { get; }

        internal TransferRequestException(int status, string message) : base(message) { Status = status; }
    }
}
