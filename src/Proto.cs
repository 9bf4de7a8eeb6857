/*
 * Encodes and decodes link frames as a type byte and a big-endian 32-bit channel id followed by a
 * payload, and wraps a single JSON serializer whose helpers turn empty, invalid or missing input
 * into empty maps or defaults instead of throwing. It also defines the frame type codes, the
 * per-frame data limit and the error code strings.
 */
using System;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace TorvaVex
{
// Link frame payload: payload[0] = frame type, payload[1..4] = channel id (big-endian),
// then the frame's fields.
internal static class Proto
{
    public const int Version = 1;

    public const byte Hello = 0x01, Welcome = 0x02, Deny = 0x03, Notice = 0x04,
        Challenge = 0x05, Proof = 0x06;

    public const byte Open = 0x10, OpenOk = 0x11, OpenErr = 0x12, Data = 0x13,
        Close = 0x14, Eof = 0x15, ApiOpen = 0x20, Event = 0x30, Ping = 0x40, Pong = 0x41;

    public const uint DeviceChanBit = 0x80000000u;
    /// <summary>
    /// The largest data slice per frame; Channel reads and splits by this size.
    /// </summary>
    public const int MaxData = 64 * 1024;

    public const string ERefused = "ECONNREFUSED";
    public const string ETimeout = "ETIMEDOUT";
    public const string EUnreach = "EHOSTUNREACH";
    public const string ENotFound = "ENOTFOUND";
    public const string EDenied = "EDENIED";
    public const string EIo = "EIO";

    // Build a payload: [type][chan u32][extra...]
    public static byte[] Pack(byte type, uint chan, byte[] payload, int offset = 0, int count = -1)
    {
        // A negative count means the rest of the payload after offset; a null payload yields a
        // bare 5-byte header. For example, Pack(Eof, 7, null) gives 15 00 00 00 07.
        if (count < 0) count = payload == null ? 0 : payload.Length - offset;
        byte[] f = new byte[5 + count];
        f[0] = type;
        // Big-endian: channel 0x01020304 becomes bytes 01 02 03 04.
        f[1] = (byte)(chan >> 24);
        f[2] = (byte)(chan >> 16);
        f[3] = (byte)(chan >> 8);
        f[4] = (byte)chan;
        if (count > 0) Buffer.BlockCopy(payload, offset, f, 5, count);
        return f;
    }

    public static byte[] PackJson(byte type, uint chan, object obj)
    {
        return Pack(type, chan, System.Text.Encoding.UTF8.GetBytes(Json.Serialize(obj)));
    }

    public static void Unpack(byte[] msg, int length, out byte type, out uint chan)
    {
        // Frames shorter than the 5-byte header throw; the payload is not copied, and callers read
        // it from index 5.
        if (length < 5) throw new FormatException("short link frame");
        type = msg[0];
        chan = ((uint)msg[1] << 24) | ((uint)msg[2] << 16) | ((uint)msg[3] << 8) | msg[4];
    }

    /// <summary>
    /// MaxJsonLength is raised to 16 MiB so that larger documents still deserialize.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };

    public static Dictionary<string, object> ParseJson(byte[] buf, int offset, int count)
    {
        if (count <= 0) return new Dictionary<string, object>();
        // Invalid text, a JSON null, or a top-level value that is not an object all yield an empty
        // map.
        try { return Json.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(buf, offset, count)) ?? new Dictionary<string, object>(); }
        catch (Exception) { return new Dictionary<string, object>(); }
    }

    public static Dictionary<string, object> ParseJson(string text)
    {
        try { return Json.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>(); }
        catch (Exception) { return new Dictionary<string, object>(); }
    }

    public static string ToJson(object obj)
    {
        return Json.Serialize(obj);
    }

    public static string Str(Dictionary<string, object> map, string key)
    {
        object v;
        if (map == null || !map.TryGetValue(key, out v) || v == null) return "";
        // Missing or null values give ""; numbers use invariant formatting, so 1.5 becomes "1.5".
        return Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public static long Num(Dictionary<string, object> map, string key, long dflt = 0)
    {
        object v;
        if (map == null || !map.TryGetValue(key, out v) || v == null) return dflt;
        // Unconvertible values return dflt; fractional numbers are rounded, so 2.7 gives 3.
        try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }
        catch (Exception) { return dflt; }
    }
}
}
