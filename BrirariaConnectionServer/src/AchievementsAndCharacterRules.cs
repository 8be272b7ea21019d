using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MideNix
{
    public sealed class AchievementEntry
    {
        public int Id;
        public string Code;
        public string Name;
        public string Description;
        public string Rule;
        public string Subject;
        public int Number;
    }

    // The achievement names and descriptions, read from a `key=text` list. Where a
    // description names something the server can count, the entry gets that rule.
    public sealed class AchievementCatalog
    {
        public readonly List<AchievementEntry> All = new List<AchievementEntry>();
        private readonly Dictionary<string, AchievementEntry> byCode =
            new Dictionary<string, AchievementEntry>(StringComparer.Ordinal);

        public AchievementCatalog(string path)
        {
            // Descriptions are a sibling of their name.
            var texts = new Dictionary<string, string>(StringComparer.Ordinal);
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            foreach (string line in lines)
            {
                int split = line.IndexOf('=');
                if (split < 1) continue;
                string name = line.Substring(0, split).Trim();
                string text = line.Substring(split + 1).Trim();
                int descriptionAt = name.IndexOf("_description", StringComparison.Ordinal);
                if (descriptionAt > 0)
                    texts[name.Substring(0, descriptionAt) + name.Substring(descriptionAt + 12)] = text;
                else
                {
                    if (byCode.ContainsKey(name))
                        throw new InvalidDataException("An achievement is named twice: " + name);
                    var entry = new AchievementEntry { Id = All.Count + 1, Code = name, Name = text };
                    All.Add(entry);
                    byCode.Add(name, entry);
                }
            }
            if (All.Count == 0) throw new InvalidDataException("The achievement list is empty.");
            foreach (AchievementEntry entry in All)
            {
                string description;
                if (!texts.TryGetValue(entry.Code, out description)) continue;
                entry.Description = description;
                var level = levelCode.Match(entry.Code);
                var levelWords = levelText.Match(description);
                if (level.Success && levelWords.Success &&
                    level.Groups[2].Value == levelWords.Groups[1].Value)
                {
                    entry.Rule = "Level";
                    entry.Subject = sports[level.Groups[1].Value];
                    entry.Number = int.Parse(level.Groups[2].Value, CultureInfo.InvariantCulture);
                    continue;
                }
                var quests = questCode.Match(entry.Code);
                var questWords = questText.Match(description);
                if (quests.Success && questWords.Success &&
                    quests.Groups[1].Value == questWords.Groups[1].Value.Replace(",", ""))
                {
                    entry.Rule = "Quests";
                    entry.Number = int.Parse(quests.Groups[1].Value, CultureInfo.InvariantCulture);
                    continue;
                }
                if (entry.Code == "Emote_KISS_25" && description == "Send 25 kiss emotes")
                { entry.Rule = "Kiss"; entry.Number = 25; continue; }
                if (entry.Code == "NPC_Talks_With_Gender_25_M" &&
                    description == "Talk to 25 female NPCs")
                { entry.Rule = "NpcTalk"; entry.Subject = "M"; entry.Number = 25; continue; }
                if (entry.Code == "NPC_Talks_With_Gender_25_F" &&
                    description == "Talk to 25 male NPCs")
                { entry.Rule = "NpcTalk"; entry.Subject = "F"; entry.Number = 25; continue; }
            }
        }

        public AchievementEntry Find(string code)
        {
            AchievementEntry entry;
            return code != null && byCode.TryGetValue(code, out entry) ? entry : null;
        }

        static readonly Regex levelCode =
            new Regex(@"\A(BOB|BSK|SCR|SKI|TNS|TNF)_Level_([0-9]+)\z", RegexOptions.CultureInvariant);
        static readonly Regex levelText =
            new Regex(@"\AReach .+ level ([0-9]+)\z", RegexOptions.CultureInvariant);
        static readonly Regex questCode =
            new Regex(@"\AQuest_Completed_([0-9]+)\z", RegexOptions.CultureInvariant);
        static readonly Regex questText =
            new Regex(@"\AComplete ([0-9,]+) missions\z", RegexOptions.CultureInvariant);
        static readonly Dictionary<string, string> sports = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "BOB", "Bobsleigh" },
            { "BSK", "Basket" },
            { "SCR", "Soccer" },
            { "SKI", "Ski" },
            { "TNS", "Tennis" },
            { "TNF", "Athletics" }
        };
    }

    public sealed class WonAchievement
    {
        public string Code;
        public string WonUtc;
        public bool Told;
    }

    // The counts kept for a player, and the achievements already won.
    public sealed class PlayerAchievements
    {
        public int KissEmotes;
        public int DanceEmotes;
        public List<WonAchievement> Won = new List<WonAchievement>();
        public List<int> TalkedNpcs = new List<int>();
    }

    // The crew of the three plane cabins, read from the original client's NPC export,
    // and the check of the prepared cabin levels.
    public static class PlaneCrew
    {
        public const string FileName = "original-plane-npcs.json";
        public const string Provenance = "Empire of Sports 1.230 original NPC XML; the agent files of the three Air France cabins";

        // Adds the cabin crew from the export beside the city catalogue; without the
        // export no crew is added.
        public static int AddTo(Dictionary<string, OriginalQuestNpc> npcs, string cityCatalogPath)
        {
            string path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(cityCatalogPath)), FileName);
            if (!File.Exists(path)) return 0;
            var document = new JavaScriptSerializer().Deserialize<OriginalQuestNpcDocument>(
                File.ReadAllText(path));
            if (document == null || document.npcs == null || document.npcCount < 1 || document.npcCount > 32 ||
                document.npcs.Length != document.npcCount || document.provenance != Provenance)
                throw new InvalidDataException("Original cabin crew export is incomplete or has unknown provenance.");
            foreach (OriginalQuestNpc npc in document.npcs)
            {
                if (npc == null || string.IsNullOrEmpty(npc.Name) || !npc.Name.StartsWith("NPC_Pla1_", StringComparison.Ordinal) ||
                    !CityLocations.IsCabin(npc.Scene)  || npc.Attributes == null ||
                    double.IsNaN(npc.X) || double.IsNaN(npc.Y) || double.IsNaN(npc.Z) ||
                    Math.Abs(npc.X) > 1000000 || Math.Abs(npc.Y) > 1000000 || Math.Abs(npc.Z) > 1000000 || npcs.ContainsKey(npc.Name))
                    throw new InvalidDataException("Invalid original cabin crew identity or scene.");
                npcs.Add(npc.Name, npc);
            }
            return document.npcCount;
        }

        // Checks the prepared cabins against their manifest: the files are unchanged
        // since their preparation, and every NPC in them can still be clicked and pointed.
        public static Dictionary<string, string> ValidateCabins(string candidate, string manifestPath)
        {
            var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                File.ReadAllText(manifestPath));
            if (QuestCatalog.Number(manifest, "schemaVersion", 0) != 1 ||
                QuestCatalog.Text(manifest, "candidate") != "working/plane-cabins-r1")
                throw new IOException("The cabins manifest is not the prepared cabins'.");
            var files = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Dictionary<string, object> cabin in QuestCatalog.Rows(QuestCatalog.Field(manifest, "cabins")))
            {
                string scene = QuestCatalog.Text(cabin, "Scene");
                string baseName = QuestCatalog.Text(cabin, "BaseName");
                if (!CityLocations.IsCabin(scene) || string.IsNullOrEmpty(baseName) ||
                    baseName != Path.GetFileName(baseName) || files.ContainsKey(scene))
                    throw new IOException("The cabins manifest names an unknown cabin.");
                string levelPath = Path.Combine(candidate, baseName);
                if (!File.Exists(levelPath + ".lvl") || !File.Exists(levelPath + ".env") ||
                    FileSha256(levelPath + ".lvl") != QuestCatalog.Text(cabin, "CandidateSHA256") ||
                    FileSha256(levelPath + ".env") != QuestCatalog.Text(cabin, "EnvironmentSHA256"))
                    throw new IOException("The prepared cabin changed since its preparation: " + baseName + ".");
                var xml = new System.Xml.XmlDocument();
                xml.Load(levelPath + ".lvl");
                System.Xml.XmlNodeList crew = xml.SelectNodes("/level/element[@type='NPC']");
                if (crew.Count != QuestCatalog.Number(cabin, "NpcCount", 0) || crew.Count < 1)
                    throw new IOException("The prepared cabin's crew count changed: " + baseName + ".");
                foreach (System.Xml.XmlNode npc in crew)
                {
                    System.Xml.XmlNode clicked = npc.SelectSingleNode("attributes/attr[@name='CanBeClicked']");
                    System.Xml.XmlNode pointed = npc.SelectSingleNode("attributes/attr[@name='CanBePointed']");
                    if (clicked == null || clicked.Attributes["value"].Value != "1" ||
                        pointed == null || pointed.Attributes["value"].Value != "1")
                        throw new IOException("The prepared cabin lost native click setup for " + npc.Attributes["name"].Value + ".");
                }
                files.Add(scene, baseName);
            }
            if (files.Count != CityLocations.Cabins.Length) throw new IOException("The cabins manifest does not hold the three cabins.");
            return files;
        }

        static string FileSha256(string path)
        {
            using (var hash = System.Security.Cryptography.SHA256.Create())
            using (FileStream source = File.OpenRead(path))
                return BitConverter.ToString(hash.ComputeHash(source)).Replace("-", "");
        }

        public static bool IsCrew(OriginalQuestNpc npc)
        {
            return npc != null && CityLocations.IsCabin(npc.Scene);
        }
    }

    #region Character and option rules
    // One account may hold this many characters.
    public sealed class CharacterRules
    {
        public int Version = 1;
        public int MaximumCharacters = 4;
        public bool OriginalScreens;

        public bool StoryMode;

        public bool WelcomeGift;

        public static CharacterRules Load(string path)
        {
            var rules = new JavaScriptSerializer().Deserialize<CharacterRules>(File.ReadAllText(path, Encoding.UTF8));
            Validate(rules);
            return rules;
        }

        internal static void Validate(CharacterRules rules)
        {
            if (rules == null || rules.Version != 1 || rules.MaximumCharacters < 1 || rules.MaximumCharacters > 16)
                throw new InvalidDataException("Invalid character rules.");
        }
    }

    public sealed class StoryModeRecord
    {
        public string StartedUtc;
        public string EndedAt;
        public string EndedBecause;
        public string WelcomeGift;
    }

    #endregion

    #region Nationality rules
    // The price and frequency of a nationality change, and the codes a character
    // can be set to, taken from the original client's nationality list.
    public sealed class NationalityRules
    {
        public sealed class OriginalNationality
        {
            public string code;
            public string replacement;
            public int flagId;
            public bool choice;
        }

        public sealed class OriginalNationalities
        {
            public string source;
            public List<OriginalNationality> nationalities;
        }

        public string Provenance;

        // Only one price can be set; both 0 is free.
        public int PriceSilver;
        public int PriceGold;

        public int DaysBetweenChanges = 1;

        public string Default = "SP";

        // The codes marked as a choice in the original list.
        internal HashSet<string> Choices = new HashSet<string>(StringComparer.Ordinal);

        public static NationalityRules Load(string rulesPath, string originalPath)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 1 << 20 };
            var rules = rulesPath != null && File.Exists(rulesPath)
                ? serializer.Deserialize<NationalityRules>(File.ReadAllText(rulesPath, Encoding.UTF8))
                : new NationalityRules();
            if (rules == null || rules.PriceSilver < 0 || rules.PriceGold < 0 ||
                rules.PriceSilver > 0 && rules.PriceGold > 0 ||
                rules.DaysBetweenChanges < 0 || rules.DaysBetweenChanges > 3650 ||
                string.IsNullOrEmpty(rules.Default))
                throw new InvalidDataException("Invalid nationality rules.");
            var source = serializer.Deserialize<OriginalNationalities>(File.ReadAllText(originalPath, Encoding.UTF8));
            if (source == null || source.nationalities == null || source.nationalities.Count < 2)
                throw new InvalidDataException("Invalid original nationality list.");
            rules.Choices = new HashSet<string>(StringComparer.Ordinal);
            foreach (var nationality in source.nationalities)
            {
                if (nationality == null || string.IsNullOrEmpty(nationality.code))
                    throw new InvalidDataException("Invalid original nationality.");
                if (nationality.choice && !rules.Choices.Add(nationality.code))
                    throw new InvalidDataException("Repeated original nationality.");
            }
            if (!rules.Choices.Contains(rules.Default))
                throw new InvalidDataException("The default nationality is not one of the client's.");
            return rules;
        }
    }
    #endregion
}
