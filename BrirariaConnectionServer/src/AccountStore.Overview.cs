/*
 * Builds the overview pages a client asks for, and applies the rewards for a finished local sport
 * event. AvatarOverview is the entry point: it checks the view and activity pair and sends
 * city-only pages to their own builders. It assembles the statistics and rankings pages itself,
 * from saved progress, personal and world bests and recent results. Every page is an anonymous
 * object holding a view, an activity and an array of sections built by OverviewSection from
 * OverviewRow rows, whose first argument marks the requesting player's own row. AwardLocalSport is
 * the write path: it updates both the identity progress and the sport's own progress, and credits
 * silver to the inventory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MideNix
{
    public sealed partial class AccountStore
    {
        /// <summary>
        /// Returns a page with no sections when the character has no club. Otherwise it shows a
        /// club summary, then a member table with the president first and the other members after,
        /// in their stored order. Members for whom SocialAvatar returns null are left out, so the
        /// table can be shorter than the member count shown above it.
        /// </summary>
        private object ClubPage(AccountRecord account)
        {
            var sections = new List<object>();
            var club = ClubOrNone(account.Avatar.Id);
            if (club != null)
            {
                var information = new List<object> { OverviewRow(false, "Name", club.Name) };
                if (!String.IsNullOrEmpty(club.Description)) information.Add(OverviewRow(false, "About", club.Description));
                information.Add(OverviewRow(false, "Members", club.Members.Count.ToString(CultureInfo.InvariantCulture)));
                sections.Add(OverviewSection("Club", information, new[] { 2, 5 }));
                var members = new List<object>();
                // Two passes over the same member list: the true pass keeps only the president,
                // and the false pass keeps everyone else.
                foreach (var presidentPass in new[] { true, false })
                {
                    foreach (var memberId in club.Members)
                    {
                        if ((memberId == club.PresidentId) != presidentPass) continue;
                        var member = SocialAvatar(memberId);
                        if (member == null) continue;
                        // The row is marked as the player's own when the member record is the very
                        // object that made the request.
                        members.Add(OverviewRow(
                            object.ReferenceEquals(member, account),
                            member.Avatar.Name,
                            presidentPass ? "President" : "Member",
                            ActivityLevel(member, "Identity").ToString(CultureInfo.InvariantCulture)));
                    }
                }
                sections.Add(OverviewSection("Members", members, new[] { 13, 7, 5 }, "Name", "Role", "Level"));
                // Extra sections are appended after the member table, so they always come last.
                ClubPageExtras(account, club, sections);
            }
            return new { view = "Club", activity = "City", sections = sections.ToArray() };
        }

        /// <summary>
        /// Lists every account that has a character, sorted by name ignoring case, with the avatar
        /// id breaking ties so that equal names keep a stable order. At most 200 rows are listed,
        /// but the requesting player is always added: with 250 characters and the player sorted
        /// 230th, the page holds the first 200 rows plus that one, 201 in all.
        /// </summary>
        private object DirectoryPage(AccountRecord account)
        {
            var accounts = new List<AccountRecord>();
            foreach (var candidate in database.Accounts)
            {
                if (candidate != null && candidate.Avatar != null) accounts.Add(candidate);
            }
            accounts.Sort((left, right) =>
            {
                int comparison = String.Compare(left.Avatar.Name, right.Avatar.Name, StringComparison.OrdinalIgnoreCase);
                return comparison == 0 ? left.Avatar.Id.CompareTo(right.Avatar.Id) : comparison;
            });
            var rows = new List<object>();
            foreach (var candidate in accounts)
            {
                if (rows.Count >= 200 && !ReferenceEquals(candidate, account)) continue;
                // The club column is empty for characters without a club.
                var club = ClubOrNone(candidate.Avatar.Id);
                rows.Add(OverviewRow(
                    ReferenceEquals(candidate, account),
                    candidate.Avatar.Name,
                    ActivityLevel(candidate, "Identity").ToString(CultureInfo.InvariantCulture),
                    club == null ? "" : club.Name));
            }
            return new { view = "Directory", activity = "City", sections = new object[] { OverviewSection("Characters", rows, new[] { 12, 4, 9 }, "Name", "Level", "Club") } };
        }

        /// <summary>
        /// Clubs are listed only when the saved community data is at version 1 and a club list
        /// exists. Disbanded clubs are skipped, and at most 200 rows are kept, in stored order. A
        /// missing president leaves that column empty, and with no rows the page has no sections at
        /// all.
        /// </summary>
        private object ClubDirectoryPage(AccountRecord account)
        {
            var rows = new List<object>();
            var playerClub = ClubOrNone(account.Avatar.Id);
            if (database.CommunityVersion == 1 && database.Clubs != null)
            {
                foreach (var club in database.Clubs)
                {
                    if (club.Disbanded || rows.Count >= 200) continue;
                    var president = SocialAvatar(club.PresidentId);
                    rows.Add(OverviewRow(
                        ReferenceEquals(club, playerClub),
                        club.Name,
                        club.Members.Count.ToString(CultureInfo.InvariantCulture),
                        president == null ? "" : president.Avatar.Name));
                }
            }
            var sections = new List<object>();
            if (rows.Count > 0) sections.Add(OverviewSection("Clubs", rows, new[] { 12, 5, 8 }, "Name", "Members", "President"));
            return new { view = "Clubs", activity = "City", sections = sections.ToArray() };
        }

        /// <summary>
        /// Titles, Periodic, Club, Directory and Clubs exist only for the City activity and throw
        /// for any other. ClubRanking and Records pass the activity to their own builders
        /// unchecked. Statistics and Rankings need an activity listed in overviewActivities. City
        /// is read from the Identity progress axis, so the city page reports overall character
        /// progress.
        /// </summary>
        private object AvatarOverview(AccountRecord account, string view, string activity)
        {
            if (view == "Titles" || view == "Periodic")
            {
                if (activity != "City") throw new ArgumentException("Unknown overview activity.");
                return view == "Titles" ? TitlesPage(account) : PeriodicRankingPage(account);
            }
            if (view == "Club" || view == "Directory" || view == "Clubs")
            {
                if (activity != "City") throw new ArgumentException("Unknown overview activity.");
                return view == "Club" ? ClubPage(account) : view == "Directory" ? DirectoryPage(account) : ClubDirectoryPage(account);
            }
            if (view == "ClubRanking") return ClubRankingPage(account, activity);
            if (view == "Records") return RecordsPage(account, activity);
            if (view != "Statistics" && view != "Rankings") throw new ArgumentException("Unknown overview page.");
            if (activity == null || Array.IndexOf(overviewActivities, activity) < 0) throw new ArgumentException("Unknown overview activity.");
            string activityAxis = activity == "City" ? "Identity" : activity;
            var sections = new List<object>();
            // Ski and Bobsleigh records get an extra run column from RecordKind, and use different
            // column widths.
            bool winterPresentation = activity == "Ski" || activity == "Bobsleigh";
            if (view == "Rankings")
            {
                // Ranks every character by total experience on the chosen axis, highest first,
                // with ties broken by ordinal name comparison.
                var ladder = new List<KeyValuePair<AccountRecord, long>>();
                foreach (var candidate in database.Accounts)
                {
                    if (candidate != null && candidate.Avatar != null) ladder.Add(new KeyValuePair<AccountRecord, long>(candidate, ReadProgress(candidate, activityAxis).Experience));
                }
                ladder.Sort((left, right) =>
                {
                    int comparison = right.Value.CompareTo(left.Value);
                    return comparison == 0 ? String.CompareOrdinal(left.Key.Avatar.Name, right.Key.Avatar.Name) : comparison;
                });
                var ladderRows = new List<object>();
                for (int index = 0; index < ladder.Count; index++)
                {
                    bool self = object.ReferenceEquals(ladder[index].Key, account);
                    // Only the first OverviewRankingRows places are listed, yet the requester's
                    // row is always kept and shows their true place, so a player ranked 57th still
                    // sees 57 below the top list.
                    if (index >= OverviewRankingRows && !self) continue;
                    ladderRows.Add(OverviewRow(self, (index + 1).ToString(CultureInfo.InvariantCulture), ladder[index].Key.Avatar.Name, ActivityLevel(ladder[index].Key, activityAxis).ToString(CultureInfo.InvariantCulture), ladder[index].Value.ToString(CultureInfo.InvariantCulture)));
                }
                sections.Add(OverviewSection("Ranking", ladderRows, new[] { 3, 13, 5, 7 }, "#", "Name", "Level", "Points"));
                PortalRankingSection(account, activity, sections);
                var records = new List<object>();
                foreach (var worldEvent in RecordEvents(activity))
                {
                    string holder;
                    // World records without a positive mark are left out. A record counts as the
                    // player's own when the holder name equals the character name.
                    double mark = WorldSportBest(worldEvent, out holder);
                    if (mark <= 0) continue;
                    bool mine = holder == account.Avatar.Name;
                    if (winterPresentation)
                        records.Add(OverviewRow(mine, RecordName(worldEvent), RecordKind(worldEvent), MarkText(worldEvent, mark), holder));
                    else
                        records.Add(OverviewRow(mine, RecordName(worldEvent), MarkText(worldEvent, mark), holder));
                }
                if (records.Count > 0)
                    sections.Add(winterPresentation
                        ? OverviewSection("Records", records, new[] { 10, 6, 5, 7 }, "Track", "Run", "Record", "Holder")
                        : OverviewSection("Records", records, new[] { 9, 7, 10 }, "Event", "Record", "Holder"));
                return new { view = view, activity = activity, sections = sections.ToArray() };
            }

            var progress = ReadProgress(account, activityAxis);
            int level = ActivityLevel(account, activityAxis);
            long currentLevelExperience = progress.Experience;
            // Experience is stored as a running total. The amount earned inside the current level
            // is found by subtracting what levels 1 to level-1 cost, ExperiencePerLevel times each
            // level. With ExperiencePerLevel 100, level 3 and a total of 450, the code removes 100
            // and 200, leaving 150, shown as 150 / 300. Without progression rules the raw total is
            // shown against a fixed 100.
            if (progressionRules != null) for (int floor = 1; floor < level; floor++) currentLevelExperience -= (long)progressionRules.ExperiencePerLevel * floor;
            long requirement = progressionRules == null ? 100 : (long)progressionRules.ExperiencePerLevel * level;
            bool maximum = progressionRules != null && level == progressionRules.MaximumLevel;
            var summary = new List<object>();
            summary.Add(OverviewRow(false, "Level", level.ToString(CultureInfo.InvariantCulture)));
            summary.Add(OverviewRow(false, "Experience", maximum ? "Maximum level" : currentLevelExperience.ToString(CultureInfo.InvariantCulture) + " / " + requirement.ToString(CultureInfo.InvariantCulture)));
            if (activity == "City")
            {
                summary.Add(OverviewRow(false, "Sport events finished", progress.Completions.ToString(CultureInfo.InvariantCulture)));
                summary.Add(OverviewRow(false, "Training sessions", (account.Training == null ? 0 : account.Training.Completions).ToString(CultureInfo.InvariantCulture)));
                // Counts quests finished at least once; repeated completions of one quest still
                // add only one.
                long finishedQuests = 0;
                if (account.Quests != null && account.Quests.Entries != null)
                {
                    foreach (var questProgress in account.Quests.Entries.Values)
                    {
                        if (questProgress != null && questProgress.Completions > 0) finishedQuests++;
                    }
                }
                summary.Add(OverviewRow(false, "Quests completed", finishedQuests.ToString(CultureInfo.InvariantCulture)));
                summary.Add(OverviewRow(false, "Titles", (account.OwnedTitles == null ? 0 : account.OwnedTitles.Count).ToString(CultureInfo.InvariantCulture)));
                sections.Add(OverviewSection("Character", summary, new[] { 3, 2 }));
                var sports = new List<object>();
                foreach (var sportActivity in overviewActivities)
                {
                    if (sportActivity != "City") sports.Add(OverviewRow(false, OverviewSportName(sportActivity), ActivityLevel(account, sportActivity).ToString(CultureInfo.InvariantCulture), ReadProgress(account, sportActivity).Completions.ToString(CultureInfo.InvariantCulture)));
                }
                sections.Add(OverviewSection("Sports", sports, new[] { 3, 1, 1 }, "Sport", "Level", "Played"));
            }
            else
            {
                // Soccer, Basket and Tennis track wins, losses and draws; the other sports only
                // count finished runs or events.
                bool discreteScore = activity == "Soccer" || activity == "Basket" || activity == "Tennis";
                summary.Add(OverviewRow(false, discreteScore ? "Matches played" : activity == "Athletics" ? "Events finished" : "Runs finished", progress.Completions.ToString(CultureInfo.InvariantCulture)));
                if (discreteScore)
                {
                    summary.Add(OverviewRow(false, "Won", progress.Wins.ToString(CultureInfo.InvariantCulture)));
                    summary.Add(OverviewRow(false, "Lost", progress.Losses.ToString(CultureInfo.InvariantCulture)));
                    summary.Add(OverviewRow(false, "Drawn", progress.Draws.ToString(CultureInfo.InvariantCulture)));
                    long decided = progress.Wins + progress.Losses + progress.Draws;
                    // Draws count in the denominator. Math.Round rounds halves to the even number,
                    // so 1 win in 8 decided matches, which is 12.5, shows as 12 %.
                    if (decided > 0) summary.Add(OverviewRow(false, "Matches won", Math.Round(100.0 * progress.Wins / decided).ToString(CultureInfo.InvariantCulture) + " %"));
                }
                sections.Add(OverviewSection("Progress", summary, new[] { 3, 2 }));
                var bestRows = new List<object>();
                var bests = SportBests(account);
                foreach (var worldEvent in RecordEvents(activity))
                {
                    double mark;
                    // A best counts only when it is stored, finite and positive. Winter sports
                    // omit tracks that have no best, while other sports list every event and show
                    // -- in place of a missing mark.
                    bool recorded = bests.TryGetValue(worldEvent, out mark) && Finite(mark) && mark > 0;
                    if (winterPresentation)
                    {
                        if (recorded) bestRows.Add(OverviewRow(false, RecordName(worldEvent), RecordKind(worldEvent), MarkText(worldEvent, mark)));
                    }
                    else bestRows.Add(OverviewRow(false, RecordName(worldEvent), recorded ? MarkText(worldEvent, mark) : "--"));
                }
                if (bestRows.Count > 0)
                    sections.Add(winterPresentation
                        ? OverviewSection("Personal bests", bestRows, new[] { 13, 8, 7 }, "Track", "Run", "Best")
                        : OverviewSection("Personal bests", bestRows, new[] { 3, 2 }));
            }
            var results = new List<object>();
            if (account.Results != null)
            {
                // Walks the results backwards from the last stored entry and stops once five rows
                // are collected.
                for (int index = account.Results.Count - 1; index >= 0 && results.Count < OverviewResultRows; index--)
                {
                    var result = account.Results[index];
                    if (result == null || result.Sport == null) continue;
                    string resultActivity;
                    // A result whose sport SportActivity rejects with ArgumentException is skipped
                    // instead of failing the whole page.
                    try { resultActivity = SportActivity(result.Sport); } catch (ArgumentException) { continue; }
                    if (activity != "City" && resultActivity != activity) continue;
                    // On the city page, non-athletics results are labelled by sport name and
                    // athletics results by ResultName; sport pages always use ResultName.
                    results.Add(OverviewRow(
                        false,
                        ResultDay(result.RecordedUtc),
                        activity == "City" && resultActivity != "Athletics" ? OverviewSportName(resultActivity) : ResultName(result),
                        ResultText(result)));
                }
            }
            if (results.Count > 0) sections.Add(OverviewSection("Last results", results, new[] { 5, 13, 7 }));
            return new { view = view, activity = activity, sections = sections.ToArray() };
        }

        /// <summary>
        /// Does nothing when no progression rules are loaded. Any outcome other than win, loss or
        /// draw is rewarded with the Finish rule and only adds to completions.
        /// </summary>
        private void AwardLocalSport(AccountRecord account, SportResultRecord result)
        {
            if (progressionRules == null) return;
            EnsureInventory(account);
            var rule = result.Outcome == "win" ? progressionRules.Win
                : result.Outcome == "loss" ? progressionRules.Loss
                : result.Outcome == "draw" ? progressionRules.Draw : progressionRules.Finish;
            string targetActivity = SportActivity(result.Sport);
            var now = DateTime.UtcNow;
            // With per-level silver, the base amount is multiplied by the sport level, taken as at
            // least 1, and capped at 100,000,000; for example, 50 silver at level 4 gives 200.
            var silver = progressionRules.RewardSilverPerLevel
                ? (int)Math.Min((long)rule.Silver * Math.Max(1, ActivityLevel(account, targetActivity)), 100000000L)
                : rule.Silver;
            // Experience buffs are looked up separately for the sport and for the identity axis,
            // which is queried with a null activity, so the two amounts can differ. Silver uses
            // only the sport buff.
            int targetExperience = Raised(rule.Experience, BuffGain(account, "XP", targetActivity, now));
            int identityExperience = Raised(rule.Experience, BuffGain(account, "XP", null, now));
            int targetSilver = Raised(silver, BuffGain(account, "SILVER", targetActivity, now));
            // Each finished event is added to both the identity totals and the sport totals, with
            // a new progress entry built from the current one each time. Checked arithmetic throws
            // OverflowException on overflow instead of wrapping. If the second pass throws, the
            // identity update has already been stored.
            foreach (var activity in new[] { "Identity", targetActivity })
            {
                var current = ReadProgress(account, activity);
                if (account.Progression == null) account.Progression = new PlayerProgression();
                var next = new ActivityProgress
                {
                    Experience = checked(current.Experience + (activity == "Identity" ? identityExperience : targetExperience)),
                    Completions = checked(current.Completions + 1),
                    Wins = current.Wins,
                    Losses = current.Losses,
                    Draws = current.Draws
                };
                if (result.Outcome == "win") next.Wins = checked(next.Wins + 1);
                else if (result.Outcome == "loss") next.Losses = checked(next.Losses + 1);
                else if (result.Outcome == "draw") next.Draws = checked(next.Draws + 1);
                account.Progression.Activities[activity] = next;
            }
            // The reported experience is the sport amount, not the identity amount.
            result.RewardExperience = targetExperience;
            // Silver is clipped so that the balance never passes int.MaxValue: with 2,147,483,000
            // held and 1,000 earned, 647 is credited and recorded.
            result.RewardSilver = (int)Math.Min(targetSilver, 2147483647L - account.Inventory.Silver);
            result.RewardProvenance = progressionRules.Provenance;
            account.Inventory.Silver += result.RewardSilver;
        }
    }
}
