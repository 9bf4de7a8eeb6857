using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace TorvaVex.Tests
{
    /// <summary>The offline self-tests, run from the built exe as a user runs them.</summary>
    public class SelfTestsTests
    {
        static (int code, string output) Exe(string keyName, params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TorvaVex.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "'" + a + "'")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["QUAVOTRA_DEVICE_KEY_NAME"] = keyName ?? "";
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output.Trim().TrimStart('\uFEFF'));
            }
        }

        static Dictionary<string, object> Steps(string json)
        {
            var d = new Dictionary<string, object>();
            foreach (Dictionary<string, object> s in (ArrayList)Proto.ParseJson(json)["steps"]) d[(string)s["step"]] = s["result"];
            return d;
        }

        const string Servers = "{\"servers\":[" +
            "{\"srv\":\"msk\",\"url\":\"wss://relay.example/v1/link\",\"ms\":40}," +
            "{\"url\":\"wss://eu.relay.example:8443/v1/link\",\"ms\":20,\"busy\":true}," +
            "{\"srv\":\"c\",\"url\":\"wss://c.example/v1/link\"}," +
            "{\"srv\":\"d\",\"url\":\"wss://d.example/v1/link\",\"ms\":60}],\"last\":\"wss://d.example/v1/link\"";

        [Fact]
        public void ChooseAndKeys()
        {
            var keys = Proto.ParseJson(Exe(null, "--selftest-keys", Servers + ",\"pref\":\"eu.relay.example:8443\"}").output);
            Assert.Equal(new object[] { "msk", "eu.relay.example:8443", "c", "d" }, ((ArrayList)keys["keys"]).ToArray());
            Assert.Equal("eu.relay.example:8443", keys["pref"]);
            Assert.Equal("auto", Proto.ParseJson(Exe(null, "--selftest-keys", Servers + ",\"pref\":\"nope\"}").output)["pref"]);
            // Pinned by name; automatic: sticky to the last, which answers and is not busy.
            Assert.Equal("wss://c.example/v1/link", Exe(null, "--selftest-choose", Servers + ",\"pref\":\"c\"}").output);
            Assert.Equal("wss://d.example/v1/link", Exe(null, "--selftest-choose", Servers + ",\"pref\":\"auto\"}").output);
            Assert.Equal("wss://relay.example/v1/link", Exe(null, "--selftest-choose", Servers.Replace("\"ms\":60}", "\"ms\":60,\"busy\":true}") + "}").output);
            Assert.Equal(2, Exe(null, "--selftest-choose").code);
        }

        [Fact]
        public void LifeStepsAgreeWithTheirLabels()
        {
            var s = Steps(Exe(null, "--selftest-life").output);
            var want = new Dictionary<string, object>
            {
                ["frozen 26/24/0"] = true, ["ping came 26/24/1"] = false, ["too early 20/19/0"] = false, ["data flows 40/5/0"] = false,
                ["ovh frozen 1"] = false, ["ovh bad yet 1"] = false, ["ovh frozen 2"] = true, ["ovh frozen seen"] = 2, ["ovh bad 2"] = true,
                ["msk short 1"] = false, ["msk short 3"] = true, ["c long"] = false, ["c frozen after long"] = false, ["c bad"] = false,
                ["quick ok"] = true, ["quick remeasure"] = false, ["quick failed"] = false, ["quick old"] = false,
                ["quick partial"] = false, ["quick never"] = false,
                ["auto sticky"] = "wss://eu.relay.example/v1/link", ["auto frozen last"] = "wss://relay.example/v1/link",
                ["auto frozen other"] = "wss://eu.relay.example/v1/link", ["auto frozen only one answers"] = "wss://eu.relay.example/v1/link",
                ["auto bad skipped"] = "wss://relay.example/v1/link", ["ovh frozen-bad"] = true, ["msk frozen-bad (short only)"] = false,
                ["both bad, ping picks frozen"] = "wss://eu.relay.example/v1/link", ["both bad, frozen loses"] = "wss://relay.example/v1/link",
                ["only frozen answers"] = "wss://eu.relay.example/v1/link", ["pin kept"] = "wss://eu.relay.example/v1/link",
                ["pin frozen -> auto"] = "", ["dial stall 1"] = false, ["dial stall 2"] = true, ["d frozen-bad"] = true,
                ["d long clears"] = false, ["d clean"] = true,
            };
            foreach (var kv in want) Assert.True(Equals(kv.Value, s[kv.Key]), kv.Key + ": " + s[kv.Key]);
        }

        [Fact]
        public void Top1DenyAndJournalModesRun()
        {
            string output = Exe(null, "--selftest-top1").output;
            var top1 = Proto.ParseJson(output);
            var t = Steps(output);
            Assert.Equal("move ovh", t["settle fresh: move"]);
            Assert.Equal("limit", t["other task within 3 h"]);
            Assert.Equal(true, top1["last_at_ok"]);
            var d = Steps(Exe(null, "--selftest-deny").output);
            Assert.Equal(120000, d["license_required #3"]);
            Assert.Equal(5000, d["busy"]);
            var j = Steps(Exe(null, "--selftest-journal").output);
            Assert.Equal("emails/m/players/1/assets.csv=s3", j["due @10"]);
        }

        [Fact]
        public void SignPersistsTheKeyAndDeleteRemovesIt()
        {
            string name = "quavotra-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var sign = new[] { "--selftest-sign", "n1", "acc", "hw", "relay.example", "unused", "GET", "/p", "body" };
            var first = Proto.ParseJson(Exe(name, sign).output);
            var again = Proto.ParseJson(Exe(name, sign).output);
            Assert.Equal(32, Proto.Str(first, "kid").Length);
            Assert.Equal(first["kid"], again["kid"]);
            Assert.Equal(first["pub"], again["pub"]);
            Assert.Equal(64, Convert.FromBase64String(Proto.Str(first, "link")).Length);
            Assert.Equal("deleted", Exe(name, "--selftest-delete").output);
            Assert.NotEqual(first["kid"], Proto.ParseJson(Exe(name, sign).output)["kid"]);
            Assert.Equal("deleted", Exe(name, "--selftest-delete").output);
            Assert.Equal(2, Exe("quavotra-other", "--selftest-delete").code);
            Assert.Equal(2, Exe("quavotra-other", sign).code);
        }
    }
}
