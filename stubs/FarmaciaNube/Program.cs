// Stand-in for the maker's farmacia-nube servers; see NubeServer.cs and the README.
using System;
using System.Threading;

namespace FarmaciaNube
{
    internal static class Program
    {
        /// <summary>FarmaciaNube.exe [puerto]: serves until Ctrl+C. The POS reaches it with ZENVIREL_NUBE_URL.</summary>
        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            using (var server = new NubeServer(port))
            {
                server.Start();
                server.Say("farmacia-nube (stand-in) en " + server.BaseUrl + " — ZENVIREL_NUBE_URL=" + server.BaseUrl);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
