/*
 * A stand-in for the game client. The real client is a host program that cannot run here; the
 * service starts this exe in its place (installed by the build under working/installed-client-1.230
 * and its BriraRia-City folder) so those starts run. It plays nothing.
 * City mode (no --run-script-at-start): with --user, --grant and --key it logs in over the native
 * port 127.0.0.1:50001 (BRIRARIA_NATIVE_PORT overrides it for tests), the credentials encrypted
 * with the RSA public key (XML) in the key file, then stays connected until ended, sending an
 * inactivity probe now and then. Once logged in it watches its "<ticket>-world.lua" in the
 * service's bridge folder (found from the key file's folder) and exits on quit=true, as the game
 * does. Without them it just stays running. Exit 0 when ended, 1 when the login is refused.
 * Sport mode (--run-script-at-start=FILE): reads the start script, and writes a finished result for
 * its mode to "<bridge>-sport-result.json" (name and id from "<bridge>-profile.lua", counter one
 * past the sportAck in "<bridge>-world.lua"), then exits 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ClientStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                options[equals < 0 ? arg : arg.Substring(0, equals)] = equals < 0 ? "" : arg.Substring(equals + 1);
            }
            string script;
            Console.WriteLine("Client stand-in started (" + args.Length + " arguments).");
            return options.TryGetValue("--run-script-at-start", out script) ? Sport(script) : City(options);
        }

        static int City(Dictionary<string, string> options)
        {
            string user, grant, key;
            Console.CancelKeyPress += delegate { Console.WriteLine("Ended."); Environment.Exit(0); };
            if (!options.TryGetValue("--user", out user) | !options.TryGetValue("--grant", out grant) | !options.TryGetValue("--key", out key))
            {
                Console.WriteLine("City mode" + (options.ContainsKey("--tour") ? " (tour)" : "") + ": nothing to log in with; staying open until ended.");
                Thread.Sleep(Timeout.Infinite);
            }
            string portText = Environment.GetEnvironmentVariable("BRIRARIA_NATIVE_PORT");
            int port = string.IsNullOrEmpty(portText) ? 50001 : int.Parse(portText);
            var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false };
            rsa.FromXmlString(File.ReadAllText(key));
            Console.WriteLine("City mode: logging in as " + user + " on 127.0.0.1:" + port + ".");
            using (var client = new TcpClient("127.0.0.1", port) { NoDelay = true })
            {
                NetworkStream stream = client.GetStream();
                byte[] name = Encoding.ASCII.GetBytes(user), payload = new byte[8 + name.Length];
                BitConverter.GetBytes((uint)name.Length).CopyTo(payload, 4);
                name.CopyTo(payload, 8);
                Send(stream, Frame(0x50, 1, 7, 0x6C, payload));
                byte code;
                byte[] reply = Read(stream, out code);
                if (code != 0x6F) return Refused(reply, code);
                string challenge = Encoding.ASCII.GetString(reply, 8, BitConverter.ToInt32(reply, 4));
                Console.WriteLine("Challenge received.");
                byte[] plain = Plain(challenge, user, grant, "en");
                Send(stream, Frame(0x50, 2, 7, 0x41, rsa.Encrypt(plain, true)));
                reply = Read(stream, out code);
                if (code != 0x0C) return Refused(reply, code);
                Console.WriteLine("Logged in; staying connected until ended.");
                ushort sequence = 3;
                var prober = new Timer(delegate { try { Send(stream, Frame(0, sequence++, null, 0xCC, new byte[0])); } catch (Exception) { } }, null, 30000, 30000);
                // The reply holds the ticket (length at 8, text from 12); the world file is in the bridge
                // folder beside the key file (solo play) or two folders up (online: private/online/<server>).
                string world = Encoding.ASCII.GetString(reply, 12, BitConverter.ToInt32(reply, 8)) + "-world.lua", keyFolder = Path.GetDirectoryName(Path.GetFullPath(key));
                var watcher = new Timer(delegate
                {
                    foreach (string bridge in new[] { Path.Combine(keyFolder, "bridge"), Path.Combine(keyFolder, "..", "..", "bridge") })
                        try { if (File.ReadAllText(Path.Combine(bridge, world)).Contains("quit=true")) { Console.WriteLine("The world says quit; ending."); Environment.Exit(0); } }
                        catch (Exception) { } // not there, or being written
                }, null, 250, 250);
                try { while (true) Read(stream, out code); }
                catch (Exception) { Console.WriteLine("The server closed the connection; ending."); }
                prober.Dispose();
                watcher.Dispose();
            }
            return 0;
        }

        static int Refused(byte[] reply, byte code)
        {
            Console.WriteLine("Login refused: code 0x" + code.ToString("X2") + (code == 0x71 && reply.Length >= 8 ? ", status " + BitConverter.ToUInt32(reply, 4) : "") + ".");
            return 1;
        }

        // Flags 0x50 carry the "LIS" tag and a correlator; flags 0 carry neither.
        static byte[] Frame(ushort flags, ushort sequence, uint? correlator, byte code, byte[] payload)
        {
            var frame = new MemoryStream();
            frame.Write(new byte[] { 0xE8, 0xF4, 0, 0, 0, (byte)flags, (byte)(flags >> 8) }, 0, 7);
            if ((flags & 0x10) != 0) frame.Write(Encoding.ASCII.GetBytes("LIS"), 0, 3);
            frame.Write(BitConverter.GetBytes(sequence), 0, 2);
            if (correlator.HasValue) frame.Write(BitConverter.GetBytes(correlator.Value), 0, 4);
            frame.Write(new byte[] { 1, (byte)payload.Length, (byte)(payload.Length >> 8), code }, 0, 4);
            frame.Write(payload, 0, payload.Length);
            byte[] bytes = frame.ToArray();
            bytes[2] = (byte)(bytes.Length - 4); bytes[3] = (byte)((bytes.Length - 4) >> 8);
            return bytes;
        }

        static void Send(NetworkStream stream, byte[] frame) { lock (stream) stream.Write(frame, 0, frame.Length); }

        // Reads one frame and returns its first message's payload and code.
        static byte[] Read(NetworkStream stream, out byte code)
        {
            byte[] head = Exact(stream, 4), rest = Exact(stream, head[2] | head[3] << 8);
            ushort flags = BitConverter.ToUInt16(rest, 1);
            int at = 3 + ((flags & 0x10) != 0 ? 3 : 0) + 2 + ((flags & 0x40) != 0 ? 4 : 0) + ((flags & 0x1000) != 0 ? 4 : 0);
            int length = BitConverter.ToUInt16(rest, at + 1);
            code = rest[at + 3];
            byte[] payload = new byte[length];
            Buffer.BlockCopy(rest, at + 4, payload, 0, length);
            return payload;
        }

        static byte[] Exact(NetworkStream stream, int count)
        {
            byte[] data = new byte[count];
            for (int offset = 0, read; offset < count; offset += read)
                if ((read = stream.Read(data, offset, count - offset)) == 0) throw new EndOfStreamException();
            return data;
        }

        // Version 4, then the challenge, username, password and locale as 4-aligned length-prefixed strings.
        static byte[] Plain(params string[] texts)
        {
            var data = new MemoryStream();
            data.Write(BitConverter.GetBytes(4u), 0, 4);
            foreach (string text in texts)
            {
                while (data.Length % 4 != 0) data.WriteByte(0);
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                data.Write(BitConverter.GetBytes((uint)bytes.Length), 0, 4);
                data.Write(bytes, 0, bytes.Length);
            }
            return data.ToArray();
        }

        static string Field(string text, string name)
        {
            Match match = Regex.Match(text, Regex.Escape(name) + "=\"((?:[^\"\\\\]|\\\\.)*)\"");
            return match.Success ? Regex.Unescape(match.Groups[1].Value) : null;
        }

        // Athletics sports by mode id or tutorial code, and a plausible mark for each.
        static readonly Dictionary<string, string> Athletics = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "100m", "100m" }, { "Race100m", "100m" }, { "athletics", "100m" }, { "hurdles", "hurdle110m" }, { "Hurdle110m", "hurdle110m" },
            { "long-jump", "longjump" }, { "LongJump", "longjump" }, { "triple-jump", "triplejump" }, { "TripleJump", "triplejump" }, { "endurance", "endurance" }
        };
        static readonly Dictionary<string, double> Marks = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            { "100m", 10450 }, { "hurdle110m", 13870 }, { "longjump", 742 }, { "triplejump", 1512 }, { "endurance", 241300 }, { "skiing", 95300 }, { "bobsleigh", 57800 }
        };

        static int Sport(string scriptPath)
        {
            string script = File.ReadAllText(scriptPath);
            string bridge = Field(script, "BrirariaRecoverySportBridge"), id = Field(script, "{id"), module = Field(script, "module");
            Console.WriteLine("Sport mode: " + id + " (module " + module + ", entry " + Field(script, "entry") + ", F4_START_GAME " + Environment.GetEnvironmentVariable("F4_START_GAME") + ").");
            if (script.Contains("BrirariaRecoverySportMode.quest=")) Console.WriteLine("A quest challenge was given.");
            string profile = File.Exists(bridge + "-profile.lua") ? File.ReadAllText(bridge + "-profile.lua") : "";
            Match avatar = Regex.Match(profile, "^return \\{id=(\\d+),");
            string world = File.Exists(bridge + "-world.lua") ? File.ReadAllText(bridge + "-world.lua") : "";
            Match ack = Regex.Match(world, "sportAck=(\\d+)");
            var result = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "Counter", (ack.Success ? int.Parse(ack.Groups[1].Value) : 0) + 1 },
                { "Name", Field(profile, ",name") }, { "OriginalAvatarId", avatar.Success ? int.Parse(avatar.Groups[1].Value) : 0 }
            };
            if (result["Name"] == null) { Console.WriteLine("No profile with a name at " + bridge + "-profile.lua."); return 1; }
            string sport = module == "Cyclop" ? "tennis" : module == "Rina" ? "football" : module == "Drunk" ? "basketball"
                : module == "Whisky" ? "skiing" : module == "Jambabob" ? "bobsleigh" : null;
            int tutorial = id.IndexOf("-tutorial-", StringComparison.Ordinal);
            string mission = tutorial < 0 ? null : "Tutorial_" + id.Substring(tutorial + 10);
            bool ball = module == "Cyclop" || module == "Rina" || module == "Drunk";
            if (module == "Lola") Athletics.TryGetValue(tutorial < 0 ? id : id.Substring(tutorial + 10), out sport);
            if (sport == null) { Console.WriteLine("Unknown sport mode " + id + "."); return 1; }
            if (ball && id != sport && id != sport + "-match") mission = id.Substring(sport.Length + 1);
            result["Sport"] = sport;
            if (mission != null) { result["Mission"] = mission; result["Unit"] = "mission"; result["Outcome"] = "success"; result["Value"] = 1; }
            else if (ball) { result["Unit"] = "outcome"; result["Outcome"] = "win"; result["Value"] = 1; }
            else
            {
                string[] parts = id.Split('-');
                if (sport == "skiing") { result["Track"] = parts.Length == 3 ? parts[1] : "TrackKA"; result["GameType"] = parts.Length == 3 ? parts[2] : "TimeTrial"; }
                if (sport == "bobsleigh") { result["Track"] = parts.Length == 3 ? parts[1] : "Igls"; result["Crew"] = parts.Length == 3 ? int.Parse(parts[2]) : 2; }
                string unit = sport == "longjump" || sport == "triplejump" ? "cm" : "ms";
                result["Unit"] = unit; result["Value"] = Marks[sport];
                if (unit == "ms") result["TimeMs"] = (int)Marks[sport];
            }
            string file = bridge + "-sport-result.json", temporary = file + ".tmp";
            File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(result), new UTF8Encoding(false));
            if (File.Exists(file)) File.Delete(file);
            File.Move(temporary, file);
            Console.WriteLine("Result written to " + file + ": " + sport + " " + result["Unit"] + " " + result["Value"] + (result.ContainsKey("Outcome") ? " " + result["Outcome"] : "") + ".");
            return 0;
        }
    }
}
