/*
 * Implements the server side of matchmaking searches, competitive rooms, group invitations, live
 * match scores, character cards, emotes, chat blocking by name and item and silver trades.
 * UpdatePortalMatching is the periodic pass: it merges compatible searches from portalSearches
 * into server-owned rooms in portalGames, times out lone searches, and starts or closes rooms
 * whose countdown has passed. Invitations become entries in portalNotices, which
 * PortalWorldSnapshot hands to each avatar as a Lua fragment. Trades live in the exchanges list,
 * advance through NativeExchange requests, and report each step to both players through per-ticket
 * inboxes filled by PushExchange. SettleExchange swaps goods and silver only once both sides have
 * accepted the current offer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Dynamic;
using System.Globalization;
using System.IO.Compression;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MideNix {
    public sealed partial class AccountStore {
    /// <summary>
    /// Runs one matching pass at time now, in milliseconds. Each search in list order acts as the
    /// anchor and collects later searches that fit with it; a room forms only when at least two
    /// searches gather enough members for the sport's MinMembers.
    /// </summary>
    private void UpdatePortalMatching(long now) {
        // Invitations past their expiry time are dropped before anything else, so snapshots never
        // show them.
        portalNotices.RemoveAll(notice => now >= notice.Expires);
        for (int index = 0; index < portalSearches.Count; index++) {
            PortalSearch left = portalSearches[index];
            MatchSport sport = PortalSport(new PortalGame { Activity = left.Activity, Map = left.Map });
            List<PortalSearch> compatible = new List<PortalSearch>();
            compatible.Add(left);
            int members = left.Members.Count;
            for (int other = index + 1; other < portalSearches.Count; other++) {
                PortalSearch right = portalSearches[other];
                // A candidate needs the anchor's Activity and Kind (the serialized game type), and
                // its members must fit inside the anchor's MaxPlayers together with everyone
                // gathered so far.
                if (right.Activity == left.Activity && right.Kind == left.Kind && members + right.Members.Count <= left.MaxPlayers) {
                    bool agree = true;
                    // The candidate must match every search already gathered, not only the anchor.
                    foreach (PortalSearch first in compatible) if (!PortalMatches(first, right)) agree = false;
                    if (agree) { compatible.Add(right); members += right.Members.Count; }
                }
            }
            // No room is possible: fewer than two searches, a closed sport, or too few members.
            // The anchor just keeps waiting unless it has passed its time limit.
            if (compatible.Count < 2 || sport == null || members < sport.MinMembers) {
                // MatchingWaitSeconds is in seconds and timestamps are in milliseconds; with 60
                // seconds, a search started at 1000 times out once now reaches 61000.
                if (now - left.Started >= portalRules.MatchingWaitSeconds * 1000L) {
                    // Decrementing index after RemoveAt keeps the loop from skipping the search
                    // that shifts into this position.
                    portalSearches.RemoveAt(index--);
                    foreach (int avatar in left.Members) PortalTell(PortalSeatOfAvatar(avatar), "noResult");
                    PortalTellWaiting(left.Activity, left.Kind);
                }
                continue;
            }
            // The room takes its settings from the anchor search, and its countdown ends
            // MatchingRoomSeconds after now.
            PortalGame room = new PortalGame {
                Id = ++portalLastGame, Activity = left.Activity, Owner = left.Leader, Name = left.Activity + " Competition",
                MatchType = "Official", Map = left.Map, GameType = left.GameType, Options = left.Options,
                MinLevel = left.Low, MaxLevel = left.High, MaxPlayers = left.MaxPlayers, Teams = left.Teams, PerTeam = left.PerTeam,
                Created = now, ServerOwned = true, StartAt = now + portalRules.MatchingRoomSeconds * 1000L
            };
            foreach (PortalSearch unit in compatible) {
                portalSearches.Remove(unit);
                foreach (int avatar in unit.Members) {
                    PortalSeat seat = PortalSeatOfAvatar(avatar);
                    // Each avatar first receives any free team and position.
                    int team = PortalFreeTeam(room, out int position);
                    if (seat != null && team >= 0) {
                        // If someone from the same search is already seated and that team still
                        // has space, the avatar joins that team instead, so a group stays
                        // together.
                        PortalMember mate = room.Members.Find(value => unit.Members.Contains(value.AvatarId));
                        if (mate != null && room.Players.FindAll(value => value.Team == mate.Team).Count < room.PerTeam) {
                            team = mate.Team;
                            position = room.Players.FindAll(value => value.Team == team).Count;
                        }
                        // An avatar without a seat, or for whom no team is free, is left out of
                        // the room.
                        room.Members.Add(new PortalMember { Ticket = seat.Ticket, AccountId = seat.AccountId, AvatarId = avatar, Team = team, Position = position });
                    }
                }
            }
            portalGames.Add(room);
            // The search list has changed, so the scan restarts from the first search once the
            // loop increments index.
            index = -1;
            foreach (PortalMember player in room.Members) PortalTell(PortalSeatOf(player), "moved", "infos", PortalDescription(room));
            PortalTellWaiting(left.Activity, left.Kind);
        }
        // Loops over a copy because players and whole games can be removed inside the loop.
        foreach (PortalGame game in new List<PortalGame>(portalGames)) {
            if (game.ServerOwned && game.State == "WaitingRoom" && now >= game.StartAt) {
                // When the countdown ends, players who are not ready are removed; if that closes
                // the game, it is skipped.
                foreach (PortalMember player in game.Players) if (!player.Ready) PortalRemove(game, player, "NotReady", true);
                if (!portalGames.Contains(game)) continue;
                string error = PortalHandOver(game, now);
                // A hand-over error removes all members. NotEnoughPlayerReady is reported as
                // NotEnoughPlayers and any other error as WaitingRoomClosed.
                if (error != null) foreach (PortalMember player in new List<PortalMember>(game.Members)) PortalRemove(game, player, error == "NotEnoughPlayerReady" ? "NotEnoughPlayers" : "WaitingRoomClosed", true);
            }
        }
    }
    /// <summary>
    /// Validates a Search request and queues a new search. The reply code is MatchingOK, or the
    /// first rule that fails, checked in the order written.
    /// </summary>
    private Dictionary<string, object> PortalSearchStart(PortalSeat seat, AccountRecord account, IDictionary<string, object> data) {
        if (PortalGameOf(seat.AvatarId) != null) return PortalMap("code","AlreadyInWaitingRoom");
        if (PortalSearching(seat.AvatarId)) return PortalMap("code","InMatching");
        data.TryGetValue("infos", out object infosValue);
        IDictionary<string, object> infos = infosValue as IDictionary<string, object>;
        data.TryGetValue("gameType", out object gameType);
        object options = null; if (infos != null) infos.TryGetValue("GameOptions", out options);
        // A missing or empty options collection is replaced by an empty dictionary, so an empty
        // array still passes the dictionary check below.
        if (options == null || (options is System.Collections.ICollection && ((System.Collections.ICollection)options).Count == 0)) options = new Dictionary<string, object>();
        string kind;
        try {
            // The game type is serialized into Kind, the text that matching compares for equality.
            // A value that cannot be serialized throws ArgumentException and is reported as
            // InvalidOptions.
            kind = MatchRelay.Write(gameType);
            if (kind.Length > PortalGamesPerActivity || !(options is IDictionary<string, object>) || MatchRelay.Write(options).Length > MatchRelay.MaximumValue) return PortalMap("code","InvalidOptions");
        } catch (ArgumentException) { return PortalMap("code","InvalidOptions"); }
        PortalSearch search = new PortalSearch { Leader = seat.AvatarId, Activity = seat.Activity, Kind = kind, GameType = gameType, Options = options,
            Map = PortalText(infos,"map",PortalGamesPerActivity), Started = RaceNow(), Group = PortalFlag(data,"group"),
            Low = Math.Max(1, PortalInt(infos, "minSportLevel", portalRules.MatchingLowLevel)), High = Math.Min(100, PortalInt(infos, "maxSportLevel", portalRules.MatchingHighLevel)), Level = ActivityLevel(account, seat.Activity),
            MaxPlayers = PortalInt(infos,"maxPlayers",2), Teams = PortalInt(infos,"numberOfTeams",2), PerTeam = PortalInt(infos,"playersPerTeam",0)};
        if (search.MaxPlayers < 2 || search.MaxPlayers > 16 || search.Teams < 1 || search.Teams > 8) return PortalMap("code","InvalidOptions");
        // With no players-per-team given, it becomes the ceiling of MaxPlayers / Teams: for 5
        // players and 2 teams, (5 + 1) / 2 = 3.
        if (search.PerTeam < 1) search.PerTeam = Math.Max(1, (search.MaxPlayers + search.Teams - 1) / search.Teams);
        if (PortalSport(new PortalGame { Activity = search.Activity, Map = search.Map }) == null) return PortalMap("code","SportClosed");
        // A player whose own level falls outside the requested range cannot create the search.
        if (search.Level < search.Low || search.Level > search.High) return PortalMap("code","AccessDenied");
        search.Members.Add(seat.AvatarId);
        if (search.Group) {
            TemporaryGroupRecord group = FindGroupForAvatar(seat.AvatarId);
            // Only the leader of a temporary group may search for the group.
            if (group == null || group.LeaderAvatarId != seat.AvatarId) return PortalMap("code","AccessDeniedToGroupMember");
            HashSet<int> busy = new HashSet<int>();
            // Avatar ids listed as busy are excluded. Entries that are not numbers, or that throw
            // while being read, are ignored.
            if (data.TryGetValue("busy", out object busyValue) && busyValue is System.Collections.IEnumerable && !(busyValue is string)) foreach (object value in (System.Collections.IEnumerable)busyValue) { try { if (MatchRelay.Number(value, out double number)) busy.Add((int)number); } catch(ArgumentException){} }
            foreach (int avatar in group.MemberAvatarIds) {
                PortalSeat mate = PortalSeatOfAvatar(avatar);
                // A group mate joins only if seated in the same activity, not already in a room
                // and not already searching.
                if (avatar != seat.AvatarId && !busy.Contains(avatar) && mate != null && mate.Activity == seat.Activity && PortalGameOf(avatar) == null && !PortalSearching(avatar)) search.Members.Add(avatar);
            }
            // A group larger than MaxPlayers is rejected before the search is queued.
            if (search.Members.Count > search.MaxPlayers) return PortalMap("code","TooManyGroupMembers");
        }
        portalSearches.Add(search);
        PortalTellWaiting(search.Activity, search.Kind);
        // The reply gives the time limit in milliseconds and every avatar id that was added to the
        // search.
        return PortalMap("code","MatchingOK","players",PortalWaiting(search),"duration",portalRules.MatchingWaitSeconds * 1000,"members",search.Members.ToArray());
    }
    /// <summary>
    /// Builds the portalNotices Lua fragment for the session's avatar, or an empty string when
    /// there is none to send.
    /// </summary>
    internal string PortalWorldSnapshot(LocalSession session) {
        if (portalNotices.Count == 0) return "";
        AccountRecord account = PortalAccount(session.AccountId); if (account == null || account.Avatar == null) return "";
        List<object> notices = new List<object>();
        // Each notice is copied before n is set, so the stored notice values stay unchanged.
        foreach (PortalNotice notice in portalNotices) if (notice.Avatar == account.Avatar.Id) { var copy = new Dictionary<string, object>(notice.Value, StringComparer.Ordinal); copy["n"] = notice.Number; notices.Add(copy); }
        return notices.Count == 0 ? "" : ",portalNotices=" + ServiceLua(notices);
    }
    /// <summary>
    /// Handles the matching operations and returns false for any other op so the caller can route
    /// it elsewhere; reply is set only when true is returned.
    /// </summary>
    private bool PortalMatchingOp(PortalSeat seat, AccountRecord account, string op, IDictionary<string, object> data, ref Dictionary<string,object> reply) {
        switch (op) {
        case "Search": reply = PortalSearchStart(seat, account, data); return true;
        case "CancelSearch": PortalLeaveSearch(seat.AvatarId, false); return true;
        case "GroupInvite": {
            PortalGame game = PortalGameOf(seat.AvatarId); TemporaryGroupRecord group = FindGroupForAvatar(seat.AvatarId);
            // Invitations need a non-official, player-owned waiting room whose owner is also the
            // group leader; otherwise the reply is Refused.
            if (PortalFlag(data,"official") || game == null || game.Owner != seat.AvatarId || game.State != "WaitingRoom" || game.ServerOwned || group == null || group.LeaderAvatarId != seat.AvatarId) { reply = PortalMap("code","Refused"); return true; }
            int invited = 0;
            foreach (int member in group.MemberAvatarIds) if (member != seat.AvatarId && game.Find(member) == null) {
                // An earlier invitation to the same game is replaced, so a member never holds two.
                // Each invitation expires 60000 ms after it is sent.
                portalNotices.RemoveAll(notice => notice.Avatar == member && Convert.ToInt32(notice.Value["gameId"], CultureInfo.InvariantCulture) == game.Id);
                portalNotices.Add(new PortalNotice { Avatar = member, Number = ++portalNoticeNumber, Expires = RaceNow() + 60000L, Value = PortalMap("kind","gameInvitation","leaderId",seat.AvatarId,"activity",game.Activity,BonusActivityField,PortalInt(data,BonusActivityField,0),"gameId",game.Id,"password",game.Password != null,"name",game.Name) });
                invited++;
            }
            reply = PortalMap("invited",invited); return true; }
        default: return false;
        }
    }
    /// <summary>
    /// Returns the live score of a game's race room, or null if the game has no room or the room is
    /// gone.
    /// </summary>
    private Dictionary<string,object> PortalMonitoring(PortalGame game) {
        if (game.RoomId == null || !raceRooms.TryGetValue(game.RoomId, out RaceRoom room)) return null;
        var match = room.Match; List<PortalPlace> places = PortalPlaces(game, match); var score = new List<object>();
        for (int team = 0; team < Math.Max(1, game.Teams); team++) {
            // For each team, the entry with the lowest position is taken as that team's best
            // place.
            PortalPlace best = null; foreach (PortalPlace place in places) if (place.Member.Team == team && (best == null || place.Position < best.Position)) best = place;
            // The score is the mark only when the entry is marked and the mark is positive;
            // otherwise it is 0.
            if (best != null) score.Add(PortalMap("team",team,"position",best.Position,"score",new object[] { best.Marked && best.Mark > 0 ? best.Mark : 0d },"finished",best.Marked));
        }
        // Progression is the number of whole seconds since the match started; it is 0 before the
        // start.
        long progression = match.StartTime > 0 ? Math.Max(0L, (RaceNow() - match.StartTime) / 1000L) : 0L;
        return PortalMap("progression",progression,"score",score,"state",match.State);
    }
    /// <summary>
    /// Builds the card data that one account sees for another character. It throws
    /// ArgumentException for ids below 1 or unknown characters.
    /// </summary>
    private object AvatarCardView(AccountRecord self, int targetId) {
        AccountRecord target = targetId < 1 ? null : SocialAvatar(targetId);
        if (target == null) throw new ArgumentException("That character could not be found.");
        string titleCode; string title = WornTitle(target, out titleCode);
        PlayerClub club = ClubOrNone(targetId);
        return new {
            avatarId = targetId,
            name = target.Avatar.Name,
            title = title ?? "",
            club = club == null ? "" : club.Name,
            level = ActivityLevel(target, "Identity"),
            own = targetId == self.Avatar.Id,
            friend = HasId(self.FriendAvatarIds, targetId),
            blocked = HasId(self.BlockedAvatarIds, targetId)
        };
    }
    /// <summary>
    /// Takes the gate lock, resolves the id to a character name and sends the friend request by
    /// name.
    /// </summary>
    public object RequestFriendById(string ticket, int avatarId) {
        lock (gate) {
            AccountRecord target = avatarId < 1 ? null : SocialAvatar(avatarId);
            if (target == null) throw new ArgumentException("That character could not be found.");
            return RequestFriend(ticket, target.Avatar.Name);
        }
    }
    private object NativeAvatarCard(LocalSession session, AccountRecord account, NativeInventoryRequest request, out string callback) {
        callback = "avatarCard";
        // Ids outside 1..int.MaxValue become 0, which later fails the character lookup with "could
        // not be found".
        int target = request.ObjectiveId > 0 && request.ObjectiveId <= int.MaxValue ? (int)request.ObjectiveId : 0;
        switch (request.Method) {
        case "AvatarCardGet": break;
        case "AvatarCardFriend": RequestFriendById(session.Ticket, target); break;
        case "AvatarCardUnfriend": RemoveFriend(session.Ticket, target); break;
        case "AvatarCardBlock": BlockCharacter(session.Ticket, target); break;
        case "AvatarCardUnblock": UnblockCharacter(session.Ticket, target); break;
        default: throw new ArgumentException("Unsupported card request.");
        }
        // The card is built after the action, so its friend and blocked flags already show the
        // change.
        return AvatarCardView(RequireSocialAccount(session.Ticket), target);
    }
    private static bool EmoteNumber(Dictionary<string, object> emote, string name, int most, out int number) {
        // Only a boxed int is accepted; a long or double with the same value fails the check.
        number = 0; object value; if (emote == null || !emote.TryGetValue(name, out value) || !(value is int)) return false;
        number = (int)value; return number >= 0 && number <= most;
    }
    private static bool ValidEmote(object value) {
        Dictionary<string, object> emote = value as Dictionary<string, object>; int index, sequence;
        // An emote must have exactly the keys index (0..255) and sequence (0..1000000000).
        return emote != null && emote.Count == 2 && EmoteNumber(emote, "index", 255, out index) && EmoteNumber(emote, "sequence", 1000000000, out sequence);
    }
    private void ReadEmote(LocalSession session, Dictionary<string, object> fields) {
        object emote; if (!fields.TryGetValue("Emote", out emote) || !ValidEmote(emote)) return;
        Dictionary<string, object> choice = (Dictionary<string, object>)emote;
        // An invalid or missing emote leaves the session's previous emote unchanged.
        session.EmoteIndex = (int)choice["index"]; session.EmoteSequence = (int)choice["sequence"];
    }
    private static string EmoteLua(LocalSession session) {
        // A sequence of 0 means no emote has been set, so nothing is written.
        if (session == null || session.EmoteSequence == 0) return "";
        return ",emote={index=" + session.EmoteIndex.ToString(CultureInfo.InvariantCulture) + ",sequence=" + session.EmoteSequence.ToString(CultureInfo.InvariantCulture) + "}";
    }
    /// <summary>
    /// Blocks or unblocks a character by name for chat, according to request.Method.
    /// </summary>
    private object NativeBlockByName(LocalSession session, AccountRecord account, NativeInventoryRequest request, out string callback) {
        callback = "chatBlockReply";
        string name = (request.Search ?? "").Trim();
        bool block = request.Method == "ChatBlockName";
        if (!block && request.Method != "ChatUnblockName") throw new ArgumentException("Unsupported chat request.");
        // Names are trimmed, must be 1..24 characters long, and are matched without regard to
        // case.
        AccountRecord target = name.Length < 1 || name.Length > 24 ? null : CharacterSave(item => string.Equals(item.Avatar.Name, name, StringComparison.OrdinalIgnoreCase));
        // An unknown name, or the caller's own name, returns avatarId 0 and changes nothing.
        if (target == null || target.Avatar.Id == account.Avatar.Id) return new { avatarId = 0, blocked = block };
        if (block) BlockCharacter(session.Ticket, target.Avatar.Id); else UnblockCharacter(session.Ticket, target.Avatar.Id);
        return new { avatarId = target.Avatar.Id, blocked = block };
    }
    /// <summary>
    /// All exchange timestamps use UTC plus ExchangeClockShift.
    /// </summary>
    private DateTime ExchangeNow() { return DateTime.UtcNow + ExchangeClockShift; }
    /// <summary>
    /// An avatar takes part in at most one exchange, found through whichever side holds that
    /// avatar.
    /// </summary>
    private PlayerExchange ExchangeOf(int avatar) { return exchanges.Find(value => value.Side(avatar) != null); }
    /// <summary>
    /// Events for an avatar without a game session are dropped. Otherwise Seq counts up from 1 for
    /// each ticket, and the oldest events are discarded once the inbox holds more than
    /// PortalGamesPerActivity.
    /// </summary>
    private void PushExchange(int avatar, ExchangeEvent entry) {
        LocalSession session = GameSessionOfAvatar(avatar); if (session == null) return;
        List<ExchangeEvent> inbox; if (!exchangeInbox.TryGetValue(session.Ticket, out inbox)) exchangeInbox[session.Ticket] = inbox = new List<ExchangeEvent>();
        long sequence; exchangeSequence.TryGetValue(session.Ticket, out sequence); exchangeSequence[session.Ticket] = sequence + 1;
        entry.Seq = sequence + 1; inbox.Add(entry);
        while (inbox.Count > PortalGamesPerActivity) inbox.RemoveAt(0);
    }
    private string ExchangeName(int avatar) { AccountRecord record = SocialAvatar(avatar); return record == null ? "" : record.Avatar.Name; }
    /// <summary>
    /// Two avatars can trade only while both have game sessions, neither is in a sport, and both
    /// are in the same non-empty zone.
    /// </summary>
    private bool ExchangeTogether(int first, int second) {
        if (GameSessionOfAvatar(first) == null || GameSessionOfAvatar(second) == null || SocialInSport(first) || SocialInSport(second)) return false;
        AccountRecord a = SocialAvatar(first), b = SocialAvatar(second);
        return a != null && b != null && !String.IsNullOrEmpty(a.Avatar.Zone) && a.Avatar.Zone == b.Avatar.Zone;
    }
    /// <summary>
    /// The avatar at fault receives "failed" with the code and the partner's name; the partner
    /// receives "cancel".
    /// </summary>
    private void FailExchange(PlayerExchange exchange, int atFault, int code) {
        exchanges.Remove(exchange);
        PushExchange(atFault, new ExchangeEvent { Kind = "failed", Correlator = exchange.Correlator, Code = code, Name = ExchangeName(exchange.Other(atFault).Avatar) });
        PushExchange(exchange.Other(atFault).Avatar, new ExchangeEvent { Kind = "cancel", AvatarId = atFault });
    }
    private object NativeExchange(LocalSession session, AccountRecord account, NativeInventoryRequest request, out string callback) {
        callback = "exchangeDone";
        int avatar = account.Avatar.Id;
        int target = request.ObjectiveId > 0 && request.ObjectiveId <= int.MaxValue ? (int)request.ObjectiveId : 0;
        // Stale exchanges are swept before the caller's current exchange is looked up.
        SweepExchanges();
        PlayerExchange exchange = ExchangeOf(avatar);
        switch (request.Method) {
        case "ExchangeStart": {
            // The client's correlator arrives in SlotId and must be at least 1.
            int correlator = request.SlotId;
            AccountRecord peer = target == 0 ? null : SocialAvatar(target);
            if (peer == null || target == avatar || correlator < 1) throw new ArgumentException("Invalid exchange.");
            // Failure codes are checked in this order: 3 if the caller is already trading, 1 if
            // the target is offline, 5 if either side has blocked the other, 2 if the target is
            // trading, 4 if they are not together. An offline target that is also blocked reports
            // 1.
            int code = exchange != null ? ExchangeFailedSelfBusy : GameSessionOfAvatar(target) == null ? ExchangeFailedAway : HasId(account.BlockedAvatarIds, target) || HasId(peer.BlockedAvatarIds, avatar) ? ExchangeFailedBlocked : ExchangeOf(target) != null ? ExchangeFailedPartnerBusy : !ExchangeTogether(avatar, target) ? ExchangeFailedScene : 0;
            if (code != 0) PushExchange(avatar, new ExchangeEvent { Kind = "failed", Correlator = correlator, Code = code, Name = code == ExchangeFailedSelfBusy ? ExchangeName(exchange.Other(avatar).Avatar) : peer.Avatar.Name });
            else { exchanges.Add(new PlayerExchange { Correlator = correlator, LastStepUtc = ExchangeNow(), Asker = new ExchangeSide { Avatar = avatar }, Partner = new ExchangeSide { Avatar = target } }); PushExchange(target, new ExchangeEvent { Kind = "exchange", Correlator = correlator, AvatarId = avatar, Name = account.Avatar.Name }); }
            break; }
        case "ExchangeAck":
            // Only the invited partner can acknowledge, naming the asker and the same correlator.
            // Mismatched requests are ignored.
            if (exchange == null || exchange.Open || exchange.Partner.Avatar != avatar || exchange.Asker.Avatar != target || exchange.Correlator != request.SlotId) break;
            if (!ExchangeTogether(avatar,target)) { FailExchange(exchange, avatar, ExchangeFailedScene); break; }
            exchange.Open = true; exchange.LastStepUtc = ExchangeNow();
            PushExchange(target, new ExchangeEvent { Kind = "ack", Correlator = exchange.Correlator, AvatarId = avatar });
            break;
        case "ExchangeCancel":
            // A target of 0 cancels the caller's exchange whatever it is; otherwise the target
            // must be the other side.
            if (exchange == null || (target != 0 && exchange.Other(avatar).Avatar != target)) break;
            exchanges.Remove(exchange);
            PushExchange(exchange.Other(avatar).Avatar, new ExchangeEvent { Kind = "cancel", AvatarId = avatar });
            break;
        case "ExchangeSetItem": {
            if (exchange == null || !exchange.Open) break;
            ExchangeSide side = exchange.Side(avatar);
            // The page comes from Page and the slot from PageSize; both must be 0..9 and form the
            // key, e.g. page 2, slot 7 gives "2_7".
            int page = request.Page, slot = request.PageSize; long goodId = request.GoodId;
            if (page < 0 || page > 9 || slot < 0 || slot > 9) { FailExchange(exchange, avatar, ExchangeFailedItem); break; }
            string field = page.ToString(CultureInfo.InvariantCulture) + "_" + slot.ToString(CultureInfo.InvariantCulture);
            // Quantity 0 removes the good, but only if that slot holds that good id; otherwise the
            // request is ignored.
            if (request.Quantity == 0) {
                long current; if (!side.Items.TryGetValue(field, out current) || current != goodId) break;
                side.Items.Remove(field); OwnedGood record = account.Inventory.Goods.Find(value => value.Id == goodId);
                // Any change to the offer clears both acceptances, so an acceptance always covers
                // the offer as it stands.
                exchange.Asker.Accepted = false; exchange.Partner.Accepted = false; exchange.LastStepUtc = ExchangeNow();
                PushExchange(exchange.Other(avatar).Avatar, new ExchangeEvent { Kind = "item", AvatarId = avatar, GoodId = goodId, TypeId = record == null ? request.ItemTypeId : record.ItemId, Quantity = 0, PosX = page, PosY = slot });
            } else {
                OwnedGood owned = account.Inventory.Goods.Find(value => value.Id == goodId);
                // Offers are one tradable good per slot; an occupied slot or a good already
                // offered elsewhere fails with code 6.
                if (owned == null || !Tradable(owned) || request.Quantity != 1 || side.Items.ContainsKey(field) || side.Items.ContainsValue(goodId)) { FailExchange(exchange, avatar, ExchangeFailedItem); break; }
                side.Items[field] = goodId; exchange.Asker.Accepted = false; exchange.Partner.Accepted = false; exchange.LastStepUtc = ExchangeNow();
                PushExchange(exchange.Other(avatar).Avatar, new ExchangeEvent { Kind = "item", AvatarId = avatar, GoodId = goodId, TypeId = owned.ItemId, Quantity = 1, PosX = page, PosY = slot });
            }
            break; }
        case "ExchangeSetMoney":
            if (exchange != null && exchange.Open) {
                // Silver is checked against the current balance here and checked again at
                // settlement.
                if (request.SilverAmount < 0 || request.SilverAmount > account.Inventory.Silver) FailExchange(exchange, avatar, ExchangeFailedMoney);
                else {
                    exchange.Side(avatar).Silver = request.SilverAmount; exchange.Asker.Accepted = false; exchange.Partner.Accepted = false; exchange.LastStepUtc = ExchangeNow();
                    PushExchange(exchange.Other(avatar).Avatar, new ExchangeEvent { Kind = "money", AvatarId = avatar, Quantity = request.SilverAmount });
                }
            }
            break;
        case "ExchangeAccept":
            // Each side can accept once per offer; the exchange settles when the second side
            // accepts.
            if (exchange != null && exchange.Open && !exchange.Side(avatar).Accepted) {
                exchange.Side(avatar).Accepted = true; exchange.LastStepUtc = ExchangeNow();
                PushExchange(avatar, new ExchangeEvent { Kind = "succeeded", Correlator = exchange.Correlator });
                PushExchange(exchange.Other(avatar).Avatar, new ExchangeEvent { Kind = "accept" });
                if (exchange.Asker.Accepted && exchange.Partner.Accepted) SettleExchange(exchange);
            }
            break;
        default: throw new ArgumentException("Unsupported exchange request.");
        }
        return new { done = true };
    }
    private void SettleExchange(PlayerExchange exchange) {
        // The exchange is removed before anything else, so it can never settle twice.
        exchanges.Remove(exchange);
        int asker = exchange.Asker.Avatar, partner = exchange.Partner.Avatar;
        // A JSON snapshot of the whole database is taken so that any exception can restore it.
        string before = json.Serialize(database);
        bool settled = false;
        try {
            AccountRecord first = SocialAvatar(asker), second = SocialAvatar(partner);
            if (first != null && second != null && ExchangeTogether(asker, partner)) {
                EnsureInventory(first); EnsureInventory(second);
                List<OwnedGood> toSecond = ExchangeGoods(first, exchange.Asker), toFirst = ExchangeGoods(second, exchange.Partner);
                // Every good and silver amount is checked again, and each inventory must end with
                // at most 1000 goods.
                if (toSecond != null && toFirst != null && exchange.Asker.Silver <= first.Inventory.Silver && exchange.Partner.Silver <= second.Inventory.Silver &&
                    first.Inventory.Goods.Count - toSecond.Count + toFirst.Count <= 1000 && second.Inventory.Goods.Count - toFirst.Count + toSecond.Count <= 1000) {
                    foreach (OwnedGood good in toSecond) { first.Inventory.Goods.Remove(good); second.Inventory.Goods.Add(good); }
                    foreach (OwnedGood good in toFirst) { second.Inventory.Goods.Remove(good); first.Inventory.Goods.Add(good); }
                    // Checked arithmetic throws on overflow, and the catch restores the snapshot.
                    first.Inventory.Silver = checked(first.Inventory.Silver - exchange.Asker.Silver + exchange.Partner.Silver);
                    second.Inventory.Silver = checked(second.Inventory.Silver - exchange.Partner.Silver + exchange.Asker.Silver);
                    Save(); settled = true;
                }
            }
        } catch (Exception) { database = json.Deserialize<AccountDatabase>(before); if (database.SocialRequests == null) database.SocialRequests = new List<SocialRequestRecord>(); }
        // Both avatars receive "finished"; otherwise each receives "failed" with code 8 and the
        // other's name.
        foreach (int avatar in new int[] { asker, partner }) PushExchange(avatar, settled ? new ExchangeEvent { Kind = "finished" } : new ExchangeEvent { Kind = "failed", Correlator = exchange.Correlator, Code = ExchangeFailedSettle, Name = ExchangeName(avatar == asker ? partner : asker) });
    }
    /// <summary>
    /// Returns null if any offered good is no longer owned or is no longer tradable, which makes
    /// the settlement fail.
    /// </summary>
    private static List<OwnedGood> ExchangeGoods(AccountRecord owner, ExchangeSide side) {
        List<OwnedGood> result = new List<OwnedGood>();
        foreach (long id in side.Items.Values) {
            OwnedGood good = owner.Inventory.Goods.Find(value => value.Id == id);
            if (good == null || !Tradable(good)) return null;
            result.Add(good);
        }
        return result;
    }
    }
}
