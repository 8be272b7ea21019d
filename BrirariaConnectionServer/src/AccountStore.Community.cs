/*
 * Runs the community services behind three kinds, "postal", "club" and "bank", and checks team
 * match results against quest conditions. Reads go through GetCommunity, which holds the gate lock
 * and builds a view with CommunityView. Writes go through CommunityCommand, which parses the JSON
 * action and dispatches to PostalAction, ClubAction or BankAction inside InventoryTransaction,
 * then returns the page-one view. All three share database.Mail and database.Clubs. Letters, club
 * invitations and returned letters are all CommunityMail records, and their Kind, Status and
 * Invitation strings decide where each one appears. The static TeamStatistic, TeamSnapshotValid,
 * TeamMatchQuestRoute and TeamMatchQuestPassed methods check a quest's parameters and a match's
 * statistics snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace MideNix
{
    public sealed partial class AccountStore
    {
        /// <summary>
        /// Builds the view for one service and caller. Pages hold 20 rows and are limited to 1 to
        /// 1000; the club and bank views ignore the page number.
        /// </summary>
        private object CommunityView(AccountRecord account, string kind, int page)
        {
            EnsureCommunity();
            if (page < 1 || page > 1000) throw new ArgumentException("Invalid mailbox page.");
            // The inbox holds every non-deleted record whose current mailbox is the caller,
            // including letters returned to them. The sent list holds records the caller wrote and
            // has not hidden with hideSent.
            if (kind == "postal")
            {
                List<CommunityMail> inbox = new List<CommunityMail>();
                List<CommunityMail> sent = new List<CommunityMail>();
                int unread = 0;
                foreach (CommunityMail m in database.Mail)
                {
                    if (m.MailboxId == account.Avatar.Id && m.Status != "deleted")
                    {
                        inbox.Add(m);
                        if (m.ReadUtc == null) unread++;
                    }
                    if (m.SenderId == account.Avatar.Id && !m.SenderDeleted) sent.Add(m);
                }
                // NewMail appends records with rising ids, so reversing puts the newest first
                // before paging.
                inbox.Reverse();
                sent.Reverse();
                List<object> inboxRows = new List<object>();
                List<object> sentRows = new List<object>();
                // For page 2, start is 20 and rows 20 to 39 of each list are shown. hasMore is
                // true while the longer of the two lists has more than start + 20 entries, for
                // example 41 against 40.
                int start = (page - 1) * 20;
                for (int i = start; i < inbox.Count && i < start + 20; i++) inboxRows.Add(MailView(inbox[i], true));
                for (int i = start; i < sent.Count && i < start + 20; i++) sentRows.Add(MailView(sent[i], false));
                List<object> goods = new List<object>();
                // Only goods that are not bound, worn or equipped are offered as attachments,
                // matching the check SendMail makes.
                foreach (OwnedGood good in account.Inventory.Goods)
                    if (!good.Bound && !good.Worn && !good.Equipped) goods.Add(new { id = good.Id, typeId = good.ItemId, name = Items.DisplayName(good.ItemId) });
                PlayerClub home = MemberClub(account.Avatar.Id);
                return new { kind = kind, avatarName = account.Avatar.Name, myClubPresident = home != null && home.PresidentId == account.Avatar.Id, inbox = inboxRows.ToArray(), sent = sentRows.ToArray(), unread = unread, page = page, hasMore = start + 20 < Math.Max(inbox.Count, sent.Count), attachable = goods.ToArray(), silver = account.Inventory.Silver, gold = account.Inventory.Gold, postage = Items.Prices.MessageSilver };
            }
            if (kind == "bank")
                return new { kind = kind, silver = account.Inventory.Silver, gold = account.Inventory.Gold, silverPerGold = Items.Prices.SilverPerGold, page = 1 };
            if (kind != "club") throw new ArgumentException("Unknown community service.");
            PlayerClub c = MemberClub(account.Avatar.Id);
            {
                List<object> members = new List<object>();
                List<object> invites = new List<object>();
                List<object> clubs = new List<object>();
                if (c != null)
                {
                    // Members whose avatar SocialAvatar cannot resolve are left out of the member
                    // list.
                    foreach (int memberId in c.Members)
                    {
                        AccountRecord member = SocialAvatar(memberId);
                        if (member != null) members.Add(new { avatarId = memberId, name = member.Avatar.Name, role = memberId == c.PresidentId ? "president" : "member" });
                    }
                    foreach (CommunityMail invite in database.Mail)
                        if (invite.ClubId == c.Id && invite.Kind == "clubInvitation" && invite.Invitation == "pending")
                            invites.Add(new { id = invite.Id, name = invite.Recipient, avatarId = invite.RecipientId });
                }
                // The directory lists at most the first 100 clubs that are not disbanded, in
                // stored order.
                foreach (PlayerClub other in database.Clubs)
                {
                    if (!other.Disbanded && clubs.Count < 100)
                    {
                        clubs.Add(new { id = other.Id, name = other.Name, description = other.Description, count = other.Members.Count });
                    }
                }
                List<object> received = new List<object>();
                foreach (CommunityMail record in database.Mail)
                {
                    if (record.RecipientId == account.Avatar.Id && record.Kind == "clubInvitation" && record.Invitation == "pending" && record.Status != "deleted") received.Add(MailView(record, true));
                }
                // Outgoing pending invitations are shown only to the president; other members get
                // an empty array.
                return new { kind = kind, club = c == null ? null : new { id = c.Id, name = c.Name, description = c.Description, presidentId = c.PresidentId, members = members.ToArray(), invitations = account.Avatar.Id == c.PresidentId ? invites.ToArray() : new object[0] }, invitations = received.ToArray(), directory = clubs.ToArray(), avatarId = account.Avatar.Id, creationCost = Items.Prices.ClubCreationSilver, silver = account.Inventory.Silver };
            }
        }
        /// <summary>
        /// Takes the lock with the ref-flag form of Monitor.Enter, so it is released only if it was
        /// actually acquired, even when a check throws.
        /// </summary>
        public object GetCommunity(string ticket, string kind, string npc, int page = 1)
        {
            object result;
            bool locked = false;
            try
            {
                Monitor.Enter(gate, ref locked);
                AccountRecord account = RequirePlayer(ticket);
                RequireCommunityNpc(account, kind, npc);
                GetInventory(ticket);
                // Round-tripping through the serializer turns the anonymous view into plain
                // dictionaries and arrays, built while the lock is still held.
                result = json.DeserializeObject(json.Serialize(CommunityView(account, kind, page)));
            }
            finally
            {
                if (locked)
                    Monitor.Exit(gate);
            }
            return result;
        }
        /// <summary>
        /// Makes a letter in the recipient's mailbox and gives it the next mail id. It refuses if
        /// the recipient already holds 1000 non-deleted records; callers set Kind, ClubId and
        /// attachments afterwards.
        /// </summary>
        private CommunityMail NewMail(AccountRecord sender, AccountRecord recipient, string subject, string body)
        {
            int count = 0;
            foreach (CommunityMail m in database.Mail)
                if (m.MailboxId == recipient.Avatar.Id && m.Status != "deleted")
                    count++;
            if (count >= 1000)
                throw new ArgumentException("The recipient's mailbox is full.");
            CommunityMail mail = new CommunityMail { Id = database.NextMailId++, SenderId = sender.Avatar.Id, RecipientId = recipient.Avatar.Id, MailboxId = recipient.Avatar.Id, Sender = sender.Avatar.Name, Recipient = recipient.Avatar.Name, Subject = subject, Body = body, CreatedUtc = DateTime.UtcNow.ToString("o") };
            database.Mail.Add(mail);
            return mail;
        }
        /// <summary>
        /// Every validation runs before the first balance or inventory change, so a rejected letter
        /// leaves the sender unchanged. The debit happens once, and then one record per recipient
        /// is created.
        /// </summary>
        private void SendMail(AccountRecord sender, CommunityAction action)
        {
            string subject = CommunityText(action.Subject, 100, "Subject", true);
            string body = CommunityText(action.Body, 1600, "Letter", false);
            if (action.Silver < 0 || action.Gold < 0 || action.CodSilver < 0) throw new ArgumentException("Attached money must be nonnegative.");
            List<AccountRecord> recipients = new List<AccountRecord>();
            HashSet<int> seen = new HashSet<int>();
            // Club mail goes to every resolvable member except the president. Each member's name
            // is still passed through MailRecipient, but its return value is not used.
            if (action.Action == "clubMail")
            {
                PlayerClub club = MemberClub(sender.Avatar.Id);
                if (club == null || club.PresidentId != sender.Avatar.Id) throw new ArgumentException("Only the president can write to all club members.");
                foreach (int memberId in club.Members)
                {
                    AccountRecord member = SocialAvatar(memberId);
                    if (member != null && memberId != sender.Avatar.Id) { MailRecipient(sender, member.Avatar.Name); recipients.Add(member); }
                }
            }
            else
            {
                // Recipients is used when present, otherwise the single Recipient. The seen set
                // drops a name repeated under the same avatar id.
                foreach (string name in action.Recipients ?? new[] { action.Recipient })
                {
                    AccountRecord recipient = MailRecipient(sender, name);
                    if (seen.Add(recipient.Avatar.Id)) recipients.Add(recipient);
                }
            }
            if (recipients.Count < 1 || recipients.Count > TemporaryGroupMemberSafetyLimit) throw new ArgumentException("Choose between one and 32 recipients.");
            long[] goodIds = action.Goods ?? new long[0];
            if (goodIds.Length > 5 || new HashSet<long>(goodIds).Count != goodIds.Length) throw new ArgumentException("Choose up to five different items.");
            // Attachments, money and payment on delivery are allowed only for one recipient, so
            // every record in the loop below can share the same attachment list.
            if ((recipients.Count > 1 || action.Action == "clubMail") && (goodIds.Length > 0 || action.Silver > 0 || action.Gold > 0 || action.CodSilver > 0)) throw new ArgumentException("Group mail cannot contain items, money or payment on delivery.");
            // Payment on delivery means goods for silver: it needs at least one item and forbids
            // attaching silver or gold alongside it.
            if (action.CodSilver > 0 && (goodIds.Length == 0 || action.Silver > 0 || action.Gold > 0)) throw new ArgumentException("Payment on delivery requires items and cannot include money.");
            if (sender.Inventory.Silver < action.Silver || sender.Inventory.Gold < action.Gold) throw new ArgumentException("You do not have enough money to attach.");
            // Postage is charged per recipient out of the silver left after attachments. With
            // MessageSilver of 5 and 4 recipients, postage is 20, and a sender attaching no silver
            // needs at least 20.
            int postage = Items.Prices.MessageSilver * recipients.Count;
            if (sender.Inventory.Silver - action.Silver < postage) throw new ArgumentException("Sending a letter costs " + postage + " silver.");
            List<OwnedGood> attachments = new List<OwnedGood>();
            foreach (long goodId in goodIds)
            {
                OwnedGood good = RequireGood(sender, goodId);
                if (good.Bound || good.Worn || good.Equipped) throw new ArgumentException("Equipped or bound items cannot be mailed.");
                attachments.Add(good);
            }
            // The mailbox-full check is repeated here before any debit, because NewMail only
            // throws after the sender has already paid.
            foreach (AccountRecord recipient in recipients)
            {
                int count = 0;
                foreach (CommunityMail m in database.Mail) if (m.MailboxId == recipient.Avatar.Id && m.Status != "deleted") count++;
                if (count >= 1000) throw new ArgumentException("The recipient's mailbox is full.");
            }
            sender.Inventory.Silver -= action.Silver + postage;
            sender.Inventory.Gold -= action.Gold;
            // Attached goods are taken out of every loadout before they leave the inventory, and
            // RefreshGear then recomputes the sender's gear.
            foreach (OwnedGood good in attachments) { RemoveGoodFromLoadouts(sender, good.Id); sender.Inventory.Goods.Remove(good); }
            RefreshGear(sender);
            foreach (AccountRecord recipient in recipients)
            {
                CommunityMail mail = NewMail(sender, recipient, subject, body);
                mail.Silver = action.Silver;
                mail.Gold = action.Gold;
                mail.CodSilver = action.CodSilver;
                mail.Goods = attachments;
            }
        }
        /// <summary>
        /// Dispatches postal actions. Everything except sending and hiding a sent letter first
        /// fetches the record through RequireMail with true.
        /// </summary>
        private void PostalAction(AccountRecord account, CommunityAction action)
        {
            if (action.Action == "send" || action.Action == "clubMail") { SendMail(account, action); return; }
            if (action.Action == "hideSent") { RequireMail(account, action.RecordId, false).SenderDeleted = true; return; }
            CommunityMail mail = RequireMail(account, action.RecordId, true);
            // Keeps the first read time, so reading again does not move it.
            if (action.Action == "read") { mail.ReadUtc = mail.ReadUtc ?? DateTime.UtcNow.ToString("o"); return; }
            if (action.Action == "claim")
            {
                // A letter with nothing left to claim makes claim a silent no-op.
                if (!MailHasAssets(mail)) return;
                if (account.Inventory.Goods.Count + mail.Goods.Count > 1000) throw new ArgumentException("Your inventory is full.");
                // Payment on delivery is charged only once: CodPaid stays set after the claim. The
                // amount moves from the claimer to the sender, and checked arithmetic throws on
                // overflow instead of wrapping.
                if (!mail.CodPaid && mail.CodSilver > 0)
                {
                    AccountRecord sender = SocialAvatar(mail.SenderId);
                    if (sender == null) throw new ArgumentException("The sender is unavailable.");
                    EnsureInventory(sender);
                    if (account.Inventory.Silver < mail.CodSilver) throw new ArgumentException("You do not have enough silver to pay for this delivery.");
                    account.Inventory.Silver -= mail.CodSilver;
                    sender.Inventory.Silver = checked(sender.Inventory.Silver + mail.CodSilver);
                    mail.CodPaid = true;
                }
                account.Inventory.Silver = checked(account.Inventory.Silver + mail.Silver);
                account.Inventory.Gold = checked(account.Inventory.Gold + mail.Gold);
                account.Inventory.Goods.AddRange(mail.Goods);
                // Goods and money are cleared from the letter after moving, so a second claim
                // finds no assets. CodSilver is left as it was but is covered by CodPaid.
                mail.Goods = new List<OwnedGood>(); mail.Silver = 0; mail.Gold = 0;
                mail.ReadUtc = mail.ReadUtc ?? DateTime.UtcNow.ToString("o");
                return;
            }
            if (action.Action == "return")
            {
                // Only an active message from someone else can be returned. Because the status
                // becomes "returned", the same letter cannot be returned twice.
                if (mail.Kind != "message" || mail.Status != "active" || mail.SenderId == account.Avatar.Id) throw new ArgumentException("This letter cannot be returned.");
                if (SocialAvatar(mail.SenderId) == null) throw new ArgumentException("The sender is unavailable.");
                // Moving MailboxId hands the letter and its attachments back to the sender's inbox
                // as unread. Payment on delivery is cleared, so the sender claims their own goods
                // for free.
                mail.MailboxId = mail.SenderId; mail.Status = "returned"; mail.CodSilver = 0; mail.ReadUtc = null;
                return;
            }
            // Letters still holding assets cannot be deleted. Deleting a pending invitation counts
            // as declining it.
            if (action.Action == "delete") { if (MailHasAssets(mail)) throw new ArgumentException("Claim or return the attachments before deleting this letter."); if (mail.Kind == "clubInvitation" && mail.Invitation == "pending") mail.Invitation = "declined"; mail.Status = "deleted"; return; }
            if (action.Action == "acceptInvite" || action.Action == "declineInvite") { ClubInvitation(account, action, mail); return; }
            throw new ArgumentException("Unknown postal action.");
        }
        /// <summary>
        /// Handles a reply to a club invitation, whether it is reached from the postal or the club
        /// service.
        /// </summary>
        private void ClubInvitation(AccountRecord account, CommunityAction action, CommunityMail mail)
        {
            if (mail.Kind != "clubInvitation" || mail.RecipientId != account.Avatar.Id || mail.Invitation != "pending") throw new ArgumentException("This club invitation is no longer available.");
            if (action.Action == "declineInvite") { mail.Invitation = "declined"; return; }
            PlayerClub club = database.Clubs.Find(c => c.Id == mail.ClubId && !c.Disbanded);
            if (club == null) throw new ArgumentException("The club no longer exists.");
            // Membership checks run at accept time, not invite time, since the club may have
            // filled or the avatar may have joined another club since.
            if (MemberClub(account.Avatar.Id) != null) throw new ArgumentException("Leave your current club before joining another.");
            if (club.Members.Count >= TemporaryGroupMemberSafetyLimit) throw new ArgumentException("This club is full.");
            club.Members.Add(account.Avatar.Id);
            mail.Invitation = "accepted"; mail.ReadUtc = DateTime.UtcNow.ToString("o");
            // Joining one club cancels every other pending invitation to this avatar. The accepted
            // one is skipped because it is already marked "accepted".
            foreach (CommunityMail other in database.Mail) if (other.Kind == "clubInvitation" && other.RecipientId == account.Avatar.Id && other.Invitation == "pending") other.Invitation = "canceled";
        }
        /// <summary>
        /// Club names are 3 to 24 characters after CommunityText. They must be unique, ignoring
        /// case, among clubs that are not disbanded, excluding current so an edit can keep its own
        /// name.
        /// </summary>
        private string ClubName(string value, PlayerClub current)
        {
            string name = CommunityText(value, 24, "Club name", true);
            if (name.Length < 3) throw new ArgumentException("Use a club name of 3-24 characters.");
            foreach (PlayerClub club in database.Clubs) if (!club.Disbanded && !ReferenceEquals(club, current) && string.Equals(club.Name, name, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("That club name is already used.");
            return name;
        }
        private void ClubAction(AccountRecord account, CommunityAction action)
        {
            // The caller's current club is looked up once and used by every branch below. Only
            // create requires it to be null.
            PlayerClub club = MemberClub(account.Avatar.Id);
            if (action.Action == "acceptInvite" || action.Action == "declineInvite") { ClubInvitation(account, action, RequireMail(account, action.RecordId, true)); return; }
            if (action.Action == "create")
            {
                if (club != null) throw new ArgumentException("You already belong to a club.");
                string name = ClubName(action.Name, null);
                string description = CommunityText(action.Description, 500, "Description", false);
                int cost = Items.Prices.ClubCreationSilver;
                if (account.Inventory.Silver < cost) throw new ArgumentException("Creating a club costs " + cost.ToString(CultureInfo.InvariantCulture) + " silver.");
                account.Inventory.Silver -= cost;
                // The creator becomes president and sole member. The creation cost is paid before
                // the club exists.
                database.Clubs.Add(new PlayerClub { Id = database.NextClubId++, Name = name, Description = description, PresidentId = account.Avatar.Id, Members = new List<int> { account.Avatar.Id }, CreatedUtc = DateTime.UtcNow.ToString("o") });
                return;
            }
            if (club == null) throw new ArgumentException("Join or create a club first.");
            // A president must transfer or disband first, so a club never loses its president this
            // way.
            if (action.Action == "leave") { if (club.PresidentId == account.Avatar.Id) throw new ArgumentException("Pass the presidency or disband your club before leaving."); club.Members.Remove(account.Avatar.Id); return; }
            if (club.PresidentId != account.Avatar.Id) throw new ArgumentException("Only the president can manage the club.");
            if (action.Action == "edit") { club.Name = ClubName(action.Name, club); club.Description = CommunityText(action.Description, 500, "Description", false); return; }
            if (action.Action == "invite")
            {
                AccountRecord member = MailRecipient(account, action.Recipient);
                if (MemberClub(member.Avatar.Id) != null) throw new ArgumentException("That character already belongs to a club.");
                if (club.Members.Count >= TemporaryGroupMemberSafetyLimit) throw new ArgumentException("This club is full.");
                // At most one pending invitation per club and avatar; invitations from other clubs
                // are not counted.
                foreach (CommunityMail existing in database.Mail) if (existing.ClubId == club.Id && existing.RecipientId == member.Avatar.Id && existing.Invitation == "pending" && existing.Kind == "clubInvitation") throw new ArgumentException("That character already has an invitation.");
                CommunityMail invitation = NewMail(account, member, "Club invitation: " + club.Name, "You have been invited to join " + club.Name + ".");
                invitation.Kind = "clubInvitation"; invitation.ClubId = club.Id; return;
            }
            if (action.Action == "cancelInvite")
            {
                CommunityMail invitation = database.Mail.Find(m => m.Id == action.RecordId && m.ClubId == club.Id && m.Kind == "clubInvitation" && m.Invitation == "pending");
                if (invitation == null) throw new ArgumentException("That invitation is no longer available.");
                invitation.Invitation = "canceled"; return;
            }
            if (action.Action == "kick" || action.Action == "transfer")
            {
                // Both kick and transfer need a target who is in the club and is not the
                // president. Transfer leaves the old president as an ordinary member.
                if (action.TargetAvatarId == account.Avatar.Id || !club.Members.Contains(action.TargetAvatarId)) throw new ArgumentException("Choose another member of your club.");
                if (action.Action == "kick") club.Members.Remove(action.TargetAvatarId); else club.PresidentId = action.TargetAvatarId;
                return;
            }
            // Disbanding empties the club and cancels its pending invitations. Disbanded clubs are
            // skipped by name checks, the directory and invitation acceptance.
            if (action.Action == "disband") { club.Disbanded = true; club.Members.Clear(); foreach (CommunityMail invitation in database.Mail) if (invitation.ClubId == club.Id && invitation.Kind == "clubInvitation" && invitation.Invitation == "pending") invitation.Invitation = "canceled"; return; }
            throw new ArgumentException("Unknown club action.");
        }
        /// <summary>
        /// Exchanges silver for gold at SilverPerGold silver per gold, for 1 to 100000 gold.
        /// </summary>
        private void BankAction(AccountRecord account, CommunityAction action)
        {
            if (action.Action != "buyGold") throw new ArgumentException("Unknown bank action.");
            if (action.Gold < 1 || action.Gold > 100000) throw new ArgumentException("Choose how much gold to buy.");
            // The price is computed as a long so that large orders cannot overflow int. It is cast
            // back only after being compared with the balance.
            long silver = (long)action.Gold * Items.Prices.SilverPerGold;
            if (account.Inventory.Silver < silver) throw new ArgumentException("You do not have enough silver for that much gold.");
            // Written as a subtraction from int.MaxValue so the check itself cannot overflow;
            // action.Gold is at least 1 here.
            if (account.Inventory.Gold > int.MaxValue - action.Gold) throw new ArgumentException("The gold balance has reached its limit.");
            account.Inventory.Silver -= (int)silver;
            account.Inventory.Gold += action.Gold;
        }
        /// <summary>
        /// Caps the payload at 6000 characters before parsing, then runs the action under
        /// InventoryTransaction with the given operation id.
        /// </summary>
        public object CommunityCommand(string ticket, string kind, string npc, string payload, string operationId)
        {
            if (payload == null || payload.Length > 6000) throw new ArgumentException("Community action exceeds its limit.");
            CommunityAction action = json.Deserialize<CommunityAction>(payload);
            if (action == null) throw new ArgumentException("Choose a community action.");
            string token;
            // The key is the SHA-256 of the re-serialized kind, npc and action, written as 64
            // uppercase hex digits. Identical requests therefore always produce the same key.
            using (SHA256 digest = SHA256.Create()) token = BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(json.Serialize(new { kind = kind, npc = npc, action = action })))).Replace("-", "");
            return InventoryTransaction(ticket, operationId, "community:" + token, account =>
            {
                RequireCommunityNpc(account, kind, npc);
                EnsureCommunity();
                if (kind == "postal") PostalAction(account, action);
                else if (kind == "club") ClubAction(account, action);
                else if (kind == "bank") BankAction(account, action);
                else throw new ArgumentException("Unknown community service.");
                // The check for the npc and the dispatch run inside the transaction. Each command
                // answers with the first page of that service's view.
                return CommunityView(account, kind, 1);
            });
        }
        /// <summary>
        /// Checks one statistic from a match snapshot. It returns false for a sport other than
        /// football or basketball, and for negative, infinite or NaN values.
        /// </summary>
        internal static bool TeamStatistic(string sport, string key, double value)
        {
            if (!Finite(value) || value < 0) return false;
            bool soccer = sport == "football"; if (!soccer && sport != "basketball") return false;
            // Match time must be a whole number of milliseconds, more than 0 and at most 3600000.
            // It is checked before the general 1000000 cap, which it exceeds.
            if (key == "match_matchTimeInMs") return value > 0 && value <= 3600000 && value == Math.Floor(value);
            if (value > 1000000) return false;
            if (key == "match_isMatchWon" || key == "match_isOfficialMode") return value == 0 || value == 1;
            if (key == "match_opponentTeamAverageLevel") return value <= 100;
            if (key == "team_teamSize") return value >= 1 && value <= 11 && value == Math.Floor(value);
            // Goal keys are valid only for football and score keys only for basketball, so a
            // snapshot can't mix the two sports.
            if (key == "team_goalsScored" || key == "team_goalsConceded" || key == "team_nbMaxPlayerInAction") return soccer && value == Math.Floor(value);
            if (key == "team_teamScore" || key == "team_opponentTeamScore") return !soccer && value == Math.Floor(value);
            if (key == "player_goalInfoCount") return soccer && value <= 256 && value == Math.Floor(value);
            if (key == "player_minGoalDistance" || key == "player_maxGoalDistance") return soccer && value <= 10000;
            // Any other key must carry a player_ or squad_ prefix. Its remainder must be one of
            // the sport's counter names, meaning a value in that counter dictionary, not a key.
            string name;
            if (key.StartsWith("player_", StringComparison.Ordinal)) name = key.Substring(7);
            else if (key.StartsWith("squad_", StringComparison.Ordinal)) name = key.Substring(6);
            else return false;
            if (!(soccer ? soccerQuestCounters : basketQuestCounters).ContainsValue(name)) return false;
            if (name == "ballPossessionPercentage") return value <= 100;
            // Run distance and possession time may be fractional; every other counter must be a
            // whole number. For example, squad_runDistanceInMeters of 1523.5 is accepted if
            // runDistanceInMeters is a listed counter.
            return name == "runDistanceInMeters" || name == "possessionTimeInSecs" || value == Math.Floor(value);
        }
        /// <summary>
        /// Returns "football-match" or "basketball-match" when every quest parameter is known and
        /// well formed, otherwise null. TeamMatchQuestPassed relies on this before converting
        /// values.
        /// </summary>
        internal static string TeamMatchQuestRoute(Dictionary<string, object> parameters)
        {
            string type = QuestCatalog.Text(parameters, "type");
            bool soccer = type == "SoccerMatch"; if (!soccer && type != "BasketMatch") return null;
            Dictionary<string, string> counters = soccer ? soccerQuestCounters : basketQuestCounters;
            foreach (KeyValuePair<string, object> entry in parameters)
            {
                if (entry.Key == "type") continue;
                if (entry.Key == "requiredItems") { if (!RequiredItemsWellFormed(entry.Value)) return null; continue; }
                // maxTimeToScoreGoals is recognised only for football. For basketball it falls
                // through to the general check below and, unless it is a counter key, rejects the
                // quest.
                if (soccer && entry.Key == "maxTimeToScoreGoals") { double seconds; if (!TryFiniteNumber(entry.Value, out seconds) || seconds <= 0) return null; continue; }
                if (entry.Key == "isVictoryNeeded" || entry.Key == "isTeamMission" || entry.Key == "onlyInOfficialMode" || entry.Key == "onlyInFriendlyMode") { if (!(entry.Value is bool)) return null; continue; }
                bool expected = counters.ContainsKey(entry.Key) || entry.Key == "minScoreDifference" || entry.Key == "minNbPlayersPerTeam" || entry.Key == "minOpponentAverageLevel" || entry.Key == "timeLimitInSecs" || soccer && (entry.Key == "maxNbPlayersPerTeam" || entry.Key == "maxNbGoalsConceded" || entry.Key == "minNbMaxPlayerInAction" || entry.Key == "minScoringDistanceInMeters" || entry.Key == "maxScoringDistanceInMeters") || !soccer && entry.Key == "maxNbOpponentTeamScore";
                // Numeric parameters must lie between 0 and 1000000. minScoreDifference alone may
                // go down to -1000000, to allow a quest that accepts a narrow loss.
                double value; bool inRange = expected && TryFiniteNumber(entry.Value, out value) && value <= 1000000 && value >= (entry.Key == "minScoreDifference" ? -1000000 : 0);
                if (!inRange) return null;
            }
            return soccer ? "football-match" : "basketball-match";
        }
        /// <summary>
        /// True only when a valid quest and a clean outcome result agree. Each numeric parameter is
        /// a lower bound, or an upper bound when its name starts with "max".
        /// </summary>
        internal static bool TeamMatchQuestPassed(Dictionary<string, object> parameters, SportResultRecord result)
        {
            string route = TeamMatchQuestRoute(parameters);
            // Only plain outcome results with no mission and no opponent code are accepted, and
            // the result's sport must match the quest's route.
            if (route == null || result == null || result.Unit != "outcome" || result.Mission != null || result.OpponentCode != null || result.Sport != (route == "football-match" ? "football" : "basketball") || result.Statistics == null) return false;
            bool won = result.Outcome == "win" && result.Value == 1;
            // The value must match the outcome: 1 for a win, 0 for a loss, 0.5 for a draw. Any
            // other pairing fails.
            if (!won && (result.Outcome != "loss" || result.Value != 0) && (result.Outcome != "draw" || result.Value != 0.5)) return false;
            Dictionary<string, double> stats = result.Statistics;
            if (!TeamSnapshotValid(result.Sport, result.Outcome, stats)) return false;
            double matchWon, official, time, level, size;
            // Besides TeamSnapshotValid's checks, the official-mode statistic must agree with
            // result.Official.
            if (!stats.TryGetValue("match_isMatchWon", out matchWon) || matchWon != (won ? 1 : 0) || !stats.TryGetValue("match_isOfficialMode", out official) || official != (result.Official ? 1 : 0) || !stats.TryGetValue("match_matchTimeInMs", out time) || !stats.TryGetValue("match_opponentTeamAverageLevel", out level) || !stats.TryGetValue("team_teamSize", out size)) return false;
            bool soccer = result.Sport == "football"; bool mission = QuestCatalog.Flag(parameters, "isTeamMission"); double scored, conceded;
            if (!stats.TryGetValue(soccer ? "team_goalsScored" : "team_teamScore", out scored) || !stats.TryGetValue(soccer ? "team_goalsConceded" : "team_opponentTeamScore", out conceded)) return false;
            if (QuestCatalog.Flag(parameters, "isVictoryNeeded") && !won) return false;
            if (QuestCatalog.Flag(parameters, "onlyInOfficialMode") && !result.Official || QuestCatalog.Flag(parameters, "onlyInFriendlyMode") && result.Official) return false;
            foreach (KeyValuePair<string, object> entry in parameters)
            {
                if (entry.Key == "type" || entry.Value is bool || entry.Key == "requiredItems" || entry.Key == "maxTimeToScoreGoals") continue;
                double expected = Convert.ToDouble(entry.Value), value;
                // Score difference is scored minus conceded. For minScoreDifference 2, a 3 to 1
                // result gives 2 and passes, while 2 to 1 fails.
                if (entry.Key == "minScoreDifference") value = scored - conceded;
                else if (entry.Key == "minNbPlayersPerTeam" || entry.Key == "maxNbPlayersPerTeam") value = size;
                else if (entry.Key == "maxNbGoalsConceded" || entry.Key == "maxNbOpponentTeamScore") value = conceded;
                else if (entry.Key == "minOpponentAverageLevel") value = level;
                else if (entry.Key == "timeLimitInSecs") { if (!mission && time / 1000 > expected + 2) return false; continue; }
                else if (entry.Key == "minNbMaxPlayerInAction") { if (!stats.TryGetValue("team_nbMaxPlayerInAction", out value)) return false; }
                else if (entry.Key == "minScoringDistanceInMeters" || entry.Key == "maxScoringDistanceInMeters")
                {
                    // Scoring distances are skipped for team missions, and also when no goals were
                    // recorded, since the snapshot then carries no distances.
                    if (mission) continue; double count;
                    if (!stats.TryGetValue("player_goalInfoCount", out count)) return false;
                    if (count == 0) continue; if (!stats.TryGetValue(entry.Key == "minScoringDistanceInMeters" ? "player_minGoalDistance" : "player_maxGoalDistance", out value)) return false;
                }
                else { string counter; if (!(soccer ? soccerQuestCounters : basketQuestCounters).TryGetValue(entry.Key, out counter) || !stats.TryGetValue((mission ? "squad_" : "player_") + counter, out value)) return false; }
                if (entry.Key.StartsWith("max", StringComparison.Ordinal) ? value > expected : value < expected) return false;
            }
            return true;
        }
        /// <summary>
        /// Checks a whole snapshot: the number of entries is capped by PortalGamesPerActivity, and
        /// every entry must pass TeamStatistic for the sport.
        /// </summary>
        internal static bool TeamSnapshotValid(string sport, string outcome, Dictionary<string, double> stats)
        {
            if (stats == null || stats.Count > PortalGamesPerActivity) return false;
            foreach (KeyValuePair<string, double> item in stats) if (!TeamStatistic(sport, item.Key, item.Value)) return false;
            double infoCount, minimum, maximum;
            bool hasInfo = stats.TryGetValue("player_goalInfoCount", out infoCount), hasMinimum = stats.TryGetValue("player_minGoalDistance", out minimum), hasMaximum = stats.TryGetValue("player_maxGoalDistance", out maximum);
            // Goal distances must agree with the goal count. A count of 0 allows no distances, a
            // positive count needs both with minimum at most maximum, and with no count neither
            // distance may appear.
            if (hasInfo ? (infoCount == 0 ? hasMinimum || hasMaximum : !hasMinimum || !hasMaximum || minimum > maximum) : hasMinimum || hasMaximum) return false;
            double won, official, time, level, size, scored, conceded;
            // All core statistics must be present, and match_isMatchWon must be 1 only for a win,
            // so a draw carries 0.
            return stats.TryGetValue("match_isMatchWon", out won) && won == (outcome == "win" ? 1 : 0) && stats.TryGetValue("match_isOfficialMode", out official) && stats.TryGetValue("match_matchTimeInMs", out time) && stats.TryGetValue("match_opponentTeamAverageLevel", out level) && stats.TryGetValue("team_teamSize", out size) && stats.TryGetValue(sport == "football" ? "team_goalsScored" : "team_teamScore", out scored) && stats.TryGetValue(sport == "football" ? "team_goalsConceded" : "team_opponentTeamScore", out conceded);
        }
    }
}
