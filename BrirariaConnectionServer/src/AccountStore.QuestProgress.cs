/*
 * Drives quest progress for one account. A conversation or game event is checked against the
 * objectives of the quest's current step, satisfied objectives are recorded, and AdvanceQuest
 * moves through the steps until one is incomplete, then marks the quest completed. Objective
 * checks branch on the validation type and read health, inventory, zone, quiz values, training
 * results and worn loadouts. AwardQuest applies a quest's rewards to the inventory, progression
 * and titles, then re-checks every quest in progress, because rewards can change state-based
 * conditions. The remaining methods back the city services: they check the community save, find
 * the right nearby character and a live city session, validate text, resolve mail recipients and
 * build what a player sees of a letter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MideNix
{
    public sealed partial class AccountStore
    {
        /// <summary>
        /// Records one talk with npc for the current step. Only the first unrecorded MeetNPC
        /// objective that TalkObjectiveAt accepts for this npc is taken. If
        /// Quests.FindDialogueRoute links it to an exchange quest, that quest must start and end at
        /// the same npc and be available; its rewards are paid and its entry is rewritten as status
        /// 4 (accepted, completed and claimed now). The objective is then recorded,
        /// HandOverAtObjective runs and AdvanceQuest re-checks the step. The method throws when no
        /// objective matches.
        /// </summary>
        private void QuestConversation(AccountRecord account, Dictionary<string, object> definition, QuestProgress progress, string npc)
        {
            var steps = new List<Dictionary<string, object>>(QuestCatalog.Rows(QuestCatalog.Field(definition, "steps")));
            // A step index equal to the step count means AdvanceQuest has already moved past the
            // last step, so no conversation is left to record.
            if (progress.Step >= steps.Count) throw new ArgumentException("This quest has no current conversation.");
            foreach (var objective in QuestCatalog.Rows(QuestCatalog.Field(steps[progress.Step], "objectives")))
            {
                long id = QuestCatalog.Number(objective, "id", 0);
                // Skipping recorded objectives stops one npc from satisfying the same talk twice
                // and lets a later talk in the step be found.
                if (progress.Objectives.Contains(id)) continue;
                var validation = QuestCatalog.Map(QuestCatalog.Field(objective, "validation"));
                if (QuestCatalog.Text(validation, "type") != "MeetNPC" || !TalkObjectiveAt(validation, npc, false)) continue;
                string state = QuestCatalog.Text(validation, "state");
                var route = Quests.FindDialogueRoute(progress.Code, progress.Step, id, state, npc);
                if (route != null)
                {
                    var exchange = Quests.Require(route.exchangeQuest);
                    if (!QuestNpcPoint(exchange, "starting", npc) ||
                        !QuestNpcPoint(exchange, "ending", npc) ||
                        !QuestAvailable(account, exchange)) throw new ArgumentException("The original dialogue exchange is unavailable at this character.");
                    // If AwardQuest throws (for example, required items are missing), neither the
                    // exchange entry nor this objective is recorded. AwardQuest also re-runs
                    // objectives for all quests in progress.
                    AwardQuest(account, exchange);
                    // The previous entry is read before it is overwritten so the completion count
                    // carries over; checked makes an overflow throw instead of wrapping.
                    var previous = ReadQuest(account, route.exchangeQuest);
                    account.Quests.Entries[route.exchangeQuest] = new QuestProgress
                    {
                        Code = route.exchangeQuest,
                        Status = 4,
                        AcceptedUtc = DateTime.UtcNow.ToString("o"),
                        CompletedUtc = DateTime.UtcNow.ToString("o"),
                        ClaimedUtc = DateTime.UtcNow.ToString("o"),
                        Completions = checked((previous == null ? 0 : previous.Completions) + 1)
                    };
                }
                // Only the latest talk is kept; it replaces any earlier conversation record on
                // this quest.
                progress.LastConversation = new QuestConversationRecord
                {
                    Npc = npc,
                    State = state,
                    ObjectiveId = id,
                    RecordedUtc = DateTime.UtcNow.ToString("o")
                };
                progress.Objectives.Add(id);
                HandOverAtObjective(account, id);
                // Passing no event type means event objectives cannot newly match in this pass,
                // but ones already recorded stay recorded. The step can therefore finish once this
                // talk completes the set.
                AdvanceQuest(account, definition, progress, null, null);
                return;
            }
            throw new ArgumentException("This character has no unfinished conversation in the current quest step.");
        }
        /// <summary>
        /// Types whose truth comes from current account state rather than a one-off event.
        /// AdvanceQuest un-records an objective only when it is of one of these types and flagged
        /// reversible.
        /// </summary>
        private static bool PersistentObjective(Dictionary<string, object> validation)
        {
            string type = QuestCatalog.Text(validation, "type");
            return type == "HaveXObjects" || type == "AvatarParameter" || type == "AvatarHealth" || type == "IsInLevel";
        }

        /// <summary>
        /// True only for the LowerEqual comparator when current over maximum health is at or below
        /// healthRatio. For example, 30 of 120 health gives 0.25, which meets a ratio of 0.3 but
        /// not 0.2. A missing, non-numeric, NaN, infinite or out-of-range ratio returns false
        /// instead of throwing.
        /// </summary>
        private static bool HealthObjectiveSatisfied(AccountRecord account, Dictionary<string, object> validation)
        {
            // A maximum health of zero or less is rejected here, which also keeps the later
            // division from dividing by zero.
            if (account == null || account.Avatar == null || account.Avatar.MaxHealth <= 0) return false;
            object rawRatio = QuestCatalog.Field(validation, "healthRatio");
            if (rawRatio == null) return false;
            double ratio;
            try { ratio = Convert.ToDouble(rawRatio, CultureInfo.InvariantCulture); }
            catch (Exception) { return false; }
            if (Double.IsNaN(ratio) || Double.IsInfinity(ratio) || ratio < 0 || ratio > 1) return false;
            if (QuestCatalog.Text(validation, "comparator") != "LowerEqual") return false;
            // The health is cast to double so the ratio is not truncated by integer division.
            return ((double)account.Avatar.CurrentHealth / account.Avatar.MaxHealth) <= ratio;
        }

        /// <summary>
        /// Has no training result, so a UseMachine objective can never be satisfied through this
        /// overload.
        /// </summary>
        private bool ObjectiveSatisfied(AccountRecord account, Dictionary<string, object> validation, string type, string payload)
        {
            return ObjectiveSatisfiedWithTraining(account, validation, type, payload, null);
        }

        /// <summary>
        /// State-based types (AvatarHealth, HaveXObjects, AvatarParameter, IsInLevel) are judged
        /// from the account whatever event triggered the check, so any refresh can meet them. Event
        /// types also need type to name the current event, and the optional arguments carry that
        /// event's details. Unknown types return false.
        /// </summary>
        private bool ObjectiveSatisfiedWithTraining(AccountRecord account, Dictionary<string, object> validation, string type, string payload, TrainingResultRecord training, string entityClassName = null, string entityState = null, string quizCode = null, double? quizValue = null)
        {
            string wanted = QuestCatalog.Text(validation, "type");
            if (wanted == "AvatarHealth") return HealthObjectiveSatisfied(account, validation);
            if (wanted == "HaveXObjects" || wanted == "AvatarParameter") return QuestRequirement(account, validation);
            if (wanted == "QuizResult")
            {
                // The quiz code must match the objective's and the reported value must be finite
                // before any comparison is made.
                if (quizCode != QuestCatalog.Text(validation, "quizCode") || quizValue == null || !Finite(quizValue.Value)) return false;
                double needed;
                if (!TryFiniteNumber(QuestCatalog.Field(validation, "value"), out needed) || needed < 0) return false;
                // Without a comparator the check is GreaterEqual: a quiz value of 7 meets a needed
                // value of 5.
                string predicate = QuestCatalog.Text(validation, "comparator") ?? "GreaterEqual";
                return Compare(quizValue.Value, predicate, needed);
            }
            // Exact, case-sensitive comparison of the avatar's current zone with the level text.
            if (wanted == "IsInLevel") return account.Avatar.Zone == QuestCatalog.Text(validation, "level");
            if (wanted == "EnterZone")
            {
                // The zone text is used as a regular expression and may match anywhere in the
                // payload unless it anchors itself. If matching runs past 50 ms, Regex throws
                // RegexMatchTimeoutException, which this method does not catch.
                string expression = QuestCatalog.Text(validation, "zone");
                return type == "EnterZone"
                    && !string.IsNullOrEmpty(expression)
                    && !string.IsNullOrEmpty(payload)
                    && Regex.IsMatch(payload, expression, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
            }
            if (wanted == "TouchEntity") return type == "TouchEntity" && entityClassName == QuestCatalog.Text(validation, "entityClassName");
            if (wanted == "ReachEntitySpecificState") return type == "ReachEntitySpecificState" && entityClassName == QuestCatalog.Text(validation, "entityClassName") && entityState == QuestCatalog.Text(validation, "state");
            // From here on, the event type must equal the objective type.
            if (wanted != type) return false;
            if (wanted == "ManualValidation") return true;
            // A MeetNPC objective that has a state can only be met through QuestConversation. A
            // stateless one is tested with LuaNpcPattern against the payload.
            if (wanted == "MeetNPC") return QuestCatalog.Field(validation, "state") == null && LuaNpcPattern(QuestCatalog.Text(validation, "npc"), payload);
            if (wanted == "UseItem")
            {
                if (payload == null) return false;
                // The payload must equal itemId written as plain invariant decimal text, with no
                // separators or padding.
                return QuestCatalog.Number(validation, "itemId", 0).ToString(CultureInfo.InvariantCulture) == payload;
            }
            return wanted == "UseMachine" && UseMachineSatisfied(account, validation, payload, training);
        }

        /// <summary>
        /// Maps grade text to a rank where 1 is best (S) and 8 is worst (E). Numeric values pass
        /// through unchanged. Unknown text or an unconvertible value gives 0, which
        /// UseMachineSatisfied treats as a failed check.
        /// </summary>
        private static int OriginalTrainingGrade(object raw)
        {
            var text = raw as string;
            if (text == null)
            {
                try { return Convert.ToInt32(raw, CultureInfo.InvariantCulture); }
                catch { return 0; }
            }
            switch (text)
            {
                case "Training.Grades.S": return 1;
                case "Training.Grades.AAA": return 2;
                case "Training.Grades.AA": return 3;
                case "Training.Grades.A": return 4;
                case "Training.Grades.B": return 5;
                case "Training.Grades.C": return 6;
                case "Training.Grades.D": return 7;
                case "Training.Grades.E": return 8;
                default: return 0;
            }
        }

        /// <summary>
        /// Needs a training result, and the validation's machine, the payload and
        /// TrainingMachinePredicate of the result's machine type must all be the same text. Each
        /// threshold present in the validation must then be met, absent ones are skipped, and
        /// finally the required items must be worn.
        /// </summary>
        private bool UseMachineSatisfied(AccountRecord account, Dictionary<string, object> validation, string payload, TrainingResultRecord result)
        {
            if (result == null || string.IsNullOrEmpty(payload) || QuestCatalog.Text(validation, "machine") != payload || TrainingMachinePredicate(result.MachineType) != payload) return false;
            object rawGrade = QuestCatalog.Field(validation, "grade");
            if (rawGrade != null)
            {
                int grade = OriginalTrainingGrade(rawGrade);
                // A lower rank is a better grade, so the evaluation must not exceed it: a required
                // AA (3) is met by evaluations 1 to 3 but not 4.
                if (grade < 1 || result.Evaluation > grade) return false;
            }
            object rawEfficiency = QuestCatalog.Field(validation, "efficiency");
            if (rawEfficiency != null)
            {
                double threshold;
                if (!TryFiniteNumber(rawEfficiency, out threshold) || threshold < 0 || threshold > 1) return false;
                // Recorded efficiency up to 1 is read as a fraction and anything larger as a
                // percentage, so 85 becomes 0.85, which meets a threshold of 0.8.
                double recordedRatio = result.Efficiency <= 1 ? result.Efficiency : result.Efficiency / 100.0;
                if (recordedRatio < threshold) return false;
            }
            object rawScore = QuestCatalog.Field(validation, "score");
            if (rawScore != null)
            {
                double limit;
                // Score and difficulty are upper limits: the result passes only at or below the
                // limit.
                if (!TryFiniteNumber(rawScore, out limit) || result.Score > limit) return false;
            }
            object rawDifficulty = QuestCatalog.Field(validation, "difficulty");
            if (rawDifficulty != null)
            {
                double limit;
                if (!TryFiniteNumber(rawDifficulty, out limit) || result.Difficulty > limit) return false;
            }
            return RequiredItemsWorn(account, validation);
        }

        /// <summary>
        /// Null means no item requirement and counts as well formed. Otherwise there must be one to
        /// eight rows, each holding only itemTypeCode and activity, with a non-empty code no longer
        /// than RemoteOptionKeyLength and an activity listed in equipmentActivities. An empty list
        /// returns false.
        /// </summary>
        internal static bool RequiredItemsWellFormed(object raw)
        {
            if (raw == null) return true;
            int count = 0;
            foreach (var required in QuestCatalog.Rows(raw))
            {
                // The counter is increased before the test, so the ninth row fails.
                if (++count > 8) return false;
                foreach (string key in required.Keys) if (key != "itemTypeCode" && key != "activity") return false;
                string itemCode = QuestCatalog.Text(required, "itemTypeCode");
                string activity = QuestCatalog.Text(required, "activity");
                if (string.IsNullOrEmpty(itemCode) || itemCode.Length > RemoteOptionKeyLength || activity == null || !equipmentActivities.Contains(activity)) return false;
            }
            return count > 0;
        }

        /// <summary>
        /// Returns null when every required item is worn in its activity's loadout; otherwise
        /// returns a player-facing reason for the first row that fails. Each loadout slot's good id
        /// is looked up among owned goods and compared by item type, so any owned copy of that item
        /// type counts.
        /// </summary>
        private string RequiredItemsMissing(AccountRecord account, Dictionary<string, object> validation)
        {
            object raw = QuestCatalog.Field(validation, "requiredItems");
            if (raw == null) return null;
            if (!RequiredItemsWellFormed(raw)) return "This objective asks for an item in a way that is not understood.";
            foreach (var required in QuestCatalog.Rows(raw))
            {
                OriginalItem item;
                // Only ArgumentException from the code lookup becomes a message; any other
                // exception propagates.
                try { item = Items.GetByCode(QuestCatalog.Text(required, "itemTypeCode")); }
                catch (ArgumentException) { return "This objective asks for an item the released game does not have."; }
                string activity = QuestCatalog.Text(required, "activity");
                bool worn = false;
                if (account.Inventory != null && account.Inventory.Loadouts != null)
                {
                    Dictionary<string, long> setup;
                    if (account.Inventory.Loadouts.TryGetValue(activity, out setup))
                    {
                        foreach (long goodId in setup.Values)
                        {
                            // A slot whose good id is no longer owned finds null and is skipped.
                            var good = account.Inventory.Goods.Find(owned => owned.Id == goodId);
                            if (good != null && good.ItemId == item.id)
                            {
                                worn = true;
                                break;
                            }
                        }
                    }
                }
                // Known activity codes get readable equipment names; any other code is shown as
                // written, followed by the word equipment.
                if (!worn) return "Put on the item this objective asks for (its text names it) in your " + (activity == "Identity" ? "city clothes" : activity == "Soccer" ? "Football equipment" : activity == "Basket" ? "Basketball equipment" : activity == "Athletics" ? "Track & Field equipment" : activity + " equipment") + " first.";
            }
            return null;
        }

        private bool RequiredItemsWorn(AccountRecord account, Dictionary<string, object> validation)
        {
            return RequiredItemsMissing(account, validation) == null;
        }

        /// <summary>
        /// Runs before a quest challenge is played. A missing worn item is thrown as
        /// ArgumentException carrying the player-facing reason, and then RequireMatchKind checks
        /// the challenge against the official flag.
        /// </summary>
        private QuestChallengeSpec QuestChallengeToPlay(AccountRecord account, string code, bool official = false)
        {
            var challenge = QuestChallenge(account, code);
            string reason = RequiredItemsMissing(account, challenge.Parameters);
            if (reason != null) throw new ArgumentException(reason);
            RequireMatchKind(challenge, official);
            return challenge;
        }

        private static bool TryFiniteNumber(object raw, out double value)
        {
            try
            {
                value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
                return !Double.IsNaN(value) && !Double.IsInfinity(value) && Math.Abs(value) <= 1000000;
            }
            catch
            {
                value = 0;
                return false;
            }
        }

        /// <summary>
        /// Starting at the current step, each objective is recorded when satisfied, machine uses
        /// are counted, and unsatisfied reversible state-based objectives are un-recorded. A step finishes only
        /// when every objective id is recorded. Then the step advances, machine counts reset, and
        /// the event arguments are cleared so one event cannot also satisfy the next step, which is
        /// checked for state-based conditions only. Passing the last step sets status 3 and the
        /// completion time.
        /// </summary>
        private void AdvanceQuest(AccountRecord account, Dictionary<string, object> definition, QuestProgress progress, string type = null, string payload = null, TrainingResultRecord training = null, string entityClassName = null, string entityState = null, string quizCode = null, double? quizValue = null)
        {
            var steps = new List<Dictionary<string, object>>(QuestCatalog.Rows(QuestCatalog.Field(definition, "steps")));
            while (progress.Step < steps.Count)
            {
                bool complete = true;
                foreach (var objective in QuestCatalog.Rows(QuestCatalog.Field(steps[progress.Step], "objectives")))
                {
                    long id = QuestCatalog.Number(objective, "id", 0);
                    var validation = QuestCatalog.Map(QuestCatalog.Field(objective, "validation"));
                    bool satisfied = ObjectiveSatisfiedWithTraining(account, validation, type, payload, training, entityClassName, entityState, quizCode, quizValue);
                    if (QuestCatalog.Text(validation, "type") == "ReachEntitySpecificState")
                        satisfied = type == "ReachEntitySpecificState" && entityState == QuestCatalog.Text(validation, "state") && Quests.IsOriginalStateOnlyClickableObjective(QuestCatalog.Text(definition, "codeName"), id, "ReachEntitySpecificState", entityState);
                    // Qualifying training sessions are counted per objective, keyed by its decimal
                    // id, and the objective is recorded once the count reaches number (default 1).
                    // With number 3, the third qualifying session records it. Counts clear when
                    // the step advances.
                    if (QuestCatalog.Text(validation, "type") == "UseMachine" && training != null && satisfied && !progress.Objectives.Contains(id))
                    {
                        string eventKey = id.ToString(CultureInfo.InvariantCulture);
                        int current;
                        progress.EventCounts.TryGetValue(eventKey, out current);
                        current = checked(current + 1);
                        progress.EventCounts[eventKey] = current;
                        long required = QuestCatalog.Number(validation, "number", 1);
                        // The count has already been stored when this range check runs; a number
                        // outside 1 to 1000 throws InvalidDataException.
                        if (required < 1 || required > 1000) throw new InvalidDataException("Original machine-use count is invalid.");
                        if (current >= required) progress.Objectives.Add(id);
                    }
                    else if (satisfied && !progress.Objectives.Contains(id))
                    {
                        progress.Objectives.Add(id);
                    }
                    else if (!satisfied && QuestCatalog.Flag(objective, "reversible") && PersistentObjective(QuestCatalog.Map(QuestCatalog.Field(objective, "validation"))))
                    {
                        progress.Objectives.Remove(id);
                    }
                    if (!progress.Objectives.Contains(id)) complete = false;
                }
                // Returning here leaves the status unchanged, so the quest stays in progress.
                if (!complete) return;
                progress.Step++;
                progress.EventCounts.Clear();
                type = null;
                payload = null;
                entityClassName = null;
                entityState = null;
                quizCode = null;
                quizValue = null;
            }
            // Status 3 marks the quest completed but not yet claimed.
            progress.Status = 3;
            progress.CompletedUtc = DateTime.UtcNow.ToString("o");
        }

        /// <summary>
        /// Runs AdvanceQuest with the same event for every quest whose status is 2 (in progress).
        /// It does nothing when the quest catalog is not loaded or the account has no quest
        /// entries. Quests.Require is called for each in-progress code.
        /// </summary>
        private void RefreshQuestObjectives(AccountRecord account, string type = null, string payload = null, TrainingResultRecord training = null, string entityClassName = null, string entityState = null, string quizCode = null, double? quizValue = null)
        {
            if (questCatalog == null || account.Quests == null) return;
            foreach (var pair in account.Quests.Entries)
            {
                var progress = ReadQuest(account, pair.Key);
                if (progress.Status == 2) AdvanceQuest(account, Quests.Require(pair.Key), progress, type, payload, training, entityClassName, entityState, quizCode, quizValue);
            }
        }

        /// <summary>
        /// Pays a quest's rewards in order: currency, then items, then the other reward rows. Each
        /// item unit becomes its own bound good with a fresh id from database.NextGoodId. An
        /// unknown reward type throws ArgumentException. The last step re-checks all quests in
        /// progress, because new goods, experience or removed items can meet or reverse state-based
        /// objectives.
        /// </summary>
        private void AwardQuest(AccountRecord account, Dictionary<string, object> definition)
        {
            var rewards = QuestCatalog.Map(QuestCatalog.Field(definition, "rewards"));
            long gold = QuestCatalog.Number(rewards, "gold", 0);
            if (gold < 0) throw new InvalidDataException("Original quest currency reward is invalid.");
            // The gold reward is added to Silver. The cast sits inside checked, so a value too
            // large for int throws OverflowException instead of wrapping.
            account.Inventory.Silver = checked(account.Inventory.Silver + (int)gold);
            foreach (var item in QuestCatalog.Rows(QuestCatalog.Field(rewards, "items")))
            {
                int id = checked((int)QuestCatalog.Number(item, "itemTypeId", 0));
                int quantity = checked((int)QuestCatalog.Number(item, "quantity", 1));
                // The call's result is discarded.
                Items.Get(id);
                if (quantity < 1 || quantity > 10000) throw new InvalidDataException("Original quest item quantity is unsupported.");
                // Each unit takes the next good id, so a quantity of 3 uses three new ids.
                for (int count = 0; count < quantity; count++) account.Inventory.Goods.Add(new OwnedGood { Id = database.NextGoodId++, ItemId = id, Bound = true });
            }
            foreach (var option in QuestCatalog.Rows(QuestCatalog.Field(rewards, "others")))
            {
                string type = QuestCatalog.Text(option, "type");
                string target = QuestCatalog.Text(option, "code");
                long amount = QuestCatalog.Number(option, "quantity", 0);
                // A code of LVL_Soccer adds the amount as experience to the Soccer activity,
                // because Substring(4) drops the four-character prefix. An ACTION_POINTS row with
                // another code or a negative amount matches no branch and reaches the final throw.
                if (type == "ACTION_POINTS" && target != null && target.StartsWith("LVL_", StringComparison.Ordinal) && amount >= 0)
                {
                    string activity = target.Substring(4);
                    var activityProgress = ReadProgress(account, activity);
                    if (account.Progression == null) account.Progression = new PlayerProgression();
                    // The serializer round trip builds a separate object, so the progress returned
                    // by ReadProgress is not changed in place; the new object then replaces the
                    // stored entry.
                    activityProgress = json.Deserialize<ActivityProgress>(json.Serialize(activityProgress));
                    activityProgress.Experience = checked(activityProgress.Experience + amount);
                    account.Progression.Activities[activity] = activityProgress;
                }
                else if (type == "DELETE_ITEM")
                {
                    int id = checked((int)QuestCatalog.Number(option, "itemTypeId", 0));
                    // The bag must hold every unit before any is removed, so a shortfall throws
                    // without removing anything.
                    if (amount < 1 || amount > 10000 || CountItem(account, id) < amount) throw new ArgumentException("The original quest needs items that are no longer in your bag.");
                    for (long count = 0; count < amount; count++)
                    {
                        // The first good of that type is taken each time. Its loadout slots are
                        // cleared before it leaves the bag, and RefreshGear runs once after all
                        // removals.
                        var removed = account.Inventory.Goods.Find(g => g.ItemId == id);
                        RemoveGoodFromLoadouts(account, removed.Id);
                        account.Inventory.Goods.Remove(removed);
                    }
                    RefreshGear(account);
                }
                else if (type == "GOOD")
                {
                    var item = Items.GetByCode(target);
                    if (amount < 1 || amount > 10000) throw new InvalidDataException("Original quest item quantity is unsupported.");
                    for (long count = 0; count < amount; count++) account.Inventory.Goods.Add(new OwnedGood { Id = database.NextGoodId++, ItemId = item.id, Bound = true });
                }
                else if (type == "TRICK")
                {
                    if (Items.Tricks == null) throw new ArgumentException("Original talent metadata is unavailable.");
                    // A trick good is added only if none is owned yet; owning one already leaves
                    // the inventory unchanged.
                    var trick = Items.Tricks.Require(target);
                    if (!Items.Tricks.Usable(trick.itemId)) throw new ArgumentException("This original talent is disabled in the recovered build.");
                    if (account.Inventory.Goods.Find(good => good.ItemId == trick.itemId) == null)
                        account.Inventory.Goods.Add(new OwnedGood { Id = database.NextGoodId++, ItemId = trick.itemId, Bound = true });
                }
                else if (type == "TITLE")
                {
                    string code = QuestCatalog.Text(option, "titleTypeCode");
                    string text = Quests.TitleTextFor(code);
                    // A title needs text from Quests.TitleTextFor. Its code is added to the owned
                    // titles at most once and is shown only if the avatar has no title yet.
                    if (String.IsNullOrEmpty(text)) throw new ArgumentException("The original quest title has no recovered local translation: " + (code ?? "unknown") + ".");
                    if (account.OwnedTitles == null) account.OwnedTitles = new List<string>();
                    if (!account.OwnedTitles.Contains(code)) account.OwnedTitles.Add(code);
                    if (String.IsNullOrEmpty(account.Avatar.TitleCode)) account.Avatar.TitleCode = code;
                }
                else if (type == "REMOVE_CREDIT")
                {
                    // Premium Gold is checked against the balance before anything is subtracted,
                    // so the balance cannot go below zero here.
                    if (amount < 0 || amount > account.Inventory.Gold) throw new ArgumentException("Not enough premium gold for the original quest exchange.");
                    account.Inventory.Gold -= checked((int)amount);
                }
                else
                {
                    throw new ArgumentException("This original quest reward still needs an adapter: " + type + ".");
                }
            }
            RefreshQuestObjectives(account);
        }
        /// <summary>
        /// Called first by the community helpers. Only community save version 1 is accepted,
        /// missing mail and club lists are created empty, and next-id counters below 1 are
        /// rejected. LapseClubInvitations runs on every call.
        /// </summary>
        private void EnsureCommunity()
        {
            if (database.CommunityVersion != 1) throw new InvalidOperationException("The community save version is unsupported.");
            if (database.Mail == null) database.Mail = new List<CommunityMail>();
            if (database.Clubs == null) database.Clubs = new List<PlayerClub>();
            if (database.NextMailId < 1 || database.NextClubId < 1) throw new InvalidOperationException("Community identifiers are invalid.");
            LapseClubInvitations();
        }

        private PlayerClub MemberClub(int avatarId)
        {
            EnsureCommunity();
            // Returns the first club that is not disbanded and lists the avatar as a member, or
            // null.
            return database.Clubs.Find(c => !c.Disbanded && c.Members.Contains(avatarId));
        }

        /// <summary>
        /// Requires a live city session and an npc that RequireNearbyNpc accepts, then checks that
        /// the npc's Title (or club-house name) fits the requested kind. Any other kind, or an npc
        /// with no Title, reaches the final throw.
        /// </summary>
        private OriginalQuestNpc RequireCommunityNpc(AccountRecord account, string kind, string npc)
        {
            var session = GetSessionForCommunity(account);
            if (session == null) throw new ArgumentException("Return to the city before using this service.");
            var definition = RequireNearbyNpc(account, npc);
            string title;
            definition.Attributes.TryGetValue("Title", out title);
            if (kind == "postal" && (title == "Postmaster" || title == "Post Guide")) return definition;
            if (kind == "club" && (title == "Club Guide" || definition.Name.Contains("_ClubHousePlayer_"))) return definition;
            if (kind == "bank" && title == "Banker") return definition;
            throw new ArgumentException("Talk to the postmaster, your club guide or the banker for this service.");
        }

        private LocalSession GetSessionForCommunity(AccountRecord account)
        {
            foreach (var session in sessions.Values)
                if (session.AccountId == account.Id && session.Native && !session.Sport && session.Active && (DateTime.UtcNow - session.LastWorldUpdateUtc).TotalSeconds <= 10)
                    return session;
            return null;
        }

        /// <summary>
        /// Builds the service menu for an npc. The checks run in order and the first match wins, so
        /// a postmaster with a trader job gets only the postal entries. A null or unknown npc gets
        /// an empty menu. The nationality entry appears only when nationalityRules is loaded.
        /// </summary>
        private object[] CommunityOffers(string npc)
        {
            OriginalQuestNpc definition;
            if (npc == null || !Quests.Npcs.TryGetValue(npc, out definition)) return new object[0];
            string title;
            definition.Attributes.TryGetValue("Title", out title);
            if (title == "Postmaster" || title == "Post Guide")
                return new object[]{new { kind="postalWindow", label="Open your mail box" },new { kind="postal", label="Read and send mail" }};
            string job;
            if (definition.Attributes.TryGetValue("JobCode", out job) && job == "ClubHouseTrader")
                return new object[]{new { kind="club", label="Your club" },new { kind="clubTrader", label="Club items" }};
            if (title == "Club Guide" || definition.Name.Contains("_ClubHousePlayer_"))
                return new object[]{new { kind="club", label="Your club" }};
            if (title == "Banker") return new object[]{new { kind="bank", label="Buy Gold" }};
            if (title == "Ranking Master") return new object[]{new { kind="ranking", label="See the rankings" }};
            if (title == "Nationality Manager" && nationalityRules != null) return new object[]{new { kind="nationality", label="Change your nationality" }};
            string auctionJob;
            if (definition.Attributes.TryGetValue("JobCode", out auctionJob) && auctionJob == "Auction")
                return new object[]{new { kind="auctionBuy", label="Buy items put on sale" },new { kind="auctionSell", label="Sell your items" }};
            return new object[0];
        }

        private static string CommunityText(string value, int maximum, string label, bool required)
        {
            // Null becomes empty and the text is trimmed before the length check, so "  Bob  " is
            // stored as "Bob". Control characters are rejected except tab, line feed and carriage
            // return.
            value = (value ?? "").Trim();
            if (value.Length > maximum || (required && value.Length == 0) || Regex.IsMatch(value, "[\\x00-\\x08\\x0b\\x0c\\x0e-\\x1f]")) throw new ArgumentException(label + " is invalid.");
            return value;
        }

        private AccountRecord MailRecipient(AccountRecord sender, string name)
        {
            name = CommunityText(name, 40, "Recipient", true);
            // Names are matched ignoring case, and a block set by either character stops the mail.
            var recipient = CharacterSave(account => String.Equals(account.Avatar.Name, name, StringComparison.OrdinalIgnoreCase));
            if (recipient == null) throw new ArgumentException("No character has that name.");
            if (sender.BlockedAvatarIds.Contains(recipient.Avatar.Id) || recipient.BlockedAvatarIds.Contains(sender.Avatar.Id)) throw new ArgumentException("Mail between these characters is blocked.");
            return recipient;
        }

        private CommunityMail RequireMail(AccountRecord account, long id, bool incoming)
        {
            var mail = database.Mail.Find(m => m.Id == id);
            // An incoming letter must be in this avatar's mailbox and not deleted. A sent letter
            // must come from this avatar and not be deleted by the sender. Both failures give the
            // same message.
            if (mail == null || (incoming ? mail.MailboxId != account.Avatar.Id || mail.Status == "deleted" : mail.SenderId != account.Avatar.Id || mail.SenderDeleted)) throw new ArgumentException("This letter is not in your mailbox.");
            return mail;
        }

        private bool MailHasAssets(CommunityMail mail)
        {
            // A letter has assets when it holds any goods, or a positive amount of silver or gold.
            return mail.Goods.Count > 0 || mail.Silver > 0 || mail.Gold > 0;
        }

        private object MailView(CommunityMail mail, bool incoming)
        {
            var goods = new List<object>();
            foreach (var good in mail.Goods) goods.Add(new { id=good.Id, typeId=good.ItemId, name=Items.DisplayName(good.ItemId) });
            // Cash on delivery shows as 0 once paid. Assets can be claimed only on incoming mail.
            // Return is offered only for active incoming messages from another character. Sent
            // letters can always be deleted, incoming ones only once their assets are gone.
            return new { id=mail.Id, sender=mail.Sender, recipient=mail.Recipient, subject=mail.Subject, body=mail.Body, createdUtc=mail.CreatedUtc, read=mail.ReadUtc != null, status=mail.Status, kind=mail.Kind, clubId=mail.ClubId, invitation=mail.Invitation, silver=mail.Silver, gold=mail.Gold, codSilver=mail.CodPaid ? 0 : mail.CodSilver, goods=goods.ToArray(), canClaim=incoming && MailHasAssets(mail), canReturn=incoming && mail.Kind == "message" && mail.Status == "active" && mail.SenderId != mail.MailboxId, canDelete=!incoming || !MailHasAssets(mail) };
        }
    }
}
