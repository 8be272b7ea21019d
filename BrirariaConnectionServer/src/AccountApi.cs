/*
 * The local account service's web side: a small HTTP server on 127.0.0.1 that serves the pages
 * under root/local-service/web and answers JSON requests under /api/<messageType>. A page posts a
 * JSON object; its "ticket" field is the session ticket and the other fields are the request's
 * data. In online play every /api/ request goes to Online; otherwise Route answers it from the
 * store. Route is the one table of web-facing store calls, which the online server also uses, so a
 * page works the same in solo and online play. StartOnlineGame starts the city client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace MideNix
{
    public sealed class AccountApi : IDisposable
    {
        readonly AccountStore store;
        readonly string root, web;
        readonly Action<string> log;
        readonly bool localLaunch;
        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        IAsyncResult pending;

        public readonly int Port;
        // Set in online play: answers every /api/ request (method, path, ticket, data).
        public Func<string, string, string, Dictionary<string, object>, object> Online;
        // Solo play: the public login key file a launched city client encrypts its credentials with.
        public string LoginKeyPath;
        // Solo play: runs the pages' sport and quest launches and the activities the city asks for.
        public LocalActivities Activities;
        // The city client this API started last. Under Mono a managed client runs as "mono", so
        // the name check cannot see it; an activity from the city ends it if it stays open.
        Process cityClient;
        readonly object cityGate = new object();

        // localLaunch: the page's "launch" request starts the city client on this machine (solo
        // play); online play passes false, as its launches go through its own activities.
        public AccountApi(int httpPort, AccountStore accountStore, string projectRoot, Action<string> logger, bool localLaunch)
        {
            store = accountStore;
            root = Path.GetFullPath(projectRoot);
            web = Path.Combine(root, "local-service", "web");
            log = logger ?? delegate { };
            this.localLaunch = localLaunch;
            if (httpPort == 0)
            {
                // Port 0 asks for a free port: a throwaway listener finds one.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                httpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = httpPort;
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
        }

        // Answers at most one request, waiting no more than 50 ms for it, then polls the bridge.
        public void ProcessOne()
        {
            if (pending == null) pending = listener.BeginGetContext(null, null);
            if (pending.AsyncWaitHandle.WaitOne(50))
            {
                IAsyncResult done = pending;
                pending = null;
                Handle(listener.EndGetContext(done));
            }
            if (store != null) store.PollWorldBridge();
            if (Activities != null) Activities.ProcessOne();
        }

        void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            int status = 200;
            string type = "application/json; charset=utf-8";
            byte[] body;
            try
            {
                if (path.StartsWith("/api/", StringComparison.Ordinal))
                    body = Encoding.UTF8.GetBytes(json.Serialize(Answer(context.Request, path)));
                else
                {
                    string file = path == "/" ? Path.Combine(web, "index.html")
                        : Path.GetFullPath(Path.Combine(web, Uri.UnescapeDataString(path).TrimStart('/')));
                    if (!file.StartsWith(web + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        { status = 403; body = Error("That path is outside the pages."); }
                    else if (!File.Exists(file)) { status = 404; body = Error("Not found."); }
                    else { body = File.ReadAllBytes(file); type = ContentType(file); }
                }
            }
            catch (UnauthorizedAccessException error) { status = 401; body = Error(error.Message); }
            catch (ArgumentException error) { status = 400; body = Error(error.Message); }
            catch (Exception error)
            {
                log("A page request to " + path + " failed: " + error.Message);
                status = 500; body = Error("The service failed to answer; see its log.");
            }
            HttpListenerResponse response = context.Response;
            // The game's browser opens the in-game pages from file:// URLs, whose origin is "null".
            if (context.Request.Headers["Origin"] == "null") response.AddHeader("Access-Control-Allow-Origin", "null");
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        byte[] Error(string message) { return Encoding.UTF8.GetBytes(json.Serialize(new { error = message })); }

        static string ContentType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".js": return "application/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".png": return "image/png";
                case ".json": return "application/json; charset=utf-8";
                default: return "application/octet-stream";
            }
        }

        // The body is a JSON object (an empty body is an empty one); "ticket" is taken out of it.
        object Answer(HttpListenerRequest request, string path)
        {
            string text;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
            object body = new Dictionary<string, object>();
            // Malformed JSON is the caller's error; Mono's serializer reports some of it as invalid operations.
            try { if (text.Trim().Length != 0) body = json.DeserializeObject(text); }
            catch (InvalidOperationException) { throw new ArgumentException("The request is not valid JSON."); }
            var data = body as Dictionary<string, object>;
            if (data == null) throw new ArgumentException("Send the request as a JSON object.");
            string ticket = Text(data, "ticket", false);
            data.Remove("ticket");
            if (Online != null) return Online(request.HttpMethod, path, ticket, data);
            string messageType = path.Substring(5);
            if (localLaunch && messageType == "launch") return Launch(ticket, data);
            if (Activities != null && (messageType == "launch-sport" || messageType == "launch-quest")) return Activities.Page(messageType, ticket, data);
            return Route(store, messageType, ticket, data);
        }

        // Solo play: opens the city client, signed in through a launch grant when autoLogin is set.
        object Launch(string ticket, Dictionary<string, object> data)
        {
            Process[] running = Process.GetProcessesByName("EmpireOfSports");
            foreach (Process p in running) p.Dispose();
            bool open;
            lock (cityGate) open = cityClient != null && !cityClient.HasExited;
            if (running.Length != 0 || open) throw new ArgumentException("A client is already open.");
            bool tour = Flag(data, "tour");
            if (!Flag(data, "autoLogin"))
                return new { pid = StartOnlineGame(tour, null, null, null),
                    message = "The original login screen is opening. Enter your account credentials and click Connect." };
            var grant = (Dictionary<string, object>)json.DeserializeObject(json.Serialize(store.OnlineOperation("launch/grant", ticket, null)));
            return new { pid = StartOnlineGame(tour, (string)grant["username"], (string)grant["grant"], LoginKeyPath),
                message = "Signing your character in through the original native login." };
        }

        // Starts the city client; username and grant sign it in, keyPath is the server's public key
        // file (null leaves the client's own). Returns the process id.
        public int StartOnlineGame(bool tour, string username, string grant, string keyPath)
        {
            NativeBrowserSetup.Prepare(root);
            string city = Path.Combine(root, "working", "installed-client-1.230", "BriraRia-City");
            string arguments = "--passphrase=\"All your base are belong to us\" --overridecfg=\"" + Path.Combine(root, "local-service", "local-clock.cfg") + "\"";
            if (tour) arguments += " --tour";
            if (username != null) arguments += " --user=\"" + username + "\" --grant=\"" + grant + "\"";
            if (keyPath != null) arguments += " --key=\"" + keyPath + "\"";
            var info = new ProcessStartInfo(Path.Combine(city, "EmpireOfSports.exe"), arguments);
            info.WorkingDirectory = city;
            info.UseShellExecute = false;
            Process started = Process.Start(info);
            lock (cityGate)
            {
                if (cityClient != null) cityClient.Dispose();
                cityClient = started;
            }
            return started.Id;
        }

        // Ends the city client this API started, if it still runs.
        internal void EndCity()
        {
            lock (cityGate)
                if (cityClient != null && !cityClient.HasExited)
                    try { cityClient.Kill(); }
                    catch (InvalidOperationException) { } // it exited meanwhile
        }

        public void Dispose() { listener.Close(); }

        static readonly object Ok = new { ok = true };

        /*
         * Message types (ticket t, data d; "op" is d.operationId):
         *   register, login, logout, characters, create-character, select-character, create-avatar,
         *   avatar-options, inventory, shop, buy, sell, equip, unequip, equip-slot, unequip-slot,
         *   transfer, open-pack, use-consumable, use-health-item, health, training, progression,
         *   talent-tree, owned-talents, learn-talent, talent-reset-costs, reset-talents, missions,
         *   story-mode, quest-journal, quest-command, quest-challenge, nearby-npcs, object-dialog,
         *   object-dialog-command, community, community-command, social, find-character,
         *   friend-request, friend-request-id, friend-accept, friend-decline, friend-cancel,
         *   friend-remove, block, unblock, group-create, group-invite, group-accept, group-decline,
         *   group-cancel, group-leader, group-kick, group-leave, group-disband, race-room,
         *   world-status, travel, and the operations of OnlineOperation: exit, launch/grant,
         *   sport/begin, sport/start, sport/result, sport/snapshot, sport/end, sport/return,
         *   sport/status, sport/done.
         */
        static readonly Dictionary<string, Func<AccountStore, string, Dictionary<string, object>, object>> Routes =
            new Dictionary<string, Func<AccountStore, string, Dictionary<string, object>, object>>(StringComparer.Ordinal)
        {
            { "register", (s, t, d) => new { username = s.Register(Text(d, "username"), Text(d, "password")).Username } },
            { "login", (s, t, d) => Login(s, Text(d, "username"), Text(d, "password")) },
            { "logout", (s, t, d) => { s.Logout(t); return Ok; } },
            { "characters", (s, t, d) => s.ListCharacters(t) },
            { "create-character", (s, t, d) => s.CreateCharacter(t, d) },
            { "select-character", (s, t, d) => s.SelectCharacter(t, Int(d, "avatarId")) },
            { "create-avatar", (s, t, d) => Text(d, "gender", false) == null ? s.CreateAvatar(t, Text(d, "name"), Int(d, "height"), Number(d, "build"))
                : s.CreateAvatar(t, Text(d, "name"), Int(d, "height"), Number(d, "build"), Text(d, "gender"), Text(d, "head", false), Text(d, "hair", false)) },
            { "avatar-options", (s, t, d) => new { heads = CharacterAppearanceCatalog.Heads(), hairs = CharacterAppearanceCatalog.Hairs() } },
            { "inventory", (s, t, d) => s.GetInventory(t) },
            { "shop", (s, t, d) => s.GetShop(t, Text(d, "activity", false), Text(d, "category", false), Text(d, "search", false), Int(d, "page", 1), Int(d, "size", 50)) },
            { "buy", (s, t, d) => s.BuyItem(t, Text(d, "offerId"), Text(d, "operationId")) },
            { "sell", (s, t, d) => s.SellItem(t, Long(d, "goodId"), Text(d, "operationId")) },
            { "equip", (s, t, d) => s.EquipItem(t, Long(d, "goodId"), Text(d, "operationId")) },
            { "unequip", (s, t, d) => s.UnequipItem(t, Long(d, "goodId"), Text(d, "operationId")) },
            { "equip-slot", (s, t, d) => s.EquipSportSlot(t, Long(d, "goodId"), Int(d, "slotId"), Text(d, "operationId")) },
            { "unequip-slot", (s, t, d) => s.UnequipEquipmentSlot(t, Int(d, "slotId"), Text(d, "operationId")) },
            { "transfer", (s, t, d) => s.TransferItem(t, Long(d, "goodId"), Text(d, "recipient"), Text(d, "operationId")) },
            { "open-pack", (s, t, d) => s.OpenGoodPack(t, Long(d, "goodId"), Text(d, "operationId")) },
            { "use-consumable", (s, t, d) => s.UseConsumable(t, Long(d, "goodId"), Text(d, "operationId")) },
            { "use-health-item", (s, t, d) => s.UseHealthItem(t, Long(d, "goodId"), Text(d, "operationId")) },
            { "health", (s, t, d) => s.GetHealth(t) },
            { "training", (s, t, d) => s.GetTraining(t) },
            { "progression", (s, t, d) => s.GetProgression(t, Text(d, "activity")) },
            { "talent-tree", (s, t, d) => s.GetTalentTree(t, Text(d, "activity")) },
            { "owned-talents", (s, t, d) => s.GetOwnedTalents(t, Text(d, "activity")) },
            { "learn-talent", (s, t, d) => s.LearnTalent(t, Text(d, "code"), Text(d, "operationId")) },
            { "talent-reset-costs", (s, t, d) => s.GetTalentResetCosts(t, Text(d, "activity")) },
            { "reset-talents", (s, t, d) => s.ResetTalents(t, Text(d, "activity"), Int(d, "silver"), Int(d, "gold"), Text(d, "operationId")) },
            { "missions", (s, t, d) => s.GetMissions(t) },
            { "story-mode", (s, t, d) => s.GetStoryMode(t) },
            { "quest-journal", (s, t, d) => s.GetQuestJournal(t, Text(d, "npc", false), Int(d, "page", 1), Text(d, "filter", false)) },
            { "quest-command", (s, t, d) => s.QuestCommand(t, Text(d, "action"), Text(d, "code"), Text(d, "npc"), Text(d, "operationId"), Long(d, "objectiveId", 0)) },
            { "quest-challenge", (s, t, d) => s.GetQuestChallenge(t, Text(d, "code")) },
            { "nearby-npcs", (s, t, d) => s.GetNearbyNpcs(t) },
            { "object-dialog", (s, t, d) => s.GetObjectDialog(t, Text(d, "dialogCode")) },
            { "object-dialog-command", (s, t, d) => s.ObjectDialogCommand(t, Text(d, "dialogCode"), Text(d, "action"), Text(d, "code"), Text(d, "operationId")) },
            { "community", (s, t, d) => s.GetCommunity(t, Text(d, "kind"), Text(d, "npc"), Int(d, "page", 1)) },
            { "community-command", (s, t, d) => s.CommunityCommand(t, Text(d, "kind"), Text(d, "npc"), Text(d, "payload"), Text(d, "operationId")) },
            { "social", (s, t, d) => s.GetSocial(t) },
            { "find-character", (s, t, d) => s.FindSocialCharacter(t, Text(d, "characterName")) },
            { "friend-request", (s, t, d) => s.RequestFriend(t, Text(d, "characterName")) },
            { "friend-request-id", (s, t, d) => s.RequestFriendById(t, Int(d, "avatarId")) },
            { "friend-accept", (s, t, d) => s.AcceptFriend(t, Long(d, "requestId")) },
            { "friend-decline", (s, t, d) => s.DeclineFriend(t, Long(d, "requestId")) },
            { "friend-cancel", (s, t, d) => s.CancelFriend(t, Long(d, "requestId")) },
            { "friend-remove", (s, t, d) => s.RemoveFriend(t, Int(d, "avatarId")) },
            { "block", (s, t, d) => s.BlockCharacter(t, Int(d, "avatarId")) },
            { "unblock", (s, t, d) => s.UnblockCharacter(t, Int(d, "avatarId")) },
            { "group-create", (s, t, d) => s.CreateTemporaryGroup(t) },
            { "group-invite", (s, t, d) => s.InviteTemporaryGroupMember(t, Text(d, "characterName")) },
            { "group-accept", (s, t, d) => s.AcceptTemporaryGroupInvitation(t, Long(d, "requestId")) },
            { "group-decline", (s, t, d) => s.DeclineTemporaryGroupInvitation(t, Long(d, "requestId")) },
            { "group-cancel", (s, t, d) => s.CancelTemporaryGroupInvitation(t, Long(d, "requestId")) },
            { "group-leader", (s, t, d) => s.TransferTemporaryGroupLeadership(t, Int(d, "avatarId")) },
            { "group-kick", (s, t, d) => s.KickTemporaryGroupMember(t, Int(d, "avatarId")) },
            { "group-leave", (s, t, d) => s.LeaveTemporaryGroup(t) },
            { "group-disband", (s, t, d) => s.DisbandTemporaryGroup(t) },
            { "race-room", (s, t, d) => s.GetRaceRoomSnapshot(t) },
            { "world-status", (s, t, d) => s.WorldStatus(t) },
            { "travel", (s, t, d) => new { requestId = s.RequestTravel(t, Text(d, "scene")) } },
        };

        // The operations of OnlineOperation keep their own names as message types.
        static AccountApi()
        {
            foreach (string operation in new[] { "exit", "launch/grant", "sport/begin", "sport/start", "sport/result",
                "sport/snapshot", "sport/end", "sport/return", "sport/status", "sport/done" })
                Routes.Add(operation, (s, t, d) => s.OnlineOperation(operation, t, d));
        }

        // One web-facing store call per message type; a missing data dictionary reads as empty.
        public static object Route(AccountStore store, string messageType, string ticket, Dictionary<string, object> data)
        {
            Func<AccountStore, string, Dictionary<string, object>, object> route;
            if (messageType == null || !Routes.TryGetValue(messageType, out route))
                throw new ArgumentException("Unknown request " + messageType + ".");
            return route(store, ticket, data ?? new Dictionary<string, object>(StringComparer.Ordinal));
        }

        static object Login(AccountStore store, string username, string password)
        {
            int status;
            LocalSession session = store.Authenticate(username, password, false, out status);
            if (session == null) throw new UnauthorizedAccessException(status == 9 ? "Unknown login." : "Wrong login or password.");
            return new { ticket = session.Ticket };
        }

        // Field readers: a required field that is missing or of the wrong type is an ArgumentException.
        static object Field(Dictionary<string, object> data, string name, bool required)
        {
            object value;
            if ((!data.TryGetValue(name, out value) || value == null) && required) throw new ArgumentException("Missing " + name + ".");
            return value;
        }

        static string Text(Dictionary<string, object> data, string name, bool required = true)
        {
            object value = Field(data, name, required);
            if (value != null && !(value is string)) throw new ArgumentException(name + " must be text.");
            return (string)value;
        }

        static long Long(Dictionary<string, object> data, string name)
        {
            object value = Field(data, name, true);
            if (value is int || value is long) return Convert.ToInt64(value);
            throw new ArgumentException(name + " must be a whole number.");
        }

        static long Long(Dictionary<string, object> data, string name, long fallback) { return Field(data, name, false) == null ? fallback : Long(data, name); }

        static int Int(Dictionary<string, object> data, string name)
        {
            long value = Long(data, name);
            if (value < int.MinValue || value > int.MaxValue) throw new ArgumentException(name + " is out of range.");
            return (int)value;
        }

        static int Int(Dictionary<string, object> data, string name, int fallback) { return Field(data, name, false) == null ? fallback : Int(data, name); }

        static double Number(Dictionary<string, object> data, string name)
        {
            object value = Field(data, name, true);
            if (value is int || value is long || value is decimal || value is double) return Convert.ToDouble(value);
            throw new ArgumentException(name + " must be a number.");
        }

        static bool Flag(Dictionary<string, object> data, string name)
        {
            object value = Field(data, name, false);
            if (value == null) return false;
            if (!(value is bool)) throw new ArgumentException(name + " must be true or false.");
            return (bool)value;
        }
    }
}
