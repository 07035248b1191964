/*
 * Property bag for one outgoing transfer operation: ids, type, payload with its hashes, and local
 * sequence number.
 */
namespace ZenviRel.Data.Repositories;

public sealed class TransferOutboxEntry
{
    public string OperationId { get; set; }
    public string OperationType { get; set; }
    public string DocumentId { get; set; }
    public string ReceiptId { get; set; }
    public string Payload { get; set; }
    public string PayloadHash { get; set; }
    public string RequestHash { get; set; }
    public long LocalSequence { get; set; }
}
