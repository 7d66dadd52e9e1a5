// Stands in for the maker's licence and report server, which is outside this project.
// Usage: BrimetoServices.exe <port> <folder>   (e.g. mono BrimetoServices.exe 8765 /tmp/reports)
using System;
using System.Threading;

namespace Brimeto.Services
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out int port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: BrimetoServices <port> <folder>");
                return 2;
            }
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };
            using (ServicesStandIn services = ServicesStandIn.Start(port, args[1]))
            {
                Console.WriteLine("BrimetoServices stand-in listening on " + services.Url + ", reports in " + services.Folder);
                stopped.WaitOne();
            }
            return 0;
        }
    }
}
