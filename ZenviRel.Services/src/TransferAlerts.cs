/*
 * Builds Spanish-language alerts for transfer documents that belong to one business and have a
 * given branch as origin or destination. Each document gets at most one alert, chosen by its
 * status in a fixed priority order. Documents in transit are flagged only after a configurable
 * number of hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrarel.Access.Transfers;

namespace ZenviRel.Services
{
    /// <summary>
    /// Kind holds the reason text. Message prefixes it with "Envío" or "Devolución" plus the start
    /// of the transfer Id.
    /// </summary>
    public sealed class TransferAlert
    {
        public string TransferId { get; set; }
        public string Kind { get; set; }
        public string Message { get; set; }
    }

    public static class TransferAlerts
    {
        /// <summary>
        /// hours must be from 1 to 168, and a null sequence yields an empty list. Example: with
        /// hours 24, a CreatedUtc exactly 24 hours before now qualifies. A CreatedUtc that fails to
        /// parse never raises the transit alert.
        /// </summary>
        public static List<TransferAlert> Build(IEnumerable<TransferDocument> documents,
            string business, string branch, DateTimeOffset now, int hours = 24)
        {
            if (hours < 1 || hours > 168) throw new ArgumentOutOfRangeException(nameof(hours));
            var alerts = new List<TransferAlert>();
            foreach (var doc in documents ?? Enumerable.Empty<TransferDocument>())
            {
                if (doc.BusinessId != business || (doc.FromBranchId != branch && doc.ToBranchId != branch))
                    continue;
                string kind = null;
                // Only drafts that point to an original transfer raise an alert; plain drafts
                // produce none. A partial reception alerts only while some line has received less
                // than its quantity.
                if (doc.Status == "draft" && !string.IsNullOrEmpty(doc.ReturnOfTransferId))
                    kind = "devolución por confirmar o cancelar";
                else if (doc.Status == "pending_send")
                    kind = "pendiente de sincronizar";
                else if (doc.Status == "recibido_parcial" && doc.Lines.Any(x => x.Quantity > x.ReceivedQuantity))
                    kind = "recepción parcial por completar";
                else if (doc.Status == "en_transito" && DateTimeOffset.TryParse(doc.CreatedUtc, out var created)
                              && created <= now.AddHours(-hours))
                    kind = "sin recepción completa por más de " + hours + " horas";
                // Ids shorter than eight characters are shown whole.
                if (kind != null)
                    alerts.Add(new TransferAlert
                    {
                        TransferId = doc.Id,
                        Kind = kind,
                        Message = (string.IsNullOrEmpty(doc.ReturnOfTransferId) ? "Envío " : "Devolución ")
                            + doc.Id.Substring(0, Math.Min(8, doc.Id.Length)) + ": " + kind
                    });
            }
            return alerts;
        }
    }
}
