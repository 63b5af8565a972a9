/*
 * Starts the stub server as a child dotnet process from the test output folder, passing it
 * builds.xml, the admin/secret credentials and two ports from FreePort, then blocks until it
 * accepts connections; Dispose kills the process and waits for it to end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BuildScreen.Core.Tests
{
    // Runs stubs/TeamCity on free loopback ports for the tests of one class.
    public sealed class TeamCityStandIn : IDisposable
    {
        private readonly Process _process;

        /// <summary>
        /// Property initializers run before the constructor body, so both ports are set by the time
        /// they go into the argument list.
        /// </summary>
        public int HttpPort { get; } = FreePort();

        public int HttpsPort { get; } = FreePort();

        public TeamCityStandIn()
        {
            var directory = AppContext.BaseDirectory;
            var info = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(directory, "TeamCity.dll"), Path.Combine(directory, "builds.xml"), "admin", "secret", this.HttpPort.ToString(), this.HttpsPort.ToString() }
            };
            // ASP.NET Core reads this variable as configuration, so the stub only logs warnings
            // and errors.
            info.Environment["Logging__LogLevel__Default"] = "Warning";
            this._process = Process.Start(info);
            // Polls up to 200 times, 100 ms apart (about 20 seconds); the first successful
            // connection returns and leaves the process running.
            for (var attempt = 0; attempt < 200; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", this.HttpsPort))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            // A constructor that throws leaves no object for xUnit to dispose, so the process is
            // killed here first.
            this.Dispose();
            throw new TimeoutException("The TeamCity stand-in did not start.");
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port; the listener is stopped at once and only
            // the number is kept.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            this._process.Kill();
            this._process.WaitForExit();
        }
    }
}
