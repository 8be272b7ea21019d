/*
 * Keeps per-account game state and brokers traffic between the web page, native game clients and
 * sport clients, all serialized on the shared gate lock. Nationality changes validate the
 * configured rules and charge silver and gold inside an inventory transaction keyed by the
 * operation id. Remote sport launches move from the pending native queue into a dictionary keyed
 * by intent id. A coordinating session then calls begin, start, result or snapshot, return and
 * done in that order, and each step re-checks the intent. Notifications go straight into a
 * per-ticket inbox when the recipient avatar has an active native session. Otherwise they may wait
 * in a JSON-persisted queue keyed by avatar id. Community Portal helpers queue numbered events per
 * seat and read loosely typed request fields.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MideNix
{
public sealed partial class AccountStore
{
    /// <summary>
    /// Reports story-mode availability, whether the account has a story character and that
    /// character's end time and welcome gift. Both of those fields are null when the account has no
    /// story.
    /// </summary>
    public object GetStoryMode(string ticket)
    {
        bool entered = false;
        try
        {
            // The ref flag is set only once the lock is actually taken, so the finally block never
            // exits a gate it does not hold.
            Monitor.Enter(gate, ref entered);
            var account = RequirePlayer(ticket);
            return new { enabled = characterRules.StoryMode, character = account.Story != null, endedAt = account.Story == null ? null : account.Story.EndedAt, welcomeGift = account.Story == null ? null : account.Story.WelcomeGift };
        }
        finally { if (entered) Monitor.Exit(gate); }
    }

    /// <summary>
    /// Returns false for any NPC whose JobCode attribute is missing or is not ClubHouseTrader. For
    /// a trader it throws instead of returning false when the avatar belongs to no club, so callers
    /// see the members-only message.
    /// </summary>
    private bool IsClubTraderOpenTo(AccountRecord account, OriginalQuestNpc npc)
    {
        string job;
        if (npc == null || npc.Attributes == null || !npc.Attributes.TryGetValue("JobCode", out job) || job != "ClubHouseTrader") return false;
        // Community data must be loaded before MemberClub is asked about the avatar.
        EnsureCommunity();
        if (MemberClub(account.Avatar.Id) == null) throw new ArgumentException(ClubTraderMembersOnly);
        return true;
    }

    /// <summary>
    /// Returns null when the member has no ticket or the ticket has no seat. PortalTell accepts
    /// that null and drops the event.
    /// </summary>
    private PortalSeat PortalSeatOf(PortalMember member)
    {
        PortalSeat seat;
        return member.Ticket != null && portalSeats.TryGetValue(member.Ticket, out seat) ? seat : null;
    }

    /// <summary>
    /// Linear scan that returns the first game with a member holding this avatar id, or null.
    /// </summary>
    private PortalGame PortalGameOf(int avatar)
    {
        return portalGames.Find(delegate(PortalGame value) { return value.Find(avatar) != null; });
    }

    /// <summary>
    /// Appends an event dictionary to the seat's queue, tagged with its name under "e" and a
    /// per-seat sequence number under "n".
    /// </summary>
    private void PortalTell(PortalSeat seat, string name, params object[] pairs)
    {
        if (seat == null) return;
        // With 512 or more queued events, all seat state is reset and only a payload-free "resync"
        // event is queued. The sequence number keeps rising, so the resync gets the next number
        // rather than restarting at 1.
        if (seat.Events.Count >= PortalEventsKept)
        {   // A runaway queue is replaced by a single resync event.
            seat.Events.Clear();
            seat.Listing = false;
            seat.Listed.Clear();
            seat.Sent.Clear();
            seat.First = seat.Last = -1;
            seat.Watched = 0;
            pairs = new object[0];
            name = "resync";
        }
        Dictionary<string, object> item = PortalMap(pairs);
        item["e"] = name;
        item["n"] = ++seat.Sequence;
        seat.Events.Add(item);
    }

    /// <summary>
    /// Broadcasts to every member except the avatar id given as except; an id held by no member
    /// reaches everyone. The same pairs array is reused for each seat, and each seat gets its own
    /// dictionary.
    /// </summary>
    private void PortalTellGame(PortalGame game, int except, string name, params object[] pairs)
    {
        foreach (PortalMember member in game.Members)
            if (member.AvatarId != except) PortalTell(PortalSeatOf(member), name, pairs);
    }

    // A drink may be used only while some active quest objective requires that item and remains unsatisfied.
    private bool QuestAsksToUse(AccountRecord account, int itemId)
    {
        // With no quest catalog or no quest record, nothing can be used.
        if (questCatalog == null || account.Quests == null) return false;
        foreach (KeyValuePair<string, QuestProgress> entry in account.Quests.Entries)
        {
            QuestProgress progress = ReadQuest(account, entry.Key);
            // Only quests whose progress status is 2 are considered.
            if (progress.Status != 2) continue;
            List<Dictionary<string, object>> steps = new List<Dictionary<string, object>>(QuestCatalog.Rows(QuestCatalog.Field(Quests.Require(entry.Key), "steps")));
            // A step index past the end of the step list is skipped rather than treated as an
            // error.
            if (progress.Step >= steps.Count) continue;
            foreach (Dictionary<string, object> objective in QuestCatalog.Rows(QuestCatalog.Field(steps[progress.Step], "objectives")))
            {
                var validation = QuestCatalog.Map(QuestCatalog.Field(objective, "validation"));
                // An objective matches when its validation is UseItem for this item id and its id
                // is not yet in the progress's completed objective set.
                if (QuestCatalog.Text(validation, "type") == "UseItem" && QuestCatalog.Number(validation, "itemId", 0L) == itemId
                    && !progress.Objectives.Contains(QuestCatalog.Number(objective, "id", 0L))) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Refuses the item unless an open quest objective asks for it. It then removes the owned good
    /// and applies an ItemUsed quest event whose EventId is the operation id.
    /// </summary>
    private object ConsumeQuestDrink(AccountRecord account, OwnedGood good, OriginalItem item, string operationId)
    {
        if (!QuestAsksToUse(account, item.id)) throw new ArgumentException(ItemRefusal(item));
        // The good leaves the inventory before the quest event is applied, so the event always
        // describes an item that is already consumed.
        account.Inventory.Goods.Remove(good);
        ApplyQuestEvent(account, new QuestEvent
        {
            EventId = operationId, Kind = "ItemUsed", AvatarId = account.Avatar.Id,
            ContextId = account.Avatar.Zone, OwnedGoodId = good.Id, ItemTypeId = item.id
        });
        return new { used = item.data.code, quest = true };
    }

    internal int OwnedItemCount(AccountRecord account, int itemTypeId)
    {
        // The checked cast throws OverflowException rather than wrapping if the count exceeds int
        // range.
        return checked((int)CountItem(account, itemTypeId));
    }
    // Nationality choices, prices and the waiting period come from the configured rules; a change costs
    // silver and gold, visibility is free.
    public void ConfigureNationality(NationalityRules rules)
    {
        // Validation happens before taking the lock, and the whole rule set is swapped at once, so
        // readers never see half-updated rules.
        if (rules == null || rules.Choices == null || rules.Choices.Count == 0) throw new ArgumentException("Nationality rules are required.");
        bool entered = false;
        try
        {
            Monitor.Enter(gate, ref entered);
            nationalityRules = rules;
        }
        finally { if (entered) Monitor.Exit(gate); }
    }

    /// <summary>
    /// Every nationality operation goes through this, so all of them fail with the same message
    /// until ConfigureNationality has run.
    /// </summary>
    private NationalityRules RequireNationality()
    {
        if (nationalityRules == null) throw new ArgumentException("Nationalities are not configured.");
        return nationalityRules;
    }

    private string AvatarNationality(AccountRecord account)
    {
        // An empty or null stored nationality reads as the rule set's default.
        return string.IsNullOrEmpty(account.Avatar.Nationality) ? RequireNationality().Default : account.Avatar.Nationality;
    }

    /// <summary>
    /// Returns whole days left before another change is allowed, rounded up. For example, with
    /// DaysBetweenChanges 7 and a change stored 5.2 days ago, 1.8 days remain, so 2 is returned.
    /// </summary>
    internal int NationalityDaysLeft(AccountRecord account, DateTime now)
    {
        var rules = RequireNationality();
        DateTime changed;
        // No waiting period is set, no change has been recorded, or the stored timestamp does not
        // parse: in each case there is no wait.
        if (rules.DaysBetweenChanges < 1 || string.IsNullOrEmpty(account.Avatar.NationalityChangedUtc)
            || !DateTime.TryParse(account.Avatar.NationalityChangedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out changed)) return 0;
        // RoundtripKind keeps the "o" format's UTC marker, and the conversion to universal time
        // compares it correctly with the UTC now.
        double days = (changed.ToUniversalTime().AddDays(rules.DaysBetweenChanges) - now).TotalDays;
        return days <= 0 ? 0 : (int)Math.Ceiling(days);
    }

    private object NationalityState(AccountRecord account)
    {
        return new { nationality = AvatarNationality(account), visible = !account.Avatar.NationalityHidden, daysLeft = NationalityDaysLeft(account, DateTime.UtcNow) };
    }

    /// <summary>
    /// Prices are returned in silver, gold order.
    /// </summary>
    private object[] NationalityPrice()
    {
        var rules = RequireNationality();
        return new object[] { rules.PriceSilver, rules.PriceGold };
    }

    // A Nationality Manager performs the change once the waiting period has passed. The fee is charged in
    // silver and gold, the transaction is bound to its operation id, and the new nationality persists on the
    // avatar.
    private object ChangeNationality(string ticket, string npc, string code, string operation)
    {
        // The code is checked against the configured choices before any transaction starts, so a
        // bad code never reaches the account.
        var rules = RequireNationality();
        if (code == null || !rules.Choices.Contains(code)) throw new ArgumentException("Choose a nationality from the game's list.");
        // The transaction key combines NPC and target code with the operation id, binding a
        // retried operation to the same request.
        return InventoryTransaction(ticket, operation, "nationality:" + npc + ":" + code, delegate(AccountRecord account)
        {
            OriginalQuestNpc venue = RequireNearbyNpc(account, npc);
            string title;
            // The nearby NPC must carry exactly the Title attribute "Nationality Manager".
            if (venue.Attributes == null || !venue.Attributes.TryGetValue("Title", out title) || title != "Nationality Manager")
                throw new ArgumentException("Only a Nationality Manager can change a nationality.");
            int waitLeft = NationalityDaysLeft(account, DateTime.UtcNow);
            // The message uses the singular "day" only when exactly one day is left.
            if (waitLeft > 0) throw new ArgumentException("You have to wait " + waitLeft.ToString(CultureInfo.InvariantCulture) + (waitLeft == 1 ? " day" : " days") + " before changing your nationality again.");
            // Both balances are checked before either is debited, so a shortfall never leaves a
            // partial charge. For example, with 100 silver and 5 gold and prices of 80 and 2, the
            // avatar keeps 20 silver and 3 gold.
            if (account.Inventory.Silver < rules.PriceSilver) throw new ArgumentException("You do not have enough silver.");
            if (account.Inventory.Gold < rules.PriceGold) throw new ArgumentException("You do not have enough gold.");
            account.Inventory.Silver -= rules.PriceSilver;
            account.Inventory.Gold -= rules.PriceGold;
            account.Avatar.Nationality = code;
            // The timestamp is stored in round-trip format so NationalityDaysLeft can parse it
            // back with RoundtripKind.
            account.Avatar.NationalityChangedUtc = DateTime.UtcNow.ToString("o");
            return new { nationality = code, visible = !account.Avatar.NationalityHidden, silverSpent = rules.PriceSilver, goldSpent = rules.PriceGold, silver = account.Inventory.Silver, gold = account.Inventory.Gold };
        });
    }

    // Nationality visibility is free; "false" hides it.
    private object ChangeNationalityVisibility(string ticket, string visible, string operation)
    {
        // Only the exact lowercase strings "true" and "false" are accepted.
        if (visible != "true" && visible != "false") throw new ArgumentException("Invalid nationality visibility.");
        // Fails early when nationalities are unconfigured, before opening a transaction.
        RequireNationality();
        return InventoryTransaction(ticket, operation, "nationality-visible:" + visible, delegate(AccountRecord account)
        {
            account.Avatar.NationalityHidden = visible == "false";
            return new { nationality = AvatarNationality(account), visible = !account.Avatar.NationalityHidden };
        });
    }

    /// <summary>
    /// Accepts only string values of 1 to 128 characters. Anything else is null, or an exception
    /// when the field is required.
    /// </summary>
    static string OnlineText(Dictionary<string, object> data, string name, bool required)
    {
        object value;
        if (data != null && data.TryGetValue(name, out value) && value is string && ((string)value).Length > 0 && ((string)value).Length <= 128) return (string)value;
        if (required) throw new ArgumentException("Missing " + name + ".");
        return null;
    }

    /// <summary>
    /// Returns the session's options Lua file text, or null. A file larger than 131072 bytes, or
    /// missing, yields null.
    /// </summary>
    internal string RemoteOptionsText(LocalSession session)
    {
        string path = Path.Combine(BridgeDirectory, session.Ticket + "-options.lua");
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > 131072) return null;
            DateTime modified = File.GetLastWriteTimeUtc(path), previous;
            // Text is suppressed only when the file is unchanged since the last send and the
            // 10-second repeat window is still open. A modified file goes out at once, and an
            // unchanged one at most every 10 seconds.
            if (remoteOptionsSent.TryGetValue(session.Ticket, out previous) && previous == modified
                && remoteOptionsRepeat.TryGetValue(session.Ticket, out previous) && previous > DateTime.UtcNow) return null;
            // Both tracking dictionaries are dropped together once past 4096 tickets, which bounds
            // their growth.
            if (remoteOptionsSent.Count > 4096) { remoteOptionsSent.Clear(); remoteOptionsRepeat.Clear(); }
            remoteOptionsSent[session.Ticket] = modified;
            remoteOptionsRepeat[session.Ticket] = DateTime.UtcNow.AddSeconds(10);
            return File.ReadAllText(path);
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Returns nothing for sessions that are not remote-managed. Otherwise it promotes queued
    /// native launches and offers this session at most one unbegun launch.
    /// </summary>
    internal object RemoteLaunchFor(LocalSession session)
    {
        if (!session.RemoteManaged) return null;
        // Launches whose target session is remote-managed move into remoteLaunches. The rest are
        // re-enqueued in their original order.
        if (pendingNativeLaunches.Count > 0)
        {
            var retained = new List<LocalLaunchIntent>();
            while (pendingNativeLaunches.Count > 0)
            {
                LocalLaunchIntent launch = pendingNativeLaunches.Dequeue();
                LocalSession target = GetSession(launch.NativeTicket);
                if (target != null && target.RemoteManaged) remoteLaunches[launch.IntentId] = launch; else retained.Add(launch);
            }
            foreach (LocalLaunchIntent launch in retained) pendingNativeLaunches.Enqueue(launch);
        }
        object offer = null;
        // The loop walks a copy because EndRemoteLaunch removes entries from remoteLaunches.
        foreach (LocalLaunchIntent launch in new List<LocalLaunchIntent>(remoteLaunches.Values))
        {
            // Expired launches are ended here as a side effect of polling. Only the first matching
            // unbegun launch becomes the offer.
            if (launch.ExpiresUtc <= DateTime.UtcNow) EndRemoteLaunch(launch);
            else if (offer == null && launch.NativeTicket == session.Ticket && !remoteLaunchesBegun.Contains(launch.IntentId))
                offer = new { intent = launch.IntentId, coordinator = launch.CoordinatorTicket, modeId = launch.ModeId, name = launch.ModeName };
        }
        return offer;
    }

    /// <summary>
    /// Clears both tracking sets before completing the native launch intent, so the intent is not
    /// offered or treated as begun again.
    /// </summary>
    private void EndRemoteLaunch(LocalLaunchIntent intent)
    {
        remoteLaunches.Remove(intent.IntentId);
        remoteLaunchesBegun.Remove(intent.IntentId);
        CompleteNativeLaunchIntentLocked(intent);
    }

    /// <summary>
    /// Requires the intent to exist, be coordinated by this ticket and not be expired. The caller's
    /// session must be a non-native, non-sport session of the launch's account. Every failure gets
    /// one shared message.
    /// </summary>
    private LocalLaunchIntent RequireRemoteLaunch(string ticket, Dictionary<string, object> data)
    {
        LocalLaunchIntent launch; string intent = OnlineText(data, "intent", true); LocalSession session = GetSession(ticket);
        if (!remoteLaunches.TryGetValue(intent, out launch) || launch.CoordinatorTicket != ticket
            || launch.ExpiresUtc <= DateTime.UtcNow || session == null || session.Native || session.Sport
            || session.AccountId != launch.AccountId) throw new ArgumentException("This activity request expired or its account session changed.");
        return launch;
    }

    internal static object SportModeFields(SportMode mode)
    {
        return new { id = mode.Id, name = mode.Name, module = mode.Module, entry = mode.Entry,
            mission = mode.Mission, tutorial = mode.Tutorial, track = mode.Track,
            gameType = mode.GameType, crew = mode.Crew };
    }

    /// <summary>
    /// Bundles the sport session's profile and world Lua files with its last acknowledged sport
    /// counter. File.ReadAllText throws if either file is missing.
    /// </summary>
    private object SportFiles(LocalSession session)
    {
        return new
        {
            profile = File.ReadAllText(Path.Combine(BridgeDirectory, session.Ticket + "-profile.lua")),
            world = File.ReadAllText(Path.Combine(BridgeDirectory, session.Ticket + "-world.lua")),
            ack = session.LastSportCounter
        };
    }

    /// <summary>
    /// Failure is reported as UnauthorizedAccessException rather than ArgumentException.
    /// </summary>
    private LocalSession RequireSportSession(string ticket)
    {
        LocalSession session = GetSession(ticket);
        if (session == null || !session.Sport) throw new UnauthorizedAccessException("A sport session is required.");
        return session;
    }

    /// <summary>
    /// Dispatches web-side online operations under the gate lock. Each case returns an anonymous
    /// result object or throws.
    /// </summary>
    public object OnlineOperation(string operation, string ticket, Dictionary<string, object> data)
    {
        lock (gate)
        {
            switch (operation)
            {
            case "exit":
                RequestGameExit(ticket);
                return new { ok = true };
            // Requires an avatar and no existing game session before issuing a native launch
            // grant.
            case "launch/grant":
                {
                    var account = GetAccount(ticket);
                    if (account == null || account.Avatar == null)
                        throw new ArgumentException("Create your character first.");
                    if (HasGameSession(account.Id))
                        throw new ArgumentException("This account already has a game session.");
                    return new { username = account.Username, grant = CreateNativeLaunchGrant(ticket) };
                }
            case "sport/begin":
                {
                    LocalLaunchIntent launch = RequireRemoteLaunch(ticket, data);
                    // An intent that is no longer current is ended before the error is thrown, so
                    // it is not offered again.
                    if (!NativeLaunchIntentIsCurrent(launch))
                    {
                        EndRemoteLaunch(launch);
                        throw new ArgumentException("This activity request expired or its account session changed.");
                    }
                    // Marking the intent begun stops RemoteLaunchFor from offering it again. The
                    // 8-hour expiry leaves the sport run time to finish.
                    remoteLaunchesBegun.Add(launch.IntentId);
                    launch.ExpiresUtc = DateTime.UtcNow.AddHours(8);
                    RequestGameExit(ticket);
                    return new { ok = true };
                }
            case "sport/start":
                {
                    string modeId, quest; bool official;
                    // With an intent, mode, quest and official flag all come from the begun
                    // launch. Without one, the caller must be a plain web session, the mode comes
                    // from the quest challenge or the sport field defaulting to "100m", and the
                    // run is never official.
                    if (data != null && data.ContainsKey("intent"))
                    {
                        LocalLaunchIntent launch = RequireRemoteLaunch(ticket, data);
                        if (!remoteLaunchesBegun.Contains(launch.IntentId)) throw new ArgumentException("This activity was not begun.");
                        modeId = launch.ModeId; quest = launch.QuestCode; official = launch.Official;
                    }
                    else
                    {
                        LocalSession owner = GetSession(ticket);
                        if (owner == null || owner.Native || owner.Sport) throw new UnauthorizedAccessException("Please sign in on the account page.");
                        quest = OnlineText(data, "quest", false);
                        modeId = quest == null ? (OnlineText(data, "sport", false) ?? "100m") : GetQuestChallenge(ticket, quest).SportModeId;
                        official = false;
                    }
                    AccountRecord account = GetAccount(ticket);
                    if (account == null) throw new UnauthorizedAccessException("Please log in again.");
                    // While any game session remains, the caller gets a wait flag instead of a new
                    // sport session.
                    if (HasGameSession(account.Id)) return new { wait = true };
                    LocalSession session = StartLocalSport(ticket, modeId, quest, official);
                    return new { ticket = session.Ticket, mode = SportModeFields(SportCatalog.Require(modeId)), official = official,
                        quest = session.QuestChallenge == null ? null : QuestChallengeLua(session), files = SportFiles(session) };
                }
            case "sport/result":
                {
                    LocalSession session = RequireSportSession(ticket);
                    string text = data != null && data.TryGetValue("text", out object raw) ? raw as string : null;
                    // Results must be non-empty and at most 16384 characters.
                    if (string.IsNullOrEmpty(text) || text.Length > 16384) throw new ArgumentException("A sport result within its limit is required.");
                    // The result file is written before the bridge poll so the returned files
                    // already reflect it.
                    AtomicText(Path.Combine(BridgeDirectory, session.Ticket + "-sport-result.json"), text);
                    PollWorldBridge(true);
                    return SportFiles(session);
                }
            case "sport/snapshot":
                {
                    LocalSession session = RequireSportSession(ticket);
                    PollWorldBridge(true);
                    return SportFiles(session);
                }
            case "sport/end":
                RequireSportSession(ticket);
                EndLocalSport(ticket);
                return new { ok = true };
            case "sport/return":
                {
                    LocalLaunchIntent launch = RequireRemoteLaunch(ticket, data);
                    AccountRecord account = GetAccount(ticket);
                    // Return is refused while the account still has a game session, so the return
                    // location is restored only after the sport session has gone.
                    if (HasGameSession(launch.AccountId)) throw new ArgumentException("The original sport session has not finished saving; city return was paused.");
                    RestoreNativeLaunchReturnLocation(launch);
                    return new { username = account.Username, grant = CreateNativeLaunchGrant(ticket) };
                }
            case "sport/status":
            {
                LocalLaunchIntent launch = RequireRemoteLaunch(ticket, data);
                return new { native = HasNativeSession(launch.AccountId) };
            }
            // Idempotent: reports ok whether or not a matching intent was found and ended.
            case "sport/done":
            {
                string intent = OnlineText(data, "intent", true);
                LocalLaunchIntent launch;
                if (remoteLaunches.TryGetValue(intent, out launch) && launch.CoordinatorTicket == ticket) EndRemoteLaunch(launch);
                return new { ok = true };
            }
            default:
                throw new ArgumentException("Unsupported server operation.");
            }
        }
    }

    // Notifications between avatars in game sessions.
    private string NotificationPath { get { return Path.Combine(Path.GetDirectoryName(databasePath), "notifications.json"); } }

    /// <summary>
    /// Loads the queue file once and caches it. Unreadable JSON, or a file without an avatar map,
    /// falls back to an empty queue set.
    /// </summary>
    private NotificationQueues Queues()
    {
        if (notificationQueues != null) return notificationQueues;
        try { if (File.Exists(NotificationPath)) notificationQueues = json.Deserialize<NotificationQueues>(File.ReadAllText(NotificationPath)); }
        catch (ArgumentException) { } catch (InvalidOperationException) { }
        if (notificationQueues == null || notificationQueues.Avatars == null) notificationQueues = new NotificationQueues();
        return notificationQueues;
    }

    /// <summary>
    /// Linear scan over sessions, with a linear account lookup for each active native session.
    /// Returns the first match or null.
    /// </summary>
    private LocalSession GameSessionOfAvatar(int avatarId)
    {
        foreach (LocalSession session in sessions.Values)
        {
            if (!session.Native || !session.Active) continue;
            AccountRecord account = database.Accounts.Find(delegate(AccountRecord value) { return value.Id == session.AccountId; });
            if (account != null && account.Avatar != null && account.Avatar.Id == avatarId) return session;
        }
        return null;
    }

    /// <summary>
    /// Each ticket's sequence lives in its own dictionary and starts at 1. Numbering keeps rising
    /// after the inbox drops its oldest events beyond TemporaryGroupMemberSafetyLimit.
    /// </summary>
    private void PushNotificationEvent(LocalSession target, string kind, int requestId, int code, int senderId, string senderName)
    {
        List<NotificationEvent> inbox;
        if (!notificationInbox.TryGetValue(target.Ticket, out inbox)) { inbox = new List<NotificationEvent>(); notificationInbox[target.Ticket] = inbox; }
        long sequence; notificationSequence.TryGetValue(target.Ticket, out sequence);
        notificationSequence[target.Ticket] = sequence + 1;
        inbox.Add(new NotificationEvent { Seq = sequence + 1, Kind = kind, RequestId = requestId, Code = code, SenderId = senderId, SenderName = senderName });
        while (inbox.Count > TemporaryGroupMemberSafetyLimit) inbox.RemoveAt(0);
    }

    // A recipient in a game session gets the notification immediately; otherwise, for keepWhenAway callers
    // only, it waits in a persisted queue keyed by avatar. An unknown avatar gets nothing.
    internal bool PushNotification(int recipientAvatarId, int code, int senderAvatarId, string senderName, bool keepWhenAway)
    {
        lock (gate)
        {
            // Live delivery to an online recipient always succeeds, whatever keepWhenAway says.
            LocalSession online = GameSessionOfAvatar(recipientAvatarId);
            if (online != null)
            {
                PushNotificationEvent(online, "notification", 0, code, senderAvatarId, senderName ?? "");
                return true;
            }
            // Queued entries keep no request id. The queue drops its oldest entries beyond
            // PortalGamesPerActivity, and the whole queue set is rewritten to disk on every push.
            if (!keepWhenAway || !database.Accounts.Exists(delegate(AccountRecord value) { return value.Avatar != null && value.Avatar.Id == recipientAvatarId; })) return false;
            string key = recipientAvatarId.ToString(CultureInfo.InvariantCulture);
            List<QueuedNotification> queue;
            if (!Queues().Avatars.TryGetValue(key, out queue)) { queue = new List<QueuedNotification>(); Queues().Avatars[key] = queue; }
            queue.Add(new QueuedNotification { Id = code, SenderId = senderAvatarId, SenderName = senderName ?? "" });
            while (queue.Count > PortalGamesPerActivity) queue.RemoveAt(0);
            AtomicText(NotificationPath, json.Serialize(Queues()));
            return true;
        }
    }

    /// <summary>
    /// Reads the request's fields as notification fields: ObjectiveId is the other avatar (0 if
    /// outside int range), NoticeId is the code from 0 to 255, and SlotId is the request id.
    /// Quantity is the ask timeout, and EquipNow equal to 1 keeps a notify for an absent recipient.
    /// The callback name tells the client which handler receives the result.
    /// </summary>
    private object NativeNotification(LocalSession session, AccountRecord account, NativeInventoryRequest request, out string callback)
    {
        callback = "notificationSent";
        int self = account.Avatar.Id;
        int other = request.ObjectiveId > 0 && request.ObjectiveId <= int.MaxValue ? (int)request.ObjectiveId : 0;
        int code = request.NoticeId;
        int requestId = request.SlotId;
        switch (request.Method)
        {
            case "NotificationAsk":
            {
                if (other == 0 || other == self || code < 0 || code > 255 || requestId < 1) throw new ArgumentException("Invalid notification.");
                int busy = 0;
                foreach (PendingAsk ask in pendingAsks) if (ask.Asker == self) busy++;
                // An asker may hold at most 16 unanswered asks.
                if (busy >= 16) throw new ArgumentException("Wait for your earlier requests to be answered.");
                LocalSession recipientSession = GameSessionOfAvatar(other);
                if (recipientSession == null)
                {
                    // An offline recipient creates no pending ask. The asker's own session gets an
                    // error event with code 3 instead.
                    PushNotificationEvent(session, "error", requestId, 3, 0, null);
                    return new { requestId = requestId, delivered = false };
                }
                pendingAsks.Add(new PendingAsk { Asker = self, Recipient = other, RequestId = requestId,
                    ExpiresUtc = DateTime.UtcNow.AddMilliseconds(Math.Max(1000, Math.Min(600000, request.Quantity))) });
                PushNotificationEvent(recipientSession, "notification", requestId, code, self, account.Avatar.Name);
                return new { requestId = requestId, delivered = true };
            }
            case "NotificationNotify":
            {
                if (other == 0 || other == self || code < 0 || code > 255) throw new ArgumentException("Invalid notification.");
                LocalSession recipientSession = GameSessionOfAvatar(other);
                if (recipientSession != null)
                {
                    PushNotificationEvent(recipientSession, "notification", requestId, code, self, account.Avatar.Name);
                    return new { requestId = requestId, delivered = true };
                }
                return new { requestId = requestId, delivered = false, kept = request.EquipNow == 1 && PushNotification(other, code, self, account.Avatar.Name, true) };
            }
            case "NotificationAnswer":
            {
                if (other == 0 || code < 0 || code > 255 || requestId < 1) throw new ArgumentException("Invalid notification.");
                // Only an ask from the other avatar to this avatar with the same request id can be
                // answered, and it is removed even when the asker has gone offline.
                PendingAsk found = pendingAsks.Find(delegate(PendingAsk value) { return value.Asker == other && value.RequestId == requestId && value.Recipient == self; });
                if (found == null) return new { requestId = requestId, delivered = false };
                pendingAsks.Remove(found);
                LocalSession askerSession = GameSessionOfAvatar(other);
                if (askerSession != null) PushNotificationEvent(askerSession, "answer", requestId, code, self, account.Avatar.Name);
                return new { requestId = requestId, delivered = askerSession != null };
            }
            case "NotificationAskList":
            {
                callback = "notificationList";
                var list = new List<object>();
                List<QueuedNotification> queue;
                // Listing does not clear the queue; NotificationAckList does that, so a client
                // lists first and acknowledges after.
                if (Queues().Avatars.TryGetValue(self.ToString(CultureInfo.InvariantCulture), out queue))
                    foreach (QueuedNotification item in queue) list.Add(new { id = item.Id, senderId = item.SenderId, senderName = item.SenderName });
                return new { requestId = requestId, list = list.ToArray() };
            }
            case "NotificationAckList":
            {
                if (Queues().Avatars.Remove(self.ToString(CultureInfo.InvariantCulture))) AtomicText(NotificationPath, json.Serialize(Queues()));
                return new { requestId = requestId };
            }
            case "NotificationBannerList":
            {
                callback = "notificationBanners";
                var list = new List<object>();
                string path = Path.Combine(Path.GetDirectoryName(databasePath), "banners.json");
                try
                {
                    // Banners come from banners.json of at most 65536 bytes. Entries missing text
                    // or with a non-positive id, frequency, iteration count, priority or color are
                    // skipped, and at most 16 are kept.
                    if (File.Exists(path) && new FileInfo(path).Length <= 65536)
                        foreach (ServerBanner banner in json.Deserialize<ServerBanner[]>(File.ReadAllText(path)) ?? new ServerBanner[0])
                            if (banner != null && banner.text != null && banner.id >= 1 && banner.frequencyInMn >= 1 && banner.iterations >= 1 && banner.priority >= 1 && banner.color >= 1 && list.Count < 16)
                                list.Add(new { id = banner.id, frequencyInMn = banner.frequencyInMn, iterations = banner.iterations, priority = banner.priority, color = banner.color, text = banner.text });
                }
                catch (ArgumentException) { } catch (InvalidOperationException) { } catch (IOException) { }
                // A parse or read error leaves the banners gathered so far, which is usually none.
                return new { banners = list.ToArray() };
            }
            default:
                throw new ArgumentException("Unsupported notification request.");
        }
    }

    // Piggy-backed on the avatar-information poll: expire old asks (a timeout goes back to the asker) and
    // render the pending events of this session.
    private string NotificationSnapshot(LocalSession session)
    {
        // Iterates backwards so RemoveAt does not skip the next entry. Each expired ask sends a
        // timeout event to its asker if still online.
        DateTime now = DateTime.UtcNow;
        for (int index = pendingAsks.Count - 1; index >= 0; index--)
        {
            PendingAsk ask = pendingAsks[index];
            if (ask.ExpiresUtc <= now)
            {
                pendingAsks.RemoveAt(index);
                LocalSession askerSession = GameSessionOfAvatar(ask.Asker);
                if (askerSession != null) PushNotificationEvent(askerSession, "timeout", ask.RequestId, 0, 0, null);
            }
        }
        // Stale inboxes of vanished sessions are swept only when there are more inboxes than
        // sessions.
        if (notificationInbox.Count > sessions.Count)
            foreach (string ticket in new List<string>(notificationInbox.Keys)) if (!sessions.ContainsKey(ticket)) { notificationInbox.Remove(ticket); notificationSequence.Remove(ticket); }
        List<NotificationEvent> inbox;
        // The inbox is not emptied here, so every poll renders all retained events. The empty
        // string means nothing is appended.
        if (!notificationInbox.TryGetValue(session.Ticket, out inbox) || inbox.Count == 0) return "";
        // The fragment starts with a comma so it can be appended as one more field of an enclosing
        // Lua table.
        var text = new StringBuilder(",notifications={");
        for (int index = 0; index < inbox.Count; index++)
        {
            NotificationEvent item = inbox[index];
            if (index > 0) text.Append(',');
            text.Append("{seq=").Append(item.Seq.ToString(CultureInfo.InvariantCulture))
                .Append(",kind=").Append(LuaString(item.Kind)).Append(",requestId=").Append(item.RequestId.ToString(CultureInfo.InvariantCulture))
                .Append(",code=").Append(item.Code.ToString(CultureInfo.InvariantCulture)).Append(",senderId=").Append(item.SenderId.ToString(CultureInfo.InvariantCulture))
                .Append(",senderName=").Append(LuaString(item.SenderName ?? "")).Append('}');
        }
        return text.Append('}').ToString();
    }
    // Community Portal helpers: events are queued per seat with a running sequence number.
    private static Dictionary<string, object> PortalMap(params object[] pairs)
    {
        var result = new Dictionary<string, object>(StringComparer.Ordinal);
        for (int index = 0; index + 1 < pairs.Length; index += 2) result[(string)pairs[index]] = pairs[index + 1];
        return result;
    }

    /// <summary>
    /// Returns the trimmed string when its length is from 1 to limit; otherwise null.
    /// </summary>
    private static string PortalText(IDictionary<string, object> data, string key, int limit)
    {
        object value; if (data == null || !data.TryGetValue(key, out value) || !(value is string)) return null;
        string text = ((string)value).Trim(); return text.Length > 0 && text.Length <= limit ? text : null;
    }

    /// <summary>
    /// Only whole numbers no larger than 1000000000 in magnitude are accepted. For example, 3.5 or
    /// 2e9 returns the fallback.
    /// </summary>
    private static int PortalInt(IDictionary<string, object> data, string key, int fallback)
    {
        object value; if (data == null || !data.TryGetValue(key, out value) || value == null) return fallback;
        double number; try { if (!MatchRelay.Number(value, out number) || number != Math.Floor(number) || Math.Abs(number) > 1000000000) return fallback; }
        catch (ArgumentException) { return fallback; } return (int)number;
    }

    /// <summary>
    /// True only for an actual boolean true, never for strings or numbers.
    /// </summary>
    private static bool PortalFlag(IDictionary<string, object> data, string key)
    {
        object value; return data != null && data.TryGetValue(key, out value) && value is bool && (bool)value;
    }

    /// <summary>
    /// Returns null when no account has this id.
    /// </summary>
    private AccountRecord PortalAccount(int accountId)
    {
        return database.Accounts.Find(delegate(AccountRecord value) { return value.Id == accountId; });
    }

}
}
