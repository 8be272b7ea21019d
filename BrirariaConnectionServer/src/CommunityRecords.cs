/*
 * The saved records of the community services: letters and club invitations (CommunityMail),
 * clubs with their treasury gifts (PlayerClub, ClubGift), auction listings and the notices their
 * sellers get (Classified, BrokerNotice), and the two shapes a client sends when it writes: a
 * community action (CommunityAction) and a native letter to several recipients (PostalLetter).
 * All are plain public-field classes so JavaScriptSerializer reads and writes them as they are.
 */
using System;
using System.Collections.Generic;

namespace MideNix
{
    /// <summary>
    /// One request to the postal, club or bank service, or one native letter. Goods and Recipients
    /// stay null unless sent: callers fall back to no goods and to the single Recipient.
    /// </summary>
    public sealed class CommunityAction
    {
        public string Action;
        public long RecordId;
        public string Recipient;
        public string[] Recipients;
        public int RecipientId;
        public int TargetAvatarId;
        public string Subject;
        public string Body;
        public string Name;
        public string Description;
        public int Silver;
        public int Gold;
        public int CodSilver;
        public long[] Goods;
    }

    /// <summary>
    /// A letter, a club invitation or an auction letter, kept in MailboxId's mailbox. A new record
    /// is an active, unread message; Invitation only means something when Kind is
    /// "clubInvitation", which starts pending.
    /// </summary>
    public sealed class CommunityMail
    {
        public long Id;
        public string Kind = "message";
        public string Status = "active";
        public string Invitation = "pending";
        public long ClubId;
        public int SenderId;
        public string Sender;
        public int RecipientId;
        public string Recipient;
        public int MailboxId;
        public string Subject;
        public string Body;
        public string CreatedUtc;
        public string ReadUtc;
        public bool SenderDeleted;
        public int Silver;
        public int Gold;
        public int CodSilver;
        public bool CodPaid;
        public List<OwnedGood> Goods = new List<OwnedGood>();
    }

    /// <summary>
    /// Members holds avatar ids; a disbanded club stays saved with no members.
    /// </summary>
    public sealed class PlayerClub
    {
        public long Id;
        public string Name;
        public string Description;
        public int PresidentId;
        public List<int> Members = new List<int>();
        public bool Disbanded;
        public string CreatedUtc;
        public int Treasury;
        public List<ClubGift> Gifts = new List<ClubGift>();
        public string Logo;
        public string LogoColor;
        public string Pattern;
        public string PatternColor;
        public string ShapeColor;
    }

    /// <summary>
    /// One giver's running total to a club treasury, with the name and time of the last gift.
    /// </summary>
    public sealed class ClubGift
    {
        public int AvatarId;
        public string Name;
        public int Silver;
        public string Utc;
    }

    /// <summary>
    /// One good on sale at the auction house for Silver until ExpiresUtc ("o" format).
    /// </summary>
    public sealed class Classified
    {
        public long Id;
        public int SellerId;
        public string Seller;
        public int Silver;
        public OwnedGood Good;
        public string ExpiresUtc;
    }

    /// <summary>
    /// Tells a seller that a listing was "Sold" or "Returned", for how much and which item.
    /// </summary>
    public sealed class BrokerNotice
    {
        public long Id;
        public int AvatarId;
        public string Kind;
        public int ItemId;
        public int Silver;
    }

    /// <summary>
    /// A native letter to several named characters or to the sender's club.
    /// </summary>
    public sealed class PostalLetter
    {
        public List<string> Names = new List<string>();
        public string Subject;
        public string Body;
        public int CodSilver;
        public List<long> Goods = new List<long>();
    }
}
