/*
 * Implements the friend, block and temporary-group operations of AccountStore, plus the path by
 * which a remote connection drives a native game session. Friend and block changes run inside
 * SocialTransaction and edit per-avatar id lists and the entries of database.SocialRequests. Group
 * operations take the gate lock and work on the temporaryGroups and temporaryGroupInvitations
 * dictionaries, which are kept apart from database; invitations are swept for expiry whenever they
 * are looked up. A remote connection first attaches with an owner string, can detach and later
 * resume under a new owner, and finally closes the session. Position updates are checked, written
 * to a per-ticket state file in BridgeDirectory, and answered with a fresh snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace MideNix {
    public sealed partial class AccountStore {
        public object AcceptFriend(string ticket, long requestId) {
            return SocialTransaction(delegate() {
                // The recipient side and the "accepted" status are passed in, and the branch below
                // returns an already-accepted request unchanged, so a repeated accept gives the
                // same answer without touching the lists again.
                var request = RequireFriendRequest(ticket, requestId, "recipient", "accepted");
                if (request.Status == "accepted") {
                    return new { requestId = request.Id, status = request.Status, friends = true };
                }
                var sender = SocialAvatar(request.SenderAvatarId);
                var recipient = SocialAvatar(request.RecipientAvatarId);
                if (sender == null || recipient == null) {
                    throw new ArgumentException("One character is no longer available.");
                }
                // A block in either direction stops the acceptance, even when only the sender has
                // blocked the recipient.
                if (HasId(sender.BlockedAvatarIds, recipient.Avatar.Id) || HasId(recipient.BlockedAvatarIds, sender.Avatar.Id)) {
                    throw new ArgumentException("The request cannot be accepted while either character is blocked.");
                }
                // Only the recipient's list gains an entry here, and an existing entry is left
                // alone, so the id never appears twice. The 256 limit is checked only when an
                // entry would actually be added.
                if (!HasId(recipient.FriendAvatarIds, sender.Avatar.Id)) {
                    if (recipient.FriendAvatarIds.Count >= 256) {
                        throw new ArgumentException("A friend-list limit has been reached.");
                    }
                    recipient.FriendAvatarIds.Add(sender.Avatar.Id);
                }
                request.Status = "accepted";
                return new { requestId = request.Id, status = request.Status, friends = true };
            });
        }

        public object DeclineFriend(string ticket, long requestId) {
            return SocialTransaction(delegate() {
                var request = RequireFriendRequest(ticket, requestId, "recipient", "declined");
                // Only a pending request changes. A request already declined passes the lookup as
                // a replay and returns its stored status.
                if (request.Status == "pending") request.Status = "declined";
                return new { requestId = request.Id, status = request.Status };
            });
        }

        public object CancelFriend(string ticket, long requestId) {
            return SocialTransaction(delegate() {
                var request = RequireFriendRequest(ticket, requestId, "sender", "canceled");
                // A replayed cancel skips this block. A real cancel also removes the recipient
                // from the sender's friend list if the sender's account still exists.
                if (request.Status == "pending") {
                    request.Status = "canceled";
                    var sender = SocialAvatar(request.SenderAvatarId);
                    if (sender != null) sender.FriendAvatarIds.Remove(request.RecipientAvatarId);
                }
                return new { requestId = request.Id, status = request.Status };
            });
        }

        public object RemoveFriend(string ticket, int avatarId) {
            return SocialTransaction(delegate() {
                var actor = RequireSocialAccount(ticket);
                var target = SocialAvatar(avatarId);
                // Rejects an unknown character and the caller themself before touching any list.
                if (target == null || target.Avatar.Id == actor.Avatar.Id) throw new ArgumentException("Choose another existing character.");
                // Only the actor's own list is edited; the target's list keeps any entry for the
                // actor.
                bool removed = actor.FriendAvatarIds.Remove(avatarId);
                if (!removed) throw new ArgumentException("That character is not on your friend list.");
                // Any pending request between the pair, in either direction, is canceled so it
                // cannot be accepted after the removal.
                foreach (var request in database.SocialRequests) {
                    if (request.Status == "pending" && ((request.SenderAvatarId == actor.Avatar.Id && request.RecipientAvatarId == avatarId) || (request.SenderAvatarId == avatarId && request.RecipientAvatarId == actor.Avatar.Id))) {
                        request.Status = "canceled";
                    }
                }
                return new { avatarId = avatarId, removed = true };
            });
        }

        public object BlockCharacter(string ticket, int avatarId) {
            return SocialTransaction(delegate() {
                var actor = RequireSocialAccount(ticket);
                var target = SocialAvatar(avatarId);
                if (target == null || target.Avatar.Id == actor.Avatar.Id) throw new ArgumentException("Choose another existing character.");
                // Blocking an already blocked character skips both the add and the 256 check, but
                // the friend and request cleanup below still runs.
                if (!HasId(actor.BlockedAvatarIds, avatarId)) {
                    if (actor.BlockedAvatarIds.Count >= 256) throw new ArgumentException("Your blocked-character limit has been reached.");
                    actor.BlockedAvatarIds.Add(avatarId);
                }
                // Friendship is removed on both sides, unlike RemoveFriend, which only edits the
                // actor's list.
                actor.FriendAvatarIds.Remove(avatarId);
                target.FriendAvatarIds.Remove(actor.Avatar.Id);
                foreach (var request in database.SocialRequests) {
                    if (request.Status == "pending" && ((request.SenderAvatarId == actor.Avatar.Id && request.RecipientAvatarId == avatarId) || (request.SenderAvatarId == avatarId && request.RecipientAvatarId == actor.Avatar.Id))) {
                        request.Status = "canceled";
                    }
                }
                return new { avatarId = avatarId, blocked = true };
            });
        }

        public object UnblockCharacter(string ticket, int avatarId) {
            return SocialTransaction(delegate() {
                var actor = RequireSocialAccount(ticket);
                // Unblocking never throws for a character that was not blocked; changed reports
                // whether an entry was actually removed.
                bool removed = actor.BlockedAvatarIds.Remove(avatarId);
                return new { avatarId = avatarId, blocked = false, changed = removed };
            });
        }

        /// <summary>
        /// Gate for every group action. The caller's session must be native and not Sport, must be
        /// active, and must have had a world update within the last 10 seconds, and the avatar's
        /// zone must be a known city location. For example, a session last updated 12 seconds ago
        /// is rejected even while it is still logged in.
        /// </summary>
        private LocalSession RequireGroupSession(string ticket) {
            var session = GetSession(ticket);
            if (session == null) throw new UnauthorizedAccessException("Please log in again.");
            if (!session.Native || session.Sport) throw new UnauthorizedAccessException("Open the city client before using temporary groups.");
            var account = database.Accounts.Find(delegate(AccountRecord item) { return item.Id == session.AccountId; });
            if (account == null || account.Avatar == null || !session.Active || (DateTime.UtcNow - session.LastWorldUpdateUtc).TotalSeconds > 10 || CityLocations.Find(account.Avatar.Zone) == null) {
                throw new ArgumentException("Temporary groups are available after your character has entered a city.");
            }
            return session;
        }

        /// <summary>
        /// Linear scan that returns the first group listing the avatar. Create, invite and accept
        /// all refuse an avatar that is already in a group, which keeps each avatar in at most one
        /// group.
        /// </summary>
        private TemporaryGroupRecord FindGroupForAvatar(int avatarId) {
            foreach (var group in temporaryGroups.Values) if (group.MemberAvatarIds.Contains(avatarId)) return group;
            return null;
        }

        private TemporaryGroupRecord FindGroup(string id) {
            TemporaryGroupRecord group;
            // A null id returns null instead of reaching TryGetValue, which would throw on a null
            // key.
            return id != null && temporaryGroups.TryGetValue(id, out group) ? group : null;
        }

        /// <summary>
        /// Two-stage cleanup. A pending invitation past ExpiresUtc becomes "expired", and any
        /// non-pending invitation is deleted once 10 minutes have passed since its creation. For
        /// example, an invitation declined 2 minutes after it was sent stays readable as "declined"
        /// for another 8 minutes, then disappears. Removal is collected first because the
        /// dictionary cannot change while it is being enumerated.
        /// </summary>
        private void SweepGroupInvitations() {
            var now = DateTime.UtcNow;
            var remove = new List<long>();
            foreach (var invitation in temporaryGroupInvitations.Values) {
                if (invitation.Status == "pending" && invitation.ExpiresUtc <= now) invitation.Status = "expired";
                if (invitation.Status != "pending" && invitation.CreatedUtc.AddMinutes(10) <= now) remove.Add(invitation.Id);
            }
            foreach (var id in remove) temporaryGroupInvitations.Remove(id);
        }

        /// <summary>
        /// Combines the session gate with a leadership check. Ordinary members get
        /// UnauthorizedAccessException, and avatars without a group get ArgumentException.
        /// </summary>
        private TemporaryGroupRecord RequireGroupLeader(string ticket) {
            var session = RequireGroupSession(ticket);
            var actor = database.Accounts.Find(delegate(AccountRecord item) { return item.Id == session.AccountId; });
            var group = FindGroupForAvatar(actor.Avatar.Id);
            if (group == null) throw new ArgumentException("You are not in a temporary group.");
            if (group.LeaderAvatarId != actor.Avatar.Id) throw new UnauthorizedAccessException("Only the temporary-group leader can perform that action.");
            return group;
        }

        /// <summary>
        /// Members whose account can no longer be resolved are silently left out of the view.
        /// Member order follows MemberAvatarIds, so the leader is listed first after a transfer.
        /// </summary>
        private object GroupView(TemporaryGroupRecord group) {
            if (group == null) return null;
            var members = new List<object>();
            foreach (var memberId in group.MemberAvatarIds) {
                var account = SocialAvatar(memberId);
                if (account != null && account.Avatar != null) {
                    members.Add(new { avatarId = memberId, name = account.Avatar.Name, leader = memberId == group.LeaderAvatarId, online = SocialOnline(memberId), gender = account.Avatar.Gender, faction = account.Avatar.Faction, level = ActivityLevel(account, "Identity") });
                }
            }
            return new { id = group.Id, leaderAvatarId = group.LeaderAvatarId, createdUtc = group.CreatedUtc, members = members.ToArray() };
        }

        /// <summary>
        /// Sweeps first so that expired invitations are never listed. Invitations whose sender or
        /// group has gone away are skipped instead of reported.
        /// </summary>
        private object[] GroupInvitations(int avatarId) {
            SweepGroupInvitations();
            var values = new List<object>();
            foreach (var invitation in temporaryGroupInvitations.Values) {
                if (invitation.RecipientAvatarId != avatarId || invitation.Status != "pending") continue;
                var sender = SocialAvatar(invitation.SenderAvatarId);
                var group = FindGroup(invitation.GroupId);
                if (sender != null && group != null) values.Add(new { requestId = invitation.Id, groupId = invitation.GroupId, senderAvatarId = invitation.SenderAvatarId, sender = sender.Avatar.Name, leaderAvatarId = group.LeaderAvatarId, createdUtc = invitation.CreatedUtc, expiresUtc = invitation.ExpiresUtc });
            }
            return values.ToArray();
        }

        public object CreateTemporaryGroup(string ticket) {
            lock (gate) {
                var session = RequireGroupSession(ticket);
                var actor = database.Accounts.Find(delegate(AccountRecord item) { return item.Id == session.AccountId; });
                if (FindGroupForAvatar(actor.Avatar.Id) != null) throw new ArgumentException("You are already in a temporary group.");
                // Ids come from a running counter: if nextTemporaryGroupId is 7, the group is
                // "tg-7" and the counter moves to 8.
                string id = "tg-" + (nextTemporaryGroupId++).ToString(CultureInfo.InvariantCulture);
                var group = new TemporaryGroupRecord { Id = id, LeaderAvatarId = actor.Avatar.Id, CreatedUtc = DateTime.UtcNow };
                group.MemberAvatarIds.Add(actor.Avatar.Id);
                temporaryGroups.Add(id, group);
                // Starting a group drops any entry for this avatar from temporaryGroupEnds.
                temporaryGroupEnds.Remove(actor.Avatar.Id);
                return GroupView(group);
            }
        }

        public object InviteTemporaryGroupMember(string ticket, string characterName) {
            // The length limit applies to the trimmed name, so "  Name  " counts as 4 characters.
            if (string.IsNullOrWhiteSpace(characterName) || characterName.Trim().Length > 24) throw new ArgumentException("Choose a character by name.");
            characterName = characterName.Trim();
            lock (gate) {
                SweepGroupInvitations();
                // Leadership is checked first; the session is then fetched again only to resolve
                // the acting account.
                var group = RequireGroupLeader(ticket);
                var sessionForActor = RequireGroupSession(ticket);
                var actor = database.Accounts.Find(delegate(AccountRecord item) { return item.Id == sessionForActor.AccountId; });
                var target = database.Accounts.Find(delegate(AccountRecord item) { return item.Avatar != null && string.Equals(item.Avatar.Name, characterName, StringComparison.OrdinalIgnoreCase); });
                if (target == null) throw new ArgumentException("That character could not be found.");
                if (target.Avatar.Id == actor.Avatar.Id) throw new ArgumentException("You cannot invite yourself to your group.");
                LocalSession targetSession = null;
                // The target must pass the same tests that RequireGroupSession applies to the
                // caller: a native, non-Sport, active session updated within 10 seconds, with the
                // avatar in a city.
                foreach (var candidate in sessions.Values) {
                    if (candidate.Native && !candidate.Sport && candidate.Active && candidate.AccountId == target.Id && (DateTime.UtcNow - candidate.LastWorldUpdateUtc).TotalSeconds <= 10 && CityLocations.Find(target.Avatar.Zone) != null) { targetSession = candidate; break; }
                }
                if (targetSession == null) throw new ArgumentException("That character is offline or unavailable.");
                if (HasId(actor.BlockedAvatarIds, target.Avatar.Id) || HasId(target.BlockedAvatarIds, actor.Avatar.Id)) throw new ArgumentException("That character cannot be invited because one of you has blocked the other.");
                if (FindGroupForAvatar(target.Avatar.Id) != null) throw new ArgumentException("That character is already in a temporary group.");
                if (group.MemberAvatarIds.Count >= TemporaryGroupMemberSafetyLimit) throw new ArgumentException("This temporary group reached the local service member limit.");
                // An existing pending invitation from this group to the same character is returned
                // as is, so repeated invites never create duplicates or extend the expiry.
                foreach (var candidate in temporaryGroupInvitations.Values) {
                    if (candidate.Status == "pending" && candidate.GroupId == group.Id && candidate.RecipientAvatarId == target.Avatar.Id) {
                        return new { requestId = candidate.Id, groupId = candidate.GroupId, status = candidate.Status, recipientAvatarId = candidate.RecipientAvatarId, expiresUtc = candidate.ExpiresUtc };
                    }
                }
                var invitation = new TemporaryGroupInvitationRecord {
                    Id = nextTemporaryGroupInvitationId++,
                    GroupId = group.Id,
                    SenderAvatarId = actor.Avatar.Id,
                    RecipientAvatarId = target.Avatar.Id,
                    CreatedUtc = DateTime.UtcNow,
                    ExpiresUtc = DateTime.UtcNow.Add(TemporaryGroupInviteLifetime)
                };
                temporaryGroupInvitations.Add(invitation.Id, invitation);
                return new { requestId = invitation.Id, groupId = invitation.GroupId, status = invitation.Status, recipientAvatarId = invitation.RecipientAvatarId, expiresUtc = invitation.ExpiresUtc };
            }
        }

        /// <summary>
        /// Shared lookup for invitation replies. side selects whether the caller must be the
        /// recipient or the sender. replayStatus lets an invitation that already reached that
        /// status pass, so a repeated reply returns the same answer. For example, declining an
        /// already declined invitation succeeds, but accepting it fails. The sweep runs first, so
        /// expired invitations fail the status check, and ones older than 10 minutes are no longer
        /// found.
        /// </summary>
        private TemporaryGroupInvitationRecord RequireGroupInvitation(string ticket, long requestId, string side, string replayStatus = null) {
            SweepGroupInvitations();
            var session = RequireGroupSession(ticket);
            var actor = database.Accounts.Find(delegate(AccountRecord item) { return item.Id == session.AccountId; });
            TemporaryGroupInvitationRecord invitation;
            if (!temporaryGroupInvitations.TryGetValue(requestId, out invitation)) throw new ArgumentException("That group invitation is no longer available.");
            bool allowed = side == "recipient" ? (invitation.RecipientAvatarId == actor.Avatar.Id) : (invitation.SenderAvatarId == actor.Avatar.Id);
            if (!allowed) throw new UnauthorizedAccessException("That group invitation belongs to another character.");
            if (invitation.Status != "pending" && invitation.Status != replayStatus) throw new ArgumentException("That group invitation is no longer pending.");
            return invitation;
        }

        public object AcceptTemporaryGroupInvitation(string ticket, long requestId) {
            lock (gate) {
                var invitation = RequireGroupInvitation(ticket, requestId, "recipient", "accepted");
                // On a replay the group may have ended since, in which case the returned group
                // view is null.
                if (invitation.Status == "accepted") return new { requestId = invitation.Id, status = invitation.Status, group = GroupView(FindGroup(invitation.GroupId)) };
                var group = FindGroup(invitation.GroupId);
                if (group == null) throw new ArgumentException("That temporary group has ended.");
                var session = RequireGroupSession(ticket);
                var actor = database.Accounts.Find(delegate(AccountRecord item) { return item.Id == session.AccountId; });
                // These checks run only for a fresh acceptance: the caller must not have joined
                // another group in the meantime, and the group must still have room.
                if (FindGroupForAvatar(actor.Avatar.Id) != null) throw new ArgumentException("You are already in a temporary group.");
                if (group.MemberAvatarIds.Count >= TemporaryGroupMemberSafetyLimit) throw new ArgumentException("This temporary group reached the local service member limit.");
                if (!group.MemberAvatarIds.Contains(actor.Avatar.Id)) group.MemberAvatarIds.Add(actor.Avatar.Id);
                invitation.Status = "accepted";
                temporaryGroupEnds.Remove(actor.Avatar.Id);
                // Once the caller has joined, every other pending invitation addressed to them is
                // canceled, because they can be in only one group.
                foreach (var value in temporaryGroupInvitations.Values) if (value.Id != invitation.Id && value.Status == "pending" && value.RecipientAvatarId == actor.Avatar.Id) value.Status = "canceled";
                return new { requestId = invitation.Id, status = invitation.Status, group = GroupView(group) };
            }
        }

        public object DeclineTemporaryGroupInvitation(string ticket, long requestId) {
            lock (gate) {
                var invitation = RequireGroupInvitation(ticket, requestId, "recipient", "declined");
                if (invitation.Status == "pending") invitation.Status = "declined";
                return new { requestId = invitation.Id, status = invitation.Status };
            }
        }

        public object CancelTemporaryGroupInvitation(string ticket, long requestId) {
            lock (gate) {
                var invitation = RequireGroupInvitation(ticket, requestId, "sender", "canceled");
                var group = FindGroup(invitation.GroupId);
                // The sender must still belong to the invitation's group, so a member who left or
                // was kicked can no longer cancel invitations they sent.
                if (group == null || !group.MemberAvatarIds.Contains(invitation.SenderAvatarId)) throw new UnauthorizedAccessException("Only a current group member can cancel this invitation.");
                if (invitation.Status == "pending") invitation.Status = "canceled";
                return new { requestId = invitation.Id, status = invitation.Status };
            }
        }

        public object TransferTemporaryGroupLeadership(string ticket, int newLeaderAvatarId) {
            lock (gate) {
                var group = RequireGroupLeader(ticket);
                // Transferring to oneself passes this check and only repositions the leader at the
                // front.
                if (!group.MemberAvatarIds.Contains(newLeaderAvatarId)) throw new ArgumentException("Leadership can only be transferred to a current member.");
                group.LeaderAvatarId = newLeaderAvatarId;
                // Moving the new leader to index 0 matters because LeaveTemporaryGroup promotes
                // MemberAvatarIds[0] when a leader leaves.
                group.MemberAvatarIds.Remove(newLeaderAvatarId);
                group.MemberAvatarIds.Insert(0, newLeaderAvatarId);
                return GroupView(group);
            }
        }

        public object KickTemporaryGroupMember(string ticket, int avatarId) {
            lock (gate) {
                var group = RequireGroupLeader(ticket);
                // The leader cannot be kicked, which keeps every group with a leader while it has
                // members.
                if (avatarId == group.LeaderAvatarId) throw new ArgumentException("Transfer leadership before removing yourself.");
                if (!group.MemberAvatarIds.Remove(avatarId)) throw new ArgumentException("That character is not in your temporary group.");
                // Pending invitations in this group that the kicked member sent or received are
                // canceled. Invitations from other groups are untouched.
                foreach (var invitation in temporaryGroupInvitations.Values) if (invitation.Status == "pending" && invitation.GroupId == group.Id && (invitation.SenderAvatarId == avatarId || invitation.RecipientAvatarId == avatarId)) invitation.Status = "canceled";
                if (group.MemberAvatarIds.Count == 0) temporaryGroups.Remove(group.Id);
                NoteGroupEnd(avatarId, group.Id, "kicked");
                // The view is built from a fresh lookup, so it reflects whether the group still
                // exists.
                return new { avatarId = avatarId, removed = true, group = GroupView(FindGroup(group.Id)) };
            }
        }

        public object LeaveTemporaryGroup(string ticket) {
            lock (gate) {
                var session = RequireGroupSession(ticket);
                var actor = database.Accounts.Find(delegate(AccountRecord item) { return item.Id == session.AccountId; });
                var group = FindGroupForAvatar(actor.Avatar.Id);
                if (group == null) throw new ArgumentException("You are not in a temporary group.");
                bool leader = group.LeaderAvatarId == actor.Avatar.Id;
                group.MemberAvatarIds.Remove(actor.Avatar.Id);
                // The last member leaving ends the group. Otherwise a departing leader is replaced
                // by the member now at the front of the list, usually the earliest remaining
                // joiner.
                if (group.MemberAvatarIds.Count == 0) temporaryGroups.Remove(group.Id);
                else if (leader) group.LeaderAvatarId = group.MemberAvatarIds[0];
                // If the group ended, every pending invitation for it is canceled. Otherwise only
                // the invitations the leaver had sent are canceled.
                foreach (var invitation in temporaryGroupInvitations.Values) if (invitation.Status == "pending" && invitation.GroupId == group.Id && (group.MemberAvatarIds.Count == 0 || invitation.SenderAvatarId == actor.Avatar.Id)) invitation.Status = "canceled";
                NoteGroupEnd(actor.Avatar.Id, group.Id, "left");
                // group is null in the response when the leaver was the last member.
                return new { left = true, group = GroupView(FindGroup(group.Id)) };
            }
        }

        public object DisbandTemporaryGroup(string ticket) {
            lock (gate) {
                var group = RequireGroupLeader(ticket);
                string id = group.Id;
                // The group is removed from the dictionary before the end notes are written, but
                // its member list is still read from the local reference.
                temporaryGroups.Remove(id);
                foreach (int memberId in group.MemberAvatarIds) NoteGroupEnd(memberId, id, "disbanded");
                foreach (var invitation in temporaryGroupInvitations.Values) if (invitation.Status == "pending" && invitation.GroupId == id) invitation.Status = "canceled";
                return new { disbanded = true, groupId = id };
            }
        }

        private bool IsTemporaryGroupMember(int avatarId, string groupId = null) {
            var group = FindGroupForAvatar(avatarId);
            return group != null && (groupId == null || group.Id == groupId);
        }

        private string GroupChatId(int avatarId) {
            var group = FindGroupForAvatar(avatarId);
            // Returns the group id as the chat key, or null when the avatar is in no group.
            return group == null ? null : group.Id;
        }

        public void AttachRemoteNativeSession(string ticket, string owner) {
            lock (gate) {
                var session = RequireNativeTransport(ticket);
                // An empty owner or a session that is already remote-managed is refused, so at
                // most one connection holds a session at a time.
                if (String.IsNullOrEmpty(owner) || session.RemoteManaged)
                    throw new RemoteSessionException("SessionBusy", "The game session is already attached.");
                session.RemoteManaged = true;
                session.RemoteOwner = owner;
                // MinValue clears any resume deadline left from an earlier detach.
                session.RemoteResumeUntilUtc = DateTime.MinValue;
            }
        }

        public void RequireRemoteNativeOwner(string ticket, string owner) {
            lock (gate) {
                var session = RequireNativeTransport(ticket);
                // Used on every owner-scoped call. An empty owner never matches, even against a
                // session whose RemoteOwner is also empty.
                if (!session.RemoteManaged || session.RemoteOwner != owner || String.IsNullOrEmpty(owner)) throw new RemoteSessionException("SessionOwner", "This connection does not own the game session.");
            }
        }

        public object ResumeRemoteNativeSession(string ticket, string owner) {
            lock (gate) {
                var session = GetSession(ticket);
                // Resume works only for a session that was attached before and then detached.
                // Detach clears RemoteOwner but leaves RemoteManaged set.
                if (session == null || !session.Native || !session.RemoteManaged) throw new RemoteSessionException("SessionExpired", "The game session expired. Please log in again.");
                if (session.RemoteOwner != null) throw new RemoteSessionException("SessionBusy", "The previous connection is still closing.");
                if (String.IsNullOrEmpty(owner)) throw new ArgumentException("A connection owner is required.");
                // The snapshot is taken before the new owner is recorded, so if it throws, the
                // session stays unowned and can be resumed again.
                object snapshot = GetTransportSnapshot(ticket);
                session.RemoteOwner = owner;
                session.RemoteResumeUntilUtc = DateTime.MinValue;
                return snapshot;
            }
        }

        public void DetachRemoteNativeSession(string ticket, string owner) {
            lock (gate) {
                var session = GetSession(ticket);
                // A stale or foreign owner detaching is ignored silently instead of throwing.
                if (session == null || !session.RemoteManaged || session.RemoteOwner != owner) return;
                // The try/finally releases ownership and sets a 60-second resume deadline even
                // when polling or saving throws, so a new connection is never stuck behind a
                // failed detach.
                try {
                    PollWorldBridge(true);
                    Save();
                } finally {
                    session.RemoteOwner = null;
                    session.RemoteResumeUntilUtc = DateTime.UtcNow.AddSeconds(60);
                }
            }
        }

        public void CloseRemoteNativeSession(string ticket, string owner) {
            lock (gate) {
                // The nested lock on gate in RequireRemoteNativeOwner is allowed because C# locks
                // are re-entrant on the same thread.
                RequireRemoteNativeOwner(ticket, owner);
                EndNativeSession(ticket);
            }
        }

        /// <summary>
        /// Unlike RequireGroupSession, this checks only that the session exists and is native. The
        /// city, activity and freshness rules do not apply.
        /// </summary>
        private LocalSession RequireNativeTransport(string ticket) {
            var session = GetSession(ticket);
            if (session == null || !session.Native) throw new UnauthorizedAccessException("A native game session is required.");
            return session;
        }

        public object GetTransportSnapshot(string ticket) {
            lock (gate) {
                var session = RequireNativeTransport(ticket);
                // The bridge is polled before the world file is read, so the snapshot reflects the
                // latest bridge state. A missing "<ticket>-world.lua" makes File.ReadAllText
                // throw.
                PollWorldBridge(true);
                var account = database.Accounts.Find(delegate(AccountRecord value) { return value.Id == session.AccountId; });
                // Without an avatar the profile is the Lua text "return nil", so the client always
                // receives a chunk that returns something.
                string initialState = account.Avatar == null ? "return nil\n" : "return " + LuaAvatar(account.Avatar, null, false) + "\n";
                return new {profile = initialState, world = File.ReadAllText(Path.Combine(BridgeDirectory, session.Ticket + "-world.lua")), options = RemoteOptionsText(session), launch = RemoteLaunchFor(session)};
            }
        }

        /// <summary>
        /// Accepts only a dictionary of at most 7 entries whose keys come from the allowed list and
        /// whose values are all bool. For example, {"forward": true, "running": "yes"} fails
        /// because "yes" is a string.
        /// </summary>
        private static bool ValidMovement(object value) {
            var movement = value as Dictionary<string, object>;
            if (movement == null || movement.Count > 7) return false;
            string[] allowed = new string[] {"left", "forward", "right", "backward", "strafeLeft", "strafeRight", "running"};
            foreach (var field in movement) if (!(field.Value is bool) || Array.IndexOf(allowed, field.Key) < 0) return false;
            return true;
        }

        public object PutTransportState(string ticket, Dictionary<string, object> state) {
            if (state == null) throw new ArgumentException("A complete position is required.");
            // The size limit is measured on the serialized JSON, so nested values such as Movement
            // count toward the 4096 characters.
            string text = json.Serialize(state);
            if (text.Length > 4096) throw new ArgumentException("Position update exceeds its limit.");
            string[] required = new string[] {"X", "Y", "Z", "AngleX", "AngleY", "AngleZ", "Zone"};
            // All seven position keys must be present even though extra keys are checked later.
            foreach (string field in required) if (!state.ContainsKey(field)) throw new ArgumentException("A complete position is required.");

            var position = json.Deserialize<AvatarRecord>(text);
            // The parsed position must lie in a known city zone and pass ValidPosition.
            // OutdoorReturn is checked only when the key was actually sent.
            if (position == null || CityLocations.Find(position.Zone) == null || !ValidPosition(CityPosition.From(position)) || (state.ContainsKey("OutdoorReturn") && !ValidPosition(position.OutdoorReturn))) throw new ArgumentException("Invalid city position.");
            // Whitelist check: besides the position keys, only OutdoorReturn, TourEnabled,
            // TravelCompletedId and TravelError pass without value checks. Movement and Emote pass
            // only with valid values, and any other key rejects the whole update.
            foreach (var field in state.Keys) {
                if (Array.IndexOf(required, field) >= 0 || field == "OutdoorReturn" || field == "TourEnabled" || field == "TravelCompletedId" || field == "TravelError") continue;
                if (field == "Movement" && ValidMovement(state[field])) continue;
                if (field == "Emote" && ValidEmote(state[field])) continue;
                throw new ArgumentException("Unsupported position field.");
            }

            // All validation happens before the lock is taken. Only the file write, the bridge
            // poll and the snapshot run under gate.
            lock (gate) {
                var session = RequireNativeTransport(ticket);
                // The state file is named after the session's own ticket, so each session writes
                // its own file.
                AtomicText(Path.Combine(BridgeDirectory, session.Ticket + "-state.json"), text);
                // The state file is given the current UTC time as its write time before the bridge
                // is polled.
                File.SetLastWriteTimeUtc(Path.Combine(BridgeDirectory, session.Ticket + "-state.json"), DateTime.UtcNow);
                PollWorldBridge(true);
                return GetTransportSnapshot(ticket);
            }
        }
    }
}
