/*
 * Defines the request, reply and snapshot records exchanged with game clients, the sport rules
 * that vet race messages, and the framed TLS transport that checks the server by pin. MatchSport
 * holds per-sport limits and hooks that a match relay calls, and Race100mSport overrides Check so
 * that only its own messages with bounded values are accepted. RemoteFrames writes and reads one
 * UTF-8 JSON document per length-prefixed frame and computes certificate pins. RemoteClient
 * connects, checks the server certificate against a pin, then sends each request and waits for the
 * matching reply under a lock.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Web.Script.Serialization;

namespace MideNix
{
    /// <summary>
    /// Page, PageSize and Quantity start at 1, 200 and 1, so a request built without them asks for
    /// the first page of 200 and a single unit.
    /// </summary>
    public sealed class NativeInventoryRequest { public int Counter; public int AvatarId; public int SlotId; public int SilverAmount; public int GoldAmount; public long GoodId; public string Method; public int Page = 1; public int PageSize = 200; public int Quantity = 1; public string Activity; public string Category; public string Search; public string OfferId; public string OperationId; public int MachineType; public int Difficulty; public int Evaluation; public double Score; public double Efficiency; public string Machine; public string Scene; public int ActivityId; public string GameMode; public string GameMap; public string RecordKeys; public string QuestCode; public string Npc; public string QuestAction; public string EventKind; public string EntityId; public string State; public string ModeId; public string AppearanceCode; public string QuizCode; public string ZoneCode; public long ObjectiveId; public double QuizValue; public string TrickCode; public string TreeState; public string JournalFilter; public int PointExpense; public string CommunityKind; public string CommunityPayload; public string FlightClass; public string ShopCode; public int ItemTypeId; public int EquipNow; public string OptionScope; public string OptionChanges; public string OverviewView; public string TitleCode; public int NoticeId; public int AchievementIndex; public int AchievementNpcId; public string AchievementGender; public string PortalPayload; }

    /// <summary>
    /// Both option maps compare keys ordinally, so keys that differ only in case are separate
    /// entries.
    /// </summary>
    public sealed class RemoteOptionSet { public int Version = 1; public Dictionary<string, string> Avatar = new Dictionary<string,string>(StringComparer.Ordinal); public Dictionary<string, string> Account = new Dictionary<string,string>(StringComparer.Ordinal); }

    public sealed class NativeInventoryReply { public int counter; public string callback; public string error; public object result; public bool spread; }

    public sealed class RaceCommand { public int Counter; public string Method; public string RoomId; public string Sport; public Dictionary<string, object> Options; public int? Team; public int? Place; }

    public sealed class RaceInputAction { public string Input; public object Values; public double? At; public bool Echo; public bool Latest; }

    public sealed class RaceInputBatch { public int Counter; public string RoomId; public long AcknowledgeSequence; public RaceInputAction[] Actions; }

    public sealed class RaceInputReply { public int counter; public long eventSequence; public string error; }

    public sealed class RaceCommandReply { public int counter; public string error; public string roomId; }

    public sealed class RaceWornItem { public int typeId; public Dictionary<string, int> bonuses; }

    public sealed class RaceMemberSnapshot { public int id; public int place; public int team; public string name; public bool connected; public bool ready; public bool left; public bool late; public int generalLevel; public int sportLevel; public int techniqueGain; public bool useCharacter; public Dictionary<string, RaceWornItem> worn; public AvatarRecord appearance; }

    public sealed class RaceRoomSnapshot {
        public string id; public string sport; public string activity; public string state; public string reason; public int hostAvatarId; public int version; public int maxPlayers; public int starts; public Dictionary<string, object> options; public long serverTime; public long startTime; public RaceMemberSnapshot[] avatars; public MatchComputer[] computers; public Dictionary<string, object> status; public MatchResult[] results; public long latestEventSequence; public long firstEventSequence; public long lastAcknowledgedSequence; public bool resyncRequired; public MatchEvent[] events; public RaceInputReply inputAck; public bool gameIntegrationVerified;
    }

    /// <summary>
    /// By default a sport allows two to eight members, no late joining, a 2500 ms start delay and a
    /// one-hour cap of 3600000 ms. The virtual hooks do nothing unless a sport overrides them.
    /// </summary>
    public class MatchSport
    {
        public string Name;
        public string Activity;
        public int Teams;
        public int MinMembers = 2;
        public int MaxMembers = 8;
        public bool LateJoin = false;
        public int StartDelayMs = 2500;
        public long MaxDurationMs = 3600000;
        public double Rate = 120;
        public double Burst = 240;
        public bool RestartOnReplace = false;
        public string OnLeave = "continue";
        public virtual string CheckOptions(Dictionary<string, object> options)
        {
            // Only a null or empty option map passes, which a null result signals; a single entry
            // is enough to get the rejection text.
            return options == null || options.Count == 0 ? null : "This sport takes no options.";
        }
        /// <summary>
        /// A null return accepts the message and any string is the reason for refusing it; the base
        /// class accepts everything.
        /// </summary>
        public virtual string Check(MatchRelay match, MatchMember member, Dictionary<string, double> state, string name, object values, long now) { return null; }
        public virtual void Fill(MatchRelay match) { }
        public virtual object StartExtra(MatchRelay match) { return null; }
        /// <summary>
        /// A match is finished once every member has either left or reported a result, so a match
        /// with no members counts as finished at once.
        /// </summary>
        public virtual bool Finished(MatchRelay match) { foreach (var m in match.Members) if (!m.Left && !m.HasResult) return false; return true; }
        public virtual void Published(MatchRelay match, MatchMember member, string name, object values, long now) { }
        public virtual void Update(MatchRelay match, long now) { }
        public virtual void Left(MatchRelay match, MatchMember member, string then, int manager, long now) { }
        public virtual void Ended(MatchRelay match, string reason, long now) { }
    }

    //The 100 m's authoritative message check: only the sport's own traffic,
    //only values inside their bounds.
    public sealed class Race100mSport : MatchSport
    {
        /// <summary>
        /// Caps a race at 180000 ms, three minutes, and restates the base member, rate and leave
        /// settings.
        /// </summary>
        public Race100mSport()
        {
            Name = "100m"; Activity = "Athletics"; MinMembers = 2; MaxMembers = 8;
            StartDelayMs = 2500; MaxDurationMs = 180000; Rate = 120; Burst = 240; OnLeave = "continue";
        }
        /// <summary>
        /// Bounds are inclusive, and a null or non-numeric value always fails, so Between also
        /// serves as a presence check.
        /// </summary>
        static bool Between(object value, double low, double high)
        {
            double number; return value != null && MatchRelay.Number(value, out number) && number >= low && number <= high;
        }
        public override string Check(MatchRelay match, MatchMember member, Dictionary<string, double> state, string name, object values, long now)
        {
            // "@status" is always refused, and "@result" must be a single number from 0 to 100000,
            // not a parameter map.
            if (name == "@status") return "The 100 m keeps no status.";
            if (name == "@result") return Between(values, 0, 100000) ? null : "The final result of the 100 m is a number of points.";
            var dict = values as IDictionary<string, object>;
            object first = null, second = null, third = null;
            // A null values object is allowed and leaves all three parameters null, which only Rdy
            // and Fimp accept; any other value that is not a map is refused.
            if (values != null && dict == null) return "A message of the 100 m carries its parameters by name.";
            if (dict != null)
            {
                // Any key other than f, s or o refuses the whole message, so extra fields cannot
                // slip in next to valid ones.
                foreach (var key in dict.Keys) if (key != "f" && key != "s" && key != "o") return "A message of the 100 m has an unknown parameter.";
                dict.TryGetValue("f", out first); dict.TryGetValue("s", out second); dict.TryGetValue("o", out third);
            }
            bool ok;
            switch (name)
            {
                case "Rdy": case "Fimp": ok = first == null && second == null && third == null; break;
                case "RtoB": case "Confm": case "Sync": case "MMon": ok = Between(first, -1e12, 1e12) && second == null && third == null; break;
                // Both parameters must lie between 0 and 10, and the first may not exceed the
                // second: f 3 with s 7 passes, f 7 with s 3 fails.
                case "ExSp": ok = Between(first, 0, 10) && Between(second, 0, 10) && third == null && MatchRelay.Number(first, out double a) && MatchRelay.Number(second, out double b) && a <= b; break;
                case "Star": ok = Between(first, 0, 10) && (second == null || Between(second, 0, 60000)) && third == null; break;
                // The second parameter is checked against the server time now: with now at 50000
                // it must fall between 49000 and 110000.
                case "Fals": ok = Between(first, 0, 10) && Between(second, now - 1000, now + 60000) && third == null; break;
                case "Tgts": ok = Between(first, 0, 10) && Between(second, 0, 20000) && third == null; break;
                // When the optional third parameter is present it must be exactly -1, since both
                // of its bounds are -1.
                case "Ires": ok = Between(first, 0, 600000) && (second == null || Between(second, 0, 2000000)) && (third == null || Between(third, -1, -1)); break;
                // The second parameter must be a real string of at most 32 characters; a number in
                // its place fails the type test.
                case "Effi": ok = Between(first, 0, 100) && second is string && ((string)second).Length <= 32 && third == null; break;
                default: return "That message is not one of the 100 m's.";
            }
            return ok ? null : "A message of the 100 m (" + name + ") is incomplete or outside its bounds.";
        }
    }

    public sealed class ChatRequest { public int Counter; public string Scope; public string Text; public string Recipient; }

    public sealed class ChatMessageRecord { public long Id; public int SenderId; public string Sender; public string Scope; public string Text; public string Recipient; }

    public sealed class SocialRequestRecord { public long Id; public int SenderAvatarId; public int RecipientAvatarId; public DateTime CreatedUtc; public string Status = "pending"; }

    public sealed class TemporaryGroupRecord { public string Id; public int LeaderAvatarId; public List<int> MemberAvatarIds = new List<int>(); public DateTime CreatedUtc; }

    public sealed class TemporaryGroupInvitationRecord { public long Id; public string GroupId; public int SenderAvatarId; public int RecipientAvatarId; public DateTime CreatedUtc; public DateTime ExpiresUtc; public string Status = "pending"; }

    public sealed class RemoteSessionException : UnauthorizedAccessException
    { public readonly string Code; public RemoteSessionException(string code, string message) : base(message) { Code = code; } }

    public sealed class RemoteRequest { public int Id; public string Operation; public string Ticket; public Dictionary<string, object> Data; }
    public sealed class RemoteResponse { public int Id; public bool Ok; public object Result; public string Error; public string Code; }
    public sealed class RemoteServiceException : ArgumentException { public readonly string Code; public RemoteServiceException(string code, string message) : base(message) { Code = code; } }

    public static class RemoteFrames
    {
        /// <summary>
        /// The encoding writes no byte order mark and throws on invalid bytes, so a frame that is
        /// not valid UTF-8 fails in Read instead of being decoded with replacement characters.
        /// </summary>
        static readonly System.Text.Encoding utf8 = new System.Text.UTF8Encoding(false, true);
        /// <summary>
        /// A frame carries at most 262144 payload bytes, and RemoteClient's serializer uses the
        /// same figure as its JSON length cap.
        /// </summary>
        public const int Limit = 262144;
        static byte[] ReadExact(Stream stream, int count)
        {
            var data = new byte[count]; int offset = 0;
            // Stream.Read may return fewer bytes than requested, so the loop continues until count
            // bytes have arrived; a zero read means the peer closed mid-frame and raises
            // EndOfStreamException.
            while (offset < count) { int read = stream.Read(data, offset, count - offset); if (read == 0) throw new EndOfStreamException(); offset += read; }
            return data;
        }
        public static string Read(Stream stream)
        {
            var header = ReadExact(stream, 4);
            // The prefix is big-endian, so bytes 00 00 01 2C give a length of 300. A first byte of
            // 0x80 or more yields a negative length, which the check below rejects.
            int length = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
            if (length < 1 || length > Limit) throw new InvalidDataException("Invalid network frame length.");
            return utf8.GetString(ReadExact(stream, length));
        }
        public static void Write(Stream stream, string value)
        {
            var bytes = utf8.GetBytes(value);
            // An empty string is refused as well as an oversized one, in line with the reader,
            // which rejects a zero length.
            if (bytes.Length < 1 || bytes.Length > Limit) throw new InvalidDataException("Network frame exceeds limit.");
            int length = bytes.Length;
            var header = new byte[] { (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length };
            // The header and payload go out back to back and are flushed, so the peer gets the
            // whole frame before this side waits for a reply.
            stream.Write(header, 0, 4); stream.Write(bytes, 0, bytes.Length); stream.Flush();
        }
        public static string CertificatePin(System.Security.Cryptography.X509Certificates.X509Certificate certificate)
        {
            // The pin is the SHA-256 of the raw certificate bytes written as 64 uppercase hex
            // digits with BitConverter's dashes removed, the same form the RemoteClient
            // constructor converts its pin to.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", "");
        }
        /// <summary>
        /// Each call builds a new self-signed RSA 2048 certificate for server authentication, so
        /// its pin is different every time and clients need the new value.
        /// </summary>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 DevelopmentCertificate()
        {
            using (var key = System.Security.Cryptography.RSA.Create())
            {
                key.KeySize = 2048;
                var request = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=Empire of Sports private recovery", key, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                // Marks the certificate as not a certificate authority, and the usage OID added
                // below limits it to TLS server authentication.
                request.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509BasicConstraintsExtension(false, false, 0, true));
                request.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509KeyUsageExtension(System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.DigitalSignature | System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.KeyEncipherment, true));
                var usages = new System.Security.Cryptography.OidCollection();
                usages.Add(new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1"));
                request.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension(usages, true));
                // Validity begins five minutes in the past, so a client whose clock runs slightly
                // behind still accepts the certificate, and it lasts one year.
                using (var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    // Exporting to PFX and importing again with the Exportable flag gives a
                    // certificate that still holds a usable private key after the using blocks
                    // dispose the RSA key and the temporary certificate. The exported bytes are
                    // then wiped.
                    var export = certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, "ephemeral-development-certificate");
                    try
                    {
                        return new System.Security.Cryptography.X509Certificates.X509Certificate2(export, "ephemeral-development-certificate", System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);
                    }
                    finally
                    {
                        Array.Clear(export, 0, export.Length);
                    }
                }
            }
        }
    }

    public sealed class RemoteClient : IDisposable
    {
        readonly System.Net.Sockets.TcpClient client; readonly System.Net.Security.SslStream stream;
        int nextId; readonly object gate = new object();
        readonly System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = RemoteFrames.Limit };
        public RemoteClient(string host, int port, string pin)
        {
            // The pin must be exactly 64 hex digits, the length of a SHA-256 hash in hex, and it
            // is uppercased so it matches CertificatePin's output whatever case was supplied.
            if (pin == null || pin.Length != 64) throw new ArgumentException("A SHA-256 server certificate pin is required.");
            foreach (char digit in pin) if (!Uri.IsHexDigit(digit)) throw new ArgumentException("Invalid certificate pin.");
            pin = pin.ToUpperInvariant();
            // Sends and receives each time out after 10 seconds, and NoDelay sends small frames
            // without waiting to batch them.
            client = new System.Net.Sockets.TcpClient { NoDelay = true, ReceiveTimeout = 10000, SendTimeout = 10000 };
            try
            {
                var connect = client.BeginConnect(host, port, null, null);
                // The connection attempt is abandoned with an IOException if it has not completed
                // within 5 seconds.
                try { if (!connect.AsyncWaitHandle.WaitOne(5000)) throw new System.IO.IOException("Server connection timed out."); client.EndConnect(connect); }
                finally { connect.AsyncWaitHandle.Close(); }
                var network = client.GetStream();
                //The server certificate is identified by its SHA-256 public-certificate
                //pin rather than by its DNS name. Chain validation remains disabled, but
                //the pinned material and its validity dates are checked before the client
                //sends any identity, ticket or gameplay data.
                stream = new System.Net.Security.SslStream(network, false, delegate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
                {
                    // The errors argument is never read, so name or chain problems alone do not
                    // refuse the handshake, while a missing certificate or a pin mismatch always
                    // does.
                    if (certificate == null || RemoteFrames.CertificatePin(certificate) != pin) return false;
                    using (var current = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate))
                        return DateTime.UtcNow >= current.NotBefore.ToUniversalTime() && DateTime.UtcNow <= current.NotAfter.ToUniversalTime();
                });
                // Only TLS 1.2 is offered and revocation is not checked; host is still passed as
                // the target name for the handshake.
                stream.AuthenticateAsClient(host, null, System.Security.Authentication.SslProtocols.Tls12, false);
                // The stream must report both encryption and authentication, and any failure in
                // this block closes the TCP client before the exception is rethrown.
                if (!stream.IsEncrypted || !stream.IsAuthenticated) throw new System.Security.Authentication.AuthenticationException("The server connection is not authenticated.");
            }
            catch { client.Close(); throw; }
        }
        public object Call(string operation, string ticket, Dictionary<string, object> data)
        {
            // The lock keeps each request paired with its reply on the single stream, so a second
            // caller waits until the first reply has been read.
            lock (gate)
            {
                // Ids count up from 1 on each connection, and checked makes the call throw
                // OverflowException instead of wrapping after int.MaxValue requests.
                int id = checked(++nextId);
                RemoteFrames.Write(stream, json.Serialize(new RemoteRequest { Id = id, Operation = operation, Ticket = ticket, Data = data }));
                var response = json.Deserialize<RemoteResponse>(RemoteFrames.Read(stream));
                // A missing reply, or one whose id differs from the request's, raises
                // InvalidDataException, so a stray frame is never returned as this call's result.
                if (response == null || response.Id != id) throw new InvalidDataException("Network reply does not match its request.");
                // A refusal surfaces as RemoteServiceException carrying the server's code, with a
                // generic message when the server sent none.
                if (!response.Ok) throw new RemoteServiceException(response.Code, response.Error ?? "The server rejected the request.");
                return response.Result;
            }
        }
        public void Dispose() { if (stream != null) stream.Dispose(); client.Close(); }
    }
}
