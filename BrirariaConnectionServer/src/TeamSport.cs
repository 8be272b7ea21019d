/*
 * Acts as the server-side referee for one football or basketball match, relaying and correcting
 * the clients' events. Before the match starts, Fill sets default options and gives each member a
 * place, and it gives every empty place to a computer player run by a member's machine. Check
 * rejects malformed or out-of-turn events. Published then updates the shared Play state, rewrites
 * kick-offs and queues ball requests. Update settles the queued requests on each tick, and the
 * winner is decided from the server's own score when the end is reported or a player exits.
 */
using System;
using System.Collections.Generic;

namespace MideNix
{
    public sealed class TeamSport : MatchSport
    {
        /// <summary>
        /// Per-match state, created on first use by Of. Score is indexed by team number 1 or 2, so
        /// index 0 is never written. PeriodTeam is the team that takes the kick-off after the next
        /// period break, and ScoringTeam is the team that scored last, or 0 since the last
        /// kick-off.
        /// </summary>
        private sealed class Play
        {
            public int[] Score = new int[3];
            public int ScoringTeam;
            public int PeriodTeam = 1;
            public int KickOffs;
            public int Reported;
            public bool Over;
            public List<Ask> Asks = new List<Ask>();
        }

        /// <summary>
        /// One pending ball request, kept until Update settles it: the request map as sent, its
        /// requested date, the ghost asking, whether it is a move, and the referee name it came
        /// from.
        /// </summary>
        private sealed class Ask
        {
            public IDictionary<string, object> Info;
            public double Date;
            public int Ghost;
            public bool Move;
            public object Referee;
        }

        /// <summary>
        /// Update settles a request up to this many milliseconds before its requested date; the
        /// same value is also one of the period lengths CheckOptions accepts.
        /// </summary>
        public const int LeadMs = 300;
        /// <summary>
        /// A computer player's id is this base plus its place, so the computer in place 5 has id
        /// 1000005.
        /// </summary>
        public const int ComputerIdBase = 1000000;
        public const int MoveAction = 9;              // ACTION_TYPE_MOVE_TO, the move command

        private readonly bool football;
        private readonly bool keeper;
        private readonly int gameType;
        private readonly int perTeam;

        /// <summary>
        /// The match holds at most two full teams of members, so perTeam 3 gives at most 6 members;
        /// computers fill the remaining places.
        /// </summary>
        public TeamSport(string name, bool football, int gameType, int perTeam, bool keeper)
        {
            Name = name;
            Activity = football ? "Soccer" : "Basket";
            MinMembers = 2;
            MaxMembers = perTeam * 2;
            Teams = 2;
            StartDelayMs = 4000;
            MaxDurationMs = 2 * 3600 * 1000L;         // two hours is the most one takes
            Rate = 240.0;
            Burst = 480.0;
            OnLeave = "replace";
            RestartOnReplace = true;
            this.football = football;
            this.gameType = gameType;
            this.perTeam = perTeam;
            this.keeper = keeper;
        }

        /// <summary>
        /// All per-match state lives in match.SportState, so every method reaches the same Play
        /// through this call, whatever the order in which they run.
        /// </summary>
        private Play Of(MatchRelay match)
        {
            var play = match.SportState as Play;
            if (play == null)
            {
                play = new Play();
                match.SportState = play;
            }
            return play;
        }

        private static object Get(IDictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Booleans are refused before MatchRelay.Number is called, and an ArgumentException from
        /// it counts as not a number rather than failing the caller.
        /// </summary>
        private static bool Num(object value, out double number)
        {
            number = 0;
            if (value == null || value is bool) { return false; }
            try { return MatchRelay.Number(value, out number); }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Accepts only integral values within [low, high]; 3.5, or 7 when high is 6, leaves number
        /// at 0 and returns false.
        /// </summary>
        private static bool Whole(object value, double low, double high, out int number)
        {
            double n;
            number = 0;
            if (!Num(value, out n) || n != Math.Floor(n) || n < low || n > high) { return false; }
            number = (int)n;
            return true;
        }

        /// <summary>
        /// The value must be a whole number from 0 to 100000 that appears in the allowed list.
        /// </summary>
        private static bool OneOf(object value, params int[] allowed)
        {
            int n;
            return Whole(value, 0, 100000, out n) && Array.IndexOf(allowed, n) >= 0;
        }

        private string Period { get { return football ? "periodDuration" : "quarterDuration"; } }

        /// <summary>
        /// Returns null to accept the options, or a message naming the first bad key; a null map is
        /// accepted, and any key beyond the period, aiLevel and fastWinnerDecision is refused.
        /// </summary>
        public override string CheckOptions(Dictionary<string, object> options)
        {
            if (options == null) { return null; }
            bool ok;
            foreach (var item in options)
            {
                if (item.Key == Period)
                {
                    ok = football ? OneOf(item.Value, 180, LeadMs, 600) : OneOf(item.Value, 60, 90, 120, LeadMs, 600);
                }
                else if (item.Key == "aiLevel") { ok = OneOf(item.Value, 0, 1, 2); }
                else if (item.Key == "fastWinnerDecision") { ok = OneOf(item.Value, 0, 1); }
                else { return "This sport has no option " + item.Key + "."; }
                if (!ok) { return "The option " + item.Key + " has a value this sport does not offer."; }
            }
            return null;
        }

        public override void Fill(MatchRelay match)
        {
            // Only options the members left unset get defaults, while gameType, nbrPlayer and the
            // football flags are always overwritten.
            var options = match.Options;
            if (!options.ContainsKey(Period)) { options[Period] = football ? 180 : 90; }
            if (!options.ContainsKey("aiLevel")) { options["aiLevel"] = 0; }
            if (!options.ContainsKey("fastWinnerDecision")) { options["fastWinnerDecision"] = 0; }
            options["gameType"] = gameType;
            // Counts both teams including goalkeepers: perTeam 3 with keeper set gives 2 × (3 + 1)
            // = 8.
            options["nbrPlayer"] = 2 * (perTeam + (keeper ? 1 : 0));
            if (football)
            {
                options["useGoalKeeper"] = keeper ? 1 : 0;
                options["isTeamManagerMode"] = 0;
            }

            // A member keeps the place it came to.
            var placed = new Dictionary<int, MatchMember>();
            // Members whose place is out of range, or already taken by an earlier member in list
            // order, are collected here and given a free place afterwards.
            var unplaced = new List<MatchMember>();
            foreach (var member in match.Members)
            {
                if (!member.Left)
                {
                    if (member.Place >= 0 && member.Place < 2 * perTeam && !placed.ContainsKey(member.Place))
                    {
                        placed[member.Place] = member;
                        // Even places are team 0 and odd places team 1.
                        member.Team = member.Place % 2;
                    }
                    else { unplaced.Add(member); }
                }
            }
            // The first search looks for a free place of the same parity as the member's current
            // Team, and the second takes any free place.
            foreach (var member in unplaced)
            {
                int free = -1;
                for (int i = 0; i < 2 * perTeam && free < 0; i++)
                {
                    if (!placed.ContainsKey(i) && i % 2 == member.Team) { free = i; }     // same team if it can
                }
                for (int i = 0; i < 2 * perTeam && free < 0; i++)
                {
                    if (!placed.ContainsKey(i)) { free = i; }
                }
                member.Place = free;
                member.Team = free % 2;
                placed[free] = member;
            }

            match.Computers.Clear();
            var places = new List<int>();
            for (int i = 0; i < 2 * perTeam; i++) { places.Add(i); }
            // With keeper set, places 20 and 21 are also filled; no member can hold them, because
            // members are only placed below 2 × perTeam, so computers always take them.
            if (keeper) { places.Add(20); places.Add(21); }
            foreach (int place in places)
            {
                if (!placed.ContainsKey(place))
                {   // A computer in the empty place: it is run by the first member of its team,
                    // or by the first member of all if its team is empty.
                    MatchMember owner = null, any = null;
                    foreach (var member in match.Members)
                    {
                        if (!member.Left)
                        {
                            if (any == null || member.Place < any.Place) { any = member; }
                            if (member.Team == place % 2 && (owner == null || member.Place < owner.Place)) { owner = member; }
                        }
                    }
                    // The manager is the lowest-placed member still present on that place's team,
                    // or the lowest-placed member overall when that team has none.
                    match.Computers.Add(new MatchComputer { id = ComputerIdBase + place, place = place, team = place % 2, manager = (owner ?? any).Id });
                }
            }
        }

        /// <summary>
        /// Returns the id of whoever holds the place, a present member before a computer, or 0 when
        /// nobody does.
        /// </summary>
        private static int At(MatchRelay match, int place)
        {
            foreach (var member in match.Members)
            {
                if (!member.Left && member.Place == place) { return member.Id; }
            }
            foreach (var computer in match.Computers)
            {
                if (computer.place == place) { return computer.id; }
            }
            return 0;
        }

        public override object StartExtra(MatchRelay match)
        {
            // With PeriodTeam 1 this is the holder of place 0; basketball sends nothing.
            return football ? (object)At(match, Of(match).PeriodTeam - 1) : null;   // the first taker
        }

        /// <summary>
        /// A member controls its own id and the ids of the computers it manages.
        /// </summary>
        private static bool Masters(MatchRelay match, MatchMember member, int id)
        {
            return id == member.Id || match.Computers.Exists(delegate(MatchComputer value) { return value.id == id && value.manager == member.Id; });
        }

        /// <summary>
        /// Accepts 1 to most characters, each of them an ASCII letter, digit or underscore.
        /// </summary>
        private static bool Word(object value, int most)
        {
            string text = value as string;
            if (text == null || text.Length < 1 || text.Length > most) { return false; }
            foreach (char letter in text)
            {
                if (!((letter >= 'A' && letter <= 'Z') || (letter >= 'a' && letter <= 'z') || (letter >= '0' && letter <= '9') || letter == '_')) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Returns null to let the event through, or the reason it is refused. G is a ghost event
        /// from its master, R a referee event, and Q a referee event that asks the service to
        /// settle something. When a score passes, Check also records it in the member's state.
        /// </summary>
        public override string Check(MatchRelay match, MatchMember member, Dictionary<string, double> state, string name, object values, long now)
        {
            // Result and status messages are not checked here.
            if (name == "@result" || name == "@status") { return null; }
            if (name != "G" && name != "R" && name != "Q") { return "That message is not one of a team sport's."; }
            var body = values as IDictionary<string, object>;
            if (body == null) { return "A team sport's event carries its parts by name."; }
            foreach (var key in body.Keys)
            {
                // The i part, the ghost's id, is allowed on G events only.
                if (key != "n" && key != "s" && key != "d" && key != "p" && !(key == "i" && name == "G"))
                {
                    return "A team sport's event has an unknown part.";
                }
            }
            object part = Get(body, "p");
            var data = part as IDictionary<string, object>;
            // n may be up to 56 characters and s and d up to 40; p is optional, but when present
            // it must be a map of at most 48 entries.
            if (!Word(Get(body, "n"), 56) || !Word(Get(body, "s"), 40) || !Word(Get(body, "d"), 40)
                || (part != null && data == null) || (data != null && data.Count > 48))
            {
                return "A team sport's event is incomplete.";
            }
            string named = (string)body["n"], from = (string)body["s"], by = (string)body["d"];
            var play = Of(match);
            if (name == "G")
            {
                int id;
                // For example, s must be master_x when d is x.
                if (!named.StartsWith("OnGhost", StringComparison.Ordinal) || from != ("master_" + by))
                {
                    return "A master's event goes from a master to its own ghost.";
                }
                return Whole(Get(body, "i"), 1, 2e9, out id) && Masters(match, member, id) ? null : "That player is not run by this member's machine.";
            }
            if (!named.StartsWith("OnReferee", StringComparison.Ordinal) || from != by)
            {
                return "A referee's event goes from the referee to itself.";
            }
            if (named == "OnRefereeChooseBestGhostToTransmitBall" || named == "OnRefereeBadEvent")
            {
                return "That event is the service's to send.";
            }
            // Exactly the asking events must arrive as Q, and every other referee event as R.
            bool ask = named == "OnRefereeStartTransmition" || (football && named == "OnRefereeStartKickOff");
            if (ask != (name == "Q")) { return ask ? "That event is asked of the service." : "That event is not asked of the service."; }
            if (named == "OnRefereeStartTransmition")
            {
                var info = Get(data, "_requestingTransmitBallInfo") as IDictionary<string, object>;
                double requestedDate, another;
                int ghostId;
                // The requested date must lie from 5 s before now to 60 s after it; with now at
                // 100000 that is 95000 to 160000.
                if (info == null || info.Count > 48 || !Num(Get(info, "_dateToTransmitBall"), out requestedDate)
                    || requestedDate < now - 5000 || requestedDate > now + 60000)
                {
                    return "A request for the ball is incomplete or outside its bounds.";
                }
                if (!Whole(Get(info, "_ghostId"), 1, 2e9, out ghostId) || !Masters(match, member, ghostId)) { return "That player is not run by this member's machine."; }
                // Every entry of the request must be a boolean or a number, so nothing else is
                // queued.
                foreach (var entry in info)
                {
                    if (!(entry.Value is bool) && !Num(entry.Value, out another)) { return "A request for the ball carries numbers only."; }
                }
                return null;
            }
            if (football && named == "OnRefereeStartKickOff")
            {
                int index;
                // The kick-off's team is not checked here, because Published overwrites it.
                return Whole(Get(data, "_kickOffIndex"), 0, 100000, out index) && Get(data, "_kickOffComesFromPeriodBreak") is bool ? null : "A kick-off is incomplete.";
            }
            if (named == (football ? "OnRefereeStartScoring" : "OnRefereeUpdateScore"))
            {
                int scored, total;
                double claimed;
                if (!match.Ran) { return "The match has not started."; }
                if (!Whole(Get(data, "_scoringTeamId"), 1, 2, out scored) || !Whole(Get(data, "_newScore"), 1, 100000, out total))
                {
                    return "A score is incomplete.";
                }
                // The accepted total is the highest of the server's score and this member's last
                // accepted claim. Football must add exactly 1, and basketball 1 to 3, so from 4
                // the next total may be 5, 6 or 7.
                state.TryGetValue("score" + scored, out claimed);
                int already = Math.Max(play.Score[scored], (int)claimed);
                if (total <= already || total > already + (football ? 1 : 3)) { return "A score does not follow the one before it."; }
                state["score" + scored] = total;
            }
            if (named == "OnRefereeEndMatch")
            {
                int won;
                if (!match.Ran) { return "The match has not started."; }
                // The reported winner may be 0, 1 or 2, but Decide uses the server's own score
                // instead.
                if (!Whole(Get(data, "_winningTeamId"), 0, 2, out won)) { return "The end of the match is incomplete."; }
            }
            return null;
        }

        /// <summary>
        /// Reads the parts with direct casts and indexers, relying on the shapes Check requires for
        /// these event names.
        /// </summary>
        public override void Published(MatchRelay match, MatchMember member, string name, object values, long now)
        {
            if (name != "R" && name != "Q") { return; }
            var e = (IDictionary<string, object>)values;
            var play = Of(match);
            string named = (string)e["n"];
            var data = Get(e, "p") as IDictionary<string, object>;
            if (named == "OnRefereeStartTransmition")
            {
                var info = (IDictionary<string, object>)data["_requestingTransmitBallInfo"];
                // Each request is queued rather than answered, so Update can compare requests
                // arriving close together.
                double requestedDate; Num(info["_dateToTransmitBall"], out requestedDate);
                int ghost; Whole(info["_ghostId"], 1, 2e9, out ghost);
                int action;
                bool move = Whole(Get(info, "_actionType"), 0, 100, out action) && action == MoveAction;
                play.Asks.Add(new Ask { Info = info, Date = requestedDate, Ghost = ghost, Move = move, Referee = e["s"] });
            }
            else if (football && named == "OnRefereeStartKickOff")
            {   // After a period break the kick-off goes to the other team, after a goal to the
                // team that did not score.
                bool fromPeriodBreak = (bool)data["_kickOffComesFromPeriodBreak"];
                int kick;
                // The first kick-off goes to PeriodTeam, which starts at 1. Each period break
                // flips it, and after a goal the team that did not score kicks: if team 2 scored,
                // team 1 kicks.
                if (play.KickOffs == 0) { kick = play.PeriodTeam; }
                else if (fromPeriodBreak) { play.PeriodTeam = 3 - play.PeriodTeam; kick = play.PeriodTeam; }
                else { kick = play.ScoringTeam > 0 ? 3 - play.ScoringTeam : play.PeriodTeam; }
                play.KickOffs++;
                play.ScoringTeam = 0;
                // The relayed event copies p, so the client's map is left unchanged apart from the
                // team the server chose.
                var changed = new Dictionary<string, object>(data, StringComparer.Ordinal);
                changed["_kickOffTeamId"] = kick;
                match.Send("R", new Dictionary<string, object>
                {
                    { "n", named }, { "s", e["s"] }, { "d", e["d"] }, { "p", changed }
                }, now);
            }
            else if (named == (football ? "OnRefereeStartScoring" : "OnRefereeUpdateScore"))
            {
                int team, total;
                Whole(data["_scoringTeamId"], 1, 2, out team);
                Whole(data["_newScore"], 1, 100000, out total);
                // The score stored here is the one Check already accepted as one step beyond the
                // previous score.
                play.Score[team] = total;
                play.ScoringTeam = team;
            }
            else if (named == "OnRefereeEndMatch" && !play.Over)
            {
                int won; Whole(data["_winningTeamId"], 0, 2, out won);
                play.Reported = won; play.Over = true;
                // The winner comes from the stored scores, with a tie giving 0; the Over flag
                // means a second end event is ignored.
                Decide(match, play, play.Score[1] > play.Score[2] ? 1 : play.Score[2] > play.Score[1] ? 2 : 0, false);
            }
        }

        /// <summary>
        /// On each tick, once the earliest queued request is due, the service grants it and answers
        /// every other queued request, then empties the queue.
        /// </summary>
        public override void Update(MatchRelay match, long now)
        {
            var play = Of(match);
            if (play.Asks.Count == 0) { return; }
            Ask pick = play.Asks[0];
            foreach (var ask in play.Asks) { if (ask.Date < pick.Date) { pick = ask; } }   // the soonest
            // A request dated 10000 is granted from now 9700 onward.
            if (now < pick.Date - LeadMs) { return; }
            object referee = pick.Referee;
            match.Send("R", new Dictionary<string, object>
            {
                { "n", "OnRefereeChooseBestGhostToTransmitBall" }, { "s", referee }, { "d", referee },
                { "p", new Dictionary<string, object> { { "_choosenTransmitBallInfo", pick.Info }, { "_dateOfChoosen", now } } }
            }, now);
            foreach (var ask in play.Asks)
            {   // The other asks are cancelled, unless they are a move or for the chosen ghost.
                // Moves and further requests from the chosen ghost get no cancel, but they are
                // still dropped by the Clear below.
                if (ask != pick && !ask.Move && ask.Ghost != pick.Ghost)
                {
                    match.Send("R", new Dictionary<string, object>
                    {
                        { "n", "OnRefereeCancelTransmitBall" }, { "s", referee }, { "d", referee },
                        { "p", new Dictionary<string, object> { { "avatarId", ask.Ghost } } }
                    }, now);
                }
            }
            // Clearing the queue means every request is answered once: it is either granted,
            // cancelled or dropped.
            play.Asks.Clear();
        }

        /// <summary>
        /// Reports every member, including those who left, with teams shown as 1 and 2. Winners get
        /// rank 1 and losers rank 2, and when winner is 0 everyone gets rank 1.
        /// </summary>
        private void Decide(MatchRelay match, Play play, int winner, bool forfeit)
        {
            var ranking = new List<object>();
            foreach (var member in match.Members)
            {
                ranking.Add(new Dictionary<string, object> { { "id", member.Id }, { "team", member.Team + 1 }, { "left", member.Left }, { "rank", winner == 0 ? 1 : (member.Team + 1 == winner ? 1 : 2) } });
            }
            match.Decide(new Dictionary<string, object>
            {
                { "sport", Name },
                { "score", new object[] { play.Score[1], play.Score[2] } },
                { "winningTeam", winner }, { "forfeit", forfeit },
                { "reportedWinningTeam", play.Reported },
                { "ranking", ranking.ToArray() }
            });
        }

        public override bool Finished(MatchRelay match) { return Of(match).Over; }

        public override void Ended(MatchRelay match, string reason, long now)
        {
            var play = Of(match);
            // Only a player exit before a decided end settles the match here.
            if (play.Over || reason != "playerExit") { return; }
            int winner = 0;
            foreach (var member in match.Members)
            {   // The team of the last member who left loses.
                // Members whose id matches a computer's id are skipped. The last such member in
                // Members order sets the losing team, so its opponent wins by forfeit, and with no
                // leaver the result is a draw.
                if (member.Left && !match.Computers.Exists(delegate(MatchComputer value) { return value.id == member.Id; }))
                {
                    winner = member.Team + 1;
                }
            }
            play.Over = true;
            Decide(match, play, winner == 0 ? 0 : 3 - winner, true);
        }
    }
}
