/*
 * Starts the built gateway stub, Gateway.dll, as a child dotnet process on the given gateway ports
 * and a new balancer port. Each line the process writes to standard output goes into a blocking
 * queue. Expect takes lines from that queue in order and drops the lines that don't match, so each
 * call sees only lines printed after the previous match. Failover writes a command to the
 * process's standard input, and Dispose kills the process.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Torvonix.MessageBus.Tests
{
    // Runs the gateway stand-in of stubs/Gateway on 127.0.0.1 and stops it when disposed
    sealed class Stub : IDisposable
    {
        public readonly int[] Gateways;
        public readonly int Balancer;
        readonly Process process;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public Stub(int gateways) : this(Enumerable.Range(0, gateways).Select(i => FreePort()).ToArray()) { }

        public Stub(int[] gateways)
        {
            Gateways = gateways;
            Balancer = FreePort();
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs"))) root = root.Parent;
            // The stub must already be built. The first Gateway.dll found anywhere under its bin
            // folder is used, whatever the build configuration.
            var dll = Directory.GetFiles(Path.Combine(root.FullName, "stubs", "Gateway", "bin"), "Gateway.dll", SearchOption.AllDirectories)[0];
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --gateways {string.Join(",", gateways)} --balancer {Balancer}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            // A null Data marks the end of the output and is not queued.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // The stub prints "ready" only after its server has started, so its ports are
            // listening when the constructor returns.
            Expect("ready");
        }

        /// <summary>Waits for the stub's next line that contains all the given parts, and returns it</summary>
        public string Expect(params string[] parts)
        {
            string line;
            // Each wait is up to 20 s for the next line, so the total wait grows while lines keep
            // coming but none of them match.
            while (lines.TryTake(out line, 20000))
                if (parts.All(line.Contains)) return line;
            throw new TimeoutException("the stub printed no line with " + string.Join(" ", parts));
        }

        public void Failover(int gateway)
        {
            process.StandardInput.WriteLine("failover " + gateway);
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The port is read and then
            // released, so the stub can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
