/*
 * Adapts one AppServices instance to three transfer workspace interfaces by forwarding nearly
 * every call to services.Traspasos, services.Productos, services.Session or services.Config. Its
 * own logic only shapes data. State copies the transfer status into a TransferWorkspaceState,
 * formats the last sync time as UTC text and adds a validated alert-hours value. The dispatch,
 * draft and receive methods turn UI selections into the item lists the transfer service takes.
 * SetAlertHours and ReadHours read and write the same configuration key with the same 1 to 168
 * range, and the configuration is reloaded after each save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Transfers;
using ZenviRel.Core.Models;
using ZenviRel.Services;

namespace ZenviRel.UI.Transfers
{
    public sealed class TransferWorkspaceAdapter : ITransferBranchWorkspace, ITransferWorkspace, ITransferReturnWorkspace
    {
        private readonly AppServices services;

        public TransferWorkspaceAdapter(AppServices services)
        {
            // Every member goes through services, so a null argument is rejected here rather than
            // on the first call.
            this.services = services ?? throw new ArgumentNullException("services");
        }

        public TransferWorkspaceState State()
        {
            TransferStatus s = services.Traspasos.Estado;
            TransferWorkspaceState state = new TransferWorkspaceState
            {
                IsPrimary = s.IsPrimary,
                Linked = s.Linked,
                Enabled = s.Enabled,
                BlockedReason = s.BlockedReason,
                LastError = s.LastError,
                LastSyncUtc = s.LastSyncUtc.HasValue
                    ? s.LastSyncUtc.Value.ToUniversalTime().ToString("o")
                    : null,
                Pending = s.Pending,
                Context = s.Context
            };
            state.AlertHours = ReadHours();
            return state;
        }

        private int ReadHours()
        {
            int hours;
            // A missing, non-numeric or out-of-range value falls back to 24. For example, "0" or
            // "200" gives 24, and "48" gives 48. The empty-string default fails to parse, so it
            // also gives 24.
            if (!int.TryParse(services.Config.Get("traspasos.alerta-horas", ""), out hours) ||
                hours < 1 || hours > 168)
                return 24;
            return hours;
        }

        public bool Can(string permission)
        {
            return services.Session.TienePermiso(permission);
        }

        public List<TransferDocument> List()
        {
            return services.Traspasos.Listar();
        }

        public TransferDocument Detail(string id)
        {
            return services.Traspasos.GetDetalle(id);
        }

        public List<Producto> Products(string search)
        {
            return services.Productos.Buscar(search, 200);
        }

        public List<Lote> Lots(int productId)
        {
            return services.Traspasos.ListarLotesDisponibles(productId);
        }

        public Task<List<TransferPeer>> PeersAsync()
        {
            return services.Traspasos.ListarSucursalesAsync();
        }

        public Task EnableAsync(CloudReply owner)
        {
            return services.Traspasos.HabilitarAsync(owner);
        }

        public Task<List<TransferPeer>> DirectoryAsync()
        {
            return services.Traspasos.DirectorioSucursalesAsync();
        }

        public void SetAlertHours(int hours)
        {
            // The permission is checked before the range, so a user without "configuracion.editar"
            // gets InvalidOperationException even for an invalid hour count.
            if (!Can("configuracion.editar"))
                throw new InvalidOperationException("Tu usuario no puede cambiar los avisos.");
            if (hours < 1 || hours > 168)
                throw new ArgumentException("Elige de 1 a 168 horas.");
            services.Config.Guardar(
                "traspasos.alerta-horas",
                hours.ToString(System.Globalization.CultureInfo.InvariantCulture));
            services.Config.Recargar();
        }

        public Task<TransferReply> ReturnOptionsAsync(string id)
        {
            return services.Traspasos.OpcionesDevolucionAsync(id);
        }

        public Task<TransferDocument> ReturnAsync(
            string id, List<TransferReturnLine> lines, string reason, string operationId)
        {
            return services.Traspasos.DevolverAsync(id, lines, reason, operationId);
        }

        public Task CancelDraftAsync(string id)
        {
            return services.Traspasos.CancelarBorradorAsync(id);
        }

        public Task SyncAsync()
        {
            return services.Traspasos.SincronizarAsync();
        }

        /// <summary>
        /// Copies ProductId, LotId and Quantity from each selection in order, producing one
        /// TransferSendItem per line. A null list makes Select throw.
        /// </summary>
        private static List<TransferSendItem> Send(List<TransferSendSelection> lines)
        {
            return lines.Select(x => new TransferSendItem
            {
                ProductId = x.ProductId,
                LotId = x.LotId,
                Quantity = x.Quantity
            }).ToList();
        }

        public Task<TransferDocument> DispatchAsync(
            string branch, List<TransferSendSelection> lines, string note, string operationId)
        {
            return services.Traspasos.DespacharAsync(branch, Send(lines), note, operationId);
        }

        public TransferDocument SaveDraft(
            string branch, List<TransferSendSelection> lines, string note, string operationId)
        {
            return services.Traspasos.GuardarBorrador(branch, Send(lines), note, operationId);
        }

        public async Task DispatchDraftAsync(string id)
        {
            await services.Traspasos.DespacharBorradorAsync(id);
        }

        public void CancelDraft(string id)
        {
            services.Traspasos.CancelarBorrador(id);
        }

        public Task ReceiveAsync(
            string id, List<TransferReceiveSelection> lines, string note, string operationId)
        {
            // Each receive selection keeps its LineNumber and its AcceptExpired flag, along with
            // the product and quantity.
            return services.Traspasos.RecibirAsync(id, lines.Select(x => new TransferReceiveItem
            {
                LineNumber = x.LineNumber,
                ProductId = x.ProductId,
                Quantity = x.Quantity,
                AcceptExpired = x.AcceptExpired
            }).ToList(), note, operationId);
        }
    }
}
