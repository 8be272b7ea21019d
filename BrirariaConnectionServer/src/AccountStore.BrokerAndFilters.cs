/*
 * Completes a broker purchase and a seller's withdrawal of a listing, and holds small predicate
 * objects that list searches use to match teams, seen portal items, notices and games. A purchase
 * looks up the classified by the holder's id and checks it in turn for expiry, self-purchase, a
 * missing seller, funds and inventory space. It then moves the silver and the good and tells the
 * seller. A withdrawal puts a listing back into its own seller's inventory. The portal filters
 * share one PortalState, so they all read the same seat, account and last-seen number.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace MideNix
{
    public sealed partial class AccountStore
    {
        private sealed partial class hw
        {
            /// <summary>
            /// Each refusal throws ArgumentException before any balance, listing or inventory is
            /// touched, so a rejected purchase changes nothing. For example, a buyer with 500
            /// silver who buys a 120-silver item is left with 380, and the seller gains 120.
            /// </summary>
            public object Buy(AccountRecord buyer)
            {
                var item = aus.aun.database.Classifieds.Find(c => c.Id == id);
                // A listing counts as expired once its converted expiry is at or before the broker
                // clock, so an item that expires exactly now can no longer be bought.
                if (item == null || BrokerTime(item.ExpiresUtc) <= BrokerClock()) throw new ArgumentException("This item is no longer on sale.");
                if (item.SellerId == buyer.Avatar.Id) throw new ArgumentException("This is your own item: take it back from your sales.");
                var seller = aus.aun.SocialAvatar(item.SellerId);
                if (seller == null) throw new ArgumentException("This item is no longer on sale.");
                if (buyer.Inventory.Silver < item.Silver) throw new ArgumentException("You do not have enough money to buy this item.");
                // Inventories hold at most 1000 goods, so a buyer with 999 can still buy one more.
                if (buyer.Inventory.Goods.Count >= 1000) throw new ArgumentException("Your inventory is full.");
                aus.aun.EnsureInventory(seller);
                buyer.Inventory.Silver -= item.Silver;
                seller.Inventory.Silver = checked(seller.Inventory.Silver + item.Silver);
                aus.aun.database.Classifieds.Remove(item);
                buyer.Inventory.Goods.Add(item.Good);
                var original = aus.aun.Items.Get(item.Good.ItemId);
                var name = aus.aun.Items.DisplayName(original.id);
                aus.aun.BrokerNotify(item.SellerId, "Sold", original.id, item.Silver);
                // The letter is skipped when the seller's mailbox already holds 1000 or more, but
                // the notification above is still sent.
                if (aus.aun.MailboxCount(item.SellerId) < 1000) aus.aun.BrokerLetter(seller, "Your item (" + name + ") has been sold", name + " was bought by " + buyer.Avatar.Name + " for " + item.Silver.ToString(CultureInfo.InvariantCulture) + " Silver. The money is in your purse.", null);
                return new { id = item.Id, ownedId = item.Good.Id, typeId = original.id, quantity = 1, objectCode = original.data.code, context = "broker", silverSpent = item.Silver, goldSpent = 0, silver = buyer.Inventory.Silver };
            }

            public bool IsItem(Classified c)
            { return c.Id == id; }
        }

        private sealed class Withdrawal
        {
            public ht store;
            public long id;

            /// <summary>
            /// Matching on both id and seller means a player can only take back their own listing;
            /// another player's id gets the same "no longer on sale" error.
            /// </summary>
            public object Withdraw(AccountRecord seller)
            {
                var item = store.aun.database.Classifieds.Find(c => c.Id == id && c.SellerId == seller.Avatar.Id);
                if (item == null) throw new ArgumentException("This item is no longer on sale.");
                if (seller.Inventory.Goods.Count >= 1000) throw new ArgumentException("Your inventory is full.");
                store.aun.database.Classifieds.Remove(item);
                seller.Inventory.Goods.Add(item.Good);
                return new { id = item.Id, goodId = item.Good.Id, typeId = item.Good.ItemId };
            }
        }

        private sealed class TeamFilter
        {
            public int team;

            public bool Matches(PortalMember value)
            { return value.Team == team; }
        }

        private sealed class PortalState
        {
            public PortalSeat seat;
            public long seen;
            public AccountRecord account;

            /// <summary>
            /// The value under "n" must be a boxed long, because the unboxing cast throws
            /// InvalidCastException for any other type.
            /// </summary>
            public bool IsSeen(Dictionary<string, object> item)
            { return ((long)item["n"]) <= seen; }
        }

        private sealed class NoticeFilter
        {
            public PortalState state;
            public long had;

            public bool Matches(PortalNotice notice)
            { return notice.Avatar == state.account.Avatar.Id && !(notice.Number > had); }
        }

        private sealed class GameFilter
        {
            public PortalState state;
            public int id;

            public bool Matches(PortalGame value)
            { return value.Id == id && value.Activity == state.seat.Activity; }
        }

        private sealed class MemberFilter
        {
            public PortalState state;
            public int team;

            public bool Matches(PortalMember value)
            { return value.Team == team; }
        }
    }
}
