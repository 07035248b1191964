/*
 * Checks a remote feed for a signed release notice, verifies it through UpdateTrust, and downloads
 * the matching installer into Folder so it can be installed later, while reporting progress
 * through Status and the Changed event. CheckAsync fetches the envelope, confirms the release is
 * an upgrade, reuses or downloads the installer, re-verifies it, and only then persists the
 * envelope. LoadCached restores Ready from those saved files at startup. A semaphore stops
 * overlapping checks in this instance, and an exclusively opened lock file in Folder excludes
 * other processes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ZenviRel.Updates
{
    public sealed class UpdateClient : IDisposable
    {
        readonly System.Net.Http.HttpClient _http;
        readonly string _key;
        readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        public string Folder { get; }
        public UpdateManifest Ready { get; private set; }
        public string Status { get; private set; } = "Puedes trabajar sin internet. Busca actualizaciones cuando tengas conexión.";
        public event Action Changed;
        public string EnvelopePath { get { return Path.Combine(Folder, "release.json"); } }
        public string InstallerPath(UpdateManifest m) { return Path.Combine(Folder, "ZenviRel-Setup-" + m.Version + ".exe"); }
        /// <summary>
        /// When no handler is supplied, redirects are disabled, so a 3xx answer fails
        /// EnsureSuccessStatusCode instead of being followed.
        /// </summary>
        public UpdateClient(string folder, System.Net.Http.HttpMessageHandler handler = null, string publicKey = null) { Folder = folder; _key = publicKey; var inner = handler; if (inner == null) { var native = new System.Net.Http.HttpClientHandler(); native.AllowAutoRedirect = false; inner = native; } _http = new System.Net.Http.HttpClient(inner) { Timeout = TimeSpan.FromSeconds(30) }; }
        /// <summary>
        /// The handler is copied to a local first so a concurrent unsubscribe cannot null it
        /// between the check and the call; it may run on a thread-pool thread after the awaits.
        /// </summary>
        void SetStatus(string value) { Status = value; var changed = Changed; if (changed != null) changed(); }
        /// <summary>
        /// Needs both the saved envelope and a matching installer, and the release must still be an
        /// upgrade over current. Any failure leaves Ready null and keeps the previous Status.
        /// </summary>
        public void LoadCached(Version current) { try { var m = UpdateTrust.Verify(File.ReadAllBytes(EnvelopePath), _key); UpdateTrust.RequireUpgrade(m, current); UpdateTrust.VerifyFile(m, InstallerPath(m)); Ready = m; SetStatus("Versión " + m.Version + " lista. Puedes instalarla ahora o después."); } catch { Ready = null; } }
        /// <summary>Downloads and verifies an update while allowing the caller to continue working if the network is unavailable.</summary>
        public async Task CheckAsync(Version current, CancellationToken cancel)
        {
            // A zero timeout returns false at once while another check runs, so the second call
            // ends without touching Status. An already cancelled token throws here, before the
            // try, and reaches the caller.
            if (!await _gate.WaitAsync(0, cancel).ConfigureAwait(false)) return;
            try
            {
                Directory.CreateDirectory(Folder);
                // FileShare.None makes a second process opening the same lock fail with
                // IOException, which the filter below reports as a normal failure.
                using (new FileStream(Path.Combine(Folder, "download.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    SetStatus("Buscando actualizaciones…");
                    byte[] envelope;
                    using (var response = await _http.GetAsync(UpdateTrust.Feed, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                    {
                        // A missing feed means nothing is published yet, not an error, and an
                        // already prepared release stays announced.
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            SetStatus(Ready == null ? "Aún no hay actualizaciones publicadas para ZenviRel." : "Versión " + Ready.Version + " lista. Puedes instalarla ahora o después.");
                            return;
                        }
                        response.EnsureSuccessStatusCode();
                        using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var memory = new MemoryStream())
                        {
                            // The 65536-byte cap matches the 64 KiB limit in UpdateTrust.Verify,
                            // and an envelope of exactly that size still passes.
                            await CopyLimited(stream, memory, 65536, cancel).ConfigureAwait(false);
                            envelope = memory.ToArray();
                        }
                    }
                    var m = UpdateTrust.Verify(envelope, _key);
                    // Ready is cleared, but an installer already on disk is left in place.
                    if (!UpdateTrust.IsNewer(m, current)) { Ready = null; SetStatus("Tienes la versión más reciente disponible."); return; }
                    // The signature proves publisher intent; version floor prevents a valid old
                    // release from replaying after a security release.
                    UpdateTrust.RequireUpgrade(m, current);
                    string path = InstallerPath(m);
                    bool have = false;
                    // A previously completed installer that still verifies skips the download.
                    // Only InvalidDataException means it must be fetched again.
                    try { UpdateTrust.VerifyFile(m, path); have = true; } catch (InvalidDataException) { }
                    if (!have) await Download(m, path, cancel).ConfigureAwait(false);
                    // Re-checked after downloading so the file at the final path, not just the
                    // part file, is known to be good.
                    UpdateTrust.VerifyFile(m, path);
                    // Writing to a temp file and then swapping it in means release.json is never
                    // half written. File.Replace needs an existing target, so the first save uses
                    // Move. Saving only after the installer verifies keeps LoadCached from finding
                    // an envelope without its installer.
                    string temp = EnvelopePath + ".tmp";
                    File.WriteAllBytes(temp, envelope);
                    if (File.Exists(EnvelopePath)) File.Replace(temp, EnvelopePath, null); else File.Move(temp, EnvelopePath);
                    Ready = m;
                    SetStatus("Versión " + m.Version + " lista. Puedes instalarla ahora o después.");
                }
            }
            catch (OperationCanceledException)
            {
                // Also reached by the 15-minute download limit and by the HttpClient timeout,
                // since both surface as OperationCanceledException.
                SetStatus("Descarga pausada. Puedes continuar trabajando y reintentar después.");
            }
            catch (Exception ex) when (
                ex is InvalidDataException || ex is UnauthorizedAccessException ||
                ex is System.Net.Http.HttpRequestException || ex is IOException ||
                ex is System.Runtime.Serialization.SerializationException ||
                ex is FormatException || ex is System.Security.Cryptography.CryptographicException)
            {
                // EndOfStreamException from an interrupted download is an IOException and lands
                // here. Exception types outside this list reach the caller, but the finally still
                // releases the gate.
                SetStatus("No se pudo verificar o descargar la actualización. Puedes seguir trabajando sin internet y reintentar después.");
            }
            finally { _gate.Release(); }
        }
        async Task Download(UpdateManifest m, string path, CancellationToken cancel)
        {
            // Including the hash in the name keeps a partial download of a different build from
            // being appended to.
            string part = path + "." + m.Sha256 + ".part";
            long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
            // A leftover at or beyond the full size would need an empty or impossible range, so it
            // is discarded and downloaded again from zero.
            if (offset >= m.Bytes) { File.Delete(part); offset = 0; }
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                timeout.CancelAfter(TimeSpan.FromMinutes(15));
                var ct = timeout.Token;
                using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, m.Url))
                {
                    // Asks for bytes from offset to the end, e.g. offset 400 sends bytes=400-.
                    if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
                    using (var response = await _http.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        if (response.StatusCode == HttpStatusCode.PartialContent)
                        {
                            var range = response.Content.Headers.ContentRange;
                            // With Bytes 1000 and offset 400 the server must answer exactly "bytes
                            // 400-999/1000"; anything else is rejected.
                            if (range == null || range.From != offset || range.To != m.Bytes - 1 || range.Length != m.Bytes) throw new InvalidDataException("Respuesta de descarga inválida.");
                        }
                        else if (response.StatusCode == HttpStatusCode.OK) offset = 0;
                        else throw new InvalidDataException("Respuesta de descarga inválida.");
                        // The body length, when sent, must equal the remaining bytes: 600 in the
                        // example above.
                        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != m.Bytes - offset)
                            throw new InvalidDataException("Tamaño de descarga inválido.");
                        SetStatus("Descargando " + m.Version + " en segundo plano. Puedes continuar vendiendo.");
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(part, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None))
                            await CopyLimited(input, output, m.Bytes - offset, ct).ConfigureAwait(false);
                    }
                }
            }
            // A cancelled request or cable disconnect remains a resumable `.part`.
            // Only byte count plus SHA-256 may promote it to the installer.
            if (new FileInfo(part).Length < m.Bytes) throw new EndOfStreamException("Descarga interrumpida; se reanudará después.");
            // A full-size part that fails its hash or version check is deleted so the next attempt
            // restarts from zero.
            try { UpdateTrust.VerifyFile(m, part); }
            catch { File.Delete(part); throw; }
            if (File.Exists(path)) File.Delete(path);
            File.Move(part, path);
        }
        /// <summary>
        /// Throws as soon as the bytes read pass limit, before writing that chunk, so output never
        /// grows past limit. Earlier chunks stay written. Ending short of limit is not an error
        /// here, and callers check the length themselves.
        /// </summary>
        static async Task CopyLimited(Stream input, Stream output, long limit, CancellationToken cancel)
        { var buffer = new byte[64 * 1024]; long total = 0; int n; while ((n = await input.ReadAsync(buffer, 0, buffer.Length, cancel).ConfigureAwait(false)) > 0) { total += n; if (total > limit) throw new InvalidDataException("La descarga supera el tamaño permitido."); await output.WriteAsync(buffer, 0, n, cancel).ConfigureAwait(false); } }
        /// <summary>
        /// HttpClient also disposes its handler, including one passed into the constructor.
        /// </summary>
        public void Dispose() { _http.Dispose(); }
    }
}
