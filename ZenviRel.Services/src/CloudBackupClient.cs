/*
 * Wraps HTTP calls to the cloud backup service. Sign-in, branch and backup calls use an owner
 * token, while uploads and report registration use a device token, and Request sends whichever is
 * given as a Bearer header. Every JSON call goes through Send, which reads the whole body and
 * passes any non-2xx response to Fail, so callers only see decoded objects or a
 * CloudRequestException carrying the status. Upload and Download stream package files instead of
 * buffering them in memory. One HttpClient, with redirects off and a thirty-minute timeout, serves
 * all calls until Dispose.
 */
using Dalrarel.Access;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Reports;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ZenviRel.Services
{
    /// <summary>Correo y contraseña de la cuenta del dueño.</summary>
    public sealed class CloudSignIn
    {
        public string Email { get; set; }
        public string Password { get; set; }
    }

    /// <summary>Sucursal nueva; sin BusinessId también crea el negocio.</summary>
    public sealed class CloudBranchRequest
    {
        public string BusinessId { get; set; }
        public string Business { get; set; }
        public string Name { get; set; }
    }

    public sealed class CloudBranchList
    {
        public List<CloudBranch> Branches { get; set; }
    }

    /// <summary>Vincular este equipo como principal de la sucursal.</summary>
    public sealed class CloudDeviceRequest
    {
        public string BranchId { get; set; }
        /// <summary>Base local ya vinculada a la sucursal; vacía en una base nueva.</summary>
        public string DatabaseId { get; set; }
        public string Machine { get; set; }
        public string Version { get; set; }
    }

    public sealed class CloudDeviceLink
    {
        public string DeviceToken { get; set; }
        public string DeviceId { get; set; }
        public CloudBranch Branch { get; set; }
        /// <summary>Otro equipo era la principal y dejó de serlo.</summary>
        public bool Replaced { get; set; }
    }

    public sealed class CloudBackupEntry
    {
        public string Id { get; set; }
        public string BranchId { get; set; }
        public string CreatedUtc { get; set; }
        public long Bytes { get; set; }
        public int Schema { get; set; }
    }

    public sealed class CloudBackupList
    {
        public List<CloudBackupEntry> Backups { get; set; }
    }

    /// <summary>Cliente JSON del servicio de respaldos en la nube (cuenta del dueño, sucursales, equipos y paquetes).</summary>
    public sealed class CloudBackupClient : IDisposable
    {
        private readonly HttpClient http;

        public CloudBackupClient(string baseUrl)
        {
            Uri uri = new Uri(baseUrl);
            if (uri.Scheme != "https" && !(uri.IsLoopback && uri.Scheme == "http"))
                throw new ArgumentException("El respaldo en la nube requiere HTTPS.");
            // With redirects off, a 3xx reply is not followed; it counts as unsuccessful and
            // reaches Fail.
            HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false };
            // Packages may reach 512 MB, so the timeout is long and bodies are streamed.
            http = new HttpClient(handler) { BaseAddress = uri, Timeout = TimeSpan.FromMinutes(30) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenviRel/" + typeof(CloudBackupClient).Assembly.GetName().Version.ToString(3));
        }

        public async Task<CloudReply> SignIn(string email, string password, bool create)
        {
            // The create flag picks the account-creation route; otherwise a session is opened on
            // an existing account. No token is sent, since the caller has none yet.
            var reply = WireJson.Decode<CloudReply>(await Send(HttpMethod.Post, create ? "cuentas" : "cuentas/sesion", null,
                Json(new CloudSignIn { Email = email, Password = password })).ConfigureAwait(false));
            // A successful HTTP status is not enough: the reply must also say verified and carry a
            // token, or the server's message (or a default one) is thrown.
            if (reply.State != "verified" || string.IsNullOrEmpty(reply.Token))
                throw new InvalidOperationException(reply.Message ?? "La cuenta no se pudo verificar.");
            return reply;
        }

        public async Task<List<CloudBranch>> Branches(string ownerToken)
        {
            // A reply without a Branches list yields an empty list instead of null.
            return WireJson.Decode<CloudBranchList>(await Send(HttpMethod.Get, "sucursales", ownerToken, null).ConfigureAwait(false)).Branches ?? new List<CloudBranch>();
        }

        public async Task<CloudBranch> CreateBranch(string ownerToken, CloudBranchRequest request)
        {
            return WireJson.Decode<CloudBranch>(await Send(HttpMethod.Post, "sucursales", ownerToken, Json(request)).ConfigureAwait(false));
        }

        public async Task<CloudDeviceLink> Link(string ownerToken, CloudDeviceRequest request)
        {
            return WireJson.Decode<CloudDeviceLink>(await Send(HttpMethod.Post, "equipos", ownerToken, Json(request)).ConfigureAwait(false));
        }

        /// <summary>Registra la identidad de informes de la principal con una firma de esa identidad.</summary>
        public Task ReportSender(string deviceToken, SignedRequest proof)
        {
            return Send(HttpMethod.Post, "equipos/informes", deviceToken, Json(proof));
        }

        public async Task<CloudBackupEntry> Upload(string deviceToken, string zipPath)
        {
            using (var file = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var content = new StreamContent(file);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                // The using block encloses the awaited Send, so the zip stays open until the whole
                // response has been read.
                return WireJson.Decode<CloudBackupEntry>(await Send(HttpMethod.Post, "respaldos", deviceToken, content).ConfigureAwait(false));
            }
        }

        public async Task<List<CloudBackupEntry>> Backups(string ownerToken, string branchId)
        {
            // A null branchId is sent as an empty query value, and the id is escaped so characters
            // such as & or spaces cannot break the query string.
            return WireJson.Decode<CloudBackupList>(await Send(HttpMethod.Get, "respaldos?sucursal=" + Uri.EscapeDataString(branchId ?? ""), ownerToken, null).ConfigureAwait(false)).Backups ?? new List<CloudBackupEntry>();
        }

        public async Task Download(string ownerToken, string backupId, string destination)
        {
            // Unlike Send, completing at headers lets the body be copied to disk as it arrives
            // rather than held in memory.
            using (var request = Request(HttpMethod.Get, "respaldos/" + Uri.EscapeDataString(backupId), ownerToken, null))
            using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                // On failure the error body is read and Fail throws before the destination file is
                // opened, so a rejected download creates no file.
                if (!response.IsSuccessStatusCode) Fail(response, await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
                // FileMode.Create overwrites any existing file at destination.
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                    await input.CopyToAsync(output).ConfigureAwait(false);
            }
        }

        private HttpRequestMessage Request(HttpMethod method, string route, string token, HttpContent body)
        {
            var request = new HttpRequestMessage(method, route) { Content = body };
            // Without a token no Authorization header is added, which is how sign-in requests go
            // out.
            if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return request;
        }

        private async Task<byte[]> Send(HttpMethod method, string route, string token, HttpContent body)
        {
            using (var request = Request(method, route, token, body))
            using (var response = await http.SendAsync(request).ConfigureAwait(false))
            {
                // The body is read before the status check so that Fail can pull the server's
                // message out of an error reply.
                byte[] data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) Fail(response, data);
                return data;
            }
        }

        private static void Fail(HttpResponseMessage response, byte[] data)
        {
            string message = null;
            // Only InvalidDataException is caught, meaning the error body was not JSON; the
            // generic message then applies. Either way Fail always throws.
            try { message = WireJson.Decode<CloudReply>(data).Message; }
            catch (InvalidDataException) { /* la respuesta de error no era JSON */ }
            // The numeric status travels in the exception; CloudBackupService treats 409 as this
            // device having lost the primary role.
            throw new CloudRequestException((int)response.StatusCode,
                message ?? "El servicio de respaldos en la nube no está disponible en este momento.");
        }

        private static HttpContent Json<T>(T value)
        {
            var content = new ByteArrayContent(WireJson.Encode(value));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            return content;
        }

        public void Dispose() { http.Dispose(); }
    }

    /// <summary>Error del servicio de respaldos; Status lleva el código HTTP.</summary>
    public sealed class CloudRequestException : InvalidOperationException
    {
        public int Status { get; }

        /// <summary>
        /// The constructor is internal, so outside this assembly these errors only come from the
        /// client.
        /// </summary>
        internal CloudRequestException(int status, string message) : base(message) { Status = status; }
    }
}
