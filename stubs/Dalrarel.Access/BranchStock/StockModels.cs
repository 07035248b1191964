// Stands in for the maker's access client library (Dalrarel.Access), which no package serves.
// Written from ZenviRel's callers; only the members they use.
using System.Collections.Generic;

namespace Dalrarel.Access.BranchStock
{
    public sealed class StockQuery
    {
        public string Text { get; set; }
        /// <summary>Null is treated like true: match the code exactly.</summary>
        public bool? ExactCode { get; set; }
    }

    public sealed class StockSearchReply
    {
        public string BusinessId { get; set; }
        public string OriginBranchId { get; set; }
        public List<BranchStock> Branches { get; set; }
    }

    /// <summary>Status "checked", "unlinked" or another state when the branch did not answer.</summary>
    public sealed class BranchStock
    {
        public string BranchId { get; set; }
        public string BranchName { get; set; }
        public string Status { get; set; }
        public string CheckedUtc { get; set; }
        public bool More { get; set; }
        public List<StockItem> Items { get; set; }
    }

    /// <summary>Unit "kg" or "pieza".</summary>
    public sealed class StockItem
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public string Unit { get; set; }
        public decimal Quantity { get; set; }
    }

    public sealed class StockWorkList
    {
        public List<StockWork> Jobs { get; set; }
    }

    public sealed class StockWork
    {
        public string Id { get; set; }
        public StockQuery Query { get; set; }
        public int Limit { get; set; }
    }

    public sealed class StockObservation
    {
        public string Id { get; set; }
        public List<StockItem> Items { get; set; }
        public bool More { get; set; }
    }
}
