/*
 * Starts three node processes, then the controller. xUnit's collection fixture shares one instance
 * with every test class in the Program collection, so those tests run one after another against
 * one running program. Tests feed bus messages through Car and read what each node process printed
 * through StubProcess, taking a Count mark before acting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GarnoNia;
using Xunit;

namespace GarravanInterface.Tests
{
    /// <summary> The program as Main starts it, with the gateway, Kodi and sshd stand-ins (stubs/) around it </summary>
    public class ProgramFixture : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so all three processes have printed
        /// listening before the controller is built.
        /// </summary>
        public readonly StubProcess Gateway = new StubProcess("openbm-gateway.js");
        public readonly StubProcess Kodi = new StubProcess("kodi.js");
        public readonly StubProcess Sshd = new StubProcess("pi-sshd.js");
        public readonly cXBMCSurfaceController Controller;

        public ProgramFixture()
        {
            Controller = new cXBMCSurfaceController();
            // Setup blocks until the gateway prints two connected lines and sshd two login lines,
            // or fails after five seconds.
            Gateway.WaitFor(0, "connected on port", 2);
            Sshd.WaitFor(0, "logged in", 2);
        }

        /// <summary> puts each message on the bus as the car sending it </summary>
        public void Car(params string[] messages)
        {
            foreach (var tMessage in messages)
            {
                // Each message gets its own TCP connection to port 4288 and a newline terminator;
                // the 150 ms pause gives the program time to handle it before the next message
                // arrives.
                using (var tClient = new TcpClient("127.0.0.1", 4288))
                {
                    var tBytes = Encoding.ASCII.GetBytes(tMessage + "\n");
                    tClient.GetStream().Write(tBytes, 0, tBytes.Length);
                }
                Thread.Sleep(150);
            }
        }

        public void Dispose()
        {
            Gateway.Dispose();
            Kodi.Dispose();
            Sshd.Dispose();
        }
    }

    /// <summary>
    /// Binds ProgramFixture to the Program name used on each test class.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }

    /// <summary> a stand-in under node; keeps every line it prints </summary>
    public class StubProcess : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        public StubProcess(string script)
        {
            var tRoot = AppContext.BaseDirectory;
            // Walks up from the output directory to the folder holding GarravanInterface.slnx,
            // where stubs/ is found; TrimEnd drops a trailing slash so GetDirectoryName goes up
            // one level.
            while (!File.Exists(Path.Combine(tRoot, "GarravanInterface.slnx")))
            {
                tRoot = Path.GetDirectoryName(tRoot.TrimEnd('/'));
            }
            _process = Process.Start(new ProcessStartInfo("node", Path.Combine(tRoot, "stubs", script)) { RedirectStandardOutput = true, RedirectStandardError = true });
            // Lines from stdout and stderr go into one list under a lock, since the handlers run
            // on other threads; null Data marks the end of a stream and is dropped.
            DataReceivedEventHandler tKeep = (tSender, tArgs) =>
            {
                lock (_lines)
                {
                    if (tArgs.Data != null) _lines.Add(tArgs.Data);
                }
            };
            _process.OutputDataReceived += tKeep;
            _process.ErrorDataReceived += tKeep;
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // The constructor blocks until the script prints listening, failing after five
            // seconds.
            WaitFor(0, "listening");
        }

        public int Count
        {
            get { lock (_lines) return _lines.Count; }
        }

        public List<string> LinesSince(int mark)
        {
            // Returns a copy, so callers can scan it while new lines keep arriving.
            lock (_lines) return _lines.Skip(mark).ToList();
        }

        /// <summary> waits until 'count' lines since mark contain the text; returns them </summary>
        public List<string> WaitFor(int mark, string text, int count = 1, int timeoutMs = 5000)
        {
            // Polls every 50 ms until enough lines after the mark match. For example,
            // WaitFor(mark, "Input.Up", 3) returns once three such lines contain Input.Up. On
            // timeout the assertion message lists every line since the mark.
            var tWatch = Stopwatch.StartNew();
            var tFound = LinesSince(mark).Where(x => x.Contains(text)).ToList();
            while (tFound.Count < count && tWatch.ElapsedMilliseconds < timeoutMs)
            {
                Thread.Sleep(50);
                tFound = LinesSince(mark).Where(x => x.Contains(text)).ToList();
            }
            Assert.True(tFound.Count >= count, string.Format("'{0}' {1} times expected, lines: {2}", text, count, string.Join(" | ", LinesSince(mark))));
            return tFound;
        }

        public void Dispose()
        {
            _process.Kill();
        }
    }
}
