/*
 * Keeps one WebSocket link to the server and multiplexes numbered channels over it. ConnectAsync
 * runs the handshake under one timeout: HELLO, then an optional device-key challenge answered with
 * a signed proof, then either DENY (thrown as LinkDeniedException) or WELCOME, which is stored in
 * Welcome. After that, RunAsync reads one message at a time and routes it by channel id through
 * the shared chans map to Channel objects, which come from server OPEN requests or from
 * OpenApiAsync. All outgoing frames go one at a time through sendLock. Shutdown, which runs when
 * RunAsync ends, aborts every channel, cancels pending I/O and drops the socket.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace TorvaVex {
    /// <summary>
    /// Raised by ConnectAsync only when its own timeout expired, not when the caller cancelled.
    /// Because it derives from IOException, handlers for IOException also catch it.
    /// </summary>
    internal sealed class LinkStalledException : IOException {
        public LinkStalledException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Соединение коннектора с сервером: канал управления и
    /// мультиплексированные канальные потоки.</summary>
    internal sealed class Link {
        /// <summary>
        /// Every message's payload starts this many bytes in.
        /// </summary>
        private const int HDR = 5;

        private readonly ClientWebSocket ws;
        /// <summary>
        /// Serialises frames, because ClientWebSocket allows only one send in flight at a time.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Holds both server-opened game channels and device-opened API channels, whose ids have
        /// DeviceChanBit set. RunAsync looks up incoming messages here.
        /// </summary>
        private readonly ConcurrentDictionary<uint, Channel> chans = new ConcurrentDictionary<uint, Channel>();
        /// <summary>
        /// Cancelled by Shutdown. This ends a pending receive in RunAsync and any send waiting on
        /// the socket.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private int nextApi;
        /// <summary>
        /// Set to true only in Shutdown. The public send methods check it and fail at once instead
        /// of touching a dead socket.
        /// </summary>
        private volatile bool closed;
        private Action<Dictionary<string, object>> onNotice;
        private int pingsIn;
        /// <summary>
        /// Payload bytes of DATA messages handed to known channels. It is changed with Interlocked,
        /// so read it the same way.
        /// </summary>
        public long GameBytes;
        public int GameOpens;

        /// <summary>
        /// Stays empty until the handshake gets WELCOME, so HasFeature returns false before that.
        /// </summary>
        public Dictionary<string, object> Welcome { get; private set; } = new Dictionary<string, object>();
        public string DataSrv { get; set; } = "";
        public DateTime ConnectedAt { get; } = DateTime.UtcNow;
        /// <summary>
        /// Updated on every received fragment, including Close frames and skipped text messages.
        /// </summary>
        public DateTime LastRx { get; private set; } = DateTime.UtcNow;
        public DateTime WelcomeAt { get; private set; } = DateTime.UtcNow;
        public string ServerUrl { get; }
        public string CloseReason { get; private set; } = "";
        public bool IsOpen { get { return !closed && ws.State == WebSocketState.Open; } }
        public int PingsReceived { get { return Volatile.Read(ref pingsIn); } }
        public bool PipelineApi { get { return HasFeature("api_pipeline"); } }
        public bool DeviceKeyConfirmed { get { return HasFeature("device_key"); } }

        /// <summary>
        /// "features" must be an enumerable other than a string, because a string would enumerate
        /// its characters. Elements that are not strings never match, and matching is exact and
        /// case-sensitive.
        /// </summary>
        private bool HasFeature(string name) {
            object f;
            if (Welcome.TryGetValue("features", out f) && f is System.Collections.IEnumerable list
                && !(f is string)) {
                foreach (object o in list)
                    if (o as string == name) return true;
            }
            return false;
        }

        /// <summary>
        /// One buffer reused for every message. Data returned by ReceiveMessageAsync is valid only
        /// until the next receive, so RunAsync copies payloads out before looping.
        /// </summary>
        private byte[] rx = new byte[64 * 1024];

        private Link(ClientWebSocket ws, string url) { this.ws = ws; ServerUrl = url; }

        /// <summary>
        /// The timeout covers the whole handshake (socket connect, HELLO, challenge and WELCOME),
        /// not only the TCP connect.
        /// </summary>
        public static async Task<Link> ConnectAsync(string url, Dictionary<string, object> hello,
                TimeSpan timeout, QuavotraDevice.DeviceKey key = null,
                Action<Dictionary<string, object>> onNotice = null,
                CancellationToken cancel = default(CancellationToken)) {
            ClientWebSocket ws = new ClientWebSocket();
            // The linked source trips on caller cancellation or on the timeout, and the catch
            // below uses it to tell the two apart.
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                cts.CancelAfter(timeout);
                try {
                    return await ConnectCoreAsync(ws, url, hello, key, onNotice, cts.Token).ConfigureAwait(false);
                } catch (Exception e) {
                    try { ws.Abort(); ws.Dispose(); } catch (Exception) { }
                    // Only a timeout becomes LinkStalledException, with the message rounded down
                    // to seconds: 30.7 s gives "30 с". A denial and a caller cancel are rethrown
                    // unchanged.
                    if (!cancel.IsCancellationRequested && cts.IsCancellationRequested
                            && !(e is LinkDeniedException))
                        throw new LinkStalledException(
                            "сервер не ответил за " + (int)timeout.TotalSeconds + " с", e);
                    throw;
                }
            }
        }

        private static async Task<Link> ConnectCoreAsync(ClientWebSocket ws, string url,
                Dictionary<string, object> hello, QuavotraDevice.DeviceKey key, Action<Dictionary<string, object>> onNotice,
                CancellationToken token) {
            // Makes the WebSocket layer send keep-alives every 20 s, separate from the protocol's
            // own PING/PONG.
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            // Маркер клиента: по нему сервер отличает сборку коннектора
            ws.Options.SetRequestHeader("X-QuavoTra-Client", "connector/1 windows");
            await ws.ConnectAsync(new Uri(url), token).ConfigureAwait(false);
            Link link = new Link(ws, url) { onNotice = onNotice };
            // HELLO and the proof go on channel 0, the control channel.
            await link.SendAsync(Proto.PackJson(Proto.Hello, 0, hello)).ConfigureAwait(false);
            var (buf, len) = await link.ReceiveMessageAsync(token).ConfigureAwait(false);
            if (buf == null) throw new IOException("сервер закрыл соединение");
            byte type; uint chan;
            Proto.Unpack(buf, len, out type, out chan);
            // Every message is HDR header bytes followed by JSON, so parsing starts at offset HDR.
            var info = Proto.ParseJson(buf, HDR, len - HDR);
            // Сервер может до WELCOME прислать вызов ключа устройства:
            // отвечаем подписью и ждём следующее сообщение.
            if (type == Proto.Challenge) {
                if (key == null) {
                    // Вызов без ключа — доказать вход нечем: рвём, а не зависаем.
                    link.Shutdown("");
                    throw new IOException("сервер прислал вызов ключа, а ключа устройства нет");
                }
                string nonce = Proto.Str(info, "nonce");
                // The signed text binds the nonce to the account, hwid, server host and key id. A
                // proof made for one server or account does not fit another.
                string sig = key.Sign(QuavotraDevice.DeviceKey.LinkMessage(nonce,
                    Proto.Str(hello, "account_id"), Proto.Str(hello, "hwid"),
                    QuavotraDevice.DeviceKey.HostOf(url), key.Kid));
                await link.SendAsync(Proto.PackJson(Proto.Proof, 0,
                    new Dictionary<string, object> { { "kid", key.Kid }, { "sig", sig } })).ConfigureAwait(false);
                (buf, len) = await link.ReceiveMessageAsync(token).ConfigureAwait(false);
                if (buf == null) throw new IOException("сервер закрыл соединение после подписи вызова");
                Proto.Unpack(buf, len, out type, out chan);
                info = Proto.ParseJson(buf, HDR, len - HDR);
            }
            // Отказ — протоколом, а не обрывом связи. Закрываем мягко.
            if (type == Proto.Deny) {
                try {
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                } catch (Exception) { }
                // A negative retry_ms is clamped to 0, which means no wait was given.
                throw new LinkDeniedException(Proto.Str(info, "code"), Proto.Str(info, "message"),
                    (int)Math.Max(0, Proto.Num(info, "retry_ms", 0)));
            }
            // Any other first reply, CHALLENGE included when it came back after the proof, ends
            // the handshake. The socket is then discarded in ConnectAsync's catch.
            if (type != Proto.Welcome)
                throw new IOException("нет WELCOME от сервера");
            link.Welcome = info;
            link.WelcomeAt = DateTime.UtcNow;
            return link;
        }

        /// <summary>Отправка кадра (lock на запись активен).</summary>
        private async Task SendAsync(byte[] frame) {
            // Waits for the lock without a token. The socket send itself is cancelled through cts
            // when Shutdown runs.
            await sendLock.WaitAsync().ConfigureAwait(false);
            try {
                await ws.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary,
                    true, cts.Token).ConfigureAwait(false);
            } finally {
                sendLock.Release();
            }
        }

        /// <summary>
        /// Returns a faulted task instead of throwing, so callers see the error only when they
        /// await. A null payload is sent as an empty body.
        /// </summary>
        public Task SendAsync(byte type, uint chan, byte[] payload = null, int offset = 0, int count = -1) {
            if (closed) return Task.FromException(new IOException("нет связи с сервером"));
            return SendAsync(Proto.Pack(type, chan, payload ?? new byte[0], offset, count));
        }

        public Task SendJsonAsync(byte type, uint chan, object obj) {
            if (closed) return Task.FromException(new IOException("нет связи с сервером"));
            return SendAsync(Proto.PackJson(type, chan, obj));
        }

        /// <summary>То же, без ожидания и без исключения.</summary>
        public void Post(byte type, uint chan) {
            if (closed) return;
            SendAsync(type, chan).ContinueWith(t => { var x = t.Exception; }, TaskScheduler.Default);
        }

        /// <summary>Одно сообщение сервера целиком в <see cref="rx"/>; буфер
        /// растёт вдвое, до 8 МБ. Текстовые сообщения пропускаются.</summary>
        /// <returns>(null, 0) — сервер закрыл соединение, сообщения нет</returns>
        private async Task<(byte[] buf, int len)> ReceiveMessageAsync(CancellationToken ct) {
            // Gathers fragments until EndOfMessage. When the buffer is full it doubles: 64 KB,
            // then 128 KB, and so on up to 8 MB. A message still unfinished when 8 MB is full
            // throws. The buffer never shrinks back.
            int len = 0;
            while (true) {
                if (len == rx.Length) {
                    if (rx.Length >= 8 * 1024 * 1024)
                        throw new IOException("сообщение сервера слишком большое");
                    Array.Resize(ref rx, rx.Length * 2);
                }
                WebSocketReceiveResult r = await ws.ReceiveAsync(
                    new ArraySegment<byte>(rx, len, rx.Length - len), ct).ConfigureAwait(false);
                LastRx = DateTime.UtcNow;
                // A Close frame drops any partial data gathered so far.
                if (r.MessageType == WebSocketMessageType.Close)
                    return (null, 0); // вежливое закрытие без сообщения
                len += r.Count;
                if (r.EndOfMessage) {
                    // Text messages are read completely and then thrown away, and reading starts
                    // over at offset 0.
                    if (r.MessageType == WebSocketMessageType.Text) { len = 0; continue; } // текстовые пропускаем
                    break;
                }
            }
            return (rx, len);
        }

        /// <summary>Разбор входящих: пакеты каналов рутируются.</summary>
        public async Task RunAsync() {
            try {
                while (!closed) {
                    var (buf, len) = await ReceiveMessageAsync(cts.Token).ConfigureAwait(false);
                    if (buf == null) break; // закрытие сервером
                    byte type; uint chan;
                    Proto.Unpack(buf, len, out type, out chan);
                    Channel ch;
                    chans.TryGetValue(chan, out ch);
                    switch (type) {
                    case Proto.Data:
                        if (ch != null) {
                            // The payload is copied because rx is overwritten by the next receive.
                            Interlocked.Add(ref GameBytes, len - HDR);
                            byte[] pl = new byte[len - HDR];
                            Buffer.BlockCopy(buf, HDR, pl, 0, pl.Length);
                            ch.EnqueueDown(pl);
                        } else if (chan != 0) {
                            Post(Proto.Close, chan); // канал неизвестен
                        }
                        break;
                    case Proto.Open: {
                        var req = Proto.ParseJson(buf, HDR, len - HDR);
                        // Not awaited, so a slow dial (up to 120 s) does not stop other channels'
                        // traffic. OpenGameAsync reports its own failures as OPEN_ERR.
                        OpenGameAsync(chan, req); // не ждём: открытие может повиснуть до timeout
                        break;
                    }
                    case Proto.Eof:
                        if (ch != null) ch.OnRemoteEof();
                        break;
                    case Proto.Close:
                        if (ch != null) ch.Abort(false);
                        break;
                    case Proto.OpenOk:
                    case Proto.OpenErr:
                        // TrySetResult ignores repeated replies. OpenApiAsync waits on this result
                        // unless the channel is pipelined.
                        if (ch != null) ch.Opened.TrySetResult(type == Proto.OpenOk);
                        // A pipelined channel did not wait for the open, so its failure has to be
                        // reported to the local client afterwards.
                        if (type == Proto.OpenErr && ch != null && ch.Pipelined)
                            ch.FailApiAsync("Движок на сервере не ответил");
                        break;
                    case Proto.Ping: {
                        Interlocked.Increment(ref pingsIn);
                        byte[] data = new byte[len - HDR];
                        Buffer.BlockCopy(buf, HDR, data, 0, data.Length);
                        // The PONG echoes the PING's payload on the same channel.
                        await SendAsync(Proto.Pong, chan, data).ConfigureAwait(false);
                        break;
                    }
                    case Proto.Notice: {
                        // The raw text is logged first. Then the same bytes are parsed as JSON for
                        // the handler, and a failing handler cannot end the receive loop.
                        string note = Encoding.UTF8.GetString(buf, HDR, len - HDR);
                        Log.Write("сервер: " + note);
                        try {
                            Action<Dictionary<string, object>> h = onNotice;
                            if (h != null) h(Proto.ParseJson(buf, HDR, len - HDR));
                        } catch (Exception) { }
                        break;
                    }
                    }
                }
            } catch (Exception e) when (e is IOException || e is WebSocketException
                    || e is OperationCanceledException || e is ObjectDisposedException) {
                Log.Write("связь с сервером оборвалась: " + e.Message);
            } finally {
                Shutdown();
            }
        }

        /// <summary>Принудительный сброс: связь мертва — все каналы aborted.</summary>
        public void Shutdown(string reason = "") {
            if (closed) return;
            closed = true;
            if (CloseReason.Length == 0) CloseReason = reason ?? "";
            foreach (Channel ch in chans.Values) ch.Abort(false);
            chans.Clear();
            try { cts.Cancel(); } catch (Exception) { }
            try { ws.Abort(); ws.Dispose(); } catch (Exception) { }
        }

        /// <summary>
        /// Tries a polite close for up to 3 s and ignores any failure. Shutdown then always runs.
        /// </summary>
        public async Task CloseAsync() {
            try {
                if (ws.State == WebSocketState.Open) {
                    using (CancellationTokenSource t = new CancellationTokenSource(3000)) {
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", t.Token).ConfigureAwait(false);
                    }
                }
            } catch (Exception) { }
            Shutdown();
        }

        /// <summary>
        /// Only removes routing and sends nothing to the server.
        /// </summary>
        internal void Forget(Channel ch) {
            Channel removed;
            chans.TryRemove(ch.Id, out removed);
        }

        /// <summary>Сервер попросил открыть игровое соединение: только по
        /// разрешённому списку.</summary>
        private async Task OpenGameAsync(uint chan, Dictionary<string, object> req) {
            string host = Proto.Str(req, "host");
            int port = (int)Proto.Num(req, "port", 0);
            // timeout_ms defaults to 15000 and is clamped to 1000..120000. For example, 500 gives
            // 1000 and 300000 gives 120000.
            int timeout = (int)Math.Max(1000, Math.Min(Proto.Num(req, "timeout_ms", 15000), 120000));
            if (!Allowlist.Allowed(host, port)) {
                Log.Write("отказ: адрес не из разрешённого списка " + host + ":" + port);
                await SafeJsonAsync(Proto.OpenErr, chan, new Dictionary<string, object> {
                    { "err", Proto.EDenied }, { "msg", "адрес не разрешён" } }).ConfigureAwait(false);
                return;
            }
            // Тестовая переадресация адреса подключения.
            var (dialHost, dialPort) = TestRemap.Map(host, port);
            // Dials over IPv4 only.
            TcpClient tcp = new TcpClient(AddressFamily.InterNetwork);
            try {
                tcp.NoDelay = true;
                Task connect = tcp.ConnectAsync(dialHost, dialPort);
                // On timeout the socket is closed and the dial task is abandoned.
                if (await Task.WhenAny(connect, Task.Delay(timeout)).ConfigureAwait(false) != connect) {
                    tcp.Close();
                    connect.ContinueWith(t => { var x = t.Exception; }, TaskScheduler.Default); // не оставлять UnobservedTaskException
                    await SafeJsonAsync(Proto.OpenErr, chan, new Dictionary<string, object> {
                        { "err", Proto.ETimeout }, { "msg", "нет ответа" } }).ConfigureAwait(false);
                    return;
                }
                await connect.ConfigureAwait(false);
            } catch (Exception e) {
                tcp.Close();
                string err = Proto.EUnreach;
                SocketException s = e as SocketException;
                if (s != null) {
                    if (s.SocketErrorCode == SocketError.ConnectionRefused) err = Proto.ERefused;
                    else if (s.SocketErrorCode == SocketError.HostNotFound
                            || s.SocketErrorCode == SocketError.NoData
                            || s.SocketErrorCode == SocketError.TryAgain) err = Proto.ENotFound;
                    else if (s.SocketErrorCode == SocketError.TimedOut) err = Proto.ETimeout;
                }
                await SafeJsonAsync(Proto.OpenErr, chan, new Dictionary<string, object> {
                    { "err", err }, { "msg", e.Message } }).ConfigureAwait(false);
                return;
            }
            // The channel is registered before OPEN_OK goes out, so DATA the server sends right
            // after OPEN_OK finds it.
            Channel ch = new Channel(this, chan, tcp);
            chans[chan] = ch;
            Interlocked.Increment(ref GameOpens);
            string peer = "";
            try { peer = tcp.Client.RemoteEndPoint?.ToString() ?? ""; } catch (Exception) { }
            await SafeJsonAsync(Proto.OpenOk, chan, new Dictionary<string, object> { { "peer", peer } }).ConfigureAwait(false);
            // Upstream pumping starts only after OPEN_OK is sent, and is not awaited.
            ch.PumpUpAsync();
        }

        /// <summary>
        /// Send failures are dropped here. Loss of the link is already handled by RunAsync and
        /// Shutdown.
        /// </summary>
        private async Task SafeJsonAsync(byte type, uint chan, Dictionary<string, object> obj) {
            try { await SendJsonAsync(type, chan, obj).ConfigureAwait(false); } catch (Exception) { }
        }

        /// <summary>Канал для локального API-клиента.</summary>
        public async Task<Channel> OpenApiAsync(TcpClient local, int timeoutMs) {
            // The counter is masked with int.MaxValue, so after it wraps negative it still yields
            // a 31-bit value under DeviceChanBit.
            uint chan = Proto.DeviceChanBit | (uint)(Interlocked.Increment(ref nextApi) & int.MaxValue);
            Channel ch = new Channel(this, chan, local);
            ch.Pipelined = PipelineApi;
            // The channel is registered before API_OPEN is sent, so the server's OPEN_OK can be
            // routed to it.
            chans[chan] = ch;
            try {
                await SendAsync(Proto.ApiOpen, chan).ConfigureAwait(false);
                if (ch.Pipelined) return ch; // подтверждения открытия не ждём
                // A timeout or an OPEN_ERR (result false) returns null. Reading Result does not
                // block, because WhenAny has already returned that completed task.
                if (await Task.WhenAny(ch.Opened.Task, Task.Delay(timeoutMs)).ConfigureAwait(false) != ch.Opened.Task
                        || !ch.Opened.Task.Result) {
                    Channel removed;
                    chans.TryRemove(chan, out removed);
                    return null;
                }
            } catch (Exception) {
                Channel removed;
                chans.TryRemove(chan, out removed);
                return null;
            }
            return ch;
        }

        public int ChannelCount { get { return chans.Count; } }
    }

    /// <summary>Сервер в ответ на вход ответил отказом, не соединением.</summary>
    internal sealed class LinkDeniedException : Exception {
        public string Code { get; }
        /// <summary>Сколько ждать до следующего входа, мс; 0 — не указано.</summary>
        public int RetryMs { get; }
        /// <summary>
        /// When the server sent no message text, the code becomes the exception message.
        /// </summary>
        public LinkDeniedException(string code, string message, int retryMs = 0)
            : base(string.IsNullOrEmpty(message) ? code : message) { Code = code; RetryMs = retryMs; }
    }
}
