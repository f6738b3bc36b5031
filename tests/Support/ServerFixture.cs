using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using StandIn;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Tests
{
    /// <summary>
    /// Starts the stand-in server (stubs/Server) in-process for tests that need the business server.
    /// The four fixed outside addresses are read once per process (static readonly), so the port is
    /// chosen once, when the test assembly loads, and the addresses point at it before any test runs;
    /// every Start() serves that port again, by default from a fresh data folder.
    /// </summary>
    public static class ServerFixture
    {
        private static int port;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void PointAddresses()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Point("http://127.0.0.1:" + port);
        }

        /// <summary>A running server; pass the DataFolder of a stopped one to start it again with its data.</summary>
        public static StandInServer Start(string dataFolder = null)
        {
            return StandInServer.Start(port, dataFolder ?? Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N")));
        }

        private static void Point(string url)
        {
            foreach (var address in StandInServer.Addresses(url)) Environment.SetEnvironmentVariable(address.Key, address.Value);
        }
    }
}
