// Stands in for the maker's access client library (Dalrarel.Access), which no package serves.
// Written from ZenviRel's callers; only the members they use.
using System.Collections.Generic;

namespace Dalrarel.Access.Transfers
{
    /// <summary>The link of this branch to the transfer service, as the cloud sees it.</summary>
    public sealed class TransferContext
    {
        public string AccountId { get; set; }
        public string BusinessId { get; set; }
        public string BusinessName { get; set; }
        public string BranchId { get; set; }
        public string BranchName { get; set; }
        public string DatabaseId { get; set; }
        public string DeviceId { get; set; }
        public int Generation { get; set; }
        public string Epoch { get; set; }
        public bool ReconciliationRequired { get; set; }
        public long ServerCheckpoint { get; set; }
        public bool Enabled { get; set; }
    }

    public sealed class TransferContextRequest
    {
        public int ClientProtocol { get; set; }
        public string Epoch { get; set; }
        public long LocalSequence { get; set; }
        public long AfterSequence { get; set; }
        public List<string> PendingOperationIds { get; set; }
    }

    public sealed class TransferReply
    {
        public TransferContext Context { get; set; }
        public List<TransferOperation> Operations { get; set; }
        public List<TransferDocument> Transfers { get; set; }
        public long NextSequence { get; set; }
        public bool HasMore { get; set; }
        public TransferDocument Transfer { get; set; }
        public List<TransferReturnLine> Returnable { get; set; }
    }

    /// <summary>Kind "receipt" or "dispatch"; State such as "reserved" or "pending_ack".</summary>
    public sealed class TransferOperation
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string State { get; set; }
        public string TransferId { get; set; }
        public TransferReceiptRequest Receipt { get; set; }
    }

    public sealed class TransferDocument
    {
        public string Id { get; set; }
        public string BusinessId { get; set; }
        public string FromBranchId { get; set; }
        public string FromBranchName { get; set; }
        public string ToBranchId { get; set; }
        public string ToBranchName { get; set; }
        public string Status { get; set; }
        public string Actor { get; set; }
        public string Note { get; set; }
        public string CreatedUtc { get; set; }
        public string UpdatedUtc { get; set; }
        public string ReturnOfTransferId { get; set; }
        public long Sequence { get; set; }
        public List<TransferLine> Lines { get; set; } = new List<TransferLine>();
    }

    public sealed class TransferLine
    {
        public int LineNumber { get; set; }
        public string ProductKey { get; set; }
        public int SourceProductId { get; set; }
        public string SourceLotKey { get; set; }
        public int SourceLotId { get; set; }
        public string LotCode { get; set; }
        /// <summary>yyyy-MM-dd, or null when the lot does not expire.</summary>
        public string ExpiryDate { get; set; }
        public TransferMedication Medication { get; set; }
        public string Name { get; set; }
        public string Barcode { get; set; }
        /// <summary>"pieza" or "granel".</summary>
        public string Unit { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public decimal ReceivedQuantity { get; set; }
        public decimal ReservedQuantity { get; set; }
    }

    public sealed class TransferMedication
    {
        public string Substance { get; set; }
        public string Laboratory { get; set; }
        public string Presentation { get; set; }
        public string Concentration { get; set; }
        public string SanitaryRegistration { get; set; }
        public string ControlGroup { get; set; }
        public bool RequiresPrescription { get; set; }
        public bool Fractionable { get; set; }
        public decimal PiecesPerBox { get; set; }
    }

    public sealed class TransferDispatchRequest
    {
        public string TransferId { get; set; }
        public string OperationId { get; set; }
        public string BusinessId { get; set; }
        public string FromBranchId { get; set; }
        public string ToBranchId { get; set; }
        public string DatabaseId { get; set; }
        public string Epoch { get; set; }
        public string Actor { get; set; }
        public string OccurredUtc { get; set; }
        public string Note { get; set; }
        public long LocalSequence { get; set; }
        public List<TransferLine> Lines { get; set; }
    }

    public sealed class TransferReceiptRequest
    {
        public string OperationId { get; set; }
        public string TransferId { get; set; }
        public string Epoch { get; set; }
        public string Actor { get; set; }
        public string Note { get; set; }
        public string OccurredUtc { get; set; }
        public long CurrentLocalSequence { get; set; }
        public List<TransferReceiptLine> Lines { get; set; } = new List<TransferReceiptLine>();
    }

    public sealed class TransferReceiptLine
    {
        public int LineNumber { get; set; }
        public int DestinationProductId { get; set; }
        public string DestinationProductName { get; set; }
        public string Unit { get; set; }
        public bool AcceptExpired { get; set; }
        public decimal Quantity { get; set; }
    }

    public sealed class TransferReceiveItem
    {
        public int LineNumber { get; set; }
        public int ProductId { get; set; }
        public decimal Quantity { get; set; }
        public bool AcceptExpired { get; set; }
    }

    public sealed class TransferSendItem
    {
        public int ProductId { get; set; }
        public int LotId { get; set; }
        public decimal Quantity { get; set; }
    }

    public sealed class TransferReturnRequest
    {
        public string OriginalTransferId { get; set; }
        public string ReturnId { get; set; }
        public string Epoch { get; set; }
        public string Actor { get; set; }
        public string Reason { get; set; }
        public long CurrentLocalSequence { get; set; }
        public List<TransferReturnLine> Lines { get; set; }
    }

    public sealed class TransferReturnLine
    {
        public int OriginalLineNumber { get; set; }
        public int ProductId { get; set; }
        public int LotId { get; set; }
        public int ReturnLineNumber { get; set; }
        public string Unit { get; set; }
        public string Name { get; set; }
        public decimal Quantity { get; set; }
        /// <summary>How much of the line can still be returned.</summary>
        public decimal Available { get; set; }
    }

    /// <summary>A branch of the same business in the transfer directory.</summary>
    public sealed class TransferPeer
    {
        public string BusinessId { get; set; }
        public string BranchId { get; set; }
        public string Name { get; set; }
        public string LastCommunicationUtc { get; set; }
        public string LastBackupUtc { get; set; }
        public bool HasPrimary { get; set; }
        public bool Enabled { get; set; }
        public bool ReturnsSupported { get; set; }
    }
}
