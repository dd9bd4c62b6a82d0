/*
 * Starts the address-server program twice under mono as a class fixture, with a key file for each.
 * One publishes a public address together with a LAN address, the other a private address alone.
 * The tests run ServerAddress.Lookup and a full setup against them. Start returns only once the
 * key file is complete, or once its wait runs out. Dispose kills both processes after the class's
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using DorveNia;
using Xunit;

namespace DorveNia.Tests
{
    // the address server's stand-in, started as its own program
    public sealed class AddressServers : IDisposable
    {
        /// <summary>
        /// Every process is kept so that Dispose can kill it; a failing Kill, such as one on a
        /// process that has already exited, is ignored.
        /// </summary>
        readonly List<Process> started = new List<Process>();
        public readonly string Public, Private, KeyPublic, KeyPrivate;

        public AddressServers()
        {
            Public = Start("203.0.113.7", "192.168.1.20", out KeyPublic);
            // With lan null, the command line ends in a space, so the server gets three arguments
            // and publishes no lan line.
            Private = Start("192.168.1.20", null, out KeyPrivate);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped at once, so the port is
            // only likely to be free when the server binds it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        string Start(string address, string lan, out string keyFile)
        {
            // GetTempFileName creates the file, and deleting it means that File.Exists later shows
            // the server has written its key.
            keyFile = Path.GetTempFileName();
            File.Delete(keyFile);
            int port = FreePort();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "address-server.exe");
            started.Add(Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + keyFile + "\" " + port + " " + address + " " + lan) { UseShellExecute = false }));
            // Polls up to 300 times at 100 ms, about 30 s, until the closing tag is in place, so a
            // half-written key is never read; on timeout the loop simply ends without an error.
            for (int i = 0; i < 300 && !(File.Exists(keyFile) && File.ReadAllText(keyFile).EndsWith("</RSAKeyValue>")); i++) Thread.Sleep(100);
            return "http://127.0.0.1:" + port + "/";
        }

        public void Dispose()
        {
            foreach (var p in started) try { p.Kill(); } catch { }
        }
    }

    public class ServerAddressTests : IClassFixture<AddressServers>
    {
        readonly AddressServers S;
        public ServerAddressTests(AddressServers s) { S = s; }

        [Fact]
        public void SetupGetsTheAddressPastADeadUrl()
        {
            var s = new Sandbox();
            s.Game(Path.Combine("Games", "The Matrix Online"));
            // Nothing listens on a fresh free port, so the run must pass over this URL and use the
            // next one after the semicolon.
            string dead = "http://127.0.0.1:" + AddressServers.FreePort() + "/";
            Assert.Equal(0, s.Run("--test-server-url", dead + ";" + S.Public, "--test-server-pubkey", S.KeyPublic));
            Assert.Contains("203.0.113.7 patch.lith.thematrixonline.net", File.ReadAllText(s.Hosts));
            Assert.Contains("(server address: passed over " + dead, s.LogText);
        }

        string Lookup(string url, string key, bool allowLan, bool homeLan)
        {
            // Test mode with this one URL and key; allowLan and homeLan decide whether a private
            // address is accepted.
            var p = new Paths { Test = true, ServerUrls = new List<string> { url }, ServerPubKeyXml = File.ReadAllText(key), ServerAllowLan = allowLan, TestHomeLan = homeLan };
            return ServerAddress.Lookup(p, delegate { });
        }

        [Fact]
        public void SignaturePrivateAddressAndHomeLanRules()
        {
            string other = Path.GetTempFileName();
            File.WriteAllText(other, new RSACryptoServiceProvider(2048).ToXmlString(false));
            // A key from another pair makes the signature check fail, and this is expected as a
            // PlainError whose message says Try again.
            Assert.Contains("Try again", Assert.Throws<PlainError>(() => Lookup(S.Public, other, false, false)).Message);
            // A private address is refused unless ServerAllowLan is set. TestHomeLan instead makes
            // the public server's lan value win over its address.
            Assert.Throws<PlainError>(() => Lookup(S.Private, S.KeyPrivate, false, false));
            Assert.Equal("192.168.1.20", Lookup(S.Private, S.KeyPrivate, true, false));
            Assert.Equal("192.168.1.20", Lookup(S.Public, S.KeyPublic, false, true));
            Assert.Equal("203.0.113.7", Lookup(S.Public, S.KeyPublic, false, false));
        }
    }
}
