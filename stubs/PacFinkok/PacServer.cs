// Stand-in for Finkok's SOAP stamp and cancel services (the PAC that FinkokClient in 004_ZenviRelCfdi calls at
// http://demo-facturacion.finkok.com/servicios/soap/{stamp,cancel}.wsdl). It is not Finkok: a small HTTP host that
// the POS reaches as its HTTP proxy (http_proxy), so the client's fixed sandbox URL arrives here unchanged; Pac.cs
// does the PAC's work on what it receives.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace PacFinkok
{
    public sealed class PacServer : IDisposable
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        readonly HttpListener listener = new HttpListener();
        readonly object gate = new object();
        public Pac Pac { get; } = new Pac();
        public string ProxyUrl { get; }
        public TextWriter Log { get; set; } = Console.Out;

        public PacServer(int port)
        {
            ProxyUrl = "http://127.0.0.1:" + port + "/";
            // A proxied request names the PAC's host, so only a wildcard prefix matches it; Serve answers loopback only.
            listener.Prefixes.Add("http://+:" + port + "/");
        }

        public void Say(string text)
        {
            lock (gate) Log?.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text);
        }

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
            int status = 200;
            XElement body;
            try
            {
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
            if (listener.IsListening) listener.Stop();
            listener.Close();
        }
    }
}
