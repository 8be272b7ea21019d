/*
 * Checks player events against the character's active quest steps, sends accepted ones to
 * RefreshQuestObjectives, and queues sport launches from the city. The three RecordNative entry
 * points share one pattern: under the gate they resolve the player, replay the stored receipt for
 * a reused operation identifier, and pre-check the objective. InventoryTransaction then re-checks
 * the objective and calls ApplyQuestEvent, which validates the event against the saved character
 * before refreshing objectives. The HasCurrent helpers walk the same data: quests with status 2,
 * the step at progress.Step, and objectives not yet listed in progress.Objectives. Launch requests
 * build a LocalLaunchIntent that TakeNativeLaunchIntent and NativeLaunchIntentIsCurrent later
 * consume, all through pendingNativeLaunches and nativeLaunchAccounts under gate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MideNix
{
    public sealed partial class AccountStore
    {
        /// <summary>
        /// Validates one event against the saved character, then maps it to a validator kind plus a
        /// predicate, entity or state for RefreshQuestObjectives. Every failed check throws
        /// ArgumentException, so nothing is refreshed unless the whole event matches. Most kinds
        /// call RequireEventContext, so the event's ContextId must equal the avatar's saved Zone.
        /// </summary>
        internal void ApplyQuestEvent(AccountRecord account, QuestEvent value)
        {
            // Turn ticket authentication and original ItemV2.Type.Effect
            // results into validated objectives and persistent rewards.
            if (account == null || account.Avatar == null || value == null)
            {
                throw new ArgumentException("A quest event needs its authenticated character context.");
            }
            // The actor must be the account's own avatar, so one character's event cannot advance
            // another character's quests.
            if (value.AvatarId != account.Avatar.Id)
            {
                throw new ArgumentException("Quest event actor does not match the authenticated character.");
            }
            // The event identifier must be 8 to 64 letters, digits, underscores or hyphens.
            // "abc12345" passes; "abc" is too short, and any space fails.
            if (String.IsNullOrEmpty(value.EventId) || !Regex.IsMatch(value.EventId, @"\A[A-Za-z0-9_-]{8,64}\z"))
            {
                throw new ArgumentException("Quest event needs the originating transaction ID.");
            }

            // These three start as null and are set only by the cases that need them. Cases that
            // set none still reach the final refresh call with a null kind.
            string kind = null, predicate = null, entity = null;
            string state = null;
            switch (value.Kind)
            {
                case "ItemUsed":
                    RequireEventContext(account, value.ContextId);
                    if (value.OwnedGoodId < 1 || value.ItemTypeId < 1)
                    {
                        throw new ArgumentException("Item use must identify the owned instance and original item type.");
                    }
                    kind = "UseItem";
                    // The item type becomes the predicate as invariant-culture text, so type 1234
                    // always yields "1234" whatever the server culture.
                    predicate = value.ItemTypeId.ToString(CultureInfo.InvariantCulture);
                    break;
                case "HealthChanged":
                    RequireEventContext(account, value.ContextId);
                    // Every health value must lie between 0 and MaxHealth. MaxHealth and
                    // HealthAfter must also equal the avatar's committed values, so a report can
                    // only confirm health the server already stored. For example, MaxHealth 100
                    // with a stored CurrentHealth of 80 accepts HealthAfter 80 and rejects 90.
                    if (value.MaxHealth < 1 || value.HealthBefore < 0 || value.HealthBefore > value.MaxHealth
                        || value.HealthAfter < 0 || value.HealthAfter > value.MaxHealth
                        || account.Avatar.MaxHealth != value.MaxHealth
                        || account.Avatar.CurrentHealth != value.HealthAfter)
                    {
                        throw new ArgumentException("Health event values must match the committed character state.");
                    }
                    break;
                case "TrainingCompleted":
                    // Accept only a d_Avatar.m_TrainingMachineType that named
                    // one of the original training prefabs.
                    if (!value.Success || !AllowedTrainingMachine(value.Predicate)
                        || TrainingMachinePredicate(value.MachineType) != value.Predicate
                        || trainingCatalog == null)
                    {
                        throw new ArgumentException("Training quest event lacks a completed original machine activity.");
                    }
                    // Bind the generic event to the exact recovered gym scene,
                    // prefab and original trainer type that produced the result.
                    trainingCatalog.RequireMachine(value.ContextId, value.EntityId, value.MachineType);
                    // The ranges are Difficulty 1 to 100, Evaluation 1 to 8, Score finite and not
                    // negative, and Efficiency 0 to 100. Finite screens out NaN and infinities
                    // before the range comparisons, because NaN would fail every comparison
                    // silently.
                    if (value.Difficulty < 1 || value.Difficulty > 100
                        || value.Evaluation < 1 || value.Evaluation > 8
                        || !Finite(value.Score) || value.Score < 0 || !Finite(value.Efficiency)
                        || value.Efficiency < 0 || value.Efficiency > 100)
                    {
                        throw new ArgumentException("Training quest event statistics are invalid.");
                    }
                    kind = "UseMachine";
                    predicate = value.Predicate;
                    // Training passes its full result record and returns at once, so it never
                    // reaches the shared refresh calls at the end of the method.
                    RefreshQuestObjectives(account, kind, predicate, new TrainingResultRecord
                    {
                        MachineType = value.MachineType, Machine = value.EntityId, Scene = value.ContextId,
                        Difficulty = value.Difficulty, Evaluation = value.Evaluation,
                        Score = value.Score, Efficiency = value.Efficiency
                    }, null, null, null, null);
                    return;
                case "SportCompleted":
                    // The result must already be stored on the account with the same Id, and its
                    // Sport must equal EntityId. A result for a different sport, or one not yet
                    // committed, is rejected. A null Results list also rejects.
                    if (value.ResultId <= 0 || String.IsNullOrEmpty(value.ContextId)
                        || account.Results == null || !account.Results.Exists(delegate(SportResultRecord r){ return r.Id == value.ResultId && r.Sport == value.EntityId; }))
                    {
                        throw new ArgumentException("Sport quest event must reference a committed result for its selected activity.");
                    }
                    break;
                case "NpcConversation":
                    RequireEventContext(account, value.ContextId);
                    // LuaNpcPattern is called with null as its first argument, so only the NPC
                    // name is checked here. RequireNearbyNpc then ties that name to the
                    // character's current surroundings.
                    if (String.IsNullOrEmpty(value.QuestCode) || value.ObjectiveId < 1 || !LuaNpcPattern(null, value.Npc))
                    {
                        throw new ArgumentException("NPC quest event must come from a selected original conversation.");
                    }
                    // Ignore a conversation string outside this character's
                    // current city; only a server-recovered NPC may advance a
                    // quest.
                    RequireNearbyNpc(account, value.Npc);
                    // The stored LastConversation must match the event on NPC, objective id and
                    // state. Only a conversation the server itself selected and saved for this
                    // quest can pass. No kind is set, so the final refresh receives a null kind.
                    QuestProgress current = ReadQuest(account, value.QuestCode);
                    if (current == null || current.LastConversation == null
                        || current.LastConversation.Npc != value.Npc
                        || current.LastConversation.ObjectiveId != value.ObjectiveId
                        || current.LastConversation.State != value.State)
                    {
                        throw new ArgumentException("NPC quest event does not match the server-selected conversation.");
                    }
                    break;
                case "EntityTouched":
                    RequireEventContext(account, value.ContextId);
                    // An entity name is limited to 256 characters. The same check is applied again
                    // in RecordNativeEntityQuestEvent, so an event built by that method passes
                    // here too.
                    if (String.IsNullOrEmpty(value.EntityId) || value.EntityId.Length > 256
                        || !HasCurrentEntityObjective(account, "TouchEntity", value.EntityId, null))
                    {
                        throw new ArgumentException("Entity touch does not match a current recovered clickable objective.");
                    }
                    kind = "TouchEntity";
                    entity = value.EntityId;
                    break;
                case "EntityStateReached":
                    RequireEventContext(account, value.ContextId);
                    if (String.IsNullOrEmpty(value.EntityId) || value.EntityId.Length > 256
                        || String.IsNullOrEmpty(value.State) || value.State.Length > 256
                        || !HasCurrentEntityObjective(account, "ReachEntitySpecificState", value.EntityId, value.State))
                    {
                        throw new ArgumentException("Entity state does not match a current recovered clickable objective.");
                    }
                    kind = "ReachEntitySpecificState";
                    entity = value.EntityId;
                    state = value.State;
                    break;
                case "QuizFinished":
                    RequireEventContext(account, value.ContextId);
                    // The quiz code is capped at PortalGamesPerActivity characters and limited to
                    // letters, digits, underscores and hyphens. The score must be finite with an
                    // absolute value of at most 1000000. These are the same bounds
                    // RecordNativeQuizQuestEvent enforces.
                    if (String.IsNullOrEmpty(value.EntityId) || value.EntityId.Length > PortalGamesPerActivity
                        || !Regex.IsMatch(value.EntityId, @"\A[A-Za-z0-9_-]+\z")
                        || !Finite(value.Score) || Math.Abs(value.Score) > 1000000
                        || !HasCurrentQuizObjective(account, value.EntityId))
                    {
                        throw new ArgumentException("Quiz result does not match a current recovered objective in the saved city session.");
                    }
                    kind = "QuizResult";
                    break;
                case "ZoneEntered":
                    RequireEventContext(account, value.ContextId);
                    // Zone entry counts only while the saved avatar zone is outdoors. The trigger
                    // name must match the fixed Arabia decor pattern, for example
                    // "Decor/Arabia1/Decor_Ara1B_Out_A". A 50 ms regex timeout bounds the match
                    // time.
                    if (!CityLocations.IsOutdoor(account.Avatar.Zone)
                        || String.IsNullOrEmpty(value.EntityId) || value.EntityId.Length > 160
                        || !Regex.IsMatch(value.EntityId, @"\ADecor/Arabia1/Decor_Ara1[A-Z]_Out_A\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50))
                        || !HasCurrentZoneObjective(account, value.EntityId))
                    {
                        throw new ArgumentException("Zone entry does not match a current recovered objective and original Arabia trigger.");
                    }
                    kind = "EnterZone";
                    predicate = value.EntityId;
                    break;
                case "ZoneVisited":
                    // This case checks only the context and sets nothing, so the final refresh
                    // receives a null kind.
                    RequireEventContext(account, value.ContextId);
                    break;
                default:
                    throw new ArgumentException("This quest event has no trusted originating adapter.");
            }

            // Only quiz results pass a quiz code and a score to the refresh. Entity is still null
            // on this path, because the QuizFinished case never sets it.
            if (kind == "QuizResult")
            {
                RefreshQuestObjectives(account, kind, predicate, null, entity, state, value.EntityId, value.Score);
                return;
            }
            RefreshQuestObjectives(account, kind, predicate, null, entity, state, null, null);
        }

        /// <summary>
        /// Returns true if any active quest's current step has an unfinished EnterZone objective
        /// whose zone pattern matches the given trigger name. Null account data, a missing catalog
        /// or an empty zone all give false.
        /// </summary>
        private bool HasCurrentZoneObjective(AccountRecord account, string zone)
        {
            if (account == null || account.Quests == null || account.Quests.Entries == null || questCatalog == null || String.IsNullOrEmpty(zone))
            {
                return false;
            }
            foreach (KeyValuePair<string, QuestProgress> entry in account.Quests.Entries)
            {
                // Progress is read through ReadQuest by key rather than taken from entry.Value.
                // Only entries with status 2 are considered.
                QuestProgress progress = ReadQuest(account, entry.Key);
                if (progress == null || progress.Status != 2)
                {
                    continue;
                }
                List<Dictionary<string, object>> steps = new List<Dictionary<string, object>>(QuestCatalog.Rows(QuestCatalog.Field(Quests.Require(entry.Key), "steps")));
                // A step index outside the catalog's step list skips the quest rather than
                // throwing. For example, Step 3 in a quest with three steps (indexes 0 to 2) is
                // skipped.
                if (progress.Step < 0 || progress.Step >= steps.Count)
                {
                    continue;
                }
                IEnumerable<Dictionary<string, object>> objectives = QuestCatalog.Rows(QuestCatalog.Field(steps[progress.Step], "objectives"));
                foreach (Dictionary<string, object> objective in objectives)
                {
                    // An objective whose id is already in progress.Objectives counts as done and
                    // cannot match again. A duplicate report therefore finds nothing to advance.
                    if (progress.Objectives.Contains(QuestCatalog.Number(objective, "id", 0)))
                    {
                        continue;
                    }
                    Dictionary<string, object> validation = QuestCatalog.Map(QuestCatalog.Field(objective, "validation"));
                    if (QuestCatalog.Text(validation, "type") != "EnterZone")
                    {
                        continue;
                    }
                    string pattern = QuestCatalog.Text(validation, "zone");
                    // The catalog's zone text is used as a regular expression against the trigger
                    // name. An empty or missing pattern never matches. A pattern that runs past 50
                    // ms throws RegexMatchTimeoutException instead of returning.
                    if (!String.IsNullOrEmpty(pattern) && Regex.IsMatch(zone, pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same walk as HasCurrentZoneObjective. An objective matches when its type is
        /// QuizResult and its quizCode equals the given code exactly, using ordinal, case-sensitive
        /// string equality.
        /// </summary>
        private bool HasCurrentQuizObjective(AccountRecord account, string quizCode)
        {
            if (account == null || account.Quests == null || account.Quests.Entries == null || questCatalog == null)
            {
                return false;
            }
            foreach (KeyValuePair<string, QuestProgress> entry in account.Quests.Entries)
            {
                QuestProgress progress = ReadQuest(account, entry.Key);
                if (progress == null || progress.Status != 2)
                {
                    continue;
                }
                List<Dictionary<string, object>> steps = new List<Dictionary<string, object>>(QuestCatalog.Rows(QuestCatalog.Field(Quests.Require(entry.Key), "steps")));
                if (progress.Step < 0 || progress.Step >= steps.Count)
                {
                    continue;
                }
                IEnumerable<Dictionary<string, object>> objectives = QuestCatalog.Rows(QuestCatalog.Field(steps[progress.Step], "objectives"));
                foreach (Dictionary<string, object> objective in objectives)
                {
                    if (progress.Objectives.Contains(QuestCatalog.Number(objective, "id", 0)))
                    {
                        continue;
                    }
                    Dictionary<string, object> validation = QuestCatalog.Map(QuestCatalog.Field(objective, "validation"));
                    if (QuestCatalog.Text(validation, "type") == "QuizResult" && QuestCatalog.Text(validation, "quizCode") == quizCode)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if an active quest's current step has an unfinished objective of the given
        /// validator type whose state text equals the given state. A touch passes a null state, so
        /// only objectives whose state text is null can match a touch.
        /// </summary>
        private bool HasCurrentEntityObjective(AccountRecord account, string validator, string entityClassName, string state)
        {
            // Use the current step and never trust a client quest
            // code to choose an objective or branch.
            if (account == null || account.Quests == null || account.Quests.Entries == null || questCatalog == null)
            {
                return false;
            }
            foreach (KeyValuePair<string, QuestProgress> entry in account.Quests.Entries)
            {
                QuestProgress progress = ReadQuest(account, entry.Key);
                if (progress == null || progress.Status != 2)
                {
                    continue;
                }
                Dictionary<string, object> quest = Quests.Require(entry.Key);
                List<Dictionary<string, object>> steps = new List<Dictionary<string, object>>(QuestCatalog.Rows(QuestCatalog.Field(quest, "steps")));
                if (progress.Step < 0 || progress.Step >= steps.Count)
                {
                    continue;
                }
                foreach (Dictionary<string, object> objective in QuestCatalog.Rows(QuestCatalog.Field(steps[progress.Step], "objectives")))
                {
                    long id = QuestCatalog.Number(objective, "id", 0);
                    if (progress.Objectives.Contains(id))
                    {
                        continue;
                    }
                    Dictionary<string, object> validation = QuestCatalog.Map(QuestCatalog.Field(objective, "validation"));
                    if (QuestCatalog.Text(validation, "type") != validator || QuestCatalog.Text(validation, "state") != state)
                    {
                        continue;
                    }
                    // State objectives match on state plus the quest helper's state-only clickable
                    // check; entityClassName is not compared in this branch. Touch objectives also
                    // require the catalog's entityClassName to equal the one reported.
                    if (validator == "ReachEntitySpecificState")
                    {
                        if (Quests.IsOriginalStateOnlyClickableObjective(entry.Key, id, validator, state)) return true;
                    }
                    else
                    {
                        string entity = QuestCatalog.Text(validation, "entityClassName");
                        if (validator == "TouchEntity" && entity == entityClassName
                            && Quests.IsOriginalClickableObjective(entry.Key, id, validator, entityClassName, state))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public object RecordNativeEntityQuestEvent(string ticket, string eventKind, string entityClassName, string state, string operationId)
        {
            // The event kind maps to a validator name, and any other kind yields null, which the
            // next check rejects.
            string validator = eventKind == "EntityTouched" ? "TouchEntity" : eventKind == "EntityStateReached" ? "ReachEntitySpecificState" : null;
            // A touch must have no state, and a state event must have one. The equality test
            // enforces both: a touch sent with state "open" compares true with true and throws,
            // and a state event sent with a null state compares false with false and throws. State
            // text is capped at 256 characters.
            if (validator == null || String.IsNullOrEmpty(entityClassName) || entityClassName.Length > 256
                || operationId == null || !Regex.IsMatch(operationId, @"\A[A-Za-z0-9_-]{8,64}\z")
                || ((validator == "TouchEntity") == (state != null))
                || (validator == "ReachEntitySpecificState" && (String.IsNullOrEmpty(state) || state.Length > 256)))
            {
                throw new ArgumentException("Invalid original clickable entity event.");
            }
            lock (gate)
            {
                // The ticket is resolved under gate, so the receipt lookup and the pre-check see
                // one consistent account.
                AccountRecord account = RequirePlayer(ticket);
                // The fingerprint binds the operation identifier to this exact request, for
                // example "entity:EntityTouched:Door:" for a touch. Reusing an identifier with
                // different content throws instead of replaying.
                string fingerprint = "entity:" + eventKind + ":" + entityClassName + ":" + (state ?? "");
                // A legitimate duplicate click removed by the client cannot
                // reward twice. One carrying a new operation identifier before
                // a repaired quest flow has advanced is cleanly ignored.
                OperationReceipt receipt;
                if (account.Inventory != null && account.Inventory.Receipts != null
                    && account.Inventory.Receipts.TryGetValue(operationId, out receipt))
                {
                    if (receipt.Fingerprint != fingerprint)
                    {
                        throw new ArgumentException("That operation identifier was already used for a different request.");
                    }
                    // A reused identifier with the same fingerprint returns the stored response
                    // instead of applying the event again.
                    return json.DeserializeObject(receipt.Response);
                }
                // If no objective is current, the method answers accepted false and returns before
                // InventoryTransaction, so this path records no receipt.
                if (!HasCurrentEntityObjective(account, validator, entityClassName, state))
                {
                    return new Dictionary<string, object> { { "accepted", false } };
                }
            }

            // The fingerprint passed here is built the same way as the one checked above, so a
            // later retry compares equal. The delegate checks the objective again because gate was
            // released after the pre-check, and another request may have completed the objective
            // in between.
            return InventoryTransaction(ticket, operationId, "entity:" + eventKind + ":" + entityClassName + ":" + (state ?? ""), delegate(AccountRecord account)
            {
                if (!HasCurrentEntityObjective(account, validator, entityClassName, state))
                {
                    return new Dictionary<string, object> { { "accepted", false } };
                }
                // ContextId is taken from the saved zone, so RequireEventContext inside
                // ApplyQuestEvent always passes for events built here.
                ApplyQuestEvent(account, new QuestEvent
                {
                    EventId = operationId, Kind = eventKind, AvatarId = account.Avatar.Id,
                    ContextId = account.Avatar.Zone, EntityId = entityClassName, State = state
                });
                return new Dictionary<string, object> { { "accepted", true } };
            });
        }

        /// <summary>
        /// Records a finished quiz for the caller's character using the same receipt, pre-check and
        /// transaction pattern as entity events.
        /// </summary>
        public object RecordNativeQuizQuestEvent(string ticket, string quizCode, double value, string operationId)
        {
            if (String.IsNullOrEmpty(quizCode) || quizCode.Length > PortalGamesPerActivity || !Regex.IsMatch(quizCode, @"\A[A-Za-z0-9_-]+\z")
                || !Finite(value) || Math.Abs(value) > 1000000
                || operationId == null || !Regex.IsMatch(operationId, @"\A[A-Za-z0-9_-]{8,64}\z"))
            {
                throw new ArgumentException("Invalid original quiz result event.");
            }
            lock (gate)
            {
                AccountRecord account = RequirePlayer(ticket);
                // The "R" round-trip format with invariant culture gives one exact text per
                // double, so 12.5 always yields "quiz:code:12.5". Two scores that differ only in
                // later digits give different fingerprints.
                string fingerprint = "quiz:" + quizCode + ":" + value.ToString("R", CultureInfo.InvariantCulture);
                OperationReceipt receipt;
                if (account.Inventory != null && account.Inventory.Receipts != null
                    && account.Inventory.Receipts.TryGetValue(operationId, out receipt))
                {
                    if (receipt.Fingerprint != fingerprint) throw new ArgumentException("That operation identifier was already used for a different request.");
                    return json.DeserializeObject(receipt.Response);
                }
                if (!HasCurrentQuizObjective(account, quizCode)) return new Dictionary<string, object> { { "accepted", false } };
            }

            return InventoryTransaction(ticket, operationId, "quiz:" + quizCode + ":" + value.ToString("R", CultureInfo.InvariantCulture), delegate(AccountRecord account)
            {
                if (!HasCurrentQuizObjective(account, quizCode)) return new Dictionary<string, object> { { "accepted", false } };
                // Inside the transaction, the saved zone must also be one of the city scenes in
                // CityLocations.All. Otherwise the result throws instead of returning accepted
                // false.
                if (Array.Find(CityLocations.All, delegate(CityLocation city) { return city.Scene == account.Avatar.Zone; }) == null)
                {
                    throw new ArgumentException("Quiz result must come from a recovered city scene.");
                }
                ApplyQuestEvent(account, new QuestEvent { EventId = operationId, Kind = "QuizFinished", AvatarId = account.Avatar.Id, ContextId = account.Avatar.Zone, EntityId = quizCode, Score = value });
                return new Dictionary<string, object> { { "accepted", true } };
            });
        }

        /// <summary>
        /// Records an outdoor zone-entry trigger for the caller's character. Its input checks match
        /// the ZoneEntered case of ApplyQuestEvent, and on success it echoes the zone back.
        /// </summary>
        public object RecordNativeZoneQuestEvent(string ticket, string zone, string operationId)
        {
            if (String.IsNullOrEmpty(zone) || zone.Length > 160 || !Regex.IsMatch(zone, @"\ADecor/Arabia1/Decor_Ara1[A-Z]_Out_A\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50))
                || operationId == null || !Regex.IsMatch(operationId, @"\A[A-Za-z0-9_-]{8,64}\z"))
            {
                throw new ArgumentException("Invalid original city zone-entry event.");
            }
            lock (gate)
            {
                AccountRecord account = RequirePlayer(ticket);
                string fingerprint = "zone:" + zone;
                OperationReceipt receipt;
                if (account.Inventory != null && account.Inventory.Receipts != null
                    && account.Inventory.Receipts.TryGetValue(operationId, out receipt))
                {
                    if (receipt.Fingerprint != fingerprint)
                    {
                        throw new ArgumentException("That operation identifier was already used for a different request.");
                    }
                    return json.DeserializeObject(receipt.Response);
                }
                // Both the pre-check and the transaction require an outdoor saved zone and a
                // matching current objective. A failed check answers accepted false instead of
                // throwing.
                if (!CityLocations.IsOutdoor(account.Avatar.Zone) || !HasCurrentZoneObjective(account, zone))
                {
                    return new Dictionary<string, object> { { "accepted", false } };
                }
            }
            return InventoryTransaction(ticket, operationId, "zone:" + zone, delegate(AccountRecord account)
            {
                if (!CityLocations.IsOutdoor(account.Avatar.Zone) || !HasCurrentZoneObjective(account, zone))
                {
                    return new Dictionary<string, object> { { "accepted", false } };
                }
                ApplyQuestEvent(account, new QuestEvent
                {
                    EventId = operationId, Kind = "ZoneEntered", AvatarId = account.Avatar.Id,
                    ContextId = account.Avatar.Zone, EntityId = zone
                });
                return new Dictionary<string, object> { { "accepted", true }, { "zone", zone } };
            });
        }

        private static void RequireEventContext(AccountRecord account, string context)
        {
            // The comparison is ordinal, so a context that differs only in letter case from the
            // saved Zone is rejected. A null or empty context is rejected too.
            if (String.IsNullOrEmpty(context) || !String.Equals(context, account.Avatar.Zone, StringComparison.Ordinal))
            {
                throw new ArgumentException("Quest event context does not match the saved character location.");
            }
        }

        /// <summary>
        /// Lists every predicate name that TrainingMachinePredicate can return. The two are used
        /// together, so any new machine needs an entry in both.
        /// </summary>
        private static bool AllowedTrainingMachine(string machine)
        {
            return machine == "Training.MachineType.Rhythm" || machine == "Training.MachineType.Punching"
                || machine == "Training.MachineType.HeavyLifting" || machine == "Training.MachineType.Dumbbells"
                || machine == "Training.MachineType.RunningMat" || machine == "Training.MachineType.BodyBuilding"
                || machine == "Training.MachineType.Archery" || machine == "Training.MachineType.AF_Archery"
                || machine == "Training.MachineType.Barca_Archery" || machine == "Training.MachineType.AF_Seat";
        }

        /// <summary>
        /// Maps a numeric machine type to its predicate name. The numbers 8 and anything not listed
        /// give null, which always fails the comparison in ApplyQuestEvent.
        /// </summary>
        private static string TrainingMachinePredicate(int machineType)
        {
            switch (machineType)
            {
                case 1: return "Training.MachineType.Rhythm";
                case 2: return "Training.MachineType.Punching";
                case 3: return "Training.MachineType.HeavyLifting";
                case 4: return "Training.MachineType.Dumbbells";
                case 5: return "Training.MachineType.RunningMat";
                case 6: return "Training.MachineType.BodyBuilding";
                case 7: return "Training.MachineType.Archery";
                case 9: return "Training.MachineType.AF_Archery";
                case 10: return "Training.MachineType.Barca_Archery";
                case 400: return "Training.MachineType.AF_Seat";
                default: return null;
            }
        }

        /// <summary>
        /// Starts a quest's sport challenge from an NPC near the character. The quest must exist in
        /// Quests.Definitions. QuestChallengeToPlay picks the sport mode, and that mode is queued
        /// as a launch tied to the quest code.
        /// </summary>
        internal object RequestNativeQuestChallenge(string nativeTicket, string npc, string questCode)
        {
            lock (gate)
            {
                LocalSession native = RequireNativeTransport(nativeTicket);
                AccountRecord account = RequirePlayer(nativeTicket);
                if (account.Avatar == null) throw new ArgumentException("Create a character before starting a sport challenge.");
                RequireNearbyNpc(account, npc);
                if (!Quests.Definitions.ContainsKey(questCode)) throw new ArgumentException("That original quest is unavailable.");
                QuestChallengeSpec challenge = QuestChallengeToPlay(account, questCode, false);
                SportMode mode = SportCatalog.Require(challenge.SportModeId);
                return QueueNativeLaunchIntent(native, account, mode, questCode, false);
            }
        }

        /// <summary>
        /// Starts a quest challenge from the journal instead of from an NPC.
        /// </summary>
        internal object RequestNativeJournalChallenge(string nativeTicket, string questCode)
        {
            lock (gate)
            {
                LocalSession native = RequireNativeTransport(nativeTicket);
                AccountRecord account = RequirePlayer(nativeTicket);
                // The native session must be active, not already in a sport, in a known city, and
                // updated within the last 10 seconds. A world update 12 seconds old is rejected,
                // which keeps the stored return position recent.
                if (!native.Active || native.Sport || account.Avatar == null || CityLocations.Find(account.Avatar.Zone) == null || (DateTime.UtcNow - native.LastWorldUpdateUtc).TotalSeconds > 10)
                    throw new ArgumentException("Enter the city and wait for your character position to update before starting a quest challenge.");
                if (String.IsNullOrEmpty(questCode) || !Quests.Definitions.ContainsKey(questCode))
                    throw new ArgumentException("That original quest is unavailable.");
                QuestChallengeSpec challenge = QuestChallengeToPlay(account, questCode, false);
                return QueueNativeLaunchIntent(native, account, SportCatalog.Require(challenge.SportModeId), questCode, false);
            }
        }

        /// <summary>
        /// Launches a sport menu, a solo CPU match or an offline tutorial with no quest attached.
        /// </summary>
        internal object RequestNativeSoloActivity(string nativeTicket, string modeId)
        {
            lock (gate)
            {
                LocalSession native = RequireNativeTransport(nativeTicket);
                AccountRecord account = RequirePlayer(nativeTicket);
                if (account.Avatar == null || CityLocations.Find(account.Avatar.Zone) == null)
                {
                    throw new ArgumentException("Create a character and enter a saved city before starting an activity.");
                }
                SportMode mode = SportCatalog.Require(modeId);
                bool sportMenuStart = modeId == "100m" || modeId == "athletics" || modeId == "tennis" || modeId == "football"
                    || modeId == "basketball" || modeId == "skiing" || modeId == "bobsleigh";
                bool soloMatchStart = modeId == "tennis-match" || modeId == "football-match" || modeId == "basketball-match";
                bool tutorial = SportCatalog.IsOfflineTutorial(mode);
                if (!sportMenuStart && !soloMatchStart && !tutorial) throw new ArgumentException("Choose an available offline sport or tutorial.");
                // Every sport-menu mode except "100m" must use the MainMenu entry and one of the
                // listed modules. A catalog entry that differs is refused.
                if (sportMenuStart && modeId != "100m" && (mode.Entry != "MainMenu" || (mode.Module != "Lola" && mode.Module != "Cyclop" && mode.Module != "Rina"
                    && mode.Module != "Drunk" && mode.Module != "Whisky" && mode.Module != "Jambabob")))
                {
                    throw new ArgumentException("That activity is not an original offline sport menu.");
                }
                // Each CPU match id is pinned to one module and entry pair. For example,
                // "tennis-match" requires the Cyclop module with the StartOfflineMatch entry.
                if (soloMatchStart && ((modeId == "tennis-match" && (mode.Module != "Cyclop" || mode.Entry != "StartOfflineMatch"))
                    || (modeId == "football-match" && (mode.Module != "Rina" || mode.Entry != "StartGameOffLine"))
                    || (modeId == "basketball-match" && (mode.Module != "Drunk" || mode.Entry != "StartGameOffLine"))))
                {
                    throw new ArgumentException("That route is not an original solo CPU match.");
                }
                return QueueNativeLaunchIntent(native, account, mode, null, false);
            }
        }

        /// <summary>
        /// Lists every offline tutorial with its id, name and sport name, plus the total count.
        /// </summary>
        internal object GetNativeOfflineTutorials(string nativeTicket)
        {
            lock (gate)
            {
                RequireNativeTransport(nativeTicket);
                AccountRecord account = RequirePlayer(nativeTicket);
                if (account.Avatar == null) throw new ArgumentException("Create a character before opening tutorials.");
                List<object> rows = new List<object>();
                foreach (SportMode mode in SportCatalog.OfflineTutorials)
                {
                    rows.Add(new
                    {
                        id = mode.Id,
                        name = mode.Name,
                        sport = SportCatalog.TutorialSportName(mode)
                    });
                }
                return new { tutorials = rows.ToArray(), total = rows.Count };
            }
        }

        /// <summary>
        /// Queues one launch per character. It refuses while a room change is still pending, which
        /// is when TravelRequestedId is ahead of TravelCompletedId. It also refuses while this
        /// account already has a launch in nativeLaunchAccounts.
        /// </summary>
        private object QueueNativeLaunchIntent(LocalSession native, AccountRecord account, SportMode mode, string questCode, bool official = false)
        {
            if (native.TravelRequestedId > native.TravelCompletedId)
                throw new ArgumentException("Wait for the current room change to finish before starting an activity.");
            if (nativeLaunchAccounts.Contains(account.Id))
                throw new ArgumentException("Another local activity is already starting for this character.");
            // A separate coordinator session is created for the launch, with an 8-hour lifetime,
            // while the intent itself expires after 30 seconds.
            string coordinatorTicket = RandomToken(TemporaryGroupMemberSafetyLimit);
            sessions.Add(coordinatorTicket, new LocalSession { Ticket = coordinatorTicket, AccountId = account.Id, ExpiresUtc = DateTime.UtcNow.AddHours(8) });
            LocalLaunchIntent intent;
            try
            {
                // The return zone and positions are captured now, so the character can be placed
                // back where it stood. NativeLaunchIntentIsCurrent later checks them again.
                intent = new LocalLaunchIntent
                {
                    IntentId = RandomToken(16), NativeTicket = native.Ticket, CoordinatorTicket = coordinatorTicket, AccountId = account.Id,
                    ModeId = mode.Id, ModeName = mode.Name, QuestCode = questCode,
                    Official = official, ReturnLocation = account.Avatar.Zone,
                    ReturnPosition = CityPosition.From(account.Avatar), ReturnOutdoorPosition = CopyPosition(account.Avatar.OutdoorReturn),
                    ExpiresUtc = DateTime.UtcNow.AddSeconds(30)
                };
                pendingNativeLaunches.Enqueue(intent);
                nativeLaunchAccounts.Add(account.Id);
            }
            catch
            {
                // If building or queuing the intent throws, the coordinator session just added is
                // removed before the exception is rethrown.
                sessions.Remove(coordinatorTicket);
                throw;
            }
            // Expiry uses the "o" round-trip format, an ISO 8601 timestamp.
            return new
            {
                intentId = intent.IntentId, modeId = intent.ModeId, name = intent.ModeName,
                quest = intent.QuestCode, returnLocation = intent.ReturnLocation, official = intent.Official,
                state = "accepted", expiresUtc = intent.ExpiresUtc.ToString("o")
            };
        }

        /// <summary>
        /// Returns the oldest live intent, or null when the queue is empty. An expired intent, or
        /// one whose native session is gone, no longer native, or owned by another account, is
        /// handed to CompleteNativeLaunchIntentLocked under gate, and the loop moves on to the next
        /// one.
        /// </summary>
        internal LocalLaunchIntent TakeNativeLaunchIntent()
        {
            lock (gate)
            {
                while (pendingNativeLaunches.Count > 0)
                {
                    LocalLaunchIntent intent = pendingNativeLaunches.Dequeue();
                    LocalSession native = GetSession(intent.NativeTicket);
                    if (intent.ExpiresUtc <= DateTime.UtcNow || native == null || !native.Native || native.AccountId != intent.AccountId)
                    {
                        CompleteNativeLaunchIntentLocked(intent);
                        continue;
                    }
                    return intent;
                }
                return null;
            }
        }

        /// <summary>
        /// Reports whether an intent may still run. It must be unexpired, with native and
        /// coordinator sessions both owned by the intent's account, and the coordinator neither
        /// native nor in a sport. The return positions must be valid, the return location must be a
        /// known city, and the stored avatar must still be in that zone.
        /// </summary>
        internal bool NativeLaunchIntentIsCurrent(LocalLaunchIntent intent)
        {
            if (intent == null) return false;
            lock (gate)
            {
                LocalSession native = GetSession(intent.NativeTicket);
                LocalSession coordinator = GetSession(intent.CoordinatorTicket);
                return intent.ExpiresUtc > DateTime.UtcNow && native != null && native.Native && native.AccountId == intent.AccountId
                    && coordinator != null && !coordinator.Native && !coordinator.Sport && coordinator.AccountId == intent.AccountId
                    && intent.ReturnPosition != null && ValidPosition(intent.ReturnPosition)
                    && (intent.ReturnOutdoorPosition == null || ValidPosition(intent.ReturnOutdoorPosition))
                    && CityLocations.Find(intent.ReturnLocation) != null
                    && database.Accounts.Exists(delegate(AccountRecord account) { return account.Id == intent.AccountId && account.Avatar != null && account.Avatar.Zone == intent.ReturnLocation; });
            }
        }
    }
}
