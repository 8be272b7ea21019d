using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace MideNix.Tests
{
    public class ConnectionProbeTests
    {
        // Polls the listener until the client has a reply to read.
        internal static byte[] Exchange(Action pump, NetworkStream stream, byte[] request)
        {
            stream.Write(request, 0, request.Length);
            var clock = Stopwatch.StartNew();
            while (!stream.DataAvailable)
            {
                if (clock.ElapsedMilliseconds > 10000) throw new TimeoutException("No reply.");
                pump();
                System.Threading.Thread.Sleep(5);
            }
            return NativeLogin.Read(stream);
        }

        [Fact]
        public void LoginChallengeWithoutKeyGetsServiceError()
        {
            using (var listener = new ConnectionListener(0, null, null))
            using (var client = new TcpClient("127.0.0.1", listener.Endpoint.Port))
            {
                byte[] reply = Exchange(listener.ProcessOne, client.GetStream(), NativeLogin.Challenge("briraria_probe", 77));
                Assert.Equal(0x71, reply[19]);
                Assert.Equal(77u, BitConverter.ToUInt32(reply, 12));
                Assert.Equal(4u, BitConverter.ToUInt32(reply, 24));
            }
        }

        // Challenge, then RSA-OAEP credentials; returns the reply to the credentials.
        internal static byte[] LogIn(Action pump, NetworkStream stream, RSA key, string username, string password)
        {
            byte[] challenge = Exchange(pump, stream, NativeLogin.Challenge(username, 9));
            Assert.Equal(0x6F, challenge[19]);
            byte[] plain = NativeLogin.Plain(NativeLogin.ChallengeText(challenge), username, password, "en");
            return Exchange(pump, stream, NativeLogin.Credentials(9, key.Encrypt(plain, RSAEncryptionPadding.OaepSHA1)));
        }

        [Fact]
        public void ProbeIdentityLogsInWithKeyAndIsKeptAlive()
        {
            string keyFile = Path.GetTempFileName();
            using (var key = NativeLogin.MakeKeyFile(keyFile))
            using (var listener = new ConnectionListener(0, null, null) { AuthKeyPath = keyFile })
            {
                using (var client = new TcpClient("127.0.0.1", listener.Endpoint.Port))
                {
                    byte[] success = LogIn(listener.ProcessOne, client.GetStream(), key, "briraria_probe", "local-test-only");
                    Assert.Equal(0x0C, success[19]);
                    Assert.Equal(32u, BitConverter.ToUInt32(success, 28));
                    byte[] alive = Exchange(listener.ProcessOne, client.GetStream(), NativeLogin.Probe(5));
                    Assert.Equal(0xCD, alive[12]);
                    Assert.Equal(5, alive[7]);
                }
                using (var client = new TcpClient("127.0.0.1", listener.Endpoint.Port))
                {
                    byte[] failure = LogIn(listener.ProcessOne, client.GetStream(), key, "briraria_probe", "wrong-password");
                    Assert.Equal(0x71, failure[19]);
                    Assert.Equal(1u, BitConverter.ToUInt32(failure, 24));
                }
            }
            File.Delete(keyFile);
        }

        [Fact]
        public void GameProtocolRefusesBrokenFrames()
        {
            GameFrame frame;
            string reason;
            byte[] good = NativeLogin.Challenge("player", 1);
            Assert.True(GameProtocol.TryParse(good, out frame, out reason));
            byte[] magic = (byte[])good.Clone(); magic[0] = 0xE9;
            Assert.False(GameProtocol.TryParse(magic, out frame, out reason));
            Assert.Equal("different framing magic", reason);
            byte[] length = (byte[])good.Clone(); length[2]++;
            Assert.False(GameProtocol.TryParse(length, out frame, out reason));
            Assert.Equal("F4 length mismatch", reason);
            byte[] trailing = new byte[good.Length + 1];
            Buffer.BlockCopy(good, 0, trailing, 0, good.Length); trailing[2]++;
            Assert.False(GameProtocol.TryParse(trailing, out frame, out reason));
            Assert.Equal("trailing frame data", reason);
            byte[] shortPayload = new byte[good.Length - 1];
            Buffer.BlockCopy(good, 0, shortPayload, 0, shortPayload.Length); shortPayload[2]--;
            Assert.False(GameProtocol.TryParse(shortPayload, out frame, out reason));
            Assert.Equal("short message payload", reason);
            int ignored;
            GameProtocol.TryParse(NativeLogin.Challenge("bad name!", 1), out frame, out reason);
            Assert.False(GameProtocol.IsLoginChallengeRequest(frame, out ignored));
        }
    }
}
