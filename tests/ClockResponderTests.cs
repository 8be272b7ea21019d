extern alias clock;
using System;
using System.Net;
using System.Net.Sockets;
using Clock = clock::MideNix;
using Xunit;

namespace MideNix.Tests
{
    public class ClockResponderTests
    {
        // flags with the clock tag, "CLK", sequence, one 40-byte clock message
        private static byte[] Request(ushort sequence, ulong clientSend)
        {
            byte[] data = new byte[56];
            data[0] = 0xE8; data[1] = 0xF4; data[2] = 52;
            data[5] = 0x10;
            data[7] = 0x43; data[8] = 0x4C; data[9] = 0x4B;
            data[10] = (byte)sequence; data[11] = (byte)(sequence >> 8);
            data[12] = 0x01; data[13] = 40; data[15] = 38;
            Clock.ClockProtocol.Write64(data, 16, clientSend);
            return data;
        }

        [Fact]
        public void AnswersClockRequestOnLoopback()
        {
            using (var listener = new Clock.ClockListener(0, null, null))
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                byte[] request = Request(0x1234, 0x0102030405060708UL);
                client.Send(request, request.Length, listener.Endpoint);
                Assert.True(listener.ProcessOne());
                client.Client.ReceiveTimeout = 2000;
                IPEndPoint from = null;
                byte[] reply = client.Receive(ref from);
                Assert.Equal(56, reply.Length);
                Assert.Equal(0x1234, Clock.ClockProtocol.Read16(reply, 10));
                Assert.Equal(0x0102030405060708UL, Clock.ClockProtocol.Read64(reply, 16));
                ulong received = Clock.ClockProtocol.Read64(reply, 24), sent = Clock.ClockProtocol.Read64(reply, 40);
                Assert.True(received > 0 && sent >= received);
            }
        }

        [Fact]
        public void TryParseRefusesBrokenFrames()
        {
            Clock.ClockRequest parsed;
            string reason;
            byte[] magic = Request(1, 1); magic[1] = 0xF5;
            Assert.False(Clock.ClockProtocol.TryParse(magic, out parsed, out reason));
            Assert.Equal("different framing magic", reason);
            byte[] length = Request(1, 1); length[2] = 51;
            Assert.False(Clock.ClockProtocol.TryParse(length, out parsed, out reason));
            Assert.Equal("F4 body length mismatch", reason);
            byte[] tag = Request(1, 1); tag[5] = 0;
            Assert.False(Clock.ClockProtocol.TryParse(tag, out parsed, out reason));
            Assert.Equal("clock tag absent", reason);
            byte[] shortPayload = new byte[50];
            Array.Copy(Request(1, 1), shortPayload, 50);
            shortPayload[2] = 46;
            Assert.False(Clock.ClockProtocol.TryParse(shortPayload, out parsed, out reason));
            Assert.Equal("clock payload length mismatch", reason);
            Assert.True(Clock.ClockProtocol.TryParse(Request(1, 1), out parsed, out reason));
        }
    }
}
