/*
 * Starts a nats-server process on a free loopback port, waits until the port accepts TCP
 * connections, hands out client connections to its URL and kills the process on Dispose.
 * RunnerTests takes it as a class fixture, so one server serves all of that class's tests.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NATS.Client;

namespace LoadCluster.Tests
{
    /// <summary>A nats-server of the test's own on 127.0.0.1 at a free port, stopped on Dispose.</summary>
    public sealed class Nats : IDisposable
    {
        private readonly Process server;
        internal string Url { get; }

        public Nats()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped at once so nats-server
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"nats://127.0.0.1:{port}";
            server = Process.Start(new ProcessStartInfo("nats-server", $"-a 127.0.0.1 -p {port}") { RedirectStandardError = true, RedirectStandardOutput = true });
            // Polls up to 100 times, 50 ms apart (about 5 s), until the port accepts a connection;
            // the first success returns from the constructor.
            for (var i = 0; i < 100; i++)
            {
                try { using var probe = new TcpClient("127.0.0.1", port); return; }
                catch (SocketException) { Thread.Sleep(50); }
            }
            throw new Exception("nats-server did not start");
        }

        internal IConnection Connect() => new ConnectionFactory().CreateConnection(Url);

        public void Dispose()
        {
            // WaitForExit after Kill makes sure the process is gone before Dispose returns.
            server.Kill();
            server.WaitForExit();
        }
    }
}
