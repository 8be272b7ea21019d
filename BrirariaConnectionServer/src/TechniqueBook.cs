/*
 * Loads technique rules from JSON, checks their curves, slots, variants and prize series, and
 * turns an item into bonus points per technique. Bonuses finds the sport through ActivityOf, takes
 * shares from the first matching variant or else from the sport's slot table, and reads each
 * share's curve through Points at the item level. The static technique table drives both
 * validation and lookup. Variant and series patterns are compiled once in the constructor and kept
 * in rule order, which decides which one wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MideNix
{
    /// <summary>
    /// Pattern is matched against the item code, while Activity and Category must match exactly.
    /// Shares then replace the slot table's shares for that item.
    /// </summary>
    public sealed class TechniqueVariant
    {
        public string Pattern;
        public string Activity;
        public string Category;
        public string Source;
        public string[] Shares;
    }

    /// <summary>
    /// Curves map a name to [level, points] pairs. Slots map sport to category to "curve:technique"
    /// shares. SeriesActivities map a series tag to a sport.
    /// </summary>
    public sealed class TechniqueRules
    {
        public int Version;
        public string Provenance;
        public string Evidence;
        public string SoloTechniques;
        public Dictionary<string, int[][]> Curves;
        public Dictionary<string, Dictionary<string, string[]>> Slots;
        public List<TechniqueVariant> Variants;
        public Dictionary<string, string> SeriesActivities;
    }

    // The technique bonuses an item gives. Only the item level and the item's category decide
    // them: each share of a slot reads its curve at the item's level, and a technique's total
    // is clamped to MaxInventoryModifier.
    public sealed class TechniqueBook
    {
        public TechniqueBook(TechniqueRules rules)
        {
            // Only version 1 with this exact provenance string is accepted.
            if (rules == null || rules.Version != 1 || rules.Provenance != "official-prize-figures-by-item-level" || rules.Curves == null || rules.Slots == null)
                throw new InvalidDataException("Invalid technique rules.");
            if (rules.SoloTechniques != "character" && rules.SoloTechniques != "developer")
                throw new InvalidDataException("SoloTechniques is \"character\" or \"developer\".");
            // Stored before the remaining checks because CheckShares reads rules.Curves.
            this.rules = rules;
            foreach (KeyValuePair<string, int[][]> curve in rules.Curves)
            {
                int[][] points = curve.Value;
                if (string.IsNullOrEmpty(curve.Key) || points == null || points.Length < 2) throw new InvalidDataException("A technique curve needs two points.");
                for (int i = 0; i < points.Length; i++)
                {
                    // Each point is [level, points], with the level in 1 to 100 and the points in
                    // 0 to MaxInventoryModifier.
                    if (points[i] == null || points[i].Length != 2 || points[i][0] < 1 || points[i][0] > 100 ||
                        points[i][1] < 0 || points[i][1] > MaxInventoryModifier)
                        throw new InvalidDataException("Invalid technique curve point.");
                    // Levels strictly rise and points never fall. Points relies on this for its
                    // search, and the rising levels mean it never divides by zero.
                    if (i > 0 && (points[i][0] <= points[i - 1][0] || points[i][1] < points[i - 1][1]))
                        throw new InvalidDataException("A technique curve must rise with the level.");
                }
            }
            foreach (KeyValuePair<string, Dictionary<string, string[]>> slots in rules.Slots)
            {
                // The sport must be one of the static table's, because CheckShares indexes
                // techniques[activity] directly.
                if (!techniques.ContainsKey(slots.Key) || slots.Value == null) throw new InvalidDataException("Technique slots name an unknown sport.");
                foreach (KeyValuePair<string, string[]> slot in slots.Value) CheckShares(slots.Key, slot.Value);
            }
            if (rules.Variants != null)
                foreach (TechniqueVariant variant in rules.Variants)
                {
                    if (variant == null || string.IsNullOrEmpty(variant.Pattern) || string.IsNullOrEmpty(variant.Category) ||
                        string.IsNullOrEmpty(variant.Source) || variant.Activity == null || !techniques.ContainsKey(variant.Activity))
                        throw new InvalidDataException("Invalid technique variant.");
                    CheckShares(variant.Activity, variant.Shares);
                    // The pattern is compiled here, so a malformed pattern fails construction with
                    // ArgumentException.
                    variants.Add(new KeyValuePair<TechniqueVariant, Regex>(variant, new Regex(variant.Pattern, RegexOptions.CultureInvariant)));
                }
            if (rules.SeriesActivities != null)
                foreach (KeyValuePair<string, string> entry in rules.SeriesActivities)
                {
                    // Two to twelve uppercase letters or digits, so the key holds no pattern
                    // metacharacters and goes into the regex unescaped.
                    if (string.IsNullOrEmpty(entry.Key) || !Regex.IsMatch(entry.Key, @"\A[A-Z0-9]{2,12}\z") || entry.Value == null || !techniques.ContainsKey(entry.Value))
                        throw new InvalidDataException("Invalid prize series.");
                    // A key "WC" matches codes containing "_WC_" or "_WC3_".
                    series.Add(new KeyValuePair<Regex, string>(new Regex("_" + entry.Key + @"[0-9]*_", RegexOptions.CultureInvariant), entry.Value));
                }
        }

        // The most points a curve point or a technique's total may reach.
        public const int MaxInventoryModifier = 200;

        // The techniques of each sport, by the client's names.
        private static readonly Dictionary<string, string[]> techniques = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            {"Athletics", new string[] {"TCH_ATH_Sprint", "TCH_ATH_Impulsion", "TCH_ATH_Endurance"}},
            {"Basket", new string[] {"TCH_BSK_Dribble", "TCH_BSK_Footwork", "TCH_BSK_Jump", "TCH_BSK_TakeBall", "TCH_BSK_Throw"}},
            {"Bobsleigh", new string[] {"TCH_BOB_Pushing", "TCH_BOB_Stability", "TCH_BOB_Steering"}},
            {"Soccer", new string[] {"TCH_SCR_BallControl", "TCH_SCR_Interception", "TCH_SCR_KickAccuracy", "TCH_SCR_KickPower", "TCH_SCR_Speed"}},
            {"Ski", new string[] {"TCH_SKI_Control", "TCH_SKI_Quickening", "TCH_SKI_Speed"}},
            {"Tennis", new string[] {"TCH_TNS_FootWorkAcceleration", "TCH_TNS_HitAccuracy", "TCH_TNS_HitPower"}}
        };

        // Past its last point a curve goes on at the gradient measured back to the nearest
        // point at least this many levels earlier (or to its first point).
        private const int TrendLevels = 20;

        private readonly TechniqueRules rules;
        /// <summary>
        /// In rule order; Bonuses takes the first variant that matches.
        /// </summary>
        private readonly List<KeyValuePair<TechniqueVariant, Regex>> variants = new List<KeyValuePair<TechniqueVariant, Regex>>();
        /// <summary>
        /// In rule order; ActivityOf takes the first series that matches.
        /// </summary>
        private readonly List<KeyValuePair<Regex, string>> series = new List<KeyValuePair<Regex, string>>();

        // Three-letter sport codes inside prize item codes.
        private static readonly Regex sportInCode = new Regex(@"_(SKI|TNS|BOB|ATH|SCR|BSK)_", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Dictionary<string, string> sportNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"SKI", "Ski"}, {"TNS", "Tennis"}, {"BOB", "Bobsleigh"}, {"ATH", "Athletics"}, {"SCR", "Soccer"}, {"BSK", "Basket"}
        };
        /// <summary>
        /// One shared empty result for every item without bonuses, so callers must not add to it.
        /// </summary>
        private static readonly Dictionary<string, int> none = new Dictionary<string, int>(StringComparer.Ordinal);

        public static IEnumerable<string> Activities { get { return techniques.Keys; } }

        public static string[] Techniques(string activity)
        {
            string[] sportTechniques;
            // Returns the stored array itself, and an empty array for an unknown or null sport.
            return activity != null && techniques.TryGetValue(activity, out sportTechniques) ? sportTechniques : new string[0];
        }

        /// <summary>
        /// The constructor allows only "character" or "developer", so false means "developer".
        /// </summary>
        public bool UseCharacter { get { return rules.SoloTechniques == "character"; } }

        public static TechniqueBook Load(string path)
        {
            // Raises the serializer's input limit to 4,194,304 characters before reading the whole
            // file.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 4194304 };
            return new TechniqueBook(serializer.Deserialize<TechniqueRules>(File.ReadAllText(path)));
        }

        // A share is "curve:technique", the technique being one of the activity's own.
        private void CheckShares(string activity, string[] shares)
        {
            if (shares == null || shares.Length < 1 || shares.Length > 5)
                throw new InvalidDataException("A technique slot needs one to five shares.");
            foreach (string share in shares)
            {
                // A share with more than one colon splits into too many parts and fails the length
                // test.
                string[] part = share == null ? new string[0] : share.Split(':');
                if (part.Length != 2 || !rules.Curves.ContainsKey(part[0]) || Array.IndexOf(techniques[activity], part[1]) < 0)
                    throw new InvalidDataException("Invalid technique share \"" + share + "\" for " + activity + ".");
            }
        }

        public int Points(string curve, int level)
        {
            int[][] points;
            if (curve == null || !rules.Curves.TryGetValue(curve, out points)) throw new ArgumentException("Unknown technique curve.");
            // The curve is flat at and below its first level.
            if (level <= points[0][0]) return points[0][1];
            int last = points.Length - 1;
            double value;
            if (level >= points[last][0])
            {
                int anchor = 0;
                // Walks back from the second-to-last point to the first one at least TrendLevels
                // below the last. If none qualifies, it falls back to point 0.
                for (int i = last - 1; i >= 0; i--)
                    if (points[i][0] <= points[last][0] - TrendLevels) { anchor = i; break; }
                // Example with (1,0), (30,20), (50,40) at level 60: the anchor is (30,20), the
                // slope is 20 / 20 = 1, and the value is 40 + 10 = 50. At exactly the last level
                // this gives the last value.
                value = points[last][1] + (double)(points[last][1] - points[anchor][1]) / (points[last][0] - points[anchor][0]) * (level - points[last][0]);
            }
            else
            {
                // Here level lies strictly below the last level, so the scan stops inside the
                // array.
                int position = 1;
                while (level > points[position][0]) position++;
                // Linear interpolation. With the same curve, level 40 gives 20 + 20 / 20 × 10 =
                // 30.
                value = points[position - 1][1] + (double)(points[position][1] - points[position - 1][1]) / (points[position][0] - points[position - 1][0]) * (level - points[position - 1][0]);
            }
            // Rounded half away from zero and clamped to 0 through MaxInventoryModifier, which
            // also bounds extrapolated values.
            return (int)Math.Max(0, Math.Min(MaxInventoryModifier, Math.Round(value, MidpointRounding.AwayFromZero)));
        }

        private string ActivityOf(OriginalItem item)
        {
            // A set activity code decides alone, even for a prize whose code names another sport.
            string activity = item.data.levelRequirementActivityCode;
            if (!string.IsNullOrEmpty(activity))
            {
                // An activity without techniques gives nothing.
                return techniques.ContainsKey(activity) ? activity : null;
            }
            // Prizes: the sport sits in the code as a three-letter code, or in a prize series.
            if (!PriceBook.IsPrize(item.data.code)) return null;
            // A sport code in the item code wins over a series tag, and a series tag wins over the
            // category.
            Match sport = sportInCode.Match(item.data.code);
            if (sport.Success) return sportNames[sport.Groups[1].Value];
            foreach (KeyValuePair<Regex, string> entry in series)
                if (entry.Key.IsMatch(item.data.code)) return entry.Value;
            // Otherwise the category names the sport.
            switch (item.data.category)
            {
                case "Skis": return "Ski";
                case "Racket": return "Tennis";
                case "Bobsleigh": return "Bobsleigh";
                case "Studs": return "Soccer";
                default: return null;
            }
        }

        // The item level is the one source; without a level only a prize gives something,
        // read at level 1.
        public Dictionary<string, int> Bonuses(OriginalItem item)
        {
            // An item without data, code or category gives no bonuses rather than an error.
            if (item == null || item.data == null || string.IsNullOrEmpty(item.data.code) || string.IsNullOrEmpty(item.data.category)) return none;
            string activity = ActivityOf(item);
            if (activity == null) return none;
            int level = item.data.levelRequirement;
            // Items without a level go on only if they are prizes; Points then reads them at level
            // 1 through Math.Max.
            if (level < 1 && !PriceBook.IsPrize(item.data.code)) return none;
            string[] shares = null;
            foreach (KeyValuePair<TechniqueVariant, Regex> entry in variants)
                if (entry.Key.Activity == activity && entry.Key.Category == item.data.category && entry.Value.IsMatch(item.data.code))
                {
                    shares = entry.Key.Shares;
                    break;
                }
            Dictionary<string, string[]> slots;
            // With no matching variant and no slot entry for this sport and category, the item
            // gives nothing.
            if (shares == null && (!rules.Slots.TryGetValue(activity, out slots) || !slots.TryGetValue(item.data.category, out shares))) return none;
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string share in shares)
            {
                int cut = share.IndexOf(':');
                string technique = share.Substring(cut + 1);
                // Shares were checked at load, so the colon and the curve name are present.
                int points = Points(share.Substring(0, cut), Math.Max(level, 1));
                // Shares naming the same technique add up, capped at MaxInventoryModifier. A share
                // worth 0 points adds no entry.
                if (points >= 1) result[technique] = Math.Min(MaxInventoryModifier, (result.TryGetValue(technique, out int held) ? held : 0) + points);
            }
            return result;
        }
    }
}
