/*
 * Runs the login handshake for one connection and prepares the client's in-game browser.
 * NativeAuthProbe answers a challenge request with a random hex challenge. It then accepts a
 * single matching credential message, RSA-decrypts it, parses it as aligned length-prefixed
 * strings and checks the echoed challenge and username before asking the account store. Once a
 * ticket is issued, Handle ignores every further frame, and Disconnect or ReleaseRemoteConnection
 * clears that state. NativeBrowserSetup builds absolute paths to the local replacement pages,
 * checks that they exist, and writes whitelist regex entries for the shop and NPC pages into the
 * client's browser.cfg files.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace MideNix {
public sealed class NativeAuthProbe {
  /// <summary>
  /// Indexed by the high nibble of each encoded byte in TryDecodeWidgetPassword. A nibble at or
  /// past the table's length makes the decode fail.
  /// </summary>
  static readonly byte[] WidgetTable = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
  readonly string keyPath;
  readonly Action<string> log;
  readonly AccountStore store;
  readonly Func<byte[], byte[]> decryptCredentials;
  /// <summary>
  /// The challenge is non-null only between sending a challenge and accepting its credentials. The
  /// username and correlator come from that challenge request and are checked against the
  /// credential frame.
  /// </summary>
  string sessionTicket, challenge, username;
  uint correlator;
  public string SessionTicket { get { return sessionTicket; } }
  /// <summary>
  /// With no decrypt delegate, credentials are decrypted through DecryptWindowsKey using the key
  /// file at path. With no store, only the built-in probe identity can succeed.
  /// </summary>
  public NativeAuthProbe(string path, Action<string> logger,
      AccountStore accounts = null, Func<byte[], byte[]> decrypt = null) {
    keyPath = path;
    log = logger;
    store = accounts;
    decryptCredentials = decrypt;
  }
  /// <summary>
  /// The ticket is copied before the fields are cleared so that the store can still be told which
  /// native session ended.
  /// </summary>
  public void Disconnect() {
    var formerTicket = sessionTicket;
    sessionTicket = null;
    challenge = null;
    if (store != null && formerTicket != null)
      store.EndNativeSession(formerTicket);
  }
  /// <summary>
  /// Clears the same local state as Disconnect but never calls EndNativeSession on the store.
  /// </summary>
  public void ReleaseRemoteConnection() {
    sessionTicket = null;
    challenge = null;
  }
  /// <summary>
  /// Layout: the first 4 bytes are zero, then a 32-bit length at offset 4, then the ASCII bytes
  /// from offset 8. A 32-character challenge becomes a 40-byte payload.
  /// </summary>
  static byte[] StringPayload(string value) {
    byte[] bytes = Encoding.ASCII.GetBytes(value);
    byte[] payload = new byte[8 + bytes.Length]; GameProtocol.Write32(payload, 4,
        (uint)bytes.Length); Buffer.BlockCopy(bytes, 0, payload, 8, bytes.Length);
    return payload;
  }
  /// <summary>
  /// Builds a 20-byte header followed by the payload. Bytes 2–3 hold the length minus the first 4
  /// bytes, bytes 10–11 echo the request sequence, bytes 12–15 hold the request correlator, bytes
  /// 17–18 the payload length and byte 19 the code. The 0xFFEB cap keeps the header length within
  /// two bytes: 16 + 65515 = 65531. A 40-byte payload gives a 60-byte reply with length field 56.
  /// </summary>
  public static byte[] Reply(GameFrame request, byte code, byte[] payload) {
    if (!request.Correlator.HasValue || payload.Length > 0xFFEB)
      throw new ArgumentException("Correlated bounded message required.");
    byte[] reply = new byte[20 + payload.Length];
    reply[0] = 0xE8; reply[1] = 0xF4; reply[2] = (byte)(reply.Length - 4);
    reply[3] = (byte)((reply.Length - 4) >> 8); reply[5] = 0x50; reply[7] = 0x4C;
    reply[8] = (byte)'I'; reply[9] = (byte)'S'; reply[10] = (byte)request.Sequence;
    reply[11] = (byte)(request.Sequence >> 8);
    GameProtocol.Write32(reply, 12, request.Correlator.Value);
    reply[16] = 1; reply[17] = (byte)payload.Length; reply[18] = (byte)(payload.Length >> 8);
    reply[19] = code; Buffer.BlockCopy(payload, 0, reply, 20, payload.Length);
    return reply;
  }
  public byte[] Handle(GameFrame request) {
    // Once a ticket is held, this probe answers nothing further.
    if (sessionTicket != null) return null;
    int usernameLength;
    if (GameProtocol.IsLoginChallengeRequest(request, out usernameLength)) {
      // The username is taken from offset 8 of the first message's payload, using the length
      // reported by the challenge check.
      username = Encoding.ASCII.GetString(request.Messages[0].Payload, 8, usernameLength);
      byte[] random = new byte[16];
      using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
      // The 16 random bytes become 32 uppercase hex characters. The client must echo them back
      // exactly.
      challenge = BitConverter.ToString(random).Replace("-", "");
      correlator = request.Correlator.Value;
      log("CHALLENGE_SENT correlator=" + correlator + " usernameBytes=" + usernameLength);
      return Reply(request, 0x6F, StringPayload(challenge));
    }
    // Only a single-message LIS frame with code 0x41, carrying the challenge's correlator and
    // arriving while a challenge is outstanding, is treated as credentials. Everything else is
    // ignored.
    if (request.Tag != "LIS" || !request.Correlator.HasValue ||
        request.Correlator.Value != correlator || request.Messages.Length != 1 ||
        request.Messages[0].Code != 0x41 || challenge == null) return null;
    byte[] encrypted = request.Messages[0].Payload;
    // Only cryptographic failures are handled here. The InvalidDataException thrown by parsing
    // reaches ConnectionListener, which closes the peer.
    try {
      byte[] credentials = decryptCredentials != null ? decryptCredentials(encrypted) : DecryptWindowsKey(encrypted);
      try {
        // The 20-byte minimum is the 4-byte version plus four string length prefixes of 4 bytes
        // each.
        if (credentials.Length < 20) throw new InvalidDataException("Short native credential payload.");
        int offset = 4; uint version = ClockProtocol.Read32(credentials, 0);
        if (version != 4) throw new InvalidDataException("Unsupported native credential version.");
        string echoed = ReadString(credentials, ref offset);
        string echoedUser = ReadString(credentials, ref offset);
        bool widgetPassword;
        string password = ReadPassword(credentials, ref offset, out widgetPassword);
        string locale = ReadString(credentials, ref offset);
        // Both the echoed challenge and the echoed username must match what this probe sent and
        // received. A mismatch throws below, before the challenge is cleared.
        bool identity = echoed == challenge && echoedUser == username;
        bool probe = string.Equals(echoedUser, "briraria_probe", StringComparison.OrdinalIgnoreCase) &&
            password == "local-test-only";
        log("NATIVE_RSA_DECRYPTED ciphertextBytes=" + encrypted.Length + " plaintextBytes=" +
            credentials.Length + " header=" + version + " challengeAndUserMatch=" + identity +
            " probeCredentialsMatch=" + probe + " passwordEncoding=" + (widgetPassword ? "original-widget" : "plain") +
            " trailingBytes=" + (credentials.Length - offset));
        if (!identity) throw new InvalidDataException("Challenge identity mismatch.");
        challenge = null;
        // Stays 1 when there is no store, and that value is what the failure reply then carries.
        int authenticationStatus = 1;
        var account = store == null ? null : store.Authenticate(echoedUser, password, true,
            out authenticationStatus);
        // A stored account supplies its own ticket and id. With no store, the probe identity gets
        // a fresh 32-hex-digit GUID ticket and id 1.
        if (account != null || (store == null && probe)) {
          string ticket = account == null ? Guid.NewGuid().ToString("N") : account.Ticket;
          sessionTicket = ticket;
          byte[] reply = AuthenticationSuccess(ticket, (uint)(account == null ? 1 : account.AccountId));
          log((account == null ? "SEEDED" : "PERSISTENT") + "_AUTH_SUCCESS_SENT avatars=0 ticketBytes=" +
              ticket.Length);
          return Reply(request, 0x0C, reply);
        } else {
          log("AUTH_FAILURE_SENT status=" + authenticationStatus);
          // The failure payload is 8 bytes with the status at offset 4.
          byte[] failure = new byte[8]; GameProtocol.Write32(failure, 4,
              (uint)authenticationStatus);
          return Reply(request, 0x71, failure);
        }
      } finally { Array.Clear(credentials, 0, credentials.Length); }
    } catch (CryptographicException exception) {
      log("AUTH_CRYPTO_ERROR " + exception.Message);
      return null;
    }
  }
  /// <summary>
  /// Reads the key file on every call and unprotects it with DPAPI for the current user to get the
  /// RSA key XML. It then decrypts with OAEP padding. The key is not persisted in the key
  /// container, and the XML bytes are cleared once loaded.
  /// </summary>
  byte[] DecryptWindowsKey(byte[] encrypted) {
    byte[] protectedKey = File.ReadAllBytes(keyPath);
    byte[] rsaXml = ProtectedData.Unprotect(protectedKey, null,
        DataProtectionScope.CurrentUser);
    using (var provider = new RSACryptoServiceProvider()) {
      provider.PersistKeyInCsp = false;
      try { provider.FromXmlString(Encoding.UTF8.GetString(rsaXml)); }
      finally { Array.Clear(rsaXml, 0, rsaXml.Length); }
      return provider.Decrypt(encrypted, true);
    }
  }
  /// <summary>
  /// Writes the ticket length at 8, the ticket from 12, and the partition at the next 4-aligned
  /// offset. The buffer then runs to the following 8-aligned offset plus 25 zero bytes. For a
  /// 32-character ticket: tableOffset is (12+32+3)&amp;~3 = 44, partitionEnd and alignedEnd are 48, and the reply
  /// is 73 bytes.
  /// </summary>
  static byte[] AuthenticationSuccess(string ticket, uint partition) {
    byte[] ticketBytes = Encoding.ASCII.GetBytes(ticket);
    int tableOffset = (12 + ticketBytes.Length + 3) & ~3, partitionEnd = tableOffset + 4;
    int alignedEnd = (partitionEnd + 7) & ~7; byte[] reply = new byte[alignedEnd + 25];
    GameProtocol.Write32(reply, 8, (uint)ticketBytes.Length);
    Buffer.BlockCopy(ticketBytes, 0, reply, 12, ticketBytes.Length);
    GameProtocol.Write32(reply, tableOffset, partition);
    return reply;
  }
  public static string ReadString(byte[] bytes, ref int offset) {
    int start; int count;
    ReadStringSpan(bytes, ref offset, out start, out count);
    return Encoding.UTF8.GetString(bytes, start, count);
  }
  /// <summary>
  /// Aligns the offset up to a multiple of 4, reads a 32-bit length and returns the byte span after
  /// it. For example, offset 6 moves to 8, the length sits at 8–11 and the bytes start at 12.
  /// Lengths over 1024 or past the end of the buffer throw.
  /// </summary>
  static void ReadStringSpan(byte[] bytes, ref int offset, out int start, out int count) {
    if (offset < 0 || offset > bytes.Length)
      throw new InvalidDataException("Invalid CDR string offset.");
    offset = (offset + 3) & ~3;
    if (offset > bytes.Length - 4) throw new InvalidDataException("Short CDR string length.");
    uint count32 = ClockProtocol.Read32(bytes, offset); offset += 4;
    if (count32 > 1024u || count32 > (ulong)(bytes.Length - offset))
      throw new InvalidDataException("Short CDR string bytes.");
    start = offset; count = (int)count32; offset += count;
  }
  /// <summary>
  /// The widget encoding is tried first. Otherwise the password must be at most 64 printable ASCII
  /// bytes, and anything else becomes an empty string instead of throwing.
  /// </summary>
  public static string ReadPassword(byte[] bytes, ref int offset, out bool widgetPassword) {
    int start; int count; ReadStringSpan(bytes, ref offset, out start, out count);
    string password; widgetPassword = TryDecodeWidgetPassword(bytes, start, count, out password);
    if (widgetPassword) return password;
    if (count > 64) return string.Empty;
    for (int index = 0; index < count; index++)
      if (bytes[start + index] < 32 || bytes[start + index] > 126) return string.Empty;
    return Encoding.ASCII.GetString(bytes, start, count);
  }
  /// <summary>
  /// Needs a non-empty length that is a multiple of 4 and at most 256, and yields count/4
  /// characters. The bytes split into two halves, and glyph g takes the pair at 2g in each half:
  /// for 8 bytes, glyph 0 uses bytes 0–1 and 4–5. The first half gives the low byte of the value
  /// and the second half the high byte, so the value lands in 32..126 only when the second-half
  /// pair decodes to zero.
  /// </summary>
  static bool TryDecodeWidgetPassword(byte[] bytes, int start, int count, out string password) {
    password = null;
    if (count == 0 || count % 4 != 0 || count > 256) return false;
    char[] result = new char[count / 4]; int half = count / 2;
    try {
      for (int glyph = 0; glyph < result.Length; glyph++) {
        int value = 0;
        for (int channel = 0; channel < 2; channel++) {
          int left = start + channel * half + glyph * 2, right = left + 1;
          int high = bytes[left], low = bytes[right]; int table = high >> 4;
          // Any zero byte, or a high nibble outside the table, rejects the whole encoding, and the
          // plain-text path is used instead.
          if (high == 0 || low == 0 || table >= WidgetTable.Length) return false;
          int key = WidgetTable[table];
          // Subtraction binds before the mask, so this is ((high^key)<<4 | low-nibble) minus 2,
          // kept to one byte.
          int v = (((high ^ key) << 4) | (((low ^ key) >> 4) & 0x0F)) - 2 & 255;
          value |= v << (channel * 8);
        }
        if (value < 32 || value > 126) return false;
        result[glyph] = (char)value;
      }
      password = new string(result); return true;
    } finally { Array.Clear(result, 0, result.Length); }
  }
}

/// <summary>
/// Points the client's browser at local replacement pages under root/local-service/web and permits
/// them in browser.cfg.
/// </summary>
public static class NativeBrowserSetup {
  const string Entry = "BrirariaRecoveryShop";
  public static string ShopPage(string root) {
    return Path.GetFullPath(Path.Combine(root, "local-service", "web", "shop", "shop2.html"));
  }
  public static string NpcPage(string root) {
    return Path.GetFullPath(Path.Combine(root, "local-service", "web", "npc", "dialog.html"));
  }
  public static string QuestJournalPage(string root) {
    return Path.GetFullPath(Path.Combine(root, "local-service", "web", "quest", "journal.html"));
  }
  public static string CommunityPage(string root) {
    return Path.GetFullPath(Path.Combine(
        root, "local-service", "web", "community", "service.html"));
  }
  public static string ItemDetailsPage(string root) {
    return Path.GetFullPath(Path.Combine(
        root, "local-service", "web", "inventory", "itemDetails.html"));
  }
  public static string OverviewPage(string root) {
    return Path.GetFullPath(Path.Combine(
        root, "local-service", "web", "overview", "overview.html"));
  }
  public static string NpcPattern(string root) {
    return PagePattern(NpcPage(root));
  }
  public static string ShopPattern(string root) {
    return PagePattern(ShopPage(root));
  }
  static string PagePattern(string path) {
    string absolute = new Uri(path).AbsoluteUri;
    if (!absolute.StartsWith("file:///", StringComparison.Ordinal))
      throw new ArgumentException("The shop requires a local file URL.");
    return "^file:/+" + System.Text.RegularExpressions.Regex.Escape(absolute.Substring(8)) + "([?][^#\\r\\n]*)?$";
  }
  /// <summary>
  /// The shop entry is applied first, and the NPC entry is then applied to that result.
  /// </summary>
  public static string Configuration(string root, string previous) {
    return ConfigureEntry("BrirariaRecoveryNpc", NpcPattern(root), ConfigureEntry(Entry, ShopPattern(root), previous));
  }
  /// <summary>
  /// Line endings are normalised and trailing newlines dropped before scanning. Inside
  /// [WhiteList_LUA], the first existing line for this entry is replaced and later duplicates are
  /// dropped. If the section lacks the entry, it is inserted just before the next section header.
  /// With no section at all, the header and line are appended. Running the result through again
  /// returns identical text.
  /// </summary>
  static string ConfigureEntry(string entry, string pattern, string previous) {
    string line = entry + " = \"" + pattern + "\""; previous = previous ?? "";
    string normal = previous.Replace("\r\n", "\n").TrimEnd('\n');
    string[] rows = normal.Split('\n');
    System.Text.StringBuilder output = new System.Text.StringBuilder();
    bool whitelist = false, found = false, inserted = false;
    foreach (string row in rows) {
      if (row.TrimStart().StartsWith("[", StringComparison.Ordinal)) {
        if (whitelist && !inserted) { output.AppendLine(line); inserted = true; }
        whitelist = row.Trim() == "[WhiteList_LUA]"; if (whitelist) found = true;
      }
      if (whitelist && System.Text.RegularExpressions.Regex.IsMatch(
          row, "\\A\\s*" + entry + "\\s*=")) {
        if (!inserted) { output.AppendLine(line); inserted = true; }
      } else output.AppendLine(row);
    }
    if (!found) output.AppendLine("[WhiteList_LUA]");
    if (!inserted) output.AppendLine(line); return output.ToString();
  }
  /// <summary>
  /// Throws on the first of the six required pages that does not exist.
  /// </summary>
  public static void ValidatePages(string root) {
    if (!File.Exists(ShopPage(root))) throw new ArgumentException("The replacement shop page is missing.");
    if (!File.Exists(NpcPage(root)))
      throw new ArgumentException("The replacement NPC page is missing.");
    if (!File.Exists(QuestJournalPage(root)))
      throw new ArgumentException("The replacement native quest journal page is missing.");
    if (!File.Exists(CommunityPage(root)))
      throw new ArgumentException("The in-game postal and club page is missing.");
    if (!File.Exists(ItemDetailsPage(root)))
      throw new ArgumentException("The item tooltip page is missing.");
    if (!File.Exists(OverviewPage(root)))
      throw new ArgumentException("The ranking and statistics page is missing.");
  }
  /// <summary>
  /// All pages and the city client folder must exist before any config is touched. Both the working
  /// Browser folder and the city Browser folder are patched.
  /// </summary>
  public static void Prepare(string root) {
    ValidatePages(root);
    string working = Path.GetFullPath(Path.Combine(root, "working",
        "installed-client-1.230"));
    string city = Path.Combine(working, "BriraRia-City");
    if (!Directory.Exists(city))
      throw new ArgumentException("The recovered city client is missing.");
    PrepareFolder(root, Path.Combine(working, "Browser"));
    PrepareFolder(root, Path.Combine(city, "Browser"));
  }
  /// <summary>
  /// Skips writing when nothing changes. Otherwise it keeps a one-time .before-recovery copy of an
  /// existing file, then writes UTF-8 without a BOM. The folder is created first because
  /// browser.cfg may not exist yet.
  /// </summary>
  static void PrepareFolder(string root, string folder) {
    string path = Path.Combine(folder, "browser.cfg");
    string previous = File.Exists(path) ? File.ReadAllText(path) : "";
    string next = Configuration(root, previous);
    if (previous == next) return;
    Directory.CreateDirectory(folder);
    if (File.Exists(path) && !File.Exists(path + ".before-recovery"))
      File.Copy(path, path + ".before-recovery", false);
    File.WriteAllText(path, next, new UTF8Encoding(false));
  }
}
}
