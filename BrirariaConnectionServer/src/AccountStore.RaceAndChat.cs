/*
 * Builds per-player match-room snapshots, accepts ordered match-input and chat batches, and
 * manages friend requests, all under the shared gate lock that guards sessions, rooms and the
 * account database. Race and chat input arrives either through the public Apply methods or through
 * JSON files in BridgeDirectory named by session ticket. Both paths use per-session counters plus
 * content fingerprints, so a retried batch is replayed rather than applied twice. Accepted chat is
 * copied into each eligible session's inbox, and ChatSnapshot and RaceWorldSnapshot turn session
 * state into Lua table text. Social changes run inside SocialTransaction, which saves on success
 * and restores a serialized copy of the database on any exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;

namespace MideNix
{
    public sealed partial class AccountStore
    {
        /// <summary>
        /// Returns null when the session has no room id or the room no longer exists. A match
        /// member is listed only if it still holds a seat in the room and its account has an
        /// avatar; anyone else is skipped without error.
        /// </summary>
        private RaceRoomSnapshot RaceSnapshot(LocalSession session)
        {
            RaceRoom room;
            if (session.RaceRoomId == null || !raceRooms.TryGetValue(session.RaceRoomId, out room)) return null;
            MatchRelay match = room.Match; List<RaceMemberSnapshot> members = new List<RaceMemberSnapshot>(); DateTime now = DateTime.UtcNow;
            string activity = match.Sport.Activity;
            // One catalog-wide flag, copied unchanged into every member entry.
            bool techniqueGear = itemCatalog != null && itemCatalog.TechniqueBonuses != null && itemCatalog.TechniqueBonuses.UseCharacter;
            foreach (MatchMember member in match.Members)
            {
                RaceMember seat = room.Members.Find(value => value.AvatarId == member.Id); if (seat == null) continue;
                // other stays null when the seat has no ticket or the ticket has no live session,
                // and it is passed to RaceConnected in that state; connected also requires that
                // the member has not left.
                LocalSession other = null; if (seat.Ticket != null) sessions.TryGetValue(seat.Ticket, out other);
                AccountRecord account = database.Accounts.Find(value => value.Id == seat.AccountId); if (account == null || account.Avatar == null) continue;
                // The JSON round trip gives each snapshot its own AvatarRecord copy. When the
                // sport has no activity, sportLevel falls back to 1 and techniqueGain to 0.
                members.Add(new RaceMemberSnapshot { id = member.Id, place = member.Place, team = member.Team, name = account.Avatar.Name, connected = !member.Left && RaceConnected(other), ready = member.Ready, left = member.Left, late = member.Late, generalLevel = ActivityLevel(account, "Identity"), sportLevel = activity == null ? 1 : ActivityLevel(account, activity), techniqueGain = activity == null ? 0 : BuffGain(account, "TECH", activity, now), useCharacter = techniqueGear, worn = RaceWorn(account, activity), appearance = json.Deserialize<AvatarRecord>(json.Serialize(account.Avatar)) });
            }
            // Pending events are fetched only for the caller's own member, and Pending also
            // reports through resync whether the client must resynchronize. A caller without a
            // seat gets no events, resync false, ack 0 and a null inputAck.
            RaceMember own = room.Seat(session.Ticket); MatchMember ownMember = own == null ? null : match.Find(own.AvatarId); bool resync = false; List<MatchEvent> pending = ownMember == null ? new List<MatchEvent>() : match.Pending(ownMember.Id, out resync);
            // With no retained events, firstEventSequence is Sequence + 1 (Sequence 42 gives 43),
            // so a first value above latest tells the client the event window is empty.
            return new RaceRoomSnapshot { id = room.Id, sport = match.Sport.Name, activity = activity, options = match.Options, state = match.State, reason = match.Reason, hostAvatarId = match.Host, version = match.Version, maxPlayers = match.Sport.MaxMembers, starts = match.Starts, serverTime = RaceNow(), startTime = match.StartTime, avatars = members.ToArray(), computers = match.Computers.ToArray(), status = match.Status, results = match.Results.ToArray(), latestEventSequence = match.Sequence, firstEventSequence = match.Events.Count == 0 ? match.Sequence + 1L : match.Events[0].sequence, lastAcknowledgedSequence = ownMember == null ? 0L : ownMember.Ack, resyncRequired = resync, events = pending.ToArray(), inputAck = own == null ? null : own.InputReply };
        }
        public RaceRoomSnapshot GetRaceRoomSnapshot(string ticket)
        {
            lock (gate)
            {
                LocalSession session = RequireNativeTransport(ticket);
                // Rooms are brought up to date before the snapshot is built, inside the same lock.
                UpdateRaceRooms();
                return RaceSnapshot(session);
            }
        }
        private Dictionary<string, RaceWornItem> RaceWorn(AccountRecord account, string activity)
        {
            Dictionary<string, RaceWornItem> result = new Dictionary<string, RaceWornItem>(StringComparer.Ordinal);
            // Any missing catalog, activity, avatar or loadout yields an empty map, never null.
            if (itemCatalog == null || activity == null || account == null || account.Avatar == null || account.Inventory == null || account.Inventory.Loadouts == null) return result;
            Dictionary<string, long> equipped;
            if (!account.Inventory.Loadouts.TryGetValue(activity, out equipped) || equipped == null) return result;
            foreach (KeyValuePair<string, long> entry in equipped)
            {
                // Loadout keys are slot numbers stored as text. NumberStyles.None accepts plain
                // digits only, so "3" parses while " 3", "+3" and "-1" are skipped.
                int slot; if (!int.TryParse(entry.Key, NumberStyles.None, CultureInfo.InvariantCulture, out slot)) continue;
                // A slot that Require rejects for this gender throws ArgumentException, and only
                // that entry is skipped.
                OriginalSlot contract; try { contract = itemCatalog.EquipmentSlots.Require(slot, account.Avatar.Gender); } catch (ArgumentException) { continue; }
                // The slot must belong to the requested activity, and the loadout value is an
                // owned-good id, not an item type id.
                if (contract.Activity != activity) continue; OwnedGood good = account.Inventory.Goods.Find(value => value.Id == entry.Value);
                // Skips goods the account does not own, items this gender cannot equip, items
                // outside the slot's category, and anything in the "Trick" category.
                if (good == null || !itemCatalog.CanEquip(good.ItemId, account.Avatar.Gender) || !itemCatalog.FitsCategory(good.ItemId, contract.Category) || itemCatalog.Get(good.ItemId).data.category == "Trick") continue;
                Dictionary<string, int> bonuses = itemCatalog.Bonuses(good.ItemId);
                // Two slots with the same category leave only the later entry. The snapshot gets
                // its own bonus dictionary, and an empty one becomes null.
                result[contract.Category] = new RaceWornItem { typeId = good.ItemId, bonuses = bonuses.Count == 0 ? null : new Dictionary<string, int>(bonuses, StringComparer.Ordinal) };
            }
            return result;
        }
        private void PollRaceBridge(LocalSession session)
        {
            // The command file (at most 1024 bytes) is applied before the input file (at most
            // 16384 bytes). IO, argument and parse errors are swallowed, so a bad file is ignored
            // for this poll. The files are not removed here, so an unchanged input file is read
            // again and gets the cached reply for its counter.
            string commandPath = Path.Combine(BridgeDirectory, session.Ticket + "-race-send.json");
            try { if (File.Exists(commandPath) && new FileInfo(commandPath).Length <= 1024) ApplyRace(session, json.Deserialize<RaceCommand>(File.ReadAllText(commandPath))); }
            catch (IOException) { } catch (ArgumentException) { } catch (InvalidOperationException) { }
            string inputPath = Path.Combine(BridgeDirectory, session.Ticket + "-race-input.json");
            try { if (File.Exists(inputPath) && new FileInfo(inputPath).Length <= 16384) ApplyRaceInputBatch(session.Ticket, json.Deserialize<RaceInputBatch>(File.ReadAllText(inputPath))); }
            catch (IOException) { } catch (ArgumentException) { } catch (InvalidOperationException) { }
        }
        /// <summary>A stable canonical batch fingerprint for retry replay.</summary>
        private static string RaceInputFingerprint(RaceInputBatch request)
        {
            // Field order is counter, room, acknowledged sequence, then each action's fields, all
            // separated by '|'.
            StringBuilder builder = new StringBuilder(); builder.Append(request.Counter).Append('|').Append(request.RoomId).Append('|').Append(request.AcknowledgeSequence);
            // A null action writes "<null>", a null input "<nil>", a missing time "-". At is
            // written as its raw IEEE bits in hex, so a retry matches only when bit-identical; for
            // example, 1.5 becomes 3FF8000000000000. The Echo and Latest flags become "e" and "l"
            // or "-".
            foreach (RaceInputAction action in request.Actions)
                builder.Append('|').Append(action == null ? "<null>" : (action.Input ?? "<nil>")).Append('|').Append(action == null ? "-" : MatchRelay.Write(action.Values)).Append('|').Append(action == null || !action.At.HasValue ? "-" : BitConverter.DoubleToInt64Bits(action.At.Value).ToString("X16")).Append(action != null && action.Echo ? "|e" : "|-").Append(action != null && action.Latest ? "l" : "-");
            return builder.ToString();
        }
        /// <summary>Validates and replays one reliable whole-frame input batch atomically.</summary>
        public RaceInputReply ApplyRaceInputBatch(string ticket, RaceInputBatch request)
        {
            lock (gate)
            {
                LocalSession session = RequireNativeTransport(ticket); RequirePlayer(ticket); long now = RaceNow();
                // Any failure here throws before state changes, so the counter does not advance.
                // Counter must be 1 to int.MaxValue - 1, RoomId exactly 24 uppercase hex
                // characters (the \A and \z anchors forbid extra text), and there may be at most
                // MatchRelay.MaximumBatch actions. An empty array is accepted.
                if (request == null || request.Counter < 1 || request.Counter == int.MaxValue || request.RoomId == null || !Regex.IsMatch(request.RoomId, "\\A[A-F0-9]{24}\\z") || request.AcknowledgeSequence < 0 || request.Actions == null || request.Actions.Length > MatchRelay.MaximumBatch) throw new ArgumentException("Invalid match event batch.");
                RaceRoom room = RequireRaceRoom(session, request.RoomId); RaceMember member = room.Seat(session.Ticket);
                if (member == null || !RaceConnected(session)) throw new ArgumentException("Reconnect your game character before sending match events.");
                string fingerprint; string refusal = null;
                // A fingerprint failure does not throw. The batch still uses its counter with a
                // "refused|counter" fingerprint, so a retry of that counter replays the same
                // refusal.
                try { fingerprint = RaceInputFingerprint(request); } catch (ArgumentException error) { fingerprint = "refused|" + request.Counter; refusal = error.Message; }
                // Reusing the last counter is a retry: identical content returns the stored reply
                // without publishing again, and different content is an error.
                if (request.Counter == member.LastInputCounter) { if (member.InputFingerprint != fingerprint) throw new ArgumentException("Match event counter was reused."); return member.InputReply; }
                // Counters must be consecutive. With a last counter of 7, counter 8 is applied, 7
                // is replayed, and 6 or 9 are rejected.
                if (request.Counter != member.LastInputCounter + 1) throw new ArgumentException("Wait for the earlier match event batch.");
                List<MatchAction> actions = new List<MatchAction>();
                foreach (RaceInputAction action in request.Actions)
                {
                    // A null action stops the loop and nothing is published; an earlier
                    // fingerprint refusal message is kept.
                    if (action == null) { refusal = refusal ?? "A match event has no usable name."; break; }
                    actions.Add(new MatchAction { Input = action.Input, Values = action.Values, At = action.At, Echo = action.Echo, Latest = action.Latest });
                }
                // Publish runs only when nothing was refused. It returns refusal text or null.
                if (refusal == null) refusal = room.Match.Publish(member.AvatarId, actions, request.AcknowledgeSequence, now);
                // The counter, fingerprint and reply are stored even for a refused batch, so
                // retries replay the same outcome. The version bump marks the room as changed for
                // snapshot readers.
                member.LastInputCounter = request.Counter; member.InputFingerprint = fingerprint; member.InputReply = new RaceInputReply { counter = request.Counter, eventSequence = room.Match.Sequence, error = refusal };
                room.Match.Version++; return member.InputReply;
            }
        }
        private string RaceWorldSnapshot(LocalSession session)
        {
            // The empty string means there is nothing to add. Otherwise the result is a fragment
            // starting with a comma that is appended inside a Lua table. The JSON round trip turns
            // typed objects into dictionaries for ServiceLua, and a missing room serializes as
            // null.
            if (session.RaceReply == null && session.RaceRoomId == null) return "";
            return ",raceReply=" + ServiceLua(Reparse(json.Serialize(session.RaceReply)))
                + ",race=" + ServiceLua(Reparse(json.Serialize(RaceSnapshot(session))));
        }
        private string ChatFingerprint(ChatRequest request)
        {
            // Counter, scope, text and recipient are serialized together, so any change, including
            // whitespace, counts as different content.
            return json.Serialize(new object[] { request.Counter, request.Scope, request.Text, request.Recipient });
        }

        private void DeliverChat(LocalSession sender, ChatRequest request)
        {
            // Characters and UTF-8 bytes are both capped at 256. For example, 100 characters of
            // three bytes each make 300 bytes, which is refused.
            if (request == null || string.IsNullOrWhiteSpace(request.Text) || request.Text.Length > 256
                || Encoding.UTF8.GetByteCount(request.Text) > 256)
                throw new ArgumentException("Write a message of at most 256 UTF-8 bytes.");
            // Tabs and newlines are control characters too, so they are refused.
            foreach (char c in request.Text)
                if (char.IsControl(c)) throw new ArgumentException("Chat messages cannot contain control characters.");
            if (request.Scope != "city" && request.Scope != "nearby" && request.Scope != "whisper"
                && request.Scope != "group" && request.Scope != "club" && request.Scope != "emote")
                throw new ArgumentException("That chat channel is still being restored.");
            AccountRecord senderAccount = database.Accounts.Find(value => value.Id == sender.AccountId);
            // The sender's account is assumed to exist. The sender must have an avatar and a world
            // update within the last 10 seconds.
            if (senderAccount.Avatar == null || (DateTime.UtcNow - sender.LastWorldUpdateUtc).TotalSeconds > 10)
                throw new ArgumentException("Enter the city and wait for your character to appear before chatting.");
            string groupId = request.Scope == "group" ? GroupChatId(senderAccount.Avatar.Id) : null;
            if (request.Scope == "group" && groupId == null) throw new ArgumentException("You are not in a temporary group.");
            long clubId = request.Scope == "club" ? ClubChatId(senderAccount.Avatar.Id) : 0L;
            if (request.Scope == "club" && clubId == 0L) throw new ArgumentException("You don't have a club for now.");
            AccountRecord recipient = null;
            if (request.Scope == "whisper")
            {
                // Names are compared case-insensitively, and the first matching account wins.
                recipient = database.Accounts.Find(value => value.Avatar != null
                    && string.Equals(value.Avatar.Name, request.Recipient, StringComparison.OrdinalIgnoreCase));
                if (recipient != null && (HasId(senderAccount.BlockedAvatarIds, recipient.Avatar.Id)
                    || HasId(recipient.BlockedAvatarIds, senderAccount.Avatar.Id)))
                    throw new ArgumentException("That private message cannot be delivered because one character has blocked the other.");
                bool recipientOnline = false;
                // The recipient counts as online when some native, active session of theirs was
                // updated within 10 seconds. An unknown name gets the same offline message, and
                // since the method throws whenever recipient is null, recipient is set for every
                // later whisper step.
                if (recipient != null)
                    foreach (LocalSession candidate in sessions.Values)
                        if (candidate.Native && candidate.Active && candidate.AccountId == recipient.Id
                            && (DateTime.UtcNow - candidate.LastWorldUpdateUtc).TotalSeconds <= 10)
                            recipientOnline = true;
                if (!recipientOnline) throw new ArgumentException("That character is offline or unavailable.");
            }
            List<LocalSession> deliveries = new List<LocalSession>();
            foreach (LocalSession session in sessions.Values)
            {
                // Only native, active sessions updated within 10 seconds receive chat; the
                // sender's own session is included when its scope rule matches.
                if (!session.Native || !session.Active || (DateTime.UtcNow - session.LastWorldUpdateUtc).TotalSeconds > 10) continue;
                AccountRecord account = database.Accounts.Find(value => value.Id == session.AccountId);
                if (account.Avatar == null) continue;
                bool blocked = HasId(senderAccount.BlockedAvatarIds, account.Avatar.Id)
                    || HasId(account.BlockedAvatarIds, senderAccount.Avatar.Id);
                // Whisper reaches only the sender and recipient, whose blocks were checked above.
                // Group, club and emote exclude blocked pairs. Nearby needs the same zone and a
                // distance of at most 5000 units (25,000,000 is 5000 squared) with no block check.
                // The remaining scope, city, matches on faction alone.
                bool eligible = request.Scope == "whisper" ? session.AccountId == sender.AccountId || session.AccountId == recipient.Id
                    : request.Scope == "group" ? IsTemporaryGroupMember(account.Avatar.Id, groupId) && !blocked
                    : request.Scope == "club" ? ClubChatId(account.Avatar.Id) == clubId && !blocked
                    : request.Scope == "nearby" ? account.Avatar.Zone == senderAccount.Avatar.Zone
                        && DistanceSquared(account.Avatar, senderAccount.Avatar) <= 25000000.0
                    : request.Scope == "emote" ? account.Avatar.Zone == senderAccount.Avatar.Zone
                        && DistanceSquared(account.Avatar, senderAccount.Avatar) <= 25000000.0 && !blocked
                    : account.Avatar.Faction == senderAccount.Avatar.Faction;
                if (eligible) deliveries.Add(session);
            }
            DateTime now = DateTime.UtcNow;
            // Token bucket: one token per second, up to 4. For example, 0.5 tokens plus 2.3
            // seconds gives 2.8, and sending leaves 1.8. Earlier validation failures cost nothing,
            // but the refill time is updated even when this check then refuses.
            sender.ChatTokens = Math.Min(4.0, sender.ChatTokens + Math.Max(0.0, (now - sender.ChatRefillUtc).TotalSeconds));
            sender.ChatRefillUtc = now;
            if (sender.ChatTokens < 1) throw new ArgumentException("Please wait a moment before sending another message.");
            sender.ChatTokens -= 1;
            // The stored text is trimmed, while the length checks above used the untrimmed text.
            ChatMessageRecord record = new ChatMessageRecord
            {
                Id = nextChatId++, SenderId = senderAccount.Avatar.Id, Sender = senderAccount.Avatar.Name,
                Scope = request.Scope, Text = request.Text.Trim(), Recipient = recipient == null ? null : recipient.Avatar.Name
            };
            foreach (LocalSession destination in deliveries)
            {
                destination.ChatInbox.Add(record);
                // The same record object goes into every inbox. Each inbox keeps at most
                // TemporaryGroupMemberSafetyLimit entries, dropping the oldest first.
                while (destination.ChatInbox.Count > TemporaryGroupMemberSafetyLimit)
                    destination.ChatInbox.RemoveAt(0);
            }
        }
        /// <summary>
        /// Returns the squared distance so callers can compare it against a squared radius without
        /// a square root.
        /// </summary>
        private static double DistanceSquared(AvatarRecord a, AvatarRecord b)
        {
            double x = a.X - b.X, y = a.Y - b.Y, z = a.Z - b.Z;
            return x * x + y * y + z * z;
        }
        /// <summary>Atomically validates one durable chat batch before commands or polling.</summary>
        public object ApplyChatBatch(string ticket, ChatRequest[] requests)
        {
            // The size check runs before taking the lock.
            if (requests == null || requests.Length > 20) throw new ArgumentException("Chat batch exceeds its limit.");
            lock (gate)
            {
                LocalSession session = RequireNativeTransport(ticket);
                // The world bridge is polled first, so the 10-second freshness checks in
                // DeliverChat see current update times.
                PollWorldBridge(true);
                foreach (ChatRequest request in requests)
                {
                    if (request == null || request.Counter < 1) throw new ArgumentException("A chat request counter is required.");
                    string fingerprint = ChatFingerprint(request);
                    // Already acknowledged counters are skipped. If their fingerprint is still
                    // kept and differs, it is an error; once trimmed, they are accepted without
                    // comparison.
                    if (request.Counter <= session.LastChatCounter)
                    {
                        string previous;
                        if (session.ChatRequests.TryGetValue(request.Counter, out previous) && previous != fingerprint)
                            throw new ArgumentException("A chat request counter was reused with different content.");
                        continue;
                    }
                    // A gap throws and stops the batch, but requests earlier in the batch stay
                    // applied with their counters advanced.
                    if (request.Counter != session.LastChatCounter + 1) throw new ArgumentException("Wait for the earlier chat request to be acknowledged.");
                    // A refused message still advances the counter, so it is not retried; the
                    // reason goes into ChatError until the next successful delivery clears it.
                    try { DeliverChat(session, request); session.ChatError = null; }
                    catch (ArgumentException error) { session.ChatError = error.Message; }
                    session.LastChatCounter = request.Counter; session.ChatRequests.Add(request.Counter, fingerprint);
                    // Keeps about the last PortalGamesPerActivity fingerprints: accepting counter
                    // c removes c minus that limit.
                    if (session.ChatRequests.Count > PortalGamesPerActivity) session.ChatRequests.Remove(request.Counter - PortalGamesPerActivity);
                }
                return new
                {
                    ack = session.LastChatCounter,
                    error = session.ChatError
                };
            }
        }
        private void PollChatBridge(LocalSession session)
        {
            string path = Path.Combine(BridgeDirectory, session.Ticket + "-chat-send.json");
            try
            {
                // The file is limited to 32 KiB and at most 20 requests. The file is not deleted
                // here and is re-read on later polls, where its old counters are skipped.
                if (!File.Exists(path) || new FileInfo(path).Length > 32 * 1024) return;
                ChatRequest[] reqs = json.Deserialize<ChatRequest[]>(File.ReadAllText(path));
                if (reqs == null || reqs.Length > 20) return;
                foreach (ChatRequest request in reqs)
                {
                    // Only the next counter is applied. Replays and gaps are skipped silently
                    // rather than thrown, and any exception ends the loop with earlier entries
                    // kept.
                    if (request == null || request.Counter <= session.LastChatCounter || request.Counter != session.LastChatCounter + 1) continue;
                    string fingerprint = ChatFingerprint(request);
                    try { DeliverChat(session, request); session.ChatError = null; }
                    catch (ArgumentException error) { session.ChatError = error.Message; }
                    session.LastChatCounter = request.Counter; session.ChatRequests[request.Counter] = fingerprint;
                    if (session.ChatRequests.Count > PortalGamesPerActivity) session.ChatRequests.Remove(request.Counter - PortalGamesPerActivity);
                }
            }
            catch (IOException) { }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
        }
        private string ChatSnapshot(LocalSession session)
        {
            List<string> messages = new List<string>();
            // Each message becomes a Lua table literal, with strings escaped by LuaString and null
            // recipients written as nil.
            foreach (ChatMessageRecord message in session.ChatInbox)
                messages.Add("{id=" + message.Id + ",senderId=" + message.SenderId + ",sender=" + LuaString(message.Sender) + ",scope=" + LuaString(message.Scope)
                    + ",text=" + LuaString(message.Text) + ",recipient=" + (message.Recipient == null ? "nil" : LuaString(message.Recipient)) + "}");
            // The fragment starts with a comma so it can be appended inside an enclosing Lua
            // table.
            return ",chatAck=" + session.LastChatCounter + ",chatError=" + (session.ChatError == null ? "nil" : LuaString(session.ChatError))
                + ",chat={" + string.Join(",", messages.ToArray()) + "}";
        }
        private AccountRecord RequireSocialAccount(string ticket)
        {
            LocalSession session = GetSession(ticket);
            if (session == null) throw new UnauthorizedAccessException("Please log in again.");
            AccountRecord account = database.Accounts.Find(item => item.Id == session.AccountId);
            if (account == null || account.Avatar == null) throw new ArgumentException("Create your character before using social features.");
            // Missing lists are replaced with empty ones on the stored record itself, so later
            // code can call Contains and Add without null checks.
            if (account.FriendAvatarIds == null) account.FriendAvatarIds = new List<int>();
            if (account.BlockedAvatarIds == null) account.BlockedAvatarIds = new List<int>();
            return account;
        }
        private AccountRecord SocialAvatar(int avatarId)
        {
            return CharacterSave(item => item.Avatar.Id == avatarId);
        }
        private bool SocialOnline(int avatarId)
        {
            // Online means a native, active session for that account was updated within the last
            // 10 seconds.
            AccountRecord account = SocialAvatar(avatarId);
            if (account == null) return false;
            foreach (LocalSession session in sessions.Values)
                if (session.Native && session.Active && session.AccountId == account.Id
                    && (DateTime.UtcNow - session.LastWorldUpdateUtc).TotalSeconds <= 10) return true;
            return false;
        }
        /// <summary>
        /// A null list counts as not containing the id.
        /// </summary>
        private static bool HasId(List<int> values, int id) { return values != null && values.Contains(id); }
        private T SocialTransaction<T>(Func<T> action)
        {
            lock (gate)
            {
                // The whole database is serialized before the action runs. Any exception,
                // including one from Save, swaps in a deserialized copy and rethrows, so partial
                // edits are undone. AccountRecord references taken earlier then point at the
                // discarded objects.
                string before = json.Serialize(database);
                try { T result = action(); Save(); return result; }
                catch
                {
                    database = json.Deserialize<AccountDatabase>(before);
                    // Guarantees SocialRequests is a list after the restore, so Find and foreach
                    // can run on it.
                    if (database.SocialRequests == null) database.SocialRequests = new List<SocialRequestRecord>();
                    throw;
                }
            }
        }
        private SocialRequestRecord FindSocialRequest(long id)
        {
            return database.SocialRequests.Find(item => item.Id == id);
        }
        public object GetSocial(string ticket)
        {
            lock (gate)
            {
                AccountRecord account = RequireSocialAccount(ticket);
                int myId = account.Avatar.Id;
                List<SocialAvatarView> friends = new List<SocialAvatarView>();
                // Ids without a character are dropped. Online status, place and sport are filled
                // only when the other character also lists this one, so a one-sided entry shows
                // only the name.
                foreach (int avatarId in account.FriendAvatarIds)
                {
                    AccountRecord other = SocialAvatar(avatarId);
                    if (other == null) continue;
                    SocialAvatarView friend = new SocialAvatarView { avatarId = avatarId, name = other.Avatar.Name };
                    if (HasId(other.FriendAvatarIds, myId))
                    {
                        friend.online = SocialOnline(avatarId); friend.place = SocialPlace(avatarId); friend.inSport = SocialInSport(avatarId);
                    }
                    friends.Add(friend);
                }
                List<SocialAvatarView> blocked = new List<SocialAvatarView>();
                foreach (int avatarId in account.BlockedAvatarIds)
                {
                    AccountRecord other = SocialAvatar(avatarId);
                    if (other != null) blocked.Add(new SocialAvatarView { avatarId = avatarId, name = other.Avatar.Name, online = SocialOnline(avatarId) });
                }
                List<object> incoming = new List<object>(); List<object> outgoing = new List<object>();
                foreach (SocialRequestRecord request in database.SocialRequests)
                {
                    // Only pending requests are shown; a request this avatar neither sent nor
                    // received gets partner 0 and is skipped. A request is incoming when this
                    // avatar is its recipient, otherwise outgoing.
                    if (request.Status != "pending") continue;
                    int partnerId = request.SenderAvatarId == myId ? request.RecipientAvatarId
                        : request.RecipientAvatarId == myId ? request.SenderAvatarId : 0;
                    if (partnerId == 0) continue;
                    AccountRecord partner = SocialAvatar(partnerId); if (partner == null) continue;
                    object view = new { requestId = request.Id, avatarId = partnerId, name = partner.Avatar.Name,
                        online = SocialOnline(partnerId), createdUtc = request.CreatedUtc };
                    if (request.RecipientAvatarId == myId) incoming.Add(view);
                    else outgoing.Add(view);
                }
                return new { avatarId = myId, friends = friends.ToArray(), incoming = incoming.ToArray(), outgoing = outgoing.ToArray(),
                    blocked = blocked.ToArray(), group = GroupView(FindGroupForAvatar(myId)),
                    groupInvitations = GroupInvitations(myId), groupRequests = GroupRequestsSent(myId),
                    groupInvitationEnds = GroupInvitationEnds(myId), groupEnd = GroupEndView(myId) };
            }
        }
        public object RequestFriend(string ticket, string characterName)
        {
            // The name must have 1 to 24 characters after trimming, checked before the transaction
            // starts.
            if (string.IsNullOrWhiteSpace(characterName) || characterName.Trim().Length > 24)
                throw new ArgumentException("Choose a character by name.");
            characterName = characterName.Trim();
            return SocialTransaction<object>(delegate
            {
                AccountRecord sender = RequireSocialAccount(ticket);
                AccountRecord recipient = CharacterSave(item => string.Equals(item.Avatar.Name, characterName, StringComparison.OrdinalIgnoreCase));
                if (recipient == null) throw new ArgumentException("That character could not be found.");
                if (recipient.Avatar.Id == sender.Avatar.Id) throw new ArgumentException("You cannot add yourself as a friend.");
                if (HasId(sender.BlockedAvatarIds, recipient.Avatar.Id) || HasId(recipient.BlockedAvatarIds, sender.Avatar.Id))
                    throw new ArgumentException("A friendship request cannot be sent because one character has blocked the other.");
                // An existing pending request to the same character is returned as is, so
                // resending is idempotent. This check comes before the friend-list check because
                // sending already adds the recipient to the sender's list, and a retry would
                // otherwise fail as "already on your friend list".
                SocialRequestRecord outgoingDuplicate = database.SocialRequests.Find(item => item.Status == "pending"
                    && item.SenderAvatarId == sender.Avatar.Id && item.RecipientAvatarId == recipient.Avatar.Id);
                if (outgoingDuplicate != null) return outgoingDuplicate;
                if (HasId(sender.FriendAvatarIds, recipient.Avatar.Id)) throw new ArgumentException("That character is already on your friend list.");
                SocialRequestRecord incomingDuplicate = database.SocialRequests.Find(item => item.Status == "pending"
                    && item.SenderAvatarId == recipient.Avatar.Id && item.RecipientAvatarId == sender.Avatar.Id);
                // If the other character has already asked, a second request is refused and the
                // existing one must be answered.
                if (incomingDuplicate != null) throw new ArgumentException("That character already sent you a request. Accept or decline it from your incoming requests.");
                // Pending requests are counted in both directions; at 128 the request is refused.
                int pending = 0;
                foreach (SocialRequestRecord item in database.SocialRequests)
                    if (item.Status == "pending" && (item.SenderAvatarId == sender.Avatar.Id || item.RecipientAvatarId == sender.Avatar.Id)) pending++;
                if (pending >= 128) throw new ArgumentException("Your pending friend-request limit has been reached.");
                if (database.NextSocialRequestId < 1) throw new InvalidOperationException("Friend-request identifiers are unavailable.");
                // The limit is checked here because a successful request adds an entry to the
                // sender's friend list.
                if (sender.FriendAvatarIds.Count >= 256) throw new ArgumentException("A friend-list limit has been reached.");
                SocialRequestRecord request = new SocialRequestRecord { Id = database.NextSocialRequestId++,
                    SenderAvatarId = sender.Avatar.Id, RecipientAvatarId = recipient.Avatar.Id, CreatedUtc = DateTime.UtcNow };
                // The request record and the sender's friend-list entry are saved together by
                // SocialTransaction.
                database.SocialRequests.Add(request); sender.FriendAvatarIds.Add(recipient.Avatar.Id);
                return request;
            });
        }
        private SocialRequestRecord RequireFriendRequest(string ticket, long requestId, string actor, string replayStatus = null)
        {
            AccountRecord account = RequireSocialAccount(ticket);
            SocialRequestRecord request = FindSocialRequest(requestId);
            if (request == null) throw new ArgumentException("That friend request is no longer available.");
            // An actor of "recipient" checks the recipient; any other value checks the sender.
            bool participant = actor == "recipient" ? request.RecipientAvatarId == account.Avatar.Id : request.SenderAvatarId == account.Avatar.Id;
            if (!participant) throw new UnauthorizedAccessException("That friend request belongs to another character.");
            // replayStatus lets a request already in that state pass, so a repeated accept or
            // decline can succeed; with null, only pending requests pass.
            if (request.Status != "pending" && request.Status != replayStatus) throw new ArgumentException("That friend request is no longer pending.");
            return request;
        }
    }
}
