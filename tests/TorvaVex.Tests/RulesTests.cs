using System;
using System.Collections.Generic;
using Xunit;

namespace TorvaVex.Tests
{
    /// <summary>Branches of the choice and link-life rules that the self-tests leave out.</summary>
    public class RulesTests
    {
        [Fact]
        public void KeysFallBackToHostAndDefaultPort()
        {
            var urls = new[] { "wss://a.example/v1/link", "ws://b.example/v1/link", "wss://c.example:8443/v1/link" };
            Assert.Equal(new[] { "a.example:443", "b.example:80", "x" }, Connector.KeysOf(urls, new[] { "", null, "x" }));
            // By srv name in any case, or by host:port when the server has a name.
            Assert.Equal(2, Connector.PrefIndex("X", new[] { "a.example:443", "b.example:80", "x" }, Connector.KeysOf(urls, null)));
            Assert.Equal(2, Connector.PrefIndex("c.example:8443", new[] { "a", "b", "x" }, Connector.KeysOf(urls, null)));
            Assert.Equal(-1, Connector.PrefIndex("AUTO", new[] { "auto" }, null));
        }

        [Fact]
        public void NoServerAnsweringGivesNoChoice()
        {
            var silent = new List<(string url, double ms, bool bad)> { ("wss://a/", double.MaxValue, false), ("wss://b/", double.MaxValue, true) };
            Assert.Null(Connector.ChooseAuto(silent, "wss://a/", null));
        }

        [Fact]
        public void LifeMarksLastForAWhileOnly()
        {
            var c = new Connector();
            var now = DateTime.UtcNow;
            // Short lives far apart never add up.
            for (int i = 0; i < 4; i++)
                Assert.False(c.NoteLife("wss://s/", TimeSpan.FromSeconds(5), now.AddMinutes(11 * i), false, out _));
            // Two frozen ends long ago made the server bad then, not now.
            var then = now.AddMinutes(-11);
            Assert.False(c.NoteLife("wss://f/", TimeSpan.Zero, then, true, out _));
            Assert.True(c.NoteLife("wss://f/", TimeSpan.Zero, then, true, out int seen));
            Assert.Equal(2, seen);
            Assert.False(c.BadNow("wss://f/") || c.FrozenBadNow("wss://f/"));
        }

        [Fact]
        public void DeviceKeyHostOfTakesTheUrlsHost()
        {
            Assert.Equal("relay.example", QuavotraDevice.DeviceKey.HostOf("wss://Relay.Example:8443/v1/link"));
            Assert.Equal("not a url", QuavotraDevice.DeviceKey.HostOf("not a url"));
        }
    }
}
