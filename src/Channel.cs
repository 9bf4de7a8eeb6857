/*
 * Moves bytes for one channel between a local TCP connection and the link. An upstream loop copies
 * socket reads into Data frames. Downstream frames are queued by the link reader and written to
 * the socket by a pump started in the constructor. Each direction records its own end of stream,
 * and once both have ended the channel closes without telling the server. Errors, an overfull
 * queue or a stalled write instead close it and post a Close frame. Abort does its cleanup only
 * once, whichever thread reaches it first.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaVex
{
// One logical stream to one allow-listed host:port through the link.
// UP: socket/stream -> [Data] frames -> server.
// DOWN: [Data] frames from server -> bounded local queue -> stream; the queue is drained by one
//       pump that exits only when the queue is empty.
internal sealed class Channel
{
    /// <summary>
    /// Once more than this many chunks wait undrained, the channel is aborted rather than buffering
    /// further.
    /// </summary>
    private const int MaxDownQueue = 48;
    private readonly Link link;
    private readonly TcpClient tcp;
    private readonly NetworkStream stream;
    /// <summary>
    /// Serializes socket writes between the down pump and FailApiAsync.
    /// </summary>
    private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
    private readonly ConcurrentQueue<byte[]> downq = new ConcurrentQueue<byte[]>();
    /// <summary>
    /// Released once per queued chunk and once at remote end of stream. Each wake-up drains
    /// everything available, so surplus permits only cause empty passes.
    /// </summary>
    private readonly SemaphoreSlim downSignal = new SemaphoreSlim(0);
    private readonly CancellationTokenSource downCts = new CancellationTokenSource();
    /// <summary>
    /// closed is an int so that Interlocked.Exchange in Abort can let exactly one caller through.
    /// </summary>
    private int downCount, closed;
    /// <summary>
    /// wrote records that response bytes reached the local client; after that, FailApiAsync no
    /// longer injects its own reply.
    /// </summary>
    private volatile bool localEof, remoteEof, wrote;
    private Action onFirstByte;

    public uint Id { get; }
    public bool Pipelined { get; set; }
    /// <summary>
    /// The next downstream write consumes the action, so setting it before each request times that
    /// request's first response byte.
    /// </summary>
    public Action OnFirstByte { set { Interlocked.Exchange(ref onFirstByte, value); } }
    public TaskCompletionSource<bool> Opened { get; } =
        new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    public bool Closed { get { return closed != 0; } }

    public Channel(Link link, uint id, TcpClient tcp)
    {
        this.link = link; this.tcp = tcp; this.Id = id; this.stream = tcp.GetStream();
        // Not awaited; the pump sits on downSignal until data or end of stream arrives.
        DownPumpAsync();
    }

    // Called from the link read loop; must never block it.
    public void EnqueueDown(byte[] data)
    {
        if (Closed || data == null || data.Length == 0) return;
        downq.Enqueue(data);
        int n = Interlocked.Increment(ref downCount);
        try { downSignal.Release(); } catch (ObjectDisposedException) { }
        // For example, the 49th chunk queued while the pump has dequeued none trips this and posts
        // Close.
        if (n > MaxDownQueue) Abort(true); // server floods far ahead of a stalled local reader
    }

    public async Task PumpUpAsync()
    {
        // Each read fits into one Data frame.
        byte[] buf = new byte[Proto.MaxData];
        try
        {
            while (true)
            {
                int n = await stream.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false);
                if (n <= 0) break;
                await link.SendAsync(Proto.Data, Id, buf, 0, n).ConfigureAwait(false);
            }
            // A zero-byte read means the local side is done. If the server had already ended its
            // side, both directions are finished and the channel closes quietly.
            localEof = true;
            if (!Closed) await link.SendAsync(Proto.Eof, Id, null, 0, -1).ConfigureAwait(false);
            if (remoteEof) Abort(false);
        }
        catch (Exception) { Abort(true); }
    }

    private async Task DownPumpAsync()
    {
        try
        {
            while (true)
            {
                // Cancelled by Abort, which ends the pump through the OperationCanceledException
                // handler.
                await downSignal.WaitAsync(downCts.Token).ConfigureAwait(false);
                byte[] buf;
                while (!Closed && downq.TryDequeue(out buf))
                {
                    // Keeps downCount equal to the number of chunks still queued, which is what
                    // EnqueueDown compares against the limit.
                    Interlocked.Decrement(ref downCount);
                    if (!await WriteDownAsync(buf).ConfigureAwait(false))
                        return; // close / write failure; the rest of downq is discarded
                }
                // Checked only after the drain, so every chunk queued before the server's end of
                // stream is written before the send side is shut and the local reader sees EOF.
                if (remoteEof && downq.IsEmpty)
                {
                    try { tcp.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
                    if (localEof) Abort(false);
                    return;
                }
                if (Closed) return;
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task<bool> WriteDownAsync(byte[] buf)
    {
        // Runs before taking the lock, at most once per action assigned.
        Interlocked.Exchange(ref onFirstByte, null)?.Invoke();
        await writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Closed) return false;
            var write = stream.WriteAsync(buf, 0, buf.Length);
            // A write unfinished after 10 s aborts the channel, and closing the socket there also
            // ends the pending write.
            if ((await Task.WhenAny(write, Task.Delay(10000)).ConfigureAwait(false)) != write)
            {
                Abort(true);
                return false;
            }
            await write.ConfigureAwait(false);
            wrote = true;
            return true;
        }
        catch (Exception) { Abort(true); return false; }
        finally { writeLock.Release(); }
    }

    public async Task FailApiAsync(string message)
    {
        if (Closed) return;
        // Writes a complete 503 JSON reply only if no response bytes were sent yet, so a half-sent
        // response is never followed by a second status line.
        if (!wrote)
        {
            byte[] body = System.Text.Encoding.UTF8.GetBytes(Proto.ToJson(new System.Collections.Generic.Dictionary<string, object> { { "ok", false }, { "error", message } }));
            byte[] head = System.Text.Encoding.ASCII.GetBytes(
                "HTTP/1.1 503 Service Unavailable\r\nContent-Type: application/json; charset=utf-8\r\n" +
                "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            await writeLock.WaitAsync().ConfigureAwait(false);
            try { await stream.WriteAsync(head, 0, head.Length).ConfigureAwait(false); await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false); wrote = true; }
            catch (Exception) { }
            finally { writeLock.Release(); }
        }
        Abort(false);
    }

    // Pre-framed bytes from the HTTP-aware reader (small responses).
    public async Task SendRawAsync(byte[] buf, int offset, int count)
    {
        while (count > 0)
        {
            // For example, 150,000 bytes go out as frames of 65,536, 65,536 and 18,928.
            int n = Math.Min(count, Proto.MaxData);
            await link.SendAsync(Proto.Data, Id, buf, offset, n).ConfigureAwait(false);
            offset += n; count -= n;
        }
    }

    public bool RemoteEof { get { return remoteEof; } }

    public void OnLocalEof()
    {
        localEof = true;
        link.Post(Proto.Eof, Id);
        if (remoteEof) Abort(false);
    }

    public void OnRemoteEof()
    {
        remoteEof = true;
        // Wakes the pump even with nothing queued, so it can shut the socket's send side.
        try { downSignal.Release(); } catch (ObjectDisposedException) { }
    }

    public void Abort(bool notify)
    {
        // Only the first call proceeds; later calls, including ones from the pump or a timed-out
        // write, return at once.
        if (Interlocked.Exchange(ref closed, 1) != 0) return;
        link.Forget(this);
        // Any caller still waiting on the open sees false; this has no effect if the open already
        // completed.
        Opened.TrySetResult(false);
        try { downCts.Cancel(); } catch (Exception) { }
        try { tcp.Close(); } catch (Exception) { }
        // notify is false where both ends finished normally or a reply was already given locally.
        if (notify) link.Post(Proto.Close, Id);
    }
}
}
