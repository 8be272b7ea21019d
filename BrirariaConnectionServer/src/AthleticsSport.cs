/*
 * Runs a match of one or more athletics events on the server, with one shared Run state per match.
 * Check validates each incoming message: endurance updates and jump or timing messages by their
 * named values, and everything else through a Race100mSport. Published then records ready flags,
 * confirmations, results and fouls into that state. Update, called repeatedly, closes jump rounds,
 * advances to the next event when its start time passes or everyone confirms, and sends Bgin once
 * all remaining members are ready. Finished scores each event with Points and publishes the sorted
 * ranking.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MideNix {
	// Athletics: several events run as one match (100 m, 110 m hurdles, long jump, triple jump).
	// Each member's performances accumulate through the events, and the ranking carries every result
	// and the points earned in each event. A single endurance event is ranked by time instead.
	public sealed class AthleticsSport : MatchSport {
		public const int BeginDelayMs = 2500;

		private readonly string[] events;
		private readonly Race100mSport shared = new Race100mSport();

		public AthleticsSport(string name, params string[] events) {
			Name = name;
			Activity = "Athletics";
			MinMembers = 2;
			MaxMembers = 8;
			StartDelayMs = BeginDelayMs;
			// A match of several events gets 1800000 ms, and a single event gets 600000 ms.
			MaxDurationMs = events.Length > 1 ? 1800000 : 600000;
			Rate = 120;
			Burst = 240;
			OnLeave = "continue";
			// The event order given here is fixed for the match, and Run.Performance and the
			// ranking are indexed by position in it.
			this.events = events;
		}

		private static bool Jump(string name) {
			return name == "LongJump" || name == "TripleJump";
		}

		/// <summary>
		/// Creates the Run state on first use, with one empty result dictionary per event, so any
		/// of the other methods may be called first.
		/// </summary>
		private Run Of(MatchRelay match) {
			Run run = match.SportState as Run;
			if (run == null) {
				run = new Run();
				foreach (string ignored in events) {
					run.Performance.Add(new Dictionary<int, double>());
				}
				match.SportState = run;
			}
			return run;
		}

		/// <summary>
		/// Bounds are inclusive, so Between(x, 1, 1) accepts only the number 1.
		/// </summary>
		private static bool Between(object value, double low, double high) {
			double number;
			return value != null && MatchRelay.Number(value, out number) && number >= low && number <= high;
		}

		// A jump measurement is a number of metres, or a text read in the invariant culture.
		private static bool Metres(object value, out double metres) {
			metres = 0;
			string text = value as string;
			if (text != null) {
				return text.Length <= 16 && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out metres) && metres >= 0 && metres <= 30;
			}
			return value != null && MatchRelay.Number(value, out metres) && metres >= 0 && metres <= 30;
		}

		/// <summary>
		/// Returns null when the message is acceptable, otherwise a text that describes the
		/// rejection.
		/// </summary>
		public override string Check(MatchRelay match, MatchMember member, Dictionary<string, double> state, string name, object values, long now) {
			IDictionary<string, object> map = values as IDictionary<string, object>;
			object first = null;
			object second = null;
			object third = null;
			if (name == "Endu") {
				if (map == null) {
					return "An endurance action carries its values by name.";
				}
				foreach (string key in map.Keys) {
					if (key != "k" && key != "t" && key != "l" && key != "d" && key != "ss" && key != "sp") {
						return "An endurance action has an unknown value.";
					}
				}
				object type, client, lap, distance, speed, progress;
				map.TryGetValue("k", out type);
				map.TryGetValue("t", out client);
				map.TryGetValue("l", out lap);
				map.TryGetValue("d", out distance);
				map.TryGetValue("ss", out speed);
				map.TryGetValue("sp", out progress);
				string kind = type as string;
				// The client time "t" must lie from 5 s before to 30 s after the server's now, and
				// the optional values are bounded only when present.
				if (kind != "Upda" && kind != "NLap" && kind != "Exha" && kind != "UnEx" || !Between(client, now - 5000, now + 30000)
					|| lap != null && !Between(lap, -1, 16) || distance != null && !Between(distance, -1000, 400000)
					|| speed != null && !Between(speed, -100, 100) || progress != null && !Between(progress, 0, 10)) {
					return "An endurance action is incomplete or outside its bounds.";
				}
				return null;
			}
			if (map != null) {
				map.TryGetValue("f", out first);
				map.TryGetValue("s", out second);
				map.TryGetValue("o", out third);
			}
			// These messages may carry only the named values f, s and o, and a message without
			// values is checked as if all three were null.
			if (name == "JpTk" || name == "Jump" || name == "JSyn" || name == "Foul" || name == "OSti" || name == "OStR" || name == "Sync" || name == "Ires") {
				if (values != null && map == null) {
					return "A message of athletics carries its parameters by name.";
				}
				if (map != null) {
					foreach (string key in map.Keys) {
						if (key != "f" && key != "s" && key != "o") {
							return "A message of athletics has an unknown parameter.";
						}
					}
				}
				bool valid;
				double parsed;
				switch (name) {
					case "JpTk": valid = Between(first, 0, 1000) && second == null && third == null; break;
					case "Jump": valid = Between(first, 0, 64) && Between(second, 0, 20000) && third == null; break;
					// JSyn: a jump's result - a number of metres or a token "foul".
					case "JSyn": valid = (first as string == "foul" || Metres(first, out parsed)) && (second == null || Between(second, 0, 2e6)) && (third == null || Between(third, 1, 1)); break;
					case "Foul": valid = first == null && (second == null || Between(second, now - 1000, now + 120000)) && third == null; break;
					case "OSti": case "OStR": valid = Between(first, 0, 400000) && second == null && third == null; break;
					case "Sync": valid = Between(first, now - 1000, now + 120000) && (second == null || Between(second, 1, 1)) && third == null; break;
					// Ires: f is a result between 0 and 3600000, with an optional s and an o from
					// -1 to 1.
					default: valid = Between(first, 0, 3600000) && (second == null || Between(second, 0, 2e6)) && (third == null || Between(third, -1, 1)); break;
				}
				return valid ? null : "A message of athletics (" + name + ") is incomplete or outside its bounds.";
			}
			// Every other message is checked as one of the 100 m's own messages.
			string problem = shared.Check(match, member, state, name, values, now);
			// Error texts from the 100 m check are reworded, so "the 100 m's" must be replaced
			// before the shorter "the 100 m".
			return problem == null ? null : problem.Replace("the 100 m's", "this event's").Replace("the 100 m", "athletics");
		}

		public override void Published(MatchRelay match, MatchMember member, string name, object values, long now) {
			Run run = Of(match);
			IDictionary<string, object> map = values as IDictionary<string, object>;
			object first = null;
			object second = null;
			if (map != null) {
				map.TryGetValue("f", out first);
				map.TryGetValue("s", out second);
			}
			double number;
			// The index is clamped to the last event, so messages that arrive after the final
			// event are applied to it.
			string current = events[Math.Min(run.Event, events.Length - 1)];
			switch (name) {
				case "Rdy"://  this athlete awaits the "Bgin" of the event.
					run.Ready.Add(member.Id);
					break;
				case "Confm"://  this athlete has received the most recent "Next".
					run.Confirmed.Add(member.Id);
					break;
				case "Ires"://  outside the jumps, a progress sample records the member's result of the event.
					// Each sample overwrites the previous one, so the last progress sample of the
					// event is the result that gets scored.
					if (!Jump(current) && MatchRelay.Number(first, out number)) {
						run.Performance[run.Event][member.Id] = number;
					}
					break;
				case "JSyn"://  a jump's final result: kept unless an earlier, better jump is held already.
					if (Jump(current)) {
						// A jump is scored once: a later confirmation must not wipe a foul or raise a distance.
						if (run.Jumped.Contains(member.Id)) {break;}
						run.Jumped.Add(member.Id);
						double previous;
						if (Metres(first, out number) && (!run.Performance[run.Event].TryGetValue(member.Id, out previous) || number > previous)) {
							run.Performance[run.Event][member.Id] = number;
						}
					}
					break;
				case "Foul"://  a foul ends this member's jump of the round.
					if (Jump(current)) {run.Jumped.Add(member.Id);}
					break;
				case "Sync"://  the time at which the next event starts.
					// Only the first Sync without an "s" value sets the next start, and never
					// during the last event, so Event can't pass the last index.
					if (second == null && run.NextAt == 0 && run.Event < events.Length - 1 && MatchRelay.Number(first, out number)) {
						run.NextAt = (long) number;
						match.Send("NxTm", new Dictionary<string, object> { { "f", run.NextAt } }, now);
					}
					break;
			}
		}

		/// <summary>
		/// Members who left are ignored, and with no remaining member the result is false, so no
		/// round, advance or begin fires in an empty match.
		/// </summary>
		private static bool All(MatchRelay match, HashSet<int> set) {
			int count = 0;
			foreach (MatchMember current in match.Members) {
				if (!current.Left) {
					count++;
					if (!set.Contains(current.Id)) {
						return false;
					}
				}
			}
			return count > 0;
		}

		/// <summary>
		/// The order of these steps matters: a round can close before the event advances, and the
		/// reset of Begun lets Bgin follow in a later call once all members have sent Rdy again.
		/// </summary>
		public override void Update(MatchRelay match, long now) {
			Run run = Of(match);
			string current = events[Math.Min(run.Event, events.Length - 1)];
			// A jump round ends once every remaining member has jumped or fouled.
			if (Jump(current) && All(match, run.Jumped)) {
				run.Jumped.Clear();
				run.Round++;
				match.Send("Rnd", null, now);
			}
			// Advancing clears every per-event set, so stale ready flags, confirmations or jumps
			// from the previous event can't trigger anything.
			if (run.NextAt > 0 && (now >= run.NextAt || All(match, run.Confirmed))) {
				run.NextAt = 0;
				run.Confirmed.Clear();
				run.Ready.Clear();
				run.Jumped.Clear();
				run.Round = 1;
				run.Event++;
				run.Begun = false;
				match.Send("Next", null, now);
			}
			if (!run.Begun && All(match, run.Ready)) {
				run.Begun = true;
				run.Ready.Clear();
				// The Bgin time is 2500 ms after now, which gives clients time to receive it
				// before the start.
				run.BeginAt = now + BeginDelayMs;
				match.Send("Bgin", new Dictionary<string, object> { { "f", run.BeginAt } }, now);
			}
		}

		/// <summary>
		/// Races are read as milliseconds and jumps as metres. For example, 12000 ms in Race100m
		/// gives ceil(25.4347 × 6^1.81) = 652, and a 6 m LongJump gives ceil(0.21354 × 500^1.3) =
		/// 689. A time of 18 s or more, or a value of zero or less, scores 0.
		/// </summary>
		public static int Points(string name, double performance) {
			if (performance <= 0) {return 0;}
			switch (name) {
				case "Race100m": return performance / 1000 < 18 ? (int) Math.Ceiling(25.4347 * Math.Pow(18 - performance / 1000, 1.81)) : 0;
				case "Hurdle110m": return performance / 1000 < 20.75 ? (int) Math.Ceiling(103.66449 * Math.Pow(20.75 - performance / 1000, 1.17188)) : 0;
				case "LongJump": return performance * 100 > 100 ? (int) Math.Ceiling(0.21354 * Math.Pow(performance * 100 - 100, 1.3)) : 0;
				case "TripleJump": return performance * 100 > 581 ? (int) Math.Ceiling(0.119981 * Math.Pow(performance * 100 - 581, 1.29485)) : 0;
				default: return 0;
			}
		}

		public override bool Finished(MatchRelay match) {
			if (!base.Finished(match)) {
				return false;
			}
			Run run = Of(match);
			List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
			// Only a single Endurance event is ranked by time, and any other list, including one
			// that contains Endurance, is ranked by points.
			bool byTime = events.Length == 1 && events[0] == "Endurance";
			foreach (MatchMember member in match.Members) {
				int points = 0;
				List<object> performances = new List<object>();
				double lastPerformance = 0;
				for (int eventIndex = 0; eventIndex < events.Length; eventIndex++) {
					double performance;
					// An event with no recorded result counts as 0, which scores 0 points.
					if (!run.Performance[eventIndex].TryGetValue(member.Id, out performance)) {
						performance = 0;
					}
					performances.Add(performance);
					points += Points(events[eventIndex], performance);
					// lastPerformance ends as the last event's value, which is the only event's value when
					// ranking by time.
					lastPerformance = performance;
				}
				// Members who left keep their listed performances but score 0 points.
				list.Add(new Dictionary<string, object> { { "id", member.Id }, { "points", member.Left ? 0 : points }, { "performances", performances.ToArray() }, { "left", member.Left }, { "time", lastPerformance } });
			}
			// Members who left always sort after those still present. By time, a smaller positive
			// time ranks higher and a time of zero or less ranks last. By points, more points rank
			// higher. Remaining ties are ordered by ascending id, so the ranking is deterministic.
			list.Sort(delegate(Dictionary<string, object> a, Dictionary<string, object> b) {
				bool leftA = (bool) a["left"], leftB = (bool) b["left"];
				if (leftA != leftB) {
					return leftA ? 1 : -1;
				}
				if (byTime) {
					double timeA = (double) a["time"], timeB = (double) b["time"];
					if (timeA != timeB) {
						if (timeA <= 0) {return 1;}
						if (timeB <= 0) {return -1;}
						return timeA.CompareTo(timeB);
					}
				}
				else {
					int pointsA = (int) a["points"], pointsB = (int) b["points"];
					if (pointsA != pointsB) {
						return pointsB.CompareTo(pointsA);
					}
				}
				return ((int) a["id"]).CompareTo((int) b["id"]);
			});
			for (int index = 0; index < list.Count; index++) {
				// The time is used only for sorting and is removed before publishing. Ranks start
				// at 1 in sorted order, so tied members still get distinct ranks.
				list[index].Remove("time");
				list[index]["rank"] = (index + 1);
			}
			match.Decide(new Dictionary<string, object> { { "sport", Name }, { "events", events }, { "ranking", list.ToArray() } });
			return true;
		}

		/// <summary>
		/// Per-match progress, stored in the match's SportState.
		/// </summary>
		private sealed class Run {
			public int Event;
			public long BeginAt;
			public long NextAt;
			public int Round = 1;
			/// <summary>
			/// Begun starts as true, so the first Bgin is sent only after the first advance to a
			/// next event.
			/// </summary>
			public bool Begun = true;
			public HashSet<int> Ready = new HashSet<int>();
			public HashSet<int> Confirmed = new HashSet<int>();
			public HashSet<int> Jumped = new HashSet<int>();
			/// <summary>
			/// One dictionary per event position, mapping a member id to that event's result.
			/// </summary>
			public List<Dictionary<int, double>> Performance = new List<Dictionary<int, double>>();
		}
	}
}
