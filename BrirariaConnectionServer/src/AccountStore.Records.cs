/*
 * Keeps per-activity experience levels, personal and world bests for timed and measured sport
 * events, record and quest titles, record notices and a seven-day points ranking, and turns them
 * into anonymous view objects or Lua table text for the game's pages. Sport results pass through
 * BestEvent and RecordSportBest into each account's best-marks dictionary, which WorldSportBest
 * and RecordHolder then scan across every account to decide who holds each record title. Titles,
 * notices and the ranking are never stored as holders; they are recomputed from those bests on
 * every call. Mutating operations snapshot the whole database as JSON, save, and restore the
 * snapshot if saving throws.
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
        /// <summary>
        /// Rejects NaN, infinities and any magnitude above one million, so stored marks outside
        /// that band are ignored wherever this check is applied.
        /// </summary>
        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value)
                && Math.Abs(value) <= 1000000d;
        }

        /// <summary>
        /// True only when the key exists and its value is a boxed bool equal to true; a missing
        /// key, a null dictionary or a non-bool value all give false.
        /// </summary>
        private static bool MovementFlag(Dictionary<string, object> movement, string name)
        {
            object value;
            return movement != null && movement.TryGetValue(name, out value)
                && value is bool && (bool)value;
        }
        /// <summary>
        /// Validates every bound before touching shared state, so invalid rules leave the earlier
        /// configuration in place. Talent reset prices may be zero only while resets are disabled.
        /// </summary>
        public void ConfigureProgression(ProgressionRules rules)
        {
            if (rules == null)
                throw new ArgumentNullException("rules");
            if (rules.Version != 1
                || rules.Provenance != "reconstructed-private-server-rules"
                || rules.MaximumLevel < 2 || rules.MaximumLevel > 1000
                || rules.ExperiencePerLevel < 1 || rules.ExperiencePerLevel > 100000)
                throw new ArgumentException("Invalid replacement progression rules.");
            if (rules.TrainingGaugeGain < 0 || rules.TrainingGaugeGain > 100
                || double.IsNaN(rules.TrainingGaugeGain))
                throw new ArgumentException("Invalid training gauge gain.");
            if (rules.TalentPointsPerLevel < 0 || rules.TalentPointsPerLevel > 100)
                throw new ArgumentException("Invalid replacement talent point grant.");
            if (rules.TalentResetSilver < 0 || rules.TalentResetSilver > 1000000
                || rules.TalentResetGold < 0 || rules.TalentResetGold > 1000000
                || (rules.TalentResetEnabled && (rules.TalentResetSilver < 1
                    || rules.TalentResetGold < 1)))
                throw new ArgumentException("Invalid replacement talent reset prices.");
            foreach (ActivityReward reward in new[] { rules.Finish, rules.Win,
                rules.Loss, rules.Draw, rules.Training })
            {
                if (reward == null || reward.Experience < 0
                    || reward.Experience > 100000 || reward.Silver < 0
                    || reward.Silver > 100000)
                    throw new ArgumentException("Invalid activity reward.");
            }
            // The JSON round trip stores a new object graph, so later edits to the caller's
            // instance do not alter the active rules.
            lock (gate)
                progressionRules = json.Deserialize<ProgressionRules>(
                    json.Serialize(rules));
        }

        private static void RequireActivity(string activity)
        {
            if (activity == null || Array.IndexOf(progressionActivities, activity) < 0)
                throw new ArgumentException("Unknown original activity.");
        }

        /// <summary>
        /// A missing progression block or a missing activity entry yields a fresh zeroed progress
        /// that is not stored on the account. A wrong version or any negative counter throws
        /// instead of being repaired.
        /// </summary>
        private static ActivityProgress ReadProgress(AccountRecord account,
            string activity)
        {
            RequireActivity(activity);
            PlayerProgression progression = account.Progression;
            if (progression == null)
                return new ActivityProgress();
            if (progression.Version != 1 || progression.Activities == null)
                throw new InvalidOperationException("Saved progression is invalid.");
            ActivityProgress value;
            if (!progression.Activities.TryGetValue(activity, out value))
                return new ActivityProgress();
            if (value == null || value.Experience < 0 || value.Completions < 0
                || value.Wins < 0 || value.Losses < 0 || value.Draws < 0)
                throw new InvalidOperationException(
                    "Saved activity progression is invalid.");
            return value;
        }

        /// <summary>
        /// Advancing from level n costs ExperiencePerLevel × n, and leftover experience carries
        /// forward. With 100 per level and 250 experience: level 1 costs 100, leaving 150; level 2
        /// would cost 200, so the result is level 2. Without configured rules every player is level
        /// 1.
        /// </summary>
        private int ActivityLevel(AccountRecord account, string activity)
        {
            ActivityProgress value = ReadProgress(account, activity);
            if (progressionRules == null)
                return 1;
            long remaining = value.Experience;
            int level = 1;
            // The casts to long keep the per-level cost from overflowing int when
            // ExperiencePerLevel and the level are both large.
            while (level < progressionRules.MaximumLevel
                && remaining >= (long)progressionRules.ExperiencePerLevel * level)
            {
                remaining -= (long)progressionRules.ExperiencePerLevel * level;
                level++;
            }
            return level;
        }
        /// <summary>
        /// Recomputes the experience already spent on earlier levels to get progress inside the
        /// current level. Continuing the 250-experience example: 150 into level 2 out of 200, so
        /// progression is 0.75 and remainingPoints is 50. At the maximum level progression is fixed
        /// at 1 and both point counts at 0.
        /// </summary>
        private object ProgressionView(AccountRecord account, string activity)
        {
            ActivityProgress value = ReadProgress(account, activity);
            int level = ActivityLevel(account, activity);
            long levelExperience = value.Experience;
            if (progressionRules != null)
                for (int previous = 1; previous < level; previous++)
                    levelExperience -= (long)progressionRules.ExperiencePerLevel
                        * previous;
            bool maximum = progressionRules != null
                && level == progressionRules.MaximumLevel;
            // Without rules the divisor falls back to 100 and levelExperience stays the full
            // total, so Math.Min caps progression at 1.
            long currentLevelExperience = progressionRules == null ? 100
                : (long)progressionRules.ExperiencePerLevel * level;
            return new
            {
                activity,
                level,
                progression = maximum ? 1 : Math.Min(1,
                    levelExperience / (double)currentLevelExperience),
                experiencePoints = maximum ? 0 : levelExperience,
                remainingPoints = maximum ? 0
                    : currentLevelExperience - levelExperience,
                totalExperience = value.Experience,
                completions = value.Completions,
                wins = value.Wins,
                losses = value.Losses,
                draws = value.Draws,
                provenance = progressionRules == null ? "progression-not-configured"
                    : progressionRules.Provenance
            };
        }
        /// <summary>
        /// Serializing and re-reading the view inside the lock turns the anonymous object into
        /// plain dictionaries taken as one snapshot of the account.
        /// </summary>
        public object GetProgression(string ticket, string activity)
        {
            lock (gate)
                return json.DeserializeObject(json.Serialize(
                    ProgressionView(RequirePlayer(ticket), activity)));
        }
        /// <summary>
        /// Athletics sports are recognised by having a catalog unit rather than by name; anything
        /// unmatched throws.
        /// </summary>
        private static string SportActivity(string sport)
        {
            if (sport == "tennis") return "Tennis";
            if (sport == "football") return "Soccer";
            if (sport == "basketball") return "Basket";
            if (sport == "skiing") return "Ski";
            if (sport == "bobsleigh") return "Bobsleigh";
            if (SportCatalog.AthleticsUnit(sport) != null) return "Athletics";
            throw new ArgumentException("Unknown sport activity.");
        }
        /// <summary>
        /// Returns the key under which a result counts as a best, or null when it should not be
        /// tracked. Only positive, finite millisecond or centimetre results qualify. Athletics
        /// modes key by the sport's tutorial code, with endurance falling back to 1500m, and ski or
        /// bobsleigh modes key by their own id only when they name a track.
        /// </summary>
        private static string BestEvent(string modeId, SportResultRecord result)
        {
            if (result == null || (result.Unit != "ms" && result.Unit != "cm")
                || !Finite(result.Value) || result.Value <= 0)
                return null;
            SportMode mode = SportCatalog.Find(modeId);
            if (mode == null) return null;
            if (mode.Module == "Lola")
            {
                string code = SportCatalog.AthleticsTutorialCode(result.Sport);
                if (code == null && result.Sport == "endurance") code = "1500m";
                return code;
            }
            if ((mode.Module == "Whisky" || mode.Module == "Jambabob")
                && mode.Track != null) return mode.Id;
            return null;
        }

        /// <summary>
        /// When the session mode names no track, tutorial or mission, the result's own track is
        /// used to find a more specific mode. Ski builds "skiing-T-G" from track T and game type G,
        /// bobsleigh builds "bobsleigh-T-C" from crew C. The derived mode is used only if it
        /// exists, has a track and belongs to the same module; otherwise the session mode is
        /// returned unchanged.
        /// </summary>
        private static string PlayedMode(string sessionMode,
            SportBridgeResult result)
        {
            SportMode session = SportCatalog.Find(sessionMode);
            if (session == null || session.Track != null || session.Tutorial != null
                || session.Mission != null || result == null
                || string.IsNullOrEmpty(result.Track)
                || result.Track.Length > TemporaryGroupMemberSafetyLimit) return sessionMode;
            string actual = session.Module == "Whisky" && result.Sport == "skiing"
                ? "skiing-" + result.Track + "-" + result.GameType
                : session.Module == "Jambabob" && result.Sport == "bobsleigh"
                ? "bobsleigh-" + result.Track + "-" + result.Crew.ToString(
                    CultureInfo.InvariantCulture) : null;
            SportMode mode = actual == null ? null : SportCatalog.Find(actual);
            return mode != null && mode.Track != null
                && mode.Module == session.Module ? mode.Id : sessionMode;
        }

        /// <summary>
        /// Long and triple jump are distances where larger wins; every other event is a time where
        /// smaller wins. Equal marks are never better.
        /// </summary>
        private static bool BetterMark(string eventCode, double mark, double than)
        {
            return eventCode == "LongJump" || eventCode == "TripleJump"
                ? mark > than : mark < than;
        }

        /// <summary>
        /// Builds the bests dictionary on first use from stored athletics results and attaches it
        /// to the account, so later calls return the same instance. Saving is left to whoever
        /// persists the account next.
        /// </summary>
        private Dictionary<string, double> SportBests(AccountRecord account)
        {
            if (account.Bests != null)
                return account.Bests;
            var migrated = new Dictionary<string, double>(StringComparer.Ordinal);
            if (account.Results != null)
                foreach (SportResultRecord result in account.Results)
                {
                    if (result == null || SportCatalog.AthleticsUnit(result.Sport) == null
                        || result.Unit != SportCatalog.AthleticsUnit(result.Sport))
                        continue;
                    string code = BestEvent("athletics", result);
                    if (code == null) continue;
                    // Centimetre results below 30 are taken as metres and converted, so 6.45
                    // becomes 645.
                    double mark = result.Unit == "cm" && result.Value < 30
                        ? Math.Round(result.Value * 100) : result.Value;
                    double previous;
                    if (!migrated.TryGetValue(code, out previous)
                        || BetterMark(code, mark, previous))
                        migrated[code] = mark;
                }
            account.Bests = migrated;
            return migrated;
        }
        /// <summary>
        /// The world best is read before this account's own best is updated, so a new notice needs
        /// a result strictly better than the best already on record, including the player's own. No
        /// notice is raised while the world best is still zero.
        /// </summary>
        private void RecordSportBest(AccountRecord account, string modeId,
            SportResultRecord result)
        {
            string eventCode = BestEvent(modeId, result);
            if (eventCode == null) return;
            string holder;
            double world = WorldSportBest(eventCode, out holder);
            Dictionary<string, double> bests = SportBests(account);
            double previous;
            if (!bests.TryGetValue(eventCode, out previous)
                || BetterMark(eventCode, result.Value, previous))
                bests[eventCode] = result.Value;
            if (world > 0 && BetterMark(eventCode, result.Value, world))
                NoteRecord(account, SportRecordTitle(eventCode),
                    result.Value * (eventCode == "LongJump"
                        || eventCode == "TripleJump" ? 10 : 1));
        }

        /// <summary>
        /// The first valid mark seeds the search and only a strictly better mark replaces it, so on
        /// a tie the account earlier in database order keeps the record. The holder is an empty
        /// string when nobody has a mark.
        /// </summary>
        private double WorldSportBest(string eventCode, out string holder)
        {
            double best = 0;
            holder = "";
            foreach (AccountRecord account in database.Accounts)
            {
                if (account == null || account.Avatar == null) continue;
                double mark;
                if (!SportBests(account).TryGetValue(eventCode, out mark))
                    continue;
                if (!Finite(mark) || mark <= 0) continue;
                if (best == 0 || BetterMark(eventCode, mark, best))
                {
                    best = mark;
                    holder = account.Avatar.Name;
                }
            }
            return best;
        }

        /// <summary>
        /// Emits a Lua table keyed by event code covering every athletics record event and every
        /// track mode. Events where both the personal and world marks are zero are left out. A null
        /// account yields an empty table.
        /// </summary>
        private string LuaSportRecords(AccountRecord account)
        {
            var records = new List<string>();
            var events = new List<string>(athleticsRecordEvents);
            foreach (SportMode mode in SportCatalog.All)
                if (mode.Track != null) events.Add(mode.Id);
            if (account != null)
                foreach (string eventCode in events)
                {
                    double scale = eventCode == "LongJump" || eventCode == "TripleJump"
                        ? 10 : 1;
                    string holder;
                    double world = WorldSportBest(eventCode, out holder);
                    double personal;
                    if (!SportBests(account).TryGetValue(eventCode, out personal))
                        personal = 0;
                    if (personal <= 0 && world <= 0) continue;
                    records.Add("[" + LuaString(eventCode) + "]={personal="
                        + Number(Math.Round(personal * scale))
                        + ",world=" + Number(Math.Round(world * scale))
                        + ",holder=" + LuaString(holder) + "}");
                }
            return "{" + string.Join(",", records.ToArray()) + "}";
        }

        private static string OverviewSportName(string activity)
        {
            if (activity == "Athletics") return "Track & Field";
            if (activity == "Soccer") return "Football";
            return activity;
        }
        /// <summary>
        /// Formats minutes, two-digit seconds and truncated hundredths. For example, 83456 ms is
        /// 83.456 s, which gives 1 minute, 23 seconds and 45 hundredths, so "1:23.45".
        /// </summary>
        private static string RaceTimeText(double milliseconds)
        {
            double seconds = milliseconds / 1000d;
            return ((long)(seconds / 60d)).ToString(CultureInfo.InvariantCulture)
                + ":" + ((long)(seconds % 60d)).ToString("00", CultureInfo.InvariantCulture)
                + "." + ((long)(seconds * 100d % 100d)).ToString("00", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Jump marks are centimetres shown as metres, so 645 becomes "6.45 m". Everything else is
        /// treated as a time in milliseconds.
        /// </summary>
        private static string MarkText(string eventCode, double mark)
        {
            return eventCode == "LongJump" || eventCode == "TripleJump"
                ? (mark / 100d).ToString("0.00", CultureInfo.InvariantCulture) + " m"
                : RaceTimeText(mark);
        }
        /// <summary>
        /// Checks the athletics name pairs first, then a track mode's track name. It falls back to
        /// the raw track id, or to the event code when no track mode matches.
        /// </summary>
        private static string RecordName(string eventCode)
        {
            foreach (string[] item in athleticsEventNames)
                if (item[0] == eventCode) return item[1];
            SportMode mode = SportCatalog.Find(eventCode);
            if (mode == null || mode.Track == null) return eventCode;
            string track;
            return trackNames.TryGetValue(mode.Track, out track)
                ? track : mode.Track;
        }
        /// <summary>
        /// Ski modes show their game type, with TimeTrial spelled out. Bobsleigh modes are named by
        /// crew size, and any crew other than 1 or 2 reads as four-man.
        /// </summary>
        private static string RecordKind(string eventCode)
        {
            SportMode mode = SportCatalog.Find(eventCode);
            if (mode == null || mode.Track == null) return "";
            return mode.GameType != null
                ? (mode.GameType == "TimeTrial" ? "Time trial" : mode.GameType)
                : mode.Crew == 1 ? "Skeleton" : mode.Crew == 2 ? "Two-man" : "Four-man";
        }
        /// <summary>
        /// Other activities yield an empty list.
        /// </summary>
        private List<string> RecordEvents(string activity)
        {
            var events = new List<string>();
            if (activity == "Athletics")
                foreach (string[] item in athleticsEventNames) events.Add(item[0]);
            else if (activity == "Ski" || activity == "Bobsleigh")
                foreach (SportMode mode in SportCatalog.All)
                    if (mode.Track != null && mode.Module
                        == (activity == "Ski" ? "Whisky" : "Jambabob"))
                        events.Add(mode.Id);
            return events;
        }
        private static object OverviewRow(bool own, params string[] cells)
        {
            return new { own, cells };
        }
        private static object OverviewSection(string title, List<object> rows,
            int[] widths, params string[] columns)
        {
            return new { title, columns, widths, rows = rows.ToArray() };
        }
        /// <summary>
        /// Unparseable timestamps give an empty string. Parsed ones are shown in the server's local
        /// time as the day number and abbreviated month name.
        /// </summary>
        private static string ResultDay(string recordedUtc)
        {
            DateTime recorded;
            return DateTime.TryParse(recordedUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out recorded)
                ? recorded.ToLocalTime().ToString("d MMM",
                    CultureInfo.InvariantCulture) : "";
        }
        /// <summary>
        /// Results without a ms or cm unit are shown by outcome, and any outcome other than win,
        /// loss or draw reads as Completed.
        /// </summary>
        private static string ResultText(SportResultRecord result)
        {
            if (result.Unit == "ms") return RaceTimeText(result.Value);
            if (result.Unit == "cm")
                return MarkText("LongJump", result.Value < 30
                    ? Math.Round(result.Value * 100) : result.Value);
            return result.Outcome == "win" ? "Won" : result.Outcome == "loss"
                ? "Lost" : result.Outcome == "draw" ? "Draw" : "Completed";
        }
        /// <summary>
        /// Athletics results are named by tutorial code, with endurance shown as 1500m. A timed
        /// result on a track mode takes the track name, and anything else is a generic label chosen
        /// by its unit.
        /// </summary>
        private static string ResultName(SportResultRecord result)
        {
            string code = SportCatalog.AthleticsTutorialCode(result.Sport);
            if (code != null || result.Sport == "endurance")
                return RecordName(code ?? "1500m");
            SportMode mode = result.Mode == null
                ? null : SportCatalog.Find(result.Mode);
            if (mode != null && mode.Track != null && result.Unit == "ms")
                return RecordName(mode.Id);
            return result.Unit == "mission" ? "Mission"
                : result.Unit == "ms" ? "Run" : "Match";
        }
        public void ConfigureRecordTitles(RecordTitleCatalog catalog)
        {
            if (catalog == null)
                throw new ArgumentNullException("catalog");
            lock (gate) recordTitles = catalog;
        }
        /// <summary>
        /// Inverts the code scheme of SportRecordTitle to recover the best-marks key. Activity 11
        /// uses the mode as the event code, and 7 builds a ski mode id from map and mode. Activity
        /// 9 strips the ten-character "PlayerSled" suffix, so mode "2PlayerSled" on map M becomes
        /// "bobsleigh-M-2". Null means the title is not a sport best.
        /// </summary>
        private static string RecordTitleEvent(RecordTitle title)
        {
            if (title.activityId == 11) return title.mode;
            if (title.activityId == 7)
                return "skiing-" + title.map + "-" + title.mode;
            if (title.activityId == 9 && title.mode.EndsWith("PlayerSled",
                StringComparison.Ordinal))
                return "bobsleigh-" + title.map + "-"
                    + title.mode.Substring(0, title.mode.Length - 10);
            return null;
        }
        /// <summary>
        /// Athletics events map to "WR_11_&lt;event&gt;_Default", ski tracks to
        /// "WR_7_&lt;gameType&gt;_&lt;track&gt;" and bobsleigh tracks to
        /// "WR_9_&lt;crew&gt;PlayerSled_&lt;track&gt;". Null means no record title applies.
        /// </summary>
        private RecordTitle SportRecordTitle(string eventCode)
        {
            if (recordTitles == null || eventCode == null) return null;
            foreach (string code in athleticsRecordEvents)
                if (code == eventCode)
                    return recordTitles.Find("WR_11_" + eventCode + "_Default");
            SportMode mode = SportCatalog.Find(eventCode);
            if (mode == null || mode.Track == null) return null;
            return recordTitles.Find(mode.Module == "Whisky"
                ? "WR_7_" + mode.GameType + "_" + mode.Track
                : "WR_9_" + mode.Crew.ToString(CultureInfo.InvariantCulture)
                + "PlayerSled_" + mode.Track);
        }
        /// <summary>
        /// Sport titles pick the best valid mark across all accounts, with ties going to the
        /// earlier account. Titles of activity 5 and 2 instead take the highest training record
        /// under the title's highscore key. Because that comparison starts at zero and is strict, a
        /// zero score never makes a holder. Any other title, or a missing training catalog, has no
        /// holder.
        /// </summary>
        private AccountRecord RecordHolder(RecordTitle title, out double mark)
        {
            mark = 0;
            AccountRecord holder = null;
            string eventCode = RecordTitleEvent(title);
            if (eventCode != null)
            {
                foreach (AccountRecord account in database.Accounts)
                {
                    if (account == null || account.Avatar == null) continue;
                    double value;
                    if (!SportBests(account).TryGetValue(eventCode, out value))
                        continue;
                    if (!Finite(value) || value <= 0) continue;
                    if (holder == null || BetterMark(eventCode, value, mark))
                    {
                        mark = value;
                        holder = account;
                    }
                }
                return holder;
            }
            if (title.activityId != 2 && title.activityId != 5
                || trainingCatalog == null) return null;
            string key = HighscoreKey(title.activityId, title.mode, title.map);
            foreach (AccountRecord account in database.Accounts)
            {
                if (account == null || account.Avatar == null
                    || account.Training == null) continue;
                // Runs for each account before its training record is read.
                EnsureTrainingRecords(account);
                double pointsValue = TrainingRecord(account, key);
                if (pointsValue > mark) { mark = pointsValue; holder = account; }
            }
            return holder;
        }
        /// <summary>
        /// Holding is decided by reference identity, so the account must be the very object
        /// RecordHolder returned from the database.
        /// </summary>
        private bool HoldsRecordTitle(AccountRecord account, string code)
        {
            RecordTitle title = recordTitles == null
                ? null : recordTitles.Find(code);
            double mark;
            return title != null && object.ReferenceEquals(RecordHolder(title,
                out mark), account);
        }
        private static string RecordTitleText(RecordTitle title,
            AccountRecord account)
        {
            return account.Avatar != null && account.Avatar.Gender == "F"
                ? title.female : title.male;
        }
        private static string RecordMarkText(RecordTitle title, double mark)
        {
            return title.activityId == 2 || title.activityId == 5
                ? Math.Round(mark).ToString(CultureInfo.InvariantCulture) + " points"
                : MarkText(title.mode, mark);
        }
        /// <summary>
        /// Returns the text to show under the name and sets code to the title actually displayed. A
        /// record title counts only while the account still holds it, and any other code must
        /// resolve through the quest catalog. Otherwise both come back empty, while the stored
        /// TitleCode is left untouched.
        /// </summary>
        private string WornTitle(AccountRecord account, out string code)
        {
            code = account != null && account.Avatar != null
                && account.Avatar.TitleCode != null
                ? account.Avatar.TitleCode : "";
            if (code == "") return "";
            RecordTitle title = recordTitles == null
                ? null : recordTitles.Find(code);
            string text = title != null
                ? (HoldsRecordTitle(account, code)
                    ? RecordTitleText(title, account) : null)
                : questCatalog == null
                ? null : questCatalog.TitleTextFor(code);
            if (text == null)
            {
                code = "";
                return "";
            }
            return text;
        }

        /// <summary>
        /// Rewrites the profile of every native or sport session of this account. A write failing
        /// with IOException is skipped so the other sessions still refresh.
        /// </summary>
        private void RefreshProfiles(AccountRecord account)
        {
            foreach (LocalSession session in sessions.Values)
                if ((session.Native || session.Sport)
                    && session.AccountId == account.Id)
                    try { WriteProfile(session, account.Avatar); }
                    catch (IOException) { }
        }

        /// <summary>
        /// An empty or null code clears the title. A quest title must be owned and known to the
        /// catalog, and any other code must be a record title the account holds right now.
        /// </summary>
        private object SetAvatarTitle(AccountRecord account, string code)
        {
            code = code ?? "";
            bool owned = code != "" && account.OwnedTitles != null
                && account.OwnedTitles.Contains(code)
                && questCatalog != null
                && questCatalog.TitleTextFor(code) != null;
            if (code != "" && !owned && !HoldsRecordTitle(account, code))
                throw new ArgumentException("This title is not yours to wear.");
            // The database is snapshotted as JSON first so a failed save restores the previous
            // state and then rethrows.
            string old = json.Serialize(database);
            try
            {
                account.Avatar.TitleCode = code == "" ? null : code;
                Save();
            }
            catch
            {
                database = json.Deserialize<AccountDatabase>(old);
                throw;
            }
            RefreshProfiles(account);
            string displayed;
            // The result comes from WornTitle rather than the requested code, so it shows what is
            // actually displayed after the change.
            string text = WornTitle(account, out displayed);
            return new { titleCode = displayed, titleText = text };
        }

        /// <summary>
        /// Changes only memory; the caller is responsible for saving. A newer notice replaces any
        /// earlier one for the same activity, mode and map. Ids come from a per-account counter
        /// that only increases.
        /// </summary>
        private void NoteRecord(AccountRecord account, RecordTitle title,
            double record)
        {
            if (title == null) return;
            if (account.RecordNotices == null)
                account.RecordNotices = new List<RecordNotice>();
            account.RecordNotices.RemoveAll(old => old == null
                || (old.ActivityId == title.activityId && old.Mode == title.mode
                    && old.Map == title.map));
            account.RecordNotices.Add(new RecordNotice
            {
                Id = ++account.RecordNoticeCounter,
                ActivityId = title.activityId, Mode = title.mode,
                Map = title.map, Record = Math.Round(record)
            });
            // New notices are appended at the end, so removing from the front keeps the five most
            // recent.
            while (account.RecordNotices.Count > 5)
                account.RecordNotices.RemoveAt(0);
        }
        /// <summary>
        /// Emits only notices whose record title the account still holds, rebuilding the title code
        /// as "WR_&lt;activity&gt;_&lt;mode&gt;_&lt;map&gt;". Lost records therefore drop out of
        /// the table without being deleted.
        /// </summary>
        private string LuaRecordNotices(AccountRecord account)
        {
            var notices = new List<string>();
            if (account != null && account.RecordNotices != null)
                foreach (RecordNotice notice in account.RecordNotices)
                {
                    if (notice == null || notice.Id < 1 || notice.Mode == null
                        || notice.Map == null || !Finite(notice.Record)
                        || !HoldsRecordTitle(account, "WR_"
                            + notice.ActivityId.ToString(CultureInfo.InvariantCulture)
                            + "_" + notice.Mode + "_" + notice.Map)) continue;
                    notices.Add("{id="
                        + notice.Id.ToString(CultureInfo.InvariantCulture)
                        + ",activityId=" + notice.ActivityId.ToString(
                            CultureInfo.InvariantCulture)
                        + ",mode=" + LuaString(notice.Mode)
                        + ",map=" + LuaString(notice.Map)
                        + ",record=" + Number(notice.Record) + "}");
                }
            return "{" + string.Join(",", notices.ToArray()) + "}";
        }
        /// <summary>
        /// Removes every notice with an id up to the shown one, so acknowledging the newest id also
        /// clears older notices. Ids below 1 are rejected, and an empty list returns without
        /// saving.
        /// </summary>
        private object AcknowledgeRecordNotices(AccountRecord account, int shown)
        {
            if (shown < 1) throw new ArgumentException("Unknown record notice.");
            if (account.RecordNotices == null || account.RecordNotices.Count == 0)
                return new { remaining = 0 };
            string old = json.Serialize(database);
            try
            {
                account.RecordNotices.RemoveAll(notice => notice == null
                    || notice.Id <= shown);
                Save();
            }
            catch
            {
                database = json.Deserialize<AccountDatabase>(old);
                throw;
            }
            RefreshProfiles(account);
            return new { remaining = account.RecordNotices.Count };
        }
        private static object TitleRow(bool worn, string code,
            params string[] cells)
        {
            return new { own = worn, code, cells };
        }
        /// <summary>
        /// The worn code is resolved through WornTitle, so a record title that was lost leaves the
        /// "No title" row marked as worn. The local list named recordTitles holds rows, while
        /// this.recordTitles is the catalog being scanned.
        /// </summary>
        private object TitlesPage(AccountRecord account)
        {
            string worn;
            WornTitle(account, out worn);
            var sections = new List<object>();
            var questTitles = new List<object>();
            if (account.OwnedTitles != null && questCatalog != null)
                foreach (string code in account.OwnedTitles)
                {
                    string text = questCatalog.TitleTextFor(code);
                    if (text != null)
                        questTitles.Add(TitleRow(code == worn, code, text));
                }
            var recordTitles = new List<object>();
            if (this.recordTitles != null)
                foreach (RecordTitle title in this.recordTitles.All)
                {
                    double mark;
                    if (!ReferenceEquals(RecordHolder(title, out mark), account))
                        continue;
                    recordTitles.Add(TitleRow(title.code == worn, title.code,
                        RecordTitleText(title, account),
                        RecordMarkText(title, mark)));
                }
            var rows = new List<object>();
            rows.Add(TitleRow(worn == "", "", "No title"));
            // The row for choosing no title is shown only when at least one title exists to
            // choose.
            if (questTitles.Count + recordTitles.Count > 0)
                sections.Add(OverviewSection("Shown under your name", rows,
                    new[] { 1 }));
            if (questTitles.Count > 0)
                sections.Add(OverviewSection("Titles", questTitles, new[] { 1 }));
            if (recordTitles.Count > 0)
                sections.Add(OverviewSection("Record titles", recordTitles,
                    new[] { 17, 8 },
                    "Held while the record is yours", "Record"));
            var achievements = AchievementRows(account);
            if (achievements.Count > 0)
                sections.Add(OverviewSection("Achievements", achievements,
                    new[] { 12, 13 }, "Achievement", "What was done"));
            return new { view = "Titles", activity = "City", choose = true,
                sections = sections.ToArray() };
        }
        private static string RecordGroupName(int activityId)
        {
            if (activityId == 11) return "Track & Field";
            if (activityId == 9) return "Bobsleigh";
            if (activityId == 7) return "Ski";
            if (activityId == 5) return "Training";
            return "Minigame";
        }
        /// <summary>
        /// City is 0 and shows every group in the fixed order Track &amp; Field, Ski, Bobsleigh,
        /// Training, Minigame. Any other accepted activity shows only its own group, and unknown
        /// activities throw. Titles without a holder and groups without rows are omitted.
        /// </summary>
        private object RecordsPage(AccountRecord account, string activity)
        {
            int activityId = activity == "City" ? 0
                : activity == "Athletics" ? 11 : activity == "Ski" ? 7
                : activity == "Bobsleigh" ? 9 : activity == "Training" ? 5
                : activity == "Minigame" ? 2 : -1;
            if (activityId < 0) throw new ArgumentException("Unknown overview activity.");
            var sections = new List<object>();
            if (recordTitles != null)
                foreach (int groupId in new[] { 11, 7, 9, 5, 2 })
                {
                    if (activityId != 0 && activityId != groupId) continue;
                    var rows = new List<object>();
                    foreach (RecordTitle title in recordTitles.All)
                    {
                        if (title.activityId != groupId) continue;
                        double mark;
                        AccountRecord holder = RecordHolder(title, out mark);
                        if (holder == null) continue;
                        rows.Add(OverviewRow(ReferenceEquals(holder, account),
                            title.details, RecordMarkText(title, mark),
                            holder.Avatar.Name));
                    }
                    if (rows.Count > 0)
                        sections.Add(OverviewSection(RecordGroupName(groupId), rows,
                            new[] { OverviewRankingRows, 7, 8 }, "Record", "Best",
                            "Holder"));
                }
            return new { view = "Records", activity,
                sections = sections.ToArray() };
        }
        /// <summary>
        /// Points are the sum of non-negative RewardExperience from sport and training results
        /// recorded in the last seven days, measured in UTC. Results with unparseable timestamps
        /// are skipped, and accounts with no recent results still rank with zero points.
        /// </summary>
        private object PeriodicRankingPage(AccountRecord account)
        {
            DateTime cutoff = DateTime.UtcNow.AddDays(-7);
            var ranked = new List<KeyValuePair<AccountRecord, long>>();
            foreach (AccountRecord item in database.Accounts)
            {
                if (item == null || item.Avatar == null) continue;
                long points = 0;
                if (item.Results != null)
                    foreach (SportResultRecord result in item.Results)
                    {
                        DateTime day;
                        if (result != null && DateTime.TryParse(result.RecordedUtc,
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out day)
                            && day.ToUniversalTime() >= cutoff)
                            points += Math.Max(0, result.RewardExperience);
                    }
                if (item.Training != null && item.Training.Results != null)
                    foreach (TrainingResultRecord result in item.Training.Results)
                    {
                        DateTime day;
                        if (result != null && DateTime.TryParse(result.RecordedUtc,
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out day)
                            && day.ToUniversalTime() >= cutoff)
                            points += Math.Max(0, result.RewardExperience);
                    }
                ranked.Add(new KeyValuePair<AccountRecord, long>(item, points));
            }
            // Sorts by points, highest first, and breaks ties by ordinal name order so the ranking
            // is stable.
            ranked.Sort((left, right) =>
            {
                int comparison = right.Value.CompareTo(left.Value);
                return comparison != 0 ? comparison
                    : string.CompareOrdinal(left.Key.Avatar.Name, right.Key.Avatar.Name);
            });
            var rows = new List<object>();
            for (int index = 0; index < ranked.Count; index++)
            {
                bool own = ReferenceEquals(ranked[index].Key, account);
                // Only the first OverviewRankingRows places are shown, plus the viewer's own row
                // at its true place when it falls outside them. For example, with a limit of ten
                // and the viewer in 14th, rows 1–10 and 14 appear.
                if (index >= OverviewRankingRows && !own) continue;
                rows.Add(OverviewRow(own, (index + 1).ToString(CultureInfo.InvariantCulture),
                    ranked[index].Key.Avatar.Name,
                    ActivityLevel(ranked[index].Key, "Identity")
                        .ToString(CultureInfo.InvariantCulture),
                    ranked[index].Value.ToString(CultureInfo.InvariantCulture)));
            }
            return new { view = "Periodic", activity = "City",
                sections = new[] { OverviewSection("Last seven days", rows,
                    new[] { 3, 13, 5, 7 }, "#", "Name", "Level", "Points") } };
        }
        /// <summary>
        /// Returns the first club not disbanded whose members include the avatar id. It returns
        /// null when no club matches, when the clubs list is missing, or when the community data
        /// version is not 1.
        /// </summary>
        private PlayerClub ClubOrNone(int avatarId)
        {
            if (database.CommunityVersion != 1 || database.Clubs == null) return null;
            return database.Clubs.Find(c => !c.Disbanded && c.Members.Contains(avatarId));
        }
    }
}
