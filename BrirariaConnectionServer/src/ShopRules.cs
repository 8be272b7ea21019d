/*
 * Data shapes for the shop and economy: offers priced in silver and gold, seller profiles, fixed
 * economy prices, collector item codes and one page of offers. Only ShopSellerProfile holds logic.
 * It derives a shop type from the seller key and categories, and it maps trainer titles to
 * activity names.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace MideNix
{
    public sealed class ShopOffer
    {
        public string Id;
        public string SellerKey;
        public string Basis;
        public string Source;
        public int ItemId;
        public int SilverPrice;
        public int GoldPrice;
    }

    public sealed class ShopSellerProfile
    {
        /// <summary>
        /// Seller keys that start with this prefix, compared ordinally and so case-sensitively, are
        /// handled as handbook sellers and get the Buff shop type.
        /// </summary>
        internal const string HandbookSellerPrefix = "handbooks-";

        public string Key;
        public string Name;
        public string Title;
        public string Specialty;
        public string Activity;
        public string CodeContains;
        public string Message;
        public string[] Categories;
        public bool Available;
        /// <summary>
        /// Internal, so it stays off the public surface of the profile; nothing shown fills or
        /// reads it.
        /// </summary>
        internal HashSet<string> Codes;

        /// <summary>
        /// Rules are tried in order and the first match wins. The fixed ticket key gives Tickets
        /// even if its only category is HealthItem. Exactly one category equal to "HealthItem"
        /// gives Nutrition, while two categories that include it fall through. The key "betterment"
        /// or a key like "handbooks-ski" gives Buff. Anything else, including a null key with null
        /// categories, gives General.
        /// </summary>
        public string ShopType
        {
            get
            {
                if (Key == "air-france-agency") return "Tickets";
                if (Categories != null && Categories.Length == 1 &&
                    Categories[0] == "HealthItem") return "Nutrition";
                if (Key == "betterment" ||
                    (Key != null && Key.StartsWith(HandbookSellerPrefix,
                        StringComparison.Ordinal))) return "Buff";
                return "General";
            }
        }

        /// <summary>
        /// Only these exact titles are matched, case-sensitively; any other title, null included,
        /// reaches default and gives null. The activity names do not always echo the title:
        /// "Football Trainer" gives "Soccer" and "Basketball Trainer" gives "Basket".
        /// </summary>
        internal static string HandbookTrainerActivity(string title)
        {
            switch (title)
            {
                case "Track & Field Trainer": return "Athletics";
                case "Tennis Trainer": return "Tennis";
                case "Football Trainer": return "Soccer";
                case "Basketball Trainer": return "Basket";
                case "Ski Trainer": return "Ski";
                case "Bobsleigh Trainer": return "Bobsleigh";
                default: return null;
            }
        }
    }

    public sealed class RecoveryEconomyRules
    {
        public string Provenance;
        public string Evidence;
        public int Version;
        public int StartingSilver;
        public int SilverPerGold;
        public int ResellPercent;
        public int ClubCreationSilver;
        public int MessageSilver;
        public int HairdresserGold;
        public int NanoBeauticianGold;
        public int CostumeGold;
        public int OutfitSilver;
        public int HandbookSilverPerPoint;
        public LevelEquipmentRules LevelEquipment;
        public Dictionary<string, int> Clothing;
        public FoodPriceRules Food;
        public BuffPriceRules Buffs;
        public Dictionary<string, EvidencePrice> EvidencePrices;
        public List<ShopOffer> Offers;
    }

    public sealed class CollectorItems
    {
        public string Provenance;
        public List<string> Codes;
    }

    /// <summary>
    /// One page of offers together with the categories and seller profile that go with it.
    /// </summary>
    public sealed class ShopOfferPage
    {
        public ShopOffer[] Offers;
        public string[] Categories;
        public ShopSellerProfile Seller;
        public int Total;
        public int Page;
        public int PageSize;
        public bool HasMore;
    }
}
