/*
 * Validates a bobsleigh room, splits members into sleds and adds computer crew, and checks each
 * message by the sender's role on its sled. Check keeps per-player flags for start power and
 * finish, and refuses everything once a player has finished. Published stores every member's
 * finish time in the Run kept in match.SportState, and the first time a pilot reports for itself
 * becomes its sled's time. Once the base sport's Finished agrees, Finished builds one row per
 * sled, ranks the finishers by time, puts withdrawn sleds last, and decides.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace MideNix
{
    // Bobsleigh through the relay. Each sled is a crew of members and its
    // first remaining member pilots: the pilot steers ("Move") and places the
    // sled ("Phys"), the others balance it ("Ctrl"), each member gives its
    // start "Power" once, and every member sends the run's "Finish" naming
    // the pilot of its own sled.
    public sealed class BobsleighSport : MatchSport
    {
        /// <summary>
        /// A room's "map" must equal one of these names exactly.
        /// </summary>
        public static readonly string[] Tracks = new string[] {
            "Winterberg", "StMoritz", "LaPlagne", "Igls", "Cortina", "LakePlacid" };

        // How far a finish time may stray from the time since the start.
        public const int FinishToleranceMs = 5000;

        // Computers' member ids are this plus their place.
        public const int ComputerIdBase = 1900000000;

        /// <summary>
        /// Members per sled; 1 means every member rides alone.
        /// </summary>
        public readonly int Crew;

        public BobsleighSport(int crew)
        {
            Crew = crew;
            Name = "Bobsleigh" + crew;
            Activity = "Bobsleigh";
            MinMembers = 2;
            MaxMembers = 8;
            // Crew 2 gives 4 teams and crew 4 gives 2. Solo sleds use member places instead of
            // teams.
            Teams = crew == 1 ? 0 : 8 / crew;
            StartDelayMs = 6000;
            MaxDurationMs = 600000;
            Rate = 40;
            Burst = 80;
            OnLeave = "continue";
        }

        private static Run Of(MatchRelay match)
        {
            // The Run is created on the first call and kept on the match, so Published and
            // Finished share it.
            Run run = match.SportState as Run;
            if (run == null)
            {
                run = new Run();
                match.SportState = run;
            }
            return run;
        }

        // A bobsleigh room names its track and nothing else.
        public override string CheckOptions(Dictionary<string, object> options)
        {
            object map;
            // The options must have exactly one key, "map", holding a listed track name; a null
            // options dictionary is refused.
            if (options == null || options.Count != 1 || !options.TryGetValue("map", out map) ||
                Array.IndexOf(Tracks, map as string) < 0)
                return "A bobsleigh room names its track and nothing else.";
            return null;
        }

        // A solo sled is its member's place; a crew's sled is its team.
        public int Sled(MatchMember member)
        {
            return Crew == 1 ? member.Place : member.Team;
        }

        // One sled's members in place order.
        private List<MatchMember> CrewOf(MatchRelay match, int sled)
        {
            // The crew includes members who have left, so the first place still counts as the
            // pilot's seat after its member leaves.
            List<MatchMember> members = match.Members.FindAll(value => Sled(value) == sled);
            members.Sort(delegate(MatchMember a, MatchMember b) { return a.Place.CompareTo(b.Place); });
            return members;
        }

        // The first member of the sled pilots; once that one has left,
        // any member of the sled may.
        public bool MayPilot(MatchRelay match, MatchMember member)
        {
            // The list is never empty, because it holds the member itself.
            MatchMember pilot = CrewOf(match, Sled(member))[0];
            return pilot.Left || pilot == member;
        }

        private bool IsPilot(MatchRelay match, MatchMember member)
        {
            // Unlike MayPilot, this is true only for the first member, whether or not that member
            // has left.
            return CrewOf(match, Sled(member))[0] == member;
        }

        // Members still in the match fill the teams in place order, no team
        // above its crew; each team with a member then gets computers on the
        // free places until its crew is full, managed by its first member.
        public override void Fill(MatchRelay match)
        {
            // Indexing counts by member.Team expects every member's team to lie from 0 to Teams -
            // 1.
            if (Crew == 1) return;
            List<MatchMember> ranked = new List<MatchMember>(match.Members);
            ranked.Sort(delegate(MatchMember a, MatchMember b) { return a.Place.CompareTo(b.Place); });
            int[] counts = new int[Teams];
            MatchMember[] managers = new MatchMember[Teams];
            HashSet<int> seats = new HashSet<int>();
            foreach (MatchMember member in ranked)
            {
                // The places of members who left still count as taken, so no computer gets them.
                seats.Add(member.Place);
                if (member.Left) continue;
                // A member whose team is already full moves to the lowest-numbered team with room.
                if (counts[member.Team] >= Crew)
                    for (int team = 0; team < Teams; team++)
                        if (counts[team] < Crew)
                        {
                            member.Team = team;
                            break;
                        }
                counts[member.Team]++;
                // Members are visited in place order, so each team's manager is its lowest-placed
                // remaining member.
                if (managers[member.Team] == null) managers[member.Team] = member; // place order
            }
            // A computer takes the free places in order, team by team.
            int place = 0;
            // Teams without a remaining member get no computers. The free-place scan is shared by
            // all teams, so computers take the lowest free places in team order. For example, with
            // crew 2 and members at places 0, 1 and 2 in teams 0, 0 and 1, team 1 gets a computer
            // at place 3 with id 1900000003, managed by the member at place 2.
            for (int team = 0; team < Teams; team++)
                while (managers[team] != null && counts[team] < Crew)
                {
                    while (seats.Contains(place)) place++;
                    seats.Add(place);
                    match.Computers.Add(new MatchComputer {
                        id = ComputerIdBase + place, place = place, team = team,
                        manager = managers[team].Id });
                    counts[team]++;
                }
        }

        private static bool Between(object value, double low, double high)
        {
            double number;
            return value != null && MatchRelay.Number(value, out number) && number >= low && number <= high;
        }

        private static bool Whole(object value, double low, double high)
        {
            double number;
            return value != null && MatchRelay.Number(value, out number) && number >= low && number <= high &&
                   number == Math.Floor(number);
        }

        // Three numbers, each within the bound.
        private static bool Vector(object value, double bound)
        {
            IList list = value as IList;
            if (list == null || list.Count != 3) return false;
            foreach (object item in list)
                if (!Between(item, -bound, bound)) return false;
            return true;
        }

        private static bool Only(IDictionary<string, object> map, string keys)
        {
            if (map == null) return false;
            foreach (string key in map.Keys)
                if (keys.IndexOf("," + key + ",", StringComparison.Ordinal) < 0) return false;
            return true;
        }

        public override string Check(MatchRelay match, MatchMember member, Dictionary<string, double> state,
            string name, object values, long now)
        {
            // A player's status says nothing to the others.
            if (name == "@status") return null;
            double finished;
            state.TryGetValue("finish", out finished);
            // A result is accepted only after this player's Finish has set the "finish" flag.
            if (name == "@result") return finished > 0 ? null : "A bobsleigh result follows the finish.";
            if (name != "Power" && name != "Ctrl" && name != "Move" && name != "Phys" && name != "Finish")
                return "That message is not one of bobsleigh's.";
            // Every message belongs to a run the player is in.
            if (match.StartTime <= 0 || now < match.StartTime - 1000 ||
                (match.State != "Scheduled" && match.State != "Running"))
                return "The run has not started.";
            // A finish ends the player's run.
            if (finished > 0) return "This player's sled has finished.";
            IDictionary<string, object> map = values as IDictionary<string, object>;
            // Every field is read in advance, so an absent one is null, which Between and Whole
            // refuse.
            object value = null, control = null, time = null, pilot = null, step = null;
            object px = null, py = null, pz = null;
            if (map != null)
            {
                map.TryGetValue("v", out value);
                map.TryGetValue("c", out control);
                map.TryGetValue("t", out time);
                map.TryGetValue("p", out pilot);
                map.TryGetValue("l", out step);
                map.TryGetValue("a", out px);
                map.TryGetValue("u", out py);
                map.TryGetValue("s", out pz);
            }
            double number;
            switch (name)
            {
                case "Power":
                    // the start power, once
                    if (!Only(map, ",v,") || !Between(value, -1, 2)) return "A start power is one value near 0 to 1.";
                    state.TryGetValue("power", out number);
                    if (number > 0) return "The start power was already sent.";
                    state["power"] = 1;
                    return null;
                case "Ctrl":
                    // the balance force, from a crew's members other than its pilot
                    if (!Only(map, ",v,") || !Between(value, -1, 2)) return "A balance is one value near 0 to 1.";
                    // Solo sleds have no balancers. On a crew, the first member is refused while
                    // still in the match.
                    return Crew == 1 || (IsPilot(match, member) && !member.Left)
                        ? "A pilot sends no balance." : null;
                case "Move":
                    // the steering code, 0 or a sum of the five codes
                    double code = 0;
                    // The code must be whole, from 0 to 255, with the three lowest bits clear. For
                    // example, 136 = 128 + 8 passes, while 12 & 7 = 4 is refused.
                    if (!Only(map, ",c,") || !Whole(control, 0, 255) ||
                        !MatchRelay.Number(control, out code) || ((int)code & 7) != 0)
                        return "A steering code is a sum of 128, 64, 32, 16 and 8.";
                    if (!MayPilot(match, member)) return "Only the pilot steers the sled.";
                    return null;
                case "Phys":
                    // the pilot's physical state
                    if (!Only(map, ",p,a,u,s,l,") || !Vector(pilot, 10000000) || !Vector(px, 1000) ||
                        !Vector(py, 1000) || !Vector(pz, 1000000) || !Whole(step, -1, 100000))
                        return "A sled's state is incomplete or outside its bounds.";
                    if (!MayPilot(match, member)) return "Only the pilot places the sled.";
                    return null;
                default:
                    // Finish: { "t": the run's time in seconds, "p": the pilot
                    // of the member's own sled }, the time agreeing with the
                    // time since the start
                    double seconds, pilotId;
                    // The time must be from 0 to 3600 seconds, and p must be a whole number from 1
                    // to 2147483647, so that it fits an int id.
                    if (!Only(map, ",t,p,") || !Between(time, 0, 3600) ||
                        !Whole(pilot, 1, int.MaxValue) || !MatchRelay.Number(pilot, out pilotId))
                        return "A finish carries the time in seconds and the pilot.";
                    MatchMember pilotOfSled = match.Find((int)pilotId);
                    // The named pilot must be a member found by match.Find and riding on the
                    // sender's sled.
                    if (pilotOfSled == null || Sled(pilotOfSled) != Sled(member))
                        return "A finish names a pilot of the player's own sled.";
                    MatchRelay.Number(time, out seconds);
                    // For example, a start at 100000, now at 160000 and t = 58 differ by 2000 ms
                    // and pass; t = 50 differs by 10000 ms and is refused.
                    if (Math.Abs(seconds * 1000 - (now - match.StartTime)) > FinishToleranceMs)
                        return "A finish time must agree with the time since the start.";
                    // After this flag is set, Check refuses every further message from the player
                    // except @status and @result.
                    state["finish"] = 1;
                    return null;
            }
        }

        public override void Published(MatchRelay match, MatchMember member, string name, object values, long now)
        {
            if (name != "Finish") return;
            Run run = Of(match);
            IDictionary<string, object> map = (IDictionary<string, object>)values;
            double seconds;
            MatchRelay.Number(map["t"], out seconds);
            double pilotId;
            MatchRelay.Number(map["p"], out pilotId);
            // Check allows one Finish per player, so each member has one reported time.
            run.Reported[member.Id] = seconds;
            int sled = Sled(member);
            // The pilot's first own time decides its sled.
            if ((int)pilotId == member.Id && MayPilot(match, member) && !run.SledTime.ContainsKey(sled))
            {
                run.SledTime[sled] = seconds;
                run.SledPilot[sled] = member.Id;
            }
        }

        public override bool Finished(MatchRelay match)
        {
            // Nothing is decided until the base sport's Finished returns true.
            if (!base.Finished(match)) return false;
            Run run = Of(match);
            // The sleds in order of their numbers.
            SortedDictionary<int, List<MatchMember>> sleds = new SortedDictionary<int, List<MatchMember>>();
            foreach (MatchMember member in match.Members)
            {
                int sled = Sled(member);
                if (!sleds.ContainsKey(sled)) sleds[sled] = CrewOf(match, sled);
            }
            // A sled's time is its pilot's own one if one was sent; otherwise
            // the first time a remaining member reported. A sled with no time
            // or no remaining member is withdrawn.
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            foreach (KeyValuePair<int, List<MatchMember>> pair in sleds)
            {
                double seconds = 0;
                int pilot = 0;
                bool live = false;
                List<object> members = new List<object>();
                foreach (MatchMember value in pair.Value)
                {
                    members.Add(value.Id);
                    if (!value.Left) live = true;
                }
                // Without a pilot's own time, the time comes from the lowest-placed remaining
                // member who reported one, and that member's id is shown as the pilot.
                if (live && run.SledTime.TryGetValue(pair.Key, out seconds)) pilot = run.SledPilot[pair.Key];
                else if (live)
                    foreach (MatchMember value in pair.Value)
                        if (!value.Left && run.Reported.TryGetValue(value.Id, out seconds))
                        {
                            pilot = value.Id;
                            break;
                        }
                // A pilot of 0 marks the sled withdrawn, with time 0.
                if (pilot == 0) seconds = 0;
                rows.Add(new Dictionary<string, object> {
                    { "sled", pair.Key },
                    { "members", members.ToArray() },
                    { "pilot", pilot },
                    { "time", seconds },
                    { "withdrawn", pilot == 0 } });
            }
            // Withdrawn sleds share the rank below every finisher.
            int below = rows.FindAll(row => !(bool)row["withdrawn"]).Count;
            foreach (Dictionary<string, object> row in rows)
            {
                double own = (double)row["time"];
                row["rank"] = (bool)row["withdrawn"]
                    ? below + 1 : 1 + rows.FindAll(other => !(bool)other["withdrawn"] &&
                        (double)other["time"] < own).Count;
            }
            // Rows are sorted by rank, and sleds with the same rank by sled number.
            rows.Sort(delegate(Dictionary<string, object> a, Dictionary<string, object> b) {
                int by = ((int)a["rank"]).CompareTo((int)b["rank"]);
                return by == 0 ? ((int)a["sled"]).CompareTo((int)b["sled"]) : by; });
            object map;
            match.Options.TryGetValue("map", out map);
            match.Decide(new Dictionary<string, object> {
                { "sport", Name },
                { "map", map },
                { "crew", Crew },
                { "ranking", rows.ToArray() } });
            return true;
        }

        // One match's record.
        private sealed class Run
        {
            /// <summary>
            /// Reported is keyed by member id; SledTime and SledPilot are keyed by sled number.
            /// </summary>
            public Dictionary<int, double> Reported = new Dictionary<int, double>();
            public Dictionary<int, double> SledTime = new Dictionary<int, double>();
            public Dictionary<int, int> SledPilot = new Dictionary<int, int>();
        }
    }
}
