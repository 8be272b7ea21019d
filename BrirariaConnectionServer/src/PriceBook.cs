/*
 * Checks a RecoveryEconomyRules object once, in the constructor, and then turns it into silver or
 * gold prices for wearables, food, handbooks and timed betterments. Wearable tries these in order:
 * a recovered evidence price, the costume rule, the level rule, and finally the clothing table.
 * The static patterns behind BoostedBandTop, IsPrize and IsCostume are also open to other callers.
 * Every price comes back as an ItemPrice tagged with a basis and a source label, and the rules
 * object is kept by reference once it has passed validation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MideNix
{
    // Equipment is priced after the level of the piece, which the client already has, so the
    // same character always faces the same price. Food, buffs, handbooks, clothing, clubs and
    // messages keep their fixed prices.
    public sealed class PriceBook
    {
        /// <summary>
        /// Assigned only after every check has passed, so later lookups can assume the validated
        /// shape. For example, Wearable indexes rules.Clothing directly.
        /// </summary>
        private readonly RecoveryEconomyRules rules;

        public PriceBook(RecoveryEconomyRules rules)
        {
            if (rules == null) throw new ArgumentNullException("rules");
            LevelEquipmentRules equipment = rules.LevelEquipment;
            if (rules.SilverPerGold < 1 || rules.SilverPerGold > 1000000 || rules.ResellPercent < 0 || rules.ResellPercent > 100 ||
                rules.ClubCreationSilver < 0 || rules.ClubCreationSilver > 1000000 ||
                rules.MessageSilver < 0 || rules.MessageSilver > 10000 ||
                rules.HairdresserGold < 0 || rules.HairdresserGold > 10000 ||
                rules.NanoBeauticianGold < 0 || rules.NanoBeauticianGold > 10000 ||
                rules.CostumeGold < 1 || rules.CostumeGold > 100000 ||
                rules.OutfitSilver < 1 || rules.OutfitSilver > 1000000)
                throw new System.IO.InvalidDataException("Invalid price rules.");
            // RoundTo of at least 1 keeps the division in Rounded away from zero. The negated
            // range test rejects NaN as well as out-of-range factors.
            if (equipment == null || equipment.SilverPerLevel < 1 || equipment.SilverPerLevel > 100000 ||
                equipment.MinimumLevel < 1 || equipment.MinimumLevel > 100 || equipment.RoundTo < 1 || equipment.RoundTo > 10000 ||
                !(equipment.BoostedFactor >= 1d && equipment.BoostedFactor <= 100d) || equipment.SlotWeights == null)
                throw new System.IO.InvalidDataException("Invalid level equipment price rules.");
            foreach (KeyValuePair<string, double> weight in equipment.SlotWeights)
                if (!(weight.Value > 0d && weight.Value <= 100d))
                    throw new System.IO.InvalidDataException("Invalid equipment slot weight.");
            if (rules.Clothing == null) throw new System.IO.InvalidDataException("Clothing prices are missing.");
            // All six clothing categories must have a price, because Wearable reads
            // rules.Clothing[category] and rules.Clothing["Torso"] without TryGetValue.
            foreach (string slot in clothing)
            {
                int price;
                if (!rules.Clothing.TryGetValue(slot, out price) || price < 1 || price > 1000000)
                    throw new System.IO.InvalidDataException("Invalid clothing price.");
            }
            // Basic and Juice need at least 1 because FoodItem treats a price of 0 as an unknown
            // kind.
            if (rules.Food == null || rules.Food.Basic < 1 || rules.Food.Juice < 1 || rules.Food.Nutrition < 1 || rules.Food.Nutrition > 1000000)
                throw new System.IO.InvalidDataException("Invalid food prices.");
            // Checked at load, not at purchase.
            BuffPriceRules buff = rules.Buffs;
            if (buff == null || buff.HourSteps == null || buff.HourSteps.Count == 0 || buff.PercentUnit == null ||
                buff.AllSportsFactor < 1 || buff.AllSportsFactor > 100)
                throw new System.IO.InvalidDataException("Invalid betterment price rules.");
            foreach (KeyValuePair<string, int> step in buff.HourSteps)
            {
                int hours;
                // NumberStyles.None accepts plain digits only, so keys such as "+6", " 6" or "-1"
                // fail here. Buff later re-parses the keys with Int32.Parse and relies on this
                // check.
                if (!Int32.TryParse(step.Key, NumberStyles.None, CultureInfo.InvariantCulture, out hours) || hours < 1 || step.Value < 1 || step.Value > 100000)
                    throw new System.IO.InvalidDataException("Invalid betterment duration step.");
            }
            // A unit of at least 1 keeps the division by unit in Buff away from zero.
            foreach (KeyValuePair<string, int> unit in buff.PercentUnit)
                if (unit.Value < 1 || unit.Value > 1000) throw new System.IO.InvalidDataException("Invalid betterment strength unit.");
            // Original prices recovered as-is; an item absent from them is priced by the rules.
            if (rules.EvidencePrices != null)
                foreach (KeyValuePair<string, EvidencePrice> given in rules.EvidencePrices)
                    if (string.IsNullOrEmpty(given.Key) || given.Value == null || string.IsNullOrEmpty(given.Value.Source) ||
                        given.Value.Silver < 0 || given.Value.Gold < 0 || given.Value.Silver > 100000000 || given.Value.Gold > 1000000 ||
                        (given.Value.Silver > 0) == (given.Value.Gold > 0))
                        throw new System.IO.InvalidDataException("Invalid original price entry.");
            this.rules = rules;
        }

        public int SilverPerGold { get { return rules.SilverPerGold; } }
        public int ClubCreationSilver { get { return rules.ClubCreationSilver; } }
        public int MessageSilver { get { return rules.MessageSilver; } }
        public int HairdresserGold { get { return rules.HairdresserGold; } }
        public int NanoBeauticianGold { get { return rules.NanoBeauticianGold; } }

        // The codes whose price was recovered as-is.
        public IEnumerable<string> EvidenceCodes
        {
            get { return rules.EvidencePrices == null ? new string[0] : rules.EvidencePrices.Keys; }
        }

        // Only items bought with silver resell, at the configured percentage of their price.
        public int Resell(int silver, int gold)
        {
            // Gold-priced items and items at zero silver resell for 0. The long product avoids
            // overflow, and the division truncates: 1,999 silver at 50 percent gives 999,500 / 100
            // = 999.
            return gold <= 0 && silver >= 1 ? (int)((long)silver * rules.ResellPercent / 100) : 0;
        }

        private int Rounded(double silver)
        {
            long step = rules.LevelEquipment.RoundTo;
            // Rounds to the nearest multiple of RoundTo, with midpoints going up. With a step of
            // 50, 1,225 becomes 24.5, then 25, then 1,250.
            long rounded = (long)Math.Round(silver / step, MidpointRounding.AwayFromZero) * step;
            // The floor of one step means no rule price is ever below RoundTo. With a step of 50,
            // a raw 20 rounds to 0 and comes back as 50.
            return (int)Math.Max(step, Math.Min(rounded, 1000000000L));
        }

        // A rarity band "_C_SPO_20-34_02" that is not a prize figure still gets the
        // prize price, but keeps its equipment slot weight. 0 when there is no band.
        public static int BoostedBandTop(string code)
        {
            // A null code gives Match.Empty, whose Success is false, so it yields 0.
            Match band = code == null ? Match.Empty : boostedBand.Match(code);
            int top;
            // Group 2 is the upper number of the band, so "_C_SPO_20-34_02" gives 34. A value
            // outside 1 to 1000 counts as no band.
            return band.Success && Int32.TryParse(band.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out top) && top > 0 && top <= 1000 ? top : 0;
        }

        // The original's own names: Amateur to Elite.
        public static bool IsPrize(string code)
        {
            // The tier must be the last part of the code, as in "..._Pro".
            return code != null && prizeTier.IsMatch(code);
        }

        // An Override piece that is not a plain outfit, suit or kit.
        public static bool IsCostume(OriginalItem item)
        {
            // Wearable asks this only when there is no band, so a banded Override piece is priced
            // by level instead.
            return item != null && item.data.category == "Override" && !plainOutfit.IsMatch(item.data.code);
        }

        // Any item someone can wear: a recovered price first, then the level rule, then
        // the clothing prices.
        public ItemPrice Wearable(OriginalItem item, bool collector)
        {
            if (item == null || item.data == null) throw new ArgumentNullException("item");
            string category = item.data.category;
            string code = item.data.code;
            LevelEquipmentRules equipment = rules.LevelEquipment;

            // Recovered as-is, so it wins over everything else.
            EvidencePrice recovered;
            // An evidence price ignores the collector flag, the band and the boost factor.
            if (rules.EvidencePrices != null && rules.EvidencePrices.TryGetValue(code, out recovered))
                return new ItemPrice { Silver = recovered.Silver, Gold = recovered.Gold, Basis = "evidence", Source = recovered.Source };

            int band = BoostedBandTop(code);
            // Any one of band, collector flag or prize tier multiplies the price by BoostedFactor.
            bool boosted = band > 0 || collector || IsPrize(code);
            if (band == 0 && IsCostume(item))
                return new ItemPrice { Gold = rules.CostumeGold, Basis = "rule", Source = "R-costume" };

            // The band's top replaces the item's own level requirement.
            int level = band > 0 ? band : item.data.levelRequirement;
            double weight;
            // A category with no configured weight counts as weight 1.
            if (!equipment.SlotWeights.TryGetValue(category, out weight)) weight = 1d;
            // The level rule applies when there is a level, or to any category that is neither
            // clothing nor Override; there a level of 0 is raised to MinimumLevel. Clothing and
            // Override pieces without a level fall through to fixed prices.
            if (level > 0 || (!clothing.Contains(category) && category != "Override"))
            {
                // Example: weight 1.5, 100 silver per level and level 34 give 5,100. A
                // BoostedFactor of 2 gives 10,200 before Rounded.
                double silver = weight * equipment.SilverPerLevel * Math.Max(level, equipment.MinimumLevel);
                return new ItemPrice { Silver = Rounded(boosted ? silver * equipment.BoostedFactor : silver), Basis = "rule", Source = boosted ? "R-boosted-equipment" : "R-level-equipment" };
            }
            // An Override piece reaching this line is a plain outfit. Fan kits take the Torso
            // price and other outfits take OutfitSilver. These fixed prices still pass through
            // Rounded, so they snap to RoundTo.
            int clothes = category != "Override" ? rules.Clothing[category] : fanKit.IsMatch(code) ? rules.Clothing["Torso"] : rules.OutfitSilver;
            return new ItemPrice { Silver = Rounded(boosted ? clothes * equipment.BoostedFactor : clothes), Basis = "rule", Source = boosted ? "R-boosted-equipment" : "R-clothing" };
        }

        // basic, juice or nutrition.
        public ItemPrice FoodItem(string kind)
        {
            // The kind is compared case-sensitively; anything else maps to 0 and is rejected
            // below.
            int silver = kind == "basic" ? rules.Food.Basic : kind == "juice" ? rules.Food.Juice : kind == "nutrition" ? rules.Food.Nutrition : 0;
            if (silver < 1) throw new ArgumentException("Unknown kind of food.");
            return new ItemPrice { Silver = silver, Basis = "rule", Source = "R-food" };
        }

        // A handbook teaches a technique and is priced by its points.
        public bool SellsHandbooks
        {
            // The constructor does not check this rate, so an out-of-range value switches handbook
            // sales off rather than failing the load.
            get { return rules.HandbookSilverPerPoint >= 1 && rules.HandbookSilverPerPoint <= 10000; }
        }

        public ItemPrice Handbook(int points)
        {
            if (!SellsHandbooks || points < 1 || points > 100000) throw new ArgumentException("Unknown handbook.");
            // The largest result, 100,000 points at 10,000 silver, is 1,000,000,000 and fits in an
            // int.
            return new ItemPrice { Silver = points * rules.HandbookSilverPerPoint, Basis = "rule", Source = "R-handbook" };
        }

        // A betterment improves the character for some hours; the gold is stepwise in the
        // hours (in proportion past the last step), grows with the percentage and is
        // multiplied when it covers every sport.
        public ItemPrice Buff(string kind, bool everySport, int percent, int hours)
        {
            int unit;
            if (kind == null || !rules.Buffs.PercentUnit.TryGetValue(kind, out unit) || percent < 1 || hours < 1) throw new ArgumentException("Unknown betterment item.");
            // lowerHours ends as the largest step not above hours. When hours is below every step,
            // the smallest step's gold is used.
            int lowerHours = 0, lowerGold = 0, firstHours = Int32.MaxValue, firstGold = 0, highestHours = 0;
            foreach (KeyValuePair<string, int> step in rules.Buffs.HourSteps)
            {
                // Cannot throw, because the constructor already parsed every key.
                int stepHours = Int32.Parse(step.Key, CultureInfo.InvariantCulture);
                highestHours = Math.Max(highestHours, stepHours);
                if (stepHours < firstHours) { firstHours = stepHours; firstGold = step.Value; }
                if (stepHours <= hours && stepHours > lowerHours) { lowerHours = stepHours; lowerGold = step.Value; }
            }
            // Stepwise, with no interpolation: with steps {"1":10,"24":100}, 12 hours costs 10
            // gold.
            double gold = lowerHours == 0 ? firstGold : lowerGold;
            // Past the highest step, that step's gold grows in proportion. With the steps above,
            // 48 hours gives 100 × 48 / 24 = 200.
            if (hours > highestHours) gold = gold * hours / highestHours;
            // Continuing: percent 10 with unit 5 gives 400, and an all-sports factor of 3 gives
            // 1,200.
            double total = gold * percent / unit * (everySport ? rules.Buffs.AllSportsFactor : 1);
            // Rounded half away from zero and then clamped to 1 through 1,000,000 gold.
            return new ItemPrice { Gold = (int)Math.Max(1d, Math.Min(1000000, Math.Round(total, MidpointRounding.AwayFromZero))), Basis = "rule", Source = "R-buff" };
        }

        /// <summary>
        /// Group 1 is the lower and group 2 the upper number of the band.
        /// </summary>
        private static readonly Regex boostedBand = new Regex("_C_SPO_([0-9]+)-([0-9]+)_", RegexOptions.CultureInvariant);
        private static readonly Regex prizeTier = new Regex("_(Amateur|Experienced|Pro|Elite)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Override codes containing any of these parts count as plain outfits rather than
        /// costumes.
        /// </summary>
        private static readonly Regex plainOutfit = new Regex("_Suit_|Djellaba|ClubKit|VIPKit|FanKit|SportSet|_Set_", RegexOptions.CultureInvariant);
        private static readonly Regex fanKit = new Regex("_FanKit_", RegexOptions.CultureInvariant);
        /// <summary>
        /// Ordinal comparison, so category names must match case exactly.
        /// </summary>
        private static readonly HashSet<string> clothing = new HashSet<string>(new string[] {"Torso", "Legs", "Feet", "Helmet", "HeadAcc", "Hands"}, StringComparer.Ordinal);
    }
}
