using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace MideNix.Tests
{
    // Launches of the client stand-in from solo play: the page's launch, a launch-sport run, and an
    // activity the city asks for through the native channel.
    [Collection("Stand-in launches")]
    public class LaunchTests
    {
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        // The native port on a free port with the store's accounts, served from a background loop,
        // and a key made for the test: the stand-in encrypts with its public half, which the API's
        // city starts pass it. The stand-in finds the port through BRIRARIA_NATIVE_PORT.
        sealed class NativePort : IDisposable
        {
            readonly string keyFile = Path.GetTempFileName();
            public readonly string PublicKey;
            readonly ConnectionListener listener;
            readonly Thread pump;
            volatile bool stopped;

            public NativePort(LocalApi api)
            {
                using (var key = NativeLogin.MakeKeyFile(keyFile)) PublicKey = key.ToXmlString(false);
                api.Api.LoginKeyPath = Path.Combine(api.Save, "login-key.pb");
                File.WriteAllText(api.Api.LoginKeyPath, PublicKey);
                listener = new ConnectionListener(0, null, null) { AuthKeyPath = keyFile, Accounts = api.Store };
                Environment.SetEnvironmentVariable("BRIRARIA_NATIVE_PORT", listener.Endpoint.Port.ToString());
                var faults = new ServiceFaults(null);
                pump = new Thread(() => { while (!stopped) { faults.Run("native port", listener.ProcessOne); Thread.Sleep(10); } }) { IsBackground = true };
                pump.Start();
            }

            public void Dispose()
            {
                stopped = true;
                pump.Join();
                listener.Dispose();
                File.Delete(keyFile);
            }
        }

        // The activities runner on the API, its log kept for failure messages.
        static LocalActivities Activities(LocalApi api, string publicKey, List<string> log)
        {
            var game = new OnlineGameProcess(LocalApi.Root, api.Save, publicKey) { Api = api.Api };
            var activities = new LocalActivities(api.Store, api.Api, game, LocalApi.Root, message => { lock (log) log.Add(message); }) { CloseWaitMs = 500 };
            api.Api.Activities = activities;
            return activities;
        }

        static string Log(List<string> log) { lock (log) return string.Join(" | ", log); }

        static bool Until(Func<bool> condition, int milliseconds = 30000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        // Ends every stand-in started for this test: the API's own starts are found by their
        // command line (the user it signs in, or the test's save folder for sport starts), as
        // under Mono their process name is "mono".
        static void EndStandIns(LocalApi api, string username)
        {
            foreach (string directory in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(directory), out pid)) continue;
                string command;
                try { command = File.ReadAllText(Path.Combine(directory, "cmdline")).Replace('\0', ' '); }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { continue; }
                if (!command.Contains("EmpireOfSports.exe") || !command.Contains("--user=" + username + " ") && !command.Contains(api.Save)) continue;
                try { using (var process = Process.GetProcessById(pid)) { process.Kill(); process.WaitForExit(5000); } }
                catch (Exception error) when (error is ArgumentException || error is InvalidOperationException) { }
            }
        }

        // The native session of the account that is not the given one (the stand-in's login),
        // found by the world snapshot the store writes for it.
        static LocalSession NativeSession(LocalApi api, int accountId, string other)
        {
            foreach (string file in Directory.GetFiles(api.Store.BridgeDirectory, "*-world.lua"))
            {
                string ticket = Path.GetFileName(file).Substring(0, Path.GetFileName(file).Length - "-world.lua".Length);
                LocalSession session = ticket == other ? null : api.Store.GetSession(ticket);
                if (session != null && session.Native && session.AccountId == accountId) return session;
            }
            return null;
        }

        [Fact]
        public void PageLaunchStartsTheStandInWhichLogsInNatively()
        {
            using (var api = new LocalApi())
            using (var native = new NativePort(api))
            {
                string ticket = api.Player("launcher1", "Launcher One");
                int account = api.Store.GetAccount(ticket).Id;
                try
                {
                    var answer = api.Call("launch", ticket, new { autoLogin = true });
                    Assert.IsType<int>(answer["pid"]);
                    Assert.True(Until(() => api.Store.HasNativeSession(account)), "The stand-in did not log in.");
                }
                finally { EndStandIns(api, "launcher1"); }
            }
        }

        [Fact]
        public void LaunchSportRecordsTheStandInsResult()
        {
            using (var api = new LocalApi())
            {
                var log = new List<string>();
                Activities(api, "", log);
                string ticket = api.Player("launcher2", "Launcher Two");
                int account = api.Store.GetAccount(ticket).Id;
                try
                {
                    var answer = api.Call("launch-sport", ticket, new { sport = "100m" });
                    Assert.IsType<int>(answer["pid"]);
                    Assert.True(Until(() => api.Store.GetAccount(ticket).Results.Count == 1 && !api.Store.HasSportSession(account)),
                        "No result was recorded: " + Log(log));
                    SportResultRecord result = Assert.Single(api.Store.GetAccount(ticket).Results);
                    Assert.Equal("100m", result.Sport);
                    Assert.Equal(10450, result.TimeMs);
                    Assert.True((int)api.Call("progression", ticket, new { activity = "Athletics" })["totalExperience"] > 0);
                }
                finally { EndStandIns(api, "launcher2"); }
            }
        }

        [Fact]
        public void ActivityFromTheCityReturnsTheCharacterToTheCity()
        {
            using (var api = new LocalApi())
            using (var native = new NativePort(api))
            {
                var log = new List<string>();
                Activities(api, native.PublicKey, log);
                string ticket = api.Player("launcher3", "Launcher Three");
                int account = api.Store.GetAccount(ticket).Id;
                try
                {
                    api.Call("launch", ticket, new { autoLogin = true });
                    LocalSession city = null;
                    Assert.True(Until(() => (city = NativeSession(api, account, null)) != null), "The stand-in did not log in.");
                    // The game reports where the character stands, by the quest's NPC.
                    string state = Path.Combine(api.Store.BridgeDirectory, city.Ticket + "-state.json");
                    File.WriteAllText(state, json.Serialize(new { Zone = CityLocations.Outdoor, X = 0, Y = 0, Z = 0, AngleX = 0, AngleY = 1.5, AngleZ = 0, TourEnabled = true }));
                    api.Store.PollWorldBridge(true);
                    api.Store.QuestCommand(ticket, "accept", "Starter_Run_01", "NPC_Guide_A", "quest-accept-1");
                    api.Store.QuestCommand(ticket, "talk", "Starter_Run_01", "NPC_Guide_A", "quest-talk-1");

                    var request = new NativeInventoryRequest { Method = "LaunchQuestChallenge", Npc = "NPC_Guide_A", QuestCode = "Starter_Run_01",
                        Counter = city.LastInventoryCounter + 1, AvatarId = api.Store.GetAccount(ticket).Avatar.Id, OperationId = "launch-operation-1" };
                    var reply = (Dictionary<string, object>)json.DeserializeObject(json.Serialize(api.Store.ApplyNativeInventoryRequest(city.Ticket, request)));
                    Assert.Null(reply["error"]);
                    Assert.Equal("accepted", ((Dictionary<string, object>)reply["result"])["state"]);

                    // The city closes, the sport runs, and the city opens again with a new login.
                    LocalSession reopened = null;
                    Assert.True(Until(() => (reopened = NativeSession(api, account, city.Ticket)) != null, 60000), "The city did not reopen: " + Log(log));
                    Assert.Null(api.Store.GetSession(city.Ticket));
                    AccountRecord after = api.Store.GetAccount(ticket);
                    SportResultRecord result = Assert.Single(after.Results);
                    Assert.Equal("Starter_Run_01", result.Quest);
                    Assert.Equal(CityLocations.Outdoor, after.Avatar.Zone);
                    Assert.Equal(0, after.Avatar.X);
                    Assert.Equal(1.5, after.Avatar.AngleY);
                }
                finally { EndStandIns(api, "launcher3"); }
            }
        }

        [Fact]
        public void LaunchRefusals()
        {
            using (var api = new LocalApi())
            {
                Activities(api, "", new List<string>());
                Dictionary<string, object> answer;
                api.Call("register", null, new { username = "launcher4", password = LocalApi.Password });
                string bare = (string)api.Call("login", null, new { username = "launcher4", password = LocalApi.Password })["ticket"];
                Assert.Equal(400, api.Post("launch-sport", bare, new { sport = "100m" }, out answer));
                Assert.Contains("character", (string)answer["error"]);

                string ticket = api.Player("launcher5", "Launcher Five");
                Assert.Equal(400, api.Post("launch-sport", ticket, new { sport = "no-such-sport" }, out answer));
                Assert.Equal("Choose an available sport.", answer["error"]);
                // Without autoLogin the stand-in stays open at its login screen.
                int pid = (int)api.Call("launch", ticket, new { autoLogin = false })["pid"];
                try
                {
                    Assert.Equal(400, api.Post("launch", ticket, new { autoLogin = false }, out answer));
                    Assert.Equal("A client is already open.", answer["error"]);
                }
                finally { using (var process = Process.GetProcessById(pid)) { process.Kill(); process.WaitForExit(5000); } }
            }
        }
    }
}
