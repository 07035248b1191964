/*
 * Holds one stored transfer receipt row and turns its serialized payload, together with its hash,
 * into a typed receipt request on demand.
 */
using Dapper;
using Dalrarel.Access.Transfers;
using ZenviRel.Core.Models;
using System.Runtime.Serialization.Json;

namespace ZenviRel.Data.Repositories
{
    public sealed class TransferLocalReceipt
    {
        public string Id { get; set; }
        public string DocumentId { get; set; }
        public string Payload { get; set; }
        public string PayloadHash { get; set; }
        public string Phase { get; set; }
        public long? LocalSequence { get; set; }
        public int UserId { get; set; }

        public TransferReceiptRequest Request
        {
            // Nothing is cached, so each read of Request decodes the current Payload and
            // PayloadHash again.
            get { return TransferRepository.Decode<TransferReceiptRequest>(Payload, PayloadHash); }
        }
    }
}
