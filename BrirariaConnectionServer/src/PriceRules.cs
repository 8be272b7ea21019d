/*
 * The price shapes of the economy rules (read from economy-rules.json as part of
 * RecoveryEconomyRules and checked by PriceBook) and the ItemPrice that PriceBook hands out:
 * silver or gold, with a basis ("evidence" or "rule") and a source label.
 */
using System.Collections.Generic;

namespace MideNix
{
    public sealed class ItemPrice
    {
        public int Silver;
        public int Gold;
        public string Basis;
        public string Source;
    }

    // A price recovered as it was; exactly one of silver or gold is set.
    public sealed class EvidencePrice
    {
        public int Silver;
        public int Gold;
        public string Source;
    }

    // Gold for a betterment: by hours (keys are whole hours), per percentage unit of each kind,
    // times AllSportsFactor when it covers every sport.
    public sealed class BuffPriceRules
    {
        public Dictionary<string, int> HourSteps;
        public Dictionary<string, int> PercentUnit;
        public int AllSportsFactor;
    }

    public sealed class FoodPriceRules
    {
        public int Basic;
        public int Juice;
        public int Nutrition;
    }

    // Silver for a piece of equipment: slot weight × SilverPerLevel × level, rounded to RoundTo.
    public sealed class LevelEquipmentRules
    {
        public int SilverPerLevel;
        public int MinimumLevel;
        public int RoundTo;
        public double BoostedFactor;
        public Dictionary<string, double> SlotWeights;
    }
}
