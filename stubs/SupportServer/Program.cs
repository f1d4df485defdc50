// Stand-in for the vendor's support web services: console entry point (port [query limit] [upload limit]).
using System;
using System.Threading;

namespace SupportServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            int queryLimit = args.Length > 1 ? int.Parse(args[1]) : 20;
            int uploadLimit = args.Length > 2 ? int.Parse(args[2]) : 3;
            var done = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            using (var server = new Server(port, null, queryLimit, uploadLimit))
            {
                server.Start();
                Console.WriteLine(server.BaseUrl);
                Console.WriteLine("Press Enter or Ctrl+C to stop.");
                // Without a console input (ReadLine gives null) only Ctrl+C stops it.
                new Thread(() => { if (Console.ReadLine() != null) done.Set(); }) { IsBackground = true }.Start();
                done.WaitOne();
            }
        }
    }
}
