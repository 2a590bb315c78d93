// Stands in for the PC-side "hann micro server" that Obtatro File Transporter (VelroZa) talks to: an HTTP
// file server over a real folder (see Server.cs for the protocol).
//
//   dotnet run --project stubs/ObtatroServer -- FOLDER [PORT]
//
// PORT is 3888 (the app's default) unless given. Serves until Ctrl+C (or the process is ended), printing one
// line "METHOD url -> status" for each request.
using System;
using System.Globalization;
using System.Threading;

namespace ObtatroServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("usage: ObtatroServer FOLDER [PORT]");
                return 2;
            }
            int iPort = 3888;
            if (args.Length == 2 && (!int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out iPort) || iPort < 1 || iPort > 65535))
            {
                Console.Error.WriteLine("bad port: " + args[1]);
                return 2;
            }

            using (ManualResetEvent Quit = new ManualResetEvent(false))
            using (Server Server = new Server(args[0], iPort))
            {
                Server.RequestLogged += StrLine => Console.WriteLine(StrLine);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    Quit.Set();
                };
                Console.WriteLine("serving " + Server.Folder + " on http://127.0.0.1:" + Server.Port.ToString(CultureInfo.InvariantCulture) + "/obtatro/");
                Quit.WaitOne();
            }
            return 0;
        }
    }
}
