using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TorvaVex.Tests
{
    /// <summary>The connector's jobs, each against relay stand-ins of its own.</summary>
    public class ConnectorJobsTests
    {
        /// <summary>
        /// Requests to /kgsrv/servers and the /ws upgrade are refused without this header: 403 on
        /// the former, 401 on the latter.
        /// </summary>
        const string Auth = "X-QuavoTra-Local: " + Rig.Secret + "\r\n";

        [Fact]
        public void LinksToTheFastestServerAndReportsIt()
        {
            using (var r = new Relays())
            using (var c = new Rig(r.Urls))
            {
                c.UntilLinkedTo(r.FastPort);
                var health = c.Json("/health");
                Assert.Equal(true, health["ok"]);
                Assert.Equal("linked", health["state"]);
                var link = c.Json("/kgsrv/link");
                Assert.Equal("fast", link["srv"]);
                // No key was given to the rig, so the link reports no device key.
                Assert.Equal(false, link["device_key"]);
            }
        }

        [Fact]
        public void DeviceKeyAnswersTheChallenge()
        {
            using (var r = new Relays())
            using (var c = new Rig(r.Urls, key: true))
            {
                c.UntilLinkedTo(r.FastPort);
                var link = c.Json("/kgsrv/link");
                Assert.Equal(true, link["device_key"]);
                // The key id reported for the link is 32 characters long.
                Assert.Equal(32, Proto.Str(link, "kid").Length);
            }
        }

        [Fact]
        public void DeniedLoginReportsTheCodeAndAPostRetriesOnce()
        {
            using (var r = new Relays())
            using (var c = new Rig(r.Urls, account: "nobody"))
            {
                // The account is unknown to the relays, so the login is refused rather than
                // failing to connect.
                Harness.Until(() => c.C.State == "denied", 30);
                var offline = Harness.Http(c.Port, "GET", "/engine/state");
                // While refused, engine calls get 503 with the refusal code instead of being
                // forwarded.
                Assert.Equal(503, offline.Code);
                Assert.Equal("license_required", Proto.Str(Proto.ParseJson(offline.Body), "code"));
                // Counts the refusals logged so far; each login attempt adds one line.
                Func<int> denials = () => c.Log.Split('\n').Count(l => l.Contains("отказал во входе: license_required"));
                Assert.Equal(1, denials());
                Harness.Http(c.Port, "POST", "/engine/do", "{}");
                Harness.Until(() => denials() == 2, 15);
                // The next poke comes too soon after the first: no third try.
                Harness.Http(c.Port, "POST", "/engine/do", "{}");
                // Leaves a third attempt time to show up in the log, if the connector were to make
                // one.
                Thread.Sleep(2000);
                Assert.Equal(2, denials());
                Assert.Contains("новая попытка через 60 с", c.Log);
            }
        }

        [Fact]
        public void ServersAreListedPinnedAndReturnedToAuto()
        {
            using (var r = new Relays())
            using (var c = new Rig(r.Urls))
            {
                c.UntilLinkedTo(r.FastPort);
                // The secret is needed even for a read when it asks for measuring.
                Assert.Equal(403, Harness.Http(c.Port, "GET", "/kgsrv/servers?measure=1").Code);
                var measured = Harness.Http(c.Port, "GET", "/kgsrv/servers?measure=1", null, Auth);
                Assert.Equal(200, measured.Code);
                var servers = ((ArrayList)Proto.ParseJson(measured.Body)["servers"]).Cast<Dictionary<string, object>>().ToList();
                Assert.Equal(new[] { "fast", "slow" }, servers.Select(s => Proto.Str(s, "key")));
                Assert.True(servers.All(s => s["ms"] != null));
                // Listed in key order, not by speed; the slow relay answers later, so its time is
                // higher.
                Assert.True(Convert.ToDouble(servers[1]["ms"]) > Convert.ToDouble(servers[0]["ms"]));

                Assert.Equal(403, Harness.Http(c.Port, "POST", "/kgsrv/servers", "{\"pref\":\"slow\"}").Code);
                // An unknown server name is rejected, not ignored.
                Assert.Equal(400, Harness.Http(c.Port, "POST", "/kgsrv/servers", "{\"pref\":\"nope\"}", Auth).Code);
                var pinned = Harness.Http(c.Port, "POST", "/kgsrv/servers", "{\"pref\":\"slow\"}", Auth);
                Assert.Equal("slow", Proto.Str(Proto.ParseJson(pinned.Body), "pref"));
                c.UntilLinkedTo(r.SlowPort);
                // host:port names the server as well as its srv name.
                Harness.Http(c.Port, "POST", "/kgsrv/servers", "{\"pref\":\"127.0.0.1:" + r.FastPort + "\"}", Auth);
                c.UntilLinkedTo(r.FastPort);
                var auto = Harness.Http(c.Port, "POST", "/kgsrv/servers", "{\"pref\":\"auto\"}", Auth);
                Assert.Equal("auto", Proto.Str(Proto.ParseJson(auto.Body), "pref"));
                Assert.Equal(Relays.Url(r.FastPort), c.C.ReadyServer());
                // Moves are no verdict on a server.
                Assert.False(c.C.BadNow(Relays.Url(r.FastPort)) || c.C.BadNow(Relays.Url(r.SlowPort)));
            }
        }

        [Fact]
        public void FrozenLinkIsDroppedAndTheOtherServerTaken()
        {
            using (var r = new Relays())
            using (var c = new Rig(r.Urls))
            {
                c.UntilLinkedTo(r.FastPort);
                // The relay stops answering but keeps the socket open, and then drops it. Only the
                // freeze check can tell the link is dead.
                Relays.Admin(r.FastPort, "freeze?on=1");
                Relays.Admin(r.FastPort, "drop");
                // Up to 60 s, enough for the freeze to be detected and the other server tried.
                c.UntilLinkedTo(r.SlowPort, 60);
                Assert.Contains("замёрзла (раз 1)", c.Log);
            }
        }

        [Fact]
        public void LocalApiForwardsToTheEngine()
        {
            using (var r = new Relays())
            using (var c = new Rig(r.Urls))
            {
                c.UntilLinkedTo(r.FastPort);
                Harness.Until(() => c.C.SyncReady, 30);
                var one = Proto.ParseJson(Harness.Http(c.Port, "POST", "/engine/x?a=1", "hello").Body);
                Assert.Equal("/engine/x?a=1", one["path"]);
                // "hello" is 5 bytes.
                Assert.Equal(5, one["body_len"]);
                using (var t = new TcpClient("127.0.0.1", c.Port))
                {
                    var s = t.GetStream();
                    // Two requests are sent in one write; the answers must come back in the same
                    // order.
                    Harness.Send(s, Harness.Request("GET", "/engine/first") + Harness.Request("POST", "/engine/second", "abc"));
                    Assert.Equal("/engine/first", Proto.ParseJson(Harness.Read(s).Body)["path"]);
                    var second = Proto.ParseJson(Harness.Read(s).Body);
                    Assert.Equal("/engine/second", second["path"]);
                    Assert.Equal(3, second["body_len"]);
                }
                using (var t = new TcpClient("127.0.0.1", c.Port))
                {
                    var s = t.GetStream();
                    Harness.Send(s, "POST /engine/chunked HTTP/1.1\r\nHost: x\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nhello\r\n6\r\n world\r\n0\r\n\r\n");
                    // The chunks are 5 and 6 bytes, so the engine sees 11 bytes with the framing
                    // removed.
                    Assert.Equal(11, Proto.ParseJson(Harness.Read(s).Body)["body_len"]);
                }
                Assert.Equal(401, Harness.Http(c.Port, "GET", "/ws", null, "Upgrade: websocket\r\nConnection: Upgrade\r\n").Code);
                // With the secret the upgrade goes through, and the frames after it reach the engine (it echoes them).
                using (var t = new TcpClient("127.0.0.1", c.Port))
                {
                    var s = t.GetStream();
                    s.ReadTimeout = 5000;
                    Harness.Send(s, Harness.Request("GET", "/ws", null, Auth + "Upgrade: websocket\r\nConnection: Upgrade\r\n"));
                    Assert.Equal(101, Harness.Read(s).Code);
                    // A WebSocket frame: 0x81 is a final text frame and 0x82 is masked with length
                    // 2. Mask key 1,2,3,4 is applied to "hi". It comes back unchanged, so the
                    // tunnel passes raw bytes.
                    var frame = new byte[] { 0x81, 0x82, 1, 2, 3, 4, (byte)('h' ^ 1), (byte)('i' ^ 2) };
                    s.Write(frame, 0, frame.Length);
                    Assert.Equal(frame, new BinaryReader(s).ReadBytes(frame.Length));
                }
            }
            // Offline, a chunked body is not read: one 503, then the connection closes.
            using (var off = new Rig(Relays.Url(Harness.FreePort())))
            {
                Harness.Until(() => off.Log.Contains("ни один сервер не ответил"), 30);
                using (var t = new TcpClient("127.0.0.1", off.Port))
                {
                    var s = t.GetStream();
                    s.ReadTimeout = 5000;
                    Harness.Send(s, "POST /engine/c HTTP/1.1\r\nHost: x\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nhello\r\n0\r\n\r\n");
                    Assert.Equal(503, Harness.Read(s).Code);
                    // -1 means the connector closed the connection after the 503.
                    Assert.Equal(-1, s.ReadByte());
                }
            }
        }

        [Fact]
        public void GameConnectionCarriesBytesToAllowListedHostsOnly()
        {
            var echo = new TcpListener(IPAddress.Loopback, Harness.EchoPort);
            echo.Start();
            Task.Run(() =>
            {
                using (var c = echo.AcceptTcpClient())
                {
                    var s = c.GetStream();
                    var got = new MemoryStream();
                    // Reads until the sender shuts its side, so a reply only comes once the game
                    // connection half-closes after "ping".
                    s.CopyTo(got);
                    var answer = Encoding.UTF8.GetBytes("echo:" + Encoding.UTF8.GetString(got.ToArray()).ToUpperInvariant());
                    s.Write(answer, 0, answer.Length);
                }
            });
            try
            {
                using (var r = new Relays())
                using (var c = new Rig(r.Urls))
                {
                    c.UntilLinkedTo(r.FastPort);
                    var ok = Proto.ParseJson(Relays.Admin(r.FastPort, "game?host=x.hub-relay.example&port=443&send=ping"));
                    Assert.Equal("echo:PING", ok["received"]);
                    // The relay also saw the end of the stream after the echoed answer.
                    Assert.Equal(true, ok["eof"]);
                    var denied = Proto.ParseJson(Relays.Admin(r.FastPort, "game?host=evil.example&port=443&send=x"));
                    Assert.Equal("EDENIED", denied["err"]);
                    // An IPv6 literal is refused as well as an unlisted name.
                    Assert.Equal("EDENIED", Proto.ParseJson(Relays.Admin(r.FastPort, "game?host=fd00::1&port=30311&send=x"))["err"]);
                }
            }
            finally { echo.Stop(); }
        }

        [Fact]
        public void FileSyncGoesBothWaysMergesAndThrottlesJournals()
        {
            using (var r = new Relays())
            {
                // store is the relay's copy of the files and data is the device's copy.
                string store = r.Store, data = Harness.TempDir("data");
                Directory.CreateDirectory(Path.Combine(store, "emails", "m"));
                File.WriteAllText(Path.Combine(store, "emails", "m", "s.txt"), "l1\nl2\n");
                Directory.CreateDirectory(Path.Combine(data, "emails", "m"));
                File.WriteAllText(Path.Combine(data, "emails", "m", "a.txt"), "local\n");
                Func<string, string, string> read = (root, rel) =>
                {
                    // Missing or locked files read as empty, so the waits below simply retry.
                    try { return File.ReadAllText(Path.Combine(root, rel)); } catch (IOException) { return ""; }
                };
                using (var c = new Rig(r.Urls, data: data))
                {
                    Harness.Until(() => read(data, "emails/m/s.txt") == "l1\nl2\n" && read(store, "emails/m/a.txt") == "local\n", 30);
                    File.AppendAllText(Path.Combine(data, "emails", "m", "a.txt"), "edit\n");
                    Harness.Until(() => read(store, "emails/m/a.txt").Contains("edit"), 20);
                    File.AppendAllText(Path.Combine(store, "emails", "m", "s.txt"), "server\n");
                    Harness.Until(() => read(data, "emails/m/s.txt").Contains("server"), 20);
                    // Both sides at once: the server merges, both end with both lines.
                    File.AppendAllText(Path.Combine(data, "emails", "m", "s.txt"), "device side\n");
                    File.AppendAllText(Path.Combine(store, "emails", "m", "s.txt"), "server side\n");
                    Harness.Until(() => new[] { read(data, "emails/m/s.txt"), read(store, "emails/m/s.txt") }
                        .All(t => t.Contains("device side") && t.Contains("server side")), 30);
                    // An edit taken back to the pulled copy is uploaded too.
                    string pulled = read(data, "emails/m/s.txt");
                    File.AppendAllText(Path.Combine(data, "emails", "m", "s.txt"), "undo me\n");
                    // Once the long poll has brought that upload back too, only the revert itself can send it up.
                    Func<long> cursor = () => Convert.ToInt64(((Dictionary<string, object>)c.Json("/health")["sync"])["cursor"]);
                    Harness.Until(() => read(store, "emails/m/s.txt").Contains("undo me")
                        && cursor() == File.ReadAllLines(Path.Combine(store, ".relay", "journal.log")).Length, 20);
                    File.WriteAllText(Path.Combine(data, "emails", "m", "s.txt"), pulled);
                    Harness.Until(() => read(store, "emails/m/s.txt") == pulled, 20);

                    string journal = Path.Combine(store, "emails", "m", "p", "assets.csv");
                    Directory.CreateDirectory(Path.GetDirectoryName(journal));
                    // Appends 800 ms apart to a journal-like file; at least one sync of it is
                    // deferred.
                    for (int i = 1; i <= 3; i++) { File.AppendAllText(journal, "row " + i + "\n"); Thread.Sleep(800); }
                    Harness.Until(() => read(data, "emails/m/p/assets.csv").Contains("row 3"), 20);
                    var sync = (Dictionary<string, object>)c.Json("/health")["sync"];
                    Assert.True(Convert.ToInt64(sync["deferred_total"]) >= 1);
                }
                // Another licence on the same folder: the old copy is set aside and the server's taken.
                using (var c = new Rig(r.Urls, account: "acc2", data: data))
                {
                    Harness.Until(() => c.C.SyncReady, 30);
                    // Exactly one set-aside copy is made for the licence change.
                    var aside = Directory.GetDirectories(Path.Combine(data, FileSync.AsideRoot)).Single();
                    Assert.Contains("edit", File.ReadAllText(Path.Combine(aside, "emails", "m", "a.txt")));
                    // The device copy now matches the server's.
                    Assert.Equal(read(store, "emails/m/s.txt"), read(data, "emails/m/s.txt"));
                }
            }
        }

        [Fact]
        public void Top1MovesToTheQuickerServerBeforeTheFinal()
        {
            using (var r = new Relays())
            using (var c = new Rig(r.Urls))
            {
                c.UntilLinkedTo(r.FastPort);
                Harness.Http(c.Port, "POST", "/kgsrv/servers", "{\"pref\":\"slow\"}", Auth);
                // Pinned to slow and then set back to auto, so the link sits on slow while fast is
                // the quicker server.
                c.UntilLinkedTo(r.SlowPort);
                Harness.Http(c.Port, "POST", "/kgsrv/servers", "{\"pref\":\"auto\"}", Auth);
                Harness.Until(() => c.C.SyncReady, 30);
                string dir = Path.Combine(r.Store, "stats", "gold_miner_top1");
                Directory.CreateDirectory(dir);
                // wait_until 1 is long past, so the final of character 42 counts as near.
                File.WriteAllText(Path.Combine(dir, "42.json"), "{\"event\":\"E1\",\"state\":\"running\",\"phase\":\"final\",\"wait\":\"settle\",\"wait_until\":1}");
                c.UntilLinkedTo(r.FastPort);
                Assert.Contains("переезжаю на fast", c.Log);
                // A second character right after: refused by the three-hour limit.
                File.WriteAllText(Path.Combine(dir, "43.json"), "{\"event\":\"E2\",\"state\":\"running\",\"phase\":\"final\",\"wait\":\"settle\",\"wait_until\":1}");
                Harness.Until(() => c.Log.Contains("ТОП-1 (персонаж 43): финальный заход скоро; переезд перед финалом уже был"), 20);
            }
        }

        [Fact]
        public void StopEndsTheRun()
        {
            using (var r = new Relays())
            {
                // Stop while the sync's long poll is pending, from another thread as Ctrl+C does. Which of the
                // poll's and the wait's cancellations runs first varies, so three connectors stop at once.
                var rigs = Enumerable.Range(0, 3).Select(i => new Rig(r.Urls)).ToList();
                // Split yields 4 parts once the marker has appeared three times, i.e. after the
                // third sync pass of the first rig.
                Harness.Until(() => rigs[0].Log.Split(new[] { "сверено файлов" }, StringSplitOptions.None).Length == 4, 30);
                // Lets each sync settle into its long poll before the stop.
                Thread.Sleep(2000);
                foreach (var c in rigs) new Thread(c.C.Stop).Start();
                // All three runs must end within 5 s, none of them faulted.
                Assert.True(Task.WaitAll(rigs.Select(c => c.Run).ToArray(), 5000));
                Assert.All(rigs, c => Assert.Null(c.Run.Exception));
                Assert.Contains("остановлен", rigs[0].Log);
            }
        }

        [Fact]
        public async Task LinkFailsPlainlyOnAChallengeWithoutKeyAndOnAStall()
        {
            using (var r = new Relays())
            {
                // The hello names a key id, but no key is given to answer the relay's challenge.
                var hello = new Dictionary<string, object> { ["account_id"] = "acc1", ["kid"] = "k", ["pub"] = "p" };
                var e = await Assert.ThrowsAsync<IOException>(() => Link.ConnectAsync(Relays.Url(r.FastPort), hello, TimeSpan.FromSeconds(10)));
                Assert.Contains("ключа устройства нет", e.Message);
                Relays.Admin(r.FastPort, "stall?on=1");
                // A stalled relay gives the dedicated stall exception within the 2 s limit, not a
                // generic I/O error.
                await Assert.ThrowsAsync<LinkStalledException>(() => Link.ConnectAsync(Relays.Url(r.FastPort), hello, TimeSpan.FromSeconds(2)));
            }
        }
    }
}
