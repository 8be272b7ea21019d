/*
 * Runs a UDP responder on the loopback address that answers framed clock requests with server
 * receive and send timestamps. Main reads the arguments, opens a timestamped capture folder and a
 * transcript, then calls ClockListener.ProcessOne in a loop until Ctrl+C clears the running flag.
 * ProcessOne receives one datagram, stamps its arrival on a monotonic millisecond clock and saves
 * it to disk. It then passes the datagram to ClockProtocol.TryParse, which validates the layered
 * frame and copies out the 40-byte message. ClockProtocol.Reply builds a 56-byte answer that
 * echoes the sequence and the message, with both server times written into it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MideNix
{
    /// <summary>
    /// Holds the fields TryParse takes from one accepted frame. RoutingIds is an empty array, not
    /// null, when flag 0x0020 is clear, and each optional value is null when its flag is clear.
    /// </summary>
    public sealed class ClockRequest
    {
        public ushort Flags;
        public ushort Sequence;
        public uint[] RoutingIds;
        public uint? OptionalValue40;
        public uint? OptionalValue1000;
        /// <summary>
        /// Offset of the 40-byte message within the original datagram, not within Payload.
        /// </summary>
        public int PayloadOffset;
        public byte[] Payload;
        /// <summary>
        /// Little-endian value in the first eight message bytes. Reply leaves these bytes
        /// untouched, so the client gets its own send time back.
        /// </summary>
        public ulong ClientSendTime { get { return ClockProtocol.Read64(Payload, 0); } }
    }

    public static class ClockProtocol
    {
        /// <summary>
        /// All multi-byte fields are little-endian: bytes 0x34 0x12 read as 0x1234.
        /// </summary>
        public static ushort Read16(byte[] data, int at)
        {
            return (ushort)(data[at] | (data[at + 1] << 8));
        }

        public static uint Read32(byte[] data, int at)
        {
            return (uint)data[at] | ((uint)data[at + 1] << 8) | ((uint)data[at + 2] << 16) | ((uint)data[at + 3] << 24);
        }

        public static ulong Read64(byte[] data, int at)
        {
            return (ulong)Read32(data, at) | ((ulong)Read32(data, at + 4) << 32);
        }

        /// <summary>
        /// Writes the low byte first, mirroring Read64.
        /// </summary>
        public static void Write64(byte[] data, int at, ulong value)
        {
            for (int i = 0; i < 8; i++) data[at + i] = (byte)(value >> (8 * i));
        }

        /// <summary>
        /// Checks that count bytes starting at at fit before end. Comparing count with end - at,
        /// instead of computing at + count, avoids int overflow for large counts.
        /// </summary>
        private static bool Room(int at, int count, int end)
        {
            return at >= 0 && count >= 0 && at <= end && count <= end - at;
        }

        /// <summary>
        /// Walks the frame with a cursor and calls Room before each read. A truncated or malformed
        /// frame therefore yields false and a reason instead of an index exception.
        /// </summary>
        public static bool TryParse(byte[] data, out ClockRequest request, out string reason)
        {
            request = null;
            reason = "";
            if (data == null || data.Length < 5)
            {
                reason = "short F4 frame";
                return false;
            }
            if (data[0] != 0xE8 || data[1] != 0xF4)
            {
                reason = "different framing magic";
                return false;
            }
            // The 16-bit length counts every byte after the four-byte header, so a 56-byte frame
            // must carry 52 here.
            if (Read16(data, 2) != data.Length - 4)
            {
                reason = "F4 body length mismatch";
                return false;
            }
            if (data[4] != 0)
            {
                reason = "unsupported F4 separator";
                return false;
            }

            int at = 5;
            int end = data.Length;
            if (!Room(at, 2, end)) { reason = "short network flags"; return false; }
            ushort flags = Read16(data, at);
            at += 2;
            // Flag 0x0010 must be set. The other flags only decide which optional sections follow
            // the sequence.
            if ((flags & 0x0010) == 0) { reason = "clock tag absent"; return false; }
            if (!Room(at, 3, end)) { reason = "short network tag"; return false; }
            if (data[at] != 0x43 || data[at + 1] != 0x4C || data[at + 2] != 0x4B) { reason = "different network tag"; return false; }
            at += 3;
            if (!Room(at, 2, end)) { reason = "short network sequence"; return false; }
            ushort sequence = Read16(data, at);
            at += 2;

            uint[] routes = new uint[0];
            if ((flags & 0x0020) != 0)
            {
                // Flag 0x0800 widens the route count from one byte to two. The largest count,
                // 65535, needs 262140 bytes, which stays within int.
                int countSize = (flags & 0x0800) != 0 ? 2 : 1;
                if (!Room(at, countSize, end)) { reason = "short routing count"; return false; }
                int count = countSize == 2 ? Read16(data, at) : data[at];
                at += countSize;
                if (!Room(at, count * 4, end)) { reason = "short routing IDs"; return false; }
                routes = new uint[count];
                for (int i = 0; i < count; i++) { routes[i] = Read32(data, at); at += 4; }
            }
            uint? optional40 = null;
            if ((flags & 0x0040) != 0)
            {
                if (!Room(at, 4, end)) { reason = "short optional field 0x40"; return false; }
                optional40 = Read32(data, at);
                at += 4;
            }
            uint? optional1000 = null;
            if ((flags & 0x1000) != 0)
            {
                if (!Room(at, 4, end)) { reason = "short optional field 0x1000"; return false; }
                optional1000 = Read32(data, at);
                at += 4;
            }
            // The data layer header is a message count byte that must be 1, a 16-bit code that
            // must be 40 and a length byte that must be 38.
            if (!Room(at, 4, end)) { reason = "short data layer"; return false; }
            if (data[at] != 0x01) { reason = "requires one clock message"; return false; }
            if (Read16(data, at + 1) != 40 || data[at + 3] != 38) { reason = "different message code or length"; return false; }
            at += 4;
            // The message must end the frame exactly, so trailing bytes fail as well as missing
            // ones. With no routes or optional fields, the frame is 5 + 2 + 3 + 2 + 4 + 40 = 56
            // bytes.
            if (!Room(at, 40, end) || at + 40 != end) { reason = "clock payload length mismatch"; return false; }

            // Copied into a new array so the request keeps no reference to the receive buffer.
            byte[] payload = new byte[40];
            Buffer.BlockCopy(data, at, payload, 0, 40);
            request = new ClockRequest
            {
                Flags = flags,
                Sequence = sequence,
                RoutingIds = routes,
                OptionalValue40 = optional40,
                OptionalValue1000 = optional1000,
                PayloadOffset = at,
                Payload = payload,
            };
            return true;
        }

        /// <summary>
        /// Sets only flag 0x0010, so no routing or optional sections are written and the frame is
        /// always 56 bytes. Bytes 3, 4, 6 and 14 stay zero; they are the separator and the high
        /// bytes of the length, the flags and the code.
        /// </summary>
        public static byte[] Reply(ClockRequest request, ulong received, ulong sent)
        {
            if (request == null || request.Payload == null || request.Payload.Length != 40)
                throw new ArgumentException("A parsed 40-byte clock request is required.");
            // ProcessOne takes both stamps from the same monotonic clock and takes sent after
            // received.
            if (sent < received)
                throw new ArgumentException("Server clock moved backwards.");

            byte[] data = new byte[56];
            data[0] = 0xE8;
            data[1] = 0xF4;
            data[2] = 52; // separator (1) + flags (2) + network tag (3) + sequence (2) + data layer (4) + message (40)
            data[5] = 0x10;
            data[7] = 0x43;
            data[8] = 0x4C;
            data[9] = 0x4B;
            data[10] = (byte)request.Sequence;
            data[11] = (byte)(request.Sequence >> 8);
            data[12] = 0x01;
            data[13] = 40;
            data[15] = 38;
            // The message starts at frame offset 16, so the writes below land at message offsets 8
            // (receive time), 24 (send time) and 32 (zeroed). Offsets 0 and 16 keep the client's
            // bytes.
            Buffer.BlockCopy(request.Payload, 0, data, 16, 40);
            Write64(data, 24, received);
            Write64(data, 40, sent);
            Write64(data, 48, 0);
            return data;
        }

        public static string Hex(byte[] data)
        {
            // Produces uppercase pairs without separators; for example, {0xAB, 0x01} gives "AB01".
            return BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>
        /// Reverses Hex. Surrounding whitespace is trimmed, either case is accepted, and
        /// Convert.ToByte throws FormatException on a pair that is not hex.
        /// </summary>
        public static byte[] FromHex(string hex)
        {
            hex = hex.Trim();
            if (hex.Length % 2 != 0) throw new FormatException("Hex must have an even length.");
            byte[] result = new byte[hex.Length / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return result;
        }
    }

    /// <summary>
    /// Owns the bound socket and a counter of received datagrams. The counter names both the
    /// capture files and the log lines, and ProcessOne handles one datagram per call.
    /// </summary>
    public sealed class ClockListener : IDisposable
    {
        private readonly UdpClient socket;
        private readonly Action<string> log;
        private readonly string captures;
        private int number;

        public IPEndPoint Endpoint { get { return (IPEndPoint)socket.Client.LocalEndPoint; } }

        public ClockListener(int port, string captureDirectory, Action<string> logger)
        {
            // A null logger becomes a no-op delegate, so log can be called without null checks.
            log = logger ?? (line => { });
            captures = captureDirectory;
            if (captures != null) Directory.CreateDirectory(captures);
            socket = new UdpClient(AddressFamily.InterNetwork);
            socket.Client.ExclusiveAddressUse = true;
            socket.Client.Bind(new IPEndPoint(IPAddress.Loopback, port));
            // The short timeout makes an idle ProcessOne return about every 250 ms, which lets the
            // caller's loop notice a stop request.
            socket.Client.ReceiveTimeout = 250;
        }

        /// <summary>
        /// Splits the ticks into whole seconds and a remainder before scaling, to avoid overflowing
        /// ticks * 1000. At a frequency of 10,000,000, 25,000,000 ticks give 2 * 1000 + 5,000,000 *
        /// 1000 / 10,000,000 = 2500.
        /// </summary>
        public static ulong MonotonicMilliseconds()
        {
            long ticks = Stopwatch.GetTimestamp();
            long frequency = Stopwatch.Frequency;
            return (ulong)(ticks / frequency) * 1000UL + (ulong)((ticks % frequency) * 1000 / frequency);
        }

        /// <summary>
        /// Does nothing when no capture directory was given. A file with the same name is
        /// overwritten.
        /// </summary>
        private void Record(string prefix, byte[] bytes)
        {
            if (captures != null) File.WriteAllBytes(Path.Combine(captures, prefix + ".bin"), bytes);
        }

        /// <summary>
        /// Returns false only when Receive timed out or reported a connection reset. Any other
        /// socket error propagates, and every received datagram returns true, answered or not.
        /// </summary>
        public bool ProcessOne()
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            byte[] data;
            try { data = socket.Receive(ref remote); }
            catch (SocketException e) { if (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.ConnectionReset) return false; throw; }

            // Stamped before any disk write, so capture time is not counted as receive time.
            ulong received = MonotonicMilliseconds();
            // The counter rises for every datagram, rejected ones included. Datagram 7 gets the
            // label "00007", so file names sort in arrival order.
            int current = ++number;
            string label = current.ToString("D5", CultureInfo.InvariantCulture);
            // The request is saved before any check, so malformed frames and foreign peers are
            // captured too.
            Record(label + "-request", data);
            // This check runs even though the socket is bound to loopback, and such datagrams get
            // no reply.
            if (!IPAddress.IsLoopback(remote.Address))
            {
                log(label + " rejected non-loopback peer");
                return true;
            }

            ClockRequest request;
            string reason;
            if (!ClockProtocol.TryParse(data, out request, out reason))
            {
                log(label + " RX " + remote + " bytes=" + data.Length + " ignored: " + reason);
                return true;
            }
            // The second stamp is taken after parsing, so SST minus SRT covers the server's
            // processing time.
            ulong sent = MonotonicMilliseconds();
            byte[] reply = ClockProtocol.Reply(request, received, sent);
            socket.Send(reply, reply.Length, remote);
            Record(label + "-reply", reply);
            log(label + " CLOCK " + remote + " flags=0x" + request.Flags.ToString("X4") +
                " sequence=" + request.Sequence + " routes=" + request.RoutingIds.Length +
                " CST=" + request.ClientSendTime + " SRT=" + received + " SST=" + sent +
                " RX=" + data.Length + " TX=" + reply.Length);
            return true;
        }

        public void Dispose()
        {
            socket.Close();
        }
    }

    public static class ClockServer
    {
        /// <summary>
        /// Returns 0 after a Ctrl+C stop. It returns 1 when anything throws, including unknown
        /// arguments, a bad port number or a socket bind failure.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                int port = 50002;
                // The default capture root is a captures folder one level above the executable's
                // directory.
                string captures = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "captures");
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i], CultureInfo.InvariantCulture);
                    else if (args[i] == "--captures" && i + 1 < args.Length) captures = args[++i];
                    else throw new ArgumentException("Usage: BrirariaClockServer.exe [--port 50002] [--captures directory]");
                }
                if (port < 1 || port > 65535) throw new ArgumentException("Port must be 1..65535.");
                // Each run writes into its own UTC-timestamped subfolder, so earlier captures and
                // logs are kept.
                captures = Path.GetFullPath(Path.Combine(captures, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")));
                Directory.CreateDirectory(captures);
                bool running = true;
                Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs eventArgs)
                {
                    // Cancelling keeps the process alive, so the loop can end and the socket and
                    // transcript close through their using blocks.
                    eventArgs.Cancel = true;
                    running = false;
                };
                Action<string> log = null;
                using (StreamWriter transcript = new StreamWriter(Path.Combine(captures, "server.log"), false, new UTF8Encoding(false)))
                {
                    // Flushed after every line, so the file already holds each logged line before
                    // the next datagram is handled.
                    transcript.AutoFlush = true;
                    log = delegate(string line)
                    {
                        line = DateTime.UtcNow.ToString("o") + " " + line;
                        Console.WriteLine(line);
                        transcript.WriteLine(line);
                    };
                    using (ClockListener listener = new ClockListener(port, captures, log))
                    {
                        // The loop checks running only between calls, so Ctrl+C takes effect
                        // within one 250 ms receive timeout.
                        log("Experimental clock responder revision 2 listening on " + listener.Endpoint + " UDP.");
                        log("Captures: " + captures);
                        log("Authentication and game services are not implemented. Press Ctrl+C to stop.");
                        while (running) listener.ProcessOne();
                    }
                    log("Responder stopped.");
                }
                return 0;
            }
            catch (Exception e)
            {
                // Only the message is printed, and the process exit code tells the caller that the
                // responder failed.
                Console.Error.WriteLine("Clock responder failed: " + e.Message);
                return 1;
            }
        }
    }
}
