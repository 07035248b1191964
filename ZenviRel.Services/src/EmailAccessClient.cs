/*
 * Posts JSON requests for the email-verification and access-reset steps to a remote service and
 * decodes each reply into an AccessResponse. The constructor accepts only HTTPS, or plain HTTP to
 * a loopback host, and turns off redirects. Requests are limited to 15 seconds and responses to 32
 * KB. Send allows only five paths and turns transport failures, timeouts, undecodable bodies and
 * error statuses into InvalidOperationException with user-facing messages. The instance owns its
 * HttpClient, which Dispose releases.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Dalrarel.Access;

namespace ZenviRel.Services
{
    public sealed class EmailAccessClient : IDisposable
    {
        private readonly HttpClient client;

        public EmailAccessClient(string baseUrl = "https://recuperacion.example/acceso-pos/api/v1/")
        {
            var uri = new Uri(baseUrl);
            if (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback))
                throw new ArgumentException("La recuperación requiere una conexión segura.");
            // Redirects are not followed. A 3xx reply comes back as is and, not being a success
            // status, ends in an error.
            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            // A response body larger than the 32 KB buffer makes the read fail with
            // HttpRequestException, which Send reports as a connection error.
            client = new HttpClient(handler)
            {
                BaseAddress = uri,
                Timeout = TimeSpan.FromSeconds(15),
                MaxResponseContentBufferSize = 32 * 1024
            };
        }

        public async Task<AccessResponse> Send<T>(string path, T value)
        {
            // The paths are relative and resolve against BaseAddress; any other value throws
            // before a request is made.
            if (path != "email/start" && path != "email/confirm" && path != "reset/start" && path != "reset/confirm" && path != "reset/receipt")
                throw new ArgumentException("Operación de recuperación no válida.");
            // Only HttpRequestException and TaskCanceledException, which the 15-second timeout
            // raises, are translated here. The InvalidOperationExceptions thrown inside pass
            // through unchanged.
            try
            {
                using (var content = new ByteArrayContent(WireJson.Encode(value)))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    using (var response = await client.PostAsync(path, content).ConfigureAwait(false))
                    {
                        var body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        AccessResponse result;
                        // The body is decoded before the status is checked, so the service's own
                        // message can be shown on failure. A body that cannot be decoded gives the
                        // generic unavailable message whatever the status.
                        try { result = WireJson.Decode<AccessResponse>(body); }
                        catch { throw new InvalidOperationException("El servicio de recuperación no está disponible. Inténtalo más tarde."); }
                        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(result.Message ?? "No fue posible completar la solicitud.");
                        return result;
                    }
                }
            }
            catch (HttpRequestException) { throw new InvalidOperationException("No hay conexión con el servicio de correo. Tus accesos siguen sin cambios."); }
            catch (TaskCanceledException) { throw new InvalidOperationException("El servicio tardó demasiado. Puedes volver a intentarlo; tus accesos siguen sin cambios."); }
        }

        public void Dispose() { client.Dispose(); }
    }
}
