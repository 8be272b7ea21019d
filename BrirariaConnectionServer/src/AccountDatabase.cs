/*
 * Keeps the saved state of the local service and the live state of each connected session.
 * AccountDatabase holds accounts, social requests, mail, clubs, classifieds and broker notices,
 * along with Next counters that all start at 1 and a community version. LocalSession holds one
 * login's ticket, its expiry and its remote-ownership fields, which together decide whether it
 * counts as active. It also carries per-session chat, inventory, race, movement, emote and travel
 * fields. ExistsNativeForAccount checks a set of sessions for a live native login on a given
 * account.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace MideNix {
  public sealed class AccountDatabase {
    public int NextAccountId = 1;
    public List<AccountRecord> Accounts = new List<AccountRecord>();
    public int NextAvatarId = 1;
    public int NextResultId = 1;
    public long NextGoodId = 1;
    public long NextSocialRequestId = 1;
    public List<SocialRequestRecord> SocialRequests = new List<SocialRequestRecord>();
    public int CommunityVersion = 1;
    public long NextMailId = 1;
    public long NextClubId = 1;
    public List<CommunityMail> Mail = new List<CommunityMail>();
    public List<PlayerClub> Clubs = new List<PlayerClub>();
    public long NextClassifiedId = 1;
    public long NextBrokerNoticeId = 1;
    public List<Classified> Classifieds = new List<Classified>();
    public List<BrokerNotice> BrokerNotices = new List<BrokerNotice>();
  }

  /// <summary>
  /// Per-login state. Ticket and AccountId identify the login, and the remaining fields hold
  /// per-feature progress such as the last counter seen and the last reply sent.
  /// </summary>
  public sealed class LocalSession {
    public string Ticket;
    public int AccountId;
    public DateTime ExpiresUtc;
    /// <summary>
    /// Checked on every read against the current clock. Expiry always wins. A remotely managed
    /// session also needs either an owner or an unexpired resume window, so after it loses its
    /// owner it stays active only until RemoteResumeUntilUtc.
    /// </summary>
    public bool Active {
      get {
        return ExpiresUtc > DateTime.UtcNow &&
               (!RemoteManaged || RemoteOwner != null || RemoteResumeUntilUtc > DateTime.UtcNow);
      }
    }
    public bool Native;
    public bool Sport;
    public DateTime LastWorldUpdateUtc;
    public bool Quit;
    public int LastSportCounter;
    public string SportMode;
    public bool Official;
    public QuestChallengeSpec QuestChallenge;
    /// <summary>
    /// Starts with 4 chat tokens, and the refill timestamp is taken when the session is created.
    /// </summary>
    public double ChatTokens = 4;
    public DateTime ChatRefillUtc = DateTime.UtcNow;
    public int LastChatCounter;
    public List<ChatMessageRecord> ChatInbox = new List<ChatMessageRecord>();
    public Dictionary<int, string> ChatRequests = new Dictionary<int, string>();
    public string ChatError;
    public int LastInventoryCounter;
    public string InventoryFingerprint;
    public NativeInventoryReply InventoryReply;
    public string RaceRoomId;
    public string RaceFingerprint;
    public int LastRaceCounter;
    public RaceCommandReply RaceReply;
    public bool RemoteManaged;
    public string RemoteOwner;
    public DateTime RemoteResumeUntilUtc;
    public bool HasMovementInput;
    public bool MoveLeft;
    public bool MoveForward;
    public bool MoveRight;
    public bool MoveBackward;
    public bool StrafeLeft;
    public bool StrafeRight;
    public bool Running;
    public int EmoteIndex;
    public int EmoteSequence;
    public bool TourEnabled;
    public int TravelRequestedId;
    public int TravelCompletedId;
    public string TravelScene;
    public string TravelError;
    public string FlightLanding;
  }

  internal static class SessionCollection {
    /// <summary>
    /// Returns true on the first session that is native, belongs to the account and is Active. An
    /// empty sequence returns false.
    /// </summary>
    public static bool ExistsNativeForAccount(this
        IEnumerable<LocalSession> values, int accountId) {
      foreach (var session in values)
        if (session.Native && session.AccountId == accountId && session.Active)
          return true;
      return false;
    }
  }

}
