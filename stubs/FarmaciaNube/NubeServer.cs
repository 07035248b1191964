// Stand-in for the maker's farmacia-nube servers (acceso-pos, informes-pos, farmacia-local-respaldos,
// farmacia-local-traspasos). It is not the maker's service: a small loopback HTTP host whose modules
// (classes implementing INubeModule) do the work the POS clients rely on, keeping their state in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FarmaciaNube
{
    public interface INubeModule
    {
        void Register(NubeServer server);
    }

    public sealed class NubeRequest
    {
        public string Method { get; set; }
        /// <summary>Path relative to the server root, without the leading "/" and the query.</summary>
        public string Path { get; set; }
        public Dictionary<string, string> Query { get; set; }
        public string BearerToken { get; set; }
        public byte[] Body { get; set; }
    }

    public sealed class NubeResponse
    {
        public int Status { get; set; } = 200;
        public byte[] Body { get; set; } = new byte[0];
        public string ContentType { get; set; } = "application/json";
        public static NubeResponse Json(int status, byte[] body) => new NubeResponse { Status = status, Body = body };
    }

    /// <summary>Routes "METHOD path" to a module's handler. Paths may end in "*" to match a prefix.</summary>
    public sealed class NubeServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly List<Tuple<string, string, Func<NubeRequest, NubeResponse>>> routes = new List<Tuple<string, string, Func<NubeRequest, NubeResponse>>>();
        readonly object gate = new object();
        public NubeStore Store { get; } = new NubeStore();
        public string BaseUrl { get; }
        public TextWriter Log { get; set; } = Console.Out;

        public NubeServer(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseUrl);
            foreach (var type in typeof(NubeServer).Assembly.GetTypes().Where(t => typeof(INubeModule).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                ((INubeModule)Activator.CreateInstance(type)).Register(this);
        }

        public void Map(string method, string path, Func<NubeRequest, NubeResponse> handler)
        {
            routes.Add(Tuple.Create(method, path, handler));
        }

        public void Say(string text)
        {
            lock (gate) Log?.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text);
        }

        /// <summary>
        /// For a handler that waits on other requests (a long poll, a relayed query): lets them
        /// through while it waits, until Pulse or the timeout.
        /// </summary>
        public void Wait(TimeSpan timeout) { if (timeout > TimeSpan.Zero) Monitor.Wait(gate, timeout); }

        public void Pulse() { Monitor.PulseAll(gate); }

        public void Start()
        {
            listener.Start();
            Task.Run(Loop);
        }

        async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(context));
            }
        }

        void Serve(HttpListenerContext context)
        {
            NubeResponse reply;
            try
            {
                var request = Read(context.Request);
                var route = routes.FirstOrDefault(r => r.Item1 == request.Method &&
                    (r.Item2.EndsWith("*") ? request.Path.StartsWith(r.Item2.TrimEnd('*'), StringComparison.Ordinal) : r.Item2 == request.Path));
                // Handlers share the store; one request at a time keeps it consistent.
                if (route == null) reply = Error(404, "No existe " + request.Method + " /" + request.Path);
                else lock (gate) reply = route.Item3(request);
            }
            catch (NubeException ex) { reply = Error(ex.Status, ex.Message); }
            catch (Exception ex) { Say("Error: " + ex); reply = Error(500, "Error interno del servicio."); }
            try
            {
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = reply.ContentType;
                context.Response.ContentLength64 = reply.Body.Length;
                context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        static NubeRequest Read(HttpListenerRequest http)
        {
            var body = new MemoryStream();
            if (http.HasEntityBody) http.InputStream.CopyTo(body);
            var auth = http.Headers["Authorization"];
            var query = new Dictionary<string, string>();
            foreach (string key in http.QueryString.AllKeys.Where(k => k != null)) query[key] = http.QueryString[key];
            return new NubeRequest
            {
                Method = http.HttpMethod,
                Path = Uri.UnescapeDataString(http.Url.AbsolutePath.TrimStart('/')),
                Query = query,
                BearerToken = auth != null && auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : null,
                Body = body.ToArray()
            };
        }

        /// <summary>Error body in the shape the clients read: a JSON object with Message.</summary>
        public static NubeResponse Error(int status, string message)
        {
            return NubeResponse.Json(status, Encoding.UTF8.GetBytes("{\"Message\":\"" + message.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}"));
        }

        public void Dispose()
        {
            if (listener.IsListening) listener.Stop();
            listener.Close();
        }
    }

    public sealed class NubeException : Exception
    {
        public int Status { get; }
        public NubeException(int status, string message) : base(message) { Status = status; }
    }
}
