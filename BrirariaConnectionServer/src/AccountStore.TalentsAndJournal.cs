/*
 * Handles talent trees, mission records, quest journals and Duck voucher exchanges for player
 * accounts, inside a partial store class whose shared state is guarded by the single `gate` lock.
 * Read-only queries take that lock themselves and pass their anonymous result objects through a
 * JSON serialize/deserialize round trip, so callers receive plain dictionaries and arrays. Talent
 * changes instead run as closures inside InventoryTransaction, which receives the ticket, the
 * operation and a string describing the request. Every talent response rebuilds the tree view from
 * saved state after the change. The quest journal filters ordinal-sorted quest definitions by
 * requirements, completed-quest conditions and NPC start, end and talk rules, pages them thirty at
 * a time, and attaches the offers of the selected NPC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace MideNix {
    public sealed partial class AccountStore {
        /// <summary>
        /// Returns 0 when the account or item catalog is missing, or when the point calculation
        /// throws InvalidOperationException or ArgumentException, so profile display shows zero
        /// instead of propagating those two failure kinds.
        /// </summary>
        private int ProfileTalentPoints(AccountRecord account, string activity) {
            if (account == null || itemCatalog == null) {
                return 0;
            }
            try { return AvailableTalentPoints(account, activity); }
            catch (InvalidOperationException) { return 0; }
            catch (ArgumentException) { return 0; }
        }

        /// <summary>
        /// For each leaf, canLearn needs a usable, non-quest-only trick that is not owned, has its
        /// prerequisites learned and costs no more than the remaining points. For example, with 3
        /// points available a cost of 2 is learnable and a cost of 4 is not.
        /// </summary>
        private object TalentTreeView(AccountRecord account, string activity) {
            OriginalTrickTree tree = TalentTrees.Require(activity);
            HashSet<string> owned = OwnedTalents(account, activity);
            int available = AvailableTalentPoints(account, activity);
            List<int> ownedIds = new List<int>();
            // The owned item ids are sorted so that the Tricks array does not depend on HashSet
            // enumeration order.
            foreach (string code in owned) ownedIds.Add(Items.Tricks.Require(code).itemId);
            ownedIds.Sort();
            List<object> talents = new List<object>();
            foreach (OriginalTrickLeaf leaf in tree.leaves) {
                OriginalTrick trick = Items.Tricks.Require(leaf.code);
                bool usable = Items.Tricks.Usable(trick.itemId);
                bool questOnly = Items.Tricks.QuestOnly(leaf.code);
                // Unusable and quest-only leaves report a cost of zero; they can never be learned
                // here anyway.
                int cost = usable && !questOnly ? Items.Tricks.LearningCost(leaf.code) : 0;
                bool prerequisites = TalentTrees.PrerequisitesLearned(leaf.code, owned);
                bool learnable = usable && !questOnly && !owned.Contains(leaf.code) && prerequisites && cost <= available;
                talents.Add(new { code = leaf.code, itemId = trick.itemId, data = trick.data,
                    parents = leaf.parents, cost = cost, owned = owned.Contains(leaf.code),
                    questOnly = questOnly, enabled = usable, unlocked = prerequisites, canLearn = learnable });
            }
            // The reset prices fall back to 0 when no progression rules are configured. These are
            // the flat configured prices, while GetTalentResetCosts and ResetTalents may scale the
            // price with the player's level.
            return new { activity = activity, Level = ActivityLevel(account, activity), RemainingPoints = available,
                SpentPoints = SpentTalentPoints(account, activity), TreeState = TalentTrees.Encode(activity, owned), Tricks = ownedIds.ToArray(), leaves = talents.ToArray(),
                resetEnabled = progressionRules != null && progressionRules.TalentResetEnabled,
                resetSilver = progressionRules == null ? 0 : progressionRules.TalentResetSilver,
                resetGold = progressionRules == null ? 0 : progressionRules.TalentResetGold,
                pointGrantProvenance = "reconstructed-private-server-rules", costAndPrerequisiteProvenance = "original-client-description-and-interface" };
        }
        public object GetTalentTree(string ticket, string activity) {
            // The serialize/deserialize round trip turns the anonymous view into the
            // Dictionary<string, object> and object[] shapes that JavaScriptSerializer produces.
            lock (gate) return json.DeserializeObject(json.Serialize(TalentTreeView(RequirePlayer(ticket), activity)));
        }
        /// <summary>
        /// Returns the same sorted item ids as the tree view's Tricks array, without computing any
        /// points.
        /// </summary>
        public object GetOwnedTalents(string ticket, string activity) {
            lock (gate) {
                HashSet<string> owned = OwnedTalents(RequirePlayer(ticket), activity);
                List<int> ids = new List<int>();
                foreach (string code in owned) ids.Add(Items.Tricks.Require(code).itemId);
                ids.Sort();
                return ids.ToArray();
            }
        }
        /// <summary>
        /// The checks run in a fixed order: the trick is known, it is a tree leaf, it is not owned,
        /// its prerequisites are learned, and its cost fits the available points. Only after all of
        /// them pass is anything recorded, so a rejected request changes neither the talent record
        /// nor the inventory.
        /// </summary>
        public object LearnTalent(string ticket, string code, string operation) {
            return InventoryTransaction(ticket, operation, "talent:learn:" + code, delegate(AccountRecord account) {
                OriginalTrick trick = Items.Tricks.Require(code);
                TalentTrees.RequireLeaf(code);
                int cost = Items.Tricks.LearningCost(code);
                HashSet<string> owned = OwnedTalents(account, trick.activity);
                if (owned.Contains(code)) throw new ArgumentException("This talent is already learned.");
                if (!TalentTrees.PrerequisitesLearned(code, owned)) throw new ArgumentException("Learn all original prerequisite talents first.");
                if (cost > AvailableTalentPoints(account, trick.activity)) throw new ArgumentException("Earn more talent points by increasing your level in this sport.");
                if (account.Talents == null) account.Talents = new PlayerTalents();
                // The paid cost is stored against the talent code. The preceding owned check keeps
                // the same code from being added twice.
                account.Talents.Learned.Add(code, cost);
                // The post-increment gives this good the current counter value and advances the
                // counter for the next good. The learned talent is added as a bound item.
                account.Inventory.Goods.Add(new OwnedGood { Id = database.NextGoodId++, ItemId = trick.itemId, Bound = true });
                return TalentTreeView(account, trick.activity);
            });
        }
        /// <summary>
        /// clientExpense is only range-checked here and included in the transaction description;
        /// the closure itself works only from the decoded state string.
        /// </summary>
        public object ValidateTalentTreeUpload(string ticket, string activity, string state, int clientExpense, string operation) {
            if (clientExpense < 0 || clientExpense > 100000) throw new ArgumentException("Invalid original talent point expense.");
            return InventoryTransaction(ticket, operation, json.Serialize(new object[] { "talent:state", activity, state, clientExpense }), delegate(AccountRecord account) {
                HashSet<string> expected = TalentTrees.Decode(activity, state);
                HashSet<string> owned = OwnedTalents(account, activity);
                // Owned codes are narrowed to the tree's network order before the subset test. For
                // example, expected {A, B} against owned {A, B, C} passes, while expected {A, D}
                // with D not owned throws.
                owned.IntersectWith(TalentTrees.NetworkOrder(activity));
                if (!expected.IsSubsetOf(owned)) throw new ArgumentException("Refresh the talent tree: its state contains talents that are not saved.");
                return TalentTreeView(account, activity);
            });
        }

        /// <summary>
        /// This check must run before TalentResetSilver and TalentResetGold, which read
        /// progressionRules without a null check.
        /// </summary>
        private void RequireTalentResetRules() {
            if (progressionRules == null || !progressionRules.TalentResetEnabled) throw new ArgumentException("Talent resetting is not configured.");
        }

        /// <summary>
        /// Uses the flat silver price when the per-level rate is below 1 or the activity is null or
        /// not a progression activity. Otherwise the price is the rate times the level, with the
        /// level counted as at least 1. For example, rate 50 at level 7 gives 350, and level 0
        /// gives 50. Checked arithmetic throws OverflowException rather than wrapping.
        /// </summary>
        private int TalentResetSilver(AccountRecord account, string activity) {
            if (progressionRules.TalentResetSilverPerLevel < 1 || activity == null || Array.IndexOf(progressionActivities, activity) < 0) return progressionRules.TalentResetSilver;
            return checked(progressionRules.TalentResetSilverPerLevel * Math.Max(1, ActivityLevel(account, activity)));
        }

        /// <summary>
        /// Gold is the level divided by LevelsPerGold, rounded up, with the level counted as at
        /// least 1. With 5 levels per gold, level 7 gives (7+4)/5 = 2, level 5 gives 1 and level 0
        /// gives 1.
        /// </summary>
        private int TalentResetGold(AccountRecord account, string activity) {
            if (progressionRules.TalentResetLevelsPerGold < 1 || activity == null || Array.IndexOf(progressionActivities, activity) < 0) return progressionRules.TalentResetGold;
            return (Math.Max(1, ActivityLevel(account, activity)) + progressionRules.TalentResetLevelsPerGold - 1) / progressionRules.TalentResetLevelsPerGold;
        }

        /// <summary>
        /// Returns two alternative prices. The silver price travels in the field named gold and the
        /// gold price in the field named credit, and ResetTalents echoes this same mapping in
        /// paidAmount.
        /// </summary>
        public object GetTalentResetCosts(string ticket, string activity) {
            lock (gate) {
                AccountRecord account = RequirePlayer(ticket);
                TalentTrees.Require(activity);
                RequireTalentResetRules();
                return new object[] { new { gold = TalentResetSilver(account, activity), credit = 0 }, new { gold = 0, credit = TalentResetGold(account, activity) } };
            }
        }

        public object ResetTalents(string ticket, string activity, int silver, int gold, string operation) {
            return InventoryTransaction(ticket, operation, json.Serialize(new object[] { "talent:reset", activity, silver, gold }), delegate(AccountRecord account) {
                TalentTrees.Require(activity);
                RequireTalentResetRules();
                // Exactly one currency must be chosen, at its current price. With prices of 350
                // silver and 2 gold, the pair (350, 0) or (0, 2) is accepted, while (350, 2), (0,
                // 0) or an out-of-date amount is rejected.
                if ((silver != TalentResetSilver(account, activity) || gold != 0) && (silver != 0 || gold != TalentResetGold(account, activity))) throw new ArgumentException("Refresh the original reset price and choose one currency.");
                if (account.Inventory.Silver < silver || account.Inventory.Gold < gold) throw new ArgumentException("You do not have enough currency to reset these talents.");
                // The result is unused; any exception this call raises stops the reset before
                // currency or goods change.
                SpentTalentPoints(account, activity);
                List<OwnedGood> remove = new List<OwnedGood>();
                // Only goods that are tricks of this sport and not quest-only are collected;
                // quest-only talents survive a reset.
                foreach (OwnedGood good in account.Inventory.Goods) {
                    OriginalTrick trick = Items.Tricks.FindItem(good.ItemId);
                    if (trick != null && trick.activity == activity && !Items.Tricks.QuestOnly(trick.code)) remove.Add(good);
                }
                // This check comes before any deduction, so a player is never charged when there
                // is nothing to reset.
                if (remove.Count == 0) throw new ArgumentException("There are no learned talents to reset in this sport.");
                account.Inventory.Silver -= silver;
                account.Inventory.Gold -= gold;
                // Each good is first detached from the loadouts by its id and then removed from
                // the inventory.
                foreach (OwnedGood good in remove) { RemoveGoodFromLoadouts(account, good.Id); account.Inventory.Goods.Remove(good); }
                if (account.Talents != null) {
                    List<string> selected = new List<string>();
                    // Matching codes are collected first and removed afterwards, because a
                    // collection cannot be changed while its keys are being enumerated.
                    foreach (string code in account.Talents.Learned.Keys) if (Items.Tricks.Require(code).activity == activity) selected.Add(code);
                    foreach (string code in selected) account.Talents.Learned.Remove(code);
                }
                // The sport's trick loadout is flagged and the gear refreshed after the removal,
                // so the returned tree reflects the cleared state.
                account.Inventory.TrickLoadouts[activity] = true;
                RefreshGear(account);
                return new { paidAmount = new { gold = silver, credit = gold }, tree = TalentTreeView(account, activity) };
            });
        }

        public object GetMissions(string ticket) {
            lock (gate) {
                AccountRecord account = RequirePlayer(ticket);
                PlayerMissions state = account.Missions;
                // A missing mission record yields an empty list, but a record with a version other
                // than 1 or no entries is treated as corrupt and throws.
                if (state != null && (state.Version != 1 || state.Entries == null)) throw new InvalidOperationException("Saved missions are invalid.");
                List<MissionProgress> entries = new List<MissionProgress>();
                if (state != null) entries.AddRange(state.Entries.Values);
                // Entries are stored under "sport:mission" keys but sorted only by mission code,
                // using ordinal comparison.
                entries.Sort(delegate(MissionProgress a, MissionProgress b) { return string.CompareOrdinal(a.Code, b.Code); });
                return json.DeserializeObject(json.Serialize(new { entries = entries, provenance = "original-client-local-mission", rewards = "reconstructed-private-server-rules" }));
            }
        }

        /// <summary>
        /// Creates the mission record on first use, then replaces the entry for this attempt with a
        /// new object instead of mutating the stored one. For example, 3 attempts with 1 success
        /// plus a failed result becomes 4 attempts, 1 success and 3 failures.
        /// </summary>
        private void RecordLocalMission(AccountRecord account, SportResultRecord result) {
            if (account.Missions == null) account.Missions = new PlayerMissions();
            if (account.Missions.Version != 1 || account.Missions.Entries == null) throw new InvalidOperationException("Saved missions are invalid.");
            string identity = result.Sport + ":" + result.Mission;
            MissionProgress progress;
            if (!account.Missions.Entries.TryGetValue(identity, out progress)) progress = new MissionProgress { Sport = result.Sport, Code = result.Mission };
            if (progress == null || progress.Attempts < 0 || progress.Successes < 0 || progress.Failures < 0) throw new InvalidOperationException("Saved mission progress is invalid.");
            // Only the exact outcome "success" counts as a success; any other outcome is recorded
            // as a failure.
            bool success = result.Outcome == "success";
            // Checked increments throw on overflow, and FirstSuccessUtc keeps its earliest value
            // once it has been set.
            account.Missions.Entries[identity] = new MissionProgress {
                Sport = result.Sport, Code = result.Mission, Attempts = checked(progress.Attempts + 1),
                Successes = checked(progress.Successes + (success ? 1 : 0)), Failures = checked(progress.Failures + (success ? 0 : 1)),
                FirstSuccessUtc = progress.FirstSuccessUtc ?? (success ? result.RecordedUtc : null), LastAttemptUtc = result.RecordedUtc
            };
            // The reward is granted only after the updated entry has been stored.
            if (success) AwardLocalSport(account, result);
        }

        /// <summary>
        /// The catalog is swapped under the lock; until this runs, every use of Quests throws
        /// InvalidOperationException.
        /// </summary>
        public void ConfigureQuests(QuestCatalog catalog) {
            if (catalog == null) throw new ArgumentNullException("catalog");
            lock (gate) questCatalog = catalog;
        }
        private QuestCatalog Quests {
            get { if (questCatalog == null) throw new InvalidOperationException("Quest services are not configured."); return questCatalog; }
        }

        /// <summary>
        /// Returns null when the account has no quest record or no entry for the code. Stored
        /// entries must use status 2 to 4 (active, ready, completed, as the journal filter shows),
        /// while a missing entry is treated elsewhere as status 1. A null EventCounts is replaced
        /// in place with an empty ordinal dictionary.
        /// </summary>
        private static QuestProgress ReadQuest(AccountRecord account, string code) {
            if (account.Quests == null) return null;
            if (account.Quests.Version != 1 || account.Quests.Entries == null) throw new InvalidOperationException("Saved quests are invalid.");
            QuestProgress q;
            if (!account.Quests.Entries.TryGetValue(code, out q)) return null;
            if (q == null || q.Code != code || q.Status < 2 || q.Status > 4 || q.Step < 0 || q.Completions < 0 || q.Objectives == null) throw new InvalidOperationException("Saved quest is invalid.");
            if (q.EventCounts == null) q.EventCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            return q;
        }

        /// <summary>
        /// An unrecognised comparator makes the comparison false, so a requirement that uses it
        /// fails.
        /// </summary>
        private static bool Compare(double actual, string comparator, double expected) {
            switch (comparator) { case "Equal": return actual == expected; case "NotEqual": return actual != expected;
                case "GreaterEqual": return actual >= expected; case "LowerEqual": return actual <= expected;
                case "Greater": return actual > expected; case "Lower": return actual < expected; default: return false; }
        }

        /// <summary>
        /// Counts matching OwnedGood entries, each entry adding one.
        /// </summary>
        private long CountItem(AccountRecord account, long id) {
            long count = 0;
            if (account.Inventory != null) foreach (OwnedGood good in account.Inventory.Goods) if (good.ItemId == id) count++;
            return count;
        }

        private static string AvatarArea(AccountRecord account) {
            if (account == null || account.Avatar == null || string.IsNullOrEmpty(account.Avatar.Zone)) return null;
            // Only zones that belong to a city in one of the three listed regions map to an area
            // label; every other zone yields null.
            foreach (CityLocation city in CityLocations.All) if (city.Scene == account.Avatar.Zone) return city.Region == "Arabia" ? "Arabia1" : city.Region == "France" ? "France2" : city.Region == "England" ? "England2" : null;
            return null;
        }

        /// <summary>
        /// Evaluates a single requirement row; any type or parameter it does not recognise fails
        /// the requirement.
        /// </summary>
        private bool QuestRequirement(AccountRecord account, Dictionary<string, object> requirement) {
            string type = QuestCatalog.Text(requirement, "type"), comparator = QuestCatalog.Text(requirement, "comparator");
            if (type == "HaveXObjects") return Compare(CountItem(account, QuestCatalog.Number(requirement, "objectId", 0)), comparator, QuestCatalog.Number(requirement, "number", 0));
            if (type == "WearItem") { if (account.Inventory != null) foreach (OwnedGood good in account.Inventory.Goods) if (good.ItemId == QuestCatalog.Number(requirement, "objectId", 0) && good.Equipped) return true; return false; }
            // A quest with no saved progress is compared as status 1.
            if (type == "MissionStatus") { QuestProgress q = ReadQuest(account, QuestCatalog.Text(requirement, "mission")); return (q == null ? 1 : q.Status) == QuestCatalog.Number(requirement, "status", 0); }
            if (type == "AvatarActivityAttribute" && QuestCatalog.Text(requirement, "attribute") == "level") return Compare(ActivityLevel(account, QuestCatalog.Text(requirement, "activity")), comparator, QuestCatalog.Number(requirement, "value", 0));
            if (type == "AvatarParameter") { string parameter = QuestCatalog.Text(requirement, "parameter"); object expect = QuestCatalog.Field(requirement, "value");
                if (parameter == "area") return comparator == "Equal" && Convert.ToString(expect, CultureInfo.InvariantCulture) == AvatarArea(account);
                // The gold parameter is compared against Silver and credit against Gold, the same
                // currency mapping used by the reset prices.
                if (parameter == "gold" || parameter == "credit") return account.Inventory != null && Compare(parameter == "gold" ? account.Inventory.Silver : account.Inventory.Gold, comparator, Convert.ToDouble(expect, CultureInfo.InvariantCulture));
                if (parameter == "Gender" || parameter == "gender") return comparator == "Equal" && Convert.ToString(expect, CultureInfo.InvariantCulture) == account.Avatar.Gender;
            }
            if (type == "ClubMember") return account.Avatar != null && MemberClub(account.Avatar.Id) != null;
            return false;
        }
        /// <summary>
        /// Every requirement must pass first. Each condition is a quest code that counts as done
        /// only at status 4. With conditions A (completed) and B (active), useORForConditions gives
        /// true and the default AND gives false. A quest with no conditions is available once its
        /// requirements pass.
        /// </summary>
        private bool QuestAvailable(AccountRecord account, Dictionary<string, object> definition) {
            foreach (Dictionary<string, object> requirement in QuestCatalog.Rows(QuestCatalog.Field(definition, "requirements"))) if (!QuestRequirement(account, requirement)) return false;
            bool present = false, any = false, all = true;
            foreach (string condition in QuestCatalog.Strings(QuestCatalog.Field(definition, "conditions"))) { present = true; QuestProgress q = ReadQuest(account, condition); bool done = q != null && q.Status == 4; any |= done; all &= done; }
            return !present || (QuestCatalog.Flag(definition, "useORForConditions") ? any : all);
        }
        /// <summary>
        /// An NPC matches a rule under the given key when the rule names that NPC and its level
        /// equals the literal "Arabia1", the scene's second path segment (only when the scene has
        /// more than two segments), the full scene or its file name. For a scene "x/y/z", the
        /// levels "y", "x/y/z" and "z" all match. A null or unknown NPC never matches.
        /// </summary>
        private bool QuestNpcPoint(Dictionary<string, object> definition, string key, string npc) {
            OriginalQuestNpc selected;
            if (npc == null || !Quests.Npcs.TryGetValue(npc, out selected)) return false;
            string directory = selected.Scene.Split('/').Length > 2 ? selected.Scene.Split('/')[1] : null;
            foreach (Dictionary<string, object> rule in QuestCatalog.Rows(QuestCatalog.Field(definition, key))) if (QuestCatalog.Text(rule, "npc") == npc) { string level = QuestCatalog.Text(rule, "level"); if (level == "Arabia1" || level == directory || level == selected.Scene || level == Path.GetFileName(selected.Scene)) return true; }
            return false;
        }
        /// <summary>
        /// Requires a native, active session for this account whose world position was updated
        /// within the last 10 seconds, with the first such session used. The avatar must also be in
        /// the NPC's scene and within a squared distance of 250000. For example, offsets of 300,
        /// 400 and 0 give exactly 250000 and are allowed.
        /// </summary>
        private OriginalQuestNpc RequireNearbyNpc(AccountRecord account, string npc) {
            OriginalQuestNpc selected;
            if (npc == null || !Quests.Npcs.TryGetValue(npc, out selected)) throw new ArgumentException("Unknown original Arabia NPC.");
            LocalSession session = null;
            foreach (LocalSession candidate in sessions.Values) if (candidate.Native && candidate.Active && candidate.AccountId == account.Id) { session = candidate; break; }
            if (session == null || (DateTime.UtcNow - session.LastWorldUpdateUtc).TotalSeconds > 10.0) throw new ArgumentException("Enter the city and wait for your character position to update first.");
            double dx = account.Avatar.X - selected.X, dy = account.Avatar.Y - selected.Y, dz = account.Avatar.Z - selected.Z;
            if (account.Avatar.Zone != selected.Scene || dx * dx + dy * dy + dz * dz > 250000.0) throw new ArgumentException("Walk close to this NPC before interacting.");
            return selected;
        }
        /// <summary>
        /// Only active (2) and ready (3) quests get guidance. A ready quest lists its ending NPCs
        /// with a claim action. An active quest lists NPCs named by an unmet MeetNPC objective of
        /// its current step with a talk action, using namedOnly so that state-prefix matching is
        /// skipped. NPCs whose scene is not a known city are left out.
        /// </summary>
        private object[] QuestNpcGuidance(Dictionary<string, object> definition, QuestProgress progress) {
            if (progress == null || (progress.Status != 2 && progress.Status != 3)) return new object[0];
            List<object> points = new List<object>();
            List<string> npcCodes = new List<string>(Quests.Npcs.Keys);
            npcCodes.Sort(StringComparer.Ordinal);
            foreach (string npc in npcCodes) {
                bool match = progress.Status == 3 ? QuestNpcPoint(definition, "ending", npc) : QuestTalkPoint(definition, progress, npc, true);
                if (!match) continue;
                OriginalQuestNpc selected = Quests.Npcs[npc]; CityLocation city = CityLocations.Find(selected.Scene);
                if (city == null) continue; string display = null; if (selected.Attributes != null) selected.Attributes.TryGetValue("RealName", out display);
                points.Add(new { npc = npc, label = display ?? npc, scene = selected.Scene, location = city.Name, region = city.Region, action = progress.Status == 3 ? "claim" : "talk" });
            }
            return points.ToArray();
        }

        public object GetQuestJournal(string ticket, string npc = null, int page = 1, string filter = null) {
            // Arguments are validated before the lock is taken. Filters only apply in the journal
            // itself, so they are rejected whenever an NPC is given.
            if (page < 1 || page > 1000) throw new ArgumentException("Invalid quest journal page.");
            filter = filter ?? "all";
            if (filter != "all" && filter != "active" && filter != "ready" && filter != "completed") throw new ArgumentException("Invalid quest journal filter.");
            if (npc != null && filter != "all") throw new ArgumentException("Quest filters are only available in the journal.");
            lock (gate) {
                AccountRecord account = RequirePlayer(ticket);
                if (npc != null && !Quests.Npcs.ContainsKey(npc)) throw new ArgumentException("Unknown original Arabia NPC.");
                List<object> entries = new List<object>();
                List<string> codes = new List<string>(Quests.Definitions.Keys); codes.Sort(StringComparer.Ordinal);
                foreach (string code in codes) {
                    Dictionary<string, object> definition = Quests.Require(code);
                    QuestProgress q = ReadQuest(account, code);
                    // starts is true only when an NPC was given and it is a starting or ending
                    // point of this quest.
                    bool starts = npc != null && (QuestNpcPoint(definition, "starting", npc) || QuestNpcPoint(definition, "ending", npc));
                    // Without an NPC, starts is always false, so unstarted quests never appear and
                    // every non-public quest is skipped. With an NPC, an unstarted quest appears
                    // only if that NPC starts or ends it and the quest is available. A started
                    // quest appears only if the NPC starts or ends it, or is a talk target of its
                    // current step.
                    if (!PublicQuest(definition) || ((q == null && (!starts || !QuestAvailable(account, definition))) || (npc != null && !starts && (q == null || !QuestTalkPoint(definition, q, npc, false))))) continue;
                    // The filters map active, ready and completed to statuses 2, 3 and 4;
                    // unstarted quests are excluded by any filter other than all.
                    if (filter != "all" && (q == null || q.Status != (filter == "active" ? 2 : filter == "ready" ? 3 : 4))) continue;
                    string challengeMode = null;
                    // The challenge mode is reported only for active quests with an unofficial
                    // challenge. An ArgumentException from the lookup is swallowed and leaves the
                    // mode null.
                    if (q != null && q.Status == 2) { try { QuestChallengeSpec challenge = QuestChallenge(account, code); challengeMode = challenge.Official ? null : challenge.SportModeId; } catch (ArgumentException) { } }
                    entries.Add(new { code = code, id = QuestCatalog.Number(definition, "id", 0), status = q == null ? 1 : q.Status, step = q == null ? 0 : q.Step,
                        objectives = q == null ? new long[0] : new List<long>(q.Objectives).ToArray(), completions = q == null ? 0L : q.Completions,
                        available = QuestAvailable(account, definition), canAccept = QuestNpcPoint(definition, "starting", npc), canClaim = QuestNpcPoint(definition, "ending", npc), canTalk = q != null && QuestTalkPoint(definition, q, npc, false), challengeMode = challengeMode,
                        guidance = npc == null ? QuestNpcGuidance(definition, q) : new object[0], definition = definition });
                }
                // Pages hold 30 entries. For example, with 65 entries, page 2 covers 30 to 59 with
                // hasMore true, page 3 covers 60 to 64 with hasMore false, and page 4 clamps its
                // start to 65 and returns an empty page.
                int total = entries.Count, start = Math.Min(total, (page - 1) * 30), size = Math.Min(30, total - start);
                List<object> pageEntries = entries.GetRange(start, size);
                // The NPC (possibly null) is passed to each offer helper; Duck offers, for
                // instance, are empty when no NPC is given.
                return json.DeserializeObject(json.Serialize(new { entries = pageEntries, page = page, total = total, hasMore = start + pageEntries.Count < total, duckRewards = GetDuckRewardOffers(account, npc), flightOffers = GetNativeAirportFlightOffers(npc), trainingOffers = GetNativeNpcTrainingOffers(npc), healthOffers = GetNativeHealthOffers(npc), lessonOffers = GetNativeTrainerLessons(npc), techniqueOffers = GetNativeTrainerTechniqueOffers(npc), communityOffers = CommunityOffers(npc), provenance = "original-client-quest-definitions", runtime = "reconstructed-private-server", supportedEvents = new[] { "EnterZone", "IsInLevel", "MeetNPC", "HaveXObjects", "AvatarParameter", "UseMachine" } }));
            }
        }
        private bool IsDuckRewardNpc(string npc) {
            // An NPC counts as a Duck reward NPC when it is both a starting and an ending point of
            // either listed nest quest.
            foreach (string code in new[] { "Ducks_Nest_01", "Ducks_Nest_01_UK" }) { Dictionary<string, object> definition = Quests.Require(code); if (QuestNpcPoint(definition, "starting", npc) && QuestNpcPoint(definition, "ending", npc)) return true; }
            return false;
        }
        private long DuckVoucherCost(Dictionary<string, object> definition) {
            List<Dictionary<string, object>> steps = new List<Dictionary<string, object>>(QuestCatalog.Rows(QuestCatalog.Field(definition, "steps")));
            // The exchange definition must be hidden, of category DucksNest and without steps,
            // otherwise it is rejected as invalid data.
            if (QuestCatalog.Flag(definition, "visible") || QuestCatalog.Text(definition, "category") != "DucksNest" || steps.Count != 0) throw new InvalidDataException("The original Duck Nest exchange definition is not a hidden reward-only entry.");
            OriginalItem voucher = Items.GetByCode("MIS_Duck_Voucher_01"); long cost = 0; int count = 0;
            foreach (Dictionary<string, object> item in QuestCatalog.Rows(QuestCatalog.Field(QuestCatalog.Map(QuestCatalog.Field(definition, "rewards")), "others"))) {
                // The cost comes from a DELETE_ITEM reward row whose item id and code both match
                // the voucher.
                if (QuestCatalog.Text(item, "type") == "DELETE_ITEM" && QuestCatalog.Number(item, "itemTypeId", 0) == voucher.id && QuestCatalog.Text(item, "itemTypeCode") == voucher.data.code) { cost = QuestCatalog.Number(item, "quantity", 0); count++; }
            }
            // Exactly one matching row is required; two rows throw even if they state the same
            // quantity. The cost must lie between 1 and 10000.
            if (count != 1 || cost < 1 || cost > 10000) throw new InvalidDataException("The original Duck Voucher exchange cost is missing or ambiguous.");
            return cost;
        }
        private object[] GetDuckRewardOffers(AccountRecord account, string npc) {
            if (string.IsNullOrEmpty(npc) || !IsDuckRewardNpc(npc)) return new object[0];
            // The balance counts voucher goods once and is reused for every offer.
            OriginalItem voucher = Items.GetByCode("MIS_Duck_Voucher_01"); long balance = CountItem(account, voucher.id); List<object> offers = new List<object>();
            foreach (string code in DuckRewardCodes) {
                Dictionary<string, object> definition = Quests.Require(code), rewards = QuestCatalog.Map(QuestCatalog.Field(definition, "rewards"));
                long cost = DuckVoucherCost(definition); QuestProgress progress = ReadQuest(account, code); bool repeatable = QuestCatalog.Flag(definition, "repeatable");
                // The label starts from the gold amount, formatted with thousands separators when
                // positive. It is then overridden by the first reward item, if any, and finally by
                // the last TITLE reward found.
                string primaryName = "Reward"; long primaryQuantity = QuestCatalog.Number(rewards, "gold", 0);
                if (primaryQuantity > 0) primaryName = string.Format(CultureInfo.InvariantCulture, "{0:N0} ECU", primaryQuantity);
                // Only the first item row is used, and the checked cast throws OverflowException
                // when the id does not fit in an int.
                foreach (Dictionary<string, object> item in QuestCatalog.Rows(QuestCatalog.Field(rewards, "items"))) { string itemCode = QuestCatalog.Text(item, "itemTypeCode"); primaryName = itemCode == "M_Body_DressDuck_AA_01" ? "Duck outfit" : Items.DisplayName(checked((int)QuestCatalog.Number(item, "itemTypeId", 0))); break; }
                foreach (Dictionary<string, object> other in QuestCatalog.Rows(QuestCatalog.Field(rewards, "others"))) if (QuestCatalog.Text(other, "type") == "TITLE") primaryName = Quests.TitleTextFor(QuestCatalog.Text(other, "titleTypeCode")) ?? "Original title";
                // && binds tighter than ||, so a repeatable offer is never marked as owned. A
                // non-repeatable offer is owned when its quest is completed, or, for the
                // achievement entry only, when the Competitive_Duck title is already held.
                bool owned = !repeatable && (progress != null && progress.Status == 4 || code == "Ducks_Nest_Achievement" && account.OwnedTitles != null && account.OwnedTitles.Contains("Competitive_Duck"));
                // An offer is available when it is not owned and the balance covers the cost; with
                // a cost of 5 and 3 vouchers it is unavailable.
                offers.Add(new { code = code, reward = primaryName, voucherCost = cost, ownedVouchers = balance, available = !owned && balance >= cost, repeatable = repeatable, alreadyClaimed = owned });
            }
            return offers.ToArray();
        }
        /// <summary>
        /// An explicit npc field is matched as a pattern. Otherwise, unless namedOnly is set, the
        /// state must equal the NPC code or start with the code plus "_". It is rejected when a
        /// longer NPC code also matches, so with NPCs Guide and Guide_North, the state
        /// Guide_North_2 belongs only to Guide_North.
        /// </summary>
        private bool TalkObjectiveAt(Dictionary<string, object> validation, string npc, bool namedOnly = false) {
            if (QuestCatalog.Field(validation, "npc") != null) return LuaNpcPattern(QuestCatalog.Text(validation, "npc"), npc);
            string state = QuestCatalog.Text(validation, "state");
            if (namedOnly || state == null || string.IsNullOrEmpty(npc) || (state != npc && !state.StartsWith(npc + "_", StringComparison.Ordinal))) return false;
            foreach (string code in Quests.Npcs.Keys) if (code.Length > npc.Length && (state == code || state.StartsWith(code + "_", StringComparison.Ordinal))) return false;
            return true;
        }
        /// <summary>
        /// Only active quests whose step index lies within the defined steps qualify. The result is
        /// true when any objective of the current step is not yet completed, is of type MeetNPC and
        /// points at this NPC. Callers must pass non-null progress.
        /// </summary>
        private bool QuestTalkPoint(Dictionary<string, object> definition, QuestProgress progress, string npc, bool namedOnly = false) {
            if (progress.Status != 2) return false;
            List<Dictionary<string, object>> steps = new List<Dictionary<string, object>>(QuestCatalog.Rows(QuestCatalog.Field(definition, "steps")));
            if (progress.Step >= steps.Count) return false;
            foreach (Dictionary<string, object> objective in QuestCatalog.Rows(QuestCatalog.Field(steps[progress.Step], "objectives"))) {
                Dictionary<string, object> validation = QuestCatalog.Map(QuestCatalog.Field(objective, "validation"));
                if (!progress.Objectives.Contains(QuestCatalog.Number(objective, "id", 0)) && QuestCatalog.Text(validation, "type") == "MeetNPC" && TalkObjectiveAt(validation, npc, namedOnly)) return true;
            }
            return false;
        }
    }
}
