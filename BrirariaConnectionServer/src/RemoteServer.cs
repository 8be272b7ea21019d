/*
 * The online server that players' links connect to: a TLS 1.2 listener on loopback, one thread per
 * connection, each request frame a RemoteRequest answered with a RemoteResponse. A connection
 * first says its revision ("hello"). The game's login frames go to a NativeAuthProbe of the
 * connection's own, and the session it logs in is attached to the connection; the transport calls
 * ("native/...") are allowed only to the connection that owns the session. A lost connection
 * detaches its session, which a new connection may resume. Every other operation goes through the
 * account API's route table. WriteServerFile writes the file players load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MideNix
{
    public sealed class RemoteServer : IDisposable
    {
        // One client connection: its owner id, its login probe and the game session it holds.
        sealed class Connection
        {
            public string Owner;
            public NativeAuthProbe Probe;
            public string Ticket;
            public bool Verified;
        }
        readonly TcpListener listener;
        readonly X509Certificate2 certificate;
        readonly AccountStore store;
        readonly string keyPath;
        readonly Action<string> log;
        readonly int revision;
        readonly List<TcpClient> open = new List<TcpClient>();
        int nextConnection;
        volatile bool stopped;
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public RemoteServer(int port, X509Certificate2 serverCertificate, AccountStore accounts, string authKeyPath,
            Action<string> logger, int ownRevision = 12)
        {
            certificate = serverCertificate; store = accounts; keyPath = authKeyPath;
            log = logger ?? delegate { }; revision = ownRevision;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "remote server" }.Start();
        }

        void Accept()
        {
            while (!stopped)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }
                string owner = "remote" + Interlocked.Increment(ref nextConnection).ToString("D4", System.Globalization.CultureInfo.InvariantCulture);
                lock (open) { if (stopped) { client.Close(); return; } open.Add(client); }
                new Thread(() => Serve(client, owner)) { IsBackground = true, Name = owner }.Start();
            }
        }

        void Serve(TcpClient client, string owner)
        {
            var connection = new Connection { Owner = owner,
                Probe = new NativeAuthProbe(keyPath, message => log(owner + " " + message), store) };
            var json = new JavaScriptSerializer { MaxJsonLength = RemoteFrames.Limit };
            try
            {
                // A silent connection is dropped after two minutes; links poll far more often.
                client.NoDelay = true; client.ReceiveTimeout = 120000; client.SendTimeout = 10000;
                log(owner + " CONNECTED " + client.Client.RemoteEndPoint);
                using (var stream = new SslStream(client.GetStream(), false))
                {
                    stream.AuthenticateAsServer(certificate, false, System.Security.Authentication.SslProtocols.Tls12, false);
                    while (true)
                    {
                        var request = json.Deserialize<RemoteRequest>(RemoteFrames.Read(stream));
                        if (request == null) throw new InvalidDataException("Empty request.");
                        var response = new RemoteResponse { Id = request.Id };
                        try { response.Result = Answer(connection, request, json); response.Ok = true; }
                        catch (RemoteSessionException refused) { response.Code = refused.Code; response.Error = refused.Message; }
                        catch (UnauthorizedAccessException refused) { response.Code = "Unauthorized"; response.Error = refused.Message; }
                        catch (RemoteServiceException refused) { response.Code = refused.Code; response.Error = refused.Message; }
                        catch (ArgumentException refused) { response.Code = "Invalid"; response.Error = refused.Message; }
                        catch (InvalidDataException refused) { response.Code = "Invalid"; response.Error = refused.Message; }
                        catch (Exception failure)
                        {
                            log(owner + " " + request.Operation + " FAILED " + failure);
                            response.Code = "Failed"; response.Error = "The server could not complete the request.";
                        }
                        string reply;
                        try { reply = json.Serialize(response); if (Encoding.UTF8.GetByteCount(reply) > RemoteFrames.Limit) throw new InvalidOperationException(); }
                        catch (InvalidOperationException)
                        {
                            reply = json.Serialize(new RemoteResponse { Id = request.Id, Code = "Failed", Error = "The reply exceeds the frame limit." });
                        }
                        RemoteFrames.Write(stream, reply);
                    }
                }
            }
            catch (Exception reason) { if (!stopped) log(owner + " CLOSED " + reason.Message); }
            finally
            {
                // The session stays for the store's resume window; the probe forgets it without ending it.
                try { if (connection.Ticket != null) store.DetachRemoteNativeSession(connection.Ticket, owner); }
                catch (Exception failure) { log(owner + " DETACH_FAILED " + failure.Message); }
                connection.Probe.ReleaseRemoteConnection();
                client.Close();
                lock (open) open.Remove(client);
            }
        }

        object Answer(Connection connection, RemoteRequest request, JavaScriptSerializer json)
        {
            string operation = request.Operation ?? "", ticket = request.Ticket;
            Dictionary<string, object> data = request.Data;
            if (operation == "hello")
            {
                object said;
                int clientRevision = data != null && data.TryGetValue("revision", out said) && said is int ? (int)said : 0;
                if (clientRevision != revision)
                    throw new RemoteServiceException("Version", "This server plays version " + revision + "; client version " + clientRevision + " is not supported.");
                connection.Verified = true;
                return new { revision = revision };
            }
            if (!connection.Verified) throw new RemoteServiceException("Version", "The client did not say its version.");
            switch (operation)
            {
                case "native/frame":
                    {
                        if (connection.Ticket != null) throw new ArgumentException("This connection already holds a game session.");
                        GameFrame frame; string reason;
                        if (!GameProtocol.TryParse(Convert.FromBase64String(Text(data, "frame")), out frame, out reason))
                            throw new ArgumentException("Invalid native frame: " + reason + ".");
                        byte[] reply = connection.Probe.Handle(frame);
                        if (connection.Probe.SessionTicket != null)
                        {
                            store.AttachRemoteNativeSession(connection.Probe.SessionTicket, connection.Owner);
                            connection.Ticket = connection.Probe.SessionTicket;
                        }
                        return new { reply = reply == null ? null : Convert.ToBase64String(reply), ticket = connection.Ticket };
                    }
                case "native/resume":
                    {
                        if (connection.Ticket != null) throw new ArgumentException("This connection already holds a game session.");
                        object snapshot = store.ResumeRemoteNativeSession(ticket, connection.Owner);
                        connection.Ticket = ticket;
                        return snapshot;
                    }
                case "native/close":
                    store.CloseRemoteNativeSession(ticket, connection.Owner);
                    if (ticket == connection.Ticket) { connection.Ticket = null; connection.Probe.ReleaseRemoteConnection(); }
                    return new { closed = true };
                case "native/snapshot": case "native/state": case "native/inventory": case "native/race":
                case "native/race-input": case "native/chat":
                    store.RequireRemoteNativeOwner(ticket, connection.Owner);
                    switch (operation)
                    {
                        case "native/snapshot": return store.GetTransportSnapshot(ticket);
                        // The other calls carry the text of the game's bridge file, read as the solo poll reads it.
                        case "native/state": return store.PutTransportState(ticket, json.Deserialize<Dictionary<string, object>>(Text(data, "text")));
                        case "native/inventory": return store.ApplyNativeInventoryRequest(ticket, json.Deserialize<NativeInventoryRequest>(Text(data, "text")));
                        case "native/race": return store.ApplyRaceCommand(ticket, json.Deserialize<RaceCommand>(Text(data, "text")));
                        case "native/race-input": return store.ApplyRaceInputBatch(ticket, json.Deserialize<RaceInputBatch>(Text(data, "text")));
                        default: return store.ApplyChatBatch(ticket, json.Deserialize<ChatRequest[]>(Text(data, "text")));
                    }
            }
            return AccountApi.Route(store, operation, ticket, data);
        }

        static string Text(Dictionary<string, object> data, string name)
        {
            object value;
            if (data == null || !data.TryGetValue(name, out value) || !(value is string)) throw new ArgumentException("The request lacks its " + name + ".");
            return (string)value;
        }

        // Writes the file players load: where to connect, the certificate pin, and the public half
        // of the login key (RSA key XML, the form the game encrypts its credentials with).
        public static void WriteServerFile(string file, string name, string host, int port, X509Certificate2 serverCertificate, string authKeyPath)
        {
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(new OnlineServer { Name = name, host = host, port = port,
                certificatePin = RemoteFrames.CertificatePin(serverCertificate), publicKey = PublicKey(authKeyPath) }), new UTF8Encoding(false));
            // The file is checked as players will load it.
            OnlineServer.Load(file);
        }

        // The public half of a DPAPI-protected login key, as RSA key XML.
        public static string PublicKey(string authKeyPath)
        {
            byte[] rsaXml = ProtectedData.Unprotect(File.ReadAllBytes(authKeyPath), null, DataProtectionScope.CurrentUser);
            using (var provider = new RSACryptoServiceProvider())
            {
                provider.PersistKeyInCsp = false;
                try { provider.FromXmlString(Encoding.UTF8.GetString(rsaXml)); }
                finally { Array.Clear(rsaXml, 0, rsaXml.Length); }
                return provider.ToXmlString(false);
            }
        }

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
            lock (open) foreach (TcpClient client in open.ToArray()) client.Close();
        }
    }
}
