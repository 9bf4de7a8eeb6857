/*
 * Runs a loopback HTTP/1.1 server and handles each client connection in its own loop. That loop
 * reads the headers into one buffer, reads any Content-Length body, answers the health, link and
 * server-selection paths itself, and relays every other request over a single channel opened on
 * first need. Pipelined requests stay in the buffer and are parsed on the next pass. A chunked or
 * WebSocket-upgrade request ends parsing, and from then on the socket is copied raw into the
 * channel. Per-endpoint counts and first-byte latencies are collected along the way for the health
 * report.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace TorvaVex
{
// Loopback HTTP API. /health, /kgsrv/link and /kgsrv/servers are handled locally; all other
// requests are forwarded over a channel of the current link. Request bodies are fully read
// from the socket before any reply, otherwise the unread bytes are parsed as the next request line.
internal sealed class LocalApi
{
    private readonly Connector owner;
    private TcpListener listener;
    private readonly ConcurrentDictionary<string, long> counts = new ConcurrentDictionary<string, long>();
    private readonly DateTime countsSince = DateTime.UtcNow;
    /// <summary>
    /// Each array is updated under its own lock, because the timing callbacks run on channel pump
    /// threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, long[]> latency = new ConcurrentDictionary<string, long[]>(); // key -> count, sum_ms, max_ms

    public LocalApi(Connector owner) { this.owner = owner; }

    // For /health detail: per-endpoint counters since agent start (rate/latency)
    public Dictionary<string, object> Counts()
    {
        // Elapsed time is floored at one second, so there is no division by zero. For example, 30
        // requests after half a minute give per_min 60.0.
        double mins = Math.Max(1.0 / 60.0, (DateTime.UtcNow - countsSince).TotalMinutes);
        var o = new Dictionary<string, object>();
        foreach (var kv in counts)
        {
            var e = new Dictionary<string, object> { { "n", kv.Value }, { "per_min", Math.Round(kv.Value / mins, 1) } };
            long[] lat;
            // ms_avg uses integer division, so 3 requests totalling 100 ms report 33.
            if (latency.TryGetValue(kv.Key, out lat)) lock (lat) { if (lat[0] > 0) { e["ms_avg"] = lat[1] / lat[0]; e["ms_max"] = lat[2]; } }
            o[kv.Key] = e;
        }
        return o;
    }

    static string Key(string method, string path)
    {
        string p = path; int q = p.IndexOf('?'); if (q >= 0) p = p.Substring(0, q);
        // Collapse ids into *.
        return method + " " + System.Text.RegularExpressions.Regex.Replace(p, "/[0-9a-fA-F-]{6,}|/\\d+", "/*");
    }
    void Count(string method, string path) { counts.AddOrUpdate(Key(method, path), 1, (k, v) => v + 1); }
    // Latency = up to the first byte of the engine response
    Action Timed(string method, string path)
    {
        // The stopwatch starts when the request is handed over; the returned action records the
        // elapsed time when the channel writes the first response byte.
        string k = Key(method, path); var sw = Stopwatch.StartNew();
        return () => { long ms = sw.ElapsedMilliseconds; var lat = latency.GetOrAdd(k, _ => new long[] { 0, 0, 0 });
            lock (lat) { lat[0]++; lat[1] += ms; if (ms > lat[2]) lat[2] = ms; } };
    }

    public void Start(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        // Bound to the loopback address only, with a backlog of 512; the accept loop runs without
        // being awaited.
        listener.Start(512);
        AcceptLoopAsync();
    }

    public void Stop()
    {
        try { listener?.Stop(); } catch (Exception) { }
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient c;
            try { c = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { await Task.Delay(100).ConfigureAwait(false); continue; }
            c.NoDelay = true;
            HandleAsync(c); // fire and forget
        }
    }

    private async Task HandleAsync(TcpClient c)
    {
        var s = c.GetStream();
        // Holds headers plus any pipelined bytes; have is how many of its bytes are valid, always
        // starting at index 0.
        var buf = new byte[65536];
        int have = 0;
        Channel ch = null;
        try
        {
            while (true)
            {
                int end;
                // read until headers are complete
                while ((end = IndexOfHeadEnd(buf, have)) < 0)
                {
                    // A full buffer with no header terminator gets a 431 and a closed connection.
                    if (have == buf.Length)
                    {
                        await WriteSimpleAsync(s, 431, "{\"ok\":false,\"error\":\"header too large\"}").ConfigureAwait(false);
                        c.Close(); return;
                    }
                    int n = await s.ReadAsync(buf, have, buf.Length - have).ConfigureAwait(false);
                    // If a live channel exists, the local end of stream is passed to it and the
                    // socket is left open, so the pending response can still be delivered;
                    // otherwise the connection closes.
                    if (n <= 0) { if (ch != null && !ch.Closed) { ch.OnLocalEof(); return; } c.Close(); return; }
                    have += n;
                }
                var req = Parse(buf, end);
                // end points at the first CR of CRLFCRLF, so the next request or body starts four
                // bytes later.
                int consumed = end + 4;
                // Answered before the body is read, since a client waiting for it would otherwise
                // stall.
                if (req.Expect100) await WriteRawAsync(s, "HTTP/1.1 100 Continue\r\n\r\n").ConfigureAwait(false);

                byte[] body = Array.Empty<byte>();
                // Chunked bodies are not read here; they flow raw into the channel after the loop.
                // A Content-Length of zero or below means no body.
                if (!req.Chunked && req.ContentLength > 0)
                {
                    if (req.ContentLength > 64 * 1024 * 1024) { await WriteSimpleAsync(s, 413, "{\"ok\":false,\"error\":\"body too large\"}").ConfigureAwait(false); c.Close(); return; }
                    body = new byte[req.ContentLength];
                    // Takes what is already buffered, up to the body length; any surplus stays in
                    // buf as the start of a pipelined request.
                    int got = Math.Min(have - consumed, body.Length);
                    Buffer.BlockCopy(buf, consumed, body, 0, got);
                    consumed += got;
                    while (got < body.Length)
                    {
                        int n = await s.ReadAsync(body, got, body.Length - got).ConfigureAwait(false);
                        if (n <= 0) { c.Close(); return; }
                        got += n;
                    }
                }
                // Counted before the secret check, so rejected requests also appear in the counts.
                Count(req.Method, req.Path);
                if (req.Upgrade && !owner.LocalSecretOk(req.LocalSecret))
                {
                    await WriteJsonAsync(s, 401, "{\"ok\":false,\"error\":\"unauthorized\"}").ConfigureAwait(false);
                    c.Close(); return;
                }
                // Shifts any leftover pipelined bytes to the front, keeping the buffer starting at
                // index 0.
                have -= consumed;
                if (have > 0) Buffer.BlockCopy(buf, consumed, buf, 0, have);

                if (!req.Chunked && req.Method == "GET" && (req.Path == "/health" || req.Path.StartsWith("/health?", StringComparison.Ordinal)))
                {
                    await WriteJsonAsync(s, 200, owner.HealthJson()).ConfigureAwait(false);
                    continue;
                }
                if (!req.Chunked && req.Method == "GET" && req.Path == "/kgsrv/link")
                {
                    await WriteJsonAsync(s, 200, owner.LinkJson()).ConfigureAwait(false);
                    continue;
                }
                if (!req.Chunked && (req.Path == "/kgsrv/servers" || req.Path.StartsWith("/kgsrv/servers?", StringComparison.Ordinal)))
                {
                    await ServersAsync(s, req, body).ConfigureAwait(false);
                    continue;
                }

                var cur = owner.CurrentLink;
                // Local API paths are answered by the agent itself, so they don't need a
                // running engine — before the server sync they work normally.
                if (!req.Path.StartsWith("/kgsrv/", StringComparison.Ordinal) && cur != null && cur.IsOpen && !owner.SyncReady)
                {
                    await WriteJsonAsync(s, 503, "{\"ok\":false,\"error\":\"Синхронизация данных с сервером…\"}", req.Chunked).ConfigureAwait(false);
                    // A chunked body is never read, so its connection closes after the reply.
                    if (req.Chunked) { c.Close(); return; }
                    continue;
                }
                // One channel serves all requests on this connection; once it has closed, the
                // connection is dropped.
                if (ch != null && ch.Closed) { c.Close(); return; }
                if (ch == null)
                {
                    if (cur == null || !cur.IsOpen)
                    {
                        if (req.Method == "POST") owner.UserAction();
                        var em = new Dictionary<string, object> { { "ok", false }, { "error", owner.OfflineText } };
                        // The deny code is added only in the "denied" state and only when one is
                        // set.
                        if (owner.State == "denied" && !string.IsNullOrEmpty(owner.DenyCode)) em["code"] = owner.DenyCode;
                        await WriteJsonAsync(s, 503, Proto.ToJson(em), req.Chunked).ConfigureAwait(false);
                        if (req.Chunked) { c.Close(); return; }
                        continue;
                    }
                    // The client socket is passed along so the channel can write responses
                    // straight to it.
                    ch = await cur.OpenApiAsync(c, 120000).ConfigureAwait(false);
                    if (ch == null)
                    {
                        await WriteJsonAsync(s, 503, "{\"ok\":false,\"error\":\"Движок на сервере не ответил\"}", req.Chunked).ConfigureAwait(false);
                        if (req.Chunked) { c.Close(); return; }
                        continue;
                    }
                }
                // Set per request so each pipelined request is timed to its own first response
                // byte.
                ch.OnFirstByte = Timed(req.Method, req.Path);
                // Forwards the rebuilt head, not the raw bytes, so the Expect line is not relayed.
                await ch.SendRawAsync(req.Head, 0, req.Head.Length).ConfigureAwait(false);
                if (body.Length > 0) await ch.SendRawAsync(body, 0, body.Length).ConfigureAwait(false);
                // After a chunked head or a WebSocket upgrade, the connection switches to raw
                // streaming and no further requests are parsed.
                if (req.Chunked || req.Upgrade) break;
                // more requests pipelined in this read -> loop
            }

            // ch is always set here, because the loop breaks only after a request was sent on it.
            // Bytes that arrived after the head are forwarded first.
            if (have > 0) await ch.SendRawAsync(buf, 0, have).ConfigureAwait(false);
            while (true)
            {
                int n = await s.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false);
                if (n <= 0) { ch.OnLocalEof(); return; }
                await ch.SendRawAsync(buf, 0, n).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // Any exception aborts the channel with a Close to the server and drops the client.
            if (ch != null) ch.Abort(true);
            try { c.Close(); } catch (Exception) { }
        }
    }

    // /kgsrv/servers : GET — current servers and pings; POST {"pref":"host:port"|"auto"} — selection
    private async Task ServersAsync(NetworkStream s, Request req, byte[] body)
    {
        bool measure = QueryFlag(req.Path, "measure");
        // Changing the selection or triggering measurement requires the local secret; a plain GET
        // does not.
        if ((req.Method == "POST" || (req.Method == "GET" && measure)) && !owner.LocalSecretOk(req.LocalSecret))
        {
            await WriteJsonAsync(s, 403, "{\"ok\":false,\"error\":\"forbidden\"}").ConfigureAwait(false);
            return;
        }
        if (req.Method == "GET")
        {
            if (measure) await owner.MeasureAllAsync().ConfigureAwait(false);
            await WriteJsonAsync(s, 200, owner.ServersJson()).ConfigureAwait(false);
            return;
        }
        if (req.Method == "POST")
        {
            owner.UserAction();
            // An empty or invalid body parses to an empty map, so pref becomes "" and SetPref
            // decides on that.
            string pref = Proto.Str(Proto.ParseJson(body, 0, body.Length), "pref");
            if (!owner.SetPref(pref)) { await WriteJsonAsync(s, 400, "{\"ok\":false,\"error\":\"unknown server\"}").ConfigureAwait(false); return; }
            await WriteJsonAsync(s, 200, owner.ServersJson()).ConfigureAwait(false);
            return;
        }
        await WriteJsonAsync(s, 405, "{\"ok\":false,\"error\":\"method not allowed\"}").ConfigureAwait(false);
    }

    internal static bool QueryFlag(string path, string name)
    {
        int q = (path ?? "").IndexOf('?');
        if (q < 0) return false;
        foreach (var p in path.Substring(q + 1).Split('&'))
            if (p == name + "=1" || p == name + "=true") return true;
        return false;
    }

    private static int IndexOfHeadEnd(byte[] b, int n)
    {
        // Scans from the start on every call and returns the index of the first CR of CRLFCRLF, or
        // -1.
        for (int i = 3; i < n; i++)
            if (b[i] == '\n' && b[i - 1] == '\r' && b[i - 2] == '\n' && b[i - 3] == '\r') return i - 3;
        return -1;
    }

    private sealed class Request
    {
        public string Method = "", Path = "", LocalSecret = "";
        public long ContentLength;
        public bool Chunked, Expect100, Upgrade;
        /// <summary>
        /// Head is the rebuilt request head sent to the channel, ending in a blank line.
        /// </summary>
        public byte[] Head;
    }

    private static Request Parse(byte[] buf, int end)
    {
        string text = Encoding.ASCII.GetString(buf, 0, end);
        string[] lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);
        var req = new Request();
        // With fewer than two space-separated parts, Method and Path stay empty and match no local
        // route.
        string[] rl = lines[0].Split(' ');
        if (rl.Length >= 2) { req.Method = rl[0].ToUpperInvariant(); req.Path = rl[1]; }
        var sb = new StringBuilder(text.Length + 4);
        sb.Append(lines[0]).Append("\r\n");
        for (int i = 1; i < lines.Length; i++)
        {
            string line = lines[i];
            int colon = line.IndexOf(':');
            // Lines without a colon get an empty name and are copied through unchanged.
            string name = colon > 0 ? line.Substring(0, colon).Trim().ToLowerInvariant() : "";
            string value = colon > 0 ? line.Substring(colon + 1).Trim() : "";
            // A value that does not parse leaves ContentLength at 0, and with repeated headers the
            // last one wins.
            if (name == "content-length") long.TryParse(value, out req.ContentLength);
            else if (name == "transfer-encoding" && value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0) req.Chunked = true;
            else if (name == "expect" && value.IndexOf("100-continue", StringComparison.OrdinalIgnoreCase) >= 0) { req.Expect100 = true; continue; }
            else if (name == "x-quavotra-local") req.LocalSecret = value;
            else if (name == "upgrade" && value.IndexOf("websocket", StringComparison.OrdinalIgnoreCase) >= 0) req.Upgrade = true;
            sb.Append(line).Append("\r\n");
        }
        // text stops before the final CRLFCRLF, so the blank line ending the head is added back
        // here.
        sb.Append("\r\n");
        req.Head = Encoding.ASCII.GetBytes(sb.ToString());
        return req;
    }

    private static async Task WriteRawAsync(NetworkStream s, string text)
    {
        byte[] b = Encoding.ASCII.GetBytes(text);
        await s.WriteAsync(b, 0, b.Length).ConfigureAwait(false);
    }

    private static Task WriteSimpleAsync(NetworkStream s, int code, string json)
    {
        return WriteJsonAsync(s, code, json, true);
    }

    private static async Task WriteJsonAsync(NetworkStream s, int code, string json, bool close = false)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        // Every code other than 200 and 503 gets the reason phrase "Error", e.g. "401 Error".
        string reason = code == 200 ? "OK" : code == 503 ? "Service Unavailable" : "Error";
        string head = "HTTP/1.1 " + code + " " + reason + "\r\nContent-Type: application/json; charset=utf-8\r\n" +
                      "Content-Length: " + body.Length + "\r\nCache-Control: no-store\r\n" +
                      (close ? "Connection: close\r\n" : "") + "\r\n";
        byte[] h = Encoding.ASCII.GetBytes(head);
        await s.WriteAsync(h, 0, h.Length).ConfigureAwait(false);
        await s.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
    }
}
}
