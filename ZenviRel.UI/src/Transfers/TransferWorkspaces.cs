/*
 * Declares what the transfer screens need from the application. ITransferBranchWorkspace serves
 * the branch screens, and ITransferReturnWorkspace serves returns alone. ITransferWorkspace
 * extends ITransferReturnWorkspace with listing, sending, drafts and receiving. State and Can have
 * the same signatures in ITransferBranchWorkspace and ITransferReturnWorkspace, so one class can
 * implement both with a single pair of methods.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Transfers;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Transfers
{
    /// <summary>Lo que ven las pantallas de sucursales: estado, permisos, directorio y avisos.</summary>
    public interface ITransferBranchWorkspace
    {
        TransferWorkspaceState State();
        bool Can(string permission);
        Task<List<TransferPeer>> DirectoryAsync();
        void SetAlertHours(int hours);
    }

    /// <summary>Envío, borradores, recepción y devolución de traspasos.</summary>
    public interface ITransferWorkspace : ITransferReturnWorkspace
    {
        List<TransferDocument> List();
        TransferDocument Detail(string id);
        /// <summary>
        /// TransferProductPicker searches through this method and filters the result itself.
        /// </summary>
        List<Producto> Products(string search);
        List<Lote> Lots(int productId);
        Task<List<TransferPeer>> PeersAsync();
        Task EnableAsync(CloudReply owner);
        Task SyncAsync();
        Task<TransferDocument> DispatchAsync(string branch, List<TransferSendSelection> lines, string note, string operationId);
        /// <summary>
        /// SaveDraft takes the same arguments as DispatchAsync but keeps a draft;
        /// DispatchDraftAsync later sends that draft by id.
        /// </summary>
        TransferDocument SaveDraft(string branch, List<TransferSendSelection> lines, string note, string operationId);
        Task DispatchDraftAsync(string id);
        void CancelDraft(string id);
        Task CancelDraftAsync(string id);
        Task ReceiveAsync(string id, List<TransferReceiveSelection> lines, string note, string operationId);
        /// <summary>
        /// The reply's Returnable list holds the same TransferReturnLine type that ReturnAsync
        /// takes, each line with its Available quantity.
        /// </summary>
        Task<TransferReply> ReturnOptionsAsync(string id);
    }

    /// <summary>Devolución de lo recibido en un traspaso.</summary>
    public interface ITransferReturnWorkspace
    {
        TransferWorkspaceState State();
        bool Can(string permission);
        Task<TransferDocument> ReturnAsync(string id, List<TransferReturnLine> lines, string reason, string operationId);
    }
}
