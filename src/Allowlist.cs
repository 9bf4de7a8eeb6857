/*
 * Decides whether a host and port may be proxied by normalizing the host and checking it against a
 * fixed table of name rules, or, for IP literals, against a public-address test and a fixed port
 * list. A separate static map can redirect an exact "host:port" key to a loopback port, but only
 * when the test environment variables are set.
 */
using System;
using System.Net;

namespace TorvaVex
{
// Hosts the connector is allowed to proxy. A hostname must equal an entry, or end with it when
// the entry starts with '.'; IP literals are allowed only on fixed ports. Private/loopback/
// link-local/multicast IP targets are never allowed. Test mode (KGSRV_TEST=1) may redirect an
// entry to 127.0.0.1:<port> via KGSRV_REMAP="host:port=127.0.0.1:port".
internal static class Allowlist
{
    /// <summary>
    /// Rules are checked in order, and the first name that matches decides the port check. A
    /// leading dot matches any subdomain but not the bare name, so "x.api-relay.example" matches
    /// while "api-relay.example" does not.
    /// </summary>
    private static readonly Tuple<string, int[]>[] Rules =
    {
        Tuple.Create(".api-relay.example", new[] { 30311, 443 }),
        Tuple.Create(".hub-relay.example", new[] { 443 }),
        Tuple.Create("id.vk.ru", new[] { 443 }),
        Tuple.Create("graph.facebook.com", new[] { 443 }),
        Tuple.Create("db.mirror.example", new[] { 443 }),
    };

    private static readonly int[] IpPorts = { 30311 };

    public static bool Allowed(string host, int port)
    {
        // Case, outer spaces and trailing dots are dropped, so "A.Hub-Relay.Example." is compared
        // as "a.hub-relay.example".
        string h = (host ?? "").Trim().ToLowerInvariant().TrimEnd('.');
        // Empty hosts and ports outside 1..65535 are rejected before any lookup.
        if (h.Length == 0 || port <= 0 || port >= 65536) return false;
        IPAddress ip;
        // Brackets are stripped only for this parse, so "[2001:db8::1]" is treated as an IP
        // literal.
        if (IPAddress.TryParse(h.Trim(new[] { '[', ']' }), out ip))
        {
            if (IsPrivate(ip)) return false;
            return Array.IndexOf(IpPorts, port) >= 0; // no generic IP proxying
        }
        foreach (var rule in Rules)
        {
            string suffix = rule.Item1;
            bool match = suffix.StartsWith(".") ? h.EndsWith(suffix, StringComparison.Ordinal) : h == suffix;
            if (match) return Array.IndexOf(rule.Item2, port) >= 0;
        }
        return false;
    }

    private static bool IsPrivate(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast || ip.Equals(IPAddress.IPv6Any)
                || (ip.GetAddressBytes()[0] & 0xfe) == 0xfc; // unique local fc00::/7
        byte[] b = ip.GetAddressBytes();
        // Rejects the whole 10/8, 127/8 and 0/8 blocks by their first octet.
        if (b[0] == 10 || b[0] == 127 || b[0] == 0) return true;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
        if (b[0] == 192 && b[1] == 168) return true;
        if (b[0] == 169 && b[1] == 254) return true;
        if (b[0] >= 224) return true; // multicast / reserved
        if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return true; // CGNAT
        return false;
    }
}

internal static class TestRemap
{
    private static System.Collections.Generic.Dictionary<string, (string host, int port)> Load()
    {
        var m = new System.Collections.Generic.Dictionary<string, (string host, int port)>(StringComparer.OrdinalIgnoreCase);
        // Outside test mode the map stays empty, so Map returns its input unchanged.
        if (Environment.GetEnvironmentVariable("KGSRV_TEST") != "1") return m;
        string spec = Environment.GetEnvironmentVariable("KGSRV_REMAP") ?? "";
        foreach (string pair in spec.Split(','))
        {
            string[] kv = pair.Split('=');
            if (kv.Length != 2) continue;
            int colon = kv[1].LastIndexOf(':');
            int port;
            if (colon > 0 && kv[1].Substring(0, colon) == "127.0.0.1" && int.TryParse(kv[1].Substring(colon + 1), out port))
                m[kv[0].Trim()] = ("127.0.0.1", port);
        }
        return m;
    }

    /// <summary>
    /// Filled once, on first use of the class, so later changes to the environment are not seen.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, (string host, int port)> Remaps = Load();

    public static (string host, int port) Map(string host, int port)
    {
        (string host, int port) r;
        // The key is the host exactly as passed, then ":" and the port, matched
        // case-insensitively.
        return Remaps.TryGetValue(host + ":" + port, out r) ? r : (host, port);
    }
}
}
