using System;
using System.Collections.Generic;
using System.IO;

namespace MideNix
{
    // Serves the game's local ports for online play: the native port is bridged to
    // the remote server, and the page port forwards its requests there.
    public sealed class OnlineHost : IDisposable
    {
        readonly OnlineServer server;
        readonly int revision;
        readonly Action<string> log;
        readonly RemoteBridgeListener bridge;
        readonly AccountApi api;
        readonly OnlineActivities activities;
        public readonly string SaveDirectory;

        public int NativePort { get { return bridge.Port; } }
        public int HttpPort { get { return api.Port; } }

        public OnlineHost(string root, string privateDirectory, OnlineServer onlineServer,
            int nativePort, int httpPort, Action<string> logger, int ownRevision = 12,
            IOnlineGame game = null)
        {
            server = onlineServer;
            revision = ownRevision;
            log = logger ?? delegate { };
            // Accounts for online play are kept in a save folder of their own per server.
            SaveDirectory = Path.Combine(Path.GetFullPath(privateDirectory), "online", server.Name);
            var store = new AccountStore(SaveDirectory);
            store.ConfigureItems(new ItemCatalog(
                Path.Combine(root, "research", "full-game", "original-items.json"),
                Path.Combine(root, "local-service", "content", "economy-rules.json"),
                Path.Combine(root, "local-service", "content", "collector-items.json")));

            // Logins are checked against the server; a refused login or an unreachable
            // server is logged and answered with the game's refusal code.
            bridge = new RemoteBridgeListener(nativePort, server.host, server.port, server.certificatePin,
                Path.Combine(Path.GetFullPath(privateDirectory), "bridge"), log);
            bridge.Verify = client =>
            {
                try { OnlineLink.Verify(client, server, revision); }
                catch (OnlineRefusal refusal) { log("Online login refused: " + refusal.Message); throw; }
            };
            bridge.Refusal = error =>
            {
                var refusal = error as OnlineRefusal;
                if (refusal != null) return refusal.Message.Contains("version") ? 19 : 4;
                if (error is System.Security.Authentication.AuthenticationException ||
                    error is IOException || error is System.Net.Sockets.SocketException)
                {
                    log("Online login refused: the server at " + server.host + ":" + server.port +
                        (error is System.Security.Authentication.AuthenticationException
                            ? " did not prove the identity recorded in the connection file."
                            : " does not answer.") + " Nothing was sent to it.");
                    return 7;
                }
                return 0;
            };
            try { api = new AccountApi(httpPort, store, root, log, false); }
            catch { bridge.Dispose(); throw; }
            // Page requests the account service does not answer itself go to the server.
            api.Online = Forward;
            if (game != null)
            {
                var concrete = game as OnlineGameProcess;
                if (concrete != null) concrete.Api = api;
                // Launch packets from the bridge go to the activities, which also
                // serve the launch pages.
                activities = new OnlineActivities(server, revision, root,
                    Path.Combine(Path.GetFullPath(privateDirectory), "bridge"), log, game);
                bridge.Launch = activities.Accept;
            }
        }

        public OnlineActivities Activities { get { return activities; } }

        public void Check() { OnlineLink.Connect(server, revision).Dispose(); }

        public void ProcessOne()
        {
            bridge.ProcessOne();
            api.ProcessOne();
        }

        // Answers the page requests of online play: the avatar options locally,
        // launches through the activities, and everything else through the bridge's
        // open link or a connection of its own to the server.
        object Forward(string method, string path, string ticket, Dictionary<string, object> data)
        {
            string messageType = path.Substring(5);
            if (messageType == "avatar-options")
                return new { heads = CharacterAppearanceCatalog.Heads(),
                    hairs = CharacterAppearanceCatalog.Hairs() };
            try
            {
                if (messageType == "launch" || messageType == "launch-sport" ||
                    messageType == "launch-quest")
                {
                    // Without a game there is nothing to launch.
                    if (activities == null)
                        throw new ArgumentException("In online play the game is started from its own shortcut, not from this page.");
                    return activities.Page(messageType, ticket, data);
                }
                // A ticket with an open link is answered over it; any other request
                // gets a connection of its own.
                Func<string, Dictionary<string, object>, object> replies = bridge.Link(ticket);
                if (replies != null) return replies(messageType, data);
                using (var link = OnlineLink.Connect(server, revision))
                    return link.Call(messageType, ticket, data);
            }
            catch (RemoteServiceException mapped)
            {
                if (mapped.Code == "Unauthorized" || mapped.Code == "SessionExpired" ||
                    mapped.Code == "SessionOwner")
                    throw new UnauthorizedAccessException(mapped.Message);
                throw;
            }
            catch (IOException) { throw new ArgumentException("The connection to the server was lost. Try again."); }
            catch (System.Net.Sockets.SocketException) { throw new ArgumentException("The connection to the server was lost. Try again."); }
        }

        public void Dispose()
        {
            bridge.Dispose();
            api.Dispose();
        }
    }
}
