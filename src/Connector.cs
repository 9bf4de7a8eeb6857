using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaVex
{
    /// <summary>
    /// Коннектор целиком: настройки из окружения, одна связь с выбранным сервером (выбор, вход,
    /// сторож, переподключение), локальный API, сверка папки данных и переезд перед финалом.
    /// </summary>
    internal sealed class Connector : Top1Move.IHost
    {
        // Адреса из самопроверок; в работе список задаёт QUAVOTRA_SERVERS.
        const string DefaultServers = "wss://relay.example/v1/link,wss://eu.relay.example/v1/link";
        const int DefaultApiPort = 30380;
        // Связь без единого пинга сервера, которая живёт и молчит дольше этого, замёрзла.
        static readonly TimeSpan FrozenLife = TimeSpan.FromSeconds(25), FrozenSilence = TimeSpan.FromSeconds(20);
        // Связь не короче этого — долгая: снимает отметки сервера.
        static readonly TimeSpan LongLife = TimeSpan.FromSeconds(60);
        // Сколько держатся отметки и сколько концов подряд их ставят.
        static readonly TimeSpan MarkFor = TimeSpan.FromMinutes(10);
        const int FrozenToBad = 2, ShortToBad = 3;
        // Замер годится для выбора без нового десять минут.
        const long QuickMs = 10 * 60 * 1000;
        static readonly TimeSpan DialTimeout = TimeSpan.FromSeconds(15), ProbeTimeout = TimeSpan.FromSeconds(5);

        readonly List<string> urls;
        readonly string account, hwid, secret, version;
        readonly int apiPort;
        readonly bool keyOn;
        readonly DenyBackoff deny;
        readonly LocalApi api;
        readonly FileSync sync;
        readonly Top1Move top1;
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        readonly object gate = new object();
        readonly Dictionary<string, Life> lives = new Dictionary<string, Life>(StringComparer.Ordinal);
        readonly Dictionary<string, Probe> probes = new Dictionary<string, Probe>(StringComparer.Ordinal);
        QuavotraDevice.DeviceKey key;
        volatile Link current;
        volatile bool stopping;
        TaskCompletionSource<bool> wake = new TaskCompletionSource<bool>();
        // Под gate: закреплённый адрес, последний, замёрзший последним, куда переехать.
        string pin, last, frozenLast, moveTo;
        long measuredAtMs;
        bool measureComplete, measureFailed, remeasure;

        public string DataDir { get; }
        public string State { get; private set; } = "starting";
        public string DenyCode { get; private set; } = "";
        public Link CurrentLink { get { return current; } }
        public bool Holding { get { return stopping; } }
        public bool SyncReady { get { var l = current; return l != null && sync.ReadyFor == l; } }
        public DateTime UtcNow { get { return DateTime.UtcNow; } }
        public int ServerCount { get { return urls.Count; } }

        public string OfflineText
        {
            get
            {
                if (State == "denied") return "Сервер отказал во входе" + (DenyCode.Length > 0 ? " (" + DenyCode + ")" : "") + " — повторю позже";
                if (State == "connecting") return "Подключаюсь к серверу…";
                return "Нет связи с сервером";
            }
        }

        public Connector()
        {
            DataDir = Setting("QUAVOTRA_DATA_DIR", Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavoTra", "data"));
            urls = Setting("QUAVOTRA_SERVERS", DefaultServers)
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();
            account = Setting("QUAVOTRA_ACCOUNT", "");
            hwid = Setting("QUAVOTRA_HWID", Environment.MachineName);
            apiPort = int.TryParse(Setting("QUAVOTRA_API_PORT", ""), out int port) && port > 0 && port < 65536 ? port : DefaultApiPort;
            secret = Setting("QUAVOTRA_LOCAL_SECRET", "");
            if (secret.Length == 0)
            {
                var b = new byte[16];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
                secret = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
            }
            keyOn = !string.Equals(Setting("QUAVOTRA_DEVICE_KEY", "on"), "off", StringComparison.OrdinalIgnoreCase);
            deny = new DenyBackoff(DenyBackoff.ParseSteps(Setting("QUAVOTRA_DENY_STEPS", "")));
            version = typeof(Connector).Assembly.GetName().Version.ToString(3);
            api = new LocalApi(this);
            sync = new FileSync(this, DataDir, apiPort, secret, account);
            top1 = new Top1Move(this);
        }

        static string Setting(string name, string dflt)
        {
            var v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(v) ? dflt : v.Trim();
        }

        static long NowMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        // --- Правила выбора сервера и жизни связи ---------------------------------------

        /// <summary>Ключ сервера: его имя srv, иначе host:port адреса.</summary>
        public static List<string> KeysOf(IList<string> urls, IList<string> srvs)
        {
            var keys = new List<string>();
            for (int i = 0; i < urls.Count; i++)
            {
                string srv = srvs != null && i < srvs.Count ? srvs[i] : null;
                keys.Add(!string.IsNullOrEmpty(srv) ? srv : HostPort(urls[i]));
            }
            return keys;
        }

        static string HostPort(string url)
        {
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out Uri u)) return url ?? "";
            int port = u.Port > 0 ? u.Port : (u.Scheme == "wss" || u.Scheme == "https" ? 443 : 80);
            return u.Host + ":" + port;
        }

        /// <summary>Какой сервер назван выбором (ключом или host:port); -1 — автоматически.</summary>
        public static int PrefIndex(string pref, IList<string> keys, IList<string> urlKeys)
        {
            pref = (pref ?? "").Trim();
            if (pref.Length == 0 || string.Equals(pref, "auto", StringComparison.OrdinalIgnoreCase)) return -1;
            for (int i = 0; i < keys.Count; i++)
                if (string.Equals(keys[i], pref, StringComparison.OrdinalIgnoreCase)
                    || (urlKeys != null && i < urlKeys.Count && string.Equals(urlKeys[i], pref, StringComparison.OrdinalIgnoreCase)))
                    return i;
            return -1;
        }

        public static string ChooseServer(IList<(string url, double ms, bool bad)> servers, string last)
        {
            return ChooseAuto(servers, last, null);
        }

        /// <summary>
        /// Держится последнего, пока он отвечает и не плох; плохие и молчащие пропускает; замёрзший
        /// последним — только если отвечает он один. Когда плохи все отвечающие — быстрейший не из
        /// frozenBad, иначе быстрейший вообще.
        /// </summary>
        public static string ChooseAuto(IList<(string url, double ms, bool bad)> servers, string last,
            string frozenLast, IList<string> frozenBad = null)
        {
            var answer = servers.Where(s => s.ms != double.MaxValue).OrderBy(s => s.ms).ToList();
            if (answer.Count == 0) return null;
            var good = answer.Where(s => !s.bad).ToList();
            if (good.Count > 0)
            {
                if (last != null && last != frozenLast && good.Any(s => s.url == last)) return last;
                var other = good.Where(s => s.url != frozenLast).ToList();
                return other.Count > 0 ? other[0].url : frozenLast;
            }
            var notFrozen = answer.Where(s => frozenBad == null || !frozenBad.Contains(s.url)).ToList();
            return notFrozen.Count > 0 ? notFrozen[0].url : answer[0].url;
        }

        /// <summary>Связь замёрзла: пинга от сервера не было, а живёт и молчит она давно.</summary>
        public static bool IsFrozen(TimeSpan life, TimeSpan silence, int pingsReceived)
        {
            return pingsReceived == 0 && life >= FrozenLife && silence >= FrozenSilence;
        }

        sealed class Life
        {
            public int Frozen, Short;
            public DateTime Last, BadUntil, FrozenBadUntil;
        }

        /// <summary>
        /// Отмечает, как кончилась связь с url: повторные замерзания (и зависший вход, life 0)
        /// делают сервер плохим и замёрзшим, повторные короткие жизни — плохим; долгая жизнь снимает
        /// обе отметки. Возвращает, плох ли сервер теперь.
        /// </summary>
        public bool NoteLife(string url, TimeSpan life, DateTime now, bool frozen, out int frozenSeen)
        {
            lock (gate)
            {
                if (!lives.TryGetValue(url, out Life m)) lives[url] = m = new Life();
                // Старые концы за окном отметки уже не считаются.
                if (now - m.Last > MarkFor) { m.Frozen = 0; m.Short = 0; }
                m.Last = now;
                if (!frozen && life >= LongLife)
                {
                    m.Frozen = 0; m.Short = 0;
                    m.BadUntil = m.FrozenBadUntil = DateTime.MinValue;
                }
                else if (frozen) m.Frozen++;
                else m.Short++;
                if (m.Frozen >= FrozenToBad) m.BadUntil = m.FrozenBadUntil = now + MarkFor;
                if (m.Short >= ShortToBad) m.BadUntil = now + MarkFor;
                frozenSeen = m.Frozen;
                return m.BadUntil > now;
            }
        }

        public bool BadNow(string url)
        {
            lock (gate) return lives.TryGetValue(url, out Life m) && m.BadUntil > DateTime.UtcNow;
        }

        public bool FrozenBadNow(string url)
        {
            lock (gate) return lives.TryGetValue(url, out Life m) && m.FrozenBadUntil > DateTime.UtcNow;
        }

        /// <summary>Прошлый замер годится без нового: удачный, полный, не старше десяти минут.</summary>
        public static bool QuickPickOk(bool failed, bool remeasure, long lastMeasuredMs, long nowMs, bool complete)
        {
            return !failed && !remeasure && complete && lastMeasuredMs > 0 && nowMs - lastMeasuredMs <= QuickMs;
        }

        /// <summary>Закреплённый адрес, пока он не замёрз; иначе null (автоматически).</summary>
        public static string PinUnlessFrozen(string pin, IList<string> frozenBad)
        {
            return pin != null && frozenBad != null && frozenBad.Contains(pin) ? null : pin;
        }

        // --- Работа ---------------------------------------------------------------------

        public async Task RunAsync()
        {
            Log.Write("запуск " + version + ": серверы " + string.Join(", ", urls) + "; данные " + DataDir + "; локальный API 127.0.0.1:" + apiPort);
            if (keyOn)
            {
                key = QuavotraDevice.DeviceKey.OpenOrCreate(out string why);
                Log.Write(key != null ? "ключ устройства " + key.Kid : "ключ устройства не открылся: " + why + " — вход без ключа");
            }
            api.Start(apiPort);
            Task syncTask = sync.RunAsync(stop.Token);
            try
            {
                await LinkLoopAsync().ConfigureAwait(false);
            }
            finally
            {
                stopping = true;
                api.Stop();
                try { await syncTask.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (Exception e) { Log.Write("синхронизация остановлена с ошибкой: " + e.Message); }
                key?.Dispose();
                Log.Write("остановлен");
            }
        }

        public void Stop()
        {
            if (stopping) return;
            stopping = true;
            Log.Write("остановка…");
            stop.Cancel();
            Wake();
            current?.CloseAsync();
        }

        Dictionary<string, object> Hello()
        {
            var h = new Dictionary<string, object> { ["account_id"] = account, ["hwid"] = hwid, ["version"] = version };
            if (key != null) { h["kid"] = key.Kid; h["pub"] = key.PublicBase64; }
            return h;
        }

        async Task LinkLoopAsync()
        {
            while (!stopping)
            {
                string url = await PickAsync().ConfigureAwait(false);
                if (stopping) break;
                if (url == null)
                {
                    State = "offline";
                    Log.Write("ни один сервер не ответил — повторю через 5 с");
                    await PauseAsync(5000).ConfigureAwait(false);
                    continue;
                }
                State = "connecting";
                Link link;
                try
                {
                    link = await Link.ConnectAsync(url, Hello(), DialTimeout, key, null, stop.Token).ConfigureAwait(false);
                }
                catch (LinkDeniedException d)
                {
                    int wait = deny.Next(d.Code, d.RetryMs);
                    DenyCode = d.Code ?? "";
                    State = "denied";
                    Log.Write("сервер " + url + " отказал во входе: " + d.Code + " (" + d.Message + "); новая попытка через " + wait / 1000 + " с");
                    await PauseAsync(wait).ConfigureAwait(false);
                    continue;
                }
                catch (LinkStalledException e) when (!stopping)
                {
                    bool bad = NoteLife(url, TimeSpan.Zero, DateTime.UtcNow, true, out int seen);
                    lock (gate) { frozenLast = url; remeasure = true; }
                    State = "offline";
                    Log.Write("вход на " + url + " завис: " + e.Message + " (раз " + seen + (bad ? ", сервер отмечен как ненадёжный" : "") + ")");
                    continue;
                }
                catch (Exception e) when (!stopping)
                {
                    lock (gate) remeasure = true;
                    State = "offline";
                    Log.Write("нет связи с " + url + ": " + e.Message + " — повторю через 3 с");
                    await PauseAsync(3000).ConfigureAwait(false);
                    continue;
                }
                catch (Exception) { break; }

                link.DataSrv = Proto.Str(link.Welcome, "data_srv");
                deny.Reset();
                DenyCode = "";
                lock (gate) last = url;
                current = link;
                State = "linked";
                Log.Write("связь с " + url + " (srv " + FileSync.ServerId(link) + (link.DeviceKeyConfirmed ? ", ключ устройства подтверждён" : "") + ")");
                bool frozen = await WatchAsync(link).ConfigureAwait(false);
                current = null;
                if (stopping) break;
                State = "offline";
                TimeSpan life = DateTime.UtcNow - link.WelcomeAt;
                bool moving;
                lock (gate) moving = moveTo != null;
                // Закрытая ради переезда связь о сервере ничего не говорит.
                int frozenSeen = 0;
                bool isBad = !moving && NoteLife(url, life, DateTime.UtcNow, frozen, out frozenSeen);
                lock (gate)
                {
                    if (frozen) frozenLast = url;
                    else if (life >= LongLife) frozenLast = null;
                    if (frozen || isBad) remeasure = true;
                }
                Log.Write("связь с " + url + " закрыта через " + (int)life.TotalSeconds + " с"
                          + (frozen ? ": замёрзла (раз " + frozenSeen + ")" : "")
                          + (isBad ? "; сервер отмечен как ненадёжный" : ""));
                if (!moving) await PauseAsync(1000).ConfigureAwait(false);
            }
        }

        /// <summary>Держит связь, пока она жива; true — рвёт замёрзшую.</summary>
        async Task<bool> WatchAsync(Link link)
        {
            Task run = link.RunAsync();
            while (!run.IsCompleted)
            {
                await Task.WhenAny(run, Task.Delay(1000)).ConfigureAwait(false);
                // Закрытая связь (переезд, остановка) кончена, даже если приём ещё не вернулся.
                if (run.IsCompleted || !link.IsOpen) break;
                var now = DateTime.UtcNow;
                if (IsFrozen(now - link.WelcomeAt, now - link.LastRx, link.PingsReceived))
                {
                    Log.Write("связь с " + link.ServerUrl + " замёрзла: от сервера ни пинга, молчит " + (int)(now - link.LastRx).TotalSeconds + " с — рву");
                    link.Shutdown("frozen");
                    return true;
                }
            }
            return false;
        }

        /// <summary>Куда подключаться: переезд, закреплённый сервер, иначе автоматический выбор.</summary>
        async Task<string> PickAsync()
        {
            bool quick;
            lock (gate)
            {
                // Переезд берётся один раз: не вышел — дальше обычный выбор.
                if (moveTo != null) { string m = moveTo; moveTo = null; return m; }
                string pinned = PinUnlessFrozen(pin, FrozenBad());
                if (pinned != null) return pinned;
                quick = QuickPickOk(measureFailed, remeasure, measuredAtMs, NowMs(), measureComplete);
            }
            if (!quick) await MeasureAllAsync().ConfigureAwait(false);
            lock (gate) return ChooseAuto(Rows(), last, frozenLast, FrozenBad());
        }

        List<string> FrozenBad() { return urls.Where(FrozenBadNow).ToList(); }

        List<(string url, double ms, bool bad)> Rows()
        {
            return urls.Select(u => probes.TryGetValue(u, out Probe p)
                ? (u, p.Ms, p.Busy || BadNow(u)) : (u, double.MaxValue, BadNow(u))).ToList();
        }

        List<string> Keys()
        {
            lock (gate) return KeysOf(urls, urls.Select(u => probes.TryGetValue(u, out Probe p) ? p.Srv : null).ToList());
        }

        void Wake()
        {
            lock (gate) wake.TrySetResult(true);
        }

        /// <summary>Пауза, которую обрывают остановка, досрочная попытка и переезд.</summary>
        async Task PauseAsync(int ms)
        {
            Task woken;
            lock (gate)
            {
                if (wake.Task.IsCompleted) wake = new TaskCompletionSource<bool>();
                woken = wake.Task;
            }
            await Task.WhenAny(Task.Delay(ms, stop.Token), woken).ConfigureAwait(false);
        }

        /// <summary>Пользователь что-то сделал: после отказа — одна досрочная попытка.</summary>
        public void UserAction()
        {
            if (State == "denied" && deny.TryPoke(NowMs()))
            {
                Log.Write("действие пользователя — пробую войти раньше");
                Wake();
            }
        }

        public bool LocalSecretOk(string given)
        {
            return !string.IsNullOrEmpty(given) && string.Equals(given, secret, StringComparison.Ordinal);
        }

        // --- Замер ----------------------------------------------------------------------

        sealed class Probe
        {
            public readonly double Ms;
            public readonly bool Busy;
            public readonly string Srv;
            public Probe(double ms, bool busy, string srv) { Ms = ms; Busy = busy; Srv = srv; }
        }

        /// <summary>Все серверы сразу: короткий вход, время до ответа, занятость и имя srv.</summary>
        public async Task MeasureAllAsync()
        {
            var done = await Task.WhenAll(urls.Select(ProbeAsync)).ConfigureAwait(false);
            lock (gate)
            {
                for (int i = 0; i < urls.Count; i++)
                {
                    // Имя сервера помнится и тогда, когда он на этот раз не ответил.
                    string srv = done[i].Srv ?? (probes.TryGetValue(urls[i], out Probe was) ? was.Srv : null);
                    probes[urls[i]] = new Probe(done[i].Ms, done[i].Busy, srv);
                }
                measuredAtMs = NowMs();
                measureComplete = !stop.IsCancellationRequested;
                measureFailed = done.All(p => p.Ms == double.MaxValue);
                remeasure = false;
            }
            Log.Write("замер: " + string.Join(", ", urls.Select((u, i) => u + " " + (done[i].Ms == double.MaxValue ? "нет ответа" : (int)done[i].Ms + " мс") + (done[i].Busy ? " (занят)" : ""))));
        }

        async Task<Probe> ProbeAsync(string url)
        {
            var watch = Stopwatch.StartNew();
            try
            {
                var l = await Link.ConnectAsync(url, Hello(), ProbeTimeout, key, null, stop.Token).ConfigureAwait(false);
                double ms = watch.Elapsed.TotalMilliseconds;
                await l.CloseAsync().ConfigureAwait(false);
                return new Probe(ms, false, Proto.Str(l.Welcome, "srv"));
            }
            catch (LinkDeniedException d) { return new Probe(watch.Elapsed.TotalMilliseconds, d.Code == "busy", null); }
            catch (Exception) { return new Probe(double.MaxValue, false, null); }
        }

        // --- Локальный API --------------------------------------------------------------

        /// <summary>"auto" или ключ сервера: закрепляет его и переводит связь; иначе false.</summary>
        public bool SetPref(string pref)
        {
            if (string.Equals((pref ?? "").Trim(), "auto", StringComparison.OrdinalIgnoreCase))
            {
                lock (gate) { pin = null; remeasure = true; }
                Log.Write("выбор сервера: автоматически");
                return true;
            }
            var keys = Keys();
            int i = PrefIndex(pref, keys, KeysOf(urls, null));
            if (i < 0) return false;
            lock (gate) pin = urls[i];
            Log.Write("выбор сервера: " + keys[i] + " (" + urls[i] + ")");
            var cur = current;
            if (cur == null || cur.ServerUrl != urls[i]) MoveTo(urls[i], cur?.ServerUrl);
            return true;
        }

        public string HealthJson()
        {
            var cur = current;
            return Proto.ToJson(new Dictionary<string, object>
            {
                ["ok"] = cur != null && cur.IsOpen, ["state"] = State, ["deny_code"] = DenyCode,
                ["server"] = cur?.ServerUrl, ["sync_ready"] = SyncReady, ["version"] = version,
                ["sync"] = sync.Stats(), ["api"] = api.Counts(),
            });
        }

        public string LinkJson()
        {
            var cur = current;
            var d = new Dictionary<string, object> { ["state"] = State, ["deny_code"] = DenyCode, ["kid"] = key?.Kid };
            if (cur != null)
            {
                var now = DateTime.UtcNow;
                d["url"] = cur.ServerUrl; d["srv"] = FileSync.ServerId(cur); d["data_srv"] = cur.DataSrv;
                d["open"] = cur.IsOpen; d["device_key"] = cur.DeviceKeyConfirmed; d["pipeline"] = cur.PipelineApi;
                d["life_s"] = (int)(now - cur.WelcomeAt).TotalSeconds; d["silence_s"] = (int)(now - cur.LastRx).TotalSeconds;
                d["pings"] = cur.PingsReceived; d["channels"] = cur.ChannelCount;
                d["game_opens"] = cur.GameOpens; d["game_bytes"] = Interlocked.Read(ref cur.GameBytes);
            }
            return Proto.ToJson(d);
        }

        public string ServersJson()
        {
            var keys = Keys();
            var cur = current;
            var list = new List<object>();
            string pinned;
            long at;
            lock (gate)
            {
                pinned = pin; at = measuredAtMs;
                for (int i = 0; i < urls.Count; i++)
                {
                    probes.TryGetValue(urls[i], out Probe p);
                    list.Add(new Dictionary<string, object>
                    {
                        ["key"] = keys[i], ["url"] = urls[i],
                        ["ms"] = p == null || p.Ms == double.MaxValue ? (object)null : Math.Round(p.Ms, 1),
                        ["busy"] = p != null && p.Busy, ["bad"] = BadNow(urls[i]), ["frozen_bad"] = FrozenBadNow(urls[i]),
                        ["current"] = cur != null && cur.ServerUrl == urls[i],
                    });
                }
            }
            return Proto.ToJson(new Dictionary<string, object>
            {
                ["servers"] = list, ["current"] = cur?.ServerUrl,
                ["pref"] = pinned == null ? "auto" : keys[urls.IndexOf(pinned)], ["measured_at"] = at,
            });
        }

        // --- Сверка и переезд перед финалом -----------------------------------------------

        public void OnSyncReady() { top1.NoteAll(); }

        public void OnPulled(string rel) { top1.Note(rel); }

        public string ReadyServer()
        {
            var cur = current;
            return cur != null && cur.IsOpen ? cur.ServerUrl : null;
        }

        public string PinnedKey()
        {
            string p;
            lock (gate) p = pin;
            return p == null ? null : Keys()[urls.IndexOf(p)];
        }

        public async Task<List<Top1Move.Row>> MeasureAsync()
        {
            await MeasureAllAsync().ConfigureAwait(false);
            var keys = Keys();
            lock (gate) return Rows().Select((r, i) => new Top1Move.Row(r.url, keys[i], r.ms, r.bad)).ToList();
        }

        /// <summary>Переподключает связь на url.</summary>
        public void MoveTo(string url, string from)
        {
            lock (gate) moveTo = url;
            Log.Write("переезд: " + (from ?? "нет связи") + " → " + url);
            Wake();
            current?.CloseAsync();
        }

        public void Write(string text) { Log.Write(text); }
    }
}
