/*
 * Referees a two-team tennis match run through a MatchRelay. Check validates each incoming message
 * (tricks, avatar events, referee requests) against declared parameter tables, and Published then
 * acts on the accepted ones. Per-match state lives in a Play object kept in the relay's
 * SportState, created on first use by Of. Strokes are acknowledged or refused depending on which
 * team struck last, while referee requests are numbered by Play.Serial and gated by a phase so
 * each decision is relayed once. Resolved points feed Point, which advances games and sets, and
 * Conclude records the result when a team wins or a player's exit ends the match.
 */
using System;
using System.Collections.Generic;

namespace MideNix {

    public sealed class TennisSport : MatchSport {
        public const int Miss = 1;

        /// <summary>
        /// Fits treats any kind other than B and N as V; in every table these markers sit at odd
        /// positions, after the name they describe.
        /// </summary>
        private const string V = "V", N = "N", B = "B";

        /// <summary>
        /// Read only by the constructor, where it fixes the member count at exactly four or exactly
        /// two.
        /// </summary>
        private readonly bool doubles;

        /// <summary>
        /// Per-match referee state; team indices 0 and 1 index every array.
        /// </summary>
        private sealed class Play {
            /// <summary>
            /// Number of referee decisions relayed so far; Published acts on a request only when
            /// its k equals this.
            /// </summary>
            public int Serial;
            /// <summary>
            /// Avatar id of the last accepted stroke; reset to 0 after each decision, which no real
            /// avatar matches because Check requires ids from 1.
            /// </summary>
            public int LastStriker;
            public string Reason;

            /// <summary>
            /// Once set, Published and Left ignore everything and Finished reports true.
            /// </summary>
            public bool Over;
            /// <summary>
            /// True while the current game is a tie-break, which needs 7 points instead of 4.
            /// </summary>
            public bool TieBreak;

            public int Winner = -1;
            /// <summary>
            /// Team of the last accepted stroke; -1 after each decision, so the next stroke from
            /// either team is accepted.
            /// </summary>
            public int LastTeam = -1;
            /// <summary>
            /// Rally, Service or Either; it decides which referee request may be acted on next.
            /// Starting in Rally means a NewServiceStart is ignored until a point is resolved or
            /// timed out.
            /// </summary>
            public string Phase = "Rally";
            /// <summary>
            /// Raw point counts in the current game, not tennis calls; both reset to 0 when a game
            /// ends.
            /// </summary>
            public int[] Points = new int[2];
            public int[] Sets = new int[2];
            /// <summary>
            /// One games pair per set, the last being the set in play; Point appends a pair after
            /// each set that does not end the match.
            /// </summary>
            public List<int[]> Games = new List<int[]> { new int[2] };
        }

        public TennisSport(string name, bool doubles) {
            Name = name;
            Activity = "Tennis";
            this.doubles = doubles;
            MinMembers = doubles ? 4 : 2;
            MaxMembers = doubles ? 4 : 2;
            Teams = 2;

            // Between the match's being ready and its having begun (5.5 s), and two hours
            // for the play.
            StartDelayMs = 5500;
            MaxDurationMs = 2 * 60 * 60 * 1000L;

            Rate = 120;
            Burst = 240;
            OnLeave = "replace";
        }

        /// <summary>
        /// Lazily attaches the Play to the match so every method shares one state object; anything
        /// else found in SportState is replaced by a fresh Play.
        /// </summary>
        private Play Of(MatchRelay match) {
            Play play = match.SportState as Play;
            if (play == null) {
                play = new Play();
                match.SportState = play;
            }
            return play;
        }

        // A number the match was opened with, or the default when it has none.
        private static int Option(MatchRelay match, string key, int otherwise) {
            object value;
            double number;
            // A missing, null or non-numeric value falls back to the default; a number is
            // truncated by the int cast.
            return match.Options.TryGetValue(key, out value) && value is object
                   && MatchRelay.Number(value, out number)
                ? (int) number : otherwise;
        }

        private static bool TieBreakOn(MatchRelay match) {
            object value;
            // The tie-break is on unless the option is exactly the string "no"; a missing option
            // or any other value keeps it on.
            return !match.Options.TryGetValue("tieBreak", out value) || (value as string) != "no";
        }

        /// <summary>
        /// Returns the first error found, or null to accept; a null dictionary is accepted and any
        /// unknown key is refused.
        /// </summary>
        public override string CheckOptions(Dictionary<string, object> options) {
            if (options == null) return null;
            foreach (KeyValuePair<string, object> pair in options) {
                string text = pair.Value as string;
                switch (pair.Key) {
                    case "groundType":
                        if (text != "Synthetic" && text != "Clay" && text != "Grass")
                            return "That ground is not one of tennis.";
                        break;
                    case "games":        // the games that win a set
                        double g;
                        // Only exactly 1, 3 or 6 passes, so a fractional value such as 3.5 fails.
                        if (pair.Value == null || !MatchRelay.Number(pair.Value, out g)
                            || (g != 1 && g != 3 && g != 6))
                            return "A tennis match is played in games of 1, 3 or 6.";
                        break;
                    case "sets":         // the sets that win the match
                        double s;
                        if (pair.Value == null || !MatchRelay.Number(pair.Value, out s)
                            || (s != 1 && s != 2 && s != 3))
                            return "A tennis match is won in 1, 2 or 3 sets.";
                        break;
                    case "tieBreak":
                        if (text != "yes" && text != "no")
                            return "The tie-break is yes or no.";
                        break;
                    default:
                        return "Tennis has no such option.";
                }
            }
            return null;
        }

        /// <summary>
        /// The lowest Place among members still present serves; on equal places the earlier one in
        /// Members wins because the comparison is strict, and 0 is sent when everyone has left.
        /// </summary>
        public override object StartExtra(MatchRelay match) {
            // who serves first: the remaining player placed first.
            MatchMember server = null;
            foreach (MatchMember member in match.Members)
                if (!member.Left && (server == null || member.Place < server.Place))
                    server = member;

            return new Dictionary<string, object> { { "server", server == null ? 0 : server.Id } };
        }

        /// <summary>
        /// Looks at human members before computer players; -1 means the id belongs to neither,
        /// which Check uses to reject foreign ids.
        /// </summary>
        private static int TeamOf(MatchRelay match, int id) {
            MatchMember seat = match.Find(id);
            if (seat != null) return seat.Team;
            foreach (MatchComputer computer in match.Computers)
                if (computer.id == id) return computer.team;
            return -1;
        }

        private static bool Masters(MatchRelay match, MatchMember member, int id) {
            if (id == member.Id) return true;
            foreach (MatchComputer computer in match.Computers)
                if (computer.id == id && computer.manager == member.Id) return true;
            return false;
        }

        // A referee message: its name and its parameters by name.
        private static Dictionary<string, object> Referee(string name, params object[] pairs) {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);
            // Arguments alternate key then value; a trailing unpaired item is dropped, a repeated
            // key keeps its last value, and a non-string key throws at the cast.
            for (int i = 0; i + 1 < pairs.Length; i += 2) values[(string) pairs[i]] = pairs[i + 1];
            return new Dictionary<string, object> { { "n", name }, { "p", values } };
        }

        // The events an avatar may send, and the name and kind of each parameter: V a list of
        // three numbers, N a number, B a truth value.
        private static readonly string[] stroke =
        {
            "_targetInsidePos", V,
            "_ballHitPos", V, "_strokeType", N, "_strokeEffect", N, "_strokeCharge", N,
            "_strokeAxis", N, "_strokeDirection", N, "_adjustZone", N, "_targetCenter", V,
            "_targetSize", N, "_targetSizeRatio", N, "_strikeHitPowerValue", N, "_effectStrength", N,
            "_strokeBallId", N, "_lobbedBadHit", B, "_lobTimeScale", N, "_noLet", B
        };

        /// <summary>
        /// Stroke events put their own leading parameters before the shared stroke list.
        /// OnGhostStartExchange declares nothing, so any parameter it carries is refused.
        /// </summary>
        private static readonly Dictionary<string, string[]> avatarEvents = new Dictionary<string, string[]>(StringComparer.Ordinal) {
            { "OnGhostServe", new[] { "pos", V } },
            { "OnGhostReceive", new[] { "pos", V } },
            { "OnGhostMove", new[] { "_controllerDirection", N, "pos", V, "_controllerRunState", N } },
            { "OnGhostStartExchange", new string[0] },
            { "OnGhostStartServing", Join(new[] { "syncedStrikeDate", N, "_hitBallDelay", N }, stroke) },
            { "OnGhostAdjust", Join(new[] { "syncedStrikeDateOnTraj", N, "adjustDuration", N, "adjustValue", N, "_adjustmentTarget", V }, stroke) }
        };

        private static string[] Join(string[] a, string[] b) {
            List<string> list = new List<string>(a);
            list.AddRange(b);
            return list.ToArray();
        }

        // Whether a value is of its declared kind: a truth value, a number of at most 1e9, or
        // a list of three numbers of at most 1e6 each.
        private static bool Fits(object value, string kind) {
            // A truth value is never accepted as a number, here or among list items.
            if (kind == B) return value is bool;
            if (kind == N) {
                double number;
                return value != null && !(value is bool) && MatchRelay.Number(value, out number)
                       && Math.Abs(number) <= 1e9;
            }
            // Strings and dictionaries are refused as lists even though they are enumerable.
            string text = value as string;
            System.Collections.IEnumerable list = value as System.Collections.IEnumerable;
            if (text != null || list == null || value is IDictionary<string, object>) return false;
            // Counting runs through the whole list, so four valid numbers fail only at the final
            // comparison.
            int count = 0;
            foreach (object item in list) {
                double number;
                if (item == null || item is bool || !MatchRelay.Number(item, out number)
                    || Math.Abs(number) > 1e6)
                    return false;
                count++;
            }
            return count == 3;
        }

        // Every parameter an event carries must be one it declares, as the kind it declares it,
        // and every one it requires must be there.
        private static string Shape(IDictionary<string, object> parameters, string[] declared, string name, params string[] required) {
            // Null parameters pass the declared check but fail on any required key.
            if (parameters != null)
                foreach (KeyValuePair<string, object> pair in parameters) {
                    int at = Array.IndexOf(declared, pair.Key);
                    while (at >= 0 && at % 2 == 1) at = Array.IndexOf(declared, pair.Key, at + 1);
                    if (at < 0) return "A tennis event (" + name + ") has a parameter it does not declare.";
                    if (!Fits(pair.Value, declared[at + 1]))
                        return "A tennis event (" + name + ") has a parameter of the wrong kind or outside its bounds.";
                }
            foreach (string key in required)
                if (parameters == null || !parameters.ContainsKey(key))
                    return "A tennis event (" + name + ") lacks a parameter.";
            return null;
        }

        // A whole number in its declared range.
        private static bool Whole(object value, double low, double high, out int whole) {
            whole = 0;
            double number;
            // Bounds are inclusive: Whole(x, 0, 6, ...) accepts 0 through 6, and 2.5 fails the
            // Floor test. whole stays 0 on failure.
            if (value == null || value is bool || !MatchRelay.Number(value, out number)
                || number != Math.Floor(number) || number < low || number > high)
                return false;
            whole = (int) number;
            return true;
        }

        /// <summary>
        /// Returns null to accept a message or a reason to refuse it. Published reads required
        /// parameters directly, relying on these checks.
        /// </summary>
        public override string Check(MatchRelay match, MatchMember member, Dictionary<string, double> state, string name, object values, long now) {
            // Status messages pass unchecked and a client may never claim the result; both are
            // decided before the loading test.
            if (name == "@status") return null;
            if (name == "@result") return "The service decides a tennis match.";
            if (match.State == "Loading") return "The tennis match has not been started.";

            IDictionary<string, object> message = values as IDictionary<string, object>;
            object eventName = null, parameters = null, avatar = null, dated = null, sequence = null;
            if (message == null) return "A tennis message carries its values by name.";
            message.TryGetValue("n", out eventName);
            message.TryGetValue("p", out parameters);
            message.TryGetValue("a", out avatar);
            message.TryGetValue("t", out dated);
            message.TryGetValue("k", out sequence);
            int whole;
            IDictionary<string, object> parameter = parameters as IDictionary<string, object>;
            string text = eventName as string;
            // A present but non-dictionary p is refused, so later code sees either null or a
            // dictionary.
            if (parameters != null && parameter == null)
                return "A tennis event carries its parameters by name.";

            if (name == "Trick") {
                foreach (string key in message.Keys)
                    if (key != "id") return "A trick carries its id only.";
                object number;
                message.TryGetValue("id", out number);
                if (!Whole(number, 1, 2000000000, out whole)) return "A trick needs its id.";
                return null;
            }

            if (name == "Av") {
                foreach (string key in message.Keys)
                    if (key != "n" && key != "p" && key != "a" && key != "t")
                        return "An avatar event has an unknown value.";
                string[] declared;
                if (text == null || !avatarEvents.TryGetValue(text, out declared))
                    return "That is not an event a tennis master sends.";
                // The sender must be the avatar itself or the manager of that computer player.
                if (!Whole(avatar, 1, int.MaxValue, out whole)) return "An avatar event names its avatar.";
                if (!Masters(match, member, whole))
                    return "Only the machine that controls an avatar sends its events.";
                if (dated != null && !Fits(dated, N)) return "An avatar event's date is not a number.";

                string shapeError = text == "OnGhostStartExchange"
                    ? Shape(parameter, declared, text)
                    : text == "OnGhostStartServing" || text == "OnGhostAdjust"
                        ? Shape(parameter, declared, text, "_adjustZone", "_ballHitPos", "_targetInsidePos")
                        : Shape(parameter, declared, text, "pos");
                if (shapeError != null) return shapeError;
                // Shape has proved _adjustZone numeric; here it must also be whole, from 0 to 6.
                if (text == "OnGhostStartServing" || text == "OnGhostAdjust")
                    if (!Whole(parameter["_adjustZone"], 0, 6, out whole))
                        return "A stroke's zone is one of the seven.";
                return null;
            }

            // With Serial at 5, any k from 0 to 5 passes Check, but Published acts only on k equal
            // to 5.
            if (name == "RefReq") {
                foreach (string key in message.Keys)
                    if (key != "n" && key != "p" && key != "k")
                        return "A referee event has an unknown value.";
                // A request says how many of the referee's decisions its sender has seen.
                if (!Whole(sequence, 0, Of(match).Serial, out whole)) return "A referee event says how many decisions its sender has seen.";
                object asker = null, winner = null;
                if (parameter != null) parameter.TryGetValue("requestingAvatarId", out asker);
                if (text == "PointTimeout") {
                    if (parameter != null && parameter.Count != 0) return "A point timeout has no parameters.";
                    return null;
                }
                if (text != "NewServiceStart" && text != "DoPointResolution")
                    return "That is not a referee event a client asks for.";
                // The requestingAvatarId must be the sender's own member id, so a manager cannot
                // ask in its computer player's name.
                if (!Whole(asker, 1, int.MaxValue, out whole) || whole != member.Id)
                    return "A referee event is asked for in its sender's own name.";
                if (text == "NewServiceStart") {
                    string shape = Shape(parameter, new[] { "requestingAvatarId", N, "_serverId", N, "_servePos", V, "_serviceDate", N }, text,
                                         "_serverId", "_servePos", "_serviceDate");
                    if (shape != null) return shape;
                    double date;
                    // Shape has proved _serviceDate present and numeric. With now at 100,000 ms
                    // the accepted window below is 90,000 to 160,000.
                    MatchRelay.Number(parameter["_serviceDate"], out date);
                    if (!Whole(parameter["_serverId"], 1, int.MaxValue, out whole) || TeamOf(match, whole) < 0)
                        return "The server of a point is a player of the match.";
                    // A service is dated from ten seconds before now to a minute after.
                    if (date < now - 10000 || date > now + 60000)
                        return "A service's date is outside the match.";
                    return null;
                }
                // winningId is a player id, turned into a team only in Published; reason is
                // relayed as sent and not used in scoring.
                string answer = Shape(parameter, new[] { "requestingAvatarId", N, "winningId", N, "reason", N }, text,
                                      "winningId", "reason");
                if (answer != null) return answer;
                parameter.TryGetValue("winningId", out winner);
                if (!Whole(winner, 1, int.MaxValue, out whole) || TeamOf(match, whole) < 0)
                    return "A point is won by a player of the match.";
                if (!Whole(parameter["reason"], 0, 4, out whole))
                    return "A point's reason is one of the five.";
                return null;
            }

            return "That message is not one of tennis.";
        }

        /// <summary>
        /// Stroke events get an acknowledgement, referee requests become numbered decisions sent
        /// through the match, and point decisions advance the score.
        /// </summary>
        public override void Published(MatchRelay match, MatchMember member, string name, object values, long now) {
            Play play = Of(match);
            IDictionary<string, object> message = values as IDictionary<string, object>;
            if (message == null || play.Over) return;
            object eventName = null, parameters = null;
            message.TryGetValue("n", out eventName);
            message.TryGetValue("p", out parameters);
            string text = eventName as string;
            IDictionary<string, object> parameter = parameters as IDictionary<string, object>;

            if (name == "Av") {
                // Moves, serves, receives and exchange starts fall through to the RefReq test and
                // return with no action.
                if (text == "OnGhostStartServing" || text == "OnGhostAdjust") {
                    double zone;
                    MatchRelay.Number(parameter["_adjustZone"], out zone);
                    // A stroke into zone 1 is not acknowledged.
                    if ((int) zone == 1) return;

                    double who;
                    MatchRelay.Number(message["a"], out who);
                    int striker = (int) who, side = TeamOf(match, striker);
                    // Example: after a decision, striker 7 of team 0 is accepted; 7's teammate is
                    // then refused, 7 again is accepted, and any team 1 stroke is accepted and
                    // becomes the last stroke.
                    bool accepted = text == "OnGhostStartServing" || (play.LastTeam != side || play.LastStriker == striker);
                    // A stroke is accepted when it is a serve, comes from another team than
                    // the last accepted stroke, or comes from that same striker again.
                    if (accepted) {
                        play.LastTeam = side;
                        play.LastStriker = striker;
                    }

                    // With now at 50,000 ms a serve dated 49,500 is acknowledged with 49,500 and
                    // one dated 81,000 with 50,000; the else branch resets when whatever Number
                    // left in it.
                    double when = now;
                    object dated;
                    // A serve's strike date is acknowledged when it lies between a second before
                    // and half a minute after now; otherwise the arrival time is.
                    if (text == "OnGhostStartServing" && parameter.TryGetValue("syncedStrikeDate", out dated)
                        && MatchRelay.Number(dated, out when) && when >= now - 1000 && when <= now + 30000) { /* was dated */ }
                    else when = now;
                    // Sent even when refused, with _accepted false, so the striker learns the
                    // outcome.
                    match.Send("Ref", Referee("OnAdjustACK", "_avatarId", striker, "_accepted", accepted, "_adjustACKDate", when), now);
                    return;
                }
            }

            if (name != "RefReq") return;
            double sent;
            MatchRelay.Number(message["k"], out sent);
            // Only a request made on the latest decision is answered.
            if ((int) sent != play.Serial) return;
            // A point is not resolved twice before a service, nor a service started twice
            // during a rally.
            if (text == "DoPointResolution" && play.Phase == "Service") return;
            if (text == "NewServiceStart" && play.Phase == "Rally") return;
            // Raising Serial makes other requests carrying the old k stale, so two clients asking
            // for the same decision yield one relay. PointTimeout passes the phase gate in every
            // phase.
            play.Serial++;
            play.LastTeam = -1;
            play.LastStriker = 0;
            // An empty dictionary stands in for missing parameters.
            match.Send("Ref", new Dictionary<string, object> { { "n", text }, { "p", parameter ?? new Dictionary<string, object>(StringComparer.Ordinal) } }, now);
            if (text == "PointTimeout") {
                play.Phase = "Either";
                return;
            }
            if (text == "NewServiceStart") {
                play.Phase = "Rally";
                return;
            }

            // A resolved point must be followed by a NewServiceStart before another point can be
            // resolved.
            play.Phase = "Service";
            double won;
            MatchRelay.Number(parameter["winningId"], out won);
            // When Point reports a match win, the scoring team has just reached the sets target
            // while the other is below it, so the comparison names that same team.
            if (Point(match, play, TeamOf(match, (int) won)))
                Conclude(match, play, play.Sets[0] > play.Sets[1] ? 0 : 1, "win", now);
        }

        // Counts a point for a team: 4 points, or 7 in a tie-break, with 2 to spare win a game;
        // a set is won at the games option with 2 to spare (unless it is 1) or by its
        // tie-break. Returns true when the team has won the match.
        private bool Point(MatchRelay match, Play play, int team) {
            // Defaults: 3 games win a set and 1 set wins the match.
            int games = Option(match, "games", 3);
            int sets = Option(match, "sets", 1);
            int other = 1 - team;
            int[] game = play.Games[play.Games.Count - 1];
            play.Points[team]++;
            int needed = play.TieBreak ? 7 : 4;
            // Example outside a tie-break: 4-2 wins the game, 4-3 does not, and from there 5-3
            // does; in a tie-break the same holds from 7.
            if (play.Points[team] < needed || play.Points[team] - play.Points[other] < 2)
                return false;
            play.Points[0] = 0;
            play.Points[1] = 0;
            game[team]++;
            // With games 6: 6-4 wins the set, 6-5 does not, 7-5 does. A won tie-break game takes
            // the set outright, so a 6-6 set ends 7-6; with games 1 the first game takes the set.
            bool setWon = play.TieBreak || (game[team] >= games && (games == 1 || game[team] - game[other] >= 2));
            // With tie-breaks off, a set level at or above the target continues until one team
            // leads by two games.
            play.TieBreak = !setWon && TieBreakOn(match)
                            && play.Games[play.Games.Count - 1][0] >= games && play.Games[play.Games.Count - 1][1] >= games
                            && play.Games[play.Games.Count - 1][0] == play.Games[play.Games.Count - 1][1];
            if (!setWon) return false;
            play.TieBreak = false;
            play.Sets[team]++;
            // With sets 2, a team's second set ends the match without adding a new games pair.
            if (play.Sets[team] >= sets) return true;
            play.Games.Add(new[] { 0, 0 });
            return false;
        }

        /// <summary>
        /// Reached at most once, since both callers return early when the match is already over.
        /// </summary>
        private void Conclude(MatchRelay match, Play play, int side, string reason, long now) {
            play.Over = true;
            play.Winner = side;
            play.Reason = reason;
            match.Send("Result", new Dictionary<string, object> { { "endReason", reason }, { "winningTeamId", side } }, now);
            List<object> ranking = new List<object>();
            List<object> games = new List<object>();
            foreach (int[] game in play.Games) games.Add(new object[] { game[0], game[1] });
            // Every human member is ranked, including those who left: 1 on the winning side, 2
            // otherwise; computer players are not listed.
            foreach (MatchMember member in match.Members)
                ranking.Add(new Dictionary<string, object> { { "id", member.Id }, { "team", member.Team }, { "rank", member.Team == side ? 1 : 2 }, { "left", member.Left } });
            match.Decide(new Dictionary<string, object> {
                { "sport", Name }, { "reason", reason }, { "winningTeam", side },
                { "sets", new object[] { play.Sets[0], play.Sets[1] } }, { "games", games.ToArray() }, { "ranking", ranking.ToArray() }
            });
        }

        /// <summary>
        /// Does nothing after the end or for outcomes other than "replaced" and "ended".
        /// </summary>
        public override void Left(MatchRelay match, MatchMember member, string then, int manager, long now) {
            Play play = Of(match);
            if (play.Over) return;
            if (then == "replaced") {
                // Tells clients which machine now controls the departed avatar; score and play
                // state are untouched.
                match.Send("Ref", Referee("OnReplacePlayerWithAI", "_avatarId", member.Id, "_controlerId", manager), now);
                return;
            }
            // The departed member's team loses: a member of team 0 gives the win to team 1.
            if (then == "ended") Conclude(match, play, 1 - member.Team, "playerExit", now);
        }

        public override bool Finished(MatchRelay match) { return Of(match).Over; }
    }
}
