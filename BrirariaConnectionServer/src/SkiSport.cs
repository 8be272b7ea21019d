/*
 * Validates a ski room's options, writes its time limit into the options, and then checks every
 * player message against that player's own state dictionary before it is published. Accepted
 * messages reach Published, which reads their fields without checking them again, so it relies on
 * Check having run first; it updates the Race kept in match.SportState and sends Result and
 * TrialStart messages. Update sends Timeout once the limit has passed, and Finished waits until
 * every remaining skier is done or the time is up, allows a grace for late results, and then
 * decides the ranking kept by SkiRuns.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace MideNix
{
    // Ski races through the relay: a SuperG or a Downhill run by the whole
    // field at once, or a time trial whose runs are started one by one.
    public sealed class SkiSport : MatchSport
    {
        /// <summary>
        /// A room's "map" must equal one of these names exactly.
        /// </summary>
        public static readonly string[] Maps = new string[]
        {
            "TrackKA", "EasyTrack01", "EasyTrack02", "EasyTrack03", "EasyTrack04",
            "IntermediateTrack01", "IntermediateTrack02", "ExpertTrack01",
            "TrackI", "TrackJ", "TrackLA", "TrackMR"
        };

        // A race ends for everyone this long after the last skier has finished
        // (or the service said so), so no result of the field goes missing.
        public const long GraceMs = 8000;

        // What a time trial needs: the durations the game offers and how long
        // the next skier waits after the call.
        public TimeTrialRules Rules = new TimeTrialRules();

        public SkiSport()
        {
            Name = "Ski";
            Activity = "Ski";
            MinMembers = 1;
            MaxMembers = 8;
            StartDelayMs = 6000;
            // 3600000 ms is an hour, the same as the largest timeoutInSecs that Whole accepts when
            // the race begins.
            MaxDurationMs = 3600000;
            Rate = 40;
            Burst = 80;
            OnLeave = "continue";
        }

        // A text option, or null.
        private static string Text(Dictionary<string, object> options, string key)
        {
            object value;
            // A missing options dictionary, a missing key and a value that is not a string all
            // give null.
            if (options == null || !options.TryGetValue(key, out value)) return null;
            return value as string;
        }

        public static bool Trial(MatchRelay match)
        {
            // Without options or without a "gameType" this is false, so the race is handled as a
            // whole-field race.
            return Text(match.Options, "gameType") == "TimeTrial";
        }

        // A whole number within its bounds.
        private static bool Whole(object value, double low, double high, out int whole)
        {
            // Bools are refused before MatchRelay.Number sees them. For example, 90.0 gives 90,
            // 90.5 fails the floor test and 0 fails the low bound of 1.
            whole = 0;
            double number;
            if (value == null || value is bool || !MatchRelay.Number(value, out number) ||
                number < low || number > high || number != Math.Floor(number)) return false;
            whole = (int)number;
            return true;
        }

        public override string CheckOptions(Dictionary<string, object> options)
        {
            if (options == null) return "A ski room needs its piste and its kind of race.";
            // Any key outside the four refuses the whole room, so a misspelt option is rejected
            // instead of being ignored.
            foreach (string name in options.Keys)
                if (name != "map" && name != "gameType" && name != "timeTrialDuration" &&
                    name != "timeoutInSecs") return "A ski room has an unknown option.";
            // A missing map or one that is not a string gives null, which IndexOf never finds.
            if (Array.IndexOf(Maps, Text(options, "map")) < 0)
                return "That piste is not one the portal offers.";
            string kind = Text(options, "gameType");
            if (kind != "SuperG" && kind != "Downhill" && kind != "TimeTrial")
                return "A ski race is a SuperG, a Downhill or a TimeTrial.";
            // Fill writes timeoutInSecs itself, so a room that brings its own is refused.
            if (options.ContainsKey("timeoutInSecs")) return "The time limit is the service's.";
            object duration;
            int seconds;
            // A room may leave out the duration. If it gives one, the race must be a TimeTrial,
            // the value must be a whole number from 1 to 3600, and Rules must offer it.
            if (options.TryGetValue("timeTrialDuration", out duration) &&
                (kind != "TimeTrial" || !Whole(duration, 1, 3600, out seconds) ||
                 !Rules.Offers(seconds)))
                return "A time trial lasts one of the durations the waiting room offers.";
            return null;
        }

        public override void Fill(MatchRelay match)
        {
            object value;
            // A whole-field race always gets Rules.RaceSeconds. A trial gets its own duration, or
            // Rules.DefaultSeconds when the duration is missing or not a whole number in range.
            // Begin later reads the stored value back.
            int seconds = Rules.RaceSeconds;
            if (Trial(match) && (!match.Options.TryGetValue("timeTrialDuration", out value) ||
                                 !Whole(value, 1, 3600, out seconds))) seconds = Rules.DefaultSeconds;
            match.Options["timeoutInSecs"] = seconds;
        }

        private Race Of(MatchRelay match)
        {
            // The Race is created on the first call and kept on the match, so Check, Published,
            // Update and Finished all share it.
            Race race = match.SportState as Race;
            if (race == null)
            {
                race = new Race();
                match.SportState = race;
            }
            return race;
        }

        // The clock starts at the relay's start and every skier of the field
        // still in the match counts from that moment.
        private void Begin(MatchRelay match, Race race)
        {
            // This runs once, and only after the relay has a start time. The first Published or
            // Update after that fixes TimeoutAt: StartTime 100000 with 90 seconds gives 190000.
            if (race.Begun || match.StartTime == 0) return;
            race.Begun = true;
            int seconds;
            object value;
            match.Options.TryGetValue("timeoutInSecs", out value);
            if (!Whole(value, 1, 3600, out seconds)) seconds = Rules.RaceSeconds;
            race.TimeoutAt = match.StartTime + seconds * 1000L;
            // Skiers who left before this moment get no run.
            foreach (MatchMember skier in match.Members)
                if (!skier.Left) race.Runs.Begin(skier.Id, match.StartTime);
        }

        // Three numbers within bounds.
        private static bool Vector(object value)
        {
            // The value must be a list of exactly three numbers, each at most 10000000 in size;
            // bools are refused.
            IList list = value as IList;
            if (list == null || list.Count != 3) return false;
            double n;
            foreach (object item in list)
                if (item == null || item is bool || !MatchRelay.Number(item, out n) ||
                    Math.Abs(n) > 10000000) return false;
            return true;
        }

        private static bool Only(IDictionary<string, object> map, params string[] keys)
        {
            // The map must have exactly these keys, no more and no fewer. A null map fails, so any
            // message that needs fields must carry a dictionary.
            if (map == null || map.Count != keys.Length) return false;
            foreach (string key in keys) if (!map.ContainsKey(key)) return false;
            return true;
        }

        public override string Check(MatchRelay match, MatchMember member, Dictionary<string, double> state,
            string name, object values, long now)
        {
            // A player's status says nothing to the others.
            if (name == "@status" || name == "@result") return null;
            // These are only ever produced by match.Send in Published and Update.
            if (name == "TrialStart" || name == "Timeout" || name == "Result")
                return "Only the service sends that ski message.";
            IDictionary<string, object> map = values as IDictionary<string, object>;
            if (name != "Pos" && name != "Gate" && name != "Finish" && name != "Fall" &&
                name != "Trick" && name != "TrialReady" && name != "TrialOver")
                return "That message is not one of ski's.";
            if (match.StartTime == 0 || match.State == "Loading")
                return "The ski race has not started.";
            Race race = Of(match);
            bool trial = Trial(match);
            // Check never calls Begin, so until the race has begun there is no deadline to
            // enforce.
            long deadline = race.Begun ? race.TimeoutAt : long.MaxValue;
            // Positions are checked before the time-out test, so they are still accepted after the
            // time is up.
            if (name == "Pos")
            {
                // A skier's place, two directions and its speed.
                if (!Only(map, "p", "a", "u", "s") || !Vector(map["p"]) || !Vector(map["a"]) ||
                    !Vector(map["u"]) || !Vector(map["s"]))
                    return "A skier's position is its place, two directions and its speed, three numbers each.";
                return null;
            }
            // once the race's time is up, every other call is refused
            if (race.TimedOut || now >= deadline) return "The ski race's time is over.";
            double inside;
            // Defaults for a player's first message: on the course (in = 1), started at the
            // relay's start, and run 0.
            if (!state.TryGetValue("in", out inside)) inside = 1;
            double starts;
            if (!state.TryGetValue("start", out starts)) starts = match.StartTime;
            double run;
            state.TryGetValue("run", out run);
            switch (name)
            {
                case "TrialReady":
                    // the next run of a time trial starts after the rules' delay;
                    // a skier still on the course has nothing to claim
                    if (!trial) return "Only a time trial has runs started one by one.";
                    if (values != null) return "A start request carries nothing.";
                    if (inside > 0) return "This skier's run is not over.";
                    // The new run's start, now + RunDelayMs, must fall before the deadline. For
                    // example, with a delay of 3000 and a deadline of 190000, a request at 187000
                    // or later is refused.
                    if (now + Rules.RunDelayMs >= deadline) return "The ski race's time is over.";
                    state["in"] = 1;
                    state["start"] = now + Rules.RunDelayMs;
                    // Raising run makes gate keys from earlier runs stale. Published calls
                    // Runs.Begin with the same start time, computed from the same now.
                    state["run"] = run + 1;
                    return null;
                case "TrialOver":
                    if (!trial) return "Only a time trial has runs started one by one.";
                    if (values != null) return "A run given up carries nothing.";
                    // This is accepted even when no run is going on.
                    state["in"] = 0;
                    return null;
            }
            // the rest are one skier's own run
            if (inside <= 0) return "This skier is not in a run.";
            // During a trial's countdown, between TrialReady and its start date, run messages are
            // refused.
            if (now < starts) return "This skier's run has not started.";
            switch (name)
            {
                case "Gate":
                    // a gate of this piste, passed or missed once per run
                    int gate;
                    if (!Only(map, "g", "p") || !Whole(map["g"], 0, 255, out gate) ||
                        !(map["p"] is bool)) return "A gate is its number and whether it was passed.";
                    if (Text(match.Options, "gameType") == "Downhill") return "A downhill has no gates.";
                    // The key stores run + 1 of the run that last counted this gate, so a missing
                    // key (0) never matches. In run 0, gate 5 stores 1 and a second gate 5 matches
                    // and is refused; after TrialReady, run 1 needs 2.
                    string key = "g" + gate;
                    double seen;
                    if (state.TryGetValue(key, out seen) && seen == run + 1)
                        return "That gate was already counted in this run.";
                    state[key] = run + 1;
                    return null;
                case "Finish":
                    // the client's own time in seconds and both counts of gates
                    double finish;
                    if (!Only(map, "t", "p", "m") || map["t"] == null || map["t"] is bool ||
                        !MatchRelay.Number(map["t"], out finish) || finish <= 0 || finish > 3600 ||
                        !Whole(map["p"], 0, 255, out gate) || !Whole(map["m"], 0, 255, out gate))
                        return "A finish is a time in seconds and two counts of gates.";
                    // The finish must come at least 1000 ms after this skier's own start.
                    if (now < starts + 1000) return "No piste is skied in under a second.";
                    // Outside a trial no TrialReady is allowed, so a skier finishes at most once
                    // per race.
                    state["in"] = 0;
                    return null;
                default: // Fall, Trick
                    if (name == "Fall")
                    {
                        if (values != null) return "A fall carries nothing.";
                    }
                    else if (!Only(map, "t") || !Whole(map["t"], 1, 1000000, out gate))
                        return "A trick is its number.";
                    return null;
            }
        }

        public override void Published(MatchRelay match, MatchMember member, string name, object values, long now)
        {
            Race race = Of(match);
            Begin(match, race);
            // Finished gets no time of its own, so it uses the latest time recorded here or in
            // Update.
            race.Now = now;
            IDictionary<string, object> map = values as IDictionary<string, object>;
            switch (name)
            {
                case "Gate":
                    double gate;
                    // Check has already accepted the value, so the success result is not tested.
                    MatchRelay.Number(map["g"], out gate);
                    race.Runs.Gate(member.Id, (int)gate, (bool)map["p"]);
                    break;
                case "Finish":
                    double skied;
                    MatchRelay.Number(map["t"], out skied);
                    SkiRun skiRun = race.Runs.Of(member.Id);
                    // The counts are read before Runs.Finish is called, so the Result carries them
                    // as they stood at the finish.
                    int passed = skiRun.Passed, missed = skiRun.Missed;
                    // Seconds become milliseconds, for example 52.3 becomes 52300. A Result is
                    // sent only when Finish returns more than 0, and its time is converted back to
                    // seconds.
                    double final = race.Runs.Finish(member.Id, skied * 1000, now);
                    if (final > 0)
                        match.Send("Result", new Dictionary<string, object> {
                            { "id", member.Id }, { "t", final / 1000 },
                            { "p", passed }, { "m", missed } }, now);
                    break;
                case "TrialReady":
                    long date = now + Rules.RunDelayMs;
                    race.Runs.Begin(member.Id, date);
                    match.Send("TrialStart", new Dictionary<string, object> { { "id", member.Id }, { "date", date } }, now);
                    break;
                case "TrialOver":
                    race.Runs.GiveUp(member.Id);
                    break;
            }
        }

        public override void Update(MatchRelay match, long now)
        {
            Race race = Of(match);
            Begin(match, race);
            race.Now = now;
            // This fires once, on the first update at or after TimeoutAt. For example, TimeoutAt
            // 190000 and an update at 190040 give DoneAt 198040.
            if (!race.Begun || race.TimedOut || now < race.TimeoutAt) return;
            race.TimedOut = true;
            race.DoneAt = now + GraceMs;
            match.Send("Timeout", null, now);
        }

        public override bool Finished(MatchRelay match)
        {
            Race race = Of(match);
            // Nothing is decided until the race has begun and Published or Update has recorded a
            // time.
            if (!race.Begun || race.Now == 0) return false;
            bool all = true, results = true;
            int field = 0;
            foreach (MatchMember skier in match.Members)
            {
                if (skier.Left) continue;
                field++;
                if (!race.Runs.Of(skier.Id).Finished) all = false;
                if (!skier.HasResult) results = false;
            }
            // With no skier left in the match, the race is never decided here.
            if (field == 0) return false;
            // A trial ends only by timing out, because its skiers may keep starting runs. Other
            // races also end when every remaining skier's run is finished.
            bool done = race.TimedOut || (!Trial(match) && all);
            if (!done) return false;
            // the last results get their grace
            if (race.DoneAt == 0) race.DoneAt = race.Now + GraceMs;
            // The decision comes early if every remaining skier has a result. Otherwise it waits
            // until Now reaches DoneAt, and Now only moves with Update or Published.
            if (!results && race.Now < race.DoneAt) return false;
            // The ranking gets every member, with the leavers listed separately.
            List<int> memberIds = new List<int>(), left = new List<int>();
            foreach (MatchMember skier in match.Members)
            {
                memberIds.Add(skier.Id);
                if (skier.Left) left.Add(skier.Id);
            }
            match.Decide(new Dictionary<string, object> {
                { "sport", Name },
                { "map", Text(match.Options, "map") },
                { "gameType", Text(match.Options, "gameType") },
                { "timedOut", race.TimedOut },
                { "ranking", race.Runs.Ranking(memberIds, left) }
            });
            return true;
        }

        // Everything the dispatch keeps for a game, in one place.
        private sealed class Race
        {
            public bool Begun, TimedOut;
            /// <summary>
            /// Times are in milliseconds. A value of 0 means the time has not been set yet, and Now
            /// is the latest time seen.
            /// </summary>
            public long TimeoutAt, DoneAt, Now;
            public SkiRuns Runs = new SkiRuns();
        }
    }
}
