/*
 * Builds an in-memory shop catalog from JSON files. It loads and checks the item list, an optional
 * collector code list and the economy rules, then derives every shop offer once in the
 * constructor. General offers come from the rules file plus an automatic offer for each sellable
 * wearable item, all priced through PriceBook. Seller-specific offers for food, tickets, buffs and
 * handbooks are kept apart, each keyed to one seller. Seller maps a quest character's title to a
 * ShopSellerProfile, and Browse filters, sorts and pages offers for one gender, activity,
 * category, search and seller, which SellerActivities and SellerSlots probe to find tabs that have
 * stock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MideNix {
    /// <summary>
    /// After construction only buffPictureNames changes. Get, GetByCode and both Offer lookups
    /// throw ArgumentException for an unknown id or code instead of returning null.
    /// </summary>
    public sealed class ItemCatalog {
        /// <summary>
        /// Any file problem ends construction with InvalidDataException, so a catalog that exists
        /// has passed every check below. Items are loaded first because collector codes, prices,
        /// offers and seller offers all look items up by id or code. A startingSilver of 0 or more
        /// replaces the starting silver before the rules are checked, so it too must lie between 0
        /// and 100000.
        /// </summary>
        public ItemCatalog(string originalItems, string recoveryRules,
            string collectorItems = null, int startingSilver = -1) {
            // The serializer's length limit is raised to 16 MiB so the large item file
            // deserializes, and the same serializer reads all three JSON files.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16777216 };
            OriginalItemDocument document = serializer.Deserialize<OriginalItemDocument>(
                File.ReadAllText(originalItems));
            // The header's record, offset, byte count and item count must equal fixed expected
            // values exactly. Any other file is rejected, even one with more items.
            if (document == null || document.record != 0 || document.offset != 3795584 ||
                document.bytes != 1721267 || document.items == null || document.items.Count != 9051) {
                throw new InvalidDataException("The original item catalog is incomplete.");
            }
            // Ids and codes must both be unique. items and itemCodes are filled together, so each
            // item is reachable by either key.
            foreach (OriginalItem item in document.items) {
                if (item == null || item.id < 1 || item.data == null ||
                    String.IsNullOrEmpty(item.data.code) || String.IsNullOrEmpty(item.data.category) ||
                    this.items.ContainsKey(item.id)) {
                    throw new InvalidDataException("Invalid or duplicate original item.");
                }
                if (this.itemCodes.ContainsKey(item.data.code)) {
                    throw new InvalidDataException("Duplicate original item code.");
                }
                this.items.Add(item.id, item);
                this.itemCodes.Add(item.data.code, item);
            }
            // The collector list is optional. When given, it needs its provenance marker and 1 to
            // 5000 codes, and each code must be a known item listed once; HashSet.Add returns
            // false on a repeat.
            if (collectorItems != null) {
                CollectorItems list = serializer.Deserialize<CollectorItems>(
                    File.ReadAllText(collectorItems));
                if (list == null || list.Provenance != "original-item-text" || list.Codes == null ||
                    list.Codes.Count < 1 || list.Codes.Count > 5000) {
                    throw new InvalidDataException("Invalid collector item list.");
                }
                foreach (string code in list.Codes) {
                    if (code == null || !this.itemCodes.ContainsKey(code) ||
                        !this.collectorCodes.Add(code)) {
                        throw new InvalidDataException("Unknown or repeated collector item code.");
                    }
                }
            }
            this.Rules = serializer.Deserialize<RecoveryEconomyRules>(File.ReadAllText(recoveryRules));
            // The slot catalog is read from original-slots.json in the same directory as the item
            // file.
            this.EquipmentSlots = new SlotCatalog(Path.Combine(
                Path.GetDirectoryName(originalItems), "original-slots.json"));
            if (this.Rules != null && startingSilver >= 0) this.Rules.StartingSilver = startingSilver;
            // Construction stops on null rules, a version other than 2, a different provenance
            // marker, starting silver outside 0 to 100000, or a missing offer list.
            if (this.Rules == null || this.Rules.Version != 2 ||
                this.Rules.Provenance != "original-evidence-and-fitted-rules" ||
                this.Rules.StartingSilver < 0 || this.Rules.StartingSilver > 100000 ||
                this.Rules.Offers == null) {
                throw new InvalidDataException("Invalid economy rules.");
            }
            this.Prices = new PriceBook(this.Rules);
            // Technique bonuses are optional. Without the file TechniqueBonuses stays null and
            // Bonuses returns the shared empty map.
            string techniquePath = Path.Combine(Path.GetDirectoryName(recoveryRules),
                "technique-rules.json");
            if (File.Exists(techniquePath)) this.TechniqueBonuses = TechniqueBook.Load(techniquePath);
            // Every item code the price book holds evidence for must exist in the item list.
            foreach (string priced in this.Prices.EvidenceCodes) {
                if (!this.itemCodes.ContainsKey(priced)) {
                    throw new InvalidDataException("An original price names an item the item list does not have.");
                }
            }
            // Explicit offers from the rules must carry zero prices, an id of 1 to 64 characters,
            // a known item and an unused id. Their real price is always computed here by
            // PriceBook.Wearable, with the collector flag taken from the collector list.
            foreach (ShopOffer offer in this.Rules.Offers) {
                if (offer == null || String.IsNullOrEmpty(offer.Id) || offer.Id.Length > 64 ||
                    offer.SilverPrice != 0 || offer.GoldPrice != 0 || !this.items.ContainsKey(offer.ItemId) ||
                    this.offers.ContainsKey(offer.Id)) {
                    throw new InvalidDataException("Invalid or duplicate shop offer.");
                }
                Priced(offer, this.Prices.Wearable(this.items[offer.ItemId],
                    this.collectorCodes.Contains(this.items[offer.ItemId].data.code)));
                this.offers.Add(offer.Id, offer);
            }
            // Explicit offers come first, in ordinal id order. covered then holds every item that
            // already has an explicit offer, so no item gets a second, automatic one.
            var ordered = new List<ShopOffer>(this.offers.Values);
            ordered.Sort((a, b) => String.CompareOrdinal(a.Id, b.Id));
            var covered = new HashSet<int>();
            foreach (ShopOffer offer in ordered) covered.Add(offer.ItemId);
            var autoOffers = new List<ShopOffer>();
            // An automatic offer is made for each remaining item that is not marked for graphical
            // moderation, belongs to a sold category and has at least one part.
            foreach (OriginalItem item in this.items.Values) {
                if (covered.Contains(item.id) || item.data.isGraphicalModeration ||
                    !soldCategories.Contains(item.data.category) || item.data.parts == null ||
                    item.data.parts.Count == 0) continue;
                // Every part must name a model, a texture and a slot the slot catalog knows; one
                // bad part excludes the whole item.
                bool fits = true;
                foreach (OriginalItemPart part in item.data.parts.Values) {
                    if (part == null || String.IsNullOrEmpty(part.model) ||
                        String.IsNullOrEmpty(part.texture) || !this.EquipmentSlots.HasPartSlot(part.slot)) {
                        fits = false;
                        break;
                    }
                }
                if (!fits) continue;
                // An automatic offer's id is "original-" plus the item id, so item 42 gets
                // "original-42". An explicit offer already using that id stops construction.
                ShopOffer offer = Priced(
                    new ShopOffer { Id = "original-" + item.id.ToString(CultureInfo.InvariantCulture),
                        ItemId = item.id }, this.Prices.Wearable(item,
                    this.collectorCodes.Contains(item.data.code)));
                if (this.offers.ContainsKey(offer.Id)) {
                    throw new InvalidDataException("Expanded shop offer identifier conflicts with an explicit offer.");
                }
                this.offers.Add(offer.Id, offer);
                autoOffers.Add(offer);
            }
            // Automatic offers are sorted by item code, then item id, and appended after the
            // explicit ones. orderedOffers keeps this order for Browse and Offers.
            autoOffers.Sort((a, b) => {
                int byCode = String.CompareOrdinal(this.Get(a.ItemId).data.code,
                    this.Get(b.ItemId).data.code);
                return byCode != 0 ? byCode : a.ItemId.CompareTo(b.ItemId);
            });
            ordered.AddRange(autoOffers);
            this.orderedOffers = ordered.ToArray();

            // Seller-specific offers go into sellerOffers, never into offers. They are reachable
            // only through a seller profile whose Key equals their SellerKey. One item may appear
            // under several ids, as the juice does for two sellers.
            var sellerOffers = new List<ShopOffer>();
            AddSellerOffer(sellerOffers, "vendor-fruit-apple", 3541, this.Prices.FoodItem("basic"), "greengrocer");
            AddSellerOffer(sellerOffers, "vendor-fruit-banana", 3544, this.Prices.FoodItem("basic"), "greengrocer");
            AddSellerOffer(sellerOffers, "vendor-fruit-orange-juice", 3543, this.Prices.FoodItem("juice"), "greengrocer");
            AddSellerOffer(sellerOffers, "vendor-fruit-water", 3542, this.Prices.FoodItem("basic"), "greengrocer");
            AddSellerOffer(sellerOffers, "vendor-bread", 14232, this.Prices.FoodItem("basic"), "baker");
            AddSellerOffer(sellerOffers, "vendor-bar-water", 1209, this.Prices.FoodItem("basic"), "bartender");
            AddSellerOffer(sellerOffers, "vendor-bar-juice", 3543, this.Prices.FoodItem("juice"), "bartender");
            // A ticket code missing from the item list is skipped. Ticket offers bypass Priced, so
            // they keep the price fields ShopOffer starts with, and they carry the "rule" basis.
            foreach (string ticketCode in QuestTickets) {
                if (!this.itemCodes.ContainsKey(ticketCode)) continue;
                var ticket = new ShopOffer {
                    Id = "vendor-ticket-" + this.itemCodes[ticketCode].id.ToString(CultureInfo.InvariantCulture),
                    ItemId = this.itemCodes[ticketCode].id, SellerKey = TicketAgencyKey,
                    Basis = "rule", Source = "D-quest-ticket" };
                this.sellerOffers.Add(ticket.Id, ticket);
                sellerOffers.Add(ticket);
            }
            // The nutrition seller gets one offer per listed item id, all at the nutrition food
            // price. AddSellerOffer stops construction if any of these ids is missing.
            foreach (int itemId in new[] { 961, 962, 1202, 1203, 1204, 1205, 1206, 1207, 1208 }) {
                AddSellerOffer(sellerOffers, "vendor-nutrition-" + itemId.ToString(CultureInfo.InvariantCulture),
                    itemId, this.Prices.FoodItem("nutrition"), "nutrition");
            }
            // A BuffItem becomes a betterment offer only when AccountStore.TryBuffItem accepts its
            // code. Whether the period equals 0 is passed to the price book as a flag, together
            // with the add and all values.
            foreach (OriginalItem item in this.items.Values) {
                string effect;
                int period, add, all;
                if (item.data.category != "BuffItem" || !AccountStore.TryBuffItem(
                    item.data.code, out effect, out period, out add, out all)) continue;
                AddSellerOffer(sellerOffers, "vendor-buff-" + item.id.ToString(CultureInfo.InvariantCulture), item.id,
                    this.Prices.Buff(effect, period == 0, add, all), "betterment");
            }
            // Handbooks are sold only when the price book allows it. An activity handbook gets one
            // offer for its own trainer. A general handbook is copied to every activity trainer
            // except City, so an item with id 7 yields ids such as "vendor-handbook-Soccer-7", one
            // per activity.
            if (this.Prices.SellsHandbooks) {
                foreach (OriginalItem item in this.items.Values) {
                string activity;
                int exp;
                if (item.data.category == "ExperienceItem" && AccountStore.TryHandbook(item.data.code,
                    out activity, out exp)) {
                    AddSellerOffer(sellerOffers, "vendor-handbook-" + item.id.ToString(CultureInfo.InvariantCulture),
                        item.id, this.Prices.Handbook(exp), "handbooks-" + activity);
                } else if (item.data.category == "ExperienceItem" &&
                           AccountStore.TryGeneralHandbook(item.data.code, out exp)) {
                    foreach (string shopActivity in ShopActivities) {
                        if (shopActivity == "City") continue;
                        AddSellerOffer(sellerOffers, "vendor-handbook-" + shopActivity + "-" + item.id.ToString(CultureInfo.InvariantCulture),
                            item.id, this.Prices.Handbook(exp), "handbooks-" + shopActivity);
                    }
                }
                }
            }
            // Seller offers are ordered by item code, then offer id. This is the order Browse
            // appends them in before its own sort.
            sellerOffers.Sort((a, b) => {
                int byCode = String.CompareOrdinal(this.Get(a.ItemId).data.code, this.Get(b.ItemId).data.code);
                return byCode != 0 ? byCode : String.CompareOrdinal(a.Id, b.Id);
            });
            this.orderedSellerOffers = sellerOffers.ToArray();
            // The trick catalog is built last, after items and offers are in place, because it
            // receives this catalog. It is built only if its file exists; without it Tricks stays
            // null, so CanEquip and FitsCategory reject every Trick item.
            string tricksPath = Path.Combine(Path.GetDirectoryName(originalItems), "original-tricks.json");
            if (File.Exists(tricksPath)) this.Tricks = new TrickCatalog(tricksPath, this);
        }

        /// <summary>
        /// Checks a price and then copies it onto the offer. Neither amount may be negative,
        /// exactly one of silver or gold must be positive, and basis and source must be present.
        /// Silver 120 with gold 0 passes; 0 and 0, or 120 and 5, throw.
        /// </summary>
        private static ShopOffer Priced(ShopOffer offer, ItemPrice price) {
            if (price == null || price.Silver < 0 || price.Gold < 0 || (price.Silver > 0) == (price.Gold > 0) ||
                String.IsNullOrEmpty(price.Basis) || String.IsNullOrEmpty(price.Source)) {
                throw new InvalidDataException("An item has no usable price.");
            }
            offer.SilverPrice = price.Silver; offer.GoldPrice = price.Gold;
            offer.Basis = price.Basis; offer.Source = price.Source;
            return offer;
        }

        /// <summary>
        /// Rejects an unknown item, an empty seller key, or an id already used in either offer map,
        /// so general and seller-specific ids never overlap. The offer is added both to the map and
        /// to the caller's list, which is sorted later.
        /// </summary>
        private void AddSellerOffer(List<ShopOffer> rows, string id, int itemId, ItemPrice price, string sellerKey) {
            if (!this.items.ContainsKey(itemId) || String.IsNullOrEmpty(sellerKey) ||
                this.offers.ContainsKey(id) || this.sellerOffers.ContainsKey(id)) {
                throw new InvalidDataException("Invalid seller-specific offer.");
            }
            ShopOffer offer = Priced(new ShopOffer { Id = id, ItemId = itemId, SellerKey = sellerKey }, price);
            this.sellerOffers.Add(id, offer);
            rows.Add(offer);
        }

        /// <summary>
        /// Computes the price fresh from PriceBook instead of reading an offer, so it also works
        /// for items that have no offer. An unknown id throws from Get.
        /// </summary>
        public ItemPrice PriceOf(int itemId) {
            OriginalItem item = this.Get(itemId);
            return this.Prices.Wearable(item, this.collectorCodes.Contains(item.data.code));
        }

        public bool IsCollector(string code) { return code != null && this.collectorCodes.Contains(code); }

        public int Count { get { return this.items.Count; } }

        public OriginalItem Get(int id) {
            OriginalItem item;
            if (!this.items.TryGetValue(id, out item)) throw new ArgumentException("Unknown original item.");
            return item;
        }

        /// <summary>
        /// Returns the shared static empty map, rather than throwing as Get does, when no technique
        /// file was loaded or the id is unknown.
        /// </summary>
        public Dictionary<string, int> Bonuses(int id) {
            OriginalItem item;
            return this.TechniqueBonuses != null && this.items.TryGetValue(id, out item)
                ? this.TechniqueBonuses.Bonuses(item) : noBonuses;
        }

        public OriginalItem GetByCode(string code) {
            OriginalItem item;
            if (code == null || !this.itemCodes.TryGetValue(code, out item)) {
                throw new ArgumentException("Unknown original item code.");
            }
            return item;
        }

        public bool Has(string code) { return code != null && this.itemCodes.ContainsKey(code); }

        public IEnumerable<OriginalItem> All { get { return this.items.Values; } }

        /// <summary>
        /// Shortens a code to its first three letter-only words when they are followed by two
        /// underscore-separated numbers; "Aa_Bb_Cc_10_2" gives "Aa_Bb_Cc". The match need not start
        /// at the beginning of the code. A code that does not match is returned unchanged, and null
        /// is returned as null.
        /// </summary>
        public static string BuffPictureName(string code) {
            Match match = code == null ? Match.Empty : buffPictureName.Match(code);
            return match.Success ? match.Groups[1].Value : code;
        }

        /// <summary>
        /// A known code gets a picture from its category. A BonusPack first tries the activity
        /// tokens in list order and falls back to the general BonusPack picture when none occurs.
        /// An unknown code is treated as a shortened buff name of the kind BuffPictureName
        /// produces.
        /// </summary>
        public string CategoryPicture(string code) {
            if (code == null) return null;
            OriginalItem item;
            if (this.itemCodes.TryGetValue(code, out item)) {
                if (item.data.category == "BonusPack") {
                    foreach (string[] pack in bonusPackPictures) {
                        if (code.IndexOf(pack[0], StringComparison.Ordinal) >= 0) return pack[1];
                    }
                }
                string picture;
                return item.data.category != null && categoryPictures.TryGetValue(item.data.category, out picture)
                    ? picture : null;
            }
            // The set of shortened BuffItem and BoostItem names is built on the first unknown-code
            // lookup and cached in buffPictureNames for later calls.
            if (this.buffPictureNames == null) {
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (OriginalItem candidate in this.items.Values) {
                    if (candidate.data.category == "BuffItem" || candidate.data.category == "BoostItem")
                        names.Add(BuffPictureName(candidate.data.code));
                }
                this.buffPictureNames = names;
            }
            return this.buffPictureNames.Contains(code) ? categoryPictures["BuffItem"] : null;
        }

        /// <summary>
        /// Food items use fixed names. Any other code is split on underscores, a leading M, F or U
        /// word is dropped, slot words are removed and a few words are renamed, so
        /// "M_Torso_Tshirt_Red" gives "T-shirt Red". If every word is removed, as with "F_Legs",
        /// the raw code is returned. An unknown id throws from Get.
        /// </summary>
        public string DisplayName(int id) {
            string code = this.Get(id).data.code;
            var named = new Dictionary<string, string>(StringComparer.Ordinal) {
                { "Food_DSM_Teavigo", "Teavigo nutrition" },
                { "Food_DSM_AllQ", "AllQ nutrition" },
                { "Food_Gen_Cereal_Bar_Sachet_01", "Cereal bar" },
                { "Food_Gen_Chocolate_Bar_Box_01", "Chocolate bar" },
                { "Food_Gen_Protein_Bucket_01", "Protein powder" },
                { "Food_Gen_Protein_Can_01", "Protein drink" },
                { "Food_Gen_Protein_Sachet_01", "Protein sachet" },
                { "Food_Gen_Vitality_Bottle_01", "Vitality drink" },
                { "Food_Gen_Vitality_Can_01", "Vitality can" },
                { "Food_Gen_Water_Bottle_01", "Water bottle" },
                { "Food_Fruit_Apple_01", "Apple" },
                { "Food_Fruit_Banana_01", "Banana" },
                { "Food_Fruit_OrangeJuice_01", "Orange juice" },
                { "Food_Fruit_WaterBottle_01", "Mineral water" },
                { "Food_Bread_01", "Fresh bread" } };
            string exact;
            if (named.TryGetValue(code, out exact)) return exact;
            var words = new List<string>();
            string[] raw = code.Split('_');
            int first = raw.Length > 0 && (raw[0] == "M" || raw[0] == "F" || raw[0] == "U") ? 1 : 0;
            for (int i = first; i < raw.Length; i++) {
                string word = raw[i];
                if (word == "Torso" || word == "Legs" || word == "Feet" || word == "Hands" ||
                    word == "Helmet" || word == "Head" || word == "Hair" || word == "Body") {
                    continue;
                }
                if (word == "Tshirt") word = "T-shirt";
                else if (word == "Short") word = "Shorts";
                else if (word == "Racket") word = "Racquet";
                else if (word == "ClubKit") word = "Team kit";
                words.Add(word);
            }
            return words.Count > 0 ? String.Join(" ", words.ToArray()) : code;
        }

        /// <summary>
        /// Looks up general offers only. Seller-specific offers are reachable only through the
        /// overload that takes a seller.
        /// </summary>
        public ShopOffer Offer(string id) {
            ShopOffer offer;
            if (id == null || !this.offers.TryGetValue(id, out offer)) {
                throw new ArgumentException("That shop offer is unavailable.");
            }
            return offer;
        }

        /// <summary>
        /// A general offer is returned only if the seller carries it. With no seller, club emblem
        /// items are refused, because only the club trader sells them. A seller-specific offer is
        /// returned only to the seller whose key it carries, and every other case throws
        /// ArgumentException.
        /// </summary>
        public ShopOffer Offer(string id, ShopSellerProfile seller) {
            if (id == null) throw new ArgumentException("That shop offer is unavailable.");
            ShopOffer offer;
            if (this.offers.TryGetValue(id, out offer)) {
                if (seller != null && !this.AvailableAtSeller(offer, seller) ||
                    seller == null && this.ClubEmblemItem(offer.ItemId)) {
                    throw new ArgumentException("This seller does not carry that item.");
                }
                return offer;
            }
            if (seller != null && this.sellerOffers.TryGetValue(id, out offer) && seller.Key == offer.SellerKey) {
                return offer;
            }
            throw new ArgumentException("That shop offer is unavailable from this seller.");
        }

        /// <summary>
        /// Returns a copy of the ordered array, so callers cannot reorder the catalog's own. The
        /// offer objects inside are still the shared ones.
        /// </summary>
        public ShopOffer[] Offers { get { return (ShopOffer[])this.orderedOffers.Clone(); } }

        /// <summary>
        /// Maps a quest character to a seller profile by its Title attribute, falling back to the
        /// NPC name for club house vendors. Branches are tried in order and the first match wins.
        /// The plain club vendor branch excludes titles containing "Prenium", so those reach the
        /// premium branch; "Bartender" contains "Bar" but not "Prenium", so it reaches its own
        /// exact branch. Missing attributes read as empty strings.
        /// </summary>
        public ShopSellerProfile Seller(OriginalQuestNpc npc) {
            if (npc == null || npc.Attributes == null) throw new ArgumentException("This seller is unavailable.");
            string title = Value(npc.Attributes, "Title");
            string name = Value(npc.Attributes, "RealName");
            string key = null, specialty = null, activity = null, codeContains = null, message = null;
            string[] categories = null;
            bool available = true;
            // Each profile limits stock by one or more of three things: a sport activity, a
            // category list, or CodeContains. CodeContains is a '|'-separated list of substrings,
            // any one of which must occur in the item code, ignoring case.
            if (title == "The Custom Trader") { key = ClubTraderKey; specialty = "Club items"; codeContains = ClubEmblemToken; }
            else if (title == "Ski Item Vendor") { key = "ski"; specialty = "Ski equipment"; activity = "Ski"; }
            else if (title == "Bobsleigh Item Vendor") { key = "bobsleigh"; specialty = "Bobsleigh equipment"; activity = "Bobsleigh"; }
            else if (title == "Football Item Vendor") { key = "football"; specialty = "Football equipment"; activity = "Soccer"; }
            else if (title == "T & F Item Vendor" || title == "T&F Item Vendor") { key = "athletics"; specialty = "Track and field equipment"; activity = "Athletics"; }
            else if (title == "Tennis Item Vendor") { key = "tennis"; specialty = "Tennis equipment"; activity = "Tennis"; }
            else if (title == "Basket Item Vendor") { key = "basket"; specialty = "Basketball equipment"; activity = "Basket"; }
            else if (title.IndexOf("Babolat", StringComparison.OrdinalIgnoreCase) >= 0) {
                key = "babolat"; specialty = "Rackets"; activity = "Tennis"; categories = new[] { "Racket" };
            } else if (title.IndexOf("Coq Sportif", StringComparison.OrdinalIgnoreCase) >= 0) {
                key = "coq-sportif"; specialty = "Le Coq Sportif collection"; codeContains = "CSP";
            } else if (title.IndexOf("Hat Vendor", StringComparison.OrdinalIgnoreCase) >= 0) {
                key = "hats"; specialty = "Hats and headwear"; categories = new[] { "HeadAcc", "Helmet" };
            } else if (title.IndexOf("National Sportswear", StringComparison.OrdinalIgnoreCase) >= 0) {
                key = "national"; specialty = "National team kits"; codeContains = "ClubKit_ANC_|NationKit_";
            } else if (title.IndexOf("Vendor Ajax", StringComparison.OrdinalIgnoreCase) >= 0) {
                key = "ajax"; specialty = "Ajax Amsterdam collection"; codeContains = "AJAX";
            } else if (title.IndexOf("Vendor Roma", StringComparison.OrdinalIgnoreCase) >= 0) {
                key = "roma"; specialty = "AS Roma collection"; codeContains = "ASR";
            } else if (title.IndexOf("Vendor Bordeaux", StringComparison.OrdinalIgnoreCase) >= 0) {
                key = "bordeaux"; specialty = "Bordeaux collection"; codeContains = "FCGB";
            } else if (title.IndexOf("Vendor Barça", StringComparison.OrdinalIgnoreCase) >= 0 &&
                       title.IndexOf("Prenium", StringComparison.OrdinalIgnoreCase) < 0) {
                key = "barca"; specialty = "FC Barcelona collection"; codeContains = "FCB";
            } else if (title == "Roland-Garros Vendor") {
                key = "roland-garros"; specialty = "Roland-Garros tennis collection"; activity = "Tennis"; codeContains = "_RG";
            } else if (title.IndexOf("Bar", StringComparison.OrdinalIgnoreCase) >= 0 &&
                       title.IndexOf("Prenium", StringComparison.OrdinalIgnoreCase) >= 0) {
                key = "barca-vip"; specialty = "FC Barcelona premium collection"; codeContains = "FCB";
            } else if (title.IndexOf("Club House Vendor", StringComparison.OrdinalIgnoreCase) >= 0) {
                // Club house vendors share one title, so the NPC name picks the collection. An
                // unrecognised name gives a closed shop.
                if (npc.Name.IndexOf("FCB", StringComparison.OrdinalIgnoreCase) >= 0) {
                    key = "barca"; specialty = "FC Barcelona collection"; codeContains = "FCB";
                } else if (npc.Name.IndexOf("FIBT", StringComparison.OrdinalIgnoreCase) >= 0) {
                    key = "fibt"; specialty = "FIBT winter-sport collection"; codeContains = "FIBT";
                } else if (npc.Name.IndexOf("EuroLeagueClubH", StringComparison.OrdinalIgnoreCase) >= 0) {
                    key = "euroleague"; specialty = "Basketball equipment"; activity = "Basket";
                } else if (npc.Name.IndexOf("ClubHLequipe", StringComparison.OrdinalIgnoreCase) >= 0) {
                    key = "lequipe"; specialty = "L'Equipe.fr collection"; codeContains = "EQP";
                } else {
                    available = false; key = "unrestored-" + npc.Name; specialty = title;
                    message = "This character's original special goods are not in the recovered local stock yet.";
                }
            } else if (title == "Crimson Cube Items Vendor") {
                key = "crimson-cube"; specialty = "Crimson Cube collection"; codeContains = "CC_";
            } else if (title == "Disguise Shop Vendor") {
                key = "disguise"; specialty = "Costumes and outfits"; categories = new[] { "Override" };
            } else if (title.IndexOf("Item VIP Vendor", StringComparison.OrdinalIgnoreCase) >= 0) {
                key = "jh-vip"; specialty = "Justine Henin collection"; codeContains = "JHN";
            } else if (title.IndexOf("Elvivia Vendor", StringComparison.OrdinalIgnoreCase) >= 0) {
                key = "elvivia"; specialty = "City clothing";
                categories = new[] { "Torso", "Legs", "Feet", "Hands", "Helmet", "HeadAcc", "Override" };
            } else if (title == "Greengrocer" || title == "Market Gardener") {
                key = "greengrocer"; specialty = "Fresh fruit and drinks"; categories = new[] { "HealthItem" };
            } else if (title == "Baker") {
                key = "baker"; specialty = "Bakery"; categories = new[] { "HealthItem" };
            } else if (title == "Bartender") {
                key = "bartender"; specialty = "Drinks"; categories = new[] { "HealthItem" };
            } else if (title.IndexOf("Vendor Nutrition", StringComparison.OrdinalIgnoreCase) >= 0) {
                key = "nutrition"; specialty = "Sports nutrition"; categories = new[] { "HealthItem" };
            } else if (title.IndexOf("Tricksrazer", StringComparison.OrdinalIgnoreCase) >= 0) {
                key = "tricks"; specialty = "Sports techniques"; categories = new[] { "Trick" };
            } else if (title == "Basketball Star" && name == "Joakim Noah") {
                key = "joakim-noah"; specialty = "Joakim Noah collection"; codeContains = "JKN|CSF01";
            } else if (title == "Collector Shop Vendor" && this.collectorCodes.Count > 0) {
                key = "collector"; specialty = "Collector's items";
            } else if (title == "Air France Item Vendor") {
                key = "air-france"; specialty = "Air France collection"; codeContains = "_AF0|AirFrance";
            } else if (ShopSellerProfile.HandbookTrainerActivity(title) != null && this.Prices.SellsHandbooks) {
                activity = ShopSellerProfile.HandbookTrainerActivity(title);
                key = "handbooks-" + activity; specialty = "Handbooks";
                categories = new[] { "ExperienceItem" };
            } else if (title == "FLK Items Vendor") {
                // There is no trustworthy original stock list in the asset set.
                available = false; key = "unrestored-" + npc.Name; specialty = title;
                message = "Nothing in the game's files says what the FLK shop sold, so it stays closed.";
            } else if (title == "Air France Vendor") {
                // The ticket vendor shares TicketAgencyKey with the quest ticket offers, and that
                // shared key is how it finds them.
                key = TicketAgencyKey; specialty = "Air France tickets";
                categories = new[] { "flying_blue_ticket" };
            } else if (title == "Banker") {
                // Its shop only prices the buy-gold packages, there are no items.
                available = false; key = "unrestored-" + npc.Name; specialty = title;
                message = "The banker sells gold: choose \"Buy Gold\" in the conversation.";
            } else if (title == "Gold Event Vendor") {
                available = false; key = "unrestored-" + npc.Name; specialty = title;
                message = "This event has ended, and its passes are no longer sold.";
            } else {
                // An unknown title gives a closed profile keyed "unrestored-" plus the NPC name,
                // which matches no seller-specific offer.
                available = false; key = "unrestored-" + npc.Name; specialty = title;
                message = "This character's original special goods are not in the recovered local stock yet.";
            }
            // Codes is set only for the collector shop. AvailableAtSeller then also requires the
            // item code to be in that set.
            return new ShopSellerProfile { Key = key, Name = name, Title = title, Specialty = specialty,
                Activity = activity, CodeContains = codeContains, Categories = categories,
                Available = available, Message = message, Codes = key == "collector" ? this.collectorCodes : null };
        }

        /// <summary>
        /// Shop objects with no character behind them reuse the greengrocer and betterment keys, so
        /// they list the same seller-specific offers. Any other shop code returns null.
        /// </summary>
        public ShopSellerProfile ObjectSeller(string shopCode) {
            if (shopCode == "ITEM_FRU_GOLD_A") return new ShopSellerProfile {
                Key = "greengrocer", Name = "", Title = "Vending Machine", Specialty = "Fresh fruit and drinks",
                Categories = new[] { "HealthItem" }, Available = true };
            if (shopCode == "BUFF_ALL_CREDIT_A") return new ShopSellerProfile {
                Key = "betterment", Name = "", Title = "Betterment items", Specialty = "Betterment items",
                Categories = new[] { "BuffItem" }, Available = true };
            return null;
        }

        /// <summary>
        /// Decides whether a betterment or handbook code shows on an activity tab. With no
        /// activity, every code shows. An activity handbook shows only on its own activity and a
        /// general handbook on every tab. A buff shows only where the tab's page number equals its
        /// period, so period 7 shows on Ski alone. Activities outside the mapping get -1 and match
        /// only a period of -1; unknown codes never show.
        /// </summary>
        private static bool BuffOfferOnTab(string code, string activity) {
            if (String.IsNullOrEmpty(activity)) return true;
            string handbookActivity; int expBonus;
            if (AccountStore.TryHandbook(code, out handbookActivity, out expBonus)) return handbookActivity == activity;
            if (AccountStore.TryGeneralHandbook(code, out expBonus)) return true;
            string effect; int period, add, all;
            if (!AccountStore.TryBuffItem(code, out effect, out period, out add, out all)) return false;
            int page = activity == "City" ? 0 : activity == "Tennis" ? 6 : activity == "Ski" ? 7 :
                activity == "Basket" ? 8 : activity == "Bobsleigh" ? 9 : activity == "Soccer" ? 10 :
                activity == "Athletics" ? 11 : -1;
            return page == period;
        }

        /// <summary>
        /// Lists the activities for which Browse finds at least one offer for this gender and
        /// seller, probing with a one-item page and reading Total. A sports seller probes only its
        /// own activity. Unavailable and ticket sellers get no tabs, and a nutrition shop gets the
        /// single Nutrition tab. The gender must be M or F, or Browse throws.
        /// </summary>
        public string[] SellerActivities(string gender, ShopSellerProfile seller) {
            if (seller != null && !seller.Available) return new string[0];
            if (seller != null && seller.ShopType == "Nutrition") return new[] { "Nutrition" };
            if (seller != null && seller.ShopType == "Tickets") return new string[0];
            var activities = new List<string>();
            foreach (string activity in ShopActivities) {
                if (seller != null && !String.IsNullOrEmpty(seller.Activity) && seller.Activity != activity) continue;
                var page = this.Browse(gender, activity, null, null, 1, 1, seller);
                if (page.Total > 0) activities.Add(activity);
            }
            return activities.ToArray();
        }

        // The tabs the client's clothing screen allows for one seller.
        public string[] SellerSlots(string gender, string activity, ShopSellerProfile seller) {
            // The seller's own activity replaces the one passed in. Unavailable, nutrition, buff
            // and ticket shops, and calls with no activity, get no slot tabs. Each slot category
            // of the activity and gender is kept once, Trick_ categories are skipped, and a
            // category is returned only if a one-item Browse finds stock in it.
            if (seller != null && !String.IsNullOrEmpty(seller.Activity)) activity = seller.Activity;
            if (seller != null && (!seller.Available || seller.ShopType == "Nutrition" ||
                seller.ShopType == "Buff" || seller.ShopType == "Tickets") || String.IsNullOrEmpty(activity) || activity == "Nutrition") return new string[0];
            var slots = new List<string>();
            foreach (OriginalSlot slot in this.EquipmentSlots.ForActivity(activity, gender)) {
                if (slot.Category.StartsWith("Trick_", StringComparison.Ordinal) || slots.Contains(slot.Category)) continue;
                if (this.Browse(gender, activity, slot.Category, null, 1, 1, seller).Total > 0) slots.Add(slot.Category);
            }
            return slots.ToArray();
        }

        /// <summary>
        /// A missing key reads as an empty string, so the title comparisons in Seller need no null
        /// checks.
        /// </summary>
        private static string Value(Dictionary<string, string> values, string key) {
            string value; return values.TryGetValue(key, out value) ? value : "";
        }

        /// <summary>
        /// A seller without a category list allows everything. Otherwise the item's own category,
        /// or any slot it fits, must be on the list.
        /// </summary>
        private static bool CategoryAllowed(OriginalItem item, ShopSellerProfile seller, ItemCatalog catalog) {
            if (seller == null || seller.Categories == null) return true;
            foreach (string category in seller.Categories) {
                if (item.data.category == category || catalog.FitsCategory(item.id, category)) return true;
            }
            return false;
        }

        /// <summary>
        /// Searches the whole item code for the club emblem token, ordinal and case-sensitive. An
        /// unknown id throws.
        /// </summary>
        public bool ClubEmblemItem(int itemId) {
            return this.Get(itemId).data.code.IndexOf(ClubEmblemToken, StringComparison.Ordinal) >= 0;
        }

        private bool AvailableAtSeller(ShopOffer offer, ShopSellerProfile seller) {
            // A seller-specific offer is decided by its key alone, before the availability check.
            // A general offer must then pass every filter below in turn.
            if (offer.SellerKey != null) return offer.SellerKey == seller.Key;
            if (!seller.Available) return false;
            OriginalItem item = this.Get(offer.ItemId);
            // The club's livery is the Custom Trader's cloth and nobody else's.
            if (seller.Key != ClubTraderKey && this.ClubEmblemItem(offer.ItemId)) return false;
            // Any one of the '|'-separated substrings is enough, compared ignoring case.
            if (seller.CodeContains != null) {
                bool contains = false;
                foreach (string part in seller.CodeContains.Split('|')) {
                    if (item.data.code.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) { contains = true; }
                }
                if (!contains) return false;
            }
            if (seller.Codes != null && !seller.Codes.Contains(item.data.code)) return false;
            // A store sells what its category list names, no more.
            if (!CategoryAllowed(item, seller, this)) return false;
            // Consumables are not shown on clothing stalls.
            if (item.data.category == "HealthItem") return false;
            // Items that neither gender can equip are never listed, including Trick items when no
            // trick catalog is loaded.
            if (!this.CanEquip(offer.ItemId, "M") && !this.CanEquip(offer.ItemId, "F")) return false;
            // A sports vendor only sells what at least one of its own sport's
            // slots accepts, for either gender.
            if (!String.IsNullOrEmpty(seller.Activity)) {
                bool accepts = false;
                foreach (string gender in new[] { "M", "F" }) {
                    foreach (OriginalSlot slot in this.EquipmentSlots.ForActivity(seller.Activity, gender)) {
                        if (this.FitsCategory(offer.ItemId, slot.Category)) accepts = true;
                    }
                }
                if (!accepts) return false;
            }
            return true;
        }

        /// <summary>
        /// Browses without a seller, so seller-specific offers are never included.
        /// </summary>
        public ShopOfferPage Browse(string gender, string activity, string category, string search,
                                    int page, int size) {
            return this.Browse(gender, activity, category, search, page, size, null);
        }

        /// <summary>
        /// Builds one page of offers. Gender must be M or F, page 1 to 10000, size 1 to 50 and
        /// search at most 64 characters, or ArgumentException is thrown. General offers are
        /// filtered by gender, seller, activity slots, category and search. With a seller, its own
        /// offers are then appended and the whole list is re-sorted by item code and id; without
        /// one, the order of orderedOffers is kept.
        /// </summary>
        public ShopOfferPage Browse(string gender, string activity, string category, string search,
                                    int page, int size, ShopSellerProfile seller) {
            if ((gender != "M" && gender != "F") || page < 1 || page > 10000 || size < 1 || size > 50 ||
                (search != null && search.Length > 64)) {
                throw new ArgumentException("Invalid shop filters or page.");
            }
            if (seller != null && !seller.Available) {
                return new ShopOfferPage { Offers = new ShopOffer[0], Categories = new string[0],
                    Seller = seller, Total = 0, Page = page, PageSize = size, HasMore = false };
            }
            // A sports vendor is fixed to its own activity.
            if (seller != null && !String.IsNullOrEmpty(seller.Activity)) {
                if (!String.IsNullOrEmpty(activity) && activity != seller.Activity) {
                    throw new ArgumentException("This seller specializes in " + seller.Activity + ".");
                }
                activity = seller.Activity;
            }
            string[] categories = null;
            if (String.IsNullOrEmpty(category)) category = null;
            else {
                // The category filter is a comma-separated list of at most 16 values. Each value
                // must be a known slot category or one of the seller's own categories, so a
                // nutrition shop can still filter by HealthItem.
                categories = category.Split(',');
                if (categories.Length > 16) {
                    throw new ArgumentException("Unknown equipment category.");
                }
                foreach (string value in categories) {
                    if (!this.EquipmentSlots.HasCategory(value) &&
                        (seller == null || Array.IndexOf(seller.Categories ?? new string[0], value) < 0)) {
                        throw new ArgumentException("Unknown equipment category.");
                    }
                }
            }
            // The nutrition list has no slot at all, so an activity filter is dropped.
            if (activity == "Nutrition" && seller != null && seller.ShopType == "Nutrition") activity = null;
            // With an activity set, an offer must fit at least one of that activity's slots for
            // this gender.
            OriginalSlot[] allowedSlots = String.IsNullOrEmpty(activity) ? null : this.EquipmentSlots.ForActivity(activity, gender);
            var categoryValues = new HashSet<string>(StringComparer.Ordinal);
            var rows = new List<ShopOffer>();
            foreach (ShopOffer offer in this.orderedOffers) {
                if (!this.CanEquip(offer.ItemId, gender)) continue;
                if (seller != null && !this.AvailableAtSeller(offer, seller)) continue;
                if (allowedSlots != null) {
                    bool fitsActivitySlot = false;
                    foreach (OriginalSlot slot in allowedSlots) {
                        if (this.FitsCategory(offer.ItemId, slot.Category)) { fitsActivitySlot = true; break; }
                    }
                    if (!fitsActivitySlot) continue;
                }
                OriginalItem item = this.Get(offer.ItemId);
                // Categories are collected before the category and search filters run. The
                // returned Categories therefore list every category on offer for the current
                // seller and activity, whatever category or search was chosen.
                categoryValues.Add(item.data.category);
                if (categories != null) {
                    bool match = false;
                    foreach (string value in categories) {
                        if (item.data.category == value || this.FitsCategory(offer.ItemId, value)) {
                            match = true; break;
                        }
                    }
                    if (!match) continue;
                }
                if (!String.IsNullOrEmpty(search) && item.data.code.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                rows.Add(offer);
            }
            if (seller != null) {
                // Seller-specific offers skip the gender and slot checks. Betterment offers are
                // filtered by tab, and the category filter here needs an exact category match
                // rather than FitsCategory.
                foreach (ShopOffer offer in this.orderedSellerOffers) {
                    if (offer.SellerKey != seller.Key) continue;
                    OriginalItem item = this.Get(offer.ItemId);
                    if (seller.ShopType == "Buff" && !BuffOfferOnTab(item.data.code, activity)) continue;
                    categoryValues.Add(item.data.category);
                    if (categories != null && Array.IndexOf(categories, item.data.category) < 0) continue;
                    if (!String.IsNullOrEmpty(search) && item.data.code.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    rows.Add(offer);
                }
            }
            // A seller-specific offer exists for this one store, so order it by
            // the item, not by where in the offer list it happens to sit.
            if (seller != null) rows.Sort((a, b) => {
                int byCode = String.CompareOrdinal(this.Get(a.ItemId).data.code, this.Get(b.ItemId).data.code);
                return byCode != 0 ? byCode : String.CompareOrdinal(a.Id, b.Id);
            });
            // Pages start at 1. Page 3 with size 20 gives start 40 and takes rows 40 to 59, and
            // HasMore is true when 40 plus the rows taken is below Total.
            int start = checked((page - 1) * size);
            var chosen = new List<ShopOffer>();
            for (int i = start; i < rows.Count && i < start + size; i++) chosen.Add(rows[i]);
            var values = new List<string>(categoryValues);
            values.Sort(StringComparer.Ordinal);
            return new ShopOfferPage {
                Offers = chosen.ToArray(), Categories = values.ToArray(), Seller = seller,
                Total = rows.Count, Page = page, PageSize = size, HasMore = start + chosen.Count < rows.Count };
        }

        /// <summary>
        /// Collects the distinct, non-empty slot names used by the item's parts, sorted ordinally;
        /// an item without parts has none.
        /// </summary>
        public string[] Slots(int id) {
            OriginalItem item = this.Get(id);
            var result = new List<string>();
            if (item.data.parts != null) foreach (OriginalItemPart part in item.data.parts.Values) {
                if (!String.IsNullOrEmpty(part.slot) && !result.Contains(part.slot)) result.Add(part.slot);
            }
            result.Sort(StringComparer.Ordinal);
            return result.ToArray();
        }

        /// <summary>
        /// Trick items depend on the trick catalog alone. Other items need at least one slot. A
        /// non-unisex code starting with M_ or F_ fits only that gender, so "F_Legs_A" with
        /// isUnisex false fits F and not M; codes with any other prefix fit both.
        /// </summary>
        public bool CanEquip(int id, string gender) {
            OriginalItem item = this.Get(id);
            if (item.data.category == "Trick") return this.Tricks != null && this.Tricks.Usable(id);
            if (this.Slots(id).Length == 0) return false;
            if (!item.data.isUnisex && (item.data.code.StartsWith("M_", StringComparison.Ordinal) ||
                item.data.code.StartsWith("F_", StringComparison.Ordinal))) {
                return item.data.code.StartsWith(gender + "_", StringComparison.Ordinal);
            }
            return true;
        }

        /// <summary>
        /// A Trick item fits only a Trick_ category the slot catalog knows, and only when the trick
        /// catalog marks it usable. Other items fit their own category, any slot one of their parts
        /// uses, and Override when flagged isOverride.
        /// </summary>
        public bool FitsCategory(int id, string category) {
            OriginalItem item = this.Get(id);
            if (item.data.category == "Trick") return this.Tricks != null && this.Tricks.Usable(id) &&
                category != null && category.StartsWith("Trick_", StringComparison.Ordinal) && this.EquipmentSlots.HasCategory(category);
            return item.data.category == category || Array.IndexOf(this.Slots(id), category) >= 0 ||
                (category == "Override" && item.data.isOverride);
        }

        /// <summary>
        /// Only items in these categories get automatic general offers in the constructor.
        /// </summary>
        private static readonly HashSet<string> soldCategories = new HashSet<string>(new[] {
            "Torso", "Legs", "Feet", "Helmet", "Hands", "HeadAcc", "Override",
            "Skis", "Poles", "Racket", "Bobsleigh" }, StringComparer.Ordinal);
        /// <summary>
        /// The one shared empty map that Bonuses returns whenever there is nothing to look up.
        /// </summary>
        private static readonly Dictionary<string, int> noBonuses = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Maps each item category to the picture file CategoryPicture returns; the buff-like
        /// categories all share one picture.
        /// </summary>
        private static readonly Dictionary<string, string> categoryPictures = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "Torso", "Torso.png" }, { "Legs", "Legs.png" }, { "Feet", "Feet.png" },
            { "Hands", "Hands.png" }, { "Helmet", "Helmet.png" }, { "HeadAcc", "HeadAcc.png" },
            { "Override", "Override.png" }, { "Skis", "Skis.png" }, { "Poles", "Poles.png" },
            { "Racket", "Racket.png" }, { "Bobsleigh", "Bobsleigh.png" }, { "Studs", "Studs.png" },
            { "HealthItem", "View-Nutrition.png" }, { "BuffItem", "View-Buff.png" },
            { "BoostItem", "View-Buff.png" }, { "ExperienceItem", "View-Buff.png" },
            { "BuffCertificate", "View-Buff.png" }, { "GoodPack", "View-Buff.png" },
            { "BonusPack", "View-Buff.png" }, { "QuestItem", "View-QuestItem.png" },
            { "Cup_Token", "View-Ticket.png" }, { "flying_blue_ticket", "View-Ticket.png" },
            { "Token", "View-Ticket.png" }, { "LoudSpeaker_Token", "View-Ticket.png" }
        };
        /// <summary>
        /// Code tokens checked in this order for BonusPack items; the first token found in the code
        /// picks the picture.
        /// </summary>
        private static readonly string[][] bonusPackPictures = {
            new[] { "ATH", "BonusPack-Athletics.png" }, new[] { "BSK", "BonusPack-Basket.png" },
            new[] { "BOB", "BonusPack-Bobsleigh.png" }, new[] { "SKI", "BonusPack-Ski.png" },
            new[] { "SCR", "BonusPack-Soccer.png" }, new[] { "TNS", "BonusPack-Tennis.png" }
        };
        private static readonly Regex buffPictureName = new Regex(
            "([A-Za-z]+_[A-Za-z]+_[A-Za-z]+)_([0-9]+_[0-9]+)", RegexOptions.CultureInvariant);
        /// <summary>
        /// Sets the order of the tabs SellerActivities returns. It also lists the activities a
        /// general handbook is copied to, City excepted.
        /// </summary>
        public static readonly string[] ShopActivities = {
            "City", "Soccer", "Basket", "Tennis", "Ski", "Bobsleigh", "Athletics" };
        /// <summary>
        /// The club trader's seller key, and the code token marking the items that only this trader
        /// may sell.
        /// </summary>
        internal const string ClubTraderKey = "club-custom";
        internal const string ClubEmblemToken = "CLB_CUS";
        /// <summary>
        /// Ticket codes sold by the ticket vendor; codes missing from the item list are skipped.
        /// </summary>
        internal static readonly string[] QuestTickets = {
            "FB_Ticket_Fra2_Ara1_Tempo", "FB_Ticket_Eng2_Fra2_Tempo", "FB_Ticket_Ara1_Eng2_Tempo" };
        internal const string TicketAgencyKey = "air-france-agency";
        /// <summary>
        /// Item lookups by id and by ordinal code; both hold the same objects.
        /// </summary>
        private readonly Dictionary<int, OriginalItem> items = new Dictionary<int, OriginalItem>();
        private readonly Dictionary<string, OriginalItem> itemCodes =
            new Dictionary<string, OriginalItem>(StringComparer.Ordinal);
        /// <summary>
        /// General offers (explicit and automatic) and seller-specific offers, each keyed by offer
        /// id. AddSellerOffer keeps the two id sets apart.
        /// </summary>
        private readonly Dictionary<string, ShopOffer> offers = new Dictionary<string, ShopOffer>(StringComparer.Ordinal);
        private readonly Dictionary<string, ShopOffer> sellerOffers = new Dictionary<string, ShopOffer>(StringComparer.Ordinal);
        private readonly HashSet<string> collectorCodes = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The offers in their fixed browse order, set once in the constructor.
        /// </summary>
        private readonly ShopOffer[] orderedOffers, orderedSellerOffers;
        public readonly RecoveryEconomyRules Rules;
        public readonly PriceBook Prices;
        public readonly TechniqueBook TechniqueBonuses;
        public readonly SlotCatalog EquipmentSlots;
        public readonly TrickCatalog Tricks;
        /// <summary>
        /// Built lazily by CategoryPicture; null until the first lookup of an unknown code.
        /// </summary>
        private HashSet<string> buffPictureNames;
    }
}
