/*
 * Searches stock in other branches and answers their searches from the local productos table
 * without writing to it. Each operation reads the current link through the connection delegate.
 * After each await, IsCurrent compares that link again, so a reply or job gathered under a link
 * that changed meanwhile is rejected or dropped. RunAgent repeats Listen, Read and Complete until
 * cancelled and waits a different time for each kind of error. Read answers one job with a bounded
 * StockObservation from a single query.
 */
using Dapper;
using Dalrarel.Access.BranchStock;
using ZenviRel.Core.Interfaces;
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZenviRel.Services
{
    /// <summary>Token del nodo y datos no sensibles exactos de la vinculación en curso.</summary>
    public sealed class BranchStockConnection
    {
        /// <summary>Comprobante recibido al vincular.</summary>
        public string DeviceToken { get; set; }
        public string BusinessId { get; set; }
        public string BranchId { get; set; }
        public string DeviceId { get; set; }
        public int Generation { get; set; }
    }

    /// <summary>Consulta y jornada sin escribir inventario ni documentos de esta sucursal.</summary>
    public sealed class BranchStockService
    {
        private readonly IDbConnectionFactory factory;
        private readonly BranchStockClient client;
        /// <summary>
        /// Called again on every check, so it must return the link as it is now; null means the
        /// branch is not linked.
        /// </summary>
        private readonly Func<BranchStockConnection> connection;

        public BranchStockService(IDbConnectionFactory factory, BranchStockClient client, Func<BranchStockConnection> connection)
        {
            this.factory = factory;
            this.client = client;
            this.connection = connection;
        }

        public async Task<StockSearchReply> Search(StockQuery query, CancellationToken cancellation = default(CancellationToken))
        {
            BranchStockConnection node = connection();
            if (node == null || string.IsNullOrEmpty(node.DeviceToken))
                throw new InvalidOperationException("Vincula esta sucursal desde Cuenta y servicios con la misma cuenta y negocio de las otras sucursales.");
            // Text is required and must be at most 100 characters after trimming.
            if (string.IsNullOrWhiteSpace(query?.Text) || query.Text.Trim().Length > 100)
                throw new ArgumentException("Escribe el nombre, el código de barras o el SKU del producto.");
            StockSearchReply reply = await client.Search(node.DeviceToken, query, cancellation).ConfigureAwait(false);
            // The reply must name this business and this branch as origin and must list branches.
            // No branch may be null, be this branch itself, or lack Items. A link change during
            // the await also rejects it.
            if (!IsCurrent(node) || reply?.BusinessId != node.BusinessId || reply.OriginBranchId != node.BranchId
                || reply.Branches == null || reply.Branches.Any(b => b == null || b.BranchId == node.BranchId || b.Items == null))
                throw new InvalidOperationException("La respuesta no corresponde a la vinculación actual de esta sucursal.");
            return reply;
        }

        /// <summary>Atiende las consultas de otras sucursales hasta que se cancele.</summary>
        public async Task RunAgent(CancellationToken cancellation)
        {
            while (!cancellation.IsCancellationRequested)
            {
                int wait;
                try
                {
                    BranchStockConnection node = connection();
                    if (node != null && !string.IsNullOrEmpty(node.DeviceToken))
                    {
                        StockWorkList work = await client.Listen(node.DeviceToken, cancellation).ConfigureAwait(false);
                        foreach (StockWork job in work.Jobs)
                        {
                            // The link is checked before and after reading the database. A change
                            // abandons the remaining jobs, and the outer loop starts over with the
                            // new link.
                            if (!IsCurrent(node)) break;
                            StockObservation data = Read(job);
                            if (!IsCurrent(node)) break;
                            // A 404 here is ignored for this job only; any other error leaves the
                            // batch and sets a wait below.
                            try { await client.Complete(node.DeviceToken, data, cancellation).ConfigureAwait(false); }
                            catch (BranchStockRequestException ex) when (ex.Status == 404) { /* otro dispositivo ya contestó */ }
                        }
                        // After a batch the loop polls again at once, with no delay.
                        continue;
                    }
                    wait = 3; // sin vínculo se vuelve a revisar en unos segundos
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
                catch (BranchStockRequestException ex) when (ex.Status == 401 || ex.Status == 404)
                {
                    // Covers 401 or 404 from Listen, and 401 from Complete.
                    wait = 45; // esperar a que llegue un token vigente
                }
                catch (Exception)
                {
                    wait = 10; // una red intermitente no provoca reintentos en ráfaga
                }
                // Cancellation during the wait ends the loop without throwing.
                try { await Task.Delay(TimeSpan.FromSeconds(wait), cancellation).ConfigureAwait(false); }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
            }
        }

        private StockObservation Read(StockWork work)
        {
            // El servidor fija el tope; aquí se acota a doce productos.
            string text = work.Query.Text;
            // Limit is clamped to 1..12, e.g. 0 becomes 1 and 50 becomes 12. One extra row is
            // fetched so More can be set without a COUNT.
            int max = Math.Max(1, Math.Min(12, work.Limit));
            // The backslash is escaped first, then % and _, so the pattern matches the text
            // literally with backslash as ESCAPE; e.g. 50%_x becomes %50\%\_x%.
            string contains = "%" + text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            using (IDbConnection conn = factory.CreateOpenConnection())
            {
                // Name and active-substance LIKE matching runs only when ExactCode is false; true
                // or null means barcode or SKU only. Rows sort exact barcode first, then SKU
                // ignoring case, then the rest. Within each group, items in stock come first, then
                // by name and id. Code falls back to clave when the barcode is empty.
                System.Collections.Generic.List<StockItem> form = conn.Query<StockItem>(@"SELECT nombre AS Name,
                    COALESCE(NULLIF(codigo_barras, ''), clave) AS Code,
                    CASE WHEN unidad='granel' THEN 'kg' ELSE 'pieza' END AS Unit,
                    existencia AS Quantity
                    FROM productos WHERE activo=1 AND
                    (codigo_barras=@text OR clave=@text COLLATE NOCASE OR (@exact=0 AND (nombre LIKE @like ESCAPE '\' OR sustancia_activa LIKE @like ESCAPE '\')))
                    ORDER BY CASE WHEN codigo_barras=@text THEN 0 WHEN clave=@text COLLATE NOCASE THEN 1 ELSE 2 END,
                        CASE WHEN CAST(existencia AS NUMERIC)>0 THEN 0 ELSE 1 END, nombre, id LIMIT @rows",
                    new { text, like = contains, exact = work.Query.ExactCode != false ? 1 : 0, rows = max + 1 }).AsList();
                foreach (StockItem item in form)
                {
                    // Negative stock is reported as zero.
                    item.Quantity = Math.Max(0, item.Quantity);
                    item.Name = Clip(item.Name, 140);
                    item.Code = Clip(item.Code, 100);
                }
                return new StockObservation { Id = work.Id, Items = form.Take(max).ToList(), More = form.Count > max };
            }
        }

        private static string Clip(string text, int limit)
        {
            // If the last kept character would be a high surrogate, one less is kept so the pair
            // is not split, e.g. limit 140 keeps 139.
            return text == null || text.Length <= limit ? text : text.Substring(0, char.IsHighSurrogate(text[limit - 1]) ? limit - 1 : limit);
        }

        private bool IsCurrent(BranchStockConnection node)
        {
            BranchStockConnection now = connection();
            // A null current link makes the Generation comparison false, so it never counts as
            // current.
            return now?.DeviceId == node.DeviceId && now?.BranchId == node.BranchId && now?.Generation == node.Generation && now?.BusinessId == node.BusinessId;
        }
    }
}
