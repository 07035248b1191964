/*
 * Mutable property bag for a device's transfer state: owning account, business, branch, database
 * and device ids, plus generation, epoch, enabled flag, sequence counters, cursor and blocked
 * reason.
 */
namespace ZenviRel.Data.Repositories;

public sealed class TransferLocalState
{
    public string AccountId { get; set; }
    public string BusinessId { get; set; }
    public string BranchId { get; set; }
    public string DatabaseId { get; set; }
    public string DeviceId { get; set; }
    public int Generation { get; set; }
    public string Epoch { get; set; }
    public bool Enabled { get; set; }
    public long LocalStockSequence { get; set; }
    public long ServerAckSequence { get; set; }
    public long SyncCursor { get; set; }
    public string? BlockedReason { get; set; }
}
