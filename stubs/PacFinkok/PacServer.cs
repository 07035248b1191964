// Stand-in for Finkok's SOAP stamp and cancel services (the PAC that FinkokClient in ZenviRel.Cfdi calls at
// https://demo-facturacion.finkok.com/servicios/soap/{stamp,cancel}.wsdl). It is not Finkok: a small host that the
// POS reaches as its HTTP proxy (http_proxy). The client asks the proxy to CONNECT to the PAC's host; the tunnel ends
// here in TLS with pac.pfx (its certificate pac.crt names both Finkok hosts and must be trusted by the client), and
// the SOAP request inside goes to a loopback HttpListener. Pac.cs does the PAC's work on what it receives.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace PacFinkok
{
    public sealed class PacServer : IDisposable
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        readonly HttpListener listener = new HttpListener();
        readonly TcpListener proxy;
        readonly int innerPort;
        readonly object gate = new object();
        public Pac Pac { get; } = new Pac();
        public string ProxyUrl { get; }
        public X509Certificate2 Certificate { get; }
        public TextWriter Log { get; set; } = Console.Out;

        public PacServer(int port)
        {
            ProxyUrl = "http://127.0.0.1:" + port + "/";
            proxy = new TcpListener(IPAddress.Loopback, port);
            using (var pfx = typeof(PacServer).Assembly.GetManifestResourceStream("PacFinkok.pac.pfx"))
            using (var bytes = new MemoryStream())
            {
                pfx.CopyTo(bytes);
                Certificate = new X509Certificate2(bytes.ToArray(), "");
            }
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            innerPort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // A tunnelled request names the PAC's host, so only a wildcard prefix matches it; Serve answers loopback only.
            listener.Prefixes.Add("http://+:" + innerPort + "/");
        }

        public void Say(string text)
        {
            lock (gate) Log?.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text);
        }

        public void Start()
        {
            listener.Start();
            proxy.Start();
            Task.Run(Loop);
            Task.Run(Accept);
        }

        async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = await proxy.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                _ = Task.Run(() => Tunnel(client));
            }
        }

        async Task Tunnel(TcpClient client)
        {
            using (client)
            using (var inner = new TcpClient())
            {
                try
                {
                    var stream = client.GetStream();
                    // The proxy request's head ends with an empty line; only CONNECT is served.
                    var head = new StringBuilder();
                    while (!head.ToString().EndsWith("\r\n\r\n"))
                    {
                        int b = stream.ReadByte();
                        if (b < 0) return;
                        head.Append((char)b);
                    }
                    if (!head.ToString().StartsWith("CONNECT "))
                    {
                        Say("Solo se atienden túneles CONNECT (https): " + head.ToString().Split('\r')[0]);
                        return;
                    }
                    byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                    await stream.WriteAsync(ok, 0, ok.Length).ConfigureAwait(false);
                    using (var tls = new SslStream(stream))
                    {
                        await tls.AuthenticateAsServerAsync(Certificate, false, SslProtocols.Tls12, false).ConfigureAwait(false);
                        await inner.ConnectAsync(IPAddress.Loopback, innerPort).ConfigureAwait(false);
                        var plain = inner.GetStream();
                        await Task.WhenAny(tls.CopyToAsync(plain), plain.CopyToAsync(tls)).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) { Say("Túnel: " + ex.Message); }
            }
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
            int status = 200;
            XElement body;
            try
            {
                // Callers that are not on loopback get a SOAP fault, so requests arrive only
                // through the local tunnel; Finkok's real service is reached over the internet by
                // remote clients.
                if (!IPAddress.IsLoopback(context.Request.RemoteEndPoint.Address)) throw new InvalidOperationException("Solo se atiende a este equipo.");
                XDocument request;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) request = XDocument.Parse(reader.ReadToEnd());
                var operation = request.Descendants(Soap + "Body").Elements().FirstOrDefault();
                lock (gate)
                {
                    if (operation != null && operation.Name == Pac.NsStamp + "stamp") body = Pac.Stamp(operation);
                    else if (operation != null && operation.Name == Pac.NsCancel + "cancel") body = Pac.Cancel(operation);
                    else throw new InvalidOperationException("Operación SOAP desconocida.");
                }
                Say(operation.Name.LocalName + " " + context.Request.Url + " → " + string.Join(" ", body.Descendants().Where(e => e.Name.LocalName == "UUID" || e.Name.LocalName == "CodigoError" || e.Name.LocalName == "EstatusUUID").Select(e => e.Value)));
            }
            catch (Exception ex)
            {
                status = 500;
                body = new XElement(Soap + "Fault", new XElement("faultcode", "soapenv:Client"), new XElement("faultstring", ex.Message));
                Say("Fault: " + ex.Message);
            }
            var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", Soap), new XElement(Soap + "Body", body));
            byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting));
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            proxy.Stop();
            if (listener.IsListening) listener.Stop();
            listener.Close();
        }
    }
}
