/*
 * The quest catalog and the quest records kept for a character. QuestCatalog loads the original
 * quest definitions (kept as the plain JSON dictionaries they are written in), the title texts,
 * the dialogue routes to exchange quests, the objectives the original client lets a player click,
 * and the city NPCs with the plane cabin crew beside them. Its static readers take fields out of
 * such dictionaries. The records hold a character's quest progress, its last conversation, a
 * quest event to check against the active steps, and the sport challenge of a quest objective.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace MideNix
{
    /// <summary>
    /// Any file problem ends construction with InvalidDataException. Require throws
    /// ArgumentException for an unknown quest code; the Find and Is lookups return null or false.
    /// </summary>
    public sealed class QuestCatalog
    {
        public readonly Dictionary<string, Dictionary<string, object>> Definitions =
            new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        public readonly Dictionary<string, OriginalQuestNpc> Npcs =
            new Dictionary<string, OriginalQuestNpc>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> titles = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, QuestDialogueRoute> routes =
            new Dictionary<string, QuestDialogueRoute>(StringComparer.Ordinal);
        private readonly HashSet<string> clickable = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Reads the quest document, then the city NPC document; the cabin crew export beside the
        /// NPC document is added by PlaneCrew when it is there.
        /// </summary>
        public QuestCatalog(string questsPath, string npcsPath)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16777216 };
            var document = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(questsPath));
            if (document == null || String.IsNullOrEmpty(Text(document, "provenance")) ||
                !(Field(document, "quests") is IList) || ((IList)Field(document, "quests")).Count < 1)
                throw new InvalidDataException("The original quest catalog is incomplete.");
            // Each quest is keyed by its codeName; its objective ids are unique within it.
            foreach (object row in (IList)Field(document, "quests"))
            {
                var definition = row as Dictionary<string, object>;
                string code = definition == null ? null : Text(definition, "codeName");
                if (String.IsNullOrEmpty(code) || Definitions.ContainsKey(code) || Number(definition, "id", 0) < 1)
                    throw new InvalidDataException("Invalid or duplicate original quest.");
                var ids = new HashSet<long>();
                foreach (object step in RowList(Field(definition, "steps"), code))
                    foreach (object item in RowList(Field((Dictionary<string, object>)step, "objectives"), code))
                    {
                        var objective = (Dictionary<string, object>)item;
                        if (!ids.Add(Number(objective, "id", 0)) || Number(objective, "id", 0) < 1 ||
                            !(Field(objective, "validation") is Dictionary<string, object>) ||
                            String.IsNullOrEmpty(Text(Map(Field(objective, "validation")), "type")))
                            throw new InvalidDataException("Invalid original quest objective in " + code + ".");
                    }
                Definitions.Add(code, definition);
            }
            object rawTitles = Field(document, "titles");
            if (rawTitles != null && !(rawTitles is Dictionary<string, object>))
                throw new InvalidDataException("The original quest titles are not a map.");
            foreach (KeyValuePair<string, object> title in Map(rawTitles))
            {
                if (String.IsNullOrEmpty(title.Key) || String.IsNullOrEmpty(title.Value as string))
                    throw new InvalidDataException("Invalid original quest title text.");
                titles.Add(title.Key, (string)title.Value);
            }
            // A route ties one MeetNPC talk of a quest step to an exchange quest.
            foreach (object row in RowList(Field(document, "dialogueRoutes"), "dialogueRoutes"))
            {
                var route = (Dictionary<string, object>)row;
                string quest = Text(route, "quest"), npc = Text(route, "npc"), exchange = Text(route, "exchangeQuest");
                long step = Number(route, "step", -1), id = Number(route, "objectiveId", 0);
                string key = RouteKey(quest, step, id, Text(route, "state"), npc);
                if (quest == null || !Definitions.ContainsKey(quest) || exchange == null || !Definitions.ContainsKey(exchange) ||
                    String.IsNullOrEmpty(npc) || step < 0 || step > int.MaxValue ||
                    Text(Map(Field(Objective(quest, (int)step, id), "validation")), "type") != "MeetNPC" || routes.ContainsKey(key))
                    throw new InvalidDataException("Invalid or duplicate original dialogue route.");
                routes.Add(key, new QuestDialogueRoute { exchangeQuest = exchange });
            }
            // A clickable objective names the quest objective and the entity class and/or state the
            // original client reports for it.
            foreach (object row in RowList(Field(document, "clickableObjectives"), "clickableObjectives"))
            {
                var entry = (Dictionary<string, object>)row;
                string quest = Text(entry, "quest"), type = Text(entry, "type");
                string entity = Text(entry, "entityClassName"), state = Text(entry, "state");
                long id = Number(entry, "objectiveId", 0);
                if (quest == null || !Definitions.ContainsKey(quest) ||
                    (type == "TouchEntity" ? String.IsNullOrEmpty(entity) : type != "ReachEntitySpecificState" || String.IsNullOrEmpty(state)) ||
                    Text(Map(Field(Objective(quest, -1, id), "validation")), "type") != type ||
                    !clickable.Add(ClickKey(quest, id, type, entity, state)))
                    throw new InvalidDataException("Invalid or duplicate original clickable objective.");
            }

            var npcDocument = serializer.Deserialize<OriginalQuestNpcDocument>(File.ReadAllText(npcsPath));
            if (npcDocument == null || String.IsNullOrEmpty(npcDocument.provenance) || npcDocument.npcs == null || npcDocument.npcCount < 1 ||
                npcDocument.npcs.Length != npcDocument.npcCount)
                throw new InvalidDataException("The original NPC catalog is incomplete.");
            foreach (OriginalQuestNpc npc in npcDocument.npcs)
            {
                if (npc == null || String.IsNullOrEmpty(npc.Name) || String.IsNullOrEmpty(npc.Scene) || npc.Attributes == null ||
                    !Finite(npc.X) || !Finite(npc.Y) || !Finite(npc.Z) || Npcs.ContainsKey(npc.Name))
                    throw new InvalidDataException("Invalid or duplicate original NPC.");
                Npcs.Add(npc.Name, npc);
            }
            PlaneCrew.AddTo(Npcs, npcsPath);
        }

        public Dictionary<string, object> Require(string code)
        {
            Dictionary<string, object> definition;
            if (code == null || !Definitions.TryGetValue(code, out definition))
                throw new ArgumentException("Unknown original quest: " + (code ?? "none") + ".");
            return definition;
        }

        /// <summary>
        /// The exchange quest that the talk at this quest, step, objective, state and NPC leads to,
        /// or null.
        /// </summary>
        public QuestDialogueRoute FindDialogueRoute(string quest, int step, long objectiveId, string state, string npc)
        {
            QuestDialogueRoute route;
            return routes.TryGetValue(RouteKey(quest, step, objectiveId, state, npc), out route) ? route : null;
        }

        public bool IsOriginalClickableObjective(string quest, long objectiveId, string type, string entityClassName, string state)
        {
            return clickable.Contains(ClickKey(quest, objectiveId, type, entityClassName, state));
        }

        // A state-only objective is listed with a state and no entity class.
        public bool IsOriginalStateOnlyClickableObjective(string quest, long objectiveId, string type, string state)
        {
            return clickable.Contains(ClickKey(quest, objectiveId, type, null, state));
        }

        // Null for a null or unknown title code.
        public string TitleTextFor(string code)
        {
            string text;
            return code != null && titles.TryGetValue(code, out text) ? text : null;
        }

        // The value under key, or null when the map or the key is missing.
        public static object Field(Dictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) ? value : null;
        }

        // Null unless the value is text.
        public static string Text(Dictionary<string, object> map, string key)
        {
            return Field(map, key) as string;
        }

        /// <summary>
        /// A missing or null value gives fallback; a value that is not a whole number throws
        /// InvalidDataException.
        /// </summary>
        public static long Number(Dictionary<string, object> map, string key, long fallback)
        {
            object value = Field(map, key);
            if (value == null) return fallback;
            if (value is int || value is long) return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            if (value is decimal && (decimal)value == Math.Truncate((decimal)value) && Math.Abs((decimal)value) <= long.MaxValue)
                return (long)(decimal)value;
            if (value is double && (double)value == Math.Truncate((double)value) && Math.Abs((double)value) < 9e18)
                return (long)(double)value;
            throw new InvalidDataException("Original quest field " + key + " is not a whole number.");
        }

        // True only for a boolean true.
        public static bool Flag(Dictionary<string, object> map, string key)
        {
            object value = Field(map, key);
            return value is bool && (bool)value;
        }

        // The value as a map; anything else reads as an empty map.
        public static Dictionary<string, object> Map(object value)
        {
            return value as Dictionary<string, object> ?? new Dictionary<string, object>(StringComparer.Ordinal);
        }

        // The maps of a JSON array; a value that is not an array gives no rows.
        public static IEnumerable<Dictionary<string, object>> Rows(object value)
        {
            var list = value as IList;
            if (list == null) yield break;
            foreach (object item in list)
            {
                var row = item as Dictionary<string, object>;
                if (row != null) yield return row;
            }
        }

        // The texts of a JSON array; a value that is not an array gives none.
        public static IEnumerable<string> Strings(object value)
        {
            var list = value as IList;
            if (list == null) yield break;
            foreach (object item in list)
            {
                var text = item as string;
                if (text != null) yield return text;
            }
        }

        // A missing list is empty; a list must hold maps only.
        private static IList RowList(object value, string where)
        {
            if (value == null) return new object[0];
            var list = value as IList;
            if (list == null) throw new InvalidDataException("Original quest list " + where + " is not a list.");
            foreach (object item in list)
                if (!(item is Dictionary<string, object>))
                    throw new InvalidDataException("Original quest list " + where + " holds a row that is not a map.");
            return list;
        }

        // The objective with this id in the given step, or in any step when step is -1.
        private Dictionary<string, object> Objective(string quest, int step, long id)
        {
            int index = 0;
            foreach (Dictionary<string, object> row in Rows(Field(Definitions[quest], "steps")))
            {
                if (step == -1 || step == index)
                    foreach (Dictionary<string, object> objective in Rows(Field(row, "objectives")))
                        if (Number(objective, "id", 0) == id) return objective;
                index++;
            }
            return null;
        }

        private static string RouteKey(string quest, long step, long id, string state, string npc)
        {
            return quest + "\n" + step.ToString(CultureInfo.InvariantCulture) + "\n" +
                id.ToString(CultureInfo.InvariantCulture) + "\n" + state + "\n" + npc;
        }

        private static string ClickKey(string quest, long id, string type, string entity, string state)
        {
            return quest + "\n" + id.ToString(CultureInfo.InvariantCulture) + "\n" + type + "\n" + entity + "\n" + state;
        }

        private static bool Finite(double value)
        {
            return !Double.IsNaN(value) && !Double.IsInfinity(value);
        }
    }

    // Where a quest talk leads: the exchange quest paid and closed at once.
    public sealed class QuestDialogueRoute
    {
        public string exchangeQuest;
    }

    /// <summary>
    /// The sport challenge of one quest objective: the quest, the objective id, the sport mode it
    /// is played in, whether it must be official, and a copy of the objective's validation map.
    /// </summary>
    public sealed class QuestChallengeSpec
    {
        public string Code;
        public long ObjectiveId;
        public string SportModeId;
        public bool Official;
        public Dictionary<string, object> Parameters = new Dictionary<string, object>(StringComparer.Ordinal);
    }

    // The last talk recorded on a quest; RecordedUtc is an "o" timestamp.
    public sealed class QuestConversationRecord
    {
        public string Npc;
        public string State;
        public long ObjectiveId;
        public string RecordedUtc;
    }

    /// <summary>
    /// One event reported for a character (Kind: ItemUsed, HealthChanged, TrainingCompleted,
    /// SportCompleted, NpcConversation, EntityTouched, EntityStateReached, QuizFinished,
    /// ZoneEntered, ZoneVisited); each kind fills the fields it needs.
    /// </summary>
    public sealed class QuestEvent
    {
        public string EventId;
        public string Kind;
        public int AvatarId;
        public string ContextId;
        public string EntityId;
        public string State;
        public long OwnedGoodId;
        public int ItemTypeId;
        public int HealthBefore;
        public int HealthAfter;
        public int MaxHealth;
        public bool Success;
        public string Predicate;
        public int MachineType;
        public int Difficulty;
        public int Evaluation;
        public double Score;
        public double Efficiency;
        public int ResultId;
        public string QuestCode;
        public long ObjectiveId;
        public string Npc;
    }

    /// <summary>
    /// One quest of a character. Status is 2 (active, as a new entry starts), 3 (completed, not
    /// claimed) or 4 (claimed); Step indexes the quest's steps; Objectives holds the recorded
    /// objective ids of the current step; EventCounts counts machine uses per objective id.
    /// Times are "o" timestamps.
    /// </summary>
    public sealed class QuestProgress
    {
        public string Code;
        public int Status = 2;
        public int Step;
        public List<long> Objectives = new List<long>();
        public Dictionary<string, int> EventCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        public QuestConversationRecord LastConversation;
        public long Completions;
        public string AcceptedUtc;
        public string CompletedUtc;
        public string ClaimedUtc;
    }

    // The quests of a character, by quest code.
    public sealed class PlayerQuests
    {
        public int Version = 1;
        public Dictionary<string, QuestProgress> Entries = new Dictionary<string, QuestProgress>(StringComparer.Ordinal);
    }

    // An NPC of the original client: name, scene, position and its attributes (Title, RealName, ...).
    public sealed class OriginalQuestNpc
    {
        public string Name;
        public string Scene;
        public double X, Y, Z;
        public Dictionary<string, string> Attributes;
    }

    public sealed class OriginalQuestNpcDocument
    {
        public string provenance;
        public int npcCount;
        public OriginalQuestNpc[] npcs;
    }
}
