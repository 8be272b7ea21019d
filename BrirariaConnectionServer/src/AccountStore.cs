/*
 * Keeps each player's inventory inside the shared account database and serves shop browsing,
 * buying, selling, equipping, unequipping and item transfers against it. Every mutating call runs
 * through InventoryTransaction. It holds the gate lock and snapshots the whole database as JSON,
 * then builds or validates the inventory through EnsureInventory. A repeated operation id replays
 * its stored receipt; otherwise the action runs, a receipt is recorded and the database saved, and
 * any exception restores the snapshot. Equipment lives in Loadouts, a map from activity to slot-id
 * string to owned good id, and RefreshGear must follow each loadout change to recompute Equipped
 * flags and the avatar's Gear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MideNix
{
    public sealed partial class AccountStore
    {
        /// <summary>
        /// KeepReceipt trims each inventory's receipt map to this many entries, dropping the lowest
        /// sequence numbers first.
        /// </summary>
        internal const int KeptReceipts = 500;
        const int RemoteOptionCount = 400;
        const int RemoteOptionKeyLength = 96;
        const int RemoteOptionValueLength = 512;
        const int TemporaryGroupMemberSafetyLimit = 32;
        const int OverviewRankingRows = 15;
        const int OverviewResultRows = 5;
        const string BonusActivityField = "activityId";
        // Retail took three whole silver from a 100 gp base (BLGlobal.as 1338, 1382) and
        // showed the action line only when the result is positive (BLGlobal.as 272-274);
        // a 1- or 2-silver mission pays nothing extra, and rounding never reaches silver.
        internal const int DevicePercent = 3;
        const string StaysInBag = " It stays in your bag.";
        // FlashServices3.updateClassifiedAD (11 and 303) adds Constants.SECONDS_IN_DAY * 7
        // from the request moment; the notice prints the minute-rounded lifetime.
        internal const int ClassifiedDays = 7;
        internal const int ClassifiedsPerSeller = 50;
        internal const int ClassifiedMaximumSilver = 9999999;
        public const string StoryFirstState = "CareerMode_IntroCity";
        // Club logos run 0-52, as both construction screens enumerate (control268.xml:
        // `for num = 1, 53`). Pattern names are the constructor's 28-option pick list,
        // id 1-28 -- not clubsimage.swf, which backs the My Clubs panel alone.
        const int ClubLogos = 53;
        const int ClubPatterns = 28;
        const int ClubInvitationDays = 14;
        // switchClubTrader opens its window when Club.trader is defined and SHOPCLOSE is
        // neither "true" nor its XML omission, which the 401 data gives the shop's every
        // attribute (control240.xml:584-603).
        const bool ClubTraderOpen = true;
        internal const string ClubTraderClosed = "The Custom Trader's shop is closed.";
        internal const string ClubTraderMembersOnly = "The Custom Trader sells to the members of a club. Join or found a club first.";
        const int PortalSilenceMs = 30000;
        const int PortalGamesPerActivity = 64;
        const int PortalEventsKept = 512;
        internal const int ExchangeAskSeconds = 60;
        internal const int ExchangeIdleSeconds = 300;
        internal const int ExchangeFailedAway = 1;
        internal const int ExchangeFailedPartnerBusy = 2;
        internal const int ExchangeFailedSelfBusy = 3;
        internal const int ExchangeFailedScene = 4;
        internal const int ExchangeFailedBlocked = 5;
        internal const int ExchangeFailedItem = 6;
        internal const int ExchangeFailedMoney = 7;
        internal const int ExchangeFailedSettle = 8;

        /// <summary>
        /// Stays null until ConfigureItems runs; it is read only through Items, under gate.
        /// </summary>
        ItemCatalog itemCatalog;
        readonly string databasePath;
        long worldSequence;
        AccountDatabase database;
        public readonly string BridgeDirectory;
        ProgressionRules progressionRules;
        RecordTitleCatalog recordTitles;
        HealthRules healthRules;
        TrainingCatalog trainingCatalog;
        QuestCatalog questCatalog;
        AchievementCatalog achievementCatalog;
        NationalityRules nationalityRules;
        NotificationQueues notificationQueues;
        int portalLastGame;
        long portalNoticeNumber;

        /// <summary>
        /// The swap happens under gate, so a reader inside the lock sees either the old catalog or
        /// the new one, never a half-set state. Null is refused, so Items can only fail before the
        /// first configuration.
        /// </summary>
        public void ConfigureItems(ItemCatalog catalog)
        {
            if (catalog == null) throw new ArgumentNullException("catalog");
            lock (gate) itemCatalog = catalog;
        }

        /// <summary>
        /// Every catalog use in this class goes through this accessor, so a call made before
        /// ConfigureItems fails with an ArgumentException rather than a null reference.
        /// </summary>
        public ItemCatalog Items
        {
            get
            {
                lock (gate)
                {
                    if (itemCatalog == null) throw new ArgumentException("Item services are not configured.");
                    return itemCatalog;
                }
            }
        }

        /// <summary>
        /// Resolves ticket to session, then session.AccountId to an account. A missing session
        /// means logging in again; an account without an avatar means creating the character first.
        /// Every shown caller holds gate, because this reads database.Accounts.
        /// </summary>
        private AccountRecord RequirePlayer(string ticket)
        {
            LocalSession session = GetSession(ticket);
            if (session == null) throw new UnauthorizedAccessException("Please log in again.");
            AccountRecord account = database.Accounts.Find(delegate(AccountRecord value)
            {
                return value.Id == session.AccountId;
            });
            if (account == null || account.Avatar == null) throw new ArgumentException("Create your character first.");
            return account;
        }

        /// <summary>
        /// On the first call it builds the inventory: starting silver from the rules, plus each
        /// avatar gear id as a bound, equipped good with a fresh database-wide id. An existing
        /// inventory is validated instead, and a bad version, a missing list or a negative balance
        /// throws. It then rebuilds any missing Loadouts or TrickLoadouts map. Because it mutates
        /// the database, callers snapshot before calling it.
        /// </summary>
        private void EnsureInventory(AccountRecord account)
        {
            if (account.Inventory == null)
            {
                PlayerInventory inventory = new PlayerInventory { Silver = Items.Rules.StartingSilver };
                // Each gear id is looked up with Items.Get before it is added, so a failed lookup
                // aborts the whole build. An avatar with no gear starts with silver only.
                foreach (int gear in account.Avatar.Gear ?? new int[0])
                {
                    Items.Get(gear);
                    inventory.Goods.Add(new OwnedGood { Id = database.NextGoodId++, ItemId = gear, Bound = true, Equipped = true });
                }
                account.Inventory = inventory;
            }
            else if (account.Inventory.Version != 1 || account.Inventory.Goods == null
                || account.Inventory.Receipts == null || account.Inventory.Silver < 0 || account.Inventory.Gold < 0)
                throw new InvalidOperationException("Saved inventory is invalid.");
            // Loadouts are rebuilt from the Equipped flags into the Identity outfit alone. A good
            // that fits two categories takes both matching slot keys, and a category with no
            // Identity slot for this gender is skipped. Keys are invariant-culture slot id
            // strings, the same form every other lookup uses.
            if (account.Inventory.Loadouts == null)
            {
                account.Inventory.Loadouts = new Dictionary<string, Dictionary<string, long>>(StringComparer.Ordinal);
                Dictionary<string, long> identity = new Dictionary<string, long>(StringComparer.Ordinal);
                account.Inventory.Loadouts["Identity"] = identity;
                foreach (OwnedGood good in account.Inventory.Goods)
                {
                    if (!good.Equipped) continue;
                    foreach (string category in Items.Slots(good.ItemId))
                    {
                        OriginalSlot slot = Items.EquipmentSlots.Find("Identity", account.Avatar.Gender, category);
                        if (slot != null) identity[slot.id.ToString(CultureInfo.InvariantCulture)] = good.Id;
                    }
                }
            }
            if (account.Inventory.TrickLoadouts == null)
                account.Inventory.TrickLoadouts = new Dictionary<string, bool>(StringComparer.Ordinal);
        }

        /// <summary>
        /// For each of the seven outfit activities, and each of that activity's slots for the
        /// avatar's gender, lists the owned goods that this gender can equip and that fit the
        /// slot's category. It also gives the good now on the slot, or 0. Slots with no candidate
        /// are left out. The anonymous result is serialized by its callers.
        /// </summary>
        private object InventoryView(AccountRecord account)
        {
            var options = new List<object>();
            string[] outfitActivities = new[] { "Identity", "Athletics", "Tennis", "Soccer", "Basket", "Ski", "Bobsleigh" };
            for (int a = 0; a < outfitActivities.Length; a++)
            {
                string activity = outfitActivities[a];
                foreach (OriginalSlot slot in Items.EquipmentSlots.ForActivity(activity, account.Avatar.Gender))
                {
                    List<long> matches = new List<long>();
                    foreach (OwnedGood good in account.Inventory.Goods)
                    {
                        if (!Items.CanEquip(good.ItemId, account.Avatar.Gender) || !Items.FitsCategory(good.ItemId, slot.Category)) continue;
                        // Retail stats cards belong to their own sport/minigame slot. Item data also
                        // declares an activity for clothing bonuses, but in the original cross-sport
                        // slots only the card's minigame id is valid in a body-level card slot.
                        if (Items.Get(good.ItemId).data.category == "Trick" && Items.Tricks.FindItem(good.ItemId).activity != activity) continue;
                        matches.Add(good.Id);
                    }
                    if (matches.Count == 0) continue;
                    // GoodOnSlot reads the loadout named by the slot's own Activity, which is the
                    // activity being iterated.
                    OwnedGood current = GoodOnSlot(account, slot);
                    options.Add(new
                    {
                        slot = slot.id,
                        activity,
                        category = slot.Category,
                        goods = matches.ToArray(),
                        equipped = current == null ? 0 : current.Id
                    });
                }
            }
            return new
            {
                silver = account.Inventory.Silver,
                gold = account.Inventory.Gold,
                goods = account.Inventory.Goods.ToArray(),
                gear = account.Avatar.Gear,
                loadouts = account.Inventory.Loadouts,
                equipmentOptions = options.ToArray(),
                provenance = Items.Rules.Provenance
            };
        }

        /// <summary>
        /// Only a missing inventory or missing loadouts trigger a snapshot, a build and a save. A
        /// failure restores the snapshot and rethrows, so nothing half-built persists. An ordinary
        /// load changes and saves nothing.
        /// </summary>
        public object GetInventory(string ticket)
        {
            lock (gate)
            {
                AccountRecord account = RequirePlayer(ticket);
                // Clone saved-data sequences first only on the rare missing-inventory bootstrap.
                // Read the slot-only branch before that clone as well; otherwise every ordinary
                // character load deep-copies its account simply to verify unchanged inventory.
                if (account.Inventory == null || account.Inventory.Loadouts == null)
                {
                    string saved = json.Serialize(database);
                    try { EnsureInventory(account); Save(); }
                    catch { database = json.Deserialize<AccountDatabase>(saved); throw; }
                }
                // The serialize-then-deserialize round trip returns plain dictionaries and arrays
                // detached from the live records, so callers cannot change stored state through
                // the result.
                return json.DeserializeObject(json.Serialize(InventoryView(account)));
            }
        }

        /// <summary>
        /// Read-only: the filters and paging go straight to Items.Browse, and each offer is paired
        /// with its catalog item, so no snapshot or save is needed.
        /// </summary>
        public object GetShop(string ticket, string activity = null, string category = null, string search = null, int page = 1, int size = 50)
        {
            lock (gate)
            {
                AccountRecord account = RequirePlayer(ticket);
                ShopOfferPage offers = Items.Browse(account.Avatar.Gender, activity, category, search, page, size);
                var views = new List<object>();
                foreach (ShopOffer offer in offers.Offers)
                    views.Add(new { offer = offer, item = Items.Get(offer.ItemId) });
                return new
                {
                    offers = views.ToArray(),
                    provenance = Items.Rules.Provenance,
                    page = offers.Page,
                    pageSize = offers.PageSize,
                    total = offers.Total,
                    hasMore = offers.HasMore,
                    categories = offers.Categories
                };
            }
        }

        internal static void KeepReceipt(PlayerInventory inventory, string operationId, OperationReceipt receipt)
        {
            // Receipts persist across a server restart, so first recover the newest
            // admission number by inspection. Every add after that is O(1).
            if (inventory.ReceiptSequence == 0)
            {
                // A fresh inventory with no receipts keeps ReceiptSequence at 0, and its first
                // receipt gets sequence 1.
                foreach (OperationReceipt old in inventory.Receipts.Values)
                    if (old != null && old.Sequence > inventory.ReceiptSequence) inventory.ReceiptSequence = old.Sequence;
            }
            receipt.Sequence = ++inventory.ReceiptSequence;
            // Dictionary.Add throws on a duplicate key. InventoryTransaction only reaches here
            // after TryGetValue missed this id.
            inventory.Receipts.Add(operationId, receipt);
            // Keep the newest 500 operations.
            int excess = inventory.Receipts.Count - KeptReceipts;
            if (excess <= 0) return;
            var keys = new List<string>(inventory.Receipts.Count);
            var numbers = new List<long>(inventory.Receipts.Count);
            foreach (KeyValuePair<string, OperationReceipt> entry in inventory.Receipts)
            { keys.Add(entry.Key); numbers.Add(entry.Value == null ? 0 : entry.Value.Sequence); }
            // Indices are sorted instead of the dictionary, because receipts cannot be removed
            // while the dictionary is being enumerated. A null receipt counts as sequence 0, so it
            // is removed first.
            var order = new List<int>(keys.Count);
            for (int i = 0; i < keys.Count; i++) order.Add(i);
            order.Sort(delegate(int a, int b)
            {
                int comparison = numbers[a].CompareTo(numbers[b]);
                // Equal sequences fall back to enumeration position, so the comparison never
                // reports two distinct entries as equal.
                return comparison == 0 ? a.CompareTo(b) : comparison;
            });
            for (int i = 0; i < excess; i++) inventory.Receipts.Remove(keys[order[i]]);
        }

        /// <summary>
        /// Runs one idempotent inventory operation. The fingerprint encodes the operation kind and
        /// its arguments. Reusing an id with the same fingerprint returns the stored response;
        /// reusing it with a different fingerprint is refused. After the action, quest objectives
        /// are re-evaluated, the response is serialized into a receipt and the database is saved.
        /// Any exception along the way, including from Save, restores the whole database from the
        /// snapshot.
        /// </summary>
        private object InventoryTransaction(string ticket, string operationId, string fingerprint, Func<AccountRecord, object> action)
        {
            // The id must be 8 to 64 letters, digits, underscores or hyphens. The \A and \z
            // anchors match the whole string, so a trailing newline is rejected. The check runs
            // before the lock is taken.
            if (operationId == null || !Regex.IsMatch(operationId, @"\A[A-Za-z0-9_-]{8,64}\z"))
                throw new ArgumentException("Use a unique 8-64 character operation identifier.");
            lock (gate)
            {
                AccountRecord account = RequirePlayer(ticket);
                // The snapshot covers every account and the NextGoodId counter, so a rollback also
                // undoes a transfer recipient's changes and any ids handed out.
                string saved = json.Serialize(database);
                string serialized;
                try
                {
                    EnsureInventory(account);
                    OperationReceipt receipt;
                    if (account.Inventory.Receipts.TryGetValue(operationId, out receipt))
                    {
                        if (receipt.Fingerprint != fingerprint) throw new ArgumentException("That operation identifier was already used for a different request.");
                        // Return the original effect without another balance movement.
                        return Reparse(receipt.Response);
                    }
                    object result = action(account);
                    // Purchases and pet submissions can satisfy a gear/egg requirement in the
                    // same unitary operation, so evaluation happens after EnsureInventory.
                    RefreshQuestObjectives(account, null, null, null, null, null, null, null);
                    // The receipt stores exactly this text, so a replay returns the same JSON as
                    // the first call.
                    serialized = json.Serialize(result);
                    KeepReceipt(account.Inventory, operationId, new OperationReceipt { Fingerprint = fingerprint, Response = serialized });
                    Save();
                }
                catch
                {
                    // The restore replaces the database object, so records fetched before the
                    // failure belong to the discarded copy and are no longer part of the store.
                    database = json.Deserialize<AccountDatabase>(saved);
                    throw;
                }
                // Profiles are written only after a successful save and outside the try block. An
                // IOException here leaves the saved result in place and is ignored.
                foreach (LocalSession session in sessions.Values)
                    if ((session.Native || session.Sport) && session.AccountId == account.Id)
                        try { WriteProfile(session, account.Avatar); }
                        catch (IOException) { }
                return Reparse(serialized);
            }
        }

        /// <summary>
        /// Searches only the caller's own goods, so another account's good id is reported as not in
        /// the inventory.
        /// </summary>
        private static OwnedGood RequireGood(AccountRecord account, long goodId)
        {
            OwnedGood good = account.Inventory.Goods.Find(delegate(OwnedGood value) { return value.Id == goodId; });
            if (good == null) throw new ArgumentException("That item is not in your inventory.");
            return good;
        }

        /// <summary>
        /// Recomputes Equipped on every good from all loadouts, and rebuilds avatar Gear from the
        /// Identity loadout alone, in Goods order. Worn is only ever set here, never cleared. A
        /// good that has been equipped once stays Worn, which TransferItem refuses.
        /// </summary>
        private static void RefreshGear(AccountRecord account)
        {
            HashSet<long> equippedIds = new HashSet<long>();
            HashSet<long> identityIds = new HashSet<long>();
            if (account.Inventory.Loadouts != null)
                foreach (KeyValuePair<string, Dictionary<string, long>> loadout in account.Inventory.Loadouts)
                    foreach (long goodId in loadout.Value.Values)
                    {
                        equippedIds.Add(goodId);
                        if (loadout.Key == "Identity") identityIds.Add(goodId);
                    }
            var gear = new List<int>();
            foreach (OwnedGood good in account.Inventory.Goods)
            {
                good.Equipped = equippedIds.Contains(good.Id);
                if (good.Equipped) good.Worn = true;
                if (identityIds.Contains(good.Id)) gear.Add(good.ItemId);
            }
            account.Avatar.Gear = gear.ToArray();
        }

        /// <summary>
        /// Removes every key pointing at the good across all activities, so a good spread over
        /// several slots leaves all of them. Keys are collected first because a dictionary cannot
        /// change during enumeration. It needs Loadouts to be non-null, which EnsureInventory
        /// guarantees.
        /// </summary>
        private static void RemoveGoodFromLoadouts(AccountRecord account, long goodId)
        {
            foreach (Dictionary<string, long> dictionary in account.Inventory.Loadouts.Values)
            {
                var remove = new List<string>();
                foreach (KeyValuePair<string, long> entry in dictionary) if (entry.Value == goodId) remove.Add(entry.Key);
                foreach (string key in remove) dictionary.Remove(key);
            }
        }

        /// <summary>
        /// Returns null when the activity has no loadout, the slot key is absent, or the stored id
        /// no longer matches an owned good.
        /// </summary>
        private OwnedGood GoodOnSlot(AccountRecord account, OriginalSlot slot)
        {
            long goodId;
            Dictionary<string, long> outfit;
            if (account.Inventory.Loadouts == null || !account.Inventory.Loadouts.TryGetValue(slot.Activity, out outfit)) return null;
            if (!outfit.TryGetValue(slot.id.ToString(CultureInfo.InvariantCulture), out goodId)) return null;
            return account.Inventory.Goods.Find(delegate(OwnedGood good) { return good.Id == goodId; });
        }

        /// <summary>
        /// A positive gold price takes precedence and the silver price is then ignored. For
        /// example, an offer at 5 gold and 200 silver charges 5 gold only. The balance is checked
        /// before the deduction, so a refusal leaves both currencies untouched.
        /// </summary>
        private static void Pay(AccountRecord account, ShopOffer offer)
        {
            if (offer.GoldPrice > 0)
            {
                if (account.Inventory.Gold < offer.GoldPrice) throw new ArgumentException("You do not have enough gold.");
                account.Inventory.Gold -= offer.GoldPrice;
            }
            else
            {
                if (account.Inventory.Silver < offer.SilverPrice) throw new ArgumentException("You do not have enough silver.");
                account.Inventory.Silver -= offer.SilverPrice;
            }
        }

        /// <summary>
        /// The offer is resolved before the transaction, so an unknown offer fails without a
        /// snapshot or a receipt. The fingerprint holds only the offer id, so retrying with the
        /// same operation id never charges twice.
        /// </summary>
        public object BuyItem(string ticket, string offerId, string operationId)
        {
            ShopOffer offer = Items.Offer(offerId);
            return InventoryTransaction(ticket, operationId, "buy:" + offer.Id, delegate(AccountRecord account)
            {
                // Each inventory holds at most 1000 goods. BuyNativeOffer and TransferItem use the
                // same cap.
                if (account.Inventory.Goods.Count >= 1000) throw new ArgumentException("The inventory is full.");
                Pay(account, offer);
                account.Inventory.Goods.Add(new OwnedGood
                {
                    Id = database.NextGoodId++,
                    ItemId = offer.ItemId,
                    ResellSilver = Items.Prices.Resell(offer.SilverPrice, offer.GoldPrice)
                });
                return InventoryView(account);
            });
        }

        /// <summary>
        /// The purchase succeeds even when equipNow cannot be honoured. CityWearSlots' refusal text
        /// is dropped, and the result just reports equipped as false. The ":equip" suffix keeps a
        /// buy-and-equip request from replaying a plain buy that used the same id.
        /// </summary>
        private object BuyNativeOffer(string ticket, string offerId, string operationId, ShopSellerProfile seller = null, bool equipNow = false)
        {
            ShopOffer offer = Items.Offer(offerId, seller);
            return InventoryTransaction(ticket, operationId, "native-buy:" + offer.Id + (equipNow ? ":equip" : ""), delegate(AccountRecord account)
            {
                if (account.Inventory.Goods.Count >= 1000) throw new ArgumentException("The inventory is full.");
                Pay(account, offer);
                OwnedGood good = new OwnedGood
                {
                    Id = database.NextGoodId++,
                    ItemId = offer.ItemId,
                    ResellSilver = Items.Prices.Resell(offer.SilverPrice, offer.GoldPrice)
                };
                account.Inventory.Goods.Add(good);
                bool equipped = false;
                if (equipNow)
                {
                    string refusal;
                    List<OriginalSlot> targets = CityWearSlots(account, good.ItemId, out refusal);
                    if (targets != null)
                    {
                        WearInCity(account, good, targets);
                        equipped = true;
                    }
                }
                return new
                {
                    ownedId = good.Id,
                    typeId = good.ItemId,
                    quantity = 1,
                    objectCode = Items.Get(good.ItemId).data.code,
                    context = "shop2",
                    silverSpent = offer.SilverPrice,
                    goldSpent = offer.GoldPrice,
                    silver = account.Inventory.Silver,
                    gold = account.Inventory.Gold,
                    equipped
                };
            });
        }

        /// <summary>
        /// A requirement of 1 or less always passes. Otherwise the requirement's activity must
        /// appear in progressionActivities and the player's level there must reach the requirement.
        /// For example, a requirement of 3 with level 2 fails, and a null activity fails.
        /// </summary>
        private bool MeetsItemLevel(AccountRecord account, int itemId)
        {
            OriginalItem item = Items.Get(itemId);
            if (item.data.levelRequirement <= 1) return true;
            var activity = item.data.levelRequirementActivityCode;
            return activity != null && Array.IndexOf(progressionActivities, activity) >= 0
                && ActivityLevel(account, activity) >= item.data.levelRequirement;
        }

        // Resolve the head/body slot pair a shop item occupies while the player stands in the
        // city wardrobe.
        private List<OriginalSlot> CityWearSlots(AccountRecord account, int itemId, out string refusal)
        {
            // Checks run in order: gender, then level, then one Identity slot per item category.
            // Each failure returns null with a message instead of throwing, so EquipItem can raise
            // it while BuyNativeOffer can ignore it.
            refusal = null;
            if (!Items.CanEquip(itemId, account.Avatar.Gender))
            { refusal = "This item cannot be worn by this character."; return null; }
            if (!MeetsItemLevel(account, itemId))
            { refusal = "Your character does not meet this item's recovered level requirement."; return null; }
            var targets = new List<OriginalSlot>();
            foreach (string category in Items.Slots(itemId))
            {
                OriginalSlot slot = Items.EquipmentSlots.Find("Identity", account.Avatar.Gender, category);
                if (slot != null) targets.Add(slot);
            }
            if (targets.Count == 0)
            { refusal = "Equip this item in its sport's original equipment slot."; return null; }
            return targets;
        }

        private void WearInCity(AccountRecord account, OwnedGood good, List<OriginalSlot> targets)
        {
            Dictionary<string, long> outfit;
            // TryGetValue leaves outfit null when Identity is missing, and the next line creates
            // it.
            account.Inventory.Loadouts.TryGetValue("Identity", out outfit);
            if (outfit == null) account.Inventory.Loadouts["Identity"] = outfit = new Dictionary<string, long>(StringComparer.Ordinal);
            // Example: a jacket filling slots A and B, replaced by a shirt targeting only A, is
            // cleared from both A and B, and the shirt then fills A alone.
            var replaced = new HashSet<long>();
            foreach (OriginalSlot slot in targets)
            {
                long worn;
                if (outfit.TryGetValue(slot.id.ToString(CultureInfo.InvariantCulture), out worn)) replaced.Add(worn);
            }
            // Item data also lists other clothes among one body's equipment categories (BallBoy
            // wears a jacket), and ModedAvatarData::setFromDef's loop clears every slot that
            // category re-exports, not only the one the chosen part names.
            var sharing = new List<string>();
            foreach (KeyValuePair<string, long> entry in outfit) if (replaced.Contains(entry.Value)) sharing.Add(entry.Key);
            foreach (string key in sharing) outfit.Remove(key);
            foreach (OriginalSlot slot in targets) outfit[slot.id.ToString(CultureInfo.InvariantCulture)] = good.Id;
            RefreshGear(account);
        }

        public object EquipItem(string ticket, long goodId, string operationId)
        {
            // A refusal becomes an exception, which rolls the transaction back, so no receipt
            // records it and the same id can be retried.
            return InventoryTransaction(ticket, operationId, "equip:" + goodId, delegate(AccountRecord account)
            {
                OwnedGood good = RequireGood(account, goodId);
                string refusal;
                List<OriginalSlot> targets = CityWearSlots(account, good.ItemId, out refusal);
                if (targets == null) throw new ArgumentException(refusal);
                WearInCity(account, good, targets);
                return InventoryView(account);
            });
        }

        public object UnequipItem(string ticket, long goodId, string operationId)
        {
            // Clears the good from every activity's loadout, not only Identity. A good that was
            // not equipped still succeeds, and the receipt is kept.
            return InventoryTransaction(ticket, operationId, "unequip:" + goodId, delegate(AccountRecord account)
            {
                RequireGood(account, goodId);
                RemoveGoodFromLoadouts(account, goodId);
                RefreshGear(account);
                return InventoryView(account);
            });
        }

        // Equip through a slot chosen by its original server id.
        private object EquipNativeSlot(string ticket, long goodId, OriginalSlot slot, string operation)
        {
            // Identity slots go to EquipItem under its own "equip:" fingerprint, so the chosen
            // slot is ignored there and the item fills whatever Identity slots its categories map
            // to.
            if (slot.Activity == "Identity") return EquipItem(ticket, goodId, operation);
            return InventoryTransaction(ticket, operation, "equip-slot:" + goodId + ":" + slot.id, delegate(AccountRecord account)
            {
                OwnedGood good = RequireGood(account, goodId);
                OriginalItem item = Items.Get(good.ItemId);
                bool card = item.data.category == "Trick";
                // A card must belong to the slot's activity; RequireActivity is the gate for that.
                if (card) Items.Tricks.RequireActivity(good.ItemId, slot.Activity);
                if (!Items.CanEquip(good.ItemId, account.Avatar.Gender) || !Items.FitsCategory(good.ItemId, slot.Category)) throw new ArgumentException("That item cannot be equipped in this sport slot.");
                // isItemUsable gates both the room's equip and the club locker's claim read
                // (172/181) on the item's own recovered record 1-3 requirement; a level-0 item
                // (the root "outfit_cards" placeholder) declares none.
                if (item.data.levelRequirement > 1 && ActivityLevel(account, item.data.levelRequirementActivityCode) < item.data.levelRequirement)
                    throw new ArgumentException("Your character does not meet this item's recovered level requirement.");
                Dictionary<string, long> loadout;
                if (!account.Inventory.Loadouts.TryGetValue(slot.Activity, out loadout))
                    account.Inventory.Loadouts[slot.Activity] = loadout = new Dictionary<string, long>(StringComparer.Ordinal);
                // MutableAvatarData::setFromDef first clears every slot any of the item's
                // equipment categories exports (tricky_set on a tshirt strips the card slots
                // along with the shirt slots), then shows it. Card accounting below must read
                // those cleared slots as surrendered rather than still holding the old card.
                List<OriginalSlot> dressed = new List<OriginalSlot> { slot };
                foreach (string category in Items.Slots(good.ItemId))
                {
                    OriginalSlot shared = Items.EquipmentSlots.Find(slot.Activity, account.Avatar.Gender, category);
                    if (shared != null && !dressed.Contains(shared)) dressed.Add(shared);
                }
                HashSet<long> replaced = new HashSet<long>();
                foreach (OriginalSlot dressedSlot in dressed)
                {
                    long worn;
                    if (loadout.TryGetValue(dressedSlot.id.ToString(CultureInfo.InvariantCulture), out worn)) replaced.Add(worn);
                }
                // Every key holding a replaced good is removed. A card's own earlier keys are
                // removed too, so a card moves between slots instead of occupying two.
                List<string> exiles = new List<string>();
                foreach (KeyValuePair<string, long> entry in loadout)
                    if (replaced.Contains(entry.Value) || (card && entry.Value == good.Id)) exiles.Add(entry.Key);
                foreach (string key in exiles) loadout.Remove(key);
                foreach (OriginalSlot dressedSlot in dressed) loadout[dressedSlot.id.ToString(CultureInfo.InvariantCulture)] = good.Id;
                // TrickLoadouts gets a true entry for this activity each time a card is equipped
                // here.
                if (card) account.Inventory.TrickLoadouts[slot.Activity] = true;
                RefreshGear(account);
                return InventoryView(account);
            });
        }

        /// <summary>
        /// The C# lock is re-entrant, so the nested InventoryTransaction can take gate again on
        /// this thread. The slot is resolved by id and gender, and Identity slots are sent back to
        /// the city action.
        /// </summary>
        public object EquipSportSlot(string ticket, long goodId, int slotId, string operation)
        {
            lock (gate)
            {
                AccountRecord account = RequirePlayer(ticket);
                OriginalSlot slot = Items.EquipmentSlots.Require(slotId, account.Avatar.Gender);
                if (slot.Activity == "Identity") throw new ArgumentException("Use the city equipment action for this slot.");
                return EquipNativeSlot(ticket, goodId, slot, operation);
            }
        }

        /// <summary>
        /// Unlike EquipSportSlot, this accepts Identity slots as well.
        /// </summary>
        public object UnequipEquipmentSlot(string ticket, int slotId, string operation)
        {
            lock (gate)
            {
                AccountRecord account = RequirePlayer(ticket);
                return UnequipNativeSlot(ticket, Items.EquipmentSlots.Require(slotId, account.Avatar.Gender), operation);
            }
        }

        private object UnequipNativeSlot(string ticket, OriginalSlot slot, string operation)
        {
            // Clears every key in this activity's loadout that holds the slot's good, so a
            // multi-slot item leaves all of them. Other activities are untouched. An empty slot
            // still succeeds and stores a receipt.
            return InventoryTransaction(ticket, operation, "unequip-slot:" + slot.id, delegate(AccountRecord account)
            {
                Dictionary<string, long> dictionary;
                long goodId;
                if (account.Inventory.Loadouts.TryGetValue(slot.Activity, out dictionary)
                    && dictionary.TryGetValue(slot.id.ToString(CultureInfo.InvariantCulture), out goodId))
                {
                    var remove = new List<string>();
                    foreach (KeyValuePair<string, long> entry in dictionary) if (entry.Value == goodId) remove.Add(entry.Key);
                    foreach (string key in remove) dictionary.Remove(key);
                }
                RefreshGear(account);
                return InventoryView(account);
            });
        }

        /// <summary>
        /// A good must be unbound, have a positive resell value and be unequipped. The checked
        /// addition throws OverflowException on overflow, and the transaction then rolls back.
        /// </summary>
        public object SellItem(string ticket, long goodId, string operationId)
        {
            return InventoryTransaction(ticket, operationId, "sell:" + goodId, delegate(AccountRecord account)
            {
                OwnedGood good = RequireGood(account, goodId);
                if (good.Bound || good.ResellSilver <= 0) throw new ArgumentException("This item cannot be sold.");
                if (good.Equipped) throw new ArgumentException("Unequip the item before selling it.");
                account.Inventory.Silver = checked(account.Inventory.Silver + good.ResellSilver);
                account.Inventory.Goods.Remove(good);
                return InventoryView(account);
            });
        }

        /// <summary>
        /// A resell value of 0 is accepted here, so such a good is removed for no silver. An
        /// equipped good is unequipped first instead of being refused.
        /// </summary>
        private object SellNativeGood(string ticket, long goodId, string operationId)
        {
            return InventoryTransaction(ticket, operationId, "native-sell:" + goodId, delegate(AccountRecord account)
            {
                OwnedGood good = RequireGood(account, goodId);
                if (good.Bound || good.ResellSilver < 0) throw new ArgumentException("This item cannot be sold.");
                // Guard the signed 32-bit balance; an over-limit item remains in the bag
                // instead of partly crediting the account.
                if (account.Inventory.Silver > int.MaxValue - good.ResellSilver)
                    throw new ArgumentException("The silver balance has reached its limit.");
                RemoveGoodFromLoadouts(account, goodId);
                account.Inventory.Silver = checked(account.Inventory.Silver + good.ResellSilver);
                account.Inventory.Goods.Remove(good);
                RefreshGear(account);
                return InventoryView(account);
            });
        }

        public object TransferItem(string ticket, long goodId, string recipient, string operationId)
        {
            // The name is upper-cased with invariant culture, so the fingerprint and the lookup
            // ignore letter case. A name in any case replays the same receipt.
            if (recipient == null || recipient.Length > 24) throw new ArgumentException("Choose a valid recipient character.");
            string canonical = recipient.ToUpperInvariant();
            return InventoryTransaction(ticket, operationId, "transfer:" + goodId + ":" + canonical, delegate(AccountRecord account)
            {
                AccountRecord target = database.Accounts.Find(delegate(AccountRecord candidate)
                {
                    return candidate.Avatar != null && candidate.Avatar.Name.ToUpperInvariant() == canonical;
                });
                // A target must exist and must not be the caller's own account.
                if (target == null || target.Id == account.Id) throw new ArgumentException("Choose another existing character.");
                OwnedGood good = RequireGood(account, goodId);
                // Worn is sticky after any equip, so only goods that have never been equipped can
                // move.
                if (good.Bound || good.Worn) throw new ArgumentException("Bound items cannot be transferred.");
                if (good.Equipped) throw new ArgumentException("Unequip the item before transferring it.");
                // The recipient's inventory may be built here. The snapshot also covers that
                // change.
                EnsureInventory(target);
                if (target.Inventory.Goods.Count >= 1000) throw new ArgumentException("The recipient's inventory is full.");
                // The same OwnedGood object moves with its id unchanged. Ids come from the
                // database-wide counter, so this does not collide with the recipient's goods.
                account.Inventory.Goods.Remove(good);
                target.Inventory.Goods.Add(good);
                return InventoryView(account);
            });
        }

        /// <summary>
        /// Describes one good for the native client, with its bag position supplied by the caller.
        /// isBound is true for bound, worn or equipped goods, isSellable needs a positive resell
        /// value, goldPrice reports ResellSilver, and quantity, quality and creditPrice are fixed.
        /// </summary>
        private object NativeGood(OwnedGood good, int position)
        {
            return new
            {
                id = good.Id, typeId = good.ItemId, quantity = 1,
                installed = good.Equipped, quality = 1,
                isSellable = !good.Bound && good.ResellSilver > 0, isBound = good.Bound || good.Worn || good.Equipped,
                positionInBag = position, goldPrice = good.ResellSilver, creditPrice = 0,
                bonuses = NativeBonuses(Items.Get(good.ItemId))
            };
        }
    }
}
