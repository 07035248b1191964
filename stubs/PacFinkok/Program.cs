// Stand-in for Finkok's SOAP stamp and cancel services; see PacServer.cs and the README.
using System;
using System.Threading;

namespace PacFinkok
{
    internal static class Program
    {
        /// <summary>PacFinkok.exe [puerto]: serves until Ctrl+C. The POS reaches it through http_proxy.</summary>
        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8770;
            using (var server = new PacServer(port))
            {
                server.Start();
                server.Say("PAC Finkok (stand-in) en el puerto " + port + " — http_proxy=" + server.ProxyUrl);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
