/*
 * Serves the game's native auction requests (every inventory-channel method starting with
 * "Broker"): listing what is on sale, one listing, the seller's own sales, putting a good on sale,
 * buying through hw.Buy, taking a listing back through Withdrawal.Withdraw, and the seller's
 * sold/returned notices. Also holds the small helpers the postal requests use (the "Editor"
 * recipient, text cleaning, paying silver, the sender's club and the recipient order), and the
 * fields of the purchase holder hw and its store link ht.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MideNix
{
    public sealed partial class AccountStore
    {
        private sealed partial class hw
        {
            public ht aus;
            public long id;
        }

        private sealed class ht
        {
            public AccountStore aun;
        }

        /// <summary>
        /// Dispatches one auction request by its Method string. Lapsed listings go back to their
        /// sellers first, so no branch sees an expired one. ObjectiveId carries the listing id,
        /// GoodId the good put on sale, SilverAmount its price and Activity the bag filter. All but
        /// the notice requests need an auctioneer nearby; changes run in InventoryTransaction.
        /// </summary>
        private object NativeBroker(LocalSession session, AccountRecord account, NativeInventoryRequest request,
                                    string operation, out string callback)
        {
            callback = null;
            EnsureBroker();
            SettleClassifieds();
            int avatarId = account.Avatar.Id;
            long listingId = request.ObjectiveId;
            switch (request.Method)
            {
                case "BrokerGetItems":
                case "BrokerGetMyItems":
                {
                    // The buyer's view lists every listing, the seller's view only their own;
                    // both are sorted by price, then id.
                    bool mine = request.Method == "BrokerGetMyItems";
                    callback = mine ? "brokerMyItems" : "brokerItems";
                    RequireBrokerNpc(account, request.Npc);
                    if (request.Page < 1 || request.Page > 1000 || request.PageSize < 1 || request.PageSize > 200)
                        throw new ArgumentException("Invalid auction page.");
                    string bag = BrokerBag(request.Activity);
                    List<Classified> listings = database.Classifieds.FindAll(c => (!mine || c.SellerId == avatarId) &&
                        (bag == null || Array.IndexOf(ItemBags(c.Good.ItemId), bag) >= 0));
                    listings.Sort(CompareClassifieds);
                    int first = (request.Page - 1) * request.PageSize;
                    var rows = new List<object>();
                    for (int index = first; index < listings.Count && index < first + request.PageSize; index++)
                        rows.Add(ClassifiedRow(account, listings[index]));
                    if (!mine) return new { total = listings.Count, items = rows.ToArray() };
                    // The seller also learns how many more goods may go on sale and on what terms.
                    int selling = database.Classifieds.FindAll(c => c.SellerId == avatarId).Count;
                    return new { total = listings.Count, items = rows.ToArray(), selling = selling,
                        maximumItems = ClassifiedsPerSeller, maximumSilver = ClassifiedMaximumSilver, days = ClassifiedDays };
                }
                case "BrokerGetItem":
                {
                    callback = "brokerItem";
                    RequireBrokerNpc(account, request.Npc);
                    Classified found = database.Classifieds.Find(new hw { id = listingId }.IsItem);
                    if (found == null) throw new ArgumentException("This item is no longer on sale.");
                    return ClassifiedRow(account, found);
                }
                case "BrokerSell":
                {
                    callback = "brokerSold";
                    RequireBrokerNpc(account, request.Npc);
                    long goodId = request.GoodId;
                    int price = request.SilverAmount;
                    return InventoryTransaction(session.Ticket, BrokerOperation(request, operation),
                        "broker-sell:" + goodId.ToString(CultureInfo.InvariantCulture) + ":" + price.ToString(CultureInfo.InvariantCulture), acc => {
                        OwnedGood good = RequireGood(acc, goodId);
                        if (!Tradable(good)) throw new ArgumentException("Bound, worn or equipped items cannot be sold.");
                        if (price < 1 || price > ClassifiedMaximumSilver)
                            throw new ArgumentException("Choose a price from 1 to " + ClassifiedMaximumSilver.ToString("N0", CultureInfo.InvariantCulture) + " Silver.");
                        if (database.Classifieds.FindAll(c => c.SellerId == acc.Avatar.Id).Count >= ClassifiedsPerSeller)
                            throw new ArgumentException("You cannot have more than " + ClassifiedsPerSeller.ToString(CultureInfo.InvariantCulture) + " items on sale.");
                        // The listing lasts ClassifiedDays from this request, and the reply gives
                        // that lifetime rounded to minutes.
                        DateTime now = BrokerClock(), expires = now.AddDays(ClassifiedDays);
                        var listing = new Classified { Id = database.NextClassifiedId++, SellerId = acc.Avatar.Id,
                            Seller = acc.Avatar.Name, Silver = price, Good = good, ExpiresUtc = expires.ToString("o") };
                        acc.Inventory.Goods.Remove(good);
                        database.Classifieds.Add(listing);
                        return new { id = listing.Id, goodId = good.Id, typeId = good.ItemId, price = price,
                            minutes = (long)Math.Round((expires - now).TotalMinutes) };
                    });
                }
                case "BrokerBuy":
                {
                    callback = "brokerBought";
                    RequireBrokerNpc(account, request.Npc);
                    var purchase = new hw { aus = new ht { aun = this }, id = listingId };
                    return InventoryTransaction(session.Ticket, BrokerOperation(request, operation),
                        "broker-buy:" + listingId.ToString(CultureInfo.InvariantCulture), purchase.Buy);
                }
                case "BrokerWithdraw":
                {
                    callback = "brokerWithdrawn";
                    RequireBrokerNpc(account, request.Npc);
                    var withdrawal = new Withdrawal { store = new ht { aun = this }, id = listingId };
                    return InventoryTransaction(session.Ticket, BrokerOperation(request, operation),
                        "broker-withdraw:" + listingId.ToString(CultureInfo.InvariantCulture), withdrawal.Withdraw);
                }
                case "BrokerGetNotices":
                {
                    // Listing keeps the notices; BrokerAckNotices removes them.
                    callback = "brokerNotices";
                    var rows = new List<object>();
                    foreach (BrokerNotice notice in database.BrokerNotices)
                        if (notice.AvatarId == avatarId)
                            rows.Add(new { id = notice.Id, kind = notice.Kind, typeId = notice.ItemId,
                                name = Items.DisplayName(notice.ItemId), silver = notice.Silver });
                    return new { notices = rows.ToArray() };
                }
                case "BrokerAckNotices":
                {
                    // Acknowledging notice n removes this avatar's notices with ids up to n.
                    callback = "brokerNoticesAcknowledged";
                    int removed = database.BrokerNotices.RemoveAll(n => n.AvatarId == avatarId && n.Id <= request.NoticeId);
                    if (removed > 0) Save();
                    return new { removed = removed };
                }
            }
            throw new ArgumentException("Unknown auction request.");
        }

        /// <summary>
        /// No staff answers here, so a letter to "Editor" reaches the character of that name, or
        /// no one.
        /// </summary>
        private AccountRecord GmRecipient()
        {
            return database.Accounts.Find(item => item.Avatar != null && string.Equals(item.Avatar.Name, "Editor", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Null becomes empty; the text is trimmed, loses the control characters CommunityText
        /// refuses (tab, line feed and carriage return stay) and is cut to maximum characters.
        /// </summary>
        private static string Clean(string value, int maximum)
        {
            value = Regex.Replace((value ?? "").Trim(), "[\\x00-\\x08\\x0b\\x0c\\x0e-\\x1f]", "");
            return value.Length > maximum ? value.Substring(0, maximum) : value;
        }

        /// <summary>
        /// Takes gold and silver together, or nothing: false when either balance is short.
        /// </summary>
        private static bool ConsumeInventory(AccountRecord account, int gold, int silver)
        {
            if (account.Inventory.Gold < gold || account.Inventory.Silver < silver) return false;
            account.Inventory.Gold -= gold;
            account.Inventory.Silver -= silver;
            return true;
        }

        private PlayerClub Club(AvatarRecord avatar)
        {
            return MemberClub(avatar.Id);
        }

        /// <summary>
        /// Orders the accounts that postal name lookups scan. It runs while database.Accounts is
        /// being sorted in place, when an account cannot be looked up safely, so it works on the
        /// names alone: missing names last, then by name ignoring case, then ordinally. Names are
        /// unique ignoring case, so the order never changes which account a lookup finds.
        /// </summary>
        private static int RecipientNameCompare(int avatarId, string left, string right)
        {
            if (left == null || right == null) return left == null ? (right == null ? 0 : 1) : -1;
            int order = string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
            return order != 0 ? order : string.CompareOrdinal(left, right);
        }
    }
}
