/*
 * Runs a Python HTTP server script on a port the OS reports as free, gives its base URL to the
 * test classes that take it as a class fixture, and kills the process on dispose. A second type
 * returns a fixed session cookie from memory.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BeldeVel.Services;

namespace BeldeVel.Tests
{
    /// <summary>Starts the RUM platform stand-in (stubs/RumServer) on a free port for the tests that need it.</summary>
    public sealed class RumServerFixture : IDisposable
    {
        private readonly Process _process;
        public string BaseUrl { get; }

        public RumServerFixture()
        {
            // Port 0 lets the OS pick an unused port. The listener is stopped at once so the
            // script can bind the same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Walks up from the test output folder until one containing stubs/RumServer is found.
            var dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "RumServer")))
                dir = Path.GetDirectoryName(dir);
            _process = Process.Start(new ProcessStartInfo("python3",
                $"\"{Path.Combine(dir, "stubs", "RumServer", "rum_server.py")}\" {port}")
            { RedirectStandardOutput = true, UseShellExecute = false });
            // Blocks until the script prints its first line, so no test sends a request before the
            // server is listening.
            _process.StandardOutput.ReadLine(); // listening
            BaseUrl = "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }

    /// <summary>Holds the session in memory: the DPAPI store the add-in uses is Windows-only.</summary>
    public sealed class TestSessionStore : RumAuthStore
    {
        private readonly string _cookie;
        public TestSessionStore(string cookie) => _cookie = cookie;
        /// <summary>
        /// No token is returned; the cookie given to the constructor is handed back as the header.
        /// </summary>
        public override string GetToken() => null;
        public override string GetSessionCookieHeader() => _cookie;
    }
}
