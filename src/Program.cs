using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TorvaVex
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            // Self-tests branch off before the connection limit and thread pool are touched, so
            // they run offline with default settings.
            if (args.Length > 0 && args[0].StartsWith("--selftest-", StringComparison.Ordinal))
                return SelfTest(args);
            // .NET Framework allows only two connections per host by default. Without this raise,
            // parallel requests to one server would queue behind those two.
            System.Net.ServicePointManager.DefaultConnectionLimit = 64;
            int wt, iot;
            ThreadPool.GetMinThreads(out wt, out iot);
            // Math.Max keeps any higher minimum already set. With 32 threads ready, bursts of
            // blocking waits do not stall on the pool's slow thread injection.
            ThreadPool.SetMinThreads(Math.Max(wt, 32), Math.Max(iot, 32));

            var connector = new Connector();
            // Setting e.Cancel keeps the process alive so Stop can wind the connector down and
            // RunAsync can return normally. Without it, Ctrl+C ends the process at once.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; connector.Stop(); };
            try
            {
                // GetResult rethrows the original exception rather than an AggregateException, so
                // the log shows the real error.
                connector.RunAsync().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Log.Write("остановлен с ошибкой: " + e);
                return 1;
            }
            return 0;
        }

        /// <summary>Самопроверки того же кода без сети.</summary>
        private static int SelfTest(string[] args)
        {
            // With no JSON argument these modes fall through to the key-name check below and end
            // with exit code 2.
            if (args[0] == "--selftest-choose" || args[0] == "--selftest-keys")
            {
                // {"servers": [{srv, url, ms, busy}], "last": url, "pref": "srv" | null}
                // выводит выбранный URL (или пустую строку) / список ключей.
                if (args.Length >= 2)
                {
                    var d = Proto.ParseJson(args[1]);
                    var servers = new List<(string url, double ms, bool bad)>();
                    var srvs = new List<string>();
                    if (d.TryGetValue("servers", out var sv) && sv is ArrayList sa)
                        foreach (var o in sa)
                            if (o is Dictionary<string, object> m)
                            {
                                // A missing or null ms counts as double.MaxValue, i.e. a server
                                // that did not answer. Invariant culture keeps "12.5" parsing the
                                // same on any locale.
                                var ms = m.TryGetValue("ms", out var mv) && mv != null
                                    ? Convert.ToDouble(mv, System.Globalization.CultureInfo.InvariantCulture)
                                    : double.MaxValue;
                                // Only a JSON true marks a server busy. A string "true" or a
                                // number does not.
                                bool bad = m.TryGetValue("busy", out var bv) && bv is bool b && b;
                                servers.Add((Proto.Str(m, "url"), ms, bad));
                                srvs.Add(Proto.Str(m, "srv"));
                            }
                    var urls = servers.Select(x => x.url).ToList();
                    var keys = Connector.KeysOf(urls, srvs);
                    // A negative index means no preference matched, which prints "auto" and falls
                    // back to ChooseServer.
                    int pi = Connector.PrefIndex(Proto.Str(d, "pref"), keys, Connector.KeysOf(urls, null));
                    if (args[0] == "--selftest-keys")
                    {
                        Console.WriteLine(Proto.ToJson(new Dictionary<string, object?>
                            { ["keys"] = keys, ["pref"] = pi >= 0 ? keys[pi] : "auto" }));
                        return 0;
                    }
                    var pick = pi >= 0
                        ? urls[pi]
                        : Connector.ChooseServer(servers, Proto.Str(d, "last"));
                    // A null choice prints an empty line, so the output always has exactly one
                    // line.
                    Console.WriteLine(pick ?? "");
                    return 0;
                }
            }
            TimeSpan S(int s) => TimeSpan.FromSeconds(s);
            if (args[0] == "--selftest-life")
            {
                Environment.SetEnvironmentVariable("QUAVOTRA_DEVICE_KEY", "off");
                Environment.SetEnvironmentVariable("QUAVOTRA_DATA_DIR",
                    System.IO.Path.Combine(System.IO.Path.GetTempPath(), "quavotra-selftest-life"));
                var c = new Connector();
                // All steps share one captured time, so the results do not depend on how long the
                // test takes to run.
                DateTime now = DateTime.UtcNow;
                long nowMs = new DateTimeOffset(now).ToUnixTimeMilliseconds();
                var steps = new List<object>();
                void T(string what, object result) => steps.Add(new Dictionary<string, object> { ["step"] = what, ["result"] = result });
                T("frozen 26/24/0", Connector.IsFrozen(S(26), S(24), 0));
                T("ping came 26/24/1", Connector.IsFrozen(S(26), S(24), 1));
                T("too early 20/19/0", Connector.IsFrozen(S(20), S(19), 0));
                T("data flows 40/5/0", Connector.IsFrozen(S(40), S(5), 0));
                const string ovh = "wss://eu.relay.example/v1/link";
                const string msk = "wss://relay.example/v1/link";
                T("ovh frozen 1", c.NoteLife(ovh, S(35), now, true, out _));
                T("ovh bad yet 1", c.BadNow(ovh));
                T("ovh frozen 2", c.NoteLife(ovh, S(35), now, true, out int ovhFrozenSeen));
                T("ovh frozen seen", ovhFrozenSeen);
                T("ovh bad 2", c.BadNow(ovh));
                T("msk short 1", c.NoteLife(msk, S(30), now, false, out _));
                T("msk short 2", c.NoteLife(msk, S(30), now, false, out _));
                T("msk short 3", c.NoteLife(msk, S(30), now, false, out _));
                T("msk short 4", c.NoteLife(msk, S(30), now, false, out _));
                const string cSrv = "wss://c/v1/link";
                T("c frozen 1", c.NoteLife(cSrv, S(30), now, true, out _));
                T("c long", c.NoteLife(cSrv, S(120), now, false, out _));
                T("c frozen after long", c.NoteLife(cSrv, S(30), now, true, out _));
                T("c bad", c.BadNow(cSrv));
                T("quick ok", Connector.QuickPickOk(false, false, nowMs - 60_000, nowMs, true));
                T("quick remeasure", Connector.QuickPickOk(false, true, nowMs - 60_000, nowMs, true));
                T("quick failed", Connector.QuickPickOk(true, false, nowMs - 60_000, nowMs, true));
                // 660_000 ms is eleven minutes old, against one minute in the other quick-pick
                // cases.
                T("quick old", Connector.QuickPickOk(false, false, nowMs - 660_000, nowMs, true));
                T("quick partial", Connector.QuickPickOk(false, false, nowMs - 60_000, nowMs, false));
                // A last-measured time of 0 stands for never measured.
                T("quick never", Connector.QuickPickOk(false, false, 0, nowMs, true));
                var two = new List<(string url, double ms, bool bad)>
                {
                    (msk, 30, false),
                    (ovh, 50, false),
                };
                T("auto sticky", Connector.ChooseAuto(two, ovh, null));
                T("auto frozen last", Connector.ChooseAuto(two, ovh, ovh));
                T("auto frozen other", Connector.ChooseAuto(two, ovh, msk));
                T("auto frozen only one answers", Connector.ChooseAuto(
                    new List<(string url, double ms, bool bad)> { (msk, double.MaxValue, false), (ovh, 50, false) },
                    ovh, ovh));
                T("auto bad skipped", Connector.ChooseAuto(
                    new List<(string url, double ms, bool bad)> { (msk, 30, false), (ovh, 50, true) },
                    ovh, null));
                T("ovh frozen-bad", c.FrozenBadNow(ovh));
                T("msk frozen-bad (short only)", c.FrozenBadNow(msk));
                var both = new List<(string url, double ms, bool bad)> { (msk, 60, true), (ovh, 20, true) };
                T("both bad, ping picks frozen", Connector.ChooseAuto(both, ovh, ovh, null));
                T("both bad, frozen loses", Connector.ChooseAuto(both, ovh, ovh, new[] { ovh }));
                T("only frozen answers", Connector.ChooseAuto(
                    new List<(string url, double ms, bool bad)> { (msk, double.MaxValue, true), (ovh, 20, true) },
                    ovh, ovh, new[] { ovh }));
                T("pin kept", Connector.PinUnlessFrozen(ovh, new[] { msk }) ?? "");
                T("pin frozen -> auto", Connector.PinUnlessFrozen(ovh, new[] { ovh }) ?? "");
                T("dial stall 1", c.NoteLife("wss://d/v1/link", TimeSpan.Zero, now, true, out _));
                T("dial stall 2", c.NoteLife("wss://d/v1/link", TimeSpan.Zero, now, true, out _));
                T("d frozen-bad", c.FrozenBadNow("wss://d/v1/link"));
                T("d long clears", c.NoteLife("wss://d/v1/link", S(120), now, false, out _));
                T("d clean", !c.BadNow("wss://d/v1/link") && !c.FrozenBadNow("wss://d/v1/link"));
                Console.WriteLine(Proto.ToJson(new Dictionary<string, object?> { ["steps"] = steps }));
                return 0;
            }
            if (args[0] == "--selftest-top1")
            {
                Console.WriteLine(Top1SelfTest.Run());
                return 0;
            }
            if (args[0] == "--selftest-deny")
            {
                var d = new DenyBackoff(null, 15000);
                var steps = new List<object>();
                void D(string what, object result) => steps.Add(new Dictionary<string, object?>
                    { ["step"] = what, ["result"] = result, ["streak"] = d.Streak });
                // With the default steps, the eight results are 60, 60, 120, 300, 600, 900, 900,
                // 900 s. Past the last step, the streak keeps the final value.
                for (int i = 1; i <= 8; i++) D("license_required #" + i, d.Next("license_required", 0));
                D("busy", d.Next("busy", 0));
                D("license_required after busy", d.Next("license_required", 0));
                D("license_required retry 300 s", d.Next("license_required", 300000));
                D("license_required retry 2000 s", d.Next("license_required", 2000000));
                D("blocked #1", d.Next("blocked", 0));
                D("blocked #2", d.Next("blocked", 0));
                D("blocked #3", d.Next("blocked", 0));
                D("poke @1000", d.TryPoke(1000));
                D("poke again @1001", d.TryPoke(1001));
                D("blocked after poke", d.Next("blocked", 0));
                // The last poke was at 1000, so 4000 ms < 15000 ms is refused. At 16000 the gap is
                // exactly 15000, which passes.
                D("poke @5000 too soon", d.TryPoke(5000));
                D("poke @16000", d.TryPoke(16000));
                D("blocked after 2nd poke", d.Next("blocked", 0));
                D("blocked #2 of new run", d.Next("blocked", 0));
                d.Reset();
                D("reset", d.Streak);
                D("device_key", d.Next("device_key", 0));
                D("unknown code", d.Next("whatever", 0));
                D("busy retry 2 s", d.Next("busy", 2000));
                D("busy retry 2000 s", d.Next("busy", 2000000));
                D("license_unavailable retry 7 s", d.Next("license_unavailable", 7000));
                D("update_required", d.Next("update_required", 0));
                D("persistent license_required", DenyBackoff.Persistent("license_required"));
                D("persistent busy", DenyBackoff.Persistent("busy"));
                D("parse 10,20", string.Join(",", DenyBackoff.ParseSteps("10,20") ?? new int[0]));
                D("parse junk", DenyBackoff.ParseSteps("a,b") == null);
                Console.WriteLine(Proto.ToJson(new Dictionary<string, object?> { ["steps"] = steps }));
                return 0;
            }
            if (args[0] == "--selftest-journal")
            {
                var j = new JournalThrottle(new[] { new KeyValuePair<string, TimeSpan>("assets.csv", TimeSpan.FromSeconds(10)) });
                // A fixed start time keeps every deferral and due check deterministic.
                var t0 = new DateTime(2026, 9, 28, 0, 0, 0, DateTimeKind.Utc);
                var steps = new List<object>();
                void J(string what, object result) => steps.Add(new Dictionary<string, object?>
                    { ["step"] = what, ["result"] = result, ["deferred"] = j.DeferredCount });
                const string rel = "emails/m/players/1/assets.csv";
                J("defer a s1 @0 never pulled", j.Defer(rel, "s1", t0));
                j.Pulled(rel, t0);
                J("defer a s2 @1", j.Defer(rel, "s2", t0.AddSeconds(1)));
                J("defer a s3 @2", j.Defer(rel, "s3", t0.AddSeconds(2)));
                J("due @5", j.TakeDue(t0.AddSeconds(5)).Count);
                var due = j.TakeDue(t0.AddSeconds(10));
                J("due @10", due.Count != 1 ? "count " + due.Count : due[0].Key + "=" + due[0].Value);
                J("defer extra s1 @1", j.Defer("emails/m/players/1/extra.csv", "s1", t0.AddSeconds(1)));
                j.Pulled(rel, t0.AddSeconds(10));
                J("defer a s4 @11", j.Defer(rel, "s4", t0.AddSeconds(11)));
                J("defer a delete @12", j.Defer(rel, null, t0.AddSeconds(12)));
                J("defer a s5 @13", j.Defer(rel, "s5", t0.AddSeconds(13)));
                j.Requeue(new[] { new KeyValuePair<string, string>(rel, "s4") });
                J("requeue a s4 keeps s5", j.TakeDue(t0.AddSeconds(20))[0].Value);
                J("defer a s6 @21 after due", j.Defer(rel, "s6", t0.AddSeconds(21)));
                j.Pulled(rel, t0.AddSeconds(21));
                J("defer a s7 @22", j.Defer(rel, "s7", t0.AddSeconds(22)));
                j.ClearDeferred();
                J("clear", j.DeferredCount);
                J("is journal", j.IsJournal(rel) && !j.IsJournal("emails/m/players/1/extra.csv") && !j.IsJournal("assets.csv/x"));
                Console.WriteLine(Proto.ToJson(new Dictionary<string, object?> { ["steps"] = steps, ["total"] = j.DeferredTotal }));
                return 0;
            }
            string keyName = Environment.GetEnvironmentVariable("QUAVOTRA_DEVICE_KEY_NAME") ?? "";
            // The key tests below run only with a name prefixed quavotra-test-, so the delete can
            // never remove a key without that prefix.
            if (!keyName.StartsWith("quavotra-test-", StringComparison.Ordinal))
            {
                Console.Error.WriteLine("только с тестовым ключом: QUAVOTRA_DEVICE_KEY_NAME=quavotra-test-…");
                return 2;
            }
            if (args[0] == "--selftest-delete")
            {
                var prov = CngProvider.MicrosoftSoftwareKeyStorageProvider;
                if (CngKey.Exists(keyName, prov))
                {
                    using (var gone = CngKey.Open(keyName, prov))
                        gone.Delete();
                    Console.WriteLine("deleted");
                }
                // Exit code 0 also when no such key exists; "deleted" is printed only when one was
                // removed.
                return 0;
            }
            // Signing needs seven arguments after the flag. 1–3 feed both messages, 4 only the
            // link message, 5–6 only the remote message, and 7 is the body, sent as UTF-8.
            if (args[0] != "--selftest-sign" || args.Length < 8) return 2;
            string? why;
            using (var k = QuavotraDevice.DeviceKey.OpenOrCreate(out why))
            {
                // A null key comes with its reason in why and ends with exit code 1.
                if (k == null)
                {
                    Console.Error.WriteLine("ключ не открылся: " + why);
                    return 1;
                }
                var body = Encoding.UTF8.GetBytes(args[7]);
                Console.WriteLine(Proto.ToJson(new Dictionary<string, object?>
                {
                    ["kid"] = k.Kid,
                    ["pub"] = k.PublicBase64,
                    ["link"] = k.Sign(QuavotraDevice.DeviceKey.LinkMessage(
                        args[1], args[2], args[3], args[4], k.Kid)),
                    ["remote"] = k.Sign(QuavotraDevice.DeviceKey.RemoteMessage(
                        args[1], args[2], args[3], args[5], args[6], body)),
                }));
            }
            return 0;
        }
    }

    /// <summary>Пауза перед новой попыткой после отказа сервера: для стойких
    /// отказов растёт по ступеням, для прочих — фиксированная.</summary>
    internal sealed class DenyBackoff
    {
        public const int FlatMs = 60000;
        public const int BusyMs = 5000;
        public const int DefaultPokeGapMs = 15000;

        public static readonly int[] DefaultStepsS = { 60, 60, 120, 300, 600, 900 };

        /// <summary>Ступени в секундах из текста через запятую, точку с запятой или
        /// пробел; null, если текст пуст или в нём есть неположительное/нечисловое.</summary>
        public static int[] ParseSteps(string text)
        {
            var list = new List<int>();
            foreach (var part in (text ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int s;
                // One bad part rejects the whole text. "a,b" and "0,10" give null, while "10,20"
                // gives {10, 20}.
                if (!int.TryParse(part, out s) || s <= 0) return null;
                list.Add(s);
            }
            // Text that is empty or holds only separators also yields null, so the caller can fall
            // back to defaults.
            return list.Count > 0 ? list.ToArray() : null;
        }

        // Отказы, которые сами не пройдут: для них пауза растёт по ступеням.
        private static readonly HashSet<string> PersistentCodes = new HashSet<string>(StringComparer.Ordinal)
        {
            "license_required", "blocked", "identity_mismatch", "identity_required",
            "update_app", "update_required", "version", "device_revoked",
        };

        private readonly int[] stepsMs; // в миллисекундах, не меньше 1 с
        private readonly int pokeGapMs;
        private readonly object gate = new object();

        private string code = "";
        private int streak;
        private bool poked;
        private long lastPokeMs;

        public DenyBackoff(int[] stepsS = null, int pokeGapMs = DefaultPokeGapMs)
        {
            // A null or empty array falls back to DefaultStepsS, so stepsMs always has at least
            // one entry.
            var src = (stepsS != null && stepsS.Length > 0) ? stepsS : DefaultStepsS;
            stepsMs = new int[src.Length];
            // The multiply is done in int, so a step must stay at or below 2147483 s to fit in
            // milliseconds.
            for (int i = 0; i < src.Length; i++) stepsMs[i] = Math.Max(1, src[i]) * 1000;
            // A negative gap becomes 0. Then only the one-poke-between-denials rule limits pokes.
            this.pokeGapMs = Math.Max(0, pokeGapMs);
        }

        /// <summary>
        /// The match is ordinal and case-sensitive; null is never persistent.
        /// </summary>
        public static bool Persistent(string code) =>
            code != null && PersistentCodes.Contains(code);

        public int Streak
        {
            get
            {
                lock (gate) return streak;
            }
        }

        /// <summary>Пауза до очередной попытки после отказа; если сервер назвал
        /// свою (retryMs), берётся большая из двух.</summary>
        public int Next(string denyCode, int retryMs)
        {
            // A server hint is clamped to 1 s … 10 min. For example, 2000 s becomes 600000 ms, 7 s
            // stays 7000 ms, and 0 or a negative value means no hint.
            int hint = retryMs > 0 ? Math.Max(1000, Math.Min(retryMs, 10 * 60 * 1000)) : 0;
            lock (gate)
            {
                // A transient denial clears the streak and the poke flag, so a later persistent
                // denial starts again from the first step.
                if (!Persistent(denyCode))
                {
                    code = "";
                    streak = 0;
                    poked = false;
                    // Without a hint, busy waits 5 s and any other non-persistent code, including
                    // unknown ones and device_key, waits 60 s.
                    return hint > 0 ? hint : (denyCode == "busy" ? BusyMs : FlatMs);
                }
                // A different persistent code restarts the steps; the same code climbs them.
                if (code != denyCode) { code = denyCode; streak = 0; }
                streak++; poked = false;
                // The streak is clamped to the last step, and the server hint wins when it is
                // longer. For example, streak 2 with a 300 s hint gives max(300000, 60000) =
                // 300000 ms.
                return Math.Max(hint, stepsMs[Math.Min(streak, stepsMs.Length) - 1]);
            }
        }

        /// <summary>Связь ожила — следующий отказ начинает ступени заново.</summary>
        public void Reset()
        {
            lock (gate)
            {
                code = ""; streak = 0; poked = false;
            }
        }

        /// <summary>Разрешить одну досрочную попытку: не чаще одного раза между
        /// отказами и не чаще, чем раз в pokeGapMs; сбрасывает ступени.</summary>
        /// <returns>true — досрочная попытка разрешена.</returns>
        public bool TryPoke(long nowMs)
        {
            lock (gate)
            {
                // The flag is cleared only by Next or Reset, which limits pokes to one per denial.
                if (poked) return false;
                // lastPokeMs == 0 means never poked, so the first poke always passes the gap
                // check.
                if (lastPokeMs != 0 && nowMs - lastPokeMs < pokeGapMs) return false;
                // A poke at time 0 is stored as 1, so it still counts as a poke and the gap
                // applies.
                lastPokeMs = nowMs == 0 ? 1 : nowMs;
                poked = true;
                // Clearing the streak makes the next persistent denial wait the first step again
                // rather than the longer one.
                streak = 0;
                return true;
            }
        }
    }
}
