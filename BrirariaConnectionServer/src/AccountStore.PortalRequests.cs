/*
 * Handles one portal request for a sports lobby. It parses a small JSON payload naming an op,
 * brings room and portal state up to date, and finds the caller's seat by session ticket. It then
 * dispatches to listing, watching, game setup, team, kick, start or matchmaking handlers. Every
 * reply carries the op, a reply map and the seat's pending events, which stay queued until the
 * client acknowledges them by sequence number. When a match finishes, settlement places members by
 * their relayed marks, pays rewards, moves per-activity ranking points and records history, and
 * restores a database checkpoint if awarding or saving fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace MideNix
{
    public sealed partial class AccountStore
    {
        private object NativePortal(LocalSession session, AccountRecord account,
            NativeInventoryRequest request, out string callback)
        {
            // One timestamp is taken for the whole request and used both to age portal state and
            // to stamp the seat's LastSeen.
            long now = RaceNow();
            IDictionary<string, object> payload;
            // Oversized payloads, above 6000 characters, are refused before any parsing.
            if (request.PortalPayload == null || request.PortalPayload.Length > 6000)
            {
                throw new ArgumentException("Invalid portal request.");
            }
            // Malformed JSON, or JSON that is not an object, leaves payload null instead of
            // letting the parse exception escape.
            try { payload = json.DeserializeObject(request.PortalPayload) as IDictionary<string, object>; }
            catch (ArgumentException) { payload = null; }
            catch (InvalidOperationException) { payload = null; }
            string op = PortalText(payload, "op", 32);
            if (op == null) { throw new ArgumentException("Invalid portal request."); }
            const string responseName = "portalCallback";
            // The callback name is the same fixed value for every op.
            callback = responseName;

            // Room and portal state are refreshed before the caller's seat is looked up.
            UpdateRaceRooms();
            UpdatePortal(now);
            PortalSeat seat;
            // A ticket with no seat leaves seat null; only Sports, NoticeAck and Enter can proceed
            // without one.
            portalSeats.TryGetValue(session.Ticket, out seat);
            Dictionary<string, object> result = PortalMap();

            // Sports needs no seat. It offers each portal activity for which PortalSport, given a
            // throwaway game carrying only that activity, returns something.
            if (op == "Sports")
            {
                List<object> activities = new List<object>();
                foreach (string activity in portalActivities)
                {
                    if (PortalSport(new PortalGame { Activity = activity }) != null)
                    {
                        activities.Add(activity);
                    }
                }
                return PortalMap(
                    "op", op,
                    "reply", PortalMap("relayed", activities),
                    "events", new object[0]);
            }

            if (op == "NoticeAck")
            {
                // Acknowledging notice n removes all of this avatar's notices with ids up to n.
                // For example, n = 5 drops notices 3 and 5 but keeps 7, and a missing n removes
                // only ids of zero or below.
                int id = PortalInt(payload, "n", 0);
                portalNotices.RemoveAll(value => value.Avatar == account.Avatar.Id && value.Number <= id);
                return PortalMap("op", op, "reply", result, "events", new object[0]);
            }

            if (op == "Enter")
            {
                string activity = PortalText(payload, "activity", 16);
                if (activity == null || Array.IndexOf(portalActivities, activity) < 0)
                {
                    throw new ArgumentException("That sport has no portal.");
                }
                // One entrant per avatar; a second ticket for the same
                // account replaces the earlier one.
                foreach (PortalSeat old in new List<PortalSeat>(portalSeats.Values))
                {
                    if (old.AvatarId == account.Avatar.Id || old.Ticket == session.Ticket)
                    {
                        PortalDropSeat(old);
                    }
                }
                seat = new PortalSeat { Ticket = session.Ticket, Activity = activity, AccountId = account.Id, AvatarId = account.Avatar.Id };
                portalSeats.Add(seat.Ticket, seat);
                // Forcing ack to zero means the event trim further down removes nothing for the
                // new seat, whatever the client sent.
                payload["ack"] = 0;
                // Rejoining a room someone left hands that game back.
                PortalGame mine = PortalGameOf(seat.AvatarId);
                // A game that still lists this avatar is repointed at the new ticket.
                if (mine != null) { mine.Find(seat.AvatarId).Ticket = session.Ticket; }
                int users = 0;
                // The count includes the seat just added.
                foreach (PortalSeat other in portalSeats.Values) { if (other.Activity == activity) { users++; } }
                result = PortalMap("avatar", PortalMap("id", account.Avatar.Id, "name", account.Avatar.Name, "sportLevel", ActivityLevel(account, activity), "sportRankingPoints", PortalRankingPoints(account, activity)), "users", users);
            }
            else if (seat == null) { return PortalMap("op", op, "reply", PortalMap("code", "NotEntered"), "events", new object[0]); }

            // Every request from a seated session, Enter included, refreshes LastSeen.
            seat.LastSeen = now;
            // Events the client already received are done with.
            int seen = PortalInt(payload, "ack", 0);
            // Events with a seq at or below the acknowledged number are dropped, while events
            // without seq are kept. With ack 12 and seqs 11, 12 and 13, only 13 remains. The cast
            // requires seq to be stored as an int.
            seat.Events.RemoveAll(value => value.ContainsKey("seq") && (int)value["seq"] <= seen);
            if (op == "Leave")
            {
                // The reply after Leave carries no events, since the seat is gone.
                PortalDropSeat(seat);
                PortalRefresh();
                return PortalMap("op", op, "reply", result, "events", new object[0]);
            }
            else if (op == "Count")
            {
                // Count starts a fresh listing, snapshotting the ids of the visible games. A First
                // and Last of -1 mean no window has been requested yet.
                seat.ListType = PortalText(payload, "matchType", 16) ?? "All";
                seat.OnlyWaiting = PortalFlag(payload, "onlyWaiting");
                seat.Listing = true;
                seat.First = seat.Last = -1;
                seat.Sent.Clear();
                seat.Listed.Clear();
                foreach (PortalGame listed in PortalVisible(seat)) { seat.Listed.Add(listed.Id); }
                result = PortalMap("count", seat.Listed.Count);
            }
            else if (op == "Window")
            {
                List<object> games = new List<object>();
                // Without an earlier Count, a Window request returns an empty list.
                if (seat.Listing)
                {
                    seat.First = Math.Max(0, PortalInt(payload, "first", 0));
                    // The window is capped at PortalGamesPerActivity rows. With a cap of 10, first
                    // 5 and last 40 give Last = 14, and a missing last gives a single row. A last
                    // below first yields no rows.
                    seat.Last = Math.Min(seat.First + PortalGamesPerActivity - 1, PortalInt(payload, "last", seat.First));
                    seat.Sent.Clear();
                    // The window is delivered as full payloads, one per
                    // visible row.
                    List<PortalGame> visible = PortalVisible(seat);
                    for (int index = seat.First; index <= seat.Last && index < visible.Count; index++)
                    {
                        Dictionary<string, object> entry = PortalEntry(visible[index]);
                        // Sent keeps, per game id, the serialized entry as it was before position
                        // was added.
                        seat.Sent[visible[index].Id] = json.Serialize(entry);
                        entry["position"] = index;
                        games.Add(entry);
                    }
                }
                result = PortalMap("games", games);
            }
            else if (op == "Advanced")
            {
                int id = PortalInt(payload, "gameId", 0);
                PortalGame game = portalGames.Find(value => value.Id == id);
                // An unknown game id clears any game being watched and echoes the id back.
                if (game == null)
                {
                    seat.Watched = 0;
                    seat.WatchedSent = null;
                    result = PortalMap("gameId", id);
                }
                else
                {
                    Dictionary<string, object> information = PortalAdvanced(game);
                    Dictionary<string, object> progress = PortalMonitoring(game);
                    seat.Watched = id;
                    seat.WatchedSent = json.Serialize(information);
                    // WatchedScore stays null when the game has no monitoring data.
                    seat.WatchedScore = progress == null ? null : json.Serialize(progress);
                    result = PortalMap("gameId", id, "information", information, "monitoring", progress);
                }
            }
            else if (op == "Cancel")
            {
                // Cancel clears both the listing and the watched game. The reply is the empty map.
                seat.Listing = false;
                seat.Listed.Clear();
                seat.Sent.Clear();
                seat.First = seat.Last = -1;
                seat.Watched = 0;
                seat.WatchedSent = null;
            }
            else if (op == "Create")
            {
                result = PortalCreate(seat, account, payload);
            }
            else if (op == "Join")
            {
                result = PortalJoin(seat, account, payload);
            }
            else if (op == "Ready")
            {
                PortalGame game = PortalGameOf(seat.AvatarId);
                if (game != null)
                {
                    PortalMember member = game.Find(seat.AvatarId);
                    // A missing value counts as ready. Without a game, Ready does nothing and
                    // raises no error.
                    member.Ready = payload.ContainsKey("value") ? PortalFlag(payload, "value") : true;
                }
            }
            else if (op == "Options")
            {
                PortalGame game = PortalGameOf(seat.AvatarId);
                object options;
                payload.TryGetValue("options", out options);
                // An empty collection stands for an empty options object.
                if (options is System.Collections.ICollection
                    && ((System.Collections.ICollection)options).Count == 0)
                {
                    options = new Dictionary<string, object>();
                }
                // Only the owner of a game that is not server-owned may set options, only in the
                // waiting room, and only with an object.
                bool valid = game != null && game.Owner == seat.AvatarId
                    && !game.ServerOwned
                    && game.State == "WaitingRoom" && options is IDictionary<string, object>;
                try
                {
                    // Options whose serialized form exceeds 2048 characters are refused, as are
                    // options the writer rejects with an ArgumentException.
                    if (valid && MatchRelay.Write(options).Length > MatchRelay.MaximumValue) { valid = false; }
                }
                catch (ArgumentException) { valid = false; }
                if (!valid)
                {
                    result = PortalMap("code", "Refused");
                }
                else
                {
                    game.Options = options;
                    // The map is optional; the current one is kept when none is given.
                    string map = PortalText(payload, "map", PortalGamesPerActivity);
                    if (map != null) { game.Map = map; }
                    PortalTellGame(game, seat.AvatarId, "options", "options", game.Options, "map", game.Map);
                }
            }
            else if (op == "Team")
            {
                PortalGame game = PortalGameOf(seat.AvatarId);
                PortalMember actor = game == null ? null : game.Find(seat.AvatarId);
                int team = PortalInt(payload, "team", -1);
                // A null game short-circuits before actor is read. Valid teams run from 0 to
                // max(1, Teams) - 1, so a game with Teams 0 still allows team 0. Spectators,
                // server-owned games, games that have left the waiting room, and a move to the
                // actor's own team are all refused.
                if (game == null || actor.Spectator || game.ServerOwned || game.State != "WaitingRoom" || team < 0 || team >= Math.Max(1, game.Teams) || team == actor.Team)
                {
                    result = PortalMap("code", "Refused");
                }
                else
                {
                    List<PortalMember> mates = game.Players.FindAll(value => value.Team == team);
                    // With PerTeam 3, a team of two takes the mover at position 2, while a team of
                    // three refuses.
                    if (mates.Count >= game.PerTeam)
                    {
                        result = PortalMap("code", "Refused");
                    }
                    else
                    {
                        actor.Team = team;
                        actor.Position = mates.Count;
                        PortalTellGame(game, 0, "team", "id", actor.AvatarId, "team", team);
                    }
                }
            }
            else if (op == "Kick")
            {
                PortalGame game = PortalGameOf(seat.AvatarId);
                int victim = PortalInt(payload, "avatarId", 0);
                PortalMember target = game == null ? null : game.Find(victim);
                // Kicking requires the owner acting in the waiting room on another member who is
                // present and is not a spectator.
                if (game == null || target == null || target.Spectator || game.Owner != seat.AvatarId || game.ServerOwned || victim == seat.AvatarId || game.State != "WaitingRoom")
                {
                    result = PortalMap("code", "Refused");
                }
                else
                {
                    PortalRemove(game, target, "KickedByRoomMaster", true);
                }
            }
            else if (op == "Start") { result = PortalStart(seat); }
            else if (op == "LeaveGame")
            {
                PortalLeaveGame(seat.AvatarId, "NotReady");
            }
            else if (op == "Enter" || op == "Poll")
            {
            }
            else if (PortalMatchingOp(seat, account, op, payload, ref result))
            {
            }
            else
            {
                throw new ArgumentException("Unsupported portal request.");
            }
            // Events are returned but not removed; they are removed only once a later request
            // acknowledges them.
            PortalRefresh();
            return PortalMap("op", op, "reply", result, "events", seat.Events.ToArray());
        }

        public void ConfigurePortal(PortalRules rules)
        {
            if (rules == null) { throw new ArgumentNullException("rules"); }
            // The rules are swapped under the gate lock.
            lock (gate) { portalRules = rules; }
        }

        // The competition ranking is kept apart from experience, per
        // activity.
        private int PortalRankingPoints(AccountRecord account, string activity)
        {
            int points;
            // Returns zero when the account, its competition, its ranking table or the activity
            // entry is missing.
            return account != null && account.Competition != null && account.Competition.RankingPoints != null && account.Competition.RankingPoints.TryGetValue(activity, out points) ? points : 0;
        }

        // Maps an activity to the sport name its results are awarded under.
        private static string PortalSportName(string activity)
        {
            switch (activity)
            {
                case "Tennis": return "tennis";
                case "Soccer": return "football";
                case "Basket": return "basketball";
                case "Ski": return "skiing";
                case "Bobsleigh": return "bobsleigh";
                // Any activity not listed, including an unknown one, is awarded under 100m.
                default: return "100m";
            }
        }

        // Reads the mark a finisher reached, higher being better: a plain
        // number, a position (lower is better, so it is negated), or points
        // or a score.
        internal static bool PortalMark(object values, out double mark)
        {
            mark = 0.0;
            try
            {
                // A plain number is tried first. Position comes next, then points, then score.
                // Score is read only when no points key exists, not when points is present but
                // null.
                if (MatchRelay.Number(values, out mark)) { return true; }
                IDictionary<string, object> result = values as IDictionary<string, object>;
                if (result == null) { return false; }
                object value;
                if (result.TryGetValue("position", out value) && value != null && MatchRelay.Number(value, out mark))
                {
                    // Negating a position makes lower better: position 1 becomes -1, which
                    // outranks -3.
                    mark = -mark;
                    return true;
                }
                if ((result.TryGetValue("points", out value) || result.TryGetValue("score", out value)) && value != null && MatchRelay.Number(value, out mark)) { return true; }
            }
            catch (ArgumentException) { }
            mark = 0.0;
            return false;
        }

        private List<PortalPlace> PortalPlaces(PortalGame game, MatchRelay match)
        {
            List<PortalPlace> places = new List<PortalPlace>();
            foreach (PortalMember member in game.Players)
            {
                MatchMember relayed = match.Find(member.AvatarId);
                double mark = 0.0;
                // A member missing from the relay counts as having left. A member who left but
                // still has a readable result counts as marked and not as left.
                bool left = relayed == null || relayed.Left;
                bool marked = relayed != null && relayed.HasResult && PortalMark(relayed.Result, out mark);
                places.Add(new PortalPlace
                {
                    Member = member,
                    Left = left && !marked,
                    Marked = marked,
                    Tier = marked ? 2 : (left ? 0 : 1),
                    Mark = marked ? mark : 0.0
                });
            }
            foreach (PortalPlace place in places)
            {
                // A position is 1 plus the number of members strictly better, so ties share a
                // place. Marks of 10, 10 and 5 give positions 1, 1 and 3.
                place.Position = 1 + places.FindAll(other => other.Tier > place.Tier || (other.Tier == place.Tier && other.Mark > place.Mark)).Count;
            }
            places.Sort((a, b) =>
            {
                int order = a.Position.CompareTo(b.Position);
                // Members sharing a position are ordered by avatar id, so the order is stable.
                return order == 0 ? a.Member.AvatarId.CompareTo(b.Member.AvatarId) : order;
            });
            return places;
        }

        // A match that did not finish settles nothing; only a finished one
        // pays rewards and moves the ranking.
        private Dictionary<string, object> PortalSettle(PortalGame game, MatchRelay match)
        {
            // The reason is closed when there is no match and cancelled when the match did not
            // finish. A finished match uses its own reason, or result if it has none.
            Dictionary<string, object> settlement = PortalMap("reason",
                match != null ? (match.State == "Finished" ? (match.Reason ?? "result") : "cancelled") : "closed",
                "matchType", game.MatchType, "activity", game.Activity,
                "sport", match == null ? null : match.Sport.Name, "gameId", game.Id);
            if (match == null || match.State != "Finished") { return settlement; }
            List<PortalPlace> places = PortalPlaces(game, match);
            HashSet<int> teams = new HashSet<int>();
            // The number of distinct teams decides below whether a player behind someone counts as
            // a loss.
            foreach (PortalPlace place in places) { teams.Add(place.Member.Team); }
            // Ranking and number goods are enabled separately, each by the match type's membership
            // in its rule list.
            bool ranked = Array.IndexOf(portalRules.RankedMatchTypes, game.MatchType) >= 0;
            bool rewarded = Array.IndexOf(portalRules.NumberMatchTypes, game.MatchType) >= 0;
            List<object> ranking = new List<object>();
            // Awarding changes the database as it goes; a failure halfway
            // restores this checkpoint.
            string checkpoint = json.Serialize(database);
            DateTime now = DateTime.UtcNow;
            try
            {
                foreach (PortalPlace place in places)
                {
                    AccountRecord account = PortalAccount(place.Member.AccountId);
                    // Members whose account is gone, or whose account now has another avatar, get
                    // no row and no award.
                    if (account == null || account.Avatar == null || account.Avatar.Id != place.Member.AvatarId) { continue; }
                    int beaten = 0;
                    int ahead = 0;
                    foreach (PortalPlace rival in places)
                    {
                        // Only rivals on other teams count. Teammates never add to beaten or
                        // ahead.
                        if (rival.Member.Team == place.Member.Team) { continue; }
                        if (rival.Position > place.Position) { beaten++; }
                        else if (rival.Position < place.Position) { ahead++; }
                    }
                    Dictionary<string, object> row = PortalMap("avatarId", place.Member.AvatarId, "name", account.Avatar.Name, "team", place.Member.Team, "position", place.Position, "left", place.Left);
                    PlayerMatchRecord matchRecord = new PlayerMatchRecord { Activity = game.Activity, Sport = match.Sport.Name, MatchType = game.MatchType, Position = place.Position, Players = places.Count, Left = place.Left, RecordedUtc = now.ToString("o") };
                    // Players who left get no sport award, no health depletion and no goods, but
                    // their ranking points still move and their match is recorded.
                    if (!place.Left)
                    {
                        // Nobody ahead and someone beaten is a win, and nobody ahead with nobody
                        // beaten is a draw. Being behind someone is a loss only in a two-team
                        // match; otherwise the outcome is null and is recorded as finish.
                        string outcome = ahead == 0 ? (beaten > 0 ? "win" : "draw") : (teams.Count == 2 ? "loss" : null);
                        SportResultRecord result = new SportResultRecord { Sport = PortalSportName(game.Activity), Outcome = outcome };
                        AwardLocalSport(account, result);
                        DepleteActivityHealth(account, "sport", now);
                        matchRecord.Outcome = outcome ?? "finish";
                        matchRecord.Experience = result.RewardExperience;
                        matchRecord.Silver = result.RewardSilver;
                        // Each finisher of a rewarded match type gets number
                        // goods; a forfeit gets nothing.
                        string numberItem; OriginalItem item = null;
                        if (rewarded && portalRules.NumbersPerMatch > 0 && itemCatalog != null && portalRules.NumberItems.TryGetValue(game.Activity, out numberItem))
                        {
                            // A code the catalog rejects with an ArgumentException gives no item,
                            // and so no goods.
                            try { item = itemCatalog.GetByCode(numberItem); } catch (ArgumentException) { }
                        }
                        if (item != null)
                        {
                            EnsureInventory(account);
                            for (int number = 0; number < portalRules.NumbersPerMatch; number++)
                            {
                                // Each good takes the next id from the database counter and is
                                // bound.
                                account.Inventory.Goods.Add(new OwnedGood { Id = database.NextGoodId++, ItemId = item.id, Bound = true });
                            }
                            matchRecord.Numbers = portalRules.NumbersPerMatch;
                        }
                    }
                    if (account.Competition == null) { account.Competition = new PlayerCompetition(); }
                    if (ranked)
                    {
                        int before = PortalRankingPoints(account, game.Activity);
                        // The sum is worked in long and clamped to 0 through 1000000000. For
                        // example, 100 points with 2 beaten at 15 and 1 ahead at 10 becomes 120.
                        int after = (int)Math.Max(0L, Math.Min(1000000000L, before + (long)beaten * portalRules.PointsPerOpponentBeaten - (long)ahead * portalRules.PointsPerOpponentAhead));
                        account.Competition.RankingPoints[game.Activity] = after;
                        matchRecord.PointsChange = after - before;
                    }
                    account.Competition.Matches.Add(matchRecord);
                    // The oldest records are removed first until no more than ClassifiedsPerSeller
                    // remain.
                    while (account.Competition.Matches.Count > ClassifiedsPerSeller) { account.Competition.Matches.RemoveAt(0); }
                    row["outcome"] = matchRecord.Outcome;
                    row["experience"] = matchRecord.Experience;
                    row["silver"] = matchRecord.Silver;
                    row["numbers"] = matchRecord.Numbers;
                    row["pointsChange"] = matchRecord.PointsChange;
                    // Read after the update, so the row shows the new total.
                    row["rankingPoints"] = PortalRankingPoints(account, game.Activity);
                    row["sportLevel"] = ActivityLevel(account, game.Activity);
                    ranking.Add(row);
                }
                Save();
            }
            catch (Exception error)
            {
                // Only these exception types restore the checkpoint; any other propagates with the
                // partial changes left in place.
                if (!(error is IOException) && !(error is ArgumentException) && !(error is InvalidOperationException) && !(error is UnauthorizedAccessException) && !(error is OverflowException)) { throw; }
                database = json.Deserialize<AccountDatabase>(checkpoint);
                // A rolled-back settlement reports unsaved and carries no ranking.
                settlement["reason"] = "unsaved";
                return settlement;
            }
            settlement["ranking"] = ranking;
            return settlement;
        }

        // Lists every avatar that played a ranked match of the activity, by
        // ranking points: the top rows plus the viewer's own. City games
        // keep no ranking.
        private void PortalRankingSection(AccountRecord account, string activity, List<object> sections)
        {
            if (activity == "City") { return; }
            List<KeyValuePair<AccountRecord, int>> entrants = new List<KeyValuePair<AccountRecord, int>>();
            foreach (AccountRecord candidate in database.Accounts)
            {
                if (candidate == null || candidate.Avatar == null || candidate.Competition == null) { continue; }
                List<PlayerMatchRecord> played = candidate.Competition.Matches;
                // An account qualifies through any recorded match of a ranked type in this
                // activity, read from its kept match history.
                if (played.Exists(match => match.Activity == activity && Array.IndexOf(portalRules.RankedMatchTypes, match.MatchType) >= 0))
                {
                    entrants.Add(new KeyValuePair<AccountRecord, int>(candidate, PortalRankingPoints(candidate, activity)));
                }
            }
            if (entrants.Count == 0) { return; }
            // Sorted by points, highest first; equal points are ordered by avatar name, compared
            // ordinally.
            entrants.Sort((left, right) =>
            {
                int balance = right.Value.CompareTo(left.Value);
                return balance != 0 ? balance : string.CompareOrdinal(left.Key.Avatar.Name, right.Key.Avatar.Name);
            });
            List<object> rows = new List<object>();
            for (int index = 0; index < entrants.Count; index++)
            {
                KeyValuePair<AccountRecord, int> entrant = entrants[index];
                bool own = entrant.Key == account;
                // The top OverviewRankingRows places are listed, plus the viewer's own row at its
                // true place even when it falls lower.
                if (index < OverviewRankingRows || own)
                {
                    rows.Add(OverviewRow(own, (index + 1).ToString(CultureInfo.InvariantCulture), entrant.Key.Avatar.Name, ActivityLevel(entrant.Key, activity).ToString(CultureInfo.InvariantCulture), entrant.Value.ToString(CultureInfo.InvariantCulture)));
                }
            }
            // The widths and headings pair up, one per column, in the order the row values are
            // passed.
            sections.Add(OverviewSection("Competition ranking", rows, new[] { 3, 13, 5, 7 }, new[] { "#", "Name", "Level", "Points" }));
        }

        private PortalSeat PortalSeatOfAvatar(int avatar)
        {
            // Returns the first matching seat, or null. Enter keeps at most one seat per avatar.
            foreach (PortalSeat seat in portalSeats.Values)
            {
                if (seat.AvatarId == avatar) { return seat; }
            }
            return null;
        }

        private PortalSearch PortalSearchOf(int avatar)
        {
            // Returns the first search listing the avatar, or null.
            return portalSearches.Find(value => value.Members.Contains(avatar));
        }

        private bool PortalSearching(int avatar) { return PortalSearchOf(avatar) != null; }

        // Everyone queueing for the same kind of game, whoever leads it.
        private int PortalWaiting(PortalSearch like)
        {
            int count = 0;
            foreach (PortalSearch search in portalSearches)
            {
                // The total includes the members of the search passed in.
                if (search.Activity == like.Activity && search.Kind == like.Kind) { count += search.Members.Count; }
            }
            return count;
        }

        private void PortalTellWaiting(string activity, string kind)
        {
            foreach (PortalSearch search in portalSearches)
            {
                if (search.Activity != activity || search.Kind != kind) { continue; }
                foreach (int member in search.Members)
                {
                    // Every member of every matching search is told the same total.
                    PortalTell(PortalSeatOfAvatar(member), "searchInfo", "players", PortalWaiting(search));
                }
            }
        }

        // When the leader leaves, the whole search ends; `gone` tells the
        // other members it was aborted rather than cancelled. Any other
        // member just leaves the search.
        private void PortalLeaveSearch(int avatar, bool gone)
        {
            PortalSearch mine = PortalSearchOf(avatar);
            if (mine == null) { return; }
            if (mine.Leader == avatar)
            {
                // The leader's search is removed whole, and the other members are notified.
                portalSearches.Remove(mine);
                foreach (int member in mine.Members)
                {
                    if (member != avatar) { PortalTell(PortalSeatOfAvatar(member), gone ? "searchAbort" : "searchCancel"); }
                }
            }
            else { mine.Members.Remove(avatar); }
            // The remaining searchers of that activity and kind are told the new count.
            PortalTellWaiting(mine.Activity, mine.Kind);
        }

        // Two searches can be matched when each side's level falls in the
        // other's level range.
        private static bool PortalMatches(PortalSearch a, PortalSearch b)
        {
            // The check is symmetric. A at level 5 with range 3 to 8, and B at level 7 with range
            // 6 to 10, do not match, because 5 lies outside 6 to 10.
            return a.Level >= b.Low && a.Level <= b.High && b.Level >= a.Low && b.Level <= a.High;
        }
    }
}
