using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace MelraVex.Tests
{
    /// <summary>
    /// Runs the server stand-in as its own process on a free loopback port, since the Unity
    /// stand-in's world is one per process, and points the game at it.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        private readonly Process server;

        public ServerFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameServer.dll"));
            start.ArgumentList.Add("--urls");
            start.ArgumentList.Add($"http://127.0.0.1:{port}");
            server = Process.Start(start);
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();

            Environment.SetEnvironmentVariable("GAME_SERVER_URL", $"http://127.0.0.1:{port}");
            Environment.SetEnvironmentVariable("GAME_SERVER_WS_URL", $"ws://127.0.0.1:{port}");

            // Any answer, even 404, means it is listening.
            using var http = new HttpClient();
            for (int i = 0; ; i++)
            {
                try { http.GetAsync($"http://127.0.0.1:{port}/").Wait(); return; }
                catch (AggregateException) when (i < 100) { Thread.Sleep(200); }
            }
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
        }
    }
}
