// Stand-in for the Obnoro servers as a console program (matcher, room and media server in one, see Server.cs):
//   dotnet run --project stubs/ObnoroServer -- <port>
// listens on 127.0.0.1:<port> until Ctrl+C (or SIGTERM); the matcher URL is ws://127.0.0.1:<port>.
using System;
using System.Threading;

namespace ObnoroServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out int port) || port < 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: ObnoroServer <port>");
                return 2;
            }
            using var server = Server.Start(port);
            Console.WriteLine($"ObnoroServer listening on 127.0.0.1:{server.Port} (matcher URL ws://127.0.0.1:{server.Port})");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            return 0;
        }
    }
}
