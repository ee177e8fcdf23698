// Stand-in for the EFR fiscal service (EFSTA, Slovakia): command-line host, stopped by being killed.
using System;
using System.Threading;

namespace Efr
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5618;
            if (args.Length > 0 && !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: Efr.exe [port] [rntt]");
                return 2;
            }
            var server = new EfrServer(port)
            {
                PerTerminalConfig = args.Length > 1 && args[1].Equals("rntt", StringComparison.OrdinalIgnoreCase)
            };
            server.Start();
            Console.WriteLine($"{DateTime.Now:s} EFR stand-in {server.Version} listening on http://localhost:{port}/ RN_TT={server.PerTerminalConfig}");
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
