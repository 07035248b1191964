/*
 * HTTP client for stock lookups between branches. Search posts a query, Listen fetches pending
 * jobs for this node, and Complete posts this branch's answer. All three go through Send, which
 * adds the bearer token and sends JSON bytes built by Encode. On success it returns the raw body;
 * otherwise it throws BranchStockRequestException with the status code and the server's message.
 * Decode turns bodies into contract objects and reports unreadable JSON as InvalidDataException.
 */
using Dalrarel.Access.BranchStock;
using Dalrarel.Access.Backups;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZenviRel.Services
{
    /// <summary>Cliente JSON para consultar existencias de otras sucursales y atender sus consultas.</summary>
    public sealed class BranchStockClient : IDisposable
    {
        private readonly HttpClient http;

        public BranchStockClient(string baseUrl = "https://nube-sucursales.example/farmacia-local-respaldos/api/v1/inventario-sucursales/")
        {
            Uri uri = new Uri(baseUrl);
            if (uri.Scheme != "https" && !(uri.IsLoopback && uri.Scheme == "http"))
                throw new ArgumentException("La consulta de existencias requiere HTTPS.");
            // Redirects are not followed, so a 3xx reply reaches Send as non-success and becomes a
            // BranchStockRequestException; bodies over 450 KB fail during buffering.
            HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false, MaxConnectionsPerServer = 8 };
            http = new HttpClient(handler)
            {
                BaseAddress = uri,
                Timeout = TimeSpan.FromSeconds(30),
                MaxResponseContentBufferSize = 450L * 1024
            };
            // Three-part assembly version, e.g. "ZenviRel/1.2.3".
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenviRel/" + typeof(BranchStockClient).Assembly.GetName().Version.ToString(3));
        }

        public async Task<StockSearchReply> Search(string token, StockQuery query, CancellationToken cancellation = default(CancellationToken))
        {
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // Search gets its own 8.5-second limit on top of the caller's token; it fires well
                // before the 30-second client timeout.
                deadline.CancelAfter(TimeSpan.FromSeconds(8.5));
                try
                {
                    return Decode<StockSearchReply>(await Send(HttpMethod.Post, "search", token, Encode(query), deadline.Token).ConfigureAwait(false));
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                {
                    // Reached only when the internal deadline fired. Cancellation by the caller is
                    // not caught here and propagates as OperationCanceledException.
                    throw new InvalidOperationException("La consulta tardó demasiado. Intenta de nuevo; las existencias de otras sucursales siguen sin confirmar.");
                }
            }
        }

        public async Task<StockWorkList> Listen(string token, CancellationToken cancellation)
        {
            // No deadline beyond the caller's token and the 30-second client timeout.
            return Decode<StockWorkList>(await Send(HttpMethod.Get, "work", token, null, cancellation).ConfigureAwait(false));
        }

        public Task Complete(string token, StockObservation observation, CancellationToken cancellation)
        {
            return Send(HttpMethod.Post, "observation", token, Encode(observation), cancellation);
        }

        private async Task<byte[]> Send(HttpMethod method, string route, string token, byte[] body, CancellationToken cancellation)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(method, route))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body != null)
                {
                    request.Content = new ByteArrayContent(body);
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                }
                using (HttpResponseMessage response = await http.SendAsync(request, cancellation).ConfigureAwait(false))
                {
                    // The body is read before the status check so error replies can still be
                    // decoded for a message.
                    byte[] data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    if (response.IsSuccessStatusCode) return data;
                    string message = null;
                    // If the error body is not readable JSON, or has no Message, the generic text
                    // below is used instead.
                    try { message = Decode<CloudReply>(data)?.Message; }
                    catch (InvalidDataException) { /* la respuesta de error no era JSON */ }
                    throw new BranchStockRequestException((int)response.StatusCode,
                        message ?? "La consulta de existencias de otras sucursales no está disponible en este momento.");
                }
            }
        }

        private static byte[] Encode<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        private static T Decode<T>(byte[] data)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(data))
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
            catch (SerializationException ex) { throw new InvalidDataException("La respuesta de inventario no se pudo leer.", ex); }
        }

        public void Dispose() { http.Dispose(); }
    }

    /// <summary>
    /// Status keeps the numeric HTTP code so callers can branch on it; BranchStockService treats
    /// 401 and 404 specially.
    /// </summary>
    public sealed class BranchStockRequestException : InvalidOperationException
    {
        public int Status { get; }

        internal BranchStockRequestException(int status, string message) : base(message) { Status = status; }
    }
}
