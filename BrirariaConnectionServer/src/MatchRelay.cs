/*
 * Holds one multiplayer match as a state machine that moves from Lobby through Loading, Scheduled
 * and Running to Finished or Cancelled, and bumps Version on each change a client could observe.
 * Join, Place and BeginLoading shape the room, and Ready schedules the start once every present
 * member is loaded. Publish checks a member's batch of actions, trims events all members have
 * acknowledged, applies a token-bucket limit and appends the accepted events, and Pending hands
 * each member the events after its acknowledgement. Update must be called periodically to start
 * scheduled matches, drop silent members, let the sport advance and enforce deadlines, while the
 * MatchSport supplies per-sport rules through callbacks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace MideNix
{
  // The relay that gathers an event for a whole match and shares it with
  // every opponent. Every envelope is checked against its sport,
  // cost-limited and expired.
  // The members of one match, its rules, and its lifecycle.
  public sealed class MatchRelay
  {
    /// <summary>
    /// Publish refuses any batch that would push the unacknowledged event log past this size.
    /// </summary>
    public const int MaximumEvents = 512;
    /// <summary>
    /// Write measures the serialized text against this bound while it builds it.
    /// </summary>
    public const int MaximumValue = 2048;
    /// <summary>
    /// Largest batch of actions one Publish call accepts; Write also uses it as the longest allowed
    /// map key.
    /// </summary>
    public const int MaximumBatch = 64;
    /// <summary>
    /// Number of distinct status keys stored; overwriting an existing key is still allowed when
    /// full.
    /// </summary>
    public const int MaximumStatus = 32;
    public const long SilenceMs = 30000;   // dropped within this and no event
    public const long LoadingMs = 120000;  // ready within this or cancelled
    public const long LobbyMs = 1800000;   // filled and started within this
    public const long KeptMs = 60000;      // recap fetchable this long after
    public const int LeftByChoice = 1, LeftByConnection = 2, LeftBySilence = 10;

    public readonly MatchSport Sport;
    public readonly Dictionary<string, object> Options;
    /// <summary>
    /// One of Lobby, Loading, Scheduled, Running, Cancelled or Finished, compared as plain strings
    /// throughout.
    /// </summary>
    public string State = "Lobby";
    public string Reason;
    /// <summary>
    /// A poller can compare this against the last value it saw to tell whether anything changed.
    /// </summary>
    public int Version = 1;
    /// <summary>
    /// Only this member may begin loading; it is the first joiner and passes to another member when
    /// the host leaves.
    /// </summary>
    public int Host;
    public int Starts;
    /// <summary>
    /// Deadline depends on the state: lobby expiry, loading timeout, the end of the longest allowed
    /// match, or how long an ended room is kept.
    /// </summary>
    public long StartTime, Deadline;
    public readonly List<MatchMember> Members = new List<MatchMember>();
    public readonly List<MatchComputer> Computers = new List<MatchComputer>();
    public readonly List<MatchEvent> Events = new List<MatchEvent>();
    public readonly List<MatchResult> Results = new List<MatchResult>();
    public readonly Dictionary<string, object> Status = new Dictionary<string, object>(StringComparer.Ordinal);
    /// <summary>
    /// Sequence is the last event number handed out. Trimmed is the highest sequence already
    /// removed from Events, which Pending uses to spot members that fell behind.
    /// </summary>
    public long Sequence, Trimmed;
    /// <summary>
    /// Closed marks the room for removal. Ran records that the match reached Running, after which
    /// falling below the minimum no longer cancels it.
    /// </summary>
    public bool Closed, Ran;
    /// <summary>
    /// The relay itself never reads this field; it is left to the sport.
    /// </summary>
    public object SportState;

    public MatchRelay(MatchSport sport, Dictionary<string, object> options, long now)
    {
      if (sport == null) throw new ArgumentNullException("sport");
      // The sport vets the options before anything is stored, so a bad room fails at construction.
      string problem = sport.CheckOptions(options);
      if (problem != null) throw new ArgumentException(problem);
      Sport = sport;
      // A null options map becomes an empty ordinal one, so later reads need no null check.
      Options = options ?? new Dictionary<string, object>(StringComparer.Ordinal);
      Deadline = now + LobbyMs;
    }

    public MatchMember Find(int id)
    {
      // Also returns members flagged Left, since Leave keeps them in the list once loading has
      // begun.
      return Members.Find(delegate(MatchMember value) { return value.Id == id; });
    }

    public int Present
    {
      get
      {
        int count = 0;
        foreach (MatchMember value in Members) { if (!value.Left) count++; }
        return count;
      }
    }

    /// <summary>
    /// Open also covers Loading, the only other state in which Publish accepts actions.
    /// </summary>
    private bool Started { get { return State == "Scheduled" || State == "Running"; } }
    public bool Open { get { return State == "Loading" || Started; } }
    /// <summary>
    /// Event names and status keys are 1 to 32 letters, digits or underscores, optionally led by @,
    /// which marks names reserved for the relay.
    /// </summary>
    private static readonly Regex names = new Regex("\\A@?[A-Za-z0-9_]{1,32}\\z");

    // --- the plain JSON data this relay relays.
    public static string Write(object value)
    {
      // Throws ArgumentException for anything too deep, too long or of an unsupported kind;
      // Publish calls it only to get that check.
      StringBuilder text = new StringBuilder();
      Write(value, text, 0);
      if (text.Length > MaximumValue) throw new ArgumentException("A match value is too large.");
      return text.ToString();
    }

    private static void Write(object value, StringBuilder text, int depth)
    {
      // The length test runs before each value is appended, so it fires as soon as the growing
      // output has passed MaximumValue; the public Write tests the finished text once more.
      if (depth > 6 || text.Length > MaximumValue) throw new ArgumentException("A match value is too large.");
      if (value == null) { text.Append("null"); return; }
      if (value is bool) { text.Append((bool)value ? "true" : "false"); return; }
      string name = value as string;
      if (name != null)
      {
        text.Append('"');
        foreach (char character in name)
        {
          // Only quote and backslash are escaped.
          if (character == '"' || character == '\\') text.Append('\\');
          text.Append(character);
        }
        text.Append('"');
        return;
      }
      double number;
      if (Number(value, out number))
      {
        // The R format with invariant culture keeps round-trip digits and a dot as the decimal
        // separator.
        text.Append(number.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        return;
      }
      IDictionary<string, object> map = value as IDictionary<string, object>;
      if (map != null)
      {
        List<string> keys = new List<string>(map.Keys);
        // Ordinal key sorting makes the same map always yield the same text.
        keys.Sort(StringComparer.Ordinal);
        text.Append('{');
        foreach (string key in keys)
        {
          if (key == null || key.Length > MaximumBatch) throw new ArgumentException("A match value has an unusable name.");
          Write(key, text, depth + 1); text.Append(':'); Write(map[key], text, depth + 1); text.Append(',');
        }
        text.Append('}');
        return;
      }
      // This comes after the string and map checks because both are enumerable too.
      System.Collections.IEnumerable list = value as System.Collections.IEnumerable;
      if (list != null)
      {
        text.Append('[');
        foreach (object item in list) { Write(item, text, depth + 1); text.Append(','); }
        text.Append(']');
        return;
      }
      throw new ArgumentException("A match value is of a kind that cannot be relayed.");
    }

    public static bool Number(object value, out double number)
    {
      number = 0;
      if (value is int) number = (int)value;
      else if (value is long) number = (long)value;
      else if (value is double) number = (double)value;
      else if (value is decimal) number = (double)(decimal)value;
      else if (value is float) number = (float)value;
      else return false;
      // Magnitudes above 1e12 are refused along with NaN and infinities, e.g. 2e12 throws while
      // 1e12 passes.
      if (double.IsNaN(number) || double.IsInfinity(number) || Math.Abs(number) > 1e12) throw new ArgumentException("A match number is outside what can be relayed.");
      return true;
    }

    private MatchEvent Emit(int from, string name, object values, long now)
    {
      // Sequence is pre-incremented, so the first event is 1 and a member starting with Ack 0
      // receives it; sender 0 marks the service.
      MatchEvent value = new MatchEvent { sequence = ++Sequence, eventTimeMs = now, avatarId = from, input = name, values = values, echo = true };
      Events.Add(value); Version++;
      return value;
    }

    // A service-authored event, delivered to every member.
    public MatchEvent Send(string name, object values, long now)
    {
      return Emit(0, name, values, now);
    }

    // The service's own decision of who won; it replaces an earlier decision.
    public void Decide(object values)
    {
      // The service's result uses avatarId 0, so removing that entry first keeps at most one such
      // decision.
      Results.RemoveAll(delegate(MatchResult value) { return value.avatarId == 0; });
      Results.Add(new MatchResult { avatarId = 0, values = values });
      Version++;
    }

    private static Dictionary<string, object> Map(params object[] pairs)
    {
      Dictionary<string, object> map = new Dictionary<string, object>(StringComparer.Ordinal);
      // Items are read as key, value pairs; an odd trailing item is ignored.
      for (int offset = 0; offset + 1 < pairs.Length; offset += 2) map[(string)pairs[offset]] = pairs[offset + 1];
      return map;
    }

    // --- Joining and the room.
    public string Join(int id, long now)
    {
      if (Find(id) != null) return "This character is already in the match.";
      // Any join outside the lobby is late and needs both the sport's permission and a match that
      // is Scheduled or Running.
      bool late = State != "Lobby";
      if (late && (!Sport.LateJoin || !Started)) return "This room has already started loading.";
      if (Present >= Sport.MaxMembers) return "Every place is taken.";
      int place = 0;
      while (Members.Exists(delegate(MatchMember value) { return !value.Left && value.Place == place; }) || Computers.Exists(delegate(MatchComputer value) { return value.place == place; })) place++;
      int team = 0;
      // The newcomer joins the team with the fewest present members, ties going to the lowest
      // index, e.g. counts 2, 1, 1 give team 1.
      if (Sport.Teams > 1)
      {
        int fewest = int.MaxValue;
        for (int index = 0; index < Sport.Teams; index++)
        {
          int count = Members.FindAll(delegate(MatchMember value) { return !value.Left && value.Team == index; }).Count;
          if (count < fewest) { fewest = count; team = index; }
        }
      }
      // Late joiners count as ready and start with Ack at the current sequence, so they skip the
      // earlier backlog. Everyone's token bucket starts full.
      Members.Add(new MatchMember
      {
        Id = id, Place = place, Team = team, Late = late, Ready = late,
        Ack = Sequence, LastSeen = now, Tokens = Sport.Burst, TokensAt = now
      });
      if (Members.Count == 1) Host = id;
      Version++;
      // A late arrival is announced to the others as a roster change.
      if (late) Emit(0, "@roster", null, now);
      return null;
    }

    // Place and team are the way each sport's roles are spread out.
    public string Place(int id, int team, int place)
    {
      MatchMember member = Find(id);
      if (member == null || member.Left) return "Join this room with your game character first.";
      if (State != "Lobby") return "Places are fixed once loading has begun.";
      // Places run from 0 to 63, and team 0 is always valid even for sports with fewer than two
      // teams.
      if (place < 0 || place > 63 || team < 0 || team >= Math.Max(1, Sport.Teams)) return "That place does not exist in this sport.";
      if (Members.Exists(delegate(MatchMember value) { return value != member && !value.Left && value.Place == place; })) return "That place is taken.";
      member.Team = team; member.Place = place; Version++;
      return null;
    }

    public string BeginLoading(int id, long now)
    {
      if (Host != id) return "Only the room host can begin loading.";
      if (State != "Lobby" || Present < Sport.MinMembers) return Sport.MinMembers == 2 ? "At least two players must join before loading." : "Not enough players have joined.";
      State = "Loading"; Deadline = now + LoadingMs;
      // Readiness is reset so that every member must confirm loading afresh.
      foreach (MatchMember member in Members) member.Ready = false;
      Sport.Fill(this);
      Version++;
      return null;
    }

    private void Schedule(long now)
    {
      State = "Scheduled";
      // The start waits for the sport's countdown, and the deadline allows the full duration after
      // it, e.g. now 1000, delay 3000 and maximum 600000 give start 4000 and deadline 604000.
      StartTime = now + Sport.StartDelayMs;
      Deadline = StartTime + Sport.MaxDurationMs;
      Starts++;
      // Resetting LastSeen keeps Update from dropping members for silence that built up while
      // loading.
      foreach (MatchMember member in Members) member.LastSeen = now;
      // Starts counts every scheduling, so a restart after a replacement announces a higher count.
      Emit(0, "@start", Map("time", StartTime, "count", Starts, "extra", Sport.StartExtra(this)), now);
    }

    // The start of a counting-down match was called off; the room waits in
    // loading again.
    public void Unschedule(long now)
    {
      if (State != "Scheduled") return;
      State = "Loading"; StartTime = 0; Deadline = now + LoadingMs;
      Version++;
    }

    // A player who is no longer loaded while the room waits for loading.
    public void Unready(int id)
    {
      MatchMember member = Find(id);
      if (member != null && member.Ready && State == "Loading") { member.Ready = false; Version++; }
    }

    public string Ready(int id, long now)
    {
      MatchMember member = Find(id);
      if (member == null || member.Left) return "Join this room with your game character first.";
      if (State != "Loading") return "The room is not waiting for loaded players.";
      if (!member.Ready) { member.Ready = true; Version++; }
      member.LastSeen = now;
      ScheduleIfReady(now);
      return null;
    }

    private void ScheduleIfReady(long now)
    {
      if (State != "Loading") return;
      // A single present member who is not ready stops scheduling, while members who have left are
      // ignored.
      foreach (MatchMember member in Members) if (!member.Left && !member.Ready) return;
      // An empty room would pass the loop above, so it is excluded here.
      if (Present > 0) Schedule(now);
    }

    public void Cancel(string reason, long now)
    {
      // Cancelling twice keeps the first reason and keep-time.
      if (State == "Cancelled") return;
      State = "Cancelled"; Reason = reason; StartTime = 0; Deadline = now + KeptMs;
      Version++;
    }

    private void End(string reason, long now)
    {
      State = "Finished"; Reason = reason; Deadline = now + KeptMs;
      // The sport is told before the @end event is emitted.
      Sport.Ended(this, reason, now);
      Emit(0, "@end", Map("reason", reason), now);
    }

    private MatchMember ManagerFor(int team, MatchMember except)
    {
      MatchMember found = null;
      foreach (MatchMember value in Members)
        if (!value.Left && value != except && value.Team == team && (found == null || value.Place < found.Place)) found = value;
      return found;
    }

    public void Leave(int id, int reason, long now)
    {
      MatchMember member = Find(id);
      if (member == null || member.Left) return;
      // Before loading or after the match, a leaver is removed outright and hosting passes to the
      // earliest remaining member. Otherwise the leaver stays in Members flagged Left, so their
      // place and history remain.
      if (State == "Lobby" || State == "Cancelled" || State == "Finished") { Members.Remove(member); Version++; if (Host == id && Members.Count > 0) Host = Members[0].Id; return; }
      member.Left = true; member.Ready = false; Version++;
      if (Host == id) { MatchMember successor = Members.Find(delegate(MatchMember value) { return !value.Left; }); if (successor != null) Host = successor.Id; }
      // When the last present member leaves, the room closes.
      if (Present == 0) { Closed = true; return; }
      // If the match has never run, dropping below the sport's minimum cancels it.
      if (!Ran && Present < Sport.MinMembers) { Cancel("A player left before the match could start.", now); return; }
      string then = "continue"; int manager = 0;
      MatchMember deputy = Sport.OnLeave == "replace" ? ManagerFor(member.Team, member) : null;
      if (deputy != null) { then = "replaced"; manager = deputy.Id; Computers.Add(new MatchComputer { id = member.Id, place = member.Place, team = member.Team, manager = deputy.Id }); }
      else if (Sport.OnLeave != "continue") then = "ended";
      bool followers = false;
      foreach (MatchComputer value in Computers) if (value.manager == id) { MatchMember replacement = ManagerFor(value.team, member); if (replacement == null) replacement = Members.Find(delegate(MatchMember found) { return !found.Left; }); value.manager = replacement.Id; followers = true; }
      Emit(0, "@exit", Map("id", id, "reason", reason, "then", then, "manager", manager), now);
      Sport.Left(this, member, then, manager, now);
      if (then == "ended") { End("playerExit", now); return; }
      if (followers || then == "replaced") Emit(0, "@roster", null, now);
      // Some sports go back to loading after a replacement, so everyone must be ready again before
      // the next start.
      if (then == "replaced" && Sport.RestartOnReplace && Started) { State = "Loading"; StartTime = 0; Deadline = now + LoadingMs; foreach (MatchMember value in Members) value.Ready = false; return; }
      ScheduleIfReady(now);
      if (Started && Sport.Finished(this)) End("result", now);
    }

    public string Publish(int id, IList<MatchAction> actions, long acknowledged, long now)
    {
      MatchMember member = Find(id);
      if (member == null || member.Left) return "Join this room with your game character first.";
      // LastSeen is refreshed before any check, so even a rejected call counts as activity for the
      // silence rule.
      member.LastSeen = now;
      // An empty batch is valid and serves to acknowledge events and keep the member alive.
      if (actions == null || actions.Count > MaximumBatch) return "Too many match events at once.";
      // An acknowledgement may not go backwards or past the last sequence issued.
      if (acknowledged < member.Ack || acknowledged > Sequence) return "The acknowledgement is out of range.";
      if (actions.Count > 0 && !Open) return State == "Lobby" ? "The match has not started loading." : "The match is over.";
      // Checks run against a copy of the member's sport state, so a failing batch leaves the real
      // state untouched until the commit below.
      Dictionary<string, double> state = new Dictionary<string, double>(member.State, StringComparer.Ordinal);
      foreach (MatchAction action in actions)
      {
        if (action == null || action.Input == null || !names.IsMatch(action.Input)) return "A match event has no usable name.";
        double number;
        // Write and Number are used only for their exceptions, which turn an oversized or
        // unsupported value into the returned message.
        try { Write(action.Values); if (action.At.HasValue) Number(action.At.Value, out number); }
        catch (ArgumentException problem) { return problem.Message; }
        // Of the reserved @ names only @status and @result may come from a member, and @status
        // needs a plain, non-reserved key and a free slot.
        if (action.Input[0] == '@')
        {
          if (action.Input == "@status")
          {
            IDictionary<string, object> map = action.Values as IDictionary<string, object>;
            object key; if (map == null || !map.TryGetValue("key", out key) || !(key is string) || !names.IsMatch((string)key) || ((string)key)[0] == '@') return "A match status needs a key.";
            if (!Status.ContainsKey((string)key) && Status.Count >= MaximumStatus) return "The match keeps no more status values.";
          }
          else if (action.Input != "@result") return "That event is the relay's own.";
        }
        string problems = Sport.Check(this, member, state, action.Input, action.Values, now);
        if (problems != null) return problems;
      }
      // Trims up to the lowest Ack among other present members and this call's acknowledgement,
      // e.g. their acks 7 and 5 with acknowledged 9 remove events through sequence 5. The
      // acknowledgement is committed here, so a batch refused below cannot leave it behind Trimmed.
      member.Ack = acknowledged;
      long keep = acknowledged;
      foreach (MatchMember value in Members) if (!value.Left && value != member) keep = Math.Min(keep, value.Ack);
      int removed = 0;
      while (removed < Events.Count && Events[removed].sequence <= keep) removed++;
      if (removed > 0) { Trimmed = Events[removed - 1].sequence; Events.RemoveRange(0, removed); }
      // The whole batch is refused while the slowest member keeps the log too full to take it.
      if (Events.Count + actions.Count > MaximumEvents) return "The match is waiting for a player to catch up.";
      double tokens = member.Tokens;
      // Tokens refill at Rate per second up to Burst, e.g. 2 tokens after 1500 ms at Rate 4 gives
      // 8, and a batch needs one token per action and must fit whole.
      if (actions.Count > 0) { if (now < member.TokensAt) return "The match clock is invalid."; tokens = Math.Min(Sport.Burst, member.Tokens + (now - member.TokensAt) * Sport.Rate / 1000.0); if (actions.Count > tokens) return "The rate limit of match events was reached; retry after a short wait."; }
      // State is committed only once every rejection path has been passed.
      member.State = state;
      if (actions.Count > 0) { member.Tokens = tokens - actions.Count; member.TokensAt = now; }
      foreach (MatchAction action in actions)
      {
        if (action.Input == "@status")
        {
          // A status update changes the shared map without emitting an event, and a missing value
          // stores null.
          IDictionary<string, object> map = (IDictionary<string, object>)action.Values; object value; map.TryGetValue("value", out value); Status[(string)map["key"]] = value; Version++;
        }
        else
        {
          // A Latest action replaces this member's earlier Latest event of the same name, so only
          // the newest stays queued.
          if (action.Latest) Events.RemoveAll(delegate(MatchEvent value) { return value.Latest && value.avatarId == id && value.input == action.Input; });
          MatchEvent emitted = Emit(id, action.Input, action.Values, now);
          emitted.echo = action.Echo; emitted.Latest = action.Latest;
          // A client time is kept only if it lies between one second before now and SilenceMs
          // after.
          if (action.At.HasValue && action.At.Value >= now - 1000 && action.At.Value <= now + SilenceMs) emitted.at = action.At;
          // A member's @result claim replaces any earlier claim of theirs.
          if (action.Input == "@result") { member.HasResult = true; member.Result = action.Values; Results.RemoveAll(delegate(MatchResult value) { return value.avatarId == id; }); Results.Add(new MatchResult { avatarId = id, values = action.Values }); }
          Sport.Published(this, member, action.Input, action.Values, now);
        }
      }
      if (Started && Sport.Finished(this)) End("result", now);
      return null;
    }

    public void Update(long now)
    {
      if (State == "Scheduled" && now >= StartTime) { State = "Running"; Ran = true; Version++; }
      // Members silent for more than SilenceMs are dropped, e.g. one last seen at 10000 goes at
      // 40001.
      if (Started) foreach (MatchMember member in new List<MatchMember>(Members)) if (!member.Left && now - member.LastSeen > SilenceMs) Leave(member.Id, LeftBySilence, now);
      if (Started) { Sport.Update(this, now); if (Started && Sport.Finished(this)) End("result", now); }
      // Ended rooms close when their keep time passes, and any other room past its deadline is
      // cancelled, which starts that keep time.
      if (State == "Cancelled" || State == "Finished") { if (now >= Deadline) Closed = true; }
      else if (now >= Deadline) Cancel("The room timed out.", now);
    }

    public List<MatchEvent> Pending(int id, out bool resync)
    {
      MatchMember member = Find(id);
      List<MatchEvent> result = new List<MatchEvent>();
      // A member whose Ack is below Trimmed has missed removed events and gets an empty list with
      // resync set; unknown ids also get an empty list.
      resync = member != null && member.Ack < Trimmed;
      if (member != null && !resync) foreach (MatchEvent value in Events) if (value.sequence > member.Ack) result.Add(value);
      return result;
    }

  }
}
