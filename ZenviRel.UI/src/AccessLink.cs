/*
 * Validates custom-scheme confirmation links and passes them to a listener over a named pipe whose
 * name is derived from the current user account. Parse accepts only a fixed scheme, host and two
 * query parameters, and Url rebuilds the link from its properties. Forward writes a link's Url to
 * the pipe. Start runs a background loop that reads each connection, parses the text and stores
 * the result as the pending link. Peek, Set and Clear share that one slot under a single lock.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Dalrarel.Access;

namespace ZenviRel.UI;

public sealed class AccessLink
{
    public string RequestId { get; set; }
    public string Code { get; set; }

    public static AccessLink Parse(string raw)
    {
        // Because && binds tighter than ||, the final path test is a single clause, so only an
        // empty path or "/" passes.
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > 512 || !Uri.TryCreate(raw, UriKind.Absolute, out Uri uri)
            || uri.Scheme != "zenvirel-acceso" || uri.Host != "confirmar" || !string.IsNullOrEmpty(uri.UserInfo)
            || uri.Port != -1 || uri.Fragment.Length != 0
            || uri.AbsolutePath != "" && uri.AbsolutePath != "/")
        {
            return null;
        }

        string requestId = null, code = null;
        // A pair without exactly one '=', an unknown name or a repeated name rejects the whole
        // link. An empty query gives one empty pair and fails. Values are not URL-decoded.
        foreach (string pair in uri.Query.TrimStart('?').Split('&'))
        {
            string[] part = pair.Split('=');
            if (part.Length != 2)
            {
                return null;
            }

            if (part[0] == "solicitud" && requestId == null)
            {
                requestId = part[1];
            }
            else if (part[0] == "codigo" && code == null)
            {
                code = part[1];
            }
            else
            {
                return null;
            }
        }

        // The "N" format requires 32 hex digits with no hyphens. The code must be exactly 43
        // letters, digits, '_' or '-'.
        if (!Guid.TryParseExact(requestId, "N", out _) || code == null || code.Length != 43)
        {
            return null;
        }

        foreach (char c in code)
        {
            if (!(c >= 'a' && c <= 'z') && !(c >= 'A' && c <= 'Z') && !(c >= '0' && c <= '9') && c != '_' && c != '-')
            {
                return null;
            }
        }

        return new AccessLink { RequestId = requestId, Code = code };
    }

    /// <summary>
    /// Values are concatenated unescaped, so a parsed link's Url parses back to the same two
    /// values.
    /// </summary>
    public string Url { get { return "zenvirel-acceso://confirmar?solicitud=" + RequestId + "&codigo=" + Code; } }
}

public static class AccessLinkChannel
{
    private static readonly object gate = new object();
    private static AccessLink pending;

    private static string PipeName
    {
        // Only the first 16 characters of the hash go into the name.
        get { return "Kodomo.ZenviRel.Access." + AccessTokens.Hash(Environment.UserDomainName + "\\" + Environment.UserName).Substring(0, 16); }
    }

    public static AccessLink Peek { get { lock (gate) { return pending; } } }

    /// <summary>
    /// Null is ignored, so a failed parse never erases a link that is already pending.
    /// </summary>
    public static void Set(AccessLink link) { if (link != null) lock (gate) { pending = link; } }
    /// <summary>
    /// The reference check clears the slot only if no newer link was stored after the caller read
    /// Peek.
    /// </summary>
    public static void Clear(AccessLink link) { lock (gate) { if (object.ReferenceEquals(pending, link)) pending = null; } }

    public static bool Forward(AccessLink link)
    {
        try
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
            {
                // Waits up to 2000 ms for a listener. Any failure, including no server, makes the
                // method return false.
                pipe.Connect(2000);
                byte[] bytes = Encoding.UTF8.GetBytes(link.Url);
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void Start()
    {
        new Thread(delegate()
        {
            while (true)
            {
                try
                {
                    // Only one server instance is allowed for this name. Any exception in an
                    // iteration is caught, followed by a 100 ms pause before the loop retries.
                    using (var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        server.WaitForConnection();
                        using (MemoryStream stream = new MemoryStream())
                        {
                            byte[] buffer = new byte[512];
                            int read;
                            bool oversized = false;
                            // All reads for one connection share a single 2-second budget.
                            // Cancellation throws, and the catch drops the message.
                            var timeout = new System.Threading.CancellationTokenSource(2000);
                            try
                            {
                                while ((read = server.ReadAsync(buffer, 0, buffer.Length, timeout.Token).GetAwaiter().GetResult()) > 0)
                                {
                                    // A message whose total exceeds 512 bytes is discarded whole,
                                    // not truncated.
                                    if (stream.Length + read > 512)
                                    {
                                        oversized = true;
                                        break;
                                    }

                                    stream.Write(buffer, 0, read);
                                }
                            }
                            finally { timeout.Dispose(); }

                            if (!oversized)
                            {
                                // Text that fails to parse yields null, which Set ignores.
                                Set(AccessLink.Parse(Encoding.UTF8.GetString(stream.ToArray())));
                            }
                        }
                    }
                }
                catch
                {
                    Thread.Sleep(100);
                }
            }
        }) { IsBackground = true, Name = "ZenviRel.AccessLinks" }.Start();
    }
}
