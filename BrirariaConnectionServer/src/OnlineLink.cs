/*
 * The player's side of online play. OnlineServer is the server file a player loads (its name,
 * address, certificate pin and the public key the game encrypts its credentials with), checked
 * when loaded. OnlineLink opens a pinned connection to that server and says this client's
 * revision first; OnlineRefusal is what a server's refusal becomes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MideNix
{
    public sealed class OnlineServer
    {
        public string Name;
        public string host;
        public int port;
        public string certificatePin;
        public string publicKey;

        public static OnlineServer Load(string file)
        {
            var server = new JavaScriptSerializer().Deserialize<OnlineServer>(File.ReadAllText(file));
            if (server == null) throw new InvalidDataException("The server file is empty.");
            // The name becomes a save folder of its own, so it must be a plain folder name anywhere.
            if (server.Name == null || server.Name.Length > 64 || !Regex.IsMatch(server.Name, "\\A[A-Za-z0-9](?:[A-Za-z0-9 ._-]*[A-Za-z0-9])?\\z"))
                throw new InvalidDataException("The server file's Name must be a plain folder name (letters, digits, space, '.', '_', '-').");
            if (String.IsNullOrEmpty(server.host)) throw new InvalidDataException("The server file has no host.");
            if (server.port < 1 || server.port > 65535) throw new InvalidDataException("The server file's port must be 1..65535.");
            if (server.certificatePin == null || !Regex.IsMatch(server.certificatePin, "\\A[0-9A-Fa-f]{64}\\z"))
                throw new InvalidDataException("The server file's certificatePin must be a SHA-256 pin of 64 hex digits.");
            if (String.IsNullOrEmpty(server.publicKey)) throw new InvalidDataException("The server file has no publicKey.");
            return server;
        }
    }

    public static class OnlineLink
    {
        public static RemoteClient Connect(OnlineServer server, int revision)
        {
            var client = new RemoteClient(server.host, server.port, server.certificatePin);
            try { Verify(client, server, revision); }
            catch { client.Dispose(); throw; }
            return client;
        }

        // The server answers "hello" with its own revision, or refuses a client version it does not play.
        public static void Verify(RemoteClient client, OnlineServer server, int revision)
        {
            try { client.Call("hello", null, new Dictionary<string, object> { { "revision", revision } }); }
            catch (RemoteServiceException refused) { throw new OnlineRefusal(refused.Message); }
        }
    }

    public sealed class OnlineRefusal : Exception
    {
        public OnlineRefusal(string message) : base(message) { }
    }
}
