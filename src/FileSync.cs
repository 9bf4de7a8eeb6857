/*
 * Keeps a fixed set of folders and files under the data directory in step with a sync service
 * reached over HTTP on the loopback port. RunAsync first makes sure the folder belongs to the
 * current account, then loads the saved state and starts a folder watcher. For each open link it
 * runs a full pass over the union of server-listed and local files, then long-polls the server's
 * change journal; between polls it pushes quiet local touches, deferred journal entries and due
 * busy-file retries. Each file is settled by ReconcileAsync, ClaimAsync or TakeAsync. These
 * compare the local hash, the stored base hash and the server hash, and end in an upload, a
 * download through PullAsync, or only a base update. Bases, epoch, cursor, server id and the pull
 * flag are shared under stateGate, and SaveState writes them to state.json only when something
 * differs from the last save.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaVex
{
    /// <summary>
    /// Синхронизация папки данных устройства с сервером: письма, сессии, статистика, заявки и
    /// несколько файлов состояния. Для каждого файла хранится общая база (последнее согласованное
    /// содержимое); по ней сверка решает, чья сторона изменилась, и либо скачивает, либо отправляет
    /// файл, а слияние правок с обеих сторон делает сервер.
    /// </summary>
    internal sealed class FileSync
    {
        // 4 МБ — файлы больше этого не синхронизируются.
        const long MaxFile = 4L * 1024 * 1024;
        // Сколько файлов сверяется одновременно.
        const int SyncParallel = 8;
        /// <summary>
        /// Sent as the scope query parameter on both the full listing request and every long-poll
        /// request.
        /// </summary>
        const int ScopeVersion = 2;

        /// <summary>
        /// Consulted for Holding, which makes the sync entry points return without work, and for
        /// CurrentLink; it is also notified after each download and after each successful full
        /// pass.
        /// </summary>
        readonly Connector owner;
        /// <summary>
        /// stateDir (runtime/kgsync) holds state.json and the owner document; baseDir under it
        /// holds one copy of base content per synced path.
        /// </summary>
        readonly string dataDir, emailsDir, stateDir, baseDir;
        readonly HttpClient http;
        /// <summary>
        /// Position in the server journal: taken from "seq" after a full pass or a batch of
        /// changes, and set to 0 when the server reports a reset.
        /// </summary>
        long cursor;
        // Метка незаконченного переезда на другой сервер.
        const string MovingMark = "?";
        /// <summary>
        /// Trimmed once here; an empty value turns off the ownership check in EnsureOwner.
        /// </summary>
        readonly string account;
        /// <summary>
        /// True after an ownership change, either written into the fresh state.json by EnsureOwner
        /// or read back by LoadState. It is cleared only at the end of a successful FullSyncAsync.
        /// </summary>
        bool pullOnly;
        /// <summary>
        /// savedEpoch, savedSrv, savedCursor and savedPull hold the values last written (or
        /// loaded), so SaveState can skip a write when nothing changed.
        /// </summary>
        bool savedPull;
        // Куда отложена копия прежней лицензии.
        string asideDir;

        // Документ владельца папки: несовпадение с текущей лицензией значит, что папку писала другая
        // лицензия, и её копия откладывается в other_license.
        internal const string OwnerFile = "owner.txt";
        internal const string AsideRoot = "other_license";

        /// <summary>
        /// Created by StartWatcher after the state is loaded; its events only feed Note.
        /// </summary>
        FileSystemWatcher watcher;
        /// <summary>
        /// Set whenever a base entry changes or a state write fails, so the next SaveState writes
        /// even if epoch, cursor, server and pull flag are unchanged.
        /// </summary>
        bool basesDirty;
        string savedEpoch;
        string savedSrv;
        /// <summary>
        /// RunAsync doubles the error pause from the minimum up to the cap: 3, 6, 12, 24, then 30
        /// seconds.
        /// </summary>
        const int RetryMinMs = 3000, RetryMaxMs = 30000;

        /// <summary>
        /// Updated with Interlocked from parallel file tasks and reported by Stats.
        /// </summary>
        public long Downloads, Uploads, Merges, StateWrites;
        /// <summary>
        /// Set to the link right after its full pass succeeds; volatile because other threads read
        /// it.
        /// </summary>
        public volatile Link ReadyFor;

        // Повторы занятого файла: 2^(попытка−1) × 1.5 с, не реже 15 секунд, не больше 40 попыток.
        const int BusyRetryMinMs = 1500, BusyRetryMaxMs = 15000, BusyRetryMax = 40;

        /// <summary>
        /// Завершается, когда состояние сверки прочитано и наблюдение за папкой запущено.
        /// </summary>
        public Task Prepared { get { return prepared.Task; } }

        /// <summary>
        /// Локальные касания ждут полсекунды после затихания, прежде чем уйти на сверку.
        /// </summary>
        readonly ConcurrentDictionary<string, DateTime> pending = new ConcurrentDictionary<string, DateTime>();

        // Общая база и состояние сверки меняются из нескольких потоков — только под этим замком.
        readonly object stateGate = new object();
        /// <summary>
        /// Path to lowercase SHA-256 hex of the last content both sides agreed on. A missing entry
        /// means no agreed version exists, and change detection compares against null.
        /// </summary>
        Dictionary<string, string> bases = new Dictionary<string, string>();

        /// <summary>
        /// syncSrv is the server the last full pass finished against, or MovingMark while a move to
        /// another server is in progress.
        /// </summary>
        string epoch = "", syncSrv = "";
        /// <summary>
        /// Continuations run asynchronously, so code awaiting Prepared does not run inline inside
        /// RunAsync when the result is set.
        /// </summary>
        readonly TaskCompletionSource<bool> prepared = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Что записали сами: такие касания наблюдателя не отправляются обратно.
        readonly ConcurrentDictionary<string, string> writtenByUs = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// ApplyChangesAsync may hand server entries to it through Defer; FlushDeferredAsync takes
        /// the due ones back with TakeDue and returns them with Requeue on failure.
        /// </summary>
        readonly JournalThrottle journal = JournalThrottle.FromEnvironment();
        /// <summary>
        /// Starts at -1, so when no state file exists the first SaveState sees cursor 0 differing
        /// from it and writes a state file.
        /// </summary>
        long savedCursor = -1;

        /// <summary>Текст последней ошибки сверки.</summary>
        public string LastError = "";

        /// <summary>
        /// One pending retry per path for a file that could not be opened; entries become due at
        /// their Due time and are processed by RetryBusyAsync.
        /// </summary>
        readonly ConcurrentDictionary<string, BusyRetry> busy = new ConcurrentDictionary<string, BusyRetry>(StringComparer.Ordinal);
        /// <summary>
        /// Consecutive busy results per path; QueueBusy increments it and ReadLocal removes it on
        /// any read that was not busy.
        /// </summary>
        readonly ConcurrentDictionary<string, int> busyAttempts = new ConcurrentDictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Only derives paths and builds the HTTP client; nothing touches the disk or the server
        /// until RunAsync.
        /// </summary>
        public FileSync(Connector owner, string dataDir, int apiPort, string secret, string account = "")
        {
            this.owner = owner;
            this.dataDir = dataDir;
            this.account = (account ?? "").Trim();
            emailsDir = Path.Combine(dataDir, "emails");
            stateDir = Path.Combine(dataDir, "runtime", "kgsync");
            baseDir = Path.Combine(stateDir, "base");
            // The 90-second timeout is longer than the 25-second server wait of the long-poll
            // request, so a held poll normally ends before the client gives up.
            http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + apiPort), Timeout = TimeSpan.FromSeconds(90) };
            // Turning off Expect: 100-continue sends POST bodies at once without waiting for an
            // interim response.
            http.DefaultRequestHeaders.ExpectContinue = false;
            if (!string.IsNullOrEmpty(secret))
                http.DefaultRequestHeaders.TryAddWithoutValidation("X-QuavoTra-Local", secret);
        }

        /// <returns>Относительный путь со слешами или null — для чужого, исключённого и временного</returns>
        string Rel(string full)
        {
            // The root gets a trailing separator so a sibling folder sharing the prefix does not
            // match: with data directory C:\x\data, the file C:\x\data2\a fails the check against
            // "C:\x\data\".
            var root = Path.GetFullPath(dataDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            var file = Path.GetFullPath(full);
            if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
            // Backslashes become forward slashes, which is the form used by ScopeFiles, ScopeDirs,
            // the bases map and the server.
            var rel = file.Substring(root.Length).Replace('\\', '/');
            if (!InScope(rel) || rel.Contains("/../")) return null;
            // For example, "emails/a.txt.tmp" or "stats/x.lock" ends in an excluded suffix and
            // yields null.
            foreach (var suffix in ExcludeSuffixes)
                if (rel.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return null;
            // Копии повреждённых файлов и временные файлы самой сверки не синхронизируются.
            if (rel.Contains(".corrupt-") || rel.Contains(".sync.tmp")) return null;
            return rel;
        }

        static bool InScope(string rel)
        {
            // Case-sensitive: "emails/x" is in scope through the "emails/" prefix, but "Emails/x"
            // is not.
            if (ScopeFiles.Contains(rel)) return true;
            foreach (var dir in ScopeDirs)
                if (rel.StartsWith(dir, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Yields full paths, without filtering, for every file under the scope folders and for
        /// every single scope file that exists; callers pass them through Rel. Missing folders are
        /// skipped.
        /// </summary>
        IEnumerable<string> LocalFiles()
        {
            foreach (var dir in ScopeDirs)
            {
                var full = Path.Combine(dataDir, dir.TrimEnd('/'));
                if (Directory.Exists(full))
                    foreach (var file in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
                        yield return file;
            }
            foreach (var rel in ScopeFiles)
            {
                var full = Full(rel);
                if (File.Exists(full)) yield return full;
            }
        }

        string Full(string rel) => Path.Combine(dataDir, rel.Replace('/', '\\'));

        /// <summary>
        /// Lowercase hex without dashes (64 characters), the same form as the sha strings exchanged
        /// with the server and stored in bases.
        /// </summary>
        static string Sha(byte[] data)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        // Имя файла базы — хэш пути, а не содержимого (два одинаковых файла могут лежать по разным путям).
        string BasePath(string rel)
        {
            // SHA-1 of the UTF-8 path gives a fixed 40-character name plus ".bin", whatever
            // characters or depth the path has.
            using (var sha = SHA1.Create())
            {
                var name = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(rel))).Replace("-", "").ToLowerInvariant();
                return Path.Combine(baseDir, name + ".bin");
            }
        }

        /// <summary>Чтение с общим доступом; busy — файл держат открытым без общего доступа.</summary>
        static byte[] ReadShared(string path, out bool busy)
        {
            // Returns null with busy false when the file is absent, the content on success, and
            // null with busy true after six failed opens.
            busy = false;
            for (int attempt = 0; ; attempt++)
            {
                // If the folder exists, a missing file gets one 50 ms second look, which covers a
                // writer that is between removing and recreating the file.
                if (!File.Exists(path))
                {
                    var dir = Path.GetDirectoryName(path);
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
                    Thread.Sleep(50);
                    if (!File.Exists(path)) return null;
                }
                try
                {
                    // Sharing ReadWrite and Delete lets the read succeed while other processes
                    // hold the file open for writing or deletion.
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var copy = new MemoryStream())
                    {
                        stream.CopyTo(copy);
                        return copy.ToArray();
                    }
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
                // Waits after failed attempts 0 to 4 are 30, 60, 90, 120 and 150 ms, about 450 ms
                // before busy is reported.
                if (attempt >= 5)
                {
                    busy = true;
                    return null;
                }
                Thread.Sleep(30 * (attempt + 1));
            }
        }

        byte[] ReadLocal(string rel, out bool busy)
        {
            var data = ReadShared(Full(rel), out busy);
            // A successful or absent read ends the busy streak, so the next busy episode starts
            // counting from attempt 1 again.
            if (!busy) busyAttempts.TryRemove(rel, out _);
            return data;
        }

        /// <summary>
        /// Counts busy hits per path and schedules a retry with a doubling delay: attempt 1 waits
        /// 1.5 s, 2 waits 3 s, 3 waits 6 s, 4 waits 12 s, and attempt 5 onward waits the 15 s cap.
        /// After 40 attempts the path is dropped until the next pass touches it.
        /// </summary>
        void QueueBusy(string rel, BusyOp op, string serverSha, bool serverKnown, bool forceUpload)
        {
            int attempt = busyAttempts.AddOrUpdate(rel, 1, (k, v) => v + 1);
            if (attempt > BusyRetryMax)
            {
                busyAttempts.TryRemove(rel, out _);
                busy.TryRemove(rel, out _);
                Log.Write("синхронизация: " + rel + ": файл занят слишком долго — оставлю до следующей сверки");
                return;
            }
            // The exponent is capped at 10, which keeps the Pow result finite before Math.Min
            // applies the 15-second cap.
            var due = DateTime.UtcNow.AddMilliseconds(Math.Min(BusyRetryMinMs * Math.Pow(2, Math.Min(attempt - 1, 10)), BusyRetryMaxMs));
            var fresh = new BusyRetry(op, serverSha, serverKnown, forceUpload, due);
            // Более сильная отложенная операция не вытесняется более слабой — переносится только срок.
            busy.AddOrUpdate(rel, fresh, (k, old) =>
                (old.Op == BusyOp.Claim && op != BusyOp.Claim) ||
                (old.Op == BusyOp.Take && op == BusyOp.Reconcile) ||
                (old.ServerKnown && !serverKnown)
                    ? old.With(due) : fresh);
            if (attempt == 1)
                Log.Write("синхронизация: " + rel + ": файл занят (открыт без общего доступа) — повторю позже, это не удаление");
        }

        /// <summary>
        /// Runs only entries whose due time has passed. TryRemove makes sure each entry is run once
        /// even when the map changes concurrently.
        /// </summary>
        async Task RetryBusyAsync(CancellationToken ct)
        {
            var now = DateTime.UtcNow;
            foreach (var kv in busy.ToArray())
            {
                BusyRetry retry;
                if (kv.Value.Due > now || !busy.TryRemove(kv.Key, out retry)) continue;
                try
                {
                    if (retry.Op == BusyOp.Claim)
                        await SafeAsync(kv.Key, () => ClaimAsync(kv.Key, retry.ServerSha, ct)).ConfigureAwait(false);
                    else if (retry.Op == BusyOp.Take)
                        await SafeAsync(kv.Key, () => TakeAsync(kv.Key, retry.ServerSha, ct)).ConfigureAwait(false);
                    else
                        await SafeReconcileAsync(kv.Key, retry.ServerSha, retry.ServerKnown, ct, retry.ForceUpload).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // The failed entry goes back with a 1.5-second delay before the error
                    // propagates; entries not yet reached in this loop stay in the map untouched.
                    busy.TryAdd(kv.Key, retry.With(DateTime.UtcNow.AddMilliseconds(BusyRetryMinMs)));
                    throw;
                }
            }
            // Reached only when every due retry finished without throwing; per-file failures are
            // already absorbed by SafeAsync.
            SaveState();
        }

        /// <summary>Замок на файл через соседний .lock; null — замок не получен.</summary>
        static IDisposable Lock(string path, int timeoutMs = 3000)
        {
            // Locks the first byte of a neighbouring ".lock" file and polls every 20 ms until
            // timeoutMs. On timeout, or when the lock file cannot be opened, it returns null.
            FileStream stream;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                stream = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            }
            catch (Exception) { return null; }
            var watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    stream.Lock(0, 1);
                    // The returned handle unlocks and closes the stream on Dispose.
                    return new LockHandle(stream);
                }
                catch (IOException)
                {
                    if (watch.ElapsedMilliseconds >= timeoutMs)
                    {
                        stream.Dispose();
                        return null;
                    }
                    Thread.Sleep(20);
                }
            }
        }

        void WriteLocal(string rel, byte[] data)
        {
            var full = Full(rel);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            // Only CSV files take the lock. For other files, and when the lock is not obtained,
            // the using statement gets null, which C# allows, and the write proceeds without a
            // lock.
            using (rel.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? Lock(full) : null)
            {
                // Recorded before writing, so watcher events raised by this write find a matching
                // hash in PushPendingAsync and are not sent back.
                writtenByUs[rel] = Sha(data);
                // The temporary name contains ".sync.tmp", which Rel rejects, so the watcher never
                // queues it.
                var tmp = full + ".sync.tmp";
                File.WriteAllBytes(tmp, data);
                // Up to nine tries, sleeping 30 to 240 ms between them. The ninth IOException
                // escapes to the caller, and PullAsync turns it into a busy retry.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        if (File.Exists(full)) File.Replace(tmp, full, null, true);
                        else File.Move(tmp, full);
                        return;
                    }
                    catch (IOException) when (attempt < 8)
                    {
                        Thread.Sleep(30 * (attempt + 1));
                    }
                }
            }
        }

        void DeleteLocal(string rel)
        {
            try
            {
                // An empty string stands for our own deletion: PushPendingAsync computes "" for a
                // file that no longer exists and then skips it.
                writtenByUs[rel] = "";
                File.Delete(Full(rel));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// True in pull-only mode, or when no base is known and no server has been recorded yet.
        /// </summary>
        public bool FirstSync
        {
            get
            {
                lock (stateGate)
                    return pullOnly
                         || bases.Count == 0 && string.IsNullOrEmpty(syncSrv);
            }
        }

        string OwnerPath { get { return Path.Combine(stateDir, OwnerFile); } }

        /// <summary>Чей документ по прошлому состоянию; null — прочитать не удалось (документ не трогаем).</summary>
        string ReadOwner()
        {
            // An empty string means there is no document yet. A leading BOM is trimmed so the
            // comparison with the account is not thrown off by it.
            try { return File.Exists(OwnerPath) ? File.ReadAllText(OwnerPath, Encoding.UTF8).Trim().Trim('\uFEFF') : ""; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Writes through a temporary file and Replace/Move, so a crash leaves either the old
        /// document or the new one.
        /// </summary>
        bool WriteOwner()
        {
            try
            {
                Directory.CreateDirectory(stateDir);
                File.WriteAllText(OwnerPath + ".tmp", account, new UTF8Encoding(false));
                if (File.Exists(OwnerPath)) File.Replace(OwnerPath + ".tmp", OwnerPath, null, true);
                else File.Move(OwnerPath + ".tmp", OwnerPath);
                return true;
            }
            catch (Exception e) { Log.Write("синхронизация: лицензия копии не записана: " + e.Message); return false; }
        }

        /// <summary>
        /// Keeps up to the first eight ASCII letters and digits for log and folder names:
        /// "ab-cd_12" becomes "abcd12"; input with none of them becomes "unknown".
        /// </summary>
        static string Short(string acc)
        {
            var b = new StringBuilder();
            foreach (var ch in acc ?? "") if (b.Length < 8 && (ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z' || ch >= '0' && ch <= '9')) b.Append(ch);
            return b.Length == 0 ? "unknown" : b.ToString();
        }

        /// <summary>
        /// Папка держится за лицензию: если её писала другая лицензия, копия откладывается и сверка
        /// начинается заново с загрузки. false — отложить не удалось, повторим.
        /// </summary>
        bool EnsureOwner()
        {
            if (account.Length == 0) return true;            // устройство без лицензии
            var held = ReadOwner();
            // An unreadable owner document blocks the run; RunAsync keeps retrying every 3
            // seconds.
            if (held == null) return false;
            if (held.Length == 0) return WriteOwner();       // документа ещё нет
            if (string.Equals(held, account, StringComparison.OrdinalIgnoreCase)) return true;
            // Only a different non-empty owner gets here; the comparison ignores case.
            if (!SetAside(held)) return false;
            try
            {
                Directory.CreateDirectory(stateDir);
                // A fresh state with pull set and no files, so the following LoadState starts in
                // pull-only mode with no bases and no known server.
                File.WriteAllText(Path.Combine(stateDir, "state.json"),
                                 "{\"epoch\":\"\",\"cursor\":0,\"srv\":\"\",\"pull\":true,\"files\":{}}", new UTF8Encoding(false));
            }
            catch (Exception e) { Log.Write("синхронизация: новое состояние не записано: " + e.Message); return false; }
            if (!WriteOwner()) return false;
            Log.Write("синхронизация: лицензия на устройстве сменилась (" + Short(held) + "… → " + Short(account) +
                      "…) — копия прежней лицензии отложена в " + asideDir + ", сверка начнётся заново с загрузки");
            return true;
        }

        /// <summary>
        /// Откладывает в <c>other_license/</c> все сопровождаемые файлы и прежнее состояние сверки.
        /// </summary>
        bool SetAside(string was)
        {
            try
            {
                // Computed once per instance, so a retry after a partial move keeps filling the
                // same timestamped folder.
                if (asideDir == null) asideDir = Path.Combine(dataDir, AsideRoot, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "_" + Short(was));
                Directory.CreateDirectory(asideDir);
                foreach (var dir in ScopeDirs)                      // подпапки целиком
                    MoveTree(Path.Combine(dataDir, dir.TrimEnd('/')), Path.Combine(asideDir, dir.TrimEnd('/')));
                foreach (var rel in ScopeFiles)                     // отдельные файлы — по одному
                    MoveFile(Full(rel), Path.Combine(asideDir, rel.Replace('/', '\\')));
                // Base copies and the old state.json move too, keeping the set-aside copy complete
                // with its own sync state.
                MoveTree(baseDir, Path.Combine(asideDir, "kgsync", "base"));
                MoveFile(Path.Combine(stateDir, "state.json"), Path.Combine(asideDir, "kgsync", "state.json"));
                // Any in-scope file still present means a move failed (usually a file held open),
                // so the caller retries later.
                foreach (var file in LocalFiles())                   // что-то осталось — файл занят
                    if (Rel(file) != null)
                    {
                        Log.Write("синхронизация: копия прежней лицензии не отложена: занят " + Rel(file) + " — повторю");
                        return false;
                    }
                // Leftover base copies and the old state are removed so the new account starts
                // without bases.
                if (Directory.Exists(baseDir) && Directory.EnumerateFiles(baseDir, "*", SearchOption.AllDirectories).Any())
                    Directory.Delete(baseDir, true);
                if (File.Exists(Path.Combine(stateDir, "state.json"))) File.Delete(Path.Combine(stateDir, "state.json"));
                return true;
            }
            catch (Exception e) { Log.Write("синхронизация: копия прежней лицензии не отложена: " + e.Message + " — повторю"); return false; }
        }

        /// <summary>Перенос дерева: целиком, если цели ещё нет, иначе — файл за файлом.</summary>
        static void MoveTree(string from, string to)
        {
            // Moves the whole folder at once when the target does not exist. Otherwise each file
            // moves separately, and the source folder is deleted only when no files remain in it.
            // Errors are swallowed; SetAside detects leftovers.
            if (!Directory.Exists(from)) return;
            try
            {
                if (!Directory.Exists(to)) { Directory.CreateDirectory(Path.GetDirectoryName(to)); Directory.Move(from, to); return; }
            }
            catch (Exception) { }
            try
            {
                // The relative part of each file is found by cutting this root off its full path.
                var root = Path.GetFullPath(from).TrimEnd('\\', '/') + "\\";
                foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories).ToList())
                    MoveFile(file, Path.Combine(to, Path.GetFullPath(file).Substring(root.Length)));
                if (!Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories).Any()) Directory.Delete(from, true);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Overwrites an existing target. If the rename fails, the file is copied through a shared
        /// read and the source is deleted; a busy or missing source is left alone.
        /// </summary>
        static void MoveFile(string from, string to)
        {
            if (!File.Exists(from)) return;
            try { Directory.CreateDirectory(Path.GetDirectoryName(to)); if (File.Exists(to)) File.Delete(to); File.Move(from, to); }
            catch (Exception)
            {
                // Переименовать не вышло — копируем с общим доступом и удаляем исходный.
                try { bool busy; var data = ReadShared(from, out busy); if (data == null || busy) return; File.WriteAllBytes(to, data); File.Delete(from); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// A missing state file leaves the defaults in place. After a load the saved snapshot
        /// equals the current values, so SaveState has nothing to write until something changes.
        /// </summary>
        void LoadState()
        {
            try
            {
                var file = Path.Combine(stateDir, "state.json");
                if (!File.Exists(file)) return;
                var state = Proto.ParseJson(File.ReadAllText(file, Encoding.UTF8));
                epoch = Proto.Str(state, "epoch");
                cursor = Proto.Num(state, "cursor", 0);
                syncSrv = Proto.Str(state, "srv");
                // Only a boolean true counts; an absent or other value leaves pull-only mode off.
                pullOnly = state.TryGetValue("pull", out var pull) && pull is true;
                if (state.TryGetValue("files", out var files) && files is Dictionary<string, object> map)
                    bases = map.ToDictionary(kv => kv.Key, kv => Convert.ToString(kv.Value));
                lock (stateGate)
                { savedEpoch = epoch; savedCursor = cursor; savedSrv = syncSrv; savedPull = pullOnly; basesDirty = false; }
            }
            catch (Exception e) { Log.Write("синхронизация: состояние не прочитано: " + e.Message); }
        }

        /// <summary>Атомарно: иначе падение посреди записи оставило бы обрубок.</summary>
        void SaveState()
        {
            // Снимок под замком, запись — вне его.
            Dictionary<string, object> state;
            // The snapshot is taken under the lock, while the disk write happens outside it so
            // other threads are not held up by I/O.
            lock (stateGate)
            {
                // Nothing changed since the last save or load, so no write is needed.
                if (!basesDirty && epoch == savedEpoch && cursor == savedCursor && syncSrv == savedSrv && pullOnly == savedPull) return;
                state = new Dictionary<string, object>
                    { ["epoch"] = epoch, ["cursor"] = cursor, ["srv"] = syncSrv,
                      ["files"] = new Dictionary<string, string>(bases) };
                // The key is written only when set; LoadState reads a missing key as false.
                if (pullOnly) state["pull"] = true;
                savedEpoch = epoch; savedCursor = cursor; savedSrv = syncSrv; savedPull = pullOnly;
                basesDirty = false;
            }
            try
            {
                Directory.CreateDirectory(stateDir);
                var file = Path.Combine(stateDir, "state.json");
                // Written to a temporary file, then swapped in with File.Replace or moved, so a
                // crash never leaves a partly written state.json.
                File.WriteAllText(file + ".tmp", Proto.ToJson(state), Encoding.UTF8);
                if (File.Exists(file)) File.Replace(file + ".tmp", file, null, true);
                else File.Move(file + ".tmp", file);
                Interlocked.Increment(ref StateWrites);
            }
            catch (Exception)
            {
                // The saved snapshot was already advanced above, so marking bases dirty is what
                // makes the next call try the write again.
                lock (stateGate)
                { basesDirty = true; }                              // записать в следующий раз
            }
        }

        /// <summary>
        /// A null sha removes the base entry and its copy. A null data keeps the sha but deletes
        /// the copy, as after an upload whose result differs from the local bytes. The copy is
        /// rewritten only when the sha changed or the copy is missing.
        /// </summary>
        void SetBase(string rel, string sha, byte[] data)
        {
            bool changed;
            string path;
            lock (stateGate)
            {
                if (sha == null) changed = bases.Remove(rel);
                else
                {
                    changed = !(bases.TryGetValue(rel, out var cur) && cur == sha);
                    bases[rel] = sha;
                }
                if (changed) basesDirty = true;
            }
            path = BasePath(rel);
            try
            {
                if (sha == null || data == null) File.Delete(path);
                else if (changed || !File.Exists(path))
                {
                    Directory.CreateDirectory(baseDir);
                    File.WriteAllBytes(path + ".tmp", data);
                    if (File.Exists(path)) File.Replace(path + ".tmp", path, null, true);
                    else File.Move(path + ".tmp", path);
                }
            }
            catch (Exception) { try { File.Delete(path); } catch (Exception) { } }
        }

        string BaseSha(string rel)
        {
            lock (stateGate)
                return bases.TryGetValue(rel, out var cur) ? cur : null;
        }

        byte[] BaseData(string rel)
        {
            try
            {
                var path = BasePath(rel);
                return File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The body is read before the status check, so a failure message carries the server's text
        /// after "HTTP &lt;code&gt;", which SafeAsync inspects for 5xx.
        /// </summary>
        async Task<Dictionary<string, object>> GetJsonAsync(string path, CancellationToken ct)
        {
            using (var response = await http.GetAsync(path, ct).ConfigureAwait(false))
            {
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) throw new IOException("HTTP " + (int)response.StatusCode + " " + text);
                return Proto.ParseJson(text);
            }
        }

        async Task<byte[]> DownloadAsync(string rel, CancellationToken ct)
        {
            // A 404 is read as "no such file on the server" and returns null rather than throwing.
            using (var response = await http.GetAsync("/kgsrv/sync/file?p=" + Uri.EscapeDataString(rel), ct).ConfigureAwait(false))
            {
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
                if (!response.IsSuccessStatusCode) throw new IOException("HTTP " + (int)response.StatusCode);
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        /// <param name="data">Новое содержимое; null — удаление.</param>
        async Task<Dictionary<string, object>> UploadAsync(string rel, byte[] data, string baseSha, byte[] baseData, CancellationToken ct)
        {
            // The base sha and base content let the server merge when it has a newer version; both
            // are null for uploads that should overwrite.
            var body = new Dictionary<string, object>
            {
                ["p"] = rel,
                ["data"] = data == null ? null : Convert.ToBase64String(data),
                ["delete"] = data == null,
                ["base_sha"] = baseSha,
                ["base"] = baseData == null ? null : Convert.ToBase64String(baseData),
            };
            using (var content = new StringContent(Proto.ToJson(body), Encoding.UTF8, "application/json"))
            using (var response = await http.PostAsync("/kgsrv/sync/put", content, ct).ConfigureAwait(false))
            {
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) throw new IOException("HTTP " + (int)response.StatusCode + " " + text);
                Interlocked.Increment(ref Uploads);
                return Proto.ParseJson(text);
            }
        }

        /// <summary>
        /// Decides per file from three hashes. Example: base b1, local l2, server b1 means only the
        /// local copy changed, so it is uploaded and the returned sha becomes the base. Base b1,
        /// local b1, server s3 means the file is downloaded. Base b1, local l2, server s3 means the
        /// upload carries base b1, and the server's merged result is downloaded.
        /// </summary>
        async Task ReconcileAsync(string rel, string serverSha, bool serverKnown, CancellationToken ct, bool forceUpload = false)
        {
            if (owner.Holding) return;
            bool busy;
            var local = ReadLocal(rel, out busy);
            if (busy)
            {
                QueueBusy(rel, BusyOp.Reconcile, serverSha, serverKnown, forceUpload);
                return;
            }
            // Files above 4 MB are skipped entirely, and their base stays as it was.
            if (local != null && local.Length > MaxFile) return;
            var localSha = local == null ? null : Sha(local);
            var baseSha = BaseSha(rel);

            // Both sides already match, so only the base is refreshed; this also fills in a
            // missing base copy.
            if (serverKnown && localSha == serverSha) { SetBase(rel, serverSha, local); return; }

            // Принудительная отправка: копия устройства главная, база не учитывается.
            if (forceUpload)
            {
                if (local == null) return;
                var forced = await UploadAsync(rel, local, null, null, ct).ConfigureAwait(false);
                object raw; var forcedSha = forced.TryGetValue("sha", out raw) && raw != null ? Convert.ToString(raw) : null;
                SetBase(rel, forcedSha, forcedSha == localSha ? local : null);
                return;
            }

            bool localChanged = localSha != baseSha;
            // Without a known server sha the server side counts as unchanged, so local touches can
            // only upload or do nothing.
            bool serverChanged = serverKnown && serverSha != baseSha;
            if (serverKnown && serverSha == null && baseSha == null && local != null) { localChanged = true; serverChanged = false; }

            if (!localChanged && serverChanged)
            {
                await PullAsync(rel, serverSha, ct).ConfigureAwait(false);
                return;
            }
            // Neither side moved from the base, so there is nothing to do.
            if (!localChanged) return;

            // Своя правка уходит на сервер вместе с базой; при встречной правке сервер сливает их.
            var uploaded = await UploadAsync(rel, local, baseSha, BaseData(rel), ct).ConfigureAwait(false);
            object res; var resSha = uploaded.TryGetValue("sha", out res) && res != null ? Convert.ToString(res) : null;
            object m; bool merged = uploaded.TryGetValue("merged", out m) && m is true;
            // The server stored exactly our bytes, so they become the base without a download.
            if (!merged && resSha == localSha)
            {
                SetBase(rel, resSha, local);
                return;
            }
            Interlocked.Increment(ref Merges);
            // A merged or differing result is downloaded. If the server reports no sha, PullAsync
            // deletes the local file instead.
            await PullAsync(rel, resSha, ct).ConfigureAwait(false);
        }

        /// <summary>Копия устройства главная: файл отправляется на сервер без базы, отсутствующий — удаляется там.</summary>
        async Task ClaimAsync(string rel, string serverSha, CancellationToken ct)
        {
            bool busy;
            var local = ReadLocal(rel, out busy);
            if (busy) { QueueBusy(rel, BusyOp.Claim, serverSha, true, false); return; }
            if (local != null && local.Length > MaxFile) return;
            if (local == null)
            {
                if (serverSha != null) await UploadAsync(rel, null, null, null, ct).ConfigureAwait(false);
                SetBase(rel, null, null);
                return;
            }
            var localSha = Sha(local);
            if (serverSha == localSha) { SetBase(rel, localSha, local); return; }
            var uploaded = await UploadAsync(rel, local, null, null, ct).ConfigureAwait(false);
            object raw; var resSha = uploaded.TryGetValue("sha", out raw) && raw != null ? Convert.ToString(raw) : null;
            SetBase(rel, resSha, resSha == localSha ? local : null);
        }

        /// <summary>Копия сервера главная: файл берётся с сервера, если отличается.</summary>
        async Task TakeAsync(string rel, string serverSha, CancellationToken ct)
        {
            if (serverSha == null) return;
            bool busy;
            var local = ReadLocal(rel, out busy);
            if (busy) { QueueBusy(rel, BusyOp.Take, serverSha, true, false); return; }
            if (local != null && local.Length <= MaxFile && Sha(local) == serverSha) { SetBase(rel, serverSha, local); return; }
            await PullAsync(rel, serverSha, ct, BusyOp.Take).ConfigureAwait(false);
        }

        /// <summary>
        /// A null server sha means deletion. Otherwise the file is downloaded and written through
        /// WriteLocal. The base is set from the bytes actually received, which can differ from
        /// serverSha if the server changed in between.
        /// </summary>
        async Task PullAsync(string rel, string serverSha, CancellationToken ct, BusyOp busyOp = BusyOp.Reconcile)
        {
            // A file still there after the delete (held open) keeps its base and is retried like a busy write.
            if (serverSha == null) { DeleteLocal(rel); if (File.Exists(Full(rel))) QueueBusy(rel, busyOp, null, true, false); else SetBase(rel, null, null); return; }
            var data = await DownloadAsync(rel, ct).ConfigureAwait(false);
            if (data == null) return;                                // сервер убрал файл тем временем
            // An IO or access error while writing queues a retry with the same operation kind that
            // led here, so a Take is retried as a Take.
            try { WriteLocal(rel, data); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Файл занят на устройстве — повторим позже.
                QueueBusy(rel, busyOp, serverSha, true, false);
                return;
            }
            SetBase(rel, Sha(data), data);
            Interlocked.Increment(ref Downloads);
            // Recorded after the base is set, so both the journal and the owner are told only
            // about files fully written.
            journal.Pulled(rel, DateTime.UtcNow);
            owner.OnPulled(rel);
        }

        /// <summary>
        /// Главный цикл: полная сверка папки, дальше — журнал изменений сервера (longpoll) и локальные
        /// касания. Ошибка — пауза 3…30 с и повтор.
        /// </summary>
        public async Task RunAsync(CancellationToken ct)
        {
            // Retries the ownership check every 3 seconds. Cancellation marks Prepared as canceled
            // so anyone waiting for it does not hang.
            try
            {
                while (!EnsureOwner())
                {
                    LastError = "копия прежней лицензии не отложена";
                    await Task.Delay(RetryMinMs, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                prepared.TrySetCanceled();
                return;
            }

            Directory.CreateDirectory(emailsDir);
            // State is loaded only after EnsureOwner, so a set-aside during an ownership change is
            // followed by reading the fresh pull-only state.
            LoadState();
            LastError = "";
            prepared.TrySetResult(true);
            StartWatcher();

            int delay = RetryMinMs;
            // Without an open link the loop only waits a second and checks again.
            while (!ct.IsCancellationRequested)
            {
                var link = owner.CurrentLink;
                if (link == null || !link.IsOpen) { await Task.Delay(1000, ct).ConfigureAwait(false); continue; }
                try
                {
                    // Every new or reopened link, and every journal reset, starts with a full pass
                    // before long polling resumes.
                    await FullSyncAsync(ServerId(link), link.DataSrv, ct).ConfigureAwait(false);
                    ReadyFor = link;
                    owner.OnSyncReady();
                    LastError = "";
                    delay = RetryMinMs;
                    // The inner loop ends when the link is replaced or closes; the outer loop then
                    // runs a full pass for whatever link is current.
                    while (!ct.IsCancellationRequested && owner.CurrentLink == link && link.IsOpen)
                    {
                        // The server may hold this request up to 25 seconds; it is started without
                        // awaiting so the loop below can keep working.
                        var poll = GetJsonAsync("/kgsrv/sync/changes?epoch=" + Uri.EscapeDataString(epoch) + "&cursor=" + cursor
                                                + "&wait=25&scope=" + ScopeVersion, ct);
                        // Wakes at least every 500 ms while the poll is outstanding, so local work
                        // does not wait for the server's answer.
                        while (!poll.IsCompleted && !ct.IsCancellationRequested)
                        {
                            // Пока сервер держит запрос, отправляем свои касания и отложенное.
                            await Task.WhenAny(poll, Task.Delay(500, ct)).ConfigureAwait(false);
                            await PushPendingAsync(ct).ConfigureAwait(false);
                            await FlushDeferredAsync(ct).ConfigureAwait(false);
                            await RetryBusyAsync(ct).ConfigureAwait(false);
                        }
                        // A failed poll throws here and falls to the error pause below.
                        var res = await poll.ConfigureAwait(false);
                        delay = RetryMinMs;
                        // Журнал сервера начат заново — полная сверка.
                        object resetFlag; if (res.TryGetValue("reset", out resetFlag) && resetFlag is true)
                        { epoch = Proto.Str(res, "epoch"); cursor = 0; break; }
                        await ApplyChangesAsync(res, ct).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception e)
                {
                    LastError = e.Message;
                    Log.Write("синхронизация: " + e.Message + "; повтор через " + (delay / 1000) + " с");
                    await Task.Delay(delay, ct).ConfigureAwait(false);
                    // A successful poll or full pass sets the pause back to 3 seconds.
                    delay = Math.Min(delay * 2, RetryMaxMs);
                }
            }
        }

        /// <summary>
        /// Применяет журнал файлов сервера. Файлы сверяются тем же <see cref="ReconcileAsync"/>, что и
        /// свои касания.
        /// </summary>
        async Task ApplyChangesAsync(Dictionary<string, object> res, CancellationToken ct)
        {
            // Entries whose path fails Rel are skipped. Deferred entries come back later through
            // FlushDeferredAsync, and the others are reconciled with the server sha as known.
            object files;
            if (res.TryGetValue("files", out files) && files is ArrayList list)
            {
                var now = DateTime.UtcNow;
                foreach (var item in list)
                {
                    var entry = item as Dictionary<string, object>;
                    if (entry == null) continue;
                    var rel = Proto.Str(entry, "p");
                    if (Rel(Full(rel)) == null) continue;
                    object rawSha; var serverSha = entry.TryGetValue("sha", out rawSha) && rawSha != null ? Convert.ToString(rawSha) : null;
                    if (journal.Defer(rel, serverSha, now)) continue;
                    await SafeReconcileAsync(rel, serverSha, true, ct).ConfigureAwait(false);
                }
            }
            // Epoch and cursor advance only after the whole batch. If a reconcile throws, they
            // stay put and the same batch is requested again on the next poll.
            epoch = Proto.Str(res, "epoch");
            cursor = Proto.Num(res, "seq", cursor);
            SaveState();
        }

        /// <summary>
        /// Runs each due deferred entry in order. On an exception the failing entry and everything
        /// after it go back to the journal before rethrowing.
        /// </summary>
        async Task FlushDeferredAsync(CancellationToken ct)
        {
            var due = journal.TakeDue(DateTime.UtcNow);
            for (int i = 0; i < due.Count; i++)
            {
                try { await SafeReconcileAsync(due[i].Key, due[i].Value, true, ct).ConfigureAwait(false); }
                catch (Exception)
                {
                    // Необработанный остаток возвращается в очередь.
                    journal.Requeue(due.GetRange(i, due.Count - i));
                    throw;
                }
            }
            if (due.Count > 0) SaveState();
        }

        /// <summary>Имя сервера из приветствия, иначе — хост его адреса.</summary>
        internal static string ServerId(Link link)
        {
            // Prefers "srv" from the welcome; if ServerUrl does not parse as a URI, the raw string
            // is used, and null becomes "".
            var srv = Proto.Str(link.Welcome, "srv");
            if (!string.IsNullOrEmpty(srv)) return srv;
            try { return new Uri(link.ServerUrl).Host; } catch (Exception) { return link.ServerUrl ?? ""; }
        }

        /// <summary>Сменился сервер, и данные лицензии уже на новом — копия сервера главная.</summary>
        internal static bool FollowsData(string known, string srv, string dataSrv) =>
            !string.IsNullOrEmpty(known) && known != MovingMark &&
            !string.IsNullOrEmpty(srv) && !string.Equals(known, srv, StringComparison.Ordinal) &&
            string.Equals(dataSrv ?? "", srv, StringComparison.Ordinal);

        /// <summary>
        /// Полная сверка папки устройства с папкой сервера. После смены лицензии — только загрузка;
        /// после смены сервера главной считается одна из копий.
        /// </summary>
        async Task FullSyncAsync(string srv, string dataSrv, CancellationToken ct)
        {
            // With Holding set it returns at once without error, and RunAsync goes on to mark the
            // link ready.
            if (owner.Holding) return;
            string knownSrv;
            bool pull;
            lock (stateGate) { knownSrv = syncSrv; pull = pullOnly; }
            journal.ClearDeferred();
            // Moved means not pull-only and either an unfinished move or a recorded server
            // different from the current one. A first run with no recorded server is a normal
            // pass.
            bool moved = !pull && (knownSrv == MovingMark || (!string.IsNullOrEmpty(knownSrv) && !string.Equals(knownSrv, srv, StringComparison.Ordinal)));
            bool follow = moved && FollowsData(knownSrv, srv, dataSrv);
            if (pull) Log.Write("синхронизация: лицензия на устройстве сменилась — первая сверка только скачивает данные с сервера " + srv);
            if (follow) Log.Write("синхронизация: другой сервер (" + knownSrv + " → " + srv + "), лицензия работала последней на нём — главная копия сервера, файлы только с устройства отправляю");
            else if (moved)
            {
                // Переезд отмечается до сверки, чтобы прерванный переезд продолжился.
                lock (stateGate) syncSrv = MovingMark;
                SaveState();
                Log.Write("синхронизация: другой сервер (" + (knownSrv == MovingMark ? "переезд не был закончен" : knownSrv) + " → " + srv + "), главная — копия устройства");
            }

            // An empty epoch with cursor 0 and wait 0 asks for the full current listing without
            // holding the request.
            var res = await GetJsonAsync("/kgsrv/sync/changes?epoch=&cursor=0&wait=0&scope=" + ScopeVersion, ct).ConfigureAwait(false);
            var server = new Dictionary<string, string>(StringComparer.Ordinal);
            if (res.TryGetValue("files", out var listObj) && listObj is ArrayList list)
                foreach (var item in list)
                    if (item is Dictionary<string, object> entry)
                    {
                        object rawSha;
                        // A listed entry whose sha is null stays in the map, so onList is true
                        // while onServer is null.
                        server[Proto.Str(entry, "p")] = entry.TryGetValue("sha", out rawSha) && rawSha != null ? Convert.ToString(rawSha) : null;
                    }

            // Every path on either side is visited once; local paths pass through Rel, and server
            // paths are used as listed.
            var all = new HashSet<string>(server.Keys, StringComparer.Ordinal);
            foreach (var file in LocalFiles())
            {
                var rel = Rel(file);
                if (rel != null) all.Add(rel);
            }

            int n = 0; int leftLocal = 0; Exception first = null;
            // The linked source lets the first failing file cancel the waits and calls of the
            // others; the semaphore keeps at most 8 files in flight.
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(ct))
            using (var gate = new SemaphoreSlim(SyncParallel))
            {
                var work = new List<Task>();
                foreach (var rel in all)
                {
                    // Once cancellation starts, no further files are queued, but tasks already
                    // started run to completion.
                    try { await gate.WaitAsync(stop.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                    var onServer = server.TryGetValue(rel, out var sha) ? sha : null;
                    var onList = server.ContainsKey(rel);
                    var tk = stop.Token;
                    // Mode per file: pull-only takes listed files and leaves unlisted ones alone;
                    // follow takes listed files and claims unlisted ones as new; moved claims
                    // every file; a normal pass reconciles listed files and force-uploads unlisted
                    // ones.
                    work.Add(Task.Run(async () =>
                    {
                        try
                        {
                            if (pull)
                            {
                                if (onList) await SafeAsync(rel, () => TakeAsync(rel, onServer, tk)).ConfigureAwait(false);
                                else Interlocked.Increment(ref leftLocal);
                            }
                            else if (follow)
                            {
                                if (onList) await SafeAsync(rel, () => TakeAsync(rel, onServer, tk)).ConfigureAwait(false);
                                else await SafeAsync(rel, () => ClaimAsync(rel, null, tk)).ConfigureAwait(false);
                            }
                            else if (moved)
                            {
                                await SafeAsync(rel, () => ClaimAsync(rel, onServer, tk)).ConfigureAwait(false);
                            }
                            else if (onList)
                            {
                                await SafeReconcileAsync(rel, onServer, true, tk).ConfigureAwait(false);
                            }
                            else
                            {
                                await SafeReconcileAsync(rel, null, false, tk, true).ConfigureAwait(false);
                            }
                            // Per-file errors logged by SafeAsync still count here; only errors
                            // that escape SafeAsync end the pass.
                            Interlocked.Increment(ref n);
                        }
                        catch (Exception e) { Interlocked.CompareExchange(ref first, e, null); stop.Cancel(); }
                        finally { gate.Release(); }
                    }));
                }
                await Task.WhenAll(work).ConfigureAwait(false);
            }
            // Caller cancellation takes precedence over any recorded file error.
            ct.ThrowIfCancellationRequested();
            if (first != null)
            {
                // A cancellation caused only by the internal stop becomes an IOException, so
                // RunAsync treats it as a failure and retries rather than stopping.
                if (first is OperationCanceledException) throw new IOException("сверка прервана: " + first.Message);
                // Rethrown with its original stack trace preserved.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(first).Throw();
            }
            // Reached only when every file was handled: the journal position comes from the
            // listing, the moving mark or old server is replaced by the current one, and pull-only
            // mode ends.
            epoch = Proto.Str(res, "epoch");
            cursor = Proto.Num(res, "seq", 0);
            lock (stateGate) { syncSrv = srv; pullOnly = false; }
            SaveState();
            Log.Write("синхронизация: сверено файлов " + n + ", скачано " + Downloads + ", отправлено " + Uploads +
                      (pull ? " (только загрузка; файлов только на устройстве " + leftLocal + " — не отправлены)" : ""));
        }

        void StartWatcher()
        {
            try
            {
                // Watches the whole data directory; Note filters paths through Rel, and the larger
                // buffer lowers the chance of lost events during bursts.
                watcher = new FileSystemWatcher(dataDir)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 65536,
                };
                // Переименование — касание обоих путей: новый появится, у старого сверка увидит исчезновение.
                FileSystemEventHandler handler = (s, e) => Note(e.FullPath);
                watcher.Changed += handler; watcher.Created += handler; watcher.Deleted += handler;
                watcher.Renamed += (s, e) => { Note(e.FullPath); Note(e.OldFullPath); };
                // Errors, including a buffer overflow, are only logged; changes missed this way
                // are picked up by the next full pass.
                watcher.Error += (s, e) => Log.Write("синхронизация: наблюдение за папкой: " + e.GetException()?.Message);
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception e) { Log.Write("синхронизация: наблюдение не запущено: " + e.Message); }
        }

        /// <summary>Сбрасывает накопленные локальные касания.</summary>
        public void DropPending()
        {
            pending.Clear();
        }

        /// <summary>
        /// Each touch resets the path's timestamp, so a file written repeatedly is pushed only
        /// after 500 ms without new events.
        /// </summary>
        void Note(string full)
        {
            if (owner.Holding) return;
            // Events on directories are ignored; if the check itself fails, the path still goes on
            // through Rel.
            try { if (Directory.Exists(full)) return; } catch (Exception) { }
            var rel = Rel(full);
            if (rel != null) pending[rel] = DateTime.UtcNow;
        }

        Task SafeReconcileAsync(string rel, string serverSha, bool serverKnown, CancellationToken ct, bool forceUpload = false)
            => SafeAsync(rel, () => ReconcileAsync(rel, serverSha, serverKnown, ct, forceUpload));

        /// <summary>Ошибка одного файла пишется в журнал; отмена, сбой связи и ошибки сервера 5xx прерывают проход.</summary>
        async Task SafeAsync(string rel, Func<Task> op)
        {
            try { await op().ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (HttpRequestException) { throw; }
            catch (Exception e) when (!(e is IOException) || !e.Message.StartsWith("HTTP 5", StringComparison.Ordinal))
            {
                Log.Write("синхронизация: " + rel + ": " + e.Message);
            }
        }

        /// <summary>
        /// Takes touches quiet for at least 500 ms. For each it reads the file; if the hash differs
        /// from the base, it reconciles with the server sha marked unknown, which leads to an
        /// upload or a local deletion request.
        /// </summary>
        async Task PushPendingAsync(CancellationToken ct)
        {
            if (owner.Holding) return;
            var now = DateTime.UtcNow;
            var quiet = now.AddMilliseconds(-500);
            foreach (var kv in pending.ToArray())
                if (kv.Value <= quiet)
                {
                    pending.TryRemove(kv.Key, out var _);
                    var rel = kv.Key;
                    bool busy; var data = ReadLocal(rel, out busy);
                    // The base sha is passed as the server sha with serverKnown false, so the
                    // retry can upload but never download.
                    if (busy) { QueueBusy(rel, BusyOp.Reconcile, BaseSha(rel), false, false); continue; }
                    var sha = data == null ? "" : Sha(data);
                    // Matching our recorded hash means the event came from WriteLocal or
                    // DeleteLocal.
                    if (writtenByUs.TryGetValue(rel, out var mine) && mine == sha) continue;   // своя запись
                    // Any other content is the user's, so a later return to our bytes is theirs too.
                    writtenByUs.TryRemove(rel, out _);
                    var baseSha = BaseSha(rel);
                    // An absent file ("") maps to null so it equals a missing base; a file deleted
                    // locally with no base produces no request.
                    if ((sha == "" ? null : sha) != baseSha)
                        await SafeReconcileAsync(rel, baseSha, false, ct).ConfigureAwait(false);
                }
            SaveState();
        }

        /// <summary>
        /// A snapshot for reporting; counters and fields are read directly as they stand at the
        /// moment of the call.
        /// </summary>
        public Dictionary<string, object> Stats()
        {
            return new Dictionary<string, object>
            {
                ["files"] = bases.Count, ["downloads"] = Downloads, ["uploads"] = Uploads,
                ["merges"] = Merges, ["pending"] = pending.Count, ["epoch"] = epoch, ["cursor"] = cursor,
                ["srv"] = syncSrv, ["error"] = LastError, ["deferred"] = journal.DeferredCount,
                ["deferred_total"] = journal.DeferredTotal, ["state_writes"] = StateWrites,
                ["busy"] = busy.Count, ["pull"] = pullOnly,
            };
        }

        /// <summary>
        /// Paths ending in any of these, case-insensitively, never sync, which also keeps our own
        /// lock and temporary files out.
        /// </summary>
        static readonly string[] ExcludeSuffixes = { ".lock", ".tmp", ".log", ".bak", ".partial", ".swp" };
        // Сопровождаемые подпапки.
        static readonly string[] ScopeDirs = new[] { "emails/", "sessions/", "stats/", "claims/" };
        // Сопровождаемые отдельные файлы.
        static readonly HashSet<string> ScopeFiles = new HashSet<string>(StringComparer.Ordinal)
        {
            "runtime/daily_once.json", "runtime/lava_cave_join.json", "frost_giant_hp.json",
            "frost_giant_spots.json", "haka_spots.json", "kvk_quests_mode.json",
        };

        /// <summary>
        /// Immutable retry record; With copies everything and changes only the due time, which is
        /// how QueueBusy keeps a stronger pending operation.
        /// </summary>
        sealed class BusyRetry
        {
            public readonly BusyOp Op;
            public readonly string ServerSha;
            public readonly bool ServerKnown;
            public readonly bool ForceUpload;
            public readonly DateTime Due;

            public BusyRetry(BusyOp op, string serverSha, bool serverKnown, bool forceUpload, DateTime due)
            {
                Op = op;
                ServerSha = serverSha;
                ServerKnown = serverKnown;
                ForceUpload = forceUpload;
                Due = due;
            }

            public BusyRetry With(DateTime due) => new BusyRetry(Op, ServerSha, ServerKnown, ForceUpload, due);
        }

        /// <summary>
        /// Wraps the byte lock from Lock; Interlocked.Exchange lets Dispose run more than once
        /// while unlocking and closing the stream only once.
        /// </summary>
        sealed class LockHandle : IDisposable
        {
            FileStream fs;

            public LockHandle(FileStream fs)
            {
                this.fs = fs;
            }

            public void Dispose()
            {
                var stream = Interlocked.Exchange(ref fs, null);
                if (stream == null) return;
                try { stream.Unlock(0, 1); } catch (Exception) { }
                stream.Dispose();
            }
        }

        /// <summary>
        /// Strength order used by QueueBusy: Claim over Take over Reconcile; the numeric values are
        /// not used for that comparison.
        /// </summary>
        enum BusyOp
        {
            Reconcile = 0,
            Claim = 1,
            Take = 2,
        }
    }
}
