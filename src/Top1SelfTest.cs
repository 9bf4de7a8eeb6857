/*
 * Runs Top1Move against a fake host and a throwaway temp folder through one scripted sequence,
 * returning JSON with each step's result, logged lines, requested moves, the saved moved list, and
 * whether the saved last_at equals the final clock. Steps share one host, one folder and, until
 * replaced, one Top1Move, so each depends on the moves, episodes and saved state left by earlier
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace TorvaVex
{
    // A character wears a rank every match; when it sits on a slow server and the match is almost
    // over, the connector measures once and moves it to the quick one — but only then.
    internal static class Top1SelfTest
    {
        /// <summary>
        /// C3 appears only in a Target case; Rows measures the other two.
        /// </summary>
        private const string Msk = "wss://hub.example/v1/link";
        private const string Ovh = "wss://eu.hub.example/v1/link";
        private const string C3 = "wss://c/v1/link";

        /// <summary>
        /// Fake host with settable answers that records every move and logged line.
        /// </summary>
        private sealed class Host : Top1Move.IHost
        {
            public string DataDir { get; set; }
            public DateTime UtcNow { get; set; }
            public int ServerCount { get; set; } = 2;
            public string Ready;
            public string Pinned;
            public List<Top1Move.Row> Rows = new List<Top1Move.Row>();
            public readonly List<string> Moves = new List<string>();
            public readonly List<string> Lines = new List<string>();
            public Action OnMeasure;
            public string ReadyServer() { return Ready; }
            public string PinnedKey() { return Pinned; }
            public Task<List<Top1Move.Row>> MeasureAsync()
            {
                // Lets a step change the file or the link between CheckAsync's first and second
                // look.
                OnMeasure?.Invoke();
                return Task.FromResult(Rows.ToList());
            }
            public void MoveTo(string url, string from) { Moves.Add(from + " -> " + url); }
            public void Write(string text) { Lines.Add(text); }
        }

        /// <summary>
        /// Msk comes first, with the optional Skip flag; the second URL is never skipped.
        /// </summary>
        private static List<Top1Move.Row> Rows(double msk, double ovh, bool mskSkip = false)
        {
            return new List<Top1Move.Row>
            {
                new Top1Move.Row(Msk, "msk", msk, mskSkip),
                new Top1Move.Row(Ovh, "ovh", ovh, false)
            };
        }

        public static string Run()
        {
            // The random suffix keeps runs apart; the folder is deleted afterwards, ignoring
            // delete errors.
            string dir = Path.Combine(Path.GetTempPath(), "quavotra-selftest-top1-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            try { return RunIn(dir); }
            finally { try { Directory.Delete(dir, true); } catch (Exception) { } }
        }

        private static string RunIn(string dir)
        {
            var steps = new List<object>();
            Action<string, object> s = (what, result) => steps.Add(new Dictionary<string, object> { { "step", what }, { "result", result } });
            // A fixed clock makes file ages and the three-hour limit exact.
            DateTime now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc);
            // Linked to Msk at 300 ms against 100 ms on the second server, which is enough to
            // move.
            var host = new Host { DataDir = dir, UtcNow = now, Ready = Msk, Rows = Rows(300, 100) };
            Top1Move m = new Top1Move(host);
            // Blocking makes each step, save included, finish before the next.
            Func<string, string> check = player => m.CheckAsync(player).GetAwaiter().GetResult();

            // --- The pure core ---
            s("waiting settle", Top1Move.Waiting("running", "final", "settle"));
            // Only settle and link in a running final phase are true.
            s("waiting link", Top1Move.Waiting("running", "final", "link"));
            s("waiting probe", Top1Move.Waiting("running", "final", "probe"));
            s("waiting final", Top1Move.Waiting("running", "final", "final"));
            s("waiting none", Top1Move.Waiting("running", "final", ""));
            s("waiting paused", Top1Move.Waiting("paused", "final", "settle"));
            s("waiting collect", Top1Move.Waiting("running", "collect", "settle"));
            // Expected: 300/100 moves; 100/75 stays (75 > 70); 150/95 stays (55 ms); 200/139 moves
            // (139 <= 140, 61 ms); silent cases stay; the skipped C3 loses to the 150 ms server;
            // an unlisted current stays.
            s("target 300/100", Target(new List<(string, double, bool)> { (Msk, 300, false), (Ovh, 100, false) }, Msk));
            s("target 25 %", Target(new List<(string, double, bool)> { (Msk, 100, false), (Ovh, 75, false) }, Msk));
            s("target 55 ms", Target(new List<(string, double, bool)> { (Msk, 150, false), (Ovh, 95, false) }, Msk));
            s("target 30 % and 61 ms", Target(new List<(string, double, bool)> { (Msk, 200, false), (Ovh, 139, false) }, Msk));
            s("target current silent", Target(new List<(string, double, bool)> { (Msk, double.MaxValue, false), (Ovh, 100, false) }, Msk));
            s("target other silent", Target(new List<(string, double, bool)> { (Msk, 300, false), (Ovh, double.MaxValue, false) }, Msk));
            s("target skips busy", Target(new List<(string, double, bool)> { (Msk, 300, false), (C3, 100, true), (Ovh, 150, false) }, Msk));
            s("target current not listed", Target(new List<(string, double, bool)> { (Ovh, 100, false) }, Msk));
            s("player of file", Top1Move.PlayerOf("stats/gold_miner_top1/16843213.json") ?? "");
            s("player of subdir", Top1Move.PlayerOf("stats/gold_miner_top1/x/1.json") ?? "");
            s("player of other dir", Top1Move.PlayerOf("stats/16843213.json") ?? "");

            // --- One check: nothing / fresh / host says no / moved ---
            s("no file", check("1001"));
            // With no file the check was idle; this fresh settle wait moves and writes the state
            // file.
            Write(host, "1001", "running", "final", "settle", 1, 10);
            s("settle fresh: move", check("1001"));
            s("state file", File.Exists(Path.Combine(dir, "runtime", "kgsync", "top1_move.json")));
            // Ready follows the move; the same episode then returns seen.
            host.Ready = Ovh; // already moved
            s("same wait again", check("1001"));
            // New waits of the moved task return done twice, but the done line is logged once.
            Write(host, "1001", "running", "final", "link", 2, 5); // same task, different wait
            s("next wait of moved task", check("1001"));
            Write(host, "1001", "running", "final", "link", 3, 5);
            s("and the next", check("1001"));
            // Another task right after the move hits the three-hour limit before measuring.
            host.Rows = Rows(100, 300);
            Write(host, "1002", "running", "final", "settle", 1, 5);
            s("other task within 3 h", check("1002"));
            // Three hours and a minute later the limit is over, but current is the second URL at
            // 100 ms and Msk is skipped, so stay.
            host.UtcNow = now.AddHours(3).AddMinutes(1);
            host.Rows = Rows(120, 100, true);
            Write(host, "1003", "running", "final", "settle", 1, 5);
            s("other not faster", check("1003"));
            // The current server is silent, so even 50 ms elsewhere gives silent.
            host.Rows = Rows(50, double.MaxValue);
            Write(host, "1004", "running", "final", "settle", 1, 5);
            s("current silent", check("1004"));
            host.Pinned = "ovh";
            Write(host, "1005", "running", "final", "settle", 1, 5);
            s("pinned", check("1005"));
            host.Pinned = null;
            string rfile = Path.Combine(dir, "ui", "server_restore.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(rfile));
            File.WriteAllText(rfile, "0", new UTF8Encoding(false));
            Write(host, "1016", "running", "final", "settle", 1, 5);
            s("return of characters off", check("1016"));
            File.WriteAllText(rfile, "1", new UTF8Encoding(false));
            // Six minutes exceeds the five-minute window: stale; final and probe waits give idle.
            Write(host, "1006", "running", "final", "settle", 1, 360);
            s("wait began 6 min ago", check("1006"));
            Write(host, "1007", "running", "final", "final", 0, 5);
            s("final pass running", check("1007"));
            Write(host, "1008", "running", "final", "probe", 0, 5);
            s("probe running", check("1008"));
            // offline does not mark the episode, so the same file gives stay once the link is back
            // (120 ms is not faster than 100).
            host.Ready = null;
            Write(host, "1009", "running", "final", "settle", 1, 5);
            s("no link", check("1009"));
            host.Ready = Ovh; host.Rows = Rows(120, 100, false);
            s("link back", check("1009"));

            // --- What can change while measuring ---
            host.Rows = Rows(50, 300);
            // These numbers would move, so the next two steps refuse only because the task, then
            // the link, changes mid-measurement: gone, then relinked.
            Write(host, "1010", "running", "final", "settle", 1, 5);
            host.OnMeasure = () => Write(host, "1010", "running", "final", "probe", 0, 0); // the task moved on
            s("task moved on while measuring", check("1010"));
            Write(host, "1011", "running", "final", "settle", 1, 5);
            host.OnMeasure = () => { host.Ready = Msk; }; // the link changed mid-measure
            s("link changed while measuring", check("1011"));
            host.OnMeasure = null;

            // --- One server only; a new instance; the clock going back ---
            host.Ready = Ovh; host.ServerCount = 1;
            Write(host, "1012", "running", "final", "settle", 1, 5);
            s("one server", check("1012"));
            host.ServerCount = 2;
            // The new instance reads moved and last_at from disk: 1001 is still done, 1013 comes
            // 3h1m after the first move and moves to Msk, and 1014 is then limited.
            m = new Top1Move(host); // restarted: the moved list and last_at come from the file
            Write(host, "1001", "running", "final", "link", 4, 5);
            s("restart: moved task", check("1001"));
            Write(host, "1013", "running", "final", "settle", 1, 5);
            s("restart: other task, 3 h passed", check("1013"));
            Write(host, "1014", "running", "final", "settle", 1, 5);
            s("right after", check("1014"));
            // A saved last_at a day ahead looks like the clock went back, which lifts the limit,
            // so 1015 moves.
            File.WriteAllText(Path.Combine(dir, "runtime", "kgsync", "top1_move.json"), Proto.ToJson(new Dictionary<string, object>
            {
                {"last_at", new DateTimeOffset(host.UtcNow.AddDays(1)).ToUnixTimeMilliseconds()},
                {"moved", new List<string> { "1001:E1", "1013:E1" }}
            }), new UTF8Encoding(false));
            m = new Top1Move(host);
            host.Ready = Msk; host.Rows = Rows(300, 100);
            Write(host, "1015", "running", "final", "settle", 1, 5);
            s("clock went back", check("1015"));
            // The saved list should end with 1015's task, and last_at should equal the clock from
            // that move.
            var sv = Proto.ParseJson(File.ReadAllText(Path.Combine(dir, "runtime", "kgsync", "top1_move.json"), Encoding.UTF8));
            var moved = sv.ContainsKey("moved") && sv["moved"] is ArrayList list ? list.Cast<object>().Select(x => Convert.ToString(x)).ToList() : new List<string>();
            return Proto.ToJson(new Dictionary<string, object>
            {
                {"steps", steps},
                {"log", host.Lines},
                {"moves", host.Moves},
                {"moved", moved},
                {"last_at_ok", Proto.Num(sv, "last_at") == new DateTimeOffset(host.UtcNow).ToUnixTimeMilliseconds()}
            });
        }

        private static void Write(Host host, string player, string state, string phase, string wait, long waitUntil, int ageS)
        {
            string path = Path.Combine(host.DataDir, "stats", "gold_miner_top1", player + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            DateTime t = host.UtcNow.AddSeconds(-ageS);
            File.WriteAllText(path, Proto.ToJson(new Dictionary<string, object>
            {
                {"event", "E1"},
                {"state", state},
                {"phase", phase},
                {"wait", wait},
                {"wait_until", waitUntil},
                {"updated_at", new DateTimeOffset(t).ToUnixTimeMilliseconds()}
            }), new UTF8Encoding(false));
            // CheckAsync judges freshness by write time, so it is set ageS seconds back; every
            // file uses event E1.
            File.SetLastWriteTimeUtc(path, t);
        }

        /// <summary>
        /// Null becomes an empty string so each result is a string.
        /// </summary>
        internal static string Target(IList<(string url, double ms, bool skip)> rows, string current)
        {
            return Top1Move.Target(rows, current) ?? "";
        }
    }
}
