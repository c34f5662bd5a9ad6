/*
 * Reads --port and --seed as flag-value pairs, starts a BackendServer, and blocks until Ctrl+C.
 */
using System;
using System.Threading;

namespace TellaRel.Backend.Stub
{
    /// <summary>
    /// Runs the backend stand-in: dotnet run --project stubs/Backend -- --port PORT [--seed FILE]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 5757;
            string seed = null;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--seed") seed = args[i + 1];
            }
            using var server = new BackendServer(port, seed);
            server.Start();
            Console.WriteLine("Backend stand-in listening on http://127.0.0.1:" + port + "/");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.Wait();
            return 0;
        }
    }
}
