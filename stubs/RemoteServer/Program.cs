// Stand-in for the remote licence and update server (see README): RemoteServer <port> <releases-folder>.
using System;
using System.Threading;

namespace RemoteServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Uso: RemoteServer <porta> <pasta-de-releases>");
                return 2;
            }

            using (var host = new RemoteServerHost(port, args[1]))
            {
                host.Start();
                Console.WriteLine("RemoteServer em " + host.BaseUrl + " (releases: " + host.ReleasesFolder + "). Ctrl+C encerra.");

                var fim = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) =>
                {
                    e.Cancel = true;
                    fim.Set();
                };
                fim.WaitOne();
            }

            return 0;
        }
    }
}
