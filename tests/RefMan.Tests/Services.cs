using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The tests share the process environment (the services setting) and AutoCAD's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimeto.RefMan.Tests
{
    /// <summary>The services stand-in, started once on a free loopback port for the tests.</summary>
    internal static class Services
    {
        public static readonly string Reports = Drawings.NewFolder();
        public static readonly string Url;
        private static readonly IDisposable server;

        static Services()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = Brimeto.Services.ServicesStandIn.Start(port, Reports);
            Url = $"http://127.0.0.1:{port}/";
        }
    }
}
