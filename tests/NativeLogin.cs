using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace MideNix.Tests
{
    // Builds the game's native login frames and reads replies, for the tests.
    static class NativeLogin
    {
        static byte[] Frame(ushort flags, string tag, ushort sequence, uint? correlator, byte code, byte[] payload)
        {
            int header = 7 + (tag != null ? 3 : 0) + 2 + (correlator.HasValue ? 4 : 0);
            byte[] frame = new byte[header + 4 + payload.Length];
            frame[0] = 0xE8; frame[1] = 0xF4;
            frame[2] = (byte)(frame.Length - 4); frame[3] = (byte)((frame.Length - 4) >> 8);
            frame[5] = (byte)flags; frame[6] = (byte)(flags >> 8);
            int at = 7;
            if (tag != null) { Encoding.ASCII.GetBytes(tag, 0, 3, frame, at); at += 3; }
            frame[at] = (byte)sequence; frame[at + 1] = (byte)(sequence >> 8); at += 2;
            if (correlator.HasValue) { GameProtocol.Write32(frame, at, correlator.Value); at += 4; }
            frame[at] = 1; frame[at + 1] = (byte)payload.Length; frame[at + 2] = (byte)(payload.Length >> 8); frame[at + 3] = code;
            Buffer.BlockCopy(payload, 0, frame, at + 4, payload.Length);
            return frame;
        }

        public static byte[] Challenge(string username, uint correlator)
        {
            byte[] name = Encoding.ASCII.GetBytes(username), payload = new byte[8 + name.Length];
            GameProtocol.Write32(payload, 4, (uint)name.Length);
            Buffer.BlockCopy(name, 0, payload, 8, name.Length);
            return Frame(0x50, "LIS", 1, correlator, 0x6C, payload);
        }

        public static byte[] Credentials(uint correlator, byte[] encrypted) { return Frame(0x50, "LIS", 2, correlator, 0x41, encrypted); }

        public static byte[] Probe(ushort sequence) { return Frame(0, null, sequence, null, 0xCC, new byte[0]); }

        // Version 4, then the echoed challenge, username, password and locale as aligned strings.
        public static byte[] Plain(string challenge, string username, string password, string locale)
        {
            var data = new MemoryStream();
            data.Write(BitConverter.GetBytes(4u), 0, 4);
            foreach (string text in new[] { challenge, username, password, locale })
            {
                while (data.Length % 4 != 0) data.WriteByte(0);
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                data.Write(BitConverter.GetBytes((uint)bytes.Length), 0, 4);
                data.Write(bytes, 0, bytes.Length);
            }
            return data.ToArray();
        }

        // Writes an RSA key protected with DPAPI for the current user, as the probe reads it; returns the key.
        public static RSACryptoServiceProvider MakeKeyFile(string path)
        {
            var key = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(key.ToXmlString(true)), null, DataProtectionScope.CurrentUser));
            return key;
        }

        public static byte[] Read(NetworkStream stream)
        {
            byte[] head = ReadExact(stream, 4);
            byte[] rest = ReadExact(stream, head[2] | (head[3] << 8));
            byte[] frame = new byte[4 + rest.Length];
            Buffer.BlockCopy(head, 0, frame, 0, 4); Buffer.BlockCopy(rest, 0, frame, 4, rest.Length);
            return frame;
        }

        static byte[] ReadExact(NetworkStream stream, int count)
        {
            byte[] data = new byte[count];
            for (int offset = 0; offset < count;)
            {
                int read = stream.Read(data, offset, count - offset);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
            return data;
        }

        // The string payload of a challenge reply: a zero word, the length, then ASCII.
        public static string ChallengeText(byte[] reply) { return Encoding.ASCII.GetString(reply, 28, (int)ClockReply32(reply, 24)); }

        public static uint ClockReply32(byte[] data, int at) { return BitConverter.ToUInt32(data, at); }
    }
}
