/*
 * Builds the lobby's JSON-ready views of waiting rooms and players. It keeps every connected
 * seat's listing and watched room in sync by comparing serialized snapshots, and it runs a room
 * from creation and joining through handover to a race room, then to its end. Requests such as
 * create, join and start return a result-code map. The periodic UpdatePortal drops dead seats,
 * ends games whose race room is gone and removes seatless members, then runs matching and
 * PortalRefresh. All of these share portalGames, portalSeats, sessions and raceRooms, and a game
 * moves from WaitingRoom to Launching, then Playing, then Ended, when it leaves portalGames.
 */
using System;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace MideNix
{
  public sealed partial class AccountStore
  {
    /// <summary>
    /// Builds one player's public card. A missing account gives an empty name, level 1 and zero
    /// ranking points instead of failing, and the club fields are added only when the avatar has a
    /// club.
    /// </summary>
    private Dictionary<string, object> PortalPlayer(PortalGame game, PortalMember member)
    {
      AccountRecord account = PortalAccount(member.AccountId);
      string name = account == null || account.Avatar == null ? "" : account.Avatar.Name;
      PlayerClub club = ClubOrNone(member.AvatarId);
      var info = PortalMap("id", member.AvatarId, "name", name, "team", member.Team, "position", member.Position, "isAI", false, "sportLevel", account == null ? 1 : ActivityLevel(account, game.Activity), "sportRankingPoints", account == null ? 0 : PortalRankingPoints(account, game.Activity));
      if (club != null) { info["clubId"] = club.Id; info["clubName"] = club.Name; }
      return info;
    }
/// <summary>
/// Returns the rounded mean of the players' activity levels, counting level 1 for a player without
/// an account, and -1 for a room with no players. Example: levels 3, 4 and 4 total 11, and 11/3 is
/// 3.67, which rounds to 4. Math.Round rounds halves to even by default, so a mean of 2.5 gives 2.
/// </summary>
private int PortalAverageLevel(PortalGame game)
    {
      List<PortalMember> people = game.Players;
      if (people.Count == 0) { return -1; }
      long total = 0;
      foreach (PortalMember person in people)
      {
        AccountRecord account = PortalAccount(person.AccountId);
        total += account == null ? 1 : ActivityLevel(account, game.Activity);
      }
      return (int)Math.Round((double)total / people.Count);
    }
    /// <summary>
    /// Builds the listing row. PortalRefresh serializes this to detect changes, so any field added
    /// here also triggers "updated" messages when it changes. Spectator fee and stake are always
    /// reported as 0.
    /// </summary>
    private Dictionary<string, object> PortalEntry(PortalGame game)
    {
      return PortalMap("id", game.Id, "name", game.Name, "passwordRequired", game.Password != null, "matchType", game.MatchType, "gameType", game.GameType, "map", game.Map, "minSportLevel", game.MinLevel, "maxSportLevel", game.MaxLevel, "averageLevel", PortalAverageLevel(game), "numberOfPlayers", game.Players.Count, "maxPlayers", game.MaxPlayers, "state", game.State, "numberOfTeams", game.Teams, "playersPerTeam", game.PerTeam, "spectatorFee", 0, "stake", 0, "fixedLevel", game.FixedLevel, "GameOptions", game.Options);
    }
    /// <summary>
    /// Builds the watcher's detailed view: for each team, a short Name/Level/Rank list and a list
    /// of full cards, kept as parallel lists. Teams with no players are skipped, so a list index
    /// need not equal the team number, and a player whose Team is at or above Teams is not listed.
    /// </summary>
    private Dictionary<string, object> PortalAdvanced(PortalGame game)
    {
      var names = new List<object>();
      var infos = new List<object>();
      // A game with Teams 0 still gets one pass, for team 0.
      for (int team = 0; team < Math.Max(1, game.Teams); team++)
      {
        var entries = new List<object>();
        var people = new List<object>();
        foreach (PortalMember member in game.Players)
        {
          if (member.Team != team) { continue; }
          Dictionary<string, object> info = PortalPlayer(game, member);
          people.Add(info);
          entries.Add(PortalMap("Name", info["name"], "Level", info["sportLevel"], "Rank", info["sportRankingPoints"]));
        }
        if (entries.Count > 0) { names.Add(entries); infos.Add(people); }
      }
      PortalMember owner = game.Find(game.Owner);
      // If the owner is no longer a member, the owner name is sent as an empty string.
      AccountRecord account = owner == null ? null : PortalAccount(owner.AccountId);
      // The spectator count is derived as all members minus players.
      return PortalMap("GameOptions", game.Options, "newTeams", names, "teams", infos, "owner", PortalMap("id", game.Owner, "name", account == null || account.Avatar == null ? "" : account.Avatar.Name), "spectatorsCount", game.Members.Count - game.Players.Count, "launchingDate", game.Launched, "state", game.State, "matchType", game.MatchType, "name", game.Name);
    }
    /// <summary>
    /// Builds the full description returned on join: the listing row plus the owner and every
    /// player's card. Only "owner" is taken from PortalAdvanced; its team lists are discarded here.
    /// </summary>
    private Dictionary<string, object> PortalDescription(PortalGame game)
    {
      Dictionary<string, object> info = PortalEntry(game);
      var people = new List<object>();
      foreach (PortalMember member in game.Players) { people.Add(PortalPlayer(game, member)); }
      info["owner"] = PortalAdvanced(game)["owner"];
      info["players"] = people;
      return info;
    }
    /// <summary>
    /// A game is visible when it has the seat's activity, its match type fits the filter unless the
    /// filter is "All", it is waiting if OnlyWaiting is set, and it has not ended.
    /// </summary>
    private List<PortalGame> PortalVisible(PortalSeat seat)
    {
      return portalGames.FindAll(game => game.Activity == seat.Activity && (seat.ListType == "All" || game.MatchType == seat.ListType) && (!seat.OnlyWaiting || game.State == "WaitingRoom") && game.State != "Ended");
    }
/// <summary>
/// For each listing seat, first retracts ids that are no longer visible, then announces new ones,
/// then sends "updated" only for rows inside the seat's First..Last window whose JSON differs from
/// the last one sent. Watched games are re-sent the same way.
/// </summary>
private void PortalRefresh()
    {
      foreach (PortalSeat seat in portalSeats.Values)
      {
        if (seat.Listing)
        {
          List<PortalGame> visible = PortalVisible(seat);
          var ids = new HashSet<int>();
          foreach (PortalGame game in visible) { ids.Add(game.Id); }
          // Iterates over a copy because entries are removed from Listed inside the loop.
          foreach (int id in new List<int>(seat.Listed))
          {
            // Clearing Sent as well means a game that reappears starts again with no stored
            // snapshot.
            if (!ids.Contains(id)) { seat.Listed.Remove(id); seat.Sent.Remove(id); PortalTell(seat, "added", "id", id, "added", false); }
          }
          foreach (PortalGame game in visible)
          {
            if (seat.Listed.Add(game.Id)) { PortalTell(seat, "added", "id", game.Id, "added", true); }
          }
          for (int index = Math.Max(0, seat.First); index <= seat.Last && index < visible.Count; index++)
          {
            Dictionary<string, object> info = PortalEntry(visible[index]);
            string value = json.Serialize(info);
            string old;
            // Only rows that already have a stored snapshot are compared, so a row with no entry
            // in Sent gets no update from this loop.
            if (seat.Sent.TryGetValue(visible[index].Id, out old) && old != value)
            {
              seat.Sent[visible[index].Id] = value;
              // The position is added after serializing, so moving a row alone does not count as a
              // change.
              info["position"] = index;
              PortalTell(seat, "updated", "id", visible[index].Id, "information", info);
            }
          }
        }
        if (seat.Watched != 0)
        {
          PortalGame game = portalGames.Find(value => value.Id == seat.Watched);
          // If the watched game no longer exists, the watch is cleared without telling the seat.
          if (game == null) { seat.Watched = 0; seat.WatchedSent = null; }
          else
          {
            Dictionary<string, object> advanced = PortalAdvanced(game);
            string adv = json.Serialize(advanced);
            if (seat.WatchedSent != adv) { seat.WatchedSent = adv; PortalTell(seat, "advanced", "id", game.Id, "information", advanced); }
            Dictionary<string, object> score = PortalMonitoring(game);
            // A null monitoring result sends nothing and keeps the last score that was sent.
            string sent = score == null ? null : json.Serialize(score);
            if (sent != null && seat.WatchedScore != sent) { seat.WatchedScore = sent; PortalTell(seat, "monitoring", "id", game.Id, "monitoring", score); }
          }
        }
      }
    }
    /// <summary>
    /// Picks the sport whose name equals the map, ignoring case, among those for the game's
    /// activity. Otherwise it falls back to the first sport of that activity in dictionary
    /// enumeration order, and returns null if there is none.
    /// </summary>
    private MatchSport PortalSport(PortalGame game)
    {
      MatchSport fallback = null;
      foreach (MatchSport sport in matchSports.Values)
      {
        if (sport.Activity != game.Activity) { continue; }
        if (game.Map != null && string.Equals(sport.Name, game.Map, StringComparison.OrdinalIgnoreCase)) { return sport; }
        fallback = fallback ?? sport;
      }
      return fallback;
    }
    /// <summary>
    /// Tries to move the waiting room into a new race room and returns null on success or a failure
    /// code. The player count must fit the sport's bounds, and every player must be ready, have a
    /// race-connected session and not already be in a race room.
    /// </summary>
    private string PortalHandOver(PortalGame game, long now)
    {
      MatchSport sport = PortalSport(game);
      List<PortalMember> people = game.Players;
      if (sport == null || people.Count > sport.MaxMembers || raceRooms.Count >= TemporaryGroupMemberSafetyLimit) { return "StartCommandUnavailable"; }
      if (people.Count < sport.MinMembers) { return "NotEnoughPlayerReady"; }
      var connections = new List<LocalSession>();
      foreach (PortalMember person in people)
      {
        LocalSession session = null;
        if (person.Ticket != null) { sessions.TryGetValue(person.Ticket, out session); }
        if (!person.Ready || !RaceConnected(session) || session.RaceRoomId != null) { return "NotEnoughPlayerReady"; }
        connections.Add(session);
      }
      // Copies the room's options into a new ordinal dictionary, then overwrites matchType, map
      // and gameType. If the sport rejects the result, the relay gets null options rather than the
      // request failing.
      var options = new Dictionary<string, object>(StringComparer.Ordinal);
      var typed = game.Options as IDictionary<string, object>;
      if (typed != null) { foreach (var pair in typed) { options[pair.Key] = pair.Value; } }
      options["matchType"] = game.MatchType;
      if (game.Map != null) { options["map"] = game.Map; }
      if (game.GameType != null) { options["gameType"] = game.GameType; }
      if (sport.CheckOptions(options) != null) { options = null; }
      var room = new RaceRoom { Id = RandomToken(12), Created = now, Match = new MatchRelay(sport, options, now) };
      PortalMember owner = game.Find(game.Owner);
      // Moving the owner to the front makes the owner the first to join the relay.
      if (owner != null && people.Remove(owner)) { people.Insert(0, owner); }
      for (int index = 0; index < people.Count; index++)
      {
        // A failed join returns before raceRooms.Add, so no room is registered and no session is
        // tied to it.
        if (room.Match.Join(people[index].AvatarId, now) != null) { return "StartCommandUnavailable"; }
        // Team placement happens only when the sport has teams and the member's team number fits
        // within them.
        if (sport.Teams > 1 && people[index].Team < sport.Teams) { room.Match.Place(people[index].AvatarId, people[index].Team, room.Match.Find(people[index].AvatarId).Place); }
        room.Members.Add(new RaceMember { Ticket = people[index].Ticket, AccountId = people[index].AccountId, AvatarId = people[index].AvatarId });
      }
      if (room.Match.BeginLoading(room.Match.Host, now) != null) { return "StartCommandUnavailable"; }
      // The room is registered only after loading has begun; only then are the sessions tied to it
      // and the game marked Launching.
      raceRooms.Add(room.Id, room);
      foreach (LocalSession connection in connections) { connection.RaceRoomId = room.Id; }
      game.RoomId = room.Id;
      game.State = "Launching";
      game.Launched = now;
      PortalTellGame(game, 0, "state", "state", "Launching", "roomId", room.Id);
      return null;
    }
/// <summary>
/// Called when a race room changes. A Launching game becomes Playing once the relay is Scheduled or
/// Running; a Finished or Cancelled relay, or a closing room, ends the game. Listings are then
/// refreshed.
/// </summary>
private void PortalObserve(RaceRoom room, bool closing)
    {
      PortalGame game = portalGames.Find(value => value.RoomId == room.Id);
      if (game == null) { return; }
      MatchRelay relay = room.Match;
      if (game.State == "Launching" && (relay.State == "Scheduled" || relay.State == "Running")) { game.State = "Playing"; PortalTellGame(game, 0, "state", "state", "Playing"); }
      if (relay.State == "Finished" || relay.State == "Cancelled" || closing) { PortalEnd(game, relay); }
      PortalRefresh();
    }
    private void PortalEnd(PortalGame game, MatchRelay match)
    {
      // The Ended check makes repeated calls harmless. From UpdatePortal, match is null when the
      // race room has vanished.
      if (game.State == "Ended") { return; }
      game.State = "Ended";
      game.RoomId = null;
      PortalTellGame(game, 0, "state", "state", "Ended", "result", PortalSettle(game, match));
      portalGames.Remove(game);
    }
    /// <summary>
    /// A spectator who leaves only gets the kick notice, if kicked. When the last player leaves,
    /// every remaining member is kicked with WaitingRoomClosed and the game is removed. When the
    /// owner leaves, ownership passes to the first remaining player.
    /// </summary>
    private void PortalRemove(PortalGame game, PortalMember member, string reason, bool kicked)
    {
      game.Members.Remove(member);
      if (kicked) { PortalTell(PortalSeatOf(member), "kicked", "reason", reason); }
      if (member.Spectator) { return; }
      PortalTellGame(game, 0, "left", "id", member.AvatarId, "reason", reason);
      List<PortalMember> people = game.Players;
      if (people.Count == 0)
      {
        // Iterates over a copy because members are removed inside the loop.
        foreach (PortalMember remaining in new List<PortalMember>(game.Members)) { game.Members.Remove(remaining); PortalTell(PortalSeatOf(remaining), "kicked", "reason", "WaitingRoomClosed"); }
        portalGames.Remove(game);
      }
      else if (game.Owner == member.AvatarId)
      {
        game.Owner = people[0].AvatarId;
        PortalTellGame(game, 0, "master", "id", game.Owner);
      }
    }
/// <summary>
/// A voluntary leave: players may leave only while the room is waiting, while spectators may leave
/// at any time.
/// </summary>
private void PortalLeaveGame(int avatar, string reason)
    {
      PortalGame game = PortalGameOf(avatar);
      if (game == null) { return; }
      PortalMember member = game.Find(avatar);
      if (game.State != "WaitingRoom" && !member.Spectator) { return; }
      PortalRemove(game, member, reason, false);
    }
    /// <summary>
    /// Drops the seat, then takes the avatar out of any search and any waiting room.
    /// </summary>
    private void PortalDropSeat(PortalSeat seat)
    {
      portalSeats.Remove(seat.Ticket);
      PortalLeaveSearch(seat.AvatarId, true);
      PortalLeaveGame(seat.AvatarId, "NotReady");
    }
    private void UpdatePortal(long now)
    {
      foreach (PortalSeat seat in new List<PortalSeat>(portalSeats.Values))
      {
        LocalSession session;
        bool linked = sessions.TryGetValue(seat.Ticket, out session) && session.Active && !session.Quit;
        // A seat is dropped when its session is missing, inactive or quit, or when LastSeen is
        // more than 30000 behind now.
        if (!linked || now - seat.LastSeen > PortalSilenceMs) { PortalDropSeat(seat); }
      }
      // Iterates over copies because PortalEnd and PortalRemove change these lists.
      foreach (PortalGame game in new List<PortalGame>(portalGames))
      {
        if (game.State != "WaitingRoom")
        {
          // A started game with no live race room ends with no relay result.
          if (game.RoomId == null || !raceRooms.ContainsKey(game.RoomId)) { PortalEnd(game, null); }
          continue;
        }
        foreach (PortalMember member in new List<PortalMember>(game.Members))
        {
          // In waiting rooms, members whose seat has gone are removed as NotReady.
          if (PortalSeatOf(member) == null) { PortalRemove(game, member, "NotReady", false); }
        }
      }
      UpdatePortalMatching(now);
      PortalRefresh();
    }
    private Dictionary<string, object> PortalCreate(PortalSeat seat, AccountRecord account, IDictionary<string, object> data)
    {
      object raw;
      data.TryGetValue("infos", out raw);
      var infos = raw as IDictionary<string, object>;
      // Checks run in order: already in a room, then searching, then missing infos, and the first
      // failure decides the code.
      if (PortalGameOf(seat.AvatarId) != null) { return PortalMap("code", "AlreadyInWaitingRoom"); }
      if (PortalSearching(seat.AvatarId)) { return PortalMap("code", "InMatching"); }
      if (infos == null) { return PortalMap("code", "InvalidOptions"); }
      string matchType = PortalText(infos, "matchType", 16) ?? "Friendly";
      object options;
      infos.TryGetValue("GameOptions", out options);
      object gameType;
      infos.TryGetValue("gameType", out gameType);
      // Options that are null or an empty collection become an empty dictionary, so an empty JSON
      // array is accepted like an empty object.
      if (options == null || (options is ICollection && ((ICollection)options).Count == 0)) { options = new Dictionary<string, object>(); }
      int max = PortalInt(infos, "maxPlayers", 8);
      int teams = PortalInt(infos, "numberOfTeams", 1);
      int perTeam = PortalInt(infos, "playersPerTeam", 0);
      int low = PortalInt(infos, "minSportLevel", 1);
      int high = PortalInt(infos, "maxSportLevel", 100);
      // When playersPerTeam is not given, it is max divided by teams, rounded up, with a minimum
      // of 1. Example: max 8 and 3 teams give (8+2)/3 = 3.
      if (perTeam < 1) { perTeam = Math.Max(1, (max + Math.Max(1, teams) - 1) / Math.Max(1, teams)); }
      bool valid = max >= 1 && max <= 16 && teams >= 1 && teams <= 8 && perTeam <= 16 && low >= 1 && high <= 100 && low <= high;
      // Options must be a string-keyed dictionary that serializes to at most 2048 characters, and
      // gameType has a length limit too. An ArgumentException while serializing also makes the
      // request invalid.
      try { if ((options != null && !(options is IDictionary<string, object>)) || MatchRelay.Write(options).Length > MatchRelay.MaximumValue || (gameType != null && MatchRelay.Write(gameType).Length > PortalGamesPerActivity)) { valid = false; } }
      catch (ArgumentException) { valid = false; }
      // Only Friendly games with zero stake and zero spectator fee are accepted.
      if (matchType != "Friendly" || !valid || PortalInt(infos, "stake", 0) != 0 || PortalInt(infos, "spectatorFee", 0) != 0) { return PortalMap("code", "InvalidOptions"); }
      int level = ActivityLevel(account, seat.Activity);
      // The creator's own level must lie within the range they set.
      if (level < low || level > high) { return PortalMap("code", "AccessDenied"); }
      // The number of games per activity is capped, and the cap returns ServiceError.
      if (portalGames.FindAll(value => value.Activity == seat.Activity).Count >= PortalGamesPerActivity) { return PortalMap("code", "ServiceError"); }
      object rawPassword;
      data.TryGetValue("password", out rawPassword);
      string password = rawPassword as string;
      // An empty password is treated as no password.
      if (password != null && password.Length == 0) { password = null; }
      if (password != null && password.Length > TemporaryGroupMemberSafetyLimit) { return PortalMap("code", "InvalidOptions"); }
      // Ids come from an ever-increasing counter, and the name defaults to the creator's avatar
      // name.
      var game = new PortalGame {
        Id = ++portalLastGame, Activity = seat.Activity, Owner = seat.AvatarId, Name = PortalText(infos, "name", PortalGamesPerActivity) ?? account.Avatar.Name,
        MatchType = matchType, Map = PortalText(infos, "map", PortalGamesPerActivity), Password = password, GameType = gameType, Options = options,
        MinLevel = low, MaxLevel = high, MaxPlayers = max, Teams = teams, PerTeam = perTeam, FixedLevel = PortalInt(infos, "fixedLevel", 0), Created = RaceNow()
      };
      // The creator is the only member, on team 0 at position 0, which matches the reply.
      game.Members.Add(new PortalMember { Ticket = seat.Ticket, AccountId = seat.AccountId, AvatarId = seat.AvatarId });
      portalGames.Add(game);
      return PortalMap("code", "SuccessfulCreation", "gameId", game.Id, "team", 0, "position", 0);
    }
    /// <summary>
    /// Picks the team with the fewest players among those still below PerTeam, with the lowest
    /// index winning a tie. The position is that team's current count, which is the next free slot.
    /// Example: PerTeam 3 and counts 2, 1, 1 give team 1 at position 1. It returns -1 when the room
    /// is full or every team is at PerTeam.
    /// </summary>
    private static int PortalFreeTeam(PortalGame game, out int position)
    {
      int result = -1;
      int fewest = int.MaxValue;
      position = 0;
      List<PortalMember> members = game.Players;
      if (members.Count >= game.MaxPlayers) { return -1; }
      for (int team = 0; team < Math.Max(1, game.Teams); team++)
      {
        int count = members.FindAll(member => member.Team == team).Count;
        if (count < game.PerTeam && count < fewest) { fewest = count; result = team; }
      }
      if (result >= 0) { position = fewest; }
      return result;
    }
private Dictionary<string, object> PortalJoin(PortalSeat seat, AccountRecord account, IDictionary<string, object> data)
    {
      int gameId = PortalInt(data, "gameId", 0);
      bool spectator = PortalFlag(data, "spectator");
      PortalGame game = portalGames.Find(value => value.Id == gameId && value.Activity == seat.Activity);
      if (game == null || game.State == "Ended") { return PortalMap("code", "GameNotFound"); }
      if (PortalSearching(seat.AvatarId)) { return PortalMap("code", "InMatching"); }
      // Joining a room the avatar is already in just returns the description without changing
      // anything.
      if (game.Find(seat.AvatarId) != null) { return PortalMap("code", "SuccessfulJoin", "infos", PortalDescription(game)); }
      // Server-owned games and games that have started accept only spectators.
      if (game.ServerOwned && !spectator) { return PortalMap("code", "AccessDenied"); }
      if (game.State != "WaitingRoom" && !spectator) { return PortalMap("code", "GameStarted"); }
      object rawPassword;
      data.TryGetValue("password", out rawPassword);
      string password = rawPassword as string;
      if (password != null && password.Length == 0) { password = null; }
      // A missing password and a wrong password give different codes, and passwords are compared
      // by exact, ordinal match.
      if (game.Password != null && password == null) { return PortalMap("code", "PasswordRequired"); }
      if (game.Password != null && !string.Equals(game.Password, password, StringComparison.Ordinal)) { return PortalMap("code", "InvalidPassword"); }
      int position = 0; int team = 0;
      if (!spectator)
      {
        int level = ActivityLevel(account, seat.Activity);
        // The level range and team capacity are checked only for players.
        if (level < game.MinLevel || level > game.MaxLevel) { return PortalMap("code", "AccessDenied"); }
        team = PortalFreeTeam(game, out position);
        if (team < 0) { return PortalMap("code", "GameFull"); }
      }
      // Leaves any previous room first; this does nothing for a player in a room that has already
      // started.
      PortalLeaveGame(seat.AvatarId, "NotReady");
      var member = new PortalMember { Ticket = seat.Ticket, AccountId = seat.AccountId, AvatarId = seat.AvatarId, Team = team, Position = position, Spectator = spectator };
      // The "joined" message is sent before the member is added to Members.
      if (!spectator) { PortalTellGame(game, 0, "joined", "player", PortalPlayer(game, member)); }
      game.Members.Add(member);
      return PortalMap("code", "SuccessfulJoin", "infos", PortalDescription(game), "spectator", spectator);
    }
    /// <summary>
    /// Only a non-spectator owner of a waiting room that is not server-owned may start it. The
    /// result is the handover's failure code or StartGameOK.
    /// </summary>
    private Dictionary<string, object> PortalStart(PortalSeat seat)
    {
      PortalGame game = PortalGameOf(seat.AvatarId);
      if (game == null || game.Find(seat.AvatarId).Spectator) { return PortalMap("code", "NotInAGame"); }
      if (game.State != "WaitingRoom") { return PortalMap("code", "GameAlreadyStarted"); }
      if (game.Owner != seat.AvatarId || game.ServerOwned) { return PortalMap("code", "NotAllowedToStartGame"); }
      return PortalMap("code", PortalHandOver(game, RaceNow()) ?? "StartGameOK");
    }
  }
}
