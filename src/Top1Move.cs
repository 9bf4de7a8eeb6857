/*
 * Decides, once per end-of-match wait, whether a character's connection should move to a
 * measurably faster server, and makes at most that one move. Note turns a changed status file into
 * a background CheckAsync, and a semaphore lets only one check run at a time. CheckAsync reads the
 * file and refuses in a fixed order. If nothing refuses, it measures through the host, re-reads
 * the file and the link, and asks Target for a destination. A move is recorded and saved to disk
 * before the host is told to reconnect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaVex
{
    // One named character wears a rank every match; when the match is almost over and that character
    // sits on a slow server, the connector measures once and moves it to the quick one — but only at
    // the end, never in the middle of the match.
    internal sealed class Top1Move
    {
        // A timestamp must be this fresh: if the interface wrote it long ago, don't move anything.
        internal static readonly TimeSpan Fresh = TimeSpan.FromMinutes(5);
        // At most one move this often.
        internal static readonly TimeSpan Every = TimeSpan.FromHours(3);
        internal static readonly TimeSpan TargetTtl = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Target needs both thresholds: the other server must answer in at most 70 % of the
        /// current time (210 ms against 300 ms) and be at least MinMs quicker.
        /// </summary>
        internal const double Ratio = 0.7;
        internal const double MinMs = 60;
        internal const string Dir = "stats/gold_miner_top1/";
        /// <summary>
        /// Only this many newest moved tasks are kept; the oldest are dropped from the front.
        /// </summary>
        private const int KeepMoved = 20;
        /// <summary>
        /// A status file written up to this far in the future still counts as fresh, and a recorded
        /// move more than this far in the future no longer limits (see Limited).
        /// </summary>
        private static readonly TimeSpan Skew = TimeSpan.FromMinutes(1);

        /// <summary>
        /// One measured server: Ms of double.MaxValue means it did not answer, and Skip keeps it in
        /// the log but out of Target's choice. Key is the short label that is logged and returned
        /// after a move.
        /// </summary>
        internal sealed class Row
        {
            public readonly string Url;
            public readonly string Key;
            public readonly double Ms;
            public readonly bool Skip;
            public Row(string url, string key, double ms, bool skip)
            {
                Url = url; Key = key; Ms = ms; Skip = skip;
            }
        }

        // The host is the connector; the logic does not reach it directly, so it can be checked with
        // fakes (Top1SelfTest).
        internal interface IHost
        {
            string DataDir { get; }
            DateTime UtcNow { get; }
            int ServerCount { get; }
            /// <summary>
            /// The URL the connection currently runs through, or null, which CheckAsync reports as
            /// offline before measuring.
            /// </summary>
            string ReadyServer();
            string PinnedKey();
            Task<List<Row>> MeasureAsync();
            void MoveTo(string url, string from);
            void Write(string text);
        }

        private readonly IHost host;
        private readonly object gate = new object();
        /// <summary>
        /// Lets Note's background tasks run CheckAsync one at a time, so two file changes never
        /// measure or move concurrently.
        /// </summary>
        private readonly SemaphoreSlim one = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Player id mapped to the last episode (event, wait, wait_until) that was measured, so
        /// each episode is measured once.
        /// </summary>
        private readonly Dictionary<string, string> episodes = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Task-and-reason keys already logged by SayOnce; a new instance starts empty and logs
        /// those lines again.
        /// </summary>
        private readonly HashSet<string> said = new HashSet<string>(StringComparer.Ordinal);
        // What has already been moved to and when, kept across restarts (a move right before a
        // restart would otherwise be repeated right after it).
        private List<string> moved;
        /// <summary>
        /// Unix milliseconds of the last move, 0 when none is recorded; guarded by gate.
        /// </summary>
        private long lastAt;

        public Top1Move(IHost host) { this.host = host; }

        private string StatePath
        {
            get { return Path.Combine(host.DataDir, "runtime", "kgsync", "top1_move.json"); }
        }

        // --- The pure core ------------------------------------------------------------

        // The interface waits near the end of the match.
        internal static bool Waiting(string state, string phase, string wait)
        {
            // A probe or final wait, or any other state or phase, is not a waiting point.
            return state == "running" && phase == "final" && (wait == "settle" || wait == "link");
        }

        // Where to move, or null to stay. Only the measured answer counts. The current server must
        // have answered too: with it unanswered the link is down anyway and moving would only choose
        // the one luckier in that moment.
        internal static string Target(IList<(string url, double ms, bool skip)> rows, string current)
        {
            // If current appears more than once, the last row wins; an absent or silent current
            // server gives null.
            double now = double.MaxValue;
            bool here = false;
            foreach (var r in rows)
            {
                if (r.url == current) { now = r.ms; here = true; }
            }
            if (!here || now == double.MaxValue) { return null; }
            // Silent servers and rows marked Skip are never candidates, even when fastest.
            var others = rows.Where(r => r.url != current && r.ms != double.MaxValue && !r.skip).ToList();
            if (others.Count == 0) { return null; }
            var best = others.OrderBy(r => r.ms).First();
            // Example: 300 ms now, best 100: 100 <= 210 and a 200 ms gain, so move. 150 now, best
            // 95: 95 <= 105 but the gain is only 55 ms, so stay. 100 now, best 75: 75 > 70, so
            // stay.
            if (best.ms <= now * Ratio && now - best.ms >= MinMs) { return best.url; }
            return null;
        }

        // Characters sit under stats/gold_miner_top1/<id>.json.
        internal static string PlayerOf(string rel)
        {
            // "stats/gold_miner_top1/16843213.json" yields "16843213"; another folder, another
            // extension or a name containing a slash yields null.
            if (rel == null || !rel.StartsWith(Dir, StringComparison.Ordinal)) { return null; }
            if (!rel.EndsWith(".json", StringComparison.Ordinal)) { return null; }
            string name = rel.Substring(Dir.Length, rel.Length - Dir.Length - ".json".Length);
            if (name.Length == 0 || name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0) { return null; }
            return name;
        }

        // The switch in the dialog says whether characters are put back into the game on their server
        // once after a restart or an update. With it off the connector must not move anyone: a move
        // there is a reconnection that nobody asked for.
        internal static bool ReturnOff(string dataDir)
        {
            try
            {
                string f = Path.Combine(dataDir, "ui", "server_restore.txt");
                // Only trimmed text exactly "0" turns moves off; a missing file, other text or a
                // read error leaves them allowed.
                return File.Exists(f) && File.ReadAllText(f, Encoding.UTF8).Trim() == "0";
            }
            catch (Exception) { return false; }
        }

        internal static bool Limited(long lastMs, long nowMs)
        {
            // lastMs 0 means no move yet. Example: a move at 0h blocks until 3h. A lastMs more
            // than a minute ahead of now (the clock went back) lifts the limit instead of
            // extending it.
            return lastMs > 0 && nowMs - lastMs < (long)Every.TotalMilliseconds
                   && lastMs - nowMs <= (long)Skew.TotalMilliseconds;
        }

        internal static long Round(double x)
        {
            // Halves round up: 2.5 gives 3, -2.5 gives -2.
            return (long)Math.Floor(x + 0.5);
        }

        // --- Triggers -----------------------------------------------------------------

        public void Note(string rel)
        {
            string player = PlayerOf(rel);
            if (player == null) { return; }
            // Fire and forget: the caller returns at once while the check queues on the semaphore.
            Task.Run(async () =>
            {
                await one.WaitAsync().ConfigureAwait(false);
                try
                {
                    await CheckAsync(player).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    host.Write("ТОП-1: проверка перед финалом не удалась: " + ex.Message);
                }
                finally
                {
                    // Released in finally, so a failed check does not block later ones.
                    one.Release();
                }
            });
        }

        public void NoteAll()
        {
            try
            {
                string dir = Path.Combine(host.DataDir, Dir.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar));
                if (!Directory.Exists(dir)) { return; }
                foreach (string f in Directory.EnumerateFiles(dir, "*.json"))
                {
                    // Passed as a relative name, so each file goes through PlayerOf and the same
                    // serialized check.
                    Note(Dir + Path.GetFileName(f));
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns a code: idle, stale, seen, done, pinned, noreturn, limit, single, offline, gone,
        /// relinked, silent, stay, or "move " plus the target key.
        /// </summary>
        internal async Task<string> CheckAsync(string player)
        {
            TaskFile file = Read(player);
            if (file == null || !Waiting(file.State, file.Phase, file.Wait)) { return "idle"; }
            // Age comes from the file's last write time, not from its contents.
            TimeSpan age = host.UtcNow - file.WrittenUtc;
            // Example: written 360 s ago is stale; 30 s in the future is fresh, 90 s is not.
            if (age > Fresh || age < -Skew) { return "stale"; }

            // The moved list holds task; episode adds the wait kind and wait_until, so a new wait
            // in the same event is a new episode.
            string task = player + ":" + file.Event;
            string episode = file.Event + "|" + file.Wait + "|" + file.WaitUntil.ToString(CultureInfo.InvariantCulture);
            lock (gate)
            {
                string state;
                if (episodes.TryGetValue(player, out state) && state == episode) { return "seen"; }
            }
            string pfx = "ТОП-1 (персонаж " + player + "): ";
            Load();
            bool done;
            long recent;
            lock (gate) { done = moved.Contains(task); recent = lastAt; }
            // Each refusal is logged once per task and reason, yet returns its code on every call.
            if (done) { SayOnce(task, "done", pfx + "переезд перед финалом этой задачи уже был — остаюсь"); return "done"; }
            string pin = host.PinnedKey();
            if (pin != null) { SayOnce(task, "pinned", pfx + "финальный заход скоро; сервер выбран вручную (" + pin + ") — не переезжаю"); return "pinned"; }
            if (ReturnOff(host.DataDir)) { SayOnce(task, "noreturn", pfx + "финальный заход скоро; возврат персонажей выключен (галочка «Возвращать в игру после перезапуска и обновления») — не переезжаю"); return "noreturn"; }
            long now = Ms(host.UtcNow);
            if (Limited(recent, now))
            {
                SayOnce(task, "limit", pfx + "финальный заход скоро; переезд перед финалом уже был " + Math.Max(0L, (now - recent) / 60000) + " мин назад (не чаще раза в " + (int)Every.TotalHours + " ч) — не переезжаю");
                return "limit";
            }
            // single and offline return before the episode is marked, so the same episode is
            // checked again once a second server or a link appears.
            if (host.ServerCount < 2) { return "single"; }
            string current = host.ReadyServer();
            if (current == null) { return "offline"; }

            // Marked before measuring, so every later outcome, an exception included, counts this
            // episode as measured.
            lock (gate) { episodes[player] = episode; }
            var rows = await host.MeasureAsync().ConfigureAwait(false);
            // The measurement takes seconds; the task may have moved on — then its numbers are nobody's.
            TaskFile after = Read(player);
            // The event must be unchanged; a switch between settle and link alone still passes.
            if (after == null || !Waiting(after.State, after.Phase, after.Wait) || after.Event != file.Event)
            {
                host.Write(pfx + "пока шёл замер, задача пошла дальше — не переезжаю");
                return "gone";
            }
            if (host.ReadyServer() != current || host.PinnedKey() != null)
            {
                host.Write(pfx + "пока шёл замер, связь или выбор сервера сменились — не переезжаю");
                return "relinked";
            }

            var here = rows.FirstOrDefault(r => r.Url == current);
            string line = pfx + "финальный заход скоро (" + WaitText(file.Wait) + "), замер: " + ListText(rows) + "; связь через " + (here != null ? here.Key : current) + " — ";
            if (here == null || here.Ms == double.MaxValue)
            {
                host.Write(line + "остаюсь: нынешний сервер не ответил на замер");
                return "silent";
            }
            string to = Target(rows.Select(r => (r.Url, r.Ms, r.Skip)).ToList(), current);
            if (to == null)
            {
                host.Write(line + "остаюсь: другой сервер не быстрее на " + Round((1 - Ratio) * 100) + " % и " + Round(MinMs) + " мс");
                return "stay";
            }
            var target = rows.First(r => r.Url == to);
            lock (gate)
            {
                // Remove then Add puts the task at the end, so trimming drops the oldest first.
                moved.Remove(task); moved.Add(task);
                while (moved.Count > KeepMoved) { moved.RemoveAt(0); }
                lastAt = Ms(host.UtcNow);
            }
            // Saved before MoveTo, so the move is on disk by the time the reconnect starts.
            Save();
            // Example: 300 ms to 100 ms logs 67 % (200 / 300 * 100 = 66.7) and 200 ms.
            host.Write(line + "переезжаю на " + target.Key + " (" + to + "): быстрее на " + Round((here.Ms - target.Ms) / here.Ms * 100) + " % и " + Round(here.Ms - target.Ms) + " мс");
            host.MoveTo(to, current);
            return "move " + target.Key;
        }

        private void SayOnce(string task, string why, string text)
        {
            lock (gate)
            {
                if (!said.Add(task + "|" + why)) { return; }
            }
            host.Write(text);
        }

        private sealed class TaskFile
        {
            public string State = "";
            public string Phase = "";
            public string Wait = "";
            public string Event = "";
            public long WaitUntil;
            public DateTime WrittenUtc;
        }

        private TaskFile Read(string player)
        {
            string p = Path.Combine(host.DataDir, (Dir + player + ".json").Replace('/', Path.DirectorySeparatorChar));
            try
            {
                if (!File.Exists(p)) { return null; }
                string text;
                // Shared access lets the writer keep updating or replacing the file while it is
                // read.
                using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8, true))
                {
                    text = sr.ReadToEnd();
                }
                var d = Proto.ParseJson(text);
                if (d.Count == 0) { return null; }
                return new TaskFile
                {
                    State = Proto.Str(d, "state"),
                    Phase = Proto.Str(d, "phase"),
                    Wait = Proto.Str(d, "wait"),
                    Event = Proto.Str(d, "event"),
                    WaitUntil = Proto.Num(d, "wait_until"),
                    WrittenUtc = File.GetLastWriteTimeUtc(p)
                };
            }
            catch (Exception) { return null; }
        }

        private void Load()
        {
            lock (gate)
            {
                // Runs once per instance; later calls never reload from disk.
                if (moved != null) { return; }
                moved = new List<string>();
                try
                {
                    if (!File.Exists(StatePath)) { return; }
                    var d = Proto.ParseJson(File.ReadAllText(StatePath, Encoding.UTF8));
                    lastAt = Proto.Num(d, "last_at");
                    object o;
                    if (d.TryGetValue("moved", out o))
                    {
                        var a = o as System.Collections.ArrayList;
                        if (a != null)
                        {
                            foreach (object x in a) { if (x != null) { moved.Add(Convert.ToString(x, CultureInfo.InvariantCulture)); } }
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        private void Save()
        {
            string text;
            lock (gate)
            {
                text = Proto.ToJson(new Dictionary<string, object>
                {
                    {"last_at", lastAt},
                    {"moved", moved.ToList()}
                });
            }
            try
            {
                string p = StatePath;
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                // Written to a .tmp file and then swapped in, so the state file is replaced whole.
                File.WriteAllText(p + ".tmp", text, new UTF8Encoding(false));
                if (File.Exists(p)) { File.Replace(p + ".tmp", p, null, true); } else { File.Move(p + ".tmp", p); }
            }
            catch (Exception ex)
            {
                // A failed save is only logged; the move still proceeds with the record held in
                // memory.
                host.Write("ТОП-1: отметка переезда перед финалом не записана: " + ex.Message);
            }
        }

        private static long Ms(DateTime utc)
        {
            // SpecifyKind makes the value read as UTC whatever its Kind, so no local offset is
            // applied.
            return new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        }

        internal static string WaitText(string wait)
        {
            return wait == "settle" ? "ждёт устойчивой связи" : (wait == "link" ? "ждёт лучшей связи" : "ждёт");
        }

        internal static string ListText(IEnumerable<Row> rows)
        {
            // Each row is its key, then a no-answer text or whole milliseconds, plus a note when
            // Skip is set.
            return string.Join(", ", rows.Select(r => r.Key + " " + (r.Ms == double.MaxValue ? "нет ответа" : Round(r.Ms) + " мс") + (r.Skip ? " (занят или рвётся)" : "")));
        }
    }
}
