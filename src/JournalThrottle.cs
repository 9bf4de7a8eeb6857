using System;
using System.Collections.Generic;

namespace TorvaVex {
    /// <summary>Ограничитель выгрузки журнальных файлов.
    /// <para>Файл, который движок дописывает непрерывно, выгружается целиком,
    /// но не чаще раза в интервал:
    ///   1. первая выгрузка делается сразу;
    ///   2. изменения внутри интервала откладываются — запоминается последний sha;
    ///   3. отложенный sha забирается через <see cref="TakeDue"/>, как только
    ///      интервал прошёл.</para>
    /// <para>Правила заданы таблицей: добавить в ограничение другой файл — одна
    /// строка в <see cref="DefaultRules"/>.</para>
    /// <para>Потокобезопасно.</para></summary>
    internal sealed class JournalThrottle {

        /// <summary>
        /// Keys are file names or paths with '/' separators, matched case-insensitively; a bare
        /// name matches that file in any folder.
        /// </summary>
        public static readonly KeyValuePair<string, TimeSpan>[] DefaultRules = {
            new KeyValuePair<string, TimeSpan>("assets.csv", TimeSpan.FromMinutes(10))
        };

        public static JournalThrottle FromEnvironment() {
            string testMode = Environment.GetEnvironmentVariable("KGSRV_TEST");
            int sec;
            // The test override applies only when KGSRV_TEST is exactly "1" and
            // KGSRV_JOURNAL_MIN_S parses to a positive integer; otherwise the default intervals
            // are used.
            if (testMode == "1" && int.TryParse(
                    Environment.GetEnvironmentVariable("KGSRV_JOURNAL_MIN_S"),
                    out sec) && sec > 0) {
                var rules = new List<KeyValuePair<string, TimeSpan>>();
                foreach (var r in DefaultRules)
                    rules.Add(new KeyValuePair<string, TimeSpan>(r.Key, TimeSpan.FromSeconds(sec)));
                return new JournalThrottle(rules);
            }
            return new JournalThrottle();
        }

        /// <summary>
        /// This dictionary is also the lock for all mutable state below; after the constructor it
        /// is only read.
        /// </summary>
        private readonly Dictionary<string, TimeSpan> rules =
            new Dictionary<string, TimeSpan>(StringComparer.OrdinalIgnoreCase);
        /// <summary>rel → когда последний раз уходил на сервер.</summary>
        private readonly Dictionary<string, DateTime> pulled =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>rel → sha, который отложен по интервалу.</summary>
        private readonly Dictionary<string, string> deferred =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Counts every successful Defer, including repeats for the same file; it only grows, and
        /// ClearDeferred leaves it as is.
        /// </summary>
        private long deferredTotal;

        public JournalThrottle(IEnumerable<KeyValuePair<string, TimeSpan>> rules = null) {
            foreach (var r in rules ?? DefaultRules)
                this.rules[r.Key.Replace('\\', '/')] = r.Value;
        }

        /// <summary>Интервал выгрузки файла, или ZERO — выгружать как обычно.
        /// Правило по полному пути бьёт правило по имени.</summary>
        public TimeSpan IntervalOf(string rel) {
            if (string.IsNullOrEmpty(rel)) return TimeSpan.Zero;
            string p = rel.Replace('\\', '/');
            int i = p.LastIndexOf('/');
            string name = i >= 0 ? p.Substring(i + 1) : p;
            TimeSpan v;
            // A full-path rule wins over a name rule: "assets.csv" matches "logs/assets.csv"
            // unless a "logs/assets.csv" rule exists.
            if (rules.TryGetValue(p, out v)) return v;
            if (rules.TryGetValue(name, out v) && !name.Contains("/")) return v;
            return TimeSpan.Zero;
        }

        public bool IsJournal(string rel) { return IntervalOf(rel) > TimeSpan.Zero; }

        /// <summary>Файл ушёл — интервал пошёл сначала.</summary>
        public void Pulled(string rel, DateTime now) {
            if (!IsJournal(rel)) return;
            lock (rules) {
                pulled[rel] = now;
                deferred.Remove(rel);
            }
        }

        /// <summary>Файл изменился, а интервал ещё не прошёл. Положить в
        /// очередь и вернуть true — отправлять НЕ нужно, шлётся отложенный sha,
        /// как только часы дойдут. sha NULL значит файл исчез: сбросить.</summary>
        public bool Defer(string rel, string sha, DateTime now) {
            TimeSpan iv = IntervalOf(rel);
            if (iv <= TimeSpan.Zero) return false;
            lock (rules) {
                // A vanished file drops its pending sha and returns false, so the caller handles
                // the removal the usual way.
                if (sha == null) { deferred.Remove(rel); return false; }
                DateTime last;
                // A file never pulled, or whose interval has passed, goes out at once. With a 10
                // min interval and a pull at 12:00, a change at 12:04 is deferred and a change at
                // 12:10 is sent.
                if (!pulled.TryGetValue(rel, out last) || now - last >= iv)
                    return false;
                // A later sha replaces an earlier one, so only the newest content is kept.
                deferred[rel] = sha;
                deferredTotal++;
                return true;
            }
        }

        /// <summary>Файлы, которые дождались своего времени. Снимает их из
        /// очереди; то, что отправка не удержит, вернуть через
        /// <see cref="Requeue"/>.</summary>
        public List<KeyValuePair<string, string>> TakeDue(DateTime now) {
            var due = new List<KeyValuePair<string, string>>();
            lock (rules) {
                foreach (var kv in deferred) {
                    DateTime last;
                    if (!pulled.TryGetValue(kv.Key, out last) || now - last >= IntervalOf(kv.Key))
                        due.Add(kv);
                }
                // Removal happens after enumeration because changing a Dictionary inside its
                // foreach throws.
                foreach (var kv in due) deferred.Remove(kv.Key);
            }
            // Taken items are not marked as pulled; the interval restarts only when Pulled is
            // called after the send.
            return due;
        }

        /// <summary>Вернуть неотправленное, не затирая более новое.</summary>
        public void Requeue(IEnumerable<KeyValuePair<string, string>> items) {
            lock (rules)
                foreach (var kv in items)
                    if (!deferred.ContainsKey(kv.Key)) deferred[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Pull times are kept, so files still wait out their interval after this.
        /// </summary>
        public void ClearDeferred() { lock (rules) deferred.Clear(); }

        public int DeferredCount { get { lock (rules) return deferred.Count; } }
        public long DeferredTotal { get { lock (rules) return deferredTotal; } }
    }
}
