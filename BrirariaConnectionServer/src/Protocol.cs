/*
 * Parses and builds little-endian frames that start with the bytes E8 F4, then a 16-bit length
 * counting everything after the first four bytes, then a zero separator byte. F4StreamBuffer cuts
 * a TCP byte stream into whole frames, which are then handed to either parser. ClockProtocol
 * accepts only a single 40-byte clock message and echoes it back with receive and send times
 * written in. GameProtocol parses any frame into GameMessage records, recognises a login request
 * or an idle probe, and builds the fixed reply for each. Both parsers walk the same header, where
 * flag bits gate the tag, the routing list and two optional 32-bit fields. CityLocation is a plain
 * record that the protocol code does not use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace MideNix
{
/// <summary>
/// Result of ClockProtocol.TryParse; fields are only set there, and Payload is always exactly 40
/// bytes for a parsed request.
/// </summary>
public sealed class ClockRequest
{
    public ushort Flags;
    public ushort Sequence;
    public uint[] RoutingIds;
    public uint? OptionalValue40, OptionalValue1000;
    /// <summary>
    /// Absolute offset of the 40-byte payload within the original frame, which varies with the
    /// routing count and the optional fields.
    /// </summary>
    public int PayloadOffset;
    public byte[] Payload;
    /// <summary>
    /// The first 8 payload bytes, read as a little-endian value; Reply copies them back unchanged
    /// at reply bytes 16-23.
    /// </summary>
    public ulong ClientSendTime { get { return ClockProtocol.Read64(Payload, 0); } }
}

public static class ClockProtocol
{
    public static ushort Read16(byte[] data, int at) { return (ushort)(data[at] | (data[at + 1] << 8)); }
    public static uint Read32(byte[] data, int at) { return (uint)data[at] | ((uint)data[at + 1] << 8) | ((uint)data[at + 2] << 16) | ((uint)data[at + 3] << 24); }
    public static ulong Read64(byte[] data, int at) { return (ulong)Read32(data, at) | ((ulong)Read32(data, at + 4) << 32); }
    public static void Write64(byte[] data, int at, ulong value) { for (int i = 0; i < 8; i++) data[at + i] = (byte)(value >> (8 * i)); }
    /// <summary>
    /// Written as count &lt;= end - at rather than at + count &lt;= end, so a large count cannot
    /// overflow int and pass the check.
    /// </summary>
    private static bool Room(int at, int count, int end) { return at >= 0 && count >= 0 && at <= end && count <= end - at; }
    public static bool TryParse(byte[] data, out ClockRequest request, out string reason)
    {
        request = null; reason = "";
        if (data == null || data.Length < 5) { reason = "short F4 frame"; return false; }
        if (data[0] != 0xE8 || data[1] != 0xF4) { reason = "different framing magic"; return false; }
        // The length field excludes the first four bytes, so a 56-byte frame must carry 52 here.
        if (Read16(data, 2) != data.Length - 4) { reason = "F4 body length mismatch"; return false; }
        if (data[4] != 0) { reason = "unsupported F4 separator"; return false; }
        int at = 5, end = data.Length;
        if (!Room(at, 2, end)) { reason = "short network flags"; return false; }
        ushort flags = Read16(data, at); at += 2;
        if ((flags & 0x0010) == 0) { reason = "clock tag absent"; return false; }
        if (!Room(at, 3, end)) { reason = "short network tag"; return false; }
        if (data[at] != 0x43 || data[at + 1] != 0x4C || data[at + 2] != 0x4B) { reason = "different network tag"; return false; }
        at += 3;
        if (!Room(at, 2, end)) { reason = "short network sequence"; return false; }
        ushort sequence = Read16(data, at); at += 2;
        uint[] routing = new uint[0];
        if ((flags & 0x0020) != 0)
        {
            // Flag 0x0800 widens the routing count from one byte to a 16-bit value, allowing up to
            // 65535 IDs.
            int width = (flags & 0x0800) != 0 ? 2 : 1;
            if (!Room(at, width, end)) { reason = "short routing count"; return false; }
            int count = width == 2 ? Read16(data, at) : data[at]; at += width;
            // count is at most 65535, so count * 4 stays well inside int.
            if (!Room(at, count * 4, end)) { reason = "short routing IDs"; return false; }
            routing = new uint[count];
            for (int i = 0; i < count; i++) { routing[i] = Read32(data, at); at += 4; }
        }
        uint? v40 = null, v1000 = null;
        if ((flags & 0x0040) != 0) { if (!Room(at, 4, end)) { reason = "short optional field 0x40"; return false; } v40 = Read32(data, at); at += 4; }
        if ((flags & 0x1000) != 0) { if(!Room(at,4,end)){reason="short optional field 0x1000";return false;} v1000=Read32(data,at);at+=4; }
        // Data layer header is four bytes: a message count, a 16-bit message length and a message
        // code byte.
        if (!Room(at, 4, end)) { reason = "short data layer"; return false; }
        if (data[at] != 1) { reason = "requires one clock message"; return false; }
        if (Read16(data, at + 1) != 0x28 || data[at + 3] != 0x26) { reason = "different message code or length"; return false; }
        at += 4;
        // The payload must end the frame exactly. With no routing list or optional fields the
        // frame is 5 + 2 + 3 + 2 + 4 + 40 = 56 bytes.
        if (!Room(at, 40, end) || at + 40 != end) { reason = "clock payload length mismatch"; return false; }
        byte[] payload = new byte[40];
        Buffer.BlockCopy(data, at, payload, 0, 40);
        request = new ClockRequest { Flags = flags, Sequence = sequence, RoutingIds = routing, OptionalValue40 = v40, OptionalValue1000 = v1000, PayloadOffset = at, Payload = payload };
        return true;
    }
    /// <summary>
    /// received and sent are caller-supplied clock values; sent must not be earlier than received.
    /// </summary>
    public static byte[] Reply(ClockRequest request, ulong received, ulong sent)
    {
        if (request == null || request.Payload == null || request.Payload.Length != 40) throw new ArgumentException("A parsed 40-byte clock request is required.");
        if (sent < received) throw new ArgumentException("Server clock moved backwards.");
        byte[] reply = new byte[56];
        // Builds a 56-byte reply with length 52, flags 0x0010 (tag only, no routing or optional
        // fields) and the same three tag bytes the parser requires.
        reply[0] = 0xE8; reply[1] = 0xF4; reply[2] = 52; reply[5] = 0x10; reply[7] = 0x43; reply[8] = 0x4C; reply[9] = 0x4B;
        reply[10] = (byte)request.Sequence; reply[11] = (byte)(request.Sequence >> 8);
        // One message, 16-bit length 40 (bytes 13-14), code 38 at byte 15, matching what TryParse
        // checks on the request.
        reply[12] = 1; reply[13] = 40; reply[15] = 38;
        // The whole request payload is copied first, so bytes the three writes below do not touch
        // (payload offsets 0-7 and 16-23) are echoed from the client.
        Buffer.BlockCopy(request.Payload, 0, reply, 16, 40);
        // Writes at reply offsets 24, 40 and 48, which are payload offsets 8, 24 and 32.
        Write64(reply, 24, received); Write64(reply, 40, sent); Write64(reply, 48, 0);
        return reply;
    }
    public static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", ""); }
    public static byte[] FromHex(string hex)
    {
        // Convert.ToByte below throws FormatException on any non-hex pair.
        hex = hex.Trim(); if (hex.Length % 2 != 0) throw new FormatException("Hex must have an even length.");
        byte[] result = new byte[hex.Length / 2]; for (int i = 0; i < result.Length; i++) result[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return result;
    }
}


public sealed class GameMessage
{
    public byte Code;
    public byte[] Payload;
}

/// <summary>
/// Parsed form of any frame. Tag is empty when flag 0x0010 is clear, and the nullable fields are
/// null when their flag bits are clear.
/// </summary>
public sealed class GameFrame
{
    public ushort Flags;
    public ushort Sequence;
    public string Tag;
    public uint[] RoutingIds;
    public uint? Correlator, Optional1000;
    public GameMessage[] Messages;
}

public static class GameProtocol
{
    private static bool Room(int at, int count, int end) { return at >= 0 && count >= 0 && at <= end && count <= end - at; }
    public static void Write32(byte[] bytes, int at, uint value)
    {
        for(int i=0;i<4;i++) bytes[at+i]=(byte)(value>>(8*i));
    }
    public static bool TryParse(byte[] bytes, out GameFrame frame, out string reason)
    {
        frame=null; reason="";
        // The 10-byte minimum guarantees that the flags at offsets 5-6 exist, which is why they
        // are read below without a Room check.
        if(bytes==null||bytes.Length<10){reason="short F4 frame";return false;}
        if(bytes[0]!=0xE8||bytes[1]!=0xF4){reason="different framing magic";return false;}
        if(ClockProtocol.Read16(bytes,2)!=bytes.Length-4){reason="F4 length mismatch";return false;}
        if(bytes[4]!=0){reason="unsupported separator";return false;}
        int at=5,end=bytes.Length;
        ushort flags=ClockProtocol.Read16(bytes,at);at+=2;
        string tag="";
        if((flags&0x0010)!=0)
        {
            if(!Room(at,3,end)){reason="short tag";return false;}
            tag=Encoding.ASCII.GetString(bytes,at,3);at+=3;
        }
        if(!Room(at,2,end)){reason="short sequence";return false;}
        ushort sequence=ClockProtocol.Read16(bytes,at);at+=2;
        uint[] routing=new uint[0];
        if((flags&0x0020)!=0)
        {
            int width=(flags&0x0800)!=0?2:1;
            if(!Room(at,width,end)){reason="short routing count";return false;}
            int count=width==2?ClockProtocol.Read16(bytes,at):bytes[at];at+=width;
            if(!Room(at,count*4,end)){reason="short routing IDs";return false;}
            routing=new uint[count];
            for(int i=0;i<count;i++){routing[i]=ClockProtocol.Read32(bytes,at);at+=4;}
        }
        uint? correlator=null,optional1000=null;
        if((flags&0x0040)!=0){if(!Room(at,4,end)){reason="short correlator";return false;}correlator=ClockProtocol.Read32(bytes,at);at+=4;}
        if((flags&0x1000)!=0){if(!Room(at,4,end)){reason="short optional 0x1000";return false;}optional1000=ClockProtocol.Read32(bytes,at);at+=4;}
        if(!Room(at,1,end)){reason="missing message count";return false;}
        // The message count is a single byte, so a frame holds at most 255 messages, each with a
        // 16-bit length and a one-byte code.
        int messageCount=bytes[at++];var list=new GameMessage[messageCount];
        for(int i=0;i<messageCount;i++)
        {
            if(!Room(at,3,end)){reason="short message header";return false;}
            int length=ClockProtocol.Read16(bytes,at);byte code=bytes[at+2];at+=3;
            if(!Room(at,length,end)){reason="short message payload";return false;}
            byte[] payload=new byte[length];Buffer.BlockCopy(bytes,at,payload,0,length);at+=length;
            list[i]=new GameMessage{Code=code,Payload=payload};
        }
        // Any bytes left after the last message reject the frame, so every byte must be accounted
        // for by the header and the messages.
        if(at!=end){reason="trailing frame data";return false;}
        frame=new GameFrame{Flags=flags,Sequence=sequence,Tag=tag,RoutingIds=routing,Correlator=correlator,Optional1000=optional1000,Messages=list};return true;
    }
    /* A first login request carries a correlator and a single 0x6C message:
       a zero word, the username length, then the ASCII username.  It is
       answered with a 0x71 service error carrying the value 4. */
    public static bool IsLoginChallengeRequest(GameFrame frame, out int usernameBytes)
    {
        usernameBytes = 0;
        // Requires the tag and correlator to be present and allows only the tag, routing,
        // correlator, wide-count and 0x1000 flag bits.
        if(frame==null||frame.Tag!="LIS"||!frame.Correlator.HasValue||(frame.Flags&~(0x0010|0x0020|0x0040|0x0800|0x1000))!=0||frame.Messages.Length!=1) return false;
        GameMessage login=frame.Messages[0];
        byte[] data=login.Payload;
        if(login.Code!=0x6C||data==null||data.Length<8||ClockProtocol.Read32(data,0)!=0)return false;
        uint length=ClockProtocol.Read32(data,4);
        // The declared length must match the bytes actually present. For example, a 13-byte
        // payload has length 5 and a 5-byte name.
        if(length<1||length>50||length!=(uint)(data.Length-8))return false;
        for(int i=8;i<data.Length;i++)
        {
            byte b=data[i];
            // Only ASCII letters, digits, underscore and hyphen are accepted; any other byte
            // rejects the request.
            if(!((b>='a'&&b<='z')||(b>='A'&&b<='Z')||(b>='0'&&b<='9')||b=='_' || b=='-'))return false;
        }
        usernameBytes = (int)length;
        return true;
    }
    public static byte[] LoginServiceError(GameFrame request)
    {
        int ignored;
        if(!IsLoginChallengeRequest(request,out ignored)) throw new ArgumentException("A supported login challenge request is required.");
        byte[] reply=new byte[28];
        // 28-byte frame with length 24 and flags 0x50 (tag plus correlator), so no routing list
        // follows the sequence.
        reply[0]=0xE8;reply[1]=0xF4;reply[2]=24;reply[5]=0x10|0x40;reply[7]=0x4C;reply[8]=0x49;reply[9]=0x53;
        reply[10]=(byte)request.Sequence;reply[11]=(byte)(request.Sequence>>8);
        // The request's correlator is echoed at bytes 12-15 so the reply can be matched to the
        // request.
        Write32(reply,12,request.Correlator.Value);
        // One message with length 8 and code 0x71. Its payload is bytes 20-27, with zeros in
        // 20-23.
        reply[16]=1;reply[17]=8;reply[19]=0x71;
        Write32(reply,24,4);
        return reply;
    }
    /* A liveness probe is a single 0xCC message with an empty payload and
       flags zero.  It is answered with the empty 0xCD response using the
       same wire sequence; any other frame shape yields null. */
    public static byte[] InactivityProbeResponse(GameFrame probe)
    {
        if(probe==null||probe.Flags!=0||probe.Messages.Length!=1) return null;
        if(probe.Messages[0].Code!=0xCC||probe.Messages[0].Payload.Length!=0) return null;
        // 13-byte frame with length 9, zero flags and no tag, so the sequence sits at bytes 7-8.
        // These are followed by one message with a zero length at bytes 10-11 and code 0xCD at
        // byte 12.
        byte[] reply={0xE8,0xF4,9,0,0,0,0,0,0,1,0,0,0xCD};
        reply[7]=(byte)probe.Sequence;reply[8]=(byte)(probe.Sequence>>8);
        return reply;
    }
}

public sealed class F4StreamBuffer
{
    /// <summary>
    /// Holds bytes received but not yet forming a complete frame, carried between Append calls.
    /// </summary>
    private readonly List<byte> pending = new List<byte>();
    public int PendingBytes { get { return pending.Count; } }
    /// <summary>
    /// Only bytes[0..count) are taken, so callers pass the buffer and the byte count from a single
    /// read. Complete frames are returned in arrival order.
    /// </summary>
    public byte[][] Append(byte[] bytes, int count)
    {
        if(bytes==null||count<0||count>bytes.Length)throw new ArgumentException("Invalid chunk.");
        // 73731 is one maximum frame (65535 + 4 = 65539 bytes) plus one maximum chunk of 8192.
        // Throwing here happens before any byte is added, leaving pending unchanged.
        if(count>8192 || pending.Count+count>73731)throw new InvalidDataException("TCP pending buffer limit exceeded.");
        for(int i=0;i<count;i++)pending.Add(bytes[i]);
        var frames=new List<byte[]>();
        while(pending.Count>=4)
        {
            if(pending[0]!=0xE8||pending[1]!=0xF4)throw new InvalidDataException("Unrecognized TCP framing magic.");
            int length=(pending[2]|(pending[3]<<8))+4;
            // 10 matches the smallest frame GameProtocol.TryParse accepts, so stored length values
            // below 6 are rejected.
            if(length<10)throw new InvalidDataException("Invalid TCP F4 frame length.");
            // A partial frame stays in pending until a later Append supplies the rest.
            if(pending.Count<length)break;
            frames.Add(pending.GetRange(0,length).ToArray());
            pending.RemoveRange(0,length);
        }
        return frames.ToArray();
    }
}
public sealed class CityLocation
{
    public readonly string Scene, Name, Arrival, Region, OutdoorScene;
    public readonly bool IsOutdoor;
    /// <summary>
    /// isOutdoor defaults to false when omitted; the strings are stored exactly as given.
    /// </summary>
    public CityLocation(string scene,string name,string arrival,string region,string outdoorScene,bool isOutdoor=false)
    { Scene=scene;Name=name;Arrival=arrival;Region=region;OutdoorScene=outdoorScene;IsOutdoor=isOutdoor; }
}
}
