/*
 * Online play over loopback with real TLS: a RemoteServer on a store of its own (certificate from
 * tests/online-test.pfx, made with the README's command), and players' OnlineHosts that forward
 * their pages to it and bridge the game's native login and bridge files to it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace MideNix.Tests
{
    [Collection("Stand-in launches")] // The stand-ins launched here and in LaunchTests read BRIRARIA_NATIVE_PORT.
    public class OnlinePlayTests
    {
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        // A server on a fresh configured store with a new login key, the server file players load,
        // and the players' hosts, each pumped by a thread of its own.
        sealed class Online : IDisposable
        {
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "briraria-online-" + Guid.NewGuid().ToString("N"));
            public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
            public readonly X509Certificate2 Certificate = new X509Certificate2(Path.Combine(LocalApi.Root, "tests", "online-test.pfx"),
                "online-test-only", X509KeyStorageFlags.Exportable);
            public readonly string KeyFile;
            public readonly AccountStore Store;
            public readonly OnlineServer ServerFile;
            public RemoteServer Server;
            readonly List<Action> stops = new List<Action>();

            public Online()
            {
                Directory.CreateDirectory(Folder);
                KeyFile = Path.Combine(Folder, "server.key");
                NativeLogin.MakeKeyFile(KeyFile).Dispose();
                Store = ContentStore.Open(LocalApi.Root, Path.Combine(Folder, "server"));
                Server = new RemoteServer(0, Certificate, Store, KeyFile, Log.Enqueue);
                string file = Path.Combine(Folder, "local.json");
                RemoteServer.WriteServerFile(file, "local", "127.0.0.1", Server.Port, Certificate, KeyFile);
                ServerFile = OnlineServer.Load(file);
            }

            // The player's private folder is Folder/<player>; its game bridge folder is Bridge(player).
            public OnlineHost Host(string player, OnlineServer server = null, int revision = 12, IOnlineGame game = null)
            {
                var host = new OnlineHost(LocalApi.Root, Path.Combine(Folder, player), server ?? ServerFile, 0, 0, Log.Enqueue, revision, game);
                var stop = new ManualResetEventSlim();
                var pump = new Thread(() =>
                {
                    while (!stop.IsSet)
                        try { host.ProcessOne(); }
                        catch (Exception failure) { Log.Enqueue("PUMP " + failure); }
                }) { IsBackground = true };
                pump.Start();
                stops.Add(() => { stop.Set(); pump.Join(); host.Dispose(); });
                return host;
            }

            public string Bridge(string player) { return Path.Combine(Folder, player, "bridge"); }

            public void Dispose()
            {
                foreach (Action stop in stops) stop();
                Server.Dispose();
                try { Directory.Delete(Folder, true); } catch (IOException) { }
            }
        }

        // Posts to the host's /api/<type>; a status other than 200 throws WebException.
        static Dictionary<string, object> Call(OnlineHost host, string type, object data)
        {
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                return json.Deserialize<Dictionary<string, object>>(
                    web.UploadString("http://127.0.0.1:" + host.HttpPort + "/api/" + type, json.Serialize(data)));
            }
        }

        // Registers and logs in through the host's pages and creates a character; returns the web ticket.
        static string Player(OnlineHost host, string username, string name)
        {
            Call(host, "register", new { username, password = LocalApi.Password });
            string ticket = (string)Call(host, "login", new { username, password = LocalApi.Password })["ticket"];
            Call(host, "create-character", new { ticket, name, gender = "M", height = 185, build = 0.5 });
            return ticket;
        }

        // Logs the game in through the host's native port, encrypting with the server file's public
        // key as the game does; returns the ticket of the success reply.
        static string GameLogIn(Online online, NetworkStream game, string username)
        {
            using (var key = new RSACryptoServiceProvider { PersistKeyInCsp = false })
            {
                key.FromXmlString(online.ServerFile.publicKey);
                byte[] success = ConnectionProbeTests.LogIn(() => { }, game, key, username, LocalApi.Password);
                Assert.Equal(0x0C, success[19]);
                return Encoding.ASCII.GetString(success, 32, (int)BitConverter.ToUInt32(success, 28));
            }
        }

        // Writes the game's position file whole (it is written once per test).
        static void WriteState(string bridge, string ticket, double x)
        {
            string path = Path.Combine(bridge, ticket + "-state.json");
            File.WriteAllText(path + ".tmp", json.Serialize(new { Zone = CityLocations.Outdoor, X = x, Y = 0, Z = 2, AngleX = 0, AngleY = 0, AngleZ = 0, TourEnabled = true }));
            File.Move(path + ".tmp", path);
        }

        static void Until(Func<bool> done, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.ElapsedMilliseconds > 10000) throw new TimeoutException("No " + what + ".");
                Thread.Sleep(20);
            }
        }

        // The world file the bridge wrote back for the game ("" while there is none).
        static string World(string bridge, string ticket)
        {
            try { return File.ReadAllText(Path.Combine(bridge, ticket + "-world.lua")); }
            catch (IOException) { return ""; }
        }

        [Fact]
        public void PageRequestsAreAnsweredByTheServer()
        {
            using (var online = new Online())
            {
                OnlineHost host = online.Host("player");
                Call(host, "register", new { username = "runner1", password = LocalApi.Password });
                string ticket = (string)Call(host, "login", new { username = "runner1", password = LocalApi.Password })["ticket"];
                Assert.Equal("RUNNER1", online.Store.GetAccount(ticket).Username);
            }
        }

        [Fact]
        public void GameLoginsThroughTheBridgeGetServerTicketsAndAPositionComesBackInTheWorld()
        {
            using (var online = new Online())
            {
                OnlineHost first = online.Host("first"), second = online.Host("second");
                Player(first, "runner1", "Runner One");
                Player(second, "runner2", "Runner Two");
                using (var game1 = new TcpClient("127.0.0.1", first.NativePort))
                using (var game2 = new TcpClient("127.0.0.1", second.NativePort))
                {
                    string ticket1 = GameLogIn(online, game1.GetStream(), "runner1"), ticket2 = GameLogIn(online, game2.GetStream(), "runner2");
                    Assert.True(online.Store.GetSession(ticket1).Native);
                    // The first game's position goes to the server, and the world snapshot written
                    // back to both games holds it: the second game sees the first avatar.
                    WriteState(online.Bridge("first"), ticket1, 1.5);
                    Until(() => World(online.Bridge("second"), ticket2).Contains("Runner One"), "avatar in the world");
                    Assert.Equal(1.5, online.Store.GetAccount(ticket1).Avatar.X);
                    Assert.Contains("worldSequence=", World(online.Bridge("first"), ticket1));
                }
            }
        }

        [Fact]
        public void AnActivityFromTheCityClosesTheStandInCityRunsTheSportAndReopensTheCity()
        {
            using (var online = new Online())
            {
                // The game's key file where OnlinePlayer writes it, in private/online/<server>.
                var game = new OnlineGameProcess(LocalApi.Root, Path.Combine(online.Folder, "player", "online", "local"), online.ServerFile.publicKey);
                OnlineHost host = online.Host("player", game: game);
                Environment.SetEnvironmentVariable("BRIRARIA_NATIVE_PORT", host.NativePort.ToString());
                string ticket = Player(host, "runner1", "Runner One"), bridge = online.Bridge("player");
                using (Process city = Process.GetProcessById((int)Call(host, "launch", new { ticket, autoLogin = true })["pid"]))
                {
                    string[] worlds = null;
                    Until(() => (worlds = Directory.GetFiles(bridge, "*-world.lua")).Length != 0, "city login");
                    string native = Path.GetFileName(worlds[0]).Replace("-world.lua", "");
                    File.WriteAllText(Path.Combine(bridge, native + "-inventory-send.json"), json.Serialize(new { Counter = 1, Method = "LaunchSoloActivity", ModeId = "100m", AvatarId = online.Store.GetAccount(ticket).Avatar.Id }));
                    Assert.True(city.WaitForExit(20000), "The city stayed open: " + World(bridge, native));
                }
                Until(() => online.Store.GetAccount(ticket).Results.Count == 1, "sport result");
                Assert.True((int)Call(host, "progression", new { ticket, activity = "Athletics" })["totalExperience"] > 0);
                Until(() => online.Store.HasNativeSession(online.Store.GetAccount(ticket).Id), "reopened city");
            }
        }

        [Fact]
        public void WrongRevisionAndWrongPinAreRefused()
        {
            using (var online = new Online())
            {
                OnlineRefusal refusal = Assert.Throws<OnlineRefusal>(() => OnlineLink.Connect(online.ServerFile, 11));
                Assert.Contains("version 11", refusal.Message);
                OnlineHost old = online.Host("old", revision: 11);
                using (var game = new TcpClient("127.0.0.1", old.NativePort))
                {
                    byte[] reply = ConnectionProbeTests.Exchange(() => { }, game.GetStream(), NativeLogin.Challenge("runner1", 9));
                    Assert.Equal(0x71, reply[19]);
                    Assert.Equal(19u, BitConverter.ToUInt32(reply, 24));
                }
                // A server that does not hold the pinned certificate is told nothing.
                var forged = new OnlineServer { Name = "local", host = online.ServerFile.host, port = online.ServerFile.port,
                    certificatePin = new string('0', 64), publicKey = online.ServerFile.publicKey };
                Assert.Throws<AuthenticationException>(() => OnlineLink.Connect(forged, 12));
                OnlineHost misled = online.Host("misled", forged);
                Assert.Throws<WebException>(() => Call(misled, "register", new { username = "runner2", password = LocalApi.Password }));
                int status;
                Assert.Null(online.Store.Authenticate("runner2", LocalApi.Password, false, out status));
                Assert.Equal(9, status);
            }
        }

        [Fact]
        public void ADroppedServerLinkIsDetachedAndResumed()
        {
            using (var online = new Online())
            {
                OnlineHost host = online.Host("player");
                Player(host, "runner1", "Runner One");
                using (var game = new TcpClient("127.0.0.1", host.NativePort))
                {
                    string ticket = GameLogIn(online, game.GetStream(), "runner1");
                    // The server goes away and comes back on its port: its connection detaches the
                    // session, and the bridge takes it over on a new link while the game stays logged in.
                    int port = online.Server.Port;
                    online.Server.Dispose();
                    online.Server = new RemoteServer(port, online.Certificate, online.Store, online.KeyFile, online.Log.Enqueue);
                    Until(() => online.Log.Any(line => line.EndsWith(" server link resumed")), "resumed link");
                    WriteState(online.Bridge("player"), ticket, 2.5);
                    Until(() => online.Store.GetAccount(ticket).Avatar.X == 2.5, "position over the new link");
                    byte[] alive = ConnectionProbeTests.Exchange(() => { }, game.GetStream(), NativeLogin.Probe(5));
                    Assert.Equal(0xCD, alive[12]);
                }
            }
        }
    }
}
