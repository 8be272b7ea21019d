/*
 * The online twin of ConnectionListener: a single-threaded, polling TCP listener on loopback for
 * the game's native connection. Until login each frame is relayed to the online server over a
 * RemoteClient of the game connection's own (checked by Verify when made; a failure is answered
 * to the game as a login failure with the status Refusal gives). After login it answers
 * inactivity probes itself and, every 200 ms, carries the game's changed bridge files to the
 * server and writes back the snapshot's profile, world and options files, handing a snapshot's
 * launch to Launch. A lost server link is resumed; a lost game connection closes the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MideNix
{
    public sealed class RemoteBridgeListener : IDisposable
    {
        sealed class Peer
        {
            public TcpClient Client;
            public string Name;
            public F4StreamBuffer Buffer = new F4StreamBuffer();
            public RemoteClient Remote;
            public string Ticket;
            public DateTime NextPoll, ResumeUntil;
            // Write times of the bridge files already carried, and the text of the files written back.
            public Dictionary<string, DateTime> Sent = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            public Dictionary<string, string> Written = new Dictionary<string, string>(StringComparer.Ordinal);
        }
        // The game's request files after the position file: suffix, size limit (as the solo poll
        // reads them) and the server operation that applies them.
        static readonly string[][] Requests = {
            new[] { "-chat-send.json", "32768", "native/chat" },
            new[] { "-inventory-send.json", "8192", "native/inventory" },
            new[] { "-race-send.json", "1024", "native/race" },
            new[] { "-race-input.json", "16384", "native/race-input" } };
        readonly TcpListener listener;
        readonly List<Peer> peers = new List<Peer>();
        readonly string host, pin, bridge;
        readonly int port;
        readonly Action<string> log;
        int nextPeer;
        public Action<RemoteClient> Verify;
        public Func<Exception, int> Refusal;
        public Action<Dictionary<string, object>> Launch;
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public RemoteBridgeListener(int nativePort, string serverHost, int serverPort, string certificatePin,
            string bridgeDirectory, Action<string> logger)
        {
            host = serverHost; port = serverPort; pin = certificatePin; bridge = bridgeDirectory;
            log = logger ?? delegate { };
            Directory.CreateDirectory(bridge);
            listener = new TcpListener(IPAddress.Loopback, nativePort); listener.Server.ExclusiveAddressUse = true;
            listener.Start(4);
        }

        // Page calls for a ticket whose game is logged in go over that game's link.
        public Func<string, Dictionary<string, object>, object> Link(string ticket)
        {
            foreach (Peer peer in peers.ToArray())
                if (ticket != null && peer.Ticket == ticket && peer.Remote != null)
                {
                    RemoteClient remote = peer.Remote;
                    return (operation, data) => remote.Call(operation, ticket, data);
                }
            return null;
        }

        public void ProcessOne()
        {
            if (listener.Pending())
            {
                TcpClient accepted = listener.AcceptTcpClient();
                var endpoint = (IPEndPoint)accepted.Client.RemoteEndPoint;
                if (peers.Count >= 4 || !IPAddress.IsLoopback(endpoint.Address)) { accepted.Close(); log("REJECTED peer or connection limit"); }
                else
                {
                    accepted.NoDelay = true; accepted.SendTimeout = 1000;
                    var peer = new Peer { Client = accepted, Name = "online" + (++nextPeer).ToString("D3", System.Globalization.CultureInfo.InvariantCulture) };
                    peers.Add(peer); log(peer.Name + " ACCEPTED " + endpoint + " TCP");
                }
            }
            foreach (Peer peer in peers.ToArray())
            {
                try
                {
                    if (peer.Client.Available == 0)
                    {
                        if (peer.Client.Client.Poll(0, SelectMode.SelectRead)) { Close(peer, "game disconnected"); continue; }
                    }
                    else
                    {
                        byte[] chunk = new byte[Math.Min(8192, peer.Client.Available)];
                        int read = peer.Client.GetStream().Read(chunk, 0, chunk.Length);
                        if (read == 0) { Close(peer, "game disconnected"); continue; }
                        foreach (byte[] raw in peer.Buffer.Append(chunk, read)) Frame(peer, raw);
                    }
                    if (peer.Ticket != null && peers.Contains(peer) && DateTime.UtcNow >= peer.NextPoll) Carry(peer);
                }
                catch (Exception exception)
                {
                    // Transport, framing and server refusals close only this game connection.
                    if (peers.Contains(peer)) Close(peer, "error: " + exception.Message);
                    if (!(Transport(exception) || exception is RemoteServiceException || exception is OnlineRefusal)) throw;
                }
            }
        }

        // A new link to the server, checked by Verify before anything is sent over it.
        RemoteClient Connect()
        {
            var remote = new RemoteClient(host, port, pin);
            try { if (Verify != null) Verify(remote); }
            catch { remote.Dispose(); throw; }
            return remote;
        }

        void Send(Peer peer, byte[] bytes) { peer.Client.GetStream().Write(bytes, 0, bytes.Length); }

        void Frame(Peer peer, byte[] raw)
        {
            GameFrame frame; string error;
            if (!GameProtocol.TryParse(raw, out frame, out error)) { log(peer.Name + " IGNORED " + error); return; }
            if (peer.Ticket != null)
            {
                // After login this side answers inactivity probes, as the solo listener does, and ignores other frames.
                byte[] probeReply = GameProtocol.InactivityProbeResponse(frame);
                if (probeReply != null) Send(peer, probeReply);
                return;
            }
            Dictionary<string, object> result;
            try
            {
                if (peer.Remote == null) peer.Remote = Connect();
                result = (Dictionary<string, object>)peer.Remote.Call("native/frame", null,
                    new Dictionary<string, object> { { "frame", Convert.ToBase64String(raw) } });
            }
            catch (Exception failure)
            {
                // The link is dropped, and the game gets the login failure whose status Refusal
                // chooses; 0 means no answer, and the game connection closes.
                if (peer.Remote != null) { peer.Remote.Dispose(); peer.Remote = null; }
                int status = Refusal == null ? 0 : Refusal(failure is AggregateException && failure.InnerException != null ? failure.InnerException : failure);
                if (status == 0 || !frame.Correlator.HasValue) throw;
                byte[] payload = new byte[8]; GameProtocol.Write32(payload, 4, (uint)status);
                Send(peer, NativeAuthProbe.Reply(frame, 0x71, payload));
                log(peer.Name + " AUTH_FAILURE_SENT status=" + status + " (" + failure.Message + ")");
                return;
            }
            object reply, ticket;
            if (result.TryGetValue("reply", out reply) && reply is string) Send(peer, Convert.FromBase64String((string)reply));
            if (result.TryGetValue("ticket", out ticket) && ticket is string)
            {
                peer.Ticket = (string)ticket; peer.NextPoll = DateTime.UtcNow;
                log(peer.Name + " LOGGED_IN on the server");
            }
        }

        // Carries the changed bridge files to the server and writes back each snapshot it returns.
        void Carry(Peer peer)
        {
            peer.NextPoll = DateTime.UtcNow.AddMilliseconds(200);
            if (peer.Remote == null && !Resume(peer)) return;
            try
            {
                string text; bool applied = false, state = Changed(peer, "-state.json", 4096, out text);
                if (state) WriteBack(peer, Apply(peer, "native/state", text));
                foreach (string[] request in Requests)
                    if (Changed(peer, request[0], int.Parse(request[1]), out text)) { Apply(peer, request[2], text); applied = true; }
                if (!state || applied) WriteBack(peer, peer.Remote.Call("native/snapshot", peer.Ticket, null));
            }
            catch (Exception lost)
            {
                if (!Transport(lost)) throw;
                // The server keeps the session for a minute; every file is sent again after resuming.
                peer.Remote.Dispose(); peer.Remote = null; peer.Sent.Clear();
                peer.ResumeUntil = DateTime.UtcNow.AddSeconds(60);
                log(peer.Name + " server link lost (" + lost.Message + "); resuming");
            }
        }

        // A refused request is dropped as the solo poll drops a bad file; a lost session is not.
        object Apply(Peer peer, string operation, string text)
        {
            try { return peer.Remote.Call(operation, peer.Ticket, new Dictionary<string, object> { { "text", text } }); }
            catch (RemoteServiceException refused) { if (refused.Code == "Invalid") return null; throw; }
        }

        bool Changed(Peer peer, string suffix, int limit, out string text)
        {
            text = null;
            string path = Path.Combine(bridge, peer.Ticket + suffix);
            if (!File.Exists(path)) return false;
            var info = new FileInfo(path);
            DateTime sent;
            if (info.Length > limit || (peer.Sent.TryGetValue(suffix, out sent) && sent == info.LastWriteTimeUtc)) return false;
            // A file being written is read again on the next poll.
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.UTF8)) text = reader.ReadToEnd();
            }
            catch (IOException) { return false; }
            peer.Sent[suffix] = info.LastWriteTimeUtc;
            return text.Length > 0;
        }

        void WriteBack(Peer peer, object snapshot)
        {
            var files = snapshot as Dictionary<string, object>;
            if (files == null) return;
            object value;
            if (files.TryGetValue("profile", out value)) Write(peer, "-profile.lua", value as string, true);
            if (files.TryGetValue("world", out value)) Write(peer, "-world.lua", value as string, false);
            if (files.TryGetValue("options", out value)) Write(peer, "-options.lua", value as string, true);
            if (files.TryGetValue("launch", out value) && value is Dictionary<string, object> && Launch != null)
                Launch((Dictionary<string, object>)value);
        }

        // The world file is rewritten in place as the store writes it; the others are replaced whole.
        void Write(Peer peer, string suffix, string text, bool replace)
        {
            string previous;
            if (text == null || (peer.Written.TryGetValue(suffix, out previous) && previous == text)) return;
            string path = Path.Combine(bridge, peer.Ticket + suffix);
            byte[] bytes = new UTF8Encoding(false).GetBytes(text);
            // A file the game holds is written with the next snapshot.
            try
            {
                if (replace)
                {
                    File.WriteAllBytes(path + ".tmp", bytes);
                    if (File.Exists(path)) File.Replace(path + ".tmp", path, null); else File.Move(path + ".tmp", path);
                }
                else using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                    { stream.SetLength(0); stream.Write(bytes, 0, bytes.Length); }
            }
            catch (IOException) { return; }
            peer.Written[suffix] = text;
        }

        // Tries once a second to take the session over on a new link, until the server's
        // resume window has passed or the server says the session is gone.
        bool Resume(Peer peer)
        {
            if (DateTime.UtcNow > peer.ResumeUntil) { Close(peer, "server link not resumed"); return false; }
            peer.NextPoll = DateTime.UtcNow.AddSeconds(1);
            RemoteClient remote = null;
            try
            {
                remote = Connect();
                object snapshot = remote.Call("native/resume", peer.Ticket, null);
                peer.Remote = remote; remote = null;
                log(peer.Name + " server link resumed");
                WriteBack(peer, snapshot);
                return true;
            }
            catch (RemoteServiceException refused) when (refused.Code != "SessionBusy") { Close(peer, "session not resumed: " + refused.Message); return false; }
            catch (Exception failure) when (Transport(failure) || failure is RemoteServiceException ||
                failure is System.Security.Authentication.AuthenticationException) { return false; }
            finally { if (remote != null) remote.Dispose(); }
        }

        // Mono's SslStream reports a write to a broken link as an AggregateException.
        static bool Transport(Exception error)
        {
            return error is IOException || error is SocketException || error is ObjectDisposedException ||
                error is InvalidDataException || error is AggregateException;
        }

        // A closed game connection ends its session on the server.
        void Close(Peer peer, string reason)
        {
            if (peer.Remote != null)
            {
                try { if (peer.Ticket != null) peer.Remote.Call("native/close", peer.Ticket, null); }
                catch (Exception failure) when (Transport(failure) || failure is ArgumentException || failure is UnauthorizedAccessException) { }
                peer.Remote.Dispose(); peer.Remote = null;
            }
            log(peer.Name + " CLOSED " + reason);
            peer.Client.Close(); peers.Remove(peer);
        }

        public void Dispose()
        {
            foreach (Peer peer in peers.ToArray()) Close(peer, "bridge stopped");
            listener.Stop();
        }
    }
}
