/*
 * Keeps player accounts in a JSON file and their sessions in memory, and carries a player from web
 * sign-in into a running game or sport session. Every public method takes the single `gate` lock,
 * and the lock is re-entrant, so locked methods can call `GetSession` and `GetAccount` freely.
 * Each change to the database first serializes a rollback snapshot, then mutates, then calls
 * `Save`, and restores the snapshot if any step throws. A web session can hand off to the game
 * client through a short-lived launch grant. Sport sessions report results as files in the bridge
 * folder, and `PollSportResult` checks each file before it changes any account.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MideNix {
  public sealed partial class AccountStore {
    readonly Dictionary<string, RaceRoom> raceRooms = new Dictionary<string, RaceRoom>();
    readonly Dictionary<string, MatchSport> matchSports = MatchSports.All();
    readonly Stopwatch raceClock = Stopwatch.StartNew();
    long nextChatId = 1;
    readonly Dictionary<string, TemporaryGroupRecord> temporaryGroups = new Dictionary<string, TemporaryGroupRecord>(StringComparer.Ordinal);
    readonly Dictionary<long, TemporaryGroupInvitationRecord> temporaryGroupInvitations = new Dictionary<long, TemporaryGroupInvitationRecord>();
    long nextTemporaryGroupId = 1;
    long nextTemporaryGroupInvitationId = 1;
    /// <summary>
    /// The one lock guarding `database` and every in-memory dictionary and queue below; take it
    /// before touching any of them.
    /// </summary>
    readonly object gate = new object();
    readonly string worldEpoch = Guid.NewGuid().ToString("N");
    readonly Stopwatch worldClock = Stopwatch.StartNew();
    /// <summary>
    /// Raises the serializer's size limit to 64 MiB so that large account databases still
    /// round-trip through Save, Clone and the rollback snapshots.
    /// </summary>
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
    /// <summary>
    /// Live sessions keyed by their random ticket; web, native and sport sessions all share this
    /// map.
    /// </summary>
    readonly Dictionary<string, LocalSession> sessions = new Dictionary<string, LocalSession>();
    /// <summary>
    /// One-time launch tokens, keyed by the token that the game client later submits as its
    /// password.
    /// </summary>
    readonly Dictionary<string, NativeLaunchGrant> nativeLaunchGrants = new Dictionary<string, NativeLaunchGrant>();
    DateTime nextPoll = DateTime.MinValue;
    DateTime nextSave = DateTime.MinValue;
    readonly Queue<LocalLaunchIntent> pendingNativeLaunches = new Queue<LocalLaunchIntent>();
    readonly HashSet<int> nativeLaunchAccounts = new HashSet<int>();
    readonly Dictionary<int, object[]> postalListings = new Dictionary<int, object[]>();
    readonly Dictionary<int, string[]> temporaryGroupEnds = new Dictionary<int, string[]>();
    CharacterRules characterRules = new CharacterRules();
    readonly Dictionary<string, LocalLaunchIntent> remoteLaunches = new Dictionary<string, LocalLaunchIntent>();
    readonly HashSet<string> remoteLaunchesBegun = new HashSet<string>();
    readonly Dictionary<string, DateTime> remoteOptionsSent = new Dictionary<string, DateTime>();
    readonly Dictionary<string, DateTime> remoteOptionsRepeat = new Dictionary<string, DateTime>();
    readonly Dictionary<string, List<NotificationEvent>> notificationInbox = new Dictionary<string, List<NotificationEvent>>(StringComparer.Ordinal);
    readonly Dictionary<string, long> notificationSequence = new Dictionary<string, long>(StringComparer.Ordinal);
    readonly List<PendingAsk> pendingAsks = new List<PendingAsk>();
    readonly Dictionary<string, PortalSeat> portalSeats = new Dictionary<string, PortalSeat>(StringComparer.Ordinal);
    readonly List<PortalGame> portalGames = new List<PortalGame>();
    PortalRules portalRules = new PortalRules();
    readonly List<PortalSearch> portalSearches = new List<PortalSearch>();
    readonly List<PortalNotice> portalNotices = new List<PortalNotice>();
    internal TimeSpan ExchangeClockShift = TimeSpan.Zero;
    readonly List<PlayerExchange> exchanges = new List<PlayerExchange>();
    readonly Dictionary<string, List<ExchangeEvent>> exchangeInbox = new Dictionary<string, List<ExchangeEvent>>(StringComparer.Ordinal);
    readonly Dictionary<string, long> exchangeSequence = new Dictionary<string, long>(StringComparer.Ordinal);

    /// <summary>
    /// Throws rather than starting empty when the file exists but holds no account list, so a
    /// damaged database is never overwritten. A missing file gives an empty database that is
    /// written on the first Save. The loop fills in null lists on older records and makes sure an
    /// equipped title also appears among the owned titles.
    /// </summary>
    public AccountStore(string directory, string bridgeDirectory = null) {
      Directory.CreateDirectory(directory);
      databasePath = Path.Combine(directory, "accounts.json");
      BridgeDirectory = bridgeDirectory ?? Path.Combine(directory, "bridge");
      Directory.CreateDirectory(BridgeDirectory);
      database = File.Exists(databasePath) ? json.Deserialize<AccountDatabase>(File.ReadAllText(databasePath)) : new AccountDatabase();
      if (database == null || database.Accounts == null) throw new InvalidDataException("Account database is invalid; recovery will not replace it.");
      if (database.SocialRequests == null) database.SocialRequests = new List<SocialRequestRecord>();
      foreach (var account in database.Accounts) {
        if (account.FriendAvatarIds == null) account.FriendAvatarIds = new List<int>();
        if (account.BlockedAvatarIds == null) account.BlockedAvatarIds = new List<int>();
        if (account.OwnedTitles == null) account.OwnedTitles = new List<string>();
        if (account.Avatar != null && !string.IsNullOrEmpty(account.Avatar.TitleCode) && !account.OwnedTitles.Contains(account.Avatar.TitleCode)) account.OwnedTitles.Add(account.Avatar.TitleCode);
      }
    }

    /// <summary>
    /// Accounts are stored under the upper-cased form, so "ab_c" and "AB_C" are the same login;
    /// `\A` and `\z` also reject a trailing newline.
    /// </summary>
    public static string CanonicalUsername(string value) {
      if (value == null || !Regex.IsMatch(value, @"\A[A-Za-z0-9_-]{3,32}\z")) throw new ArgumentException("Use 3–32 letters, numbers, underscores or hyphens for the login.");
      return value.ToUpperInvariant();
    }

    static void ValidatePassword(string value) {
      // The character class runs from space to tilde, so only printable ASCII passes, and the
      // length must be 8 to 64.
      if (value == null || value.Length < 8 || value.Length > 64 || !Regex.IsMatch(value, @"\A[ -~]+\z")) throw new ArgumentException("Use 8–64 printable ASCII characters for the password.");
    }

    /// <summary>
    /// Produces upper-case hex with two characters per byte, so RandomToken(32) yields a
    /// 64-character ticket.
    /// </summary>
    static string RandomToken(int bytes) { var b = new byte[bytes]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return BitConverter.ToString(b).Replace("-", ""); }
    /// <summary>
    /// PBKDF2 through Rfc2898DeriveBytes, returning a 32-byte key; the iteration count comes from
    /// each account record so it can vary between accounts.
    /// </summary>
    static byte[] Derive(string password, byte[] salt, int iterations) { using (var d = new Rfc2898DeriveBytes(password, salt, iterations)) return d.GetBytes(32); }
    void Save() {
      // Writes to a temporary file first, then swaps it in with File.Replace and keeps the
      // previous database as `.bak`. The very first save has nothing to replace, so it just moves
      // the file into place.
      var temporary = databasePath + ".tmp";
      File.WriteAllText(temporary, json.Serialize(database), new UTF8Encoding(false));
      if (File.Exists(databasePath)) File.Replace(temporary, databasePath, databasePath + ".bak"); else File.Move(temporary, databasePath);
    }

    public AccountRecord Register(string username, string password) {
      // Input is validated before the lock is taken, so malformed requests never wait on other
      // callers.
      username = CanonicalUsername(username); ValidatePassword(password);
      lock (gate) {
        if (database.Accounts.Exists(existing => existing.Username == username)) throw new ArgumentException("That login already exists.");
        var salt = new byte[16]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(salt);
        var record = new AccountRecord { Id = database.NextAccountId, Username = username, Salt = Convert.ToBase64String(salt) };
        record.PasswordHash = Convert.ToBase64String(Derive(password, salt, record.PasswordIterations));
        // The snapshot also undoes the NextAccountId increment, so a failed save does not use up
        // an id.
        var rollback = json.Serialize(database);
        try { database.NextAccountId++; database.Accounts.Add(record); Save(); }
        catch { database = json.Deserialize<AccountDatabase>(rollback); throw; }
        // Returns a copy, so callers cannot change the stored record without going through this
        // class.
        return Clone(record);
      }
    }

    AccountRecord Clone(AccountRecord account) { return json.Deserialize<AccountRecord>(json.Serialize(account)); }

    /// <summary>
    /// Reports its outcome through `status`: 1 for a bad format, a wrong password or a rejected
    /// grant, 9 for an unknown login, 2 when a native sign-in meets an already running game, and 0
    /// on success. With native=true, a password that matches a pending launch grant is checked as a
    /// grant instead of a password.
    /// </summary>
    public LocalSession Authenticate(string username, string password, bool native, out int status) {
      status = 1;
      try { username = CanonicalUsername(username); ValidatePassword(password); }
      catch (ArgumentException) { return null; }
      lock (gate) {
        var account = database.Accounts.Find(value => value.Username == username);
        if (account == null) { status = 9; return null; }
        var pendingGrant = native && nativeLaunchGrants.TryGetValue(password, out _);
        if (pendingGrant) {
          var grant = nativeLaunchGrants[password];
          var webSession = GetSession(grant.WebTicket);
          // A grant is accepted only while it is unexpired and its originating web session is
          // still active, is neither native nor sport, and belongs to this same account.
          if (grant.ExpiresUtc <= DateTime.UtcNow || webSession == null || webSession.Native || webSession.Sport || grant.AccountId != account.Id || webSession.AccountId != account.Id) return null;
        } else {
          var expected = Convert.FromBase64String(account.PasswordHash);
          var actual = Derive(password, Convert.FromBase64String(account.Salt), account.PasswordIterations);
          // Compares in constant time: the length difference and every byte difference are OR-ed
          // together, and the loop never exits early, so timing does not reveal how many leading
          // bytes matched.
          var difference = expected.Length ^ actual.Length;
          for (var i = 0; i < Math.Min(expected.Length, actual.Length); i++) difference |= expected[i] ^ actual[i];
          // Wipes the derived key once it has been compared.
          Array.Clear(actual, 0, actual.Length);
          if (difference != 0) return null;
        }
        // Allows one running game per account; the check comes before the grant is removed, so a
        // launch refused with status 2 leaves the grant usable until it expires.
        if (native && HasGameSession(account.Id)) { status = 2; return null; }
        if (pendingGrant) nativeLaunchGrants.Remove(password);
        var session = new LocalSession { Ticket = RandomToken(32), AccountId = account.Id, ExpiresUtc = DateTime.UtcNow.AddHours(8), Native = native };
        sessions.Add(session.Ticket, session);
        status = 0;
        // Native sessions receive their first bridge files (world snapshot, profile and remote
        // options) before the ticket is returned, after any interrupted flight has been landed.
        if (native) { LandInterruptedFlight(session, account); WriteWorldSnapshot(session, "return {quit=false,avatars={}}\n"); WriteProfile(session, account.Avatar); WriteRemoteOptions(session, account); }
        return session;
      }
    }
    public LocalSession GetSession(string ticket) {
      // Returns null for a null ticket, an unknown ticket or an inactive session.
      lock (gate) return ticket != null && sessions.TryGetValue(ticket, out var s) && s.Active ? s : null;
    }

    public AccountRecord GetAccount(string ticket) {
      lock (gate) {
        var session = GetSession(ticket);
        if (session == null) return null;
        var account = database.Accounts.Find(value => value.Id == session.AccountId);
        return account == null ? null : Clone(account);
      }
    }

    /// <summary>
    /// Only a plain web session may create a grant. Expired grants are purged before the cap of 128
    /// pending grants is checked, and each grant lives for three minutes.
    /// </summary>
    public string CreateNativeLaunchGrant(string webTicket) {
      lock (gate) {
        var session = GetSession(webTicket);
        if (session == null || session.Native || session.Sport) throw new UnauthorizedAccessException("Sign in on the account page before restarting.");
        foreach (var old in new List<string>(nativeLaunchGrants.Keys)) if (nativeLaunchGrants[old].ExpiresUtc <= DateTime.UtcNow) nativeLaunchGrants.Remove(old);
        if (nativeLaunchGrants.Count >= 128) throw new ArgumentException("Too many pending game launches.");
        var ticket = RandomToken(32);
        nativeLaunchGrants[ticket] = new NativeLaunchGrant { AccountId = session.AccountId, WebTicket = session.Ticket, ExpiresUtc = DateTime.UtcNow.AddMinutes(3) };
        return ticket;
      }
    }

    /// <summary>
    /// This overload always uses gender "M" and the open height and build range instead of the
    /// three preset positions.
    /// </summary>
    public AvatarRecord CreateAvatar(string ticket, string name, int height, double build) { return CreateAvatar(ticket, name, height, build, "M", null, null, false); }
    public AvatarRecord CreateAvatar(string ticket, string name, int height, double build, string gender) { return CreateAvatar(ticket, name, height, build, gender, null, null, true); }
    public AvatarRecord CreateAvatar(string ticket, string name, int height, double build, string gender, string head, string hair) { return CreateAvatar(ticket, name, height, build, gender, head, hair, true); }

    /// <summary>
    /// Trims the name before matching it: "  Ann " becomes "Ann". The first character must be a
    /// letter or digit, and the whole name must be 3 to 24 characters.
    /// </summary>
    AvatarRecord CreateAvatar(string ticket, string name, int height, double build, string gender, string head, string hair, bool presetCreationControls) {
      if (name != null) name = name.Trim();
      if (name == null || !Regex.IsMatch(name, @"\A[A-Za-z0-9][A-Za-z0-9 _-]{2,23}\z")) throw new ArgumentException("Use 3–24 letters, numbers, spaces, underscores or hyphens for the character name.");
      if (gender != "M" && gender != "F") throw new ArgumentException("Choose a supported character appearance.");
      // Missing head or hair falls back to the default for the chosen gender; either way the value
      // must appear in the catalog.
      head = head ?? CharacterAppearanceCatalog.DefaultHead(gender);
      hair = hair ?? CharacterAppearanceCatalog.DefaultHair(gender);
      if (!CharacterAppearanceCatalog.IsHead(head) || !CharacterAppearanceCatalog.IsHair(hair)) throw new ArgumentException("Choose a face and hairstyle from the original character-creation catalog.");
      if (presetCreationControls) {
        // The native slider is in centimetres: the male range is 1.75-1.95m
        // and the female range is 1.60-1.80m. The three prototype positions
        // therefore map to the visible minimum, middle and maximum values.
        int[] heights = gender == "M" ? new[] { 175, 185, 195 } : new[] { 160, 170, 180 };
        // Example: a female character accepts 160, 170 or 180 and rejects 175. Build must be
        // exactly 0, 0.5 or 1.
        if (Array.IndexOf(heights, height) < 0 || (build != 0 && build != .5 && build != 1)) throw new ArgumentException("Choose one of the original height and body-shape settings.");
      } else if (height < 160 || height > 200 || double.IsNaN(build) || build < 0 || build > 1) throw new ArgumentException("Appearance is outside the supported range.");
      lock (gate) {
        var session = GetSession(ticket);
        if (session == null) throw new UnauthorizedAccessException("Please log in again.");
        var account = database.Accounts.Find(value => value.Id == session.AccountId);
        if (account.Avatar != null) throw new ArgumentException("This prototype supports one persistent character per account.");
        // Character names are unique across all accounts, compared without regard to case.
        if (CharacterSave(value => string.Equals(value.Avatar.Name, name, StringComparison.OrdinalIgnoreCase)) != null) throw new ArgumentException("That character name is already in use.");
        var rollback = json.Serialize(database);
        try {
          // NextAvatarId is incremented inside the try block, so the rollback also restores the
          // counter if the save fails.
          var avatar = new AvatarRecord { Id = database.NextAvatarId++, Name = name, Gender = gender, Height = height, Build = build };
          InitializeAvatarHealth(avatar);
          if (gender == "F") avatar.Head = "Head-AG-02";
          if (gender == "F") avatar.Hair = "Hair-AI-04";
          // Only female characters get this starting gear array.
          if (gender == "F") avatar.Gear = new[] { 8395, 68, 87 };
          avatar.Head = head;
          avatar.Hair = hair;
          account.Avatar = avatar;
          // Story mode is started before the save, so the new avatar and its story state are
          // persisted together.
          StartStoryMode(account);
          Save();
          // Keep the creation response equal to later account reads.
          return json.Deserialize<AvatarRecord>(json.Serialize(account.Avatar));
        } catch { database = json.Deserialize<AccountDatabase>(rollback); throw; }
      }
    }

    public void Logout(string ticket) {
      // Leaves any race before dropping the session; an unknown or null ticket does nothing.
      lock (gate) { if (ticket != null && sessions.TryGetValue(ticket, out var session)) LeaveRaceSession(session); if (ticket != null) sessions.Remove(ticket); }
    }

    public bool HasNativeSession(int accountId) { lock (gate) return SessionCollection.ExistsNativeForAccount(sessions.Values, accountId); }
    public bool HasSportSession(int accountId) { lock (gate) foreach (var session in sessions.Values) if (session.Sport && session.AccountId == accountId && session.Active) return true; return false; }
    /// <summary>
    /// Counts only active native or sport sessions, which is what limits each account to one
    /// running game.
    /// </summary>
    public bool HasGameSession(int accountId) { lock (gate) foreach (var session in sessions.Values) if ((session.Native || session.Sport) && session.AccountId == accountId && session.Active) return true; return false; }

    /// <summary>
    /// Defaults to an unofficial 100m session with no quest.
    /// </summary>
    public LocalSession StartLocalSport(string webTicket) { return StartLocalSport(webTicket, "100m", null, false); }
    public LocalSession StartLocalSport(string webTicket, string modeId, string questCode = null, bool official = false) {
      // Rejects an unknown mode before the lock is taken.
      SportCatalog.Require(modeId);
      lock (gate) {
        var account = GetAccount(webTicket);
        if (account == null) throw new UnauthorizedAccessException("Please log in again.");
        if (account.Avatar == null) throw new ArgumentException("Create your character first.");
        if (official && !OfficialMatchMode(modeId)) throw new ArgumentException("No official match can be played alone in that sport.");
        var challenge = questCode == null ? null : QuestChallengeToPlay(account, questCode, official);
        // When a quest code is given, the chosen sport must be the one the quest's current
        // objective asks for.
        if (challenge != null && challenge.SportModeId != modeId) throw new ArgumentException("The sport does not match this quest's current objective.");
        if (HasGameSession(account.Id)) throw new ArgumentException("Save and close the existing game session first.");
        var session = new LocalSession { Ticket = RandomToken(32), AccountId = account.Id, ExpiresUtc = DateTime.UtcNow.AddHours(8), Sport = true, SportMode = modeId, Official = official, QuestChallenge = challenge };
        sessions.Add(session.Ticket, session);
        // Seeds the bridge with a world snapshot and the profile so the sport client has both
        // before it starts.
        WriteWorldSnapshot(session, "return {quit=false,avatars={}}\n"); WriteProfile(session, account.Avatar);
        return session;
      }
    }

    public void EndLocalSport(string ticket) {
      // Runs a final forced bridge poll before removing the session, so a result written just
      // before exit is still recorded and saved.
      lock (gate) { var session = GetSession(ticket); if (session != null && session.Sport) { PollWorldBridge(true); Save(); sessions.Remove(ticket); } }
    }

    /// <summary>
    /// Reads `&lt;ticket&gt;-sport-result.json` from the bridge folder and applies it only if every
    /// check passes; any failed check returns without changing anything. Each file's counter must
    /// be exactly one more than the last accepted counter, so a file is applied once and stale or
    /// skipped counters are ignored.
    /// </summary>
    void PollSportResult(LocalSession session) {
      var file = Path.Combine(BridgeDirectory, session.Ticket + "-sport-result.json");
      try {
        if (!File.Exists(file) || new FileInfo(file).Length > 16 * 1024) return;
        var result = json.Deserialize<SportBridgeResult>(File.ReadAllText(file));
        if (result == null || result.Counter != session.LastSportCounter + 1 || result.Counter > 100000) return;
        var expectedUnit = SportCatalog.ResultUnit(session.SportMode ?? "100m", result.Sport);
        if (expectedUnit == null) return;
        if (result.Statistics != null) {
          // At most 64 statistics are accepted. Team-prefixed keys are allowed only in a
          // team-match quest whose route is this sport, and each must pass TeamStatistic.
          if (result.Statistics.Count > 64) return;
          foreach (var pair in result.Statistics) {
            if (pair.Key.StartsWith("match_", StringComparison.Ordinal) ||
                pair.Key.StartsWith("team_", StringComparison.Ordinal) ||
                pair.Key.StartsWith("player_", StringComparison.Ordinal) ||
                pair.Key.StartsWith("squad_", StringComparison.Ordinal)) {
              if (session.QuestChallenge != null && TeamMatchQuestRoute(session.QuestChallenge.Parameters) == session.SportMode && TeamStatistic(result.Sport, pair.Key, pair.Value)) continue;
              return;
            }
            if (pair.Key == "numberOfExchanges") {
              // numberOfExchanges is allowed only for tennis in the Cyclop module, and must be a
              // whole number from 0 to 1,000,000.
              if (result.Sport == "tennis" && SportCatalog.Require(session.SportMode).Module == "Cyclop" && Finite(pair.Value) && pair.Value >= 0 && pair.Value <= 1000000 && pair.Value == Math.Floor(pair.Value)) continue;
              return;
            }
            bool athleticsStatistic = pair.Key == "nbFallenHurdles" || pair.Key == "rank" || pair.Key == "nbPlayers";
            if (athleticsStatistic) {
              // rank, nbPlayers and nbFallenHurdles are allowed only in the Lola module, and
              // nbFallenHurdles is refused when the sport's tutorial code is Hurdle110m. Any other
              // key must pass WinterStatistic and lie between 0 and 1,000,000.
              if (SportCatalog.Require(session.SportMode ?? "100m").Module == "Lola" && AthleticsStatisticValid(pair.Key, pair.Value) && (pair.Key != "nbFallenHurdles" || SportCatalog.AthleticsTutorialCode(result.Sport) != "Hurdle110m")) continue;
              return;
            }
            if (!WinterStatistic(pair.Key) || !Finite(pair.Value) || pair.Value < 0 || pair.Value > 1000000) return;
          }
        }
        if (result.OpponentCode != null) {
          // An opponent code is accepted only in tennis-match under a beat-AI quest whose aiCode
          // equals that code.
          var route = session.QuestChallenge == null ? null : BeatAiQuestRoute(session.QuestChallenge.Parameters);
          if (route == null || result.OpponentCode != QuestCatalog.Text(session.QuestChallenge.Parameters, "aiCode") || session.SportMode != "tennis-match") return;
        }
        if (!SportCatalog.ResultMissionMatches(session.SportMode ?? "100m", result.Sport, result.Mission)) return;
        // A 100m result with no unit takes its value from TimeMs; for example TimeMs 10500 gives a
        // measured value of 10500, and that case skips the unit check on the next line.
        double measured = result.Unit == null && result.Sport == "100m" ? result.TimeMs : result.Value;
        if (result.Unit != expectedUnit && !( result.Unit == null && result.Sport == "100m") || !Finite(measured)) return;
        // Mission results must be success with 1 or failure with 0. Outcome results must be win
        // with 1, loss with 0 or draw with 0.5. Measured results must be positive, with no
        // outcome, and at most 3,600,000 for milliseconds or 10,000 for any other unit.
        if (expectedUnit == "mission") { if (!(result.Outcome == "success" && measured == 1 || result.Outcome == "failure" && measured == 0)) return; }
        else if (expectedUnit == "outcome") { if (!(result.Outcome == "win" && measured == 1 || result.Outcome == "loss" && measured == 0 || result.Outcome == "draw" && measured == .5)) return; }
        else if (measured <= 0 || measured > (expectedUnit == "ms" ? 3600000 : 10000) || result.Outcome != null) return;
        // If any match_ statistic is present, the whole team snapshot is validated once, and its
        // official flag must agree with the session.
        if (result.Statistics != null)
          foreach (var pair in result.Statistics)
            if (pair.Key.StartsWith("match_", StringComparison.Ordinal)) {
              if (!TeamSnapshotValid(result.Sport, result.Outcome, result.Statistics)) return;
              if (result.Statistics["match_isOfficialMode"] != (session.Official ? 1 : 0)) return;
              break;
            }
        var account = database.Accounts.Find(value => value.Id == session.AccountId);
        // The result must carry the current avatar's name.
        if (account.Avatar == null || result.Name != account.Avatar.Name) return;
        var rollback = json.Serialize(database);
        try {
          if (account.Results == null) account.Results = new List<SportResultRecord>();
          // TimeMs is filled only for millisecond results; the 3,600,000 cap keeps the int cast in
          // range.
          var record = new SportResultRecord { Id = database.NextResultId++, TimeMs = expectedUnit == "ms" ? (int)measured : 0, Value = measured, Unit = expectedUnit, Outcome = result.Outcome, Mission = result.Mission, OpponentCode = result.OpponentCode, Statistics = result.Statistics, Sport = result.Sport, OriginalAvatarId = result.OriginalAvatarId, RecordedUtc = DateTime.UtcNow.ToString("o"), Official = session.Official };
          if (expectedUnit == "mission") RecordLocalMission(account, record); else AwardLocalSport(account, record);
          record.Mode = PlayedMode(session.SportMode ?? "100m", result);
          RecordSportBest(account, record.Mode, record);
          account.Results.Add(record);
          DepleteActivityHealth(account, expectedUnit == "mission" ? "mission" : "sport", DateTime.UtcNow);
          RecordQuestSport(account, record, session);
          // The event id combines the first 32 hex characters of the ticket with the counter, so
          // each accepted result gets its own quest event.
          ApplyQuestEvent(account, new QuestEvent { EventId = "sport_" + session.Ticket.Substring(0,32) + "_" + result.Counter.ToString(CultureInfo.InvariantCulture), Kind = "SportCompleted", AvatarId = account.Avatar.Id, ContextId = session.SportMode, EntityId = record.Sport, ResultId = record.Id });
          while (account.Results.Count > ClassifiedsPerSeller) account.Results.RemoveAt(0);
          Save();
        } catch { database = json.Deserialize<AccountDatabase>(rollback); throw; }
        // The counter advances only after a successful save. If the save throws, the rollback
        // runs, the exception reaches the outer catch, and the same file is tried again on the
        // next poll.
        session.LastSportCounter = result.Counter;
        try { WriteProfile(session, account.Avatar); } catch (IOException) { }
      } catch (IOException) { } catch (ArgumentException) { } catch (InvalidOperationException) {} catch (OverflowException) { }
    }
    public void EndNativeSession(string ticket) {
      // Does the same final poll and save as EndLocalSport, and also leaves any race the native
      // session joined.
      lock (gate) { var session = GetSession(ticket); if (session != null && session.Native) { PollWorldBridge(true); Save(); LeaveRaceSession(session); sessions.Remove(ticket); } }
    }

    /// <summary>
    /// Any active session of the account, including a web one, can set Quit on all of that
    /// account's native and sport sessions; these are not filtered by Active.
    /// </summary>
    public void RequestGameExit(string webTicket) {
      lock (gate) {
        var session = GetSession(webTicket);
        if (session == null) throw new UnauthorizedAccessException("Please log in again.");
        foreach (var candidate in sessions.Values) if ((candidate.Native || candidate.Sport) && candidate.AccountId == session.AccountId) candidate.Quit = true;
      }
    }
  }
}
