/*
 * Runs a single-threaded, polling TCP server on loopback that records and answers the client's
 * connection traffic. Main calls ProcessOne every 10 ms until Ctrl+C. Each call accepts at most
 * one pending connection, then reads available bytes from every peer and splits them into frames
 * with F4StreamBuffer. Chunks and frames are saved to the capture folder while limits allow. Once
 * authenticated, inactivity probes are answered. Otherwise, when a key path is set, each frame
 * goes to that peer's NativeAuthProbe, and without one, login challenges get a service error. A
 * peer's probe is keyed by its name and removed when the peer closes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace MideNix {
public sealed class ConnectionListener : IDisposable {
  /// <summary>
  /// Per-connection counters used for the time, frame and byte limits and for naming capture files.
  /// </summary>
  sealed class Peer {
    public TcpClient Client;
    public string Name;
    public long Bytes;
    public int Frames;
    public int Chunks;
    public F4StreamBuffer Buffer = new F4StreamBuffer();
    public DateTime Started = DateTime.UtcNow;
  }
  readonly TcpListener listener;
  readonly List<Peer> peers = new List<Peer>();
  readonly Dictionary<string, NativeAuthProbe> authentication = new Dictionary<string, NativeAuthProbe>();
  readonly string captures;
  /// <summary>
  /// Unauthenticated peers are closed past 128 frames or 262144 bytes. Authenticated peers stay
  /// open, but their captures stop at those limits.
  /// </summary>
  readonly Action<string> log; int nextPeer; const int ProbeFrames = 128, ProbeBytes = 262144;
  public string AuthKeyPath; public AccountStore Accounts;
  public IPEndPoint Endpoint { get { return (IPEndPoint)listener.LocalEndpoint; } }
  public ConnectionListener(int port, string captureDirectory, Action<string> logger) {
    // A null logger becomes a no-op delegate, so log can always be called.
    captures = captureDirectory; log = logger ?? delegate {};
    if (captures != null) Directory.CreateDirectory(captures);
    // Binds only to loopback with exclusive address use and a backlog of 4.
    listener = new TcpListener(IPAddress.Loopback, port); listener.Server.ExclusiveAddressUse = true;
    listener.Start(4);
  }
  void Save(string name, byte[] bytes) {
    if (captures != null) File.WriteAllBytes(Path.Combine(captures, name + ".bin"), bytes);
  }
  /// <summary>
  /// Calls Disconnect so the store ends the native session. Because the peer is removed from the
  /// list, callers iterate over a copy.
  /// </summary>
  void Close(Peer peer, string reason) {
    NativeAuthProbe probe;
    if (authentication.TryGetValue(peer.Name, out probe)) {
      probe.Disconnect(); authentication.Remove(peer.Name);
    }
    log(peer.Name + " CLOSED " + reason + " frames=" + peer.Frames + " bytes=" + peer.Bytes +
        " pending=" + peer.Buffer.PendingBytes);
    peer.Client.Close(); peers.Remove(peer);
  }
  bool Authenticated(Peer peer) {
    NativeAuthProbe probe;
    return authentication.TryGetValue(peer.Name, out probe) && probe.SessionTicket != null;
  }
  public void ProcessOne() {
    if (listener.Pending()) {
      TcpClient accepted = listener.AcceptTcpClient();
      var endpoint = (IPEndPoint)accepted.Client.RemoteEndPoint;
      // A fifth simultaneous connection, or any non-loopback address, is closed right away.
      if (peers.Count >= 4 || !IPAddress.IsLoopback(endpoint.Address)) {
        accepted.Close(); log("REJECTED peer or connection limit");
      } else {
        accepted.NoDelay = true; accepted.SendTimeout = 1000;
        var peer = new Peer { Client = accepted, Name = "tcp" + (++nextPeer).ToString("D3",
            System.Globalization.CultureInfo.InvariantCulture) };
        peers.Add(peer); log(peer.Name + " ACCEPTED " + endpoint + " TCP");
        // A probe exists only when AuthKeyPath is set, and the dispatch below indexes the
        // dictionary only under that same condition.
        if (AuthKeyPath != null) authentication[peer.Name] = new NativeAuthProbe(AuthKeyPath,
            delegate(string message) { log(peer.Name + " " + message); }, Accounts, null);
      }
    }
    foreach (Peer peer in peers.ToArray()) {
      try {
        // The limit is 120 seconds when there is no account store and 28800 seconds (8 hours) when
        // there is one.
        if ((DateTime.UtcNow - peer.Started).TotalSeconds > (Accounts == null ? 120 : 28800)) {
          Close(peer, "session time limit"); continue;
        }
        if (peer.Client.Available == 0) {
          // A socket with no data that still polls readable has been closed by the remote side.
          if (peer.Client.Client.Poll(0, SelectMode.SelectRead)) Close(peer, "remote disconnected");
          continue;
        }
        // Reads at most 8192 bytes per peer per call, so one busy peer cannot hold up the others
        // for long.
        byte[] chunk = new byte[Math.Min(8192, peer.Client.Available)];
        int read = peer.Client.GetStream().Read(chunk, 0, chunk.Length);
        if (read == 0) { Close(peer, "remote disconnected"); continue; }
        if (read != chunk.Length) Array.Resize(ref chunk, read);
        peer.Bytes += read; bool authenticated = Authenticated(peer);
        string chunkName = peer.Name + "-chunk" + (++peer.Chunks).ToString("D4",
            System.Globalization.CultureInfo.InvariantCulture);
        if (!authenticated || (peer.Frames < ProbeFrames && peer.Bytes <= ProbeBytes))
          Save(chunkName, chunk);
        if (!authenticated && peer.Bytes > ProbeBytes) { Close(peer, "receive byte limit"); continue; }
        // Append can yield any number of complete frames. Authentication is checked again for each
        // one, because a frame earlier in the same chunk may have completed the login.
        foreach (byte[] raw in peer.Buffer.Append(chunk, read)) {
          peer.Frames++; authenticated = Authenticated(peer);
          if (!authenticated && peer.Frames > ProbeFrames) { Close(peer, "frame limit"); break; }
          bool detail = !authenticated || (peer.Frames <= ProbeFrames && peer.Bytes <= ProbeBytes);
          string frameName = peer.Name + "-" + peer.Frames.ToString("D4",
              System.Globalization.CultureInfo.InvariantCulture);
          if (detail) Save(frameName + "-request", raw);
          GameFrame frame; string error;
          if (!GameProtocol.TryParse(raw, out frame, out error)) {
            log(frameName + " IGNORED " + error); continue;
          }
          var names = new List<string>();
          foreach (GameMessage message in frame.Messages) names.Add("0x" + message.Code.ToString("X2"));
          log(frameName + " FRAME bytes=" + raw.Length + " flags=0x" + frame.Flags.ToString("X4") +
              " tag=" + frame.Tag + " sequence=" + frame.Sequence + " correlator=" +
              (frame.Correlator.HasValue ? frame.Correlator.Value.ToString() : "none") +
              " routes=" + frame.RoutingIds.Length + " messages=" + string.Join(",", names.ToArray()));
          // Inactivity probes are answered only after login. Before that, frames go to the login
          // handling.
          byte[] probeReply = authenticated ? GameProtocol.InactivityProbeResponse(frame) : null;
          if (probeReply != null) {
            peer.Client.GetStream().Write(probeReply, 0, probeReply.Length);
            log(frameName + " INACTIVITY_PROBE_ANSWERED");
          } else if (AuthKeyPath != null) {
            // The reply is saved only while detailed capture is still on.
            NativeAuthProbe probe = authentication[peer.Name]; byte[] reply = probe.Handle(frame);
            if (reply != null) {
              peer.Client.GetStream().Write(reply, 0, reply.Length);
              if (detail) Save(frameName + "-reply", reply);
            }
            continue;
          } else {
            int usernameLength;
            if (GameProtocol.IsLoginChallengeRequest(frame, out usernameLength)) {
              // Without a key, every login challenge gets the login service error, so no login can
              // succeed.
              byte[] reply = GameProtocol.LoginServiceError(frame);
              peer.Client.GetStream().Write(reply, 0, reply.Length);
              Save(frameName + "-reply", reply);
              log(frameName + " LOGIN_ERROR_SENT status=4 correlator=" +
                  frame.Correlator.Value + " usernameBytes=" + usernameLength + " TX=" + reply.Length);
            }
          }
        }
      } catch (Exception exception) {
        // Transport and parse failures close only the affected peer. Any other exception escapes
        // and ends Main with exit code 1.
        if (exception is IOException || exception is InvalidDataException ||
            exception is SocketException || exception is ObjectDisposedException)
          Close(peer, "transport error: " + exception.Message);
        else throw;
      }
    }
  }
  public void Dispose() {
    foreach (Peer peer in peers.ToArray()) Close(peer, "server stopped");
    listener.Stop();
  }
}

public static class ConnectionServer {
  /// <summary>
  /// Parses --port, --captures and --key, and throws with usage text on anything unrecognised. Each
  /// run writes to a fresh UTC-timestamped subfolder holding server.log and the capture files.
  /// </summary>
  public static int Main(string[] args) {
    try {
      int port = 50001; string key = null;
      string captures = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "connection-captures");
      for (int i = 0; i < args.Length; i++) {
        if (args[i] == "--port" && i + 1 < args.Length)
          port = int.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
        else if (args[i] == "--captures" && i + 1 < args.Length) captures = args[++i];
        else if (args[i] == "--key" && i + 1 < args.Length) key = Path.GetFullPath(args[++i]);
        else throw new ArgumentException(
          "Usage: BrirariaConnectionServer.exe [--port 50001] [--captures directory] [--key protected-key]");
      }
      if (port < 1 || port > 65535) throw new ArgumentException("Port must be 1..65535.");
      captures = Path.GetFullPath(Path.Combine(captures, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")));
      Directory.CreateDirectory(captures); bool running = true;
      // Cancelling the default termination lets the loop end normally, so the listener and
      // transcript are disposed.
      Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs cancel) {
        cancel.Cancel = true; running = false;
      };
      Action<string> log = null;
      using (var transcript = new StreamWriter(Path.Combine(captures, "server.log"), false, new UTF8Encoding(false))) {
        transcript.AutoFlush = true;
        if (log == null) log = delegate(string message) {
            string line = DateTime.UtcNow.ToString("o") + " " + message;
            Console.WriteLine(line); transcript.WriteLine(line); };
        using (var listener = new ConnectionListener(port, captures, log)) {
          listener.AuthKeyPath = key;
          log("Connection probe revision 1 listening on " + listener.Endpoint + " TCP.");
          log("Keep the accepted clock service running on 127.0.0.1:50002 UDP.");
          log("Captures: " + captures);
          log("Supported login challenge requests receive status 4 (Login service error). Accounts are not implemented.");
          log("Use test identity briraria_probe / local-test-only. Press Ctrl+C to stop.");
          // Polls without blocking and sleeps 10 ms between passes, so every connection is served
          // from this one thread.
          while (running) {
            listener.ProcessOne();
            System.Threading.Thread.Sleep(10);
          }
        }
        log("Connection probe stopped.");
      }
      return 0;
    } catch (Exception exception) {
      Console.Error.WriteLine("Connection probe failed: " + exception.Message);
      return 1;
    }
  }
}
}
