/*
 * Connects the game client's native requests to the account store. Numbered inventory and
 * race-room commands pass through a counter-and-fingerprint gate that runs each command once and
 * replays its cached reply when it is resent. City-tour and airport requests check the avatar's
 * session and nearby guide before queuing a room change. Appearance changes charge gold inside an
 * inventory transaction. Results reach the client as Lua text, either as fragments rendered by
 * ServiceLua or as a per-ticket options file in BridgeDirectory, while UpdateRaceRooms keeps match
 * rooms in step with session state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MideNix
{
    public sealed partial class AccountStore
    {
        /// <summary>
        /// Writes a Lua table literal mapping string keys to string values, such as
        /// {["a"]="b",["c"]="d"}, and writes {} for a null dictionary. Entries whose key fails
        /// RemoteOptionText at RemoteOptionKeyLength, or whose value fails at 512, are skipped
        /// silently. The first flag puts commas only between entries that are actually written, so
        /// a skipped first entry leaves no leading comma.
        /// </summary>
        private static void LuaOptionTable(StringBuilder text, Dictionary<string, string> values)
        {
            text.Append('{');
            bool first = true;
            if (values != null) foreach (KeyValuePair<string, string> item in values)
            {
                if (RemoteOptionText(item.Key, RemoteOptionKeyLength, true) &&
                    RemoteOptionText(item.Value, RemoteOptionValueLength, false))
                {
                    if (!first) text.Append(',');
                    first = false; text.Append('['); LuaOptionString(text, item.Key); text.Append("]=");
                    LuaOptionString(text, item.Value);
                }
            }
            text.Append('}');
        }

        private void WriteRemoteOptions(LocalSession session, AccountRecord account)
        {
            // Produces a Lua chunk of the form return {avatarId=N,avatar={...},account={...}}
            // followed by a newline. avatarId is 0 when the account has no avatar, and both tables
            // are {} when Options is null. The file is named after the session ticket inside
            // BridgeDirectory.
            StringBuilder text = new StringBuilder("return {avatarId=" +
                (account.Avatar == null ? 0 : account.Avatar.Id).ToString(CultureInfo.InvariantCulture) + ",avatar=");
            LuaOptionTable(text, account.Options == null ? null : account.Options.Avatar);
            text.Append(",account=");
            LuaOptionTable(text, account.Options == null ? null : account.Options.Account);
            text.Append("}\n");
            AtomicText(Path.Combine(BridgeDirectory, session.Ticket + "-options.lua"), text.ToString());
        }
        /// <summary>
        /// Runs numbered requests strictly in order and at most once each. With
        /// LastInventoryCounter at 4, counter 5 is dispatched. Resending 5 with identical fields
        /// returns the stored reply without dispatching again. Sending 5 with any differing field,
        /// or sending 7, throws. Those throws happen before any state is recorded, so the session
        /// still expects 5 after a refusal.
        /// </summary>
        private NativeInventoryReply ApplyNativeInventory(LocalSession session, NativeInventoryRequest request)
        {
            // Counters must lie between 1 and 1000000, and the method name must be present and no
            // longer than PortalGamesPerActivity characters.
            if (request == null || request.Counter < 1 || request.Counter > 1000000 ||
                string.IsNullOrEmpty(request.Method) || request.Method.Length > PortalGamesPerActivity)
                throw new ArgumentException("Invalid inventory request.");
            // The fingerprint is the JSON of every request field in a fixed order, split over two
            // arrays. A request field left out of these arrays would let two different requests
            // with the same counter count as a resend, and the second would receive the first
            // one's reply.
            string fingerprint = json.Serialize(new object[] { request.Counter, request.Method, request.AvatarId,
                request.SlotId, request.GoodId, request.Activity, request.Category, request.Page,
                request.PageSize, request.Quantity, request.SilverAmount, request.GoldAmount, request.OfferId,
                request.OperationId, request.MachineType, request.Machine, request.Scene, request.Difficulty,
                request.Evaluation, request.Score, request.Efficiency, request.QuestCode, request.Npc,
                request.QuestAction, request.ObjectiveId, request.Search, request.TrickCode, request.TreeState,
                request.PointExpense, request.EventKind, request.EntityId, request.State, request.ModeId,
                request.AppearanceCode, request.QuizCode, request.QuizValue, request.ZoneCode });
            fingerprint += json.Serialize(new object[] { request.CommunityKind, request.CommunityPayload,
                request.ShopCode, request.ItemTypeId, request.EquipNow, request.RecordKeys, request.OptionScope,
                request.OptionChanges, request.OverviewView, request.TitleCode, request.NoticeId,
                request.PortalPayload });
            // The limit applies to the combined JSON of both arrays, measured in characters.
            if (fingerprint.Length > 8 * 1024) throw new ArgumentException("Inventory request exceeds its limit.");
            if (request.Counter == session.LastInventoryCounter)
            {
                if (session.InventoryFingerprint != fingerprint)
                    throw new ArgumentException("Inventory request counter was reused.");
                return session.InventoryReply;
            }
            // Any gap or older counter is refused, so the client must wait for each reply before
            // sending the next number.
            if (request.Counter != session.LastInventoryCounter + 1)
                throw new ArgumentException("Wait for the previous inventory request.");
            NativeInventoryReply reply = new NativeInventoryReply { counter = request.Counter };
            string callback;
            // An ArgumentException from the dispatch becomes reply.error rather than propagating.
            // A failed request therefore still consumes its counter, and a resend replays the same
            // error. Other exception types propagate and leave the counter where it was.
            try
            {
                reply.result = DispatchNativeInventory(session, request, out callback);
                reply.callback = callback;
                // spread is true only for these exact method names. It stays false whenever the
                // dispatch throws, because the assignment is never reached.
                reply.spread = request.Method == "GetAvatarMoney" ||
                    request.Method == "GetUpdateNationalityPrize" ||
                    request.Method == "GetResetCost" || request.Method == "GetNextTrickSlotCost" ||
                    request.Method == "GetEquippedItemsByAvatar" || request.Method == "GetAvatarHealth" ||
                    request.Method == "UseHealthItem";
            }
            catch (ArgumentException error) { reply.error = error.Message; }
            // The counter, fingerprint and reply are stored together so that the replay check at
            // the top always compares against the reply that matches that counter.
            session.LastInventoryCounter = request.Counter;
            session.InventoryFingerprint = fingerprint;
            session.InventoryReply = reply;
            return reply;
        }

        public object ApplyNativeInventoryRequest(string ticket, NativeInventoryRequest request)
        {
            // Resolves the ticket through RequireNativeTransport and runs the whole check,
            // dispatch and record sequence under gate. This stops two requests for one session
            // from both passing the counter check.
            lock (gate) return ApplyNativeInventory(RequireNativeTransport(ticket), request);
        }

        /// <summary>
        /// The catalog check runs before the transaction, so an unknown code is refused without
        /// loading the account. Inside the transaction, the named NPC must be nearby and carry
        /// JobCode Shop with the title that matches the part: Hairdresser for hair, Nano Beautician
        /// for faces.
        /// </summary>
        private object ChangeNativeAppearance(string ticket, string npc, string code, bool hair, string operation)
        {
            bool valid = hair ? CharacterAppearanceCatalog.IsHair(code) : CharacterAppearanceCatalog.IsHead(code);
            if (!valid) throw new ArgumentException(hair ? "Choose a hairstyle from the original catalog." :
                "Choose a face from the original catalog.");
            string expectedTitle = hair ? "Hairdresser" : "Nano Beautician";
            return InventoryTransaction(ticket, operation, "native-appearance:" + (hair ? "hair" : "head") + ":" +
                npc + ":" + code, delegate(AccountRecord account)
            {
                OriginalQuestNpc resolved = RequireNearbyNpc(account, npc);
                string role, title;
                if (resolved.Attributes == null || !resolved.Attributes.TryGetValue("JobCode", out role) ||
                    role != "Shop" || !resolved.Attributes.TryGetValue("Title", out title) ||
                    title != expectedTitle)
                    throw new ArgumentException(hair ? "Only an original hairdresser can change this hairstyle." :
                        "Only an original nano beautician can change this face.");
                string before = hair ? account.Avatar.Hair : account.Avatar.Head;
                // The price is the number of changed parts times the per-part gold price. Changing
                // hair from x-1 to x-2 changes one part and costs one HairdresserGold. Picking the
                // current code again costs 0 and still reports updated.
                int price = AppearanceParts(before, code) *
                    (hair ? Items.Prices.HairdresserGold : Items.Prices.NanoBeauticianGold);
                // Gold is checked before it is subtracted, so this step never drives the balance
                // below zero, and the code is stored only after payment.
                if (account.Inventory.Gold < price) throw new ArgumentException("You do not have enough gold.");
                account.Inventory.Gold -= price;
                if (hair) account.Avatar.Hair = code; else account.Avatar.Head = code;
                return new { updated = true, goldSpent = price, gold = account.Inventory.Gold,
                    head = account.Avatar.Head, hair = account.Avatar.Hair };
            });
        }

        /// <summary>
        /// Splits both codes at their last dash and counts how many of the two halves differ. For
        /// a-b-1 to a-b-2, a-b equals a-b (0) and 1 differs from 2 (1), giving 1. Identical codes,
        /// including two nulls, give 0. If either code is null or has no dash, the result is 2
        /// whatever the content.
        /// </summary>
        internal static int AppearanceParts(string before, string after)
        {
            if (before == after) return 0;
            int oldDash = before == null ? -1 : before.LastIndexOf('-');
            int newDash = after == null ? -1 : after.LastIndexOf('-');
            if (oldDash < 0 || newDash < 0) return 2;
            int changed = before.Substring(0, oldDash) == after.Substring(0, newDash) ? 0 : 1;
            return changed + (before.Substring(oldDash + 1) == after.Substring(newDash + 1) ? 0 : 1);
        }

        /// <summary>
        /// Returns the first slot whose name equals code, searching each progression activity's
        /// slots for the avatar's gender. When two activities share a slot name, the activity
        /// listed earlier in progressionActivities wins. If nothing matches, it throws.
        /// </summary>
        private OriginalSlot RequireNativeSlotCode(AccountRecord account, string code)
        {
            foreach (string activity in progressionActivities)
                foreach (OriginalSlot slot in Items.EquipmentSlots.ForActivity(activity, account.Avatar.Gender))
                    if (slot.name == code) return slot;
            throw new ArgumentException("Unknown original equipment slot for this character.");
        }

        private void PollNativeInventoryBridge(LocalSession session)
        {
            string requestPath = Path.Combine(BridgeDirectory, session.Ticket + "-inventory-send.json");
            // IO failures, and ArgumentException or InvalidOperationException from malformed JSON
            // or a refused request, are swallowed. A bad file is ignored on this poll and read
            // again on the next one.
            try
            {
                // Missing files and files over 8 KB are skipped. The file is not removed after it
                // is applied, so each poll rereads it. Because an unchanged request repeats the
                // last counter, these rereads replay the stored reply instead of applying the
                // request again.
                if (!File.Exists(requestPath) || new FileInfo(requestPath).Length > 8 * 1024) return;
                ApplyNativeInventory(session, json.Deserialize<NativeInventoryRequest>(
                    File.ReadAllText(requestPath)));
            }
            catch (IOException) { }
            catch (ArgumentException) { }     // Invalid input is rejected without changing state.
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Builds comma-led Lua fields (inventoryReply, inventoryWallet, club) meant to be appended
        /// inside a larger table. Each field is omitted when its data is missing, so this part can
        /// be empty before the club-world, notification and exchange snapshots are added.
        /// </summary>
        private string NativeInventorySnapshot(LocalSession session)
        {
            // Serializing and then calling DeserializeObject turns the typed reply into
            // dictionaries, arrays and primitive values, which are the shapes ServiceLua can
            // render.
            string replyBridge = session.InventoryReply == null ? ""
                : ",inventoryReply=" + ServiceLua(json.DeserializeObject(json.Serialize(session.InventoryReply)));
            // This is a linear search by account id. When no account matches, the wallet and club
            // fields are left out.
            AccountRecord account = database.Accounts.Find(delegate(AccountRecord value)
            {
                return value.Id == session.AccountId;
            });
            if (account != null && account.Inventory != null)
                replyBridge += ",inventoryWallet={silver=" +
                    account.Inventory.Silver.ToString(CultureInfo.InvariantCulture) +
                    ",gold=" + account.Inventory.Gold.ToString(CultureInfo.InvariantCulture) + "}";
            PlayerClub joined = account == null || account.Avatar == null ? null : ClubOrNone(account.Avatar.Id);
            if (joined != null) replyBridge += ",club={id=" + joined.Id.ToString(CultureInfo.InvariantCulture) +
                ",name=" + ServiceLua(joined.Name) + "}";
            return replyBridge + ClubWorldSnapshot() + NotificationSnapshot(session) + ExchangeSnapshot(session);
        }

        /// <summary>
        /// Reads serialized JSON back as plain values. Mono's DeserializeObject throws on "null"
        /// where .NET returns null, so a null stays null here.
        /// </summary>
        private object Reparse(string serialized)
        {
            return serialized == "null" ? null : json.DeserializeObject(serialized);
        }

        /// <summary>
        /// Renders JSON-shaped values as Lua literals. null becomes nil and booleans become true or
        /// false. Strings are quoted, with backslash and quote escaped and control characters
        /// written as three-digit decimal escapes, so a newline becomes \010. Dictionaries become
        /// tables with bracketed keys, other enumerables become sequence tables, and int, long,
        /// double and decimal use invariant formatting. Any other type throws
        /// InvalidOperationException.
        /// </summary>
        private static string ServiceLua(object value)
        {
            if (value == null) return "nil";
            if (value is bool) return (bool)value ? "true" : "false";
            if (value is string)
            {
                StringBuilder text = new StringBuilder("\"");
                string source = (string)value;
                for (int index = 0; index < source.Length; index++)
                {
                    char letter = source[index];
                    if (letter == '\\' || letter == '"') { text.Append('\\'); text.Append(letter); }
                    else if (char.IsControl(letter)) text.Append('\\').Append(((int)letter).ToString("D3",
                        CultureInfo.InvariantCulture));
                    else text.Append(letter);
                }
                return text.Append('"').ToString();
            }
            // Strings are handled before this point and dictionaries before the general enumerable
            // case. Both are enumerable, and otherwise they would render as lists of characters or
            // key-value pairs.
            IDictionary<string, object> table = value as IDictionary<string, object>;
            if (table != null)
            {
                List<string> entries = new List<string>();
                foreach (KeyValuePair<string, object> item in table)
                    entries.Add("[" + ServiceLua(item.Key) + "]=" + ServiceLua(item.Value));
                return "{" + string.Join(",", entries.ToArray()) + "}";
            }
            System.Collections.IEnumerable array = value as System.Collections.IEnumerable;
            if (array != null)
            {
                List<string> entries = new List<string>();
                foreach (object item in array) entries.Add(ServiceLua(item));
                return "{" + string.Join(",", entries.ToArray()) + "}";
            }
            if (value is int || value is long || value is double || value is decimal)
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Unsupported service response type.");
        }

        /// <summary>
        /// Returns true for any NPC that has a Title other than Travel Guide. Combined with the
        /// titles AirportGuideRegion accepts, Air France and Embarkation guides fly through cabins,
        /// while Travel Guides arrange direct trips.
        /// </summary>
        private static bool FliesThroughCabin(OriginalQuestNpc npc)
        {
            string title;
            return npc != null && npc.Attributes != null &&
                npc.Attributes.TryGetValue("Title", out title) && title != "Travel Guide";
        }

        /// <summary>
        /// Gives a guide's home region only when its name, title and scene all match one of nine
        /// fixed combinations. For example, NPC_Eng2_CentralArea_Airport_GUI_A titled Air France
        /// Guide in the England agency scene gives England. The same name with another title or
        /// scene gives null. NPCs with any other title return null before the switch.
        /// </summary>
        private static string AirportGuideRegion(OriginalQuestNpc npc)
        {
            if (npc == null || npc.Attributes == null) return null;
            string title;
            if (!npc.Attributes.TryGetValue("Title", out title) || (title != "Air France Guide" &&
                title != "Embarkation Guide" && title != "Travel Guide")) return null;
            switch (npc.Name)
            {
                case "NPC_Ara1_CentralArea_Out_GUI_H":
                    return title == "Travel Guide" && npc.Scene == "Decor/Arabia1/Decor_Ara1F_Out_A" ?
                        "Arabia" : null;
                case "NPC_Fra2_CentralArea_Out_GUI_H":
                    return title == "Travel Guide" && npc.Scene == "Decor/France2/Decor_Fra2F_Out_A" ?
                        "France" : null;
                case "NPC_Eng2_CentralArea_Out_GUI_H":
                    return title == "Travel Guide" && npc.Scene == "Decor/England2/Decor_Eng2F_Out_A" ?
                        "England" : null;
                case "NPC_Ara1_CentralArea_Airport_GUI_A":
                    return title == "Air France Guide" && npc.Scene ==
                        "Decor/Arabia1/Decor_Ara1_In_AirFranceAgency" ? "Arabia" : null;
                case "NPC_Ara1_CentralArea_Airport_GUI_B":
                    return title == "Embarkation Guide" && npc.Scene ==
                        "Decor/Arabia1/Decor_Ara1_In_AirFranceEmbarkation" ? "Arabia" : null;
                case "NPC_Fra2_CentralArea_Airport_GUI_A":
                    return title == "Air France Guide" && npc.Scene ==
                        "Decor/France2/Decor_Fra2_In_AirFranceAgency" ? "France" : null;
                case "NPC_Fra2_CentralArea_Airport_GUI_B":
                    return title == "Embarkation Guide" && npc.Scene ==
                        "Decor/France2/Decor_Fra2_In_AirFranceEmbarkation" ? "France" : null;
                case "NPC_Eng2_CentralArea_Airport_GUI_A":
                    return title == "Air France Guide" && npc.Scene ==
                        "Decor/England2/Decor_Eng2_In_AirFranceAgency" ? "England" : null;
                case "NPC_Eng2_CentralArea_Airport_GUI_B":
                    return title == "Embarkation Guide" && npc.Scene ==
                        "Decor/England2/Decor_Eng2_In_AirFranceEmbarkation" ? "England" : null;
            }
            return null;
        }

        /// <summary>
        /// The candidates are the three outdoor city scenes. The home region's own scene and any
        /// scene CityLocations does not know are dropped, so a France guide offers at most the
        /// Arabia and England locations.
        /// </summary>
        private CityLocation[] AirportFlightDestinations(string homeRegion)
        {
            List<CityLocation> destinations = new List<CityLocation>(3);
            string[] exits = new string[]
            {
                "Decor/Arabia1/Decor_Ara1F_Out_A",
                "Decor/France2/Decor_Fra2F_Out_A",
                "Decor/England2/Decor_Eng2F_Out_A"
            };
            foreach (string scene in exits)
            {
                CityLocation location = CityLocations.Find(scene);
                if (location != null && location.Region != homeRegion) destinations.Add(location);
            }
            return destinations.ToArray();
        }

        /// <summary>
        /// A null name is looked up as the empty string. Unknown NPCs and non-guides yield an empty
        /// array rather than an error. Each offer uses the region as both name and region, and
        /// classes lists flightClassNames only for cabin guides.
        /// </summary>
        internal object[] GetNativeAirportFlightOffers(string npcName)
        {
            OriginalQuestNpc npc;
            string home = Quests.Npcs.TryGetValue(npcName ?? "", out npc) ?
                AirportGuideRegion(npc) : null;
            if (home == null) return new object[0];
            bool cabins = FliesThroughCabin(npc);
            List<object> offers = new List<object>();
            foreach (CityLocation location in AirportFlightDestinations(home))
                offers.Add(new { scene = location.Scene, name = location.Region,
                    region = location.Region, localOnly = true, free = true,
                    classes = cabins ? flightClassNames : new string[0] });
            return offers.ToArray();
        }

        /// <summary>
        /// Checks run in this order: transport session, player, active tour, guide region, guide
        /// proximity, then the scene must be one of that guide's destinations. Travel Guides refuse
        /// any flight class and hand off to RequestNativeTourTravel, which applies
        /// RefuseCabinTravel and locks gate again; C# locks allow this on the same thread. Cabin
        /// guides go through StartNativeFlight with the chosen class.
        /// </summary>
        internal object RequestNativeAirportFlightTravel(string nativeTicket, string npcName,
            string scene, string flightClass = null)
        {
            lock (gate)
            {
                LocalSession session = RequireNativeTransport(nativeTicket);
                AccountRecord account = RequirePlayer(nativeTicket);
                RequireNativeTour(session, account);
                OriginalQuestNpc npc;
                string home = Quests.Npcs.TryGetValue(npcName ?? "", out npc) ?
                    AirportGuideRegion(npc) : null;
                if (home == null) throw new ArgumentException("Choose a flight through an original travel, Air France or embarkation guide.");
                RequireNearbyNpc(account, npcName);
                CityLocation selected = null;
                foreach (CityLocation location in AirportFlightDestinations(home))
                    if (location.Scene == scene) { selected = location; break; }
                if (selected == null) throw new ArgumentException("That offline flight destination is unavailable from this airport.");
                bool cabins = FliesThroughCabin(npc);
                if (!cabins)
                {
                    if (!string.IsNullOrEmpty(flightClass))
                        throw new ArgumentException("This guide arranges direct trips; the cabins are boarded at the airport.");
                    return RequestNativeTourTravel(nativeTicket, selected.Scene);
                }
                return StartNativeFlight(nativeTicket, session, account, home, selected, flightClass);
            }
        }

        /// <summary>
        /// The avatar's zone must be a known city location, and the session must have reported
        /// world state within the last 10 seconds. If the last update was 11 seconds ago, every
        /// tour and flight call is refused until the next update.
        /// </summary>
        private void RequireNativeTour(LocalSession session, AccountRecord account)
        {
            if (session == null || !session.Active || !session.TourEnabled || account == null ||
                account.Avatar == null || CityLocations.Find(account.Avatar.Zone) == null ||
                (DateTime.UtcNow - session.LastWorldUpdateUtc).TotalSeconds > 10)
                throw new ArgumentException("Enter the local city tour and wait for your character to appear first.");
        }

        /// <summary>
        /// Lists every city location, including ones without an Arrival, which
        /// RequestNativeTourTravel will refuse.
        /// </summary>
        internal object GetNativeTourDestinations(string nativeTicket)
        {
            lock (gate)
            {
                LocalSession session = RequireNativeTransport(nativeTicket);
                AccountRecord account = RequirePlayer(nativeTicket);
                RequireNativeTour(session, account);
                List<object> locations = new List<object>(CityLocations.All.Length);
                foreach (CityLocation location in CityLocations.All)
                    locations.Add(new { scene = location.Scene, name = location.Name,
                        region = location.Region, outdoor = location.IsOutdoor });
                return new { currentScene = account.Avatar.Zone, destinations = locations.ToArray() };
            }
        }

        /// <summary>
        /// Queues a room change rather than performing it. It records the target scene, clears the
        /// previous error, and returns the incremented TravelRequestedId as travelId. Only one
        /// change may be outstanding: with requested 3 and completed 3 a request becomes 4, and
        /// further requests are refused until completed reaches 4.
        /// </summary>
        internal object RequestNativeTourTravel(string nativeTicket, string scene, bool flight = false)
        {
            lock (gate)
            {
                LocalSession session = RequireNativeTransport(nativeTicket);
                AccountRecord account = RequirePlayer(nativeTicket);
                RequireNativeTour(session, account);
                if (!flight) RefuseCabinTravel(account, scene);
                if (nativeLaunchAccounts.Contains(account.Id))
                    throw new ArgumentException("Wait for the current activity launch to finish before changing rooms.");
                if (session.TravelRequestedId > session.TravelCompletedId)
                    throw new ArgumentException("Wait for the current room change to finish.");
                CityLocation location = CityLocations.Find(scene);
                if (location == null || string.IsNullOrEmpty(location.Arrival))
                    throw new ArgumentException("That location is unavailable in this tour.");
                session.TravelScene = location.Scene;
                session.TravelError = null;
                return new { travelId = ++session.TravelRequestedId, scene = location.Scene, name = location.Name, region = location.Region };
            }
        }

        /// <summary>
        /// When set, this replaces raceClock's elapsed milliseconds for every race-room call that
        /// reads RaceNow.
        /// </summary>
        internal Func<long> RaceClockOverride { get; set; }
        private long RaceNow()
        {
            Func<long> clock = RaceClockOverride;
            return clock == null ? raceClock.ElapsedMilliseconds : clock();
        }

        /// <summary>
        /// Connected means active and not quit, and for remote-managed sessions it also means
        /// having a remote owner. A remote-managed session that lost its owner counts as
        /// disconnected while still being active.
        /// </summary>
        private static bool RaceConnected(LocalSession session)
        {
            return session != null && session.Active && !session.Quit &&
                (!session.RemoteManaged || session.RemoteOwner != null);
        }

        /// <summary>
        /// The session's room id is cleared only while it still points at this room, so a player
        /// who has since joined another room keeps that link.
        /// </summary>
        private void FreeRaceSeat(RaceRoom room, RaceMember member)
        {
            LocalSession session;
            if (member.Ticket != null && sessions.TryGetValue(member.Ticket, out session) &&
                session.RaceRoomId == room.Id) session.RaceRoomId = null;
            member.Ticket = null;
            // An occupied match player keeps its seat into the terminal result
            // so a disconnected challenger does not block the room's global
            // cleanup.  Once removed from the match it can leave the room.
            if (room.Match.Find(member.AvatarId) == null) room.Members.Remove(member);
        }

        /// <summary>
        /// PortalObserve is told the room is closing before any seat is freed. The loop walks a
        /// copy because FreeRaceSeat removes members from the list.
        /// </summary>
        private void CloseRaceRoom(RaceRoom room)
        {
            PortalObserve(room, true);
            foreach (RaceMember member in new List<RaceMember>(room.Members)) FreeRaceSeat(room, member);
            raceRooms.Remove(room.Id);
        }

        /// <summary>
        /// The session's room id is cleared even when its room no longer exists, so a stale id
        /// never blocks a later Create or Join.
        /// </summary>
        private void LeaveRaceSession(LocalSession session)
        {
            RaceRoom room;
            if (session.RaceRoomId != null && raceRooms.TryGetValue(session.RaceRoomId, out room))
            {
                RaceMember member = room.Seat(session.Ticket);
                if (member != null)
                {
                    // Left = 1 keeps the native pre-play left/busted result
                    // distinct from a disconnection.
                    room.Match.Leave(member.AvatarId, 1, RaceNow());
                    FreeRaceSeat(room, member);
                    if (room.Match.Closed || room.Match.Present == 0) CloseRaceRoom(room);
                }
            }
            session.RaceRoomId = null;
        }

        /// <summary>
        /// Each room is processed in three passes. First, members whose session vanished, went
        /// inactive or quit leave with code 2 and lose their seat; remote-managed sessions without
        /// an owner keep the seat but are unscheduled and unreadied. Next, the match advances to
        /// now and observers are updated. Last, remaining ticket holders the match dropped or
        /// marked as left lose their seats, and a closed or empty match closes the room.
        /// </summary>
        private void UpdateRaceRooms()
        {
            long now = RaceNow();
            foreach (RaceRoom room in new List<RaceRoom>(raceRooms.Values))
            {
                MatchRelay match = room.Match;
                foreach (RaceMember member in new List<RaceMember>(room.Members))
                {
                    if (member.Ticket == null) continue;
                    LocalSession session;
                    if (!sessions.TryGetValue(member.Ticket, out session) || !session.Active || session.Quit)
                    {
                        match.Leave(member.AvatarId, 2, now);
                        FreeRaceSeat(room, member);
                    }
                    else if (!RaceConnected(session))
                    {
                        match.Unschedule(now);
                        match.Unready(member.AvatarId);
                    }
                }
                match.Update(now);
                PortalObserve(room, false);
                foreach (RaceMember member in new List<RaceMember>(room.Members))
                {
                    MatchMember matchMember = match.Find(member.AvatarId);
                    if (member.Ticket != null && (matchMember == null || matchMember.Left))
                        FreeRaceSeat(room, member);
                }
                if (match.Closed || match.Present == 0) CloseRaceRoom(room);
            }
        }

        /// <summary>
        /// The given roomId must equal the session's own room, the room must exist, and it must
        /// still seat this ticket. Any mismatch produces the same join error.
        /// </summary>
        private RaceRoom RequireRaceRoom(LocalSession session, string roomId)
        {
            RaceRoom room;
            if (roomId == null || session.RaceRoomId != roomId || !raceRooms.TryGetValue(roomId, out room) ||
                room.Seat(session.Ticket) == null)
                throw new ArgumentException("Join this room with your game character first.");
            return room;
        }

        /// <summary>
        /// Match operations report a refusal as an error string, with null meaning success.
        /// Converting it to ArgumentException sends it into reply.error.
        /// </summary>
        private static void RefuseRace(string error)
        {
            if (error != null) throw new ArgumentException(error);
        }

        /// <summary>
        /// Create and Join are handled before RequireRaceRoom because the session has no room yet.
        /// Every other method must name the session's current room.
        /// </summary>
        private void DispatchRaceCommand(LocalSession session, RaceCommand request, RaceCommandReply reply)
        {
            AccountRecord account = RequirePlayer(session.Ticket);
            long now = RaceNow();
            int avatarId = account.Avatar.Id;
            if (!RaceConnected(session)) throw new ArgumentException("Reconnect your game before changing the room.");
            if (request.Method == "Create")
            {
                // The creator's own match join is checked before the room is registered. A refusal
                // therefore throws with nothing left behind in raceRooms or the session.
                if (request.RoomId != null || request.Sport == null || !matchSports.ContainsKey(request.Sport))
                    throw new ArgumentException("That sport is not played between players yet.");
                if (session.RaceRoomId != null) throw new ArgumentException("Leave the current room first.");
                if (raceRooms.Count >= TemporaryGroupMemberSafetyLimit)
                    throw new ArgumentException("All rooms are occupied.");
                RaceRoom room = new RaceRoom { Id = RandomToken(12), Created = now,
                    Match = new MatchRelay(matchSports[request.Sport], request.Options, now) };
                RefuseRace(room.Match.Join(avatarId, now));
                room.Members.Add(new RaceMember { Ticket = session.Ticket, AccountId = account.Id, AvatarId = avatarId });
                raceRooms.Add(room.Id, room);
                session.RaceRoomId = room.Id;
                reply.roomId = room.Id;
                return;
            }
            // Only Create may carry a sport or options. Any other method that carries them is
            // refused.
            if (request.Sport != null || request.Options != null) throw new ArgumentException("The room controls its sport.");
            if (request.Method == "Join")
            {
                if (session.RaceRoomId != null) throw new ArgumentException("Leave the current room first.");
                RaceRoom room;
                // Room ids must be exactly 24 uppercase hexadecimal characters before they are
                // looked up.
                if (request.RoomId == null || !Regex.IsMatch(request.RoomId, @"\A[A-F0-9]{24}\z") ||
                    !raceRooms.TryGetValue(request.RoomId, out room)) throw new ArgumentException(
                        "That room is unavailable.");
                RefuseRace(room.Match.Join(avatarId, now));
                // Removes any earlier seat for the same avatar, such as one FreeRaceSeat kept with
                // a null ticket because the avatar was still in the match. The rejoining avatar
                // then holds exactly one seat with its current ticket.
                room.Members.RemoveAll(delegate(RaceMember value) { return value.AvatarId == avatarId; });
                room.Members.Add(new RaceMember { Ticket = session.Ticket, AccountId = account.Id, AvatarId = avatarId });
                session.RaceRoomId = room.Id;
                reply.roomId = room.Id;
                return;
            }
            RaceRoom current = RequireRaceRoom(session, request.RoomId);
            reply.roomId = current.Id;
            MatchRelay match = current.Match;
            switch (request.Method)
            {
                case "Leave": LeaveRaceSession(session); break;
                case "Place":
                    if (request.Team == null || request.Place == null)
                        throw new ArgumentException("A team and a place are required.");
                    RefuseRace(match.Place(avatarId, request.Team.Value, request.Place.Value)); break;
                case "BeginLoading":
                    // When the host starts from Lobby, every seated member must have a connected
                    // session. A kept seat with a null ticket has no session, so it blocks the
                    // start as well. Other callers or states leave the decision to BeginLoading.
                    if (match.Host == avatarId && match.State == "Lobby")
                    {
                        foreach (RaceMember member in current.Members)
                        {
                            LocalSession participant = null;
                            if (member.Ticket != null) sessions.TryGetValue(member.Ticket, out participant);
                            if (!RaceConnected(participant))
                                throw new ArgumentException("Wait for every player to reconnect.");
                        }
                    }
                    RefuseRace(match.BeginLoading(avatarId, now)); break;
                case "Ready": RefuseRace(match.Ready(avatarId, now)); break;
                case "Cancel":
                    // Non-hosts are refused here before the match is touched.
                    if (match.Host != avatarId) throw new ArgumentException("Only the host can cancel this room.");
                    match.Cancel("The host cancelled the room.", now); break;
                default: throw new ArgumentException("Unsupported race-room command.");
            }
        }

        /// <summary>
        /// Uses the same counter, fingerprint and replay scheme as inventory requests, with smaller
        /// limits: a method of at most 24 characters, at most 16 options, and a fingerprint of at
        /// most 1024 characters. A counter of int.MaxValue is refused, so LastRaceCounter never
        /// reaches it and LastRaceCounter + 1 cannot wrap to a negative number.
        /// </summary>
        private RaceCommandReply ApplyRace(LocalSession session, RaceCommand request)
        {
            if (request == null || request.Counter < 1 || request.Counter == int.MaxValue || request.Method == null ||
                request.Method.Length > 24) throw new ArgumentException("Invalid race-room request.");
            if (request.Options != null && request.Options.Count > 16)
                throw new ArgumentException("Race-room request exceeds its limit.");
            string fingerprint = json.Serialize(new object[] { request.Counter, request.Method, request.RoomId,
                request.Sport, request.Options == null ? null : MatchRelay.Write(request.Options),
                request.Team, request.Place });
            if (fingerprint.Length > 1024) throw new ArgumentException("Race-room request exceeds its limit.");
            // Room cleanup runs before the counter checks, so even a replayed or refused command
            // evicts players who have left. A replay returns the stored reply even though the
            // rooms may have changed since.
            UpdateRaceRooms();
            if (request.Counter == session.LastRaceCounter)
            {
                if (session.RaceFingerprint != fingerprint)
                    throw new ArgumentException("Race-room counter was reused.");
                return session.RaceReply;
            }
            if (request.Counter != session.LastRaceCounter + 1)
                throw new ArgumentException("Wait for the previous race-room command.");
            RaceCommandReply reply = new RaceCommandReply { counter = request.Counter };
            // As with inventory requests, a refused command is stored as reply.error and still
            // consumes its counter.
            try { DispatchRaceCommand(session, request, reply); }
            catch (ArgumentException error) { reply.error = error.Message; }
            session.LastRaceCounter = request.Counter;
            session.RaceFingerprint = fingerprint;
            session.RaceReply = reply;
            return reply;
        }

        public RaceCommandReply ApplyRaceCommand(string ticket, RaceCommand request)
        {
            // Resolves the ticket and runs cleanup, the counter checks and the dispatch all under
            // gate.
            lock (gate) return ApplyRace(RequireNativeTransport(ticket), request);
        }
    }
}
