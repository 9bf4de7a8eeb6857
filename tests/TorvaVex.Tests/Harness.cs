using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Connectors run in this process and share the console (their log) and the environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorvaVex.Tests
{
    /// <summary>Two relay stand-ins, "fast" and "slow" (1 s later), sharing one store folder.</summary>
    internal sealed class Relays : IDisposable
    {
        public readonly string Store = Harness.TempDir("store");
        public readonly int FastPort = Harness.FreePort(), SlowPort = Harness.FreePort();
        readonly List<Process> procs = new List<Process>();

        public Relays()
        {
            Start(FastPort, "fast", "");
            Start(SlowPort, "slow", "--delay-ms 1000");
        }

        public string Urls { get { return Url(FastPort) + "," + Url(SlowPort); } }
        public static string Url(int port) { return "ws://127.0.0.1:" + port + "/v1/link"; }

        void Start(int port, string srv, string extra)
        {
            string dll = Path.Combine(Harness.Root, "stubs", "relay", "bin");
            dll = Directory.EnumerateFiles(dll, "Relay.dll", SearchOption.AllDirectories).First(f => f.Contains("net10.0"));
            var p = Process.Start(new ProcessStartInfo("dotnet",
                "\"" + dll + "\" --port " + port + " --srv " + srv + " --store \"" + Store + "\" --accounts acc1,acc2 " + extra)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            p.OutputDataReceived += (s, e) => { };
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            procs.Add(p);
            Harness.Until(() => { try { Admin(port, "links"); return true; } catch (WebException) { return false; } }, 30);
        }

        public static string Admin(int port, string command)
        {
            using (var w = new WebClient { Encoding = Encoding.UTF8 })
                return w.DownloadString("http://127.0.0.1:" + port + "/admin/" + command);
        }

        public void Dispose()
        {
            foreach (var p in procs) { try { p.Kill(); p.WaitForExit(5000); } catch (Exception) { } }
        }
    }

    /// <summary>A Connector started the way Program starts it, with its settings in the environment.</summary>
    internal sealed class Rig : IDisposable
    {
        public const string Secret = "t-secret";
        public readonly Connector C;
        public readonly Task Run;
        public readonly int Port = Harness.FreePort();
        public readonly string Data;
        readonly int logFrom = Harness.LogLength;

        public Rig(string servers, string account = "acc1", bool key = false, string data = null)
        {
            Data = data ?? Harness.TempDir("data");
            Environment.SetEnvironmentVariable("QUAVOTRA_SERVERS", servers);
            Environment.SetEnvironmentVariable("QUAVOTRA_ACCOUNT", account);
            Environment.SetEnvironmentVariable("QUAVOTRA_API_PORT", Port.ToString());
            Environment.SetEnvironmentVariable("QUAVOTRA_LOCAL_SECRET", Secret);
            Environment.SetEnvironmentVariable("QUAVOTRA_DATA_DIR", Data);
            Environment.SetEnvironmentVariable("QUAVOTRA_DEVICE_KEY", key ? "on" : "off");
            Environment.SetEnvironmentVariable("QUAVOTRA_DEVICE_KEY_NAME", "quavotra-test-" + Guid.NewGuid().ToString("N"));
            C = new Connector();
            Run = Task.Run(() => C.RunAsync());
        }

        /// <summary>What this connector logged so far.</summary>
        public string Log { get { return Harness.LogSince(logFrom); } }

        public Dictionary<string, object> Json(string path)
        {
            var r = Harness.Http(Port, "GET", path);
            Assert.Equal(200, r.Code);
            return Proto.ParseJson(r.Body);
        }

        public void UntilLinkedTo(int port, int seconds = 30)
        {
            Harness.Until(() => C.CurrentLink != null && C.CurrentLink.IsOpen && C.CurrentLink.ServerUrl == Relays.Url(port), seconds);
        }

        public void Dispose()
        {
            C.Stop();
            Run.Wait(15000);
        }
    }

    internal static class Harness
    {
        static readonly Tap tap = new Tap();
        public static readonly int EchoPort = FreePort();

        static Harness()
        {
            Console.SetOut(tap);
            // As Program.Main sets them before it starts the connector.
            ServicePointManager.DefaultConnectionLimit = 64;
            ThreadPool.SetMinThreads(32, 32);
            Environment.SetEnvironmentVariable("KGSRV_TEST", "1");
            Environment.SetEnvironmentVariable("KGSRV_REMAP", "x.hub-relay.example:443=127.0.0.1:" + EchoPort);
            Environment.SetEnvironmentVariable("KGSRV_JOURNAL_MIN_S", "3");
        }

        public static string Root
        {
            get
            {
                var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
                return d.FullName;
            }
        }

        public static int LogLength { get { return tap.Length; } }
        public static string LogSince(int from) { return tap.Since(from); }

        public static string TempDir(string what)
        {
            var d = Path.Combine(Path.GetTempPath(), "torvavex-test-" + what + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public static void Until(Func<bool> ok, int seconds)
        {
            var w = Stopwatch.StartNew();
            while (!ok())
            {
                if (w.Elapsed.TotalSeconds > seconds) throw new TimeoutException("condition not met in " + seconds + " s; log:\n"
                    + LogSince(Math.Max(0, LogLength - 4000)));
                Thread.Sleep(200);
            }
        }

        public struct Reply { public int Code; public string Body; }

        /// <summary>One request on its own connection.</summary>
        public static Reply Http(int port, string method, string path, string body = null, string headers = "")
        {
            using (var c = new TcpClient("127.0.0.1", port))
            {
                var s = c.GetStream();
                Send(s, Request(method, path, body, headers));
                return Read(s);
            }
        }

        public static string Request(string method, string path, string body = null, string headers = "")
        {
            return method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + headers
                   + (body != null ? "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n" : "") + "\r\n" + (body ?? "");
        }

        public static void Send(Stream s, string text)
        {
            var b = Encoding.UTF8.GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        /// <summary>One response with a Content-Length from the stream.</summary>
        public static Reply Read(Stream s)
        {
            var head = new List<byte>();
            while (head.Count < 4 || !(head[head.Count - 4] == '\r' && head[head.Count - 3] == '\n' && head[head.Count - 2] == '\r' && head[head.Count - 1] == '\n'))
            {
                int b = s.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                head.Add((byte)b);
            }
            var lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            int len = lines.Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                .Select(l => int.Parse(l.Substring(15).Trim())).FirstOrDefault();
            var body = new byte[len];
            for (int got = 0; got < len;)
            {
                int n = s.Read(body, got, len - got);
                if (n <= 0) throw new EndOfStreamException();
                got += n;
            }
            return new Reply { Code = int.Parse(lines[0].Split(' ')[1]), Body = Encoding.UTF8.GetString(body) };
        }

        /// <summary>The console, kept for the tests to read.</summary>
        sealed class Tap : TextWriter
        {
            readonly StringBuilder sb = new StringBuilder();
            public override Encoding Encoding { get { return Encoding.UTF8; } }
            public override void Write(char value) { lock (sb) sb.Append(value); }
            public override void Write(string value) { lock (sb) sb.Append(value); }
            public int Length { get { lock (sb) return sb.Length; } }
            public string Since(int from) { lock (sb) return sb.ToString(from, sb.Length - from); }
        }
    }
}
