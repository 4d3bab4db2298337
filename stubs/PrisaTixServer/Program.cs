// Stand-in for the PrisaTix Server's REST management interface: command-line host for StandInServer.
using System;
using System.Threading;

namespace PrisaTixServer
{
    public static class Program
    {
        /// <summary>PrisaTixServer.exe &lt;port&gt; [user] [password] [dataFile]; runs until killed.</summary>
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: PrisaTixServer.exe <port> [user] [password] [dataFile]");
                return 1;
            }
            StandInServer server = new StandInServer(port, args.Length > 1 ? args[1] : "admin",
                args.Length > 2 ? args[2] : "admin", args.Length > 3 ? args[3] : null);
            server.Start();
            Console.WriteLine("PrisaTix Server stand-in listening on " + server.Url + " (and http://localhost:" + port + "/)");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
