/*
 * Serves a player's postal requests: mailbox pages come from a per-avatar snapshot, and postage
 * quotes, reading, moving attached goods and silver, deleting, returning and sending single,
 * multiple or club letters are all handled here, with inventory-touching changes run inside
 * InventoryTransaction callbacks. Helpers find a live native session for an avatar, list temporary
 * group invitations and look up online characters by name. The auction part creates its lists on
 * demand, returns lapsed listings to sellers by letter, and rolls the database back from a
 * serialized copy if that fails. Other helpers pick a quest for an official match, open gift packs
 * into bound goods, and map clickable-object dialog codes to quests and the next action on them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MideNix
{
    public sealed partial class AccountStore
    {
        /// <summary>
        /// Dispatches one postal request by its Method string. Most branches set callback before
        /// they validate anything, so a thrown fault still carries the reply name; the two club
        /// methods hand callback to NativeClubInvitation, and an unmatched method reaches the final
        /// throw.
        /// </summary>
        private object NativePostal(LocalSession session, AccountRecord account, NativeInventoryRequest request,
                                    string operation, out string callback)
        {
            // The out parameter must be assigned on every path, so an unknown method leaves it
            // null.
            callback = null;
            // Runs before any branch reads or writes database.Mail.
            EnsureCommunity();
            // ObjectiveId carries the letter id for the read, take, delete and return branches.
            long mailId = request.ObjectiveId;
            int avatarId = account.Avatar.Id;
            switch (request.Method)
            {
                case "PostalGetPaginatedMails":
                {
                    // One snapshot serves all of a player's pages, so sorting and
                    // the page count cannot change between requests.
                    callback = "postalMails";
                    // Page is limited to 1 to 1000 and size to 1 to 100, so the first index is at
                    // most 999 * 100 = 99,900 and cannot overflow an int.
                    if (request.Page < 1 || request.Page > 1000 || request.PageSize < 1 || request.PageSize > 100)
                        throw PostalFault("SERVICE_PROBLEM", "Invalid mailbox page.");
                    object[] all;
                    // Page 1 always rebuilds the snapshot and replaces any earlier one for this
                    // avatar.
                    if (request.Page == 1)
                    {
                        var snapshot = new List<object>();
                        // Mail is appended as it is created, so scanning from the end lists the
                        // newest letters first.
                        for (int scan = database.Mail.Count - 1; scan >= 0; scan--)
                        {
                            var candidate = database.Mail[scan];
                            // Skips letters in other mailboxes, soft-deleted letters, and any
                            // letter OutOfNativeBox rejects.
                            if (candidate.MailboxId != avatarId || candidate.Status == "deleted" ||
                                OutOfNativeBox(candidate)) continue;
                            // A letter that NativeInvitation does not turn into an invitation view
                            // (it returns null) is shown as ordinary mail.
                            snapshot.Add(NativeInvitation(candidate) ?? NativeMail(candidate));
                        }
                        all = snapshot.ToArray();
                        // Kept per avatar, so a second page-1 request overwrites the listing that
                        // later pages read.
                        postalListings[avatarId] = all;
                    }
                    else if (!postalListings.TryGetValue(avatarId, out all))
                    {
                        // Later pages rely on the snapshot taken for the first,
                        // so a missing one asks for a reopen.
                        throw PostalFault("SERVICE_PROBLEM",
                            "The mailbox has to be opened again.");
                    }
                    // Zero-based start of the page; for example, page 3 with size 20 gives first =
                    // 40, so rows 40 to 59 are copied, or fewer near the end.
                    int first = (request.Page - 1) * request.PageSize;
                    var page = new List<object>();
                    for (int index = first; index < all.Length && index < first + request.PageSize; index++)
                        page.Add(all[index]);
                    // The snapshot is dropped once a page reaches the end. With 45 letters and
                    // size 20, page 3 (first 40, 60 >= 45) removes it, and a later page-4 request
                    // then gets the reopen fault instead of an empty page.
                    if (first + request.PageSize >= all.Length)
                        postalListings.Remove(avatarId);
                    // total is the whole snapshot length, not the size of this page.
                    return new { total = all.Length, mails = page.ToArray() };
                }
                case "PostalGetPrices":
                    callback = "postalPrices";
                    // Only the flat message charge is quoted; per-item, per-recipient and rate
                    // costs are reported as zero.
                    return new { mailCost = Items.Prices.MessageSilver, perItemCost = 0, recipientCost = 0, sendingCostRate = 0 };
                case "PostalCalculateCost":
                {
                    callback = "postalCost";
                    if (request.SilverAmount < 0)
                        throw PostalFault("NEGATIVE_ATTACHED_GOLD", "Attached money must be nonnegative.");
                    // Quantity is clamped to at least 1 and at most
                    // TemporaryGroupMemberSafetyLimit, so 0 or a negative value costs one postage.
                    int quantity = Math.Max(1, Math.Min(TemporaryGroupMemberSafetyLimit, request.Quantity));
                    int postage = Items.Prices.MessageSilver;
                    // The long multiplication keeps large quantities from overflowing an int; for
                    // example, 100 silver attached with quantity 3 returns 100 + 3 *
                    // MessageSilver.
                    return request.SilverAmount + (long)postage * quantity;
                }
                case "PostalGetAvatarMoney":
                    callback = "postalMoney";
                    return account.Inventory.Silver;
                case "PostalGetAvatarIdByName":
                {
                    callback = "postalAvatarId";
                    AccountRecord recipient;
                    // An ArgumentException from MailRecipient is turned into an AVATAR_NOT_FOUND
                    // postal fault with the same message.
                    try { recipient = MailRecipient(account, request.Search); }
                    catch (ArgumentException fault)
                    { throw PostalFault("AVATAR_NOT_FOUND", fault.Message); }
                    return recipient.Avatar.Id;
                }
                case "PostalReadMail":
                {
                    callback = "postalRead";
                    CommunityMail opened = NativeLetter(account, mailId);
                    // ReadUtc is stamped in round-trip "o" format only on the first read, and Save
                    // runs only when the stamp changes.
                    if (opened.ReadUtc == null) { opened.ReadUtc = DateTime.UtcNow.ToString("o"); Save(); }
                    return new { id = opened.Id };
                }
                case "PostalGetAttachedItems":
                {
                    callback = "postalItems";
                    CommunityMail open = NativeLetter(account, mailId);
                    var rows = new List<object>();
                    // Only the first five attached goods are listed, each with quantity 1; any
                    // further goods are not reported.
                    foreach (var good in open.Goods)
                        if (rows.Count < 5) rows.Add(new { id = good.Id, itemTypeId = good.ItemId, quantity = 1 });
                    return rows.ToArray();
                }
                case "PostalTakeItem":
                    callback = "postalItemTaken";
                    long goodId = request.GoodId;
                    // The transaction key joins the letter id and the good id, so each good of
                    // each letter gets its own key.
                    InventoryTransaction(session.Ticket, operation,
                        "postal-take-item:" + mailId.ToString(CultureInfo.InvariantCulture) + ":" +
                        goodId.ToString(CultureInfo.InvariantCulture), acc => {
                        // The letter is looked up again inside the callback against the
                        // transaction's account rather than the outer one.
                        CommunityMail letter = NativeLetter(acc, mailId);
                        // at is -1 when the letter does not hold a good with that id.
                        int at = letter.Goods.FindIndex(item => item.Id == goodId);
                        if (at < 0) throw new ArgumentException("That item is not attached to this letter.");
                        if (acc.Inventory.Goods.Count >= 1000) throw new ArgumentException("Your inventory is full.");
                        // The good keeps its id, as a claim on the postal page keeps it, and is
                        // added to the inventory before it is removed from the letter.
                        acc.Inventory.Goods.Add(letter.Goods[at]);
                        letter.Goods.RemoveAt(at);
                        Save();
                        return null;
                    });
                    return null;
                case "PostalTakeMoney":
                    callback = "postalMoneyTaken";
                    InventoryTransaction(session.Ticket, operation, "postal-take-money:" +
                        mailId.ToString(CultureInfo.InvariantCulture), acc => {
                        CommunityMail letter = NativeLetter(acc, mailId);
                        // Refuses when the letter holds no silver, or when the purse would pass
                        // int.MaxValue.
                        if (letter.Silver <= 0 || (long)acc.Inventory.Silver + letter.Silver > int.MaxValue) throw new ArgumentException("There is no money attached to take.");
                        // The silver is added to the purse first and then zeroed on the letter,
                        // so it is never counted in both.
                        acc.Inventory.Silver += letter.Silver;
                        letter.Silver = 0;
                        Save();
                        return null;
                    });
                    return null;
                case "PostalDeleteMail":
                    callback = "postalDeleted";
                    {
                        CommunityMail doomed = NativeLetter(account, mailId);
                        // A letter that still holds anything, as MailHasAssets judges it, cannot
                        // be deleted.
                        if (MailHasAssets(doomed))
                            throw new ArgumentException("Take or return what this letter holds before deleting it.");
                        // Deleting an invitation that is still pending declines it.
                        if (doomed.Kind == "clubInvitation" && doomed.Invitation == "pending")
                            doomed.Invitation = "declined";
                        // Deletion is soft: the record stays in database.Mail with Status
                        // "deleted", so paging and MailboxCount skip it.
                        doomed.Status = "deleted"; Save();
                        return null;
                    }
                case "PostalReturnMail":
                    callback = "postalReturned";
                    {
                        CommunityMail open = NativeLetter(account, mailId);
                        // Only active ordinary messages can be returned, and never a letter the
                        // player sent to themselves.
                        if (open.Kind != "message" || open.Status != "active" || open.SenderId == avatarId)
                            throw PostalFault("MAIL_RETURNED", "This letter cannot be returned.");
                        // The sender must still resolve through SocialAvatar, or the letter stays
                        // put.
                        if (SocialAvatar(open.SenderId) == null)
                            throw PostalFault("SENDER_DELETED", "The sender is unavailable.");
                        // The letter moves to the sender's mailbox while RecipientId keeps the
                        // original addressee. Payment on delivery is cleared and the letter
                        // becomes unread again; goods and attached silver stay with it.
                        open.MailboxId = open.SenderId; open.Status = "returned";
                        open.CodSilver = 0; open.ReadUtc = null; Save(); return null;
                    }
            case "PostalCreateMail":
            {
                callback = "postalCreated";
                // The raw payload is limited to 6000 characters before it is deserialized.
                if (request.CommunityPayload == null || request.CommunityPayload.Length > 6000)
                    throw new ArgumentException("This letter exceeds its limit.");
                var letter = json.Deserialize<CommunityAction>(request.CommunityPayload);
                if (letter == null) throw new ArgumentException("This letter is empty.");
                // Recipient lookup, checks, debits and the new letter all happen inside the
                // transaction callback.
                InventoryTransaction(session.Ticket, operation, "postal-create", acc => {
                    EnsureCommunity();
                    AccountRecord recipient = null;
                    // The name "Editor", in any case, goes to GmRecipient ahead of any RecipientId
                    // or name lookup.
                    if (string.Equals(letter.Recipient, "Editor", StringComparison.OrdinalIgnoreCase))
                        recipient = GmRecipient();
                    else if (letter.RecipientId != 0)
                        recipient = database.Accounts.Find(item => item.Avatar != null && item.Avatar.Id == letter.RecipientId);
                    else if (!string.IsNullOrWhiteSpace(letter.Recipient))
                    {
                        // The name is trimmed and matched case-insensitively against avatar names.
                        string wanted = letter.Recipient.Trim();
                        recipient = database.Accounts.Find(item => item.Avatar != null && string.Equals(item.Avatar.Name, wanted, StringComparison.OrdinalIgnoreCase));
                    }
                    if (recipient == null) throw new ArgumentException("Choose a character to receive this letter.");
                    // The 1000-letter cap counts every letter in the recipient's mailbox that is
                    // not soft-deleted.
                    if (MailboxCount(recipient.Avatar.Id) >= 1000)
                        throw new ArgumentException("The recipient's mailbox is full.");
                    // The id is taken from NextMailId, which is then advanced. Clean limits the
                    // subject to 40 and the body to 2000, and a negative silver amount becomes 0.
                    var mail = new CommunityMail {
                        Id = database.NextMailId++, SenderId = acc.Avatar.Id,
                        RecipientId = recipient.Avatar.Id, MailboxId = recipient.Avatar.Id,
                        Sender = acc.Avatar.Name, Recipient = recipient.Avatar.Name,
                        Subject = Clean(letter.Subject, 40), Body = Clean(letter.Body, 2000),
                        CreatedUtc = DateTime.UtcNow.ToString("o"), Kind = "message",
                        Silver = Math.Max(0, letter.CodSilver)
                    };
                    // A set removes repeated ids, so offering the same id twice attaches that good
                    // once.
                    var sent = letter.Goods == null ? new HashSet<long>() : new HashSet<long>(letter.Goods);
                    foreach (var good in acc.Inventory.Goods) if (sent.Contains(good.Id)) mail.Goods.Add(good);
                    // A count mismatch means at least one offered id is not in the inventory.
                    if (mail.Goods.Count != sent.Count) throw new ArgumentException("One offered item is no longer owned.");
                    if (mail.Goods.Any(good => !Tradable(good)))
                        throw new ArgumentException("Bound, worn or equipped items cannot be mailed.");
                    // Silver is taken only after all goods pass, so a refused good never costs
                    // money.
                    if (mail.Silver > 0 && !ConsumeInventory(acc, 0, mail.Silver))
                        throw new ArgumentException("You do not have enough silver.");
                    // Goods leave the inventory only after the debit succeeds; this branch charges
                    // no postage.
                    foreach (var good in mail.Goods) acc.Inventory.Goods.Remove(good);
                    database.Mail.Add(mail);
                    return null;
                });
                return null;
            }
            case "PostalJoinClub":
            case "PostalRemoveInvitation":
                return NativeClubInvitation(session, account, request, operation, out callback);
            case "PostalSendMultiMail":
            case "PostalSendMailToClubMembers":
            {
                // Both methods share one body; toClub picks the recipient source and the callback
                // name.
                bool toClub = request.Method == "PostalSendMailToClubMembers";
                callback = toClub ? "postalClubMailCreated" : "postalMultiCreated";
                // The same 6000-character payload limit as for single letters applies here.
                if (request.CommunityPayload == null || request.CommunityPayload.Length > 6000)
                    throw PostalFault("SERVICE_PROBLEM", "This letter is empty or exceeds its limit.");
                var letter = json.Deserialize<PostalLetter>(request.CommunityPayload);
                if (letter == null) throw PostalFault("SERVICE_PROBLEM", "This letter is empty.");
                InventoryTransaction(session.Ticket, operation, "postal-several", acc => {
                    EnsureCommunity();
                    var subject = Clean(letter.Subject, 40);
                    var body = Clean(letter.Body, 2000);
                    // Ids stay in a list with repeats, so [7, 7] yields one chosen good against
                    // two ids and is refused as PRODUCT_LOST.
                    var goods = letter.Goods == null ? new List<long>() : new List<long>(letter.Goods);
                    var chosen = new List<OwnedGood>();
                    foreach (var good in acc.Inventory.Goods) if (goods.Contains(good.Id)) chosen.Add(good);
                    // Mirrors the official "must not choose same goods multiple times."
                    if (chosen.Count != goods.Count) throw PostalFault("PRODUCT_LOST", "One offered item is no longer owned.");
                    if (chosen.Any(good => !Tradable(good)))
                        throw PostalFault("SERVICE_PROBLEM", "Bound, worn or equipped items cannot be mailed.");
                    // Negative attached silver is treated as none.
                    int attached = Math.Max(0, letter.CodSilver);
                    // Postage per recipient is MessageSilver for up to five goods, and beyond that
                    // MessageSilver * (5 + (n - 5) * 10); seven goods cost 25 * MessageSilver.
                    int cost = chosen.Count <= 5 ? Items.Prices.MessageSilver
                        : Items.Prices.MessageSilver * (5 + (chosen.Count - 5) * 10);
                    var recipients = new List<AccountRecord>();
                    if (toClub)
                    {
                        // Club mail goes to every other member of the sender's club that
                        // SocialAvatar still resolves.
                        var club = Club(acc.Avatar);
                        if (club == null) throw PostalFault("SERVICE_PROBLEM", "You do not belong to a club.");
                        foreach (var member in club.Members) {
                            if (member == acc.Avatar.Id) continue;
                            var fellow = SocialAvatar(member);
                            if (fellow != null) recipients.Add(fellow);
                        }
                        if (recipients.Count == 0) throw PostalFault("SERVICE_PROBLEM", "No other club member is available.");
                    }
                    else
                    {
                        // Names are de-duplicated case-insensitively, so "Ann" and "ann" count
                        // once.
                        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var name in letter.Names ?? new List<string>())
                        {
                            // A null or blank name finds no one and fails the whole send as
                            // TARGET_NOT_FOUND.
                            string wanted = (name ?? "").Trim();
                            // Before each lookup, accounts are reordered by RecipientNameCompare
                            // relative to the sender, and Find returns the first matching name in
                            // that order.
                            database.Accounts.Sort((left, right) => RecipientNameCompare(acc.Avatar.Id, left.Avatar == null ? null : left.Avatar.Name, right.Avatar == null ? null : right.Avatar.Name));
                            var recipient = string.IsNullOrEmpty(wanted) ? null :
                                database.Accounts.Find(item => item.Avatar != null && string.Equals(item.Avatar.Name, wanted, StringComparison.OrdinalIgnoreCase));
                            if (recipient == null) throw PostalFault("TARGET_NOT_FOUND", "Missing recipient: " + name);
                            if (recipient.Avatar.Id == acc.Avatar.Id) throw PostalFault("REQUEST_DENIED", "You cannot send mail to yourself.");
                            // The self-check runs before the duplicate check, so naming yourself
                            // always fails; a repeated name is skipped silently.
                            if (!seen.Add(recipient.Avatar.Name)) continue;
                            // One full mailbox stops the whole send before any silver is taken.
                            if (MailboxCount(recipient.Avatar.Id) >= 1000)
                                throw PostalFault("SERVICE_PROBLEM", recipient.Avatar.Name + " has a full mailbox.");
                            recipients.Add(recipient);
                        }
                        // Reached when the name list is empty or null.
                        if (recipients.Count == 0) throw PostalFault("TARGET_NOT_FOUND", "Choose at least one recipient.");
                    }
                    // The postage for every recipient plus the attached silver is debited before
                    // any letter exists, so every guarded error — a missing recipient, a full
                    // mailbox, your own name, no club member — sends nothing.
                    if ((long)cost * recipients.Count + attached > int.MaxValue ||
                        !ConsumeInventory(acc, 0, cost * recipients.Count + attached))
                        throw PostalFault("SERVICE_PROBLEM", "You do not have enough silver.");
                    // Goods leave the inventory only after all recipient and silver checks have
                    // passed.
                    foreach (var good in chosen) acc.Inventory.Goods.Remove(good);
                    // Every copy shares one timestamp.
                    var now = DateTime.UtcNow.ToString("o");
                    // Copies follow the order of the recipients list, so the first resolved name
                    // or club member gets index 0.
                    for (int index = 0; index < recipients.Count; index++)
                    {
                        // The first copy carries the attachments; every other
                        // addressee receives the same words without them.
                        var mail = new CommunityMail {
                            Id = database.NextMailId++, SenderId = acc.Avatar.Id,
                            RecipientId = recipients[index].Avatar.Id, MailboxId = recipients[index].Avatar.Id,
                            Sender = acc.Avatar.Name, Recipient = recipients[index].Avatar.Name,
                            Subject = subject, Body = body, CreatedUtc = now,
                            Silver = index == 0 ? attached : 0
                        };
                        // Only the first copy holds the chosen goods; the rest carry none.
                        if (index == 0) mail.Goods.AddRange(chosen);
                        database.Mail.Add(mail);
                    }
                    return null;
                });
                return null;
            }
            }
            // Any method not matched above ends here.
            throw new ArgumentException("Unknown postal request.");
        }
        /// <summary>
        /// Records only the latest temporary group end per avatar, overwriting any earlier one;
        /// GroupEndView reads it as groupId then reason.
        /// </summary>
        private void NoteGroupEnd(int avatarId, string groupId, string reason)
        {
            temporaryGroupEnds[avatarId] = new[] { groupId, reason };
        }
        private object GroupEndView(int avatarId)
        {
            string[] end;
            // Returns null when no end has been recorded for the avatar.
            if (!temporaryGroupEnds.TryGetValue(avatarId, out end)) return null;
            return new { groupId = end[0], reason = end[1] };
        }
        /// <summary>
        /// A session counts as live only if it is native, active, belongs to the avatar's account
        /// and sent a world update within the last 10 seconds. The first such session found is
        /// returned.
        /// </summary>
        private LocalSession SocialSession(int avatarId)
        {
            AccountRecord owner = SocialAvatar(avatarId);
            if (owner == null) return null;
            foreach (LocalSession candidate in sessions.Values)
                if (candidate.Native && candidate.Active && candidate.AccountId == owner.Id &&
                    (DateTime.UtcNow - candidate.LastWorldUpdateUtc).TotalSeconds <= 10d)
                    return candidate;
            return null;
        }
        private bool SocialInSport(int avatarId)
        {
            // False when there is no live session.
            LocalSession session = SocialSession(avatarId);
            return session != null && session.Sport;
        }
        private string SocialPlace(int avatarId)
        {
            LocalSession session = SocialSession(avatarId);
            // An empty string is returned when the avatar is offline or in a sport, and also when
            // its zone maps to no city location.
            if (session == null || session.Sport) return "";
            AccountRecord owner = SocialAvatar(avatarId);
            CityLocation location = owner == null || owner.Avatar == null ? null : CityLocations.Find(owner.Avatar.Zone);
            return location != null ? location.Region : "";
        }
        /// <summary>
        /// Lists invitations this avatar sent, in any status.
        /// </summary>
        private object[] GroupRequestsSent(int avatarId)
        {
            var rows = new List<object>();
            foreach (TemporaryGroupInvitationRecord invitation in temporaryGroupInvitations.Values)
                if (invitation.SenderAvatarId == avatarId)
                    rows.Add(new { requestId = invitation.Id, avatarId = invitation.RecipientAvatarId, status = invitation.Status });
            return rows.ToArray();
        }
        /// <summary>
        /// Lists invitations this avatar received that are no longer pending.
        /// </summary>
        private object[] GroupInvitationEnds(int avatarId)
        {
            var rows = new List<object>();
            foreach (TemporaryGroupInvitationRecord invitation in temporaryGroupInvitations.Values)
                if (invitation.RecipientAvatarId == avatarId && invitation.Status != "pending")
                    rows.Add(new { requestId = invitation.Id, senderAvatarId = invitation.SenderAvatarId, status = invitation.Status });
            return rows.ToArray();
        }
        /// <summary>
        /// The name is checked and trimmed before the lock is taken, allowing at most 24
        /// characters. A missing character and an offline one both return avatarId 0 with the name
        /// as typed, while a match returns the stored spelling.
        /// </summary>
        public object FindSocialCharacter(string ticket, string characterName)
        {
            if (string.IsNullOrWhiteSpace(characterName) || characterName.Trim().Length > 24)
                throw new ArgumentException("Choose a character by name.");
            characterName = characterName.Trim();
            lock (gate)
            {
                // The ticket is checked under the same lock as the account scan.
                RequireSocialAccount(ticket);
                AccountRecord found = database.Accounts.Find(item => item.Avatar != null &&
                    string.Equals(item.Avatar.Name, characterName, StringComparison.OrdinalIgnoreCase));
                if (found == null || !SocialOnline(found.Avatar.Id))
                    return new { avatarId = 0, name = characterName };
                return new { avatarId = found.Avatar.Id, name = found.Avatar.Name };
            }
        }
        /// <summary>
        /// Creates the auction lists if absent and refuses to go on unless both id counters are at
        /// least 1.
        /// </summary>
        private void EnsureBroker()
        {
            EnsureCommunity();
            if (database.Classifieds == null) database.Classifieds = new List<Classified>();
            if (database.BrokerNotices == null) database.BrokerNotices = new List<BrokerNotice>();
            if (database.NextClassifiedId < 1L || database.NextBrokerNoticeId < 1L)
                throw new InvalidOperationException("Auction identifiers are invalid.");
        }
        /// <summary>
        /// Text that does not parse, including null, becomes DateTime.MinValue, which every
        /// "expires &lt;= now" test treats as already lapsed.
        /// </summary>
        private static DateTime BrokerTime(string utc)
        {
            DateTime parsed;
            if (!DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
                return DateTime.MinValue;
            // RoundtripKind keeps the zone marker of "o"-formatted strings, so ToUniversalTime
            // does not shift UTC values again.
            return parsed.ToUniversalTime();
        }
        /// <summary>
        /// The NPC must first pass RequireNearbyNpc and then carry the JobCode "Auction".
        /// </summary>
        private OriginalQuestNpc RequireBrokerNpc(AccountRecord account, string npc)
        {
            var clerk = RequireNearbyNpc(account, npc);
            // Only an NPC whose job code is Auction serves the broker.
            string job;
            if (clerk.Attributes == null ||
                !clerk.Attributes.TryGetValue("JobCode", out job) || job != "Auction")
                throw new ArgumentException("Talk to an auctioneer for this service.");
            return clerk;
        }
        /// <summary>
        /// A category listed in a bag view gives that single bag. Otherwise the result is every
        /// broker activity with a slot, for either sex and not a Trick_ slot, that the item fits,
        /// which may be an empty array.
        /// </summary>
        private string[] ItemBags(int itemId)
        {
            string category = Items.Get(itemId).data.category;
            foreach (var bagView in bagViews)
                if (Array.IndexOf(bagView.Value, category) >= 0) return new[] { bagView.Key };
            // Otherwise the item belongs to every activity whose equipment it fits.
            var views = new List<string>();
            foreach (string activity in brokerActivities)
            {
                bool served = false;
                foreach (string sex in new[] { "M", "F" })
                    foreach (var slot in Items.EquipmentSlots.ForActivity(activity, sex))
                        if (!slot.Category.StartsWith("Trick_", StringComparison.Ordinal) &&
                            Items.FitsCategory(itemId, slot.Category)) served = true;
                if (served) views.Add(activity);
            }
            return views.ToArray();
        }
        /// <summary>
        /// Null or empty means no bag filter and returns null; any other code must be a bag view
        /// key or a broker activity.
        /// </summary>
        private string BrokerBag(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            if (!bagViews.ContainsKey(code) && Array.IndexOf(brokerActivities, code) < 0)
                throw new ArgumentException("Unknown bag.");
            return code;
        }
        private static bool Tradable(OwnedGood good) { return !(good.Bound || good.Worn || good.Equipped); }
        /// <summary>
        /// Counts every letter in the mailbox that is not soft-deleted, including returned and
        /// auction letters.
        /// </summary>
        private int MailboxCount(int avatarId)
        {
            int count = 0;
            foreach (var mail in database.Mail)
                if (mail.MailboxId == avatarId && mail.Status != "deleted") count++;
            return count;
        }
        /// <summary>
        /// System letter with SenderId 0 and kind "auction", stamped with BrokerClock rather than
        /// the wall clock; good may be null for a letter without goods.
        /// </summary>
        private void BrokerLetter(AccountRecord recipient, string subject, string body, OwnedGood good)
        {
            CommunityMail mail = new CommunityMail {
                Id = database.NextMailId++, SenderId = 0, RecipientId = recipient.Avatar.Id,
                MailboxId = recipient.Avatar.Id, Sender = "Auction House",
                Recipient = recipient.Avatar.Name, Subject = subject, Body = body,
                CreatedUtc = BrokerClock().ToString("o"), Kind = "auction"
            };
            if (good != null) mail.Goods.Add(good);
            database.Mail.Add(mail);
        }
        /// <summary>
        /// Each notice takes the next notice id, which is then advanced.
        /// </summary>
        private void BrokerNotify(int avatarId, string kind, int itemId, int silver)
        {
            database.BrokerNotices.Add(new BrokerNotice { Id = database.NextBrokerNoticeId++,
                AvatarId = avatarId, ItemId = itemId, Silver = silver, Kind = kind });
        }
        /// <summary>
        /// Walks backwards so RemoveAt does not shift listings still to be visited. A listing whose
        /// seller is gone or whose mailbox is full is left in place and tried again on a later
        /// pass.
        /// </summary>
        private bool ReturnExpiredClassifieds()
        {
            DateTime now = BrokerClock(); bool changed = false;
            for (int index = database.Classifieds.Count - 1; index >= 0; index--)
            {
                Classified listing = database.Classifieds[index];
                if (BrokerTime(listing.ExpiresUtc) > now) continue;
                AccountRecord seller = SocialAvatar(listing.SellerId);
                if (seller == null || MailboxCount(listing.SellerId) >= 1000) continue;
                database.Classifieds.RemoveAt(index);
                string name = Items.DisplayName(listing.Good.ItemId);
                // The listed good itself moves into the return letter.
                BrokerLetter(seller, "Your item (" + name + ") was returned", name + " was returned to you because the sale expired. It is in this letter.", listing.Good);
                BrokerNotify(listing.SellerId, "Returned", listing.Good.ItemId, listing.Silver);
                changed = true;
            }
            return changed;
        }
        /// <summary>
        /// A quick scan exits early when nothing has lapsed, avoiding the full serialization below.
        /// </summary>
        private void SettleClassifieds()
        {
            DateTime now = BrokerClock(); bool due = false;
            foreach (var item in database.Classifieds) if (BrokerTime(item.ExpiresUtc) <= now) { due = true; break; }
            if (!due) return;
            // A failure restores the database as it stood before the lapse.
            string before = json.Serialize(database);
            // Save runs only when at least one listing was returned.
            try { if (ReturnExpiredClassifieds()) Save(); }
            catch { database = json.Deserialize<AccountDatabase>(before); throw; }
        }
        /// <summary>
        /// Items with no slot always count as fitting the viewer's gender. secondsLeft is clamped
        /// at 0, so a listing due in 90 seconds shows 90 and a lapsed one shows 0.
        /// </summary>
        private object ClassifiedRow(AccountRecord viewer, Classified classified)
        {
            OriginalItem item = Items.Get(classified.Good.ItemId);
            bool wearable = Items.Slots(item.id).Length > 0;
            return new {
                id = classified.Id, goodId = classified.Good.Id, typeId = item.id, code = item.data.code,
                name = Items.DisplayName(item.id), category = item.data.category,
                levelRequirement = item.data.levelRequirement,
                levelActivity = item.data.levelRequirementActivityCode,
                levelMet = MeetsItemLevel(viewer, item.id),
                genderFits = !wearable || Items.CanEquip(item.id, viewer.Avatar.Gender),
                price = classified.Silver, seller = classified.Seller,
                mine = classified.SellerId == viewer.Avatar.Id,
                secondsLeft = Math.Max(0L, (long)(BrokerTime(classified.ExpiresUtc) - BrokerClock()).TotalSeconds),
                bonuses = NativeBonuses(item)
            };
        }
        /// <summary>
        /// An operation id sent with the request takes priority over the session's operation.
        /// </summary>
        private static string BrokerOperation(NativeInventoryRequest request, string operation)
        {
            return !string.IsNullOrEmpty(request.OperationId) ? request.OperationId : operation;
        }
        internal static bool OfficialMatchMode(string modeId)
        {
            return modeId == "tennis-match" || modeId == "football-match" || modeId == "basketball-match";
        }
        /// <summary>
        /// For TennisMatch, onlyInOfficialMode is returned as set, whether true or false, or null
        /// when absent. For soccer and basket, official true gives true, otherwise friendly true
        /// gives false, otherwise null. Any other type gives null, which places no demand.
        /// </summary>
        internal static bool? OfficialDemand(Dictionary<string, object> parameters)
        {
            string type = QuestCatalog.Text(parameters, "type");
            object official = QuestCatalog.Field(parameters, "onlyInOfficialMode");
            if (type == "TennisMatch")
                return official is bool ? (bool?)(bool)official : null;
            if (type != "SoccerMatch" && type != "BasketMatch") return null;
            if (official is bool && (bool)official) return true;
            object friendly = QuestCatalog.Field(parameters, "onlyInFriendlyMode");
            if (friendly is bool && (bool)friendly) return false;
            return null;
        }
        private static void RequireMatchKind(QuestChallengeSpec challenge, bool official)
        {
            // A null demand lets either kind of match through.
            bool? demand = OfficialDemand(challenge.Parameters);
            if (demand == true && !official)
                throw new ArgumentException("This objective asks for an official match. Open the sports portal (F12), choose the sport and play its competition.");
            if (demand == false && official)
                throw new ArgumentException("This objective cannot be met in an official match.");
        }
        /// <summary>
        /// Codes are sorted ordinally so the choice does not depend on dictionary order. The first
        /// official challenge for the mode wins, and otherwise the first non-official one is used.
        /// Codes without a definition, or rejected by QuestChallengeToPlay, are skipped.
        /// </summary>
        private string OfficialMatchQuest(AccountRecord account, string modeId)
        {
            if (account.Quests == null) return null;
            var codes = new List<string>(account.Quests.Entries.Keys);
            codes.Sort(StringComparer.Ordinal);
            string fallback = null;
            foreach (string code in codes)
            {
                if (!Quests.Definitions.ContainsKey(code)) continue;
                QuestChallengeSpec challenge;
                try { challenge = QuestChallengeToPlay(account, code, true); }
                catch (ArgumentException) { continue; }
                string type = QuestCatalog.Text(challenge.Parameters, "type");
                if (challenge.SportModeId != modeId) continue;
                if (type != "TennisMatch" && type != "SoccerMatch" && type != "BasketMatch") continue;
                if (challenge.Official) return code;
                if (fallback == null) fallback = code;
            }
            return fallback;
        }
        /// <summary>
        /// Runs under the store lock. The avatar must stand in a known city and the mode must be an
        /// official one; the chosen quest may be null, and the launch intent is queued anyway.
        /// </summary>
        internal object RequestNativeOfficialMatch(string nativeTicket, string modeId)
        {
            lock (gate)
            {
                LocalSession session = RequireNativeTransport(nativeTicket);
                AccountRecord account = RequirePlayer(nativeTicket);
                if (account.Avatar == null || CityLocations.Find(account.Avatar.Zone) == null)
                    throw new ArgumentException("Create a character and enter a saved city before starting an official match.");
                if (!OfficialMatchMode(modeId))
                    throw new ArgumentException("No official match can be played alone in that sport.");
                return QueueNativeLaunchIntent(session, account, SportCatalog.Require(modeId), OfficialMatchQuest(account, modeId), true);
            }
        }
        /// <summary>
        /// Returns null for a null code or one the pack pattern does not match. Group 1 selects the
        /// item prefix and group 2 is read as a one-based index into packGrades, so "1" picks its
        /// first entry; the result always holds one code.
        /// </summary>
        internal static string[] GoodPackContents(string code)
        {
            Match match = code == null ? Match.Empty : noelPackCode.Match(code);
            if (!match.Success) return null;
            return new[] { noelPackItems[match.Groups[1].Value] +
                packGrades[int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) - 1] };
        }
        /// <summary>
        /// Three specific pack codes get the ambiguous-contents message and every other code gets
        /// the unknown-contents one.
        /// </summary>
        internal static string GoodPackRefusal(OriginalItem item)
        {
            string code = item != null && item.data != null ? item.data.code ?? "" : "";
            if (code == "PCK_EVE_NOEL_Gift_champofree_01" || code == "PCK_EVE_NOEL_Gift_turkey_01" || code == "PCK_EVE_NOEL_Gift_gingerbread_01")
                return "The game's files have more than one Christmas item this present could hold and do not say which, so it stays closed. It stays in your bag.";
            return "What this gift held was known to the server only, so it cannot be opened. It stays in your bag.";
        }
        /// <summary>
        /// The transaction key names the pack's good id, so the key is tied to that one pack.
        /// </summary>
        public object OpenGoodPack(string ticket, long goodId, string operationId)
        {
            return InventoryTransaction(ticket, operationId, "goodpack:" + goodId.ToString(CultureInfo.InvariantCulture), account => {
                OwnedGood pack = RequireGood(account, goodId);
                OriginalItem item = Items.Get(pack.ItemId);
                if (item.data.category != "GoodPack")
                    throw new ArgumentException("This is not a gift that opens.");
                string[] contents = GoodPackContents(item.data.code);
                if (contents == null) throw new ArgumentException(GoodPackRefusal(item));
                // The pack's own slot is freed first, so 1000 goods and one content item give 1000
                // - 1 + 1 = 1000, which is allowed.
                if (account.Inventory.Goods.Count - 1 + contents.Length > 1000)
                    throw new ArgumentException("Your inventory is full, so the gift stays closed.");
                var gifts = new List<OriginalItem>();
                // All content codes are resolved before the pack is removed.
                foreach (string code in contents) gifts.Add(Items.GetByCode(code));
                account.Inventory.Goods.Remove(pack);
                var rows = new List<object>();
                foreach (OriginalItem gift in gifts)
                {
                    // New goods take ids from NextGoodId and are bound, so Tradable refuses them
                    // for mail.
                    var good = new OwnedGood { Id = database.NextGoodId++, ItemId = gift.id, Bound = true };
                    account.Inventory.Goods.Add(good);
                    rows.Add(NativeGood(good, 0));
                }
                // The ItemUsed event still names the removed pack's id and item type.
                ApplyQuestEvent(account, new QuestEvent { EventId = operationId, Kind = "ItemUsed",
                    AvatarId = account.Avatar.Id, ContextId = account.Avatar.Zone,
                    OwnedGoodId = pack.Id, ItemTypeId = item.id });
                return rows.ToArray();
            });
        }
        /// <summary>
        /// Six fixed entries plus numbered variants _1 to _5 for two UK phone quests, so several
        /// dialog codes lead to the same quest.
        /// </summary>
        private static Dictionary<string, string> BuildObjectDialogQuests()
        {
            var quests = new Dictionary<string, string>(StringComparer.Ordinal) {
                { "CKY_Fra2_Phone_FR_01_01_init", "Phone_FR_01_01" },
                { "CKY_Fra2_Phone_FR_01_02_init", "Phone_FR_01_02_1" },
                { "CKY_Eng2_Phone_UK_01_01_init", "Phone_UK_01_01" },
                { "CKY_Eng2_Phone_UK_01_02_init", "Phone_UK_01_02" },
                { "CKY_Eng2_Cat_B1_init", "City_UK_02_01" },
                { "CKY_Eng2_Cat_C_init", "City_UK_02_03" }
            };
            for (int number = 1; number <= 5; number++)
            {
                quests.Add("CKY_Eng2_Phone_UK_01_03_init_" + number.ToString(CultureInfo.InvariantCulture), "Phone_UK_01_03");
                quests.Add("CKY_Eng2_Phone_UK_01_04_init_" + number.ToString(CultureInfo.InvariantCulture), "Phone_UK_01_04");
            }
            return quests;
        }
        /// <summary>
        /// Returns null for a null or unlisted dialog code.
        /// </summary>
        internal static string ObjectDialogQuest(string dialogCode)
        {
            string quest;
            if (dialogCode == null || !objectDialogQuests.TryGetValue(dialogCode, out quest)) return null;
            return quest;
        }
        /// <summary>
        /// True when any dialog code gives this quest.
        /// </summary>
        internal static bool ObjectDialogGives(string quest)
        {
            return quest != null && objectDialogQuests.ContainsValue(quest);
        }
        /// <summary>
        /// Keeps the text up to and including the underscore before "_init"; "CKY_Eng2_Cat_B1_init"
        /// gives "CKY_Eng2_Cat_B1_".
        /// </summary>
        private static string ObjectDialogFamily(string dialogCode)
        {
            return dialogCode.Substring(0, dialogCode.IndexOf("_init", StringComparison.Ordinal) + 1);
        }
        private void RequireAtObject(AccountRecord account, string dialogCode)
        {
            if (ObjectDialogQuest(dialogCode) == null)
                throw new ArgumentException("Nothing answers here.");
            // The CKY_Fra2_ prefix requires area France2, and every other listed code requires
            // England2.
            if (AvatarArea(account) != (dialogCode.StartsWith("CKY_Fra2_", StringComparison.Ordinal) ? "France2" : "England2"))
                throw new ArgumentException("Walk up to it first.");
        }
        /// <summary>
        /// Works only for a quest in progress (Status 2) whose step index is valid, looking at the
        /// unfinished objectives of the current step. In "ManualValidation" mode it returns the
        /// first manual objective; otherwise it returns the first state objective that starts with
        /// the family and that Quests accepts as clickable-object only.
        /// </summary>
        private Dictionary<string, object> ObjectStateObjective(Dictionary<string, object> definition, QuestProgress progress, string family, string wanted = null)
        {
            var steps = new List<Dictionary<string, object>>(QuestCatalog.Rows(QuestCatalog.Field(definition, "steps")));
            if (progress == null || progress.Status != 2 || progress.Step < 0 || progress.Step >= steps.Count)
                return null;
            foreach (Dictionary<string, object> objective in QuestCatalog.Rows(QuestCatalog.Field(steps[progress.Step], "objectives")))
            {
                long id = QuestCatalog.Number(objective, "id", 0L);
                if (progress.Objectives.Contains(id)) continue;
                Dictionary<string, object> validation = QuestCatalog.Map(QuestCatalog.Field(objective, "validation"));
                string type = QuestCatalog.Text(validation, "type");
                string state = QuestCatalog.Text(validation, "state");
                if (wanted == "ManualValidation")
                {
                    if (type == "ManualValidation") return objective;
                    continue;
                }
                if (type == "ReachEntitySpecificState" && state != null && state.StartsWith(family, StringComparison.Ordinal) &&
                    Quests.IsOriginalStateOnlyClickableObjective(QuestCatalog.Text(definition, "codeName"), id, type, state))
                    return objective;
            }
            return null;
        }
        /// <summary>
        /// True as soon as the ending field yields any row.
        /// </summary>
        private static bool HasEnding(Dictionary<string, object> definition)
        {
            foreach (Dictionary<string, object> row in QuestCatalog.Rows(QuestCatalog.Field(definition, "ending")))
                return true;
            return false;
        }
        /// <summary>
        /// Chooses the dialog's action from the quest state. With no progress or Status 4, the
        /// result is "accept" only if this dialog gives the quest, a redone quest is repeatable,
        /// and the quest is public and available. Status 3 gives "claim" only for the giving dialog
        /// when the quest has no ending. Otherwise a matching state objective gives "continue", and
        /// for the giving dialog a manual objective gives "confirm", both setting objectiveId; in
        /// every other case the result is null.
        /// </summary>
        private string ObjectDialogAction(AccountRecord account, string dialogCode, string code, out long objectiveId)
        {
            objectiveId = 0L;
            Dictionary<string, object> definition = Quests.Require(code);
            QuestProgress progress = ReadQuest(account, code);
            bool gives = ObjectDialogQuest(dialogCode) == code;
            if (progress == null || progress.Status == 4)
            {
                if (!gives || (progress != null && !QuestCatalog.Flag(definition, "repeatable")) ||
                    !PublicQuest(definition) || !QuestAvailable(account, definition))
                    return null;
                return "accept";
            }
            if (progress.Status == 3)
                return !gives || HasEnding(definition) ? null : "claim";
            Dictionary<string, object> objective = ObjectStateObjective(definition, progress, ObjectDialogFamily(dialogCode), null);
            if (objective != null)
            {
                objectiveId = QuestCatalog.Number(objective, "id", 0L);
                return "continue";
            }
            Dictionary<string, object> manual = gives ? ObjectStateObjective(definition, progress, null, "ManualValidation") : null;
            if (manual != null)
            {
                objectiveId = QuestCatalog.Number(manual, "id", 0L);
                return "confirm";
            }
            return null;
        }
    }
}
