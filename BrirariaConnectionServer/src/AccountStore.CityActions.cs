/*
 * Handles a player store's game-side actions: restoring a character's saved city spot after a
 * coordinated activity, flights between cities with one meal, item and handbook use, club pages
 * and rankings, and mailbox letters. Public entry points either take the gate lock themselves or
 * run their work inside InventoryTransaction, then change the in-memory database and call Save. A
 * flight begins in StartNativeFlight, which stores a FlightRecord on the avatar, and it ends
 * through RequestNativeFlightLanding, LandInterruptedFlight or the pending landing that
 * FlightWorld issues. Club and mail helpers answer with anonymous objects for serialization or
 * with text in Lua table form that the client reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MideNix
{
public sealed partial class AccountStore
{
    // Returns the character to where the coordinator found them, undoing the
    // station-return move when the game could not bring the player home.
    internal void RestoreNativeLaunchReturnLocation(LocalLaunchIntent intent)
    {
        // A null intent is refused before the lock is taken, so nothing is read or changed.
        if (intent == null) throw new ArgumentNullException("intent");
        // The checks, the write and the save all happen under gate, so no other gate holder can
        // change the session or the account between them.
        lock (gate)
        {
            // The coordinator ticket must still map to a web session, meaning one that is neither
            // Native nor Sport. That session must belong to the same account, and the account must
            // still be marked in nativeLaunchAccounts. If CompleteNativeLaunchIntent has already
            // run, this check fails.
            LocalSession session = GetSession(intent.CoordinatorTicket);
            if (session == null || session.Native || session.Sport
                || session.AccountId != intent.AccountId
                || !nativeLaunchAccounts.Contains(intent.AccountId))
                throw new UnauthorizedAccessException("The saved city return is no longer owned by this activity.");
            // The return location must be a known city location and the main position must be
            // present and valid. The outdoor position may be null; when it is null, only the main
            // position is checked.
            if (CityLocations.Find(intent.ReturnLocation) == null || intent.ReturnPosition == null
                || !ValidPosition(intent.ReturnPosition)
                || intent.ReturnOutdoorPosition != null
                   && !ValidPosition(intent.ReturnOutdoorPosition))
                throw new ArgumentException("The activity has no valid saved city return position.");
            // Find returns null when no account has the id, and that case is refused below
            // together with a missing avatar.
            AccountRecord account = database.Accounts.Find(
                delegate(AccountRecord value) { return value.Id == intent.AccountId; });
            if (account == null || account.Avatar == null)
                throw new ArgumentException("The saved character is no longer available.");
            // Only the return move is undone if saving fails.
            string savedDatabase = json.Serialize(database);
            // The snapshot was taken after every check passed and before any field changed. The
            // catch therefore restores exactly the state that existed when this operation began to
            // write.
            try
            {
                // All six coordinates and the zone are overwritten together, so the avatar never
                // keeps a mix of old and new position fields.
                account.Avatar.Zone = intent.ReturnLocation;
                account.Avatar.X = intent.ReturnPosition.X;
                account.Avatar.Y = intent.ReturnPosition.Y;
                account.Avatar.Z = intent.ReturnPosition.Z;
                account.Avatar.AngleX = intent.ReturnPosition.AngleX;
                account.Avatar.AngleY = intent.ReturnPosition.AngleY;
                account.Avatar.AngleZ = intent.ReturnPosition.AngleZ;
                // CopyPosition stores a fresh object, or null, so the avatar does not share the
                // intent's CityPosition instance.
                account.Avatar.OutdoorReturn = CopyPosition(intent.ReturnOutdoorPosition);
                Save();
            }
            catch
            {
                // Roll back this operation's own memory before rethrowing.
                database = json.Deserialize<AccountDatabase>(savedDatabase);
                // The database field now holds a newly deserialized graph. Any record references
                // taken before the failure, such as account, belong to the discarded graph.
                throw;
            }
        }
    }

    /// <summary>
    /// Copies all six fields into a new CityPosition. A null input gives null, which clears
    /// OutdoorReturn when it is assigned.
    /// </summary>
    static CityPosition CopyPosition(CityPosition value)
    {
        return value == null ? null : new CityPosition
        {
            X = value.X, Y = value.Y, Z = value.Z,
            AngleX = value.AngleX, AngleY = value.AngleY, AngleZ = value.AngleZ
        };
    }

    /// <summary>
    /// Unlike the restore method, a null intent is ignored quietly here instead of raising an
    /// error.
    /// </summary>
    internal void CompleteNativeLaunchIntent(LocalLaunchIntent intent)
    {
        if (intent == null) return;
        // Takes gate and then calls the Locked variant, which assumes its caller already holds
        // gate.
        lock (gate) CompleteNativeLaunchIntentLocked(intent);
    }

    void CompleteNativeLaunchIntentLocked(LocalLaunchIntent intent)
    {
        // Clears three traces of the launch: the account's mark, the coordinator session, and
        // every native grant that was issued from that web ticket.
        nativeLaunchAccounts.Remove(intent.AccountId);
        sessions.Remove(intent.CoordinatorTicket);
        // The keys are copied into a list first because entries are removed from
        // nativeLaunchGrants while the loop runs over them.
        List<string> grantTickets = new List<string>(nativeLaunchGrants.Keys);
        foreach (string native in grantTickets)
        {
            NativeLaunchGrant grant = nativeLaunchGrants[native];
            // Several grants can share one WebTicket, and every one that matches is removed.
            if (grant.WebTicket == intent.CoordinatorTicket)
                nativeLaunchGrants.Remove(native);
        }
    }

    // A class is 1-based everywhere outside this line.
    static int FlightClassNumber(string name)
    {
        // A null or empty name means class 3. Any other name must match an entry exactly, with
        // case sensitivity. For example, the name at index 0 gives class 1.
        if (string.IsNullOrEmpty(name)) return 3;
        int index = Array.IndexOf(flightClassNames, name);
        // An unknown name throws instead of falling back to the default, so a misspelled class
        // stops the flight before anything is written.
        if (index < 0) throw new ArgumentException("That cabin class is unknown.");
        return index + 1;
    }

    // The city a scene names, which is how the game tells them apart.
    static string FlightCity(string scene)
    {
        // The city is the second segment when the scene is split on '/'. For example,
        // "Decor/France2/Decor_Fra2F_Out_A" gives "France2". A scene with no slash, or a null
        // scene, gives null.
        if (scene == null) return null;
        string[] part = scene.Split('/');
        return part.Length > 1 ? part[1] : null;
    }

    // A cabin is no destination of its own, and nobody travels while in the air.
    void RefuseCabinTravel(AccountRecord account, string scene)
    {
        // Two separate refusals apply. The first is a cabin chosen as the destination; the second
        // is a character who is currently standing in a cabin.
        if (CityLocations.IsCabin(scene))
            throw new ArgumentException("That location is unavailable in this tour.");
        if (account != null && account.Avatar != null && CityLocations.IsCabin(account.Avatar.Zone))
            throw new ArgumentException("Wait for the plane to land.");
    }

    // Seats them in the air.
    object StartNativeFlight(string nativeTicket, LocalSession session, AccountRecord account,
        string homeRegion, CityLocation destination, string className)
    {
        // The class number chooses the cabin by its zero-based index. An unnamed class gives 3, so
        // the character boards Cabins[2].
        int classNumber = FlightClassNumber(className);
        CityLocation cabin = CityLocations.Cabins[classNumber - 1];
        // Origin stays null when no airport is in homeRegion. When several airports match, the
        // last one in the array wins.
        string origin = null;
        string[] airport = { "Decor/Arabia1/Decor_Ara1F_Out_A", "Decor/France2/Decor_Fra2F_Out_A",
                             "Decor/England2/Decor_Eng2F_Out_A" };
        foreach (string scene in airport)
            if (CityLocations.Find(scene).Region == homeRegion) origin = scene;
        // The travel to the cabin is requested before the FlightRecord is written. If the request
        // throws, no flight is recorded and nothing is saved.
        RequestNativeTourTravel(nativeTicket, cabin.Scene, true);
        account.Avatar.Flight = new FlightRecord { From = origin, To = destination.Scene, Class = classNumber };
        Save();
        // travelId is read after the travel request, so the client gets the session's id as it
        // stands after that request.
        return new
        {
            travelId = session.TravelRequestedId,
            scene = destination.Scene,
            name = destination.Name,
            region = destination.Region,
            cabin = cabin.Scene,
            flightClass = flightClassNames[classNumber - 1]
        };
    }

    internal object RequestNativeFlightLanding(string nativeTicket, string city)
    {
        lock (gate)
        {
            // The session, the player and tour mode are each checked before the flight is read,
            // all under gate.
            LocalSession session = RequireNativeTransport(nativeTicket);
            AccountRecord account = RequirePlayer(nativeTicket);
            RequireNativeTour(session, account);
            FlightRecord flight = account.Avatar.Flight;
            // Both a FlightRecord and a cabin zone are required. A record that is still pending
            // after the character has left the cabin is refused here.
            if (flight == null || !CityLocations.IsCabin(account.Avatar.Zone))
                throw new ArgumentException("Your character is not on a flight.");
            // Either the destination scene or its city name is accepted.
            if (string.IsNullOrEmpty(city) || (city != flight.To && city != FlightCity(flight.To)))
                throw new ArgumentException("This flight does not land there.");
            // The travel always goes to the stored destination scene, whichever form the caller
            // named. For a flight to "Decor/France2/...", both "France2" and the full scene are
            // accepted. The flight ends once its landing travel has been issued.
            object travel = RequestNativeTourTravel(nativeTicket, flight.To, true);
            account.Avatar.Flight = null;
            Save();
            return travel;
        }
    }

    // Restores the health and marks the flight's one meal as eaten.
    internal object EatNativeFlightMeal(string nativeTicket, string operationId)
    {
        // The meal runs as an InventoryTransaction under the kind "flight-meal" and the caller's
        // operationId. The delegate's return value becomes the answer.
        return InventoryTransaction(nativeTicket, operationId, "flight-meal",
            delegate(AccountRecord account)
            {
                FlightRecord flight = account.Avatar.Flight;
                if (flight == null || !CityLocations.IsCabin(account.Avatar.Zone))
                    throw new ArgumentException("Your character is not on a flight.");
                if (flight.Eaten)
                    throw new ArgumentException("You have already eaten on this flight.");
                // Health is first advanced to the present, so the meal adds to the value the
                // character already has now.
                AdvanceAvatarHealth(account, DateTime.UtcNow);
                int before = account.Avatar.CurrentHealth;
                // The result is capped at MaxHealth, and checked makes an overflow throw instead
                // of wrapping. For example, with health 90, a maximum of 100 and 20 default
                // points, the result is 100.
                int after = Math.Min(account.Avatar.MaxHealth,
                    checked(before + HealthConfiguration.DefaultHealthPoints));
                account.Avatar.CurrentHealth = after;
                account.Avatar.HealthState = StateFor(after, account.Avatar.MaxHealth);
                // The meal is marked eaten only after the new health is known. Each FlightRecord
                // allows one meal, and a new flight brings a new record.
                flight.Eaten = true;
                // The quest event reuses operationId as its event id and reports health before and
                // after the meal.
                ApplyQuestEvent(account, new QuestEvent
                {
                    EventId = operationId,
                    Kind = "HealthChanged",
                    AvatarId = account.Avatar.Id,
                    ContextId = account.Avatar.Zone,
                    HealthBefore = before,
                    HealthAfter = after,
                    MaxHealth = account.Avatar.MaxHealth
                });
                // Returns the real gain. At full health the gain is 0, yet the meal is still
                // marked as eaten.
                return after - before;
            });
    }

    // A flight cut short takes the character back where they boarded, or to
    // the default spot, and leaves the landing pending for the session.
    void LandInterruptedFlight(LocalSession session, AccountRecord account)
    {
        // Does nothing when there is no avatar or when the avatar is not in a cabin.
        AvatarRecord avatar = account.Avatar;
        if (avatar == null || !CityLocations.IsCabin(avatar.Zone)) return;
        FlightRecord flight = avatar.Flight;
        // From and to stay null when there is no flight or when a scene is unknown.
        CityLocation from = flight == null ? null : CityLocations.Find(flight.From);
        CityLocation to = flight == null ? null : CityLocations.Find(flight.To);
        // The character returns to the boarding scene only when that location is known and a valid
        // outdoor return position exists.
        if (from != null && avatar.OutdoorReturn != null && ValidPosition(avatar.OutdoorReturn))
        {
            CityPosition spot = avatar.OutdoorReturn;
            avatar.Zone = from.Scene;
            avatar.X = spot.X; avatar.Y = spot.Y; avatar.Z = spot.Z;
            avatar.AngleX = spot.AngleX; avatar.AngleY = spot.AngleY; avatar.AngleZ = spot.AngleZ;
        }
        else
        {
            // A fresh AvatarRecord is used only for its default zone and coordinates. The angles
            // are zeroed and OutdoorReturn is cleared.
            AvatarRecord defaults = new AvatarRecord();
            avatar.Zone = defaults.Zone;
            avatar.OutdoorReturn = null;
            avatar.X = defaults.X; avatar.Y = defaults.Y; avatar.Z = defaults.Z;
            avatar.AngleX = 0.0; avatar.AngleY = 0.0; avatar.AngleZ = 0.0;
        }
        // A landing is left pending only when the destination is known and differs from where the
        // avatar now stands. Flight is kept while the landing is pending so that FlightWorld can
        // still report it and issue it.
        session.FlightLanding = (to == null || to.Scene == avatar.Zone) ? null : to.Scene;
        if (session.FlightLanding == null) avatar.Flight = null;
        // Saves the landed position and the kept or cleared Flight, even when no landing is left
        // pending.
        Save();
    }

    // The flight as the client reads it: departure and destination cities,
    // the class and whether the meal was eaten.
    string FlightWorld(LocalSession session, AccountRecord self)
    {
        // An empty string adds nothing to the world text.
        if (self == null || self.Avatar == null) return "";
        // A pending landing is requested once travel has settled and the
        // world was last updated within ten seconds.
        if (session.FlightLanding != null && session.TourEnabled
            && session.TravelRequestedId <= session.TravelCompletedId)
        {
            // This is the time since the last world update. If the last update was 4 seconds ago,
            // the landing is issued; if it was 11 seconds ago, it waits.
            TimeSpan sinceUpdate = DateTime.UtcNow - session.LastWorldUpdateUtc;
            // The landing is held back while the account is still marked for a native launch.
            if (sinceUpdate.TotalSeconds <= 10.0 && !nativeLaunchAccounts.Contains(self.Id))
            {
                // Queues the landing as a travel. Raising TravelRequestedId puts it above
                // TravelCompletedId until the client finishes, and clearing FlightLanding and
                // Flight makes sure the landing fires only once.
                session.TravelScene = session.FlightLanding;
                session.TravelError = null;
                session.TravelRequestedId++;
                session.FlightLanding = null;
                self.Avatar.Flight = null;
            }
        }
        // Flight is read again after the possible clearing, so the update that issues the landing
        // already reports no flight.
        FlightRecord flight = self.Avatar.Flight;
        // A class outside 1 to 3, or a scene with no city segment, hides the flight completely.
        if (flight == null || flight.Class < 1 || flight.Class > 3
            || FlightCity(flight.From) == null || FlightCity(flight.To) == null) return "";
        // For example, a second-class flight from "Decor/Arabia1/..." to "Decor/England2/..." with
        // the meal not eaten gives ",flight={from=…,to=…,class=2,eaten=false}". The city names
        // pass through LuaString.
        return ",flight={from=" + LuaString(FlightCity(flight.From))
            + ",to=" + LuaString(FlightCity(flight.To))
            + ",class=" + flight.Class
            + ",eaten=" + (flight.Eaten ? "true" : "false") + "}";
    }

    /// <summary>
    /// experience is 0 whenever the method returns false.
    /// </summary>
    internal static bool TryGeneralHandbook(string code, out int experience)
    {
        experience = 0;
        // A null code uses Match.Empty, whose Success is false.
        Match match = code == null ? Match.Empty : generalHandbookCode.Match(code);
        if (!match.Success) return false;
        // Group 1 is read with invariant digits, whatever the thread's culture is.
        experience = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        // A handbook worth no experience is not one to use.
        return experience >= 1;
    }

    internal static bool IsExperienceDevice(string code)
    {
        // A null code is never a device.
        return code != null && deviceCode.IsMatch(code);
    }

    // The activity an equipped device stands for; a general device stands
    // for the first.
    internal static int ExperienceItemActivityId(string code)
    {
        // Group 1 is the sport tag. "GNR" gives 0, and any other tag gives its index in
        // buffSports, or -1 when the tag is not listed there.
        Match match = code == null ? Match.Empty : experienceItemSport.Match(code);
        if (!match.Success) return -1;
        if (match.Groups[1].Value == "GNR") return 0;
        return Array.IndexOf(buffSports, match.Groups[1].Value);
    }

    // The device carried in the inventory, if any.
    string HeldExperienceDevice(AccountRecord account)
    {
        // Any missing link in the chain, including the item catalog, gives null rather than an
        // error.
        if (account == null || account.Inventory == null
            || account.Inventory.Goods == null || itemCatalog == null) return null;
        // The first experience device in inventory order is the one returned.
        foreach (OwnedGood owned in account.Inventory.Goods)
        {
            if (owned == null) continue; // a hand-edited gap mid-list
            OriginalItem value;
            // Items.Get signals an unknown id with ArgumentException, and that entry is skipped.
            try { value = Items.Get(owned.ItemId); }
            catch (ArgumentException) { continue; } // a hand-edited id
            if (IsExperienceDevice(value.data.code)) return value.data.code;
        }
        return null;
    }

    // What the game's UI would have said instead of using the item.
    internal static string ItemRefusal(OriginalItem item)
    {
        // A null item or null data gives empty code and category, which ends at the generic
        // refusal.
        string code = item != null && item.data != null ? item.data.code ?? "" : "";
        string category = item != null && item.data != null ? item.data.category ?? "" : "";
        // Categories are tested in order, and inside BuffItem the specific codes are tested before
        // the general event gift.
        if (category == "BuffItem")
        {
            if (code == "BUFF_TNS_XP_JHN_01")
                return "This gave 5% more tennis experience, but the game's files do not say for "
                    + "how long, so it cannot be used. It stays in your bag.";
            // The prefix test is ordinal, so it does not depend on culture or case folding.
            if (code.StartsWith("BUFF_ALL_XP_RNS_", StringComparison.Ordinal))
                return "The Airness Success products raised the experience won in games. By how "
                    + "much and for how long is not in the game's files, so it cannot be used. "
                    + "It stays in your bag.";
            if (code.IndexOf("_XMAS_", StringComparison.Ordinal) >= 0)
                return "This Christmas treat boosted your performance. What it raised, by how "
                    + "much and for how long is not in the game's files, so it cannot be used. "
                    + "It stays in your bag.";
            return "This is a gift from a past event. The game's files do not say what it did, "
                + "so it cannot be used. It stays in your bag.";
        }
        if (category == "BoostItem")
            return "A sponsor's boost raised the experience earned in every sport for a time. "
                + "By how much and for how long is not in the game's files, so it cannot be "
                + "used. It stays in your bag.";
        if (category == "ExperienceItem")
        {
            // Inside ExperienceItem, cup prizes get their own message. Everything else there is
            // treated as a handbook without a stated amount.
            if (cupPackCode.IsMatch(code))
                return "This cup prize gave experience points. How many is not in the game's "
                    + "files, so it cannot be opened. It stays in your bag.";
            return "This handbook gave experience points, but unlike the \"Common\" handbooks it "
                + "does not say how many, so it cannot be read. It stays in your bag.";
        }
        if (category == "BuffCertificate")
        {
            // A certificate that is not an experience device belongs to an ended offer. A device
            // certificate is explained as a passive bonus.
            if (!IsExperienceDevice(code))
                return "This certificate belongs to an offer that has ended, and the game's "
                    + "files do not say what it gave. It stays in your bag.";
            return "There is nothing to do with it: while it is in your bag you gain "
                + DevicePercent.ToString(CultureInfo.InvariantCulture)
                + "% more experience in every sport. It stays in your bag.";
        }
        if (category == "GoodPack")
            return "What this gift held was known to the server only, so it cannot be opened. "
                + "It stays in your bag.";
        return "This is not an item you use. It stays in your bag.";
    }

    // The outdoor sellers that also teach a handbook, known by their Title.
    bool IsHandbookTrainer(OriginalQuestNpc npc)
    {
        // The conditions short-circuit in order, so the Title lookup runs only after the catalog,
        // the handbook sales and the outdoor scene have all passed.
        string title;
        return npc != null && npc.Attributes != null && itemCatalog != null
            && itemCatalog.Prices.SellsHandbooks
            && CityLocations.IsOutdoor(npc.Scene)
            && npc.Attributes.TryGetValue("Title", out title)
            && ShopSellerProfile.HandbookTrainerActivity(title) != null;
    }

    object ConsumeGeneralHandbook(AccountRecord account, OwnedGood good, OriginalItem item,
        string operationId)
    {
        int experience;
        // The checks run in order: a valid general handbook, configured progression, and a level
        // below the maximum. Only after all three is any state changed.
        if (!TryGeneralHandbook(item.data.code, out experience))
            throw new ArgumentException(ItemRefusal(item));
        if (progressionRules == null)
            throw new ArgumentException("Experience is not configured.");
        if (ActivityLevel(account, "Identity") >= progressionRules.MaximumLevel)
            throw new ArgumentException("You have already reached the maximum general level.");
        // Experience is added before the good is removed. If AddExperience throws, the handbook
        // stays in the bag.
        AddExperience(account, "Identity", experience, false);
        // Removes this exact OwnedGood, so other copies of the same item stay in the inventory.
        account.Inventory.Goods.Remove(good);
        ApplyQuestEvent(account, new QuestEvent
        {
            EventId = operationId,
            Kind = "ItemUsed",
            AvatarId = account.Avatar.Id,
            ContextId = account.Avatar.Zone,
            OwnedGoodId = good.Id,
            ItemTypeId = item.id
        });
        // The answer names the code, the Identity activity and the experience that was granted.
        return new
        {
            used = item.data.code,
            activity = "Identity",
            experience = experience
        };
    }

    // The president dissolves the club: every member and pending invitation
    // is released.
    void DisbandClub(PlayerClub club)
    {
        // The club stays in the store, marked Disbanded with no members. Only pending invitations
        // to it are canceled, and answered ones are left as they are.
        club.Disbanded = true;
        club.Members.Clear();
        foreach (CommunityMail mail in database.Mail)
            if (mail.ClubId == club.Id && mail.Kind == "clubInvitation"
                && mail.Invitation == "pending") mail.Invitation = "canceled";
    }

    // Leaving is refused while the other members would be left without a
    // president. Alone in it, the club disbands with them.
    void LeaveClubFromPage(AccountRecord account, PlayerClub club)
    {
        // For example, a president with 3 members is refused. A president who is alone is removed,
        // the count drops to 0 and the club disbands.
        if (club.PresidentId == account.Avatar.Id && club.Members.Count > 1)
            throw new ArgumentException("Pass the presidency on or disband before leaving.");
        // For anyone who is not president, leaving simply removes their id. Disbanding follows
        // only when nobody is left.
        club.Members.Remove(account.Avatar.Id);
        if (club.Members.Count == 0) DisbandClub(club);
    }

    // The quick sums the treasury page offers, each moving one way behind
    // one confirm click.
    void GiveToClub(AccountRecord account, PlayerClub club, string value)
    {
        int sum;
        // NumberStyles.None accepts bare digits only, with no sign, spaces or separators. The sum
        // must also be one of clubGiftAmounts.
        if (!int.TryParse(value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out sum)
            || Array.IndexOf(clubGiftAmounts, sum) < 0)
            throw new ArgumentException("Choose how much Silver to give.");
        if (account.Inventory.Silver < sum)
            throw new ArgumentException("You do not have that much Silver.");
        // This guard keeps Treasury from overflowing. With a treasury 5 below int.MaxValue, a gift
        // of 10 is refused.
        if (club.Treasury > int.MaxValue - sum)
            throw new ArgumentException("The treasury has reached its limit.");
        if (club.Gifts == null) club.Gifts = new List<ClubGift>();
        ClubGift mine = club.Gifts.Find(
            delegate (ClubGift g) { return g.AvatarId == account.Avatar.Id; });
        // A new giver joins the list by displacing the oldest entry, so the
        // list stays bounded however many members give once.
        if (mine == null)
        {
            // The list is capped at 200. A new giver at the cap drops the first entry, and the
            // treasury keeps its balance.
            if (club.Gifts.Count >= 200) club.Gifts.RemoveAt(0);
            mine = new ClubGift { AvatarId = account.Avatar.Id };
            club.Gifts.Add(mine);
        }
        // Silver moves only after every check has passed, so a refusal leaves the player, the
        // treasury and the gift list unchanged.
        account.Inventory.Silver -= sum;
        club.Treasury += sum;
        mine.Silver += sum;
        mine.Name = account.Avatar.Name;
        mine.Utc = DateTime.UtcNow.ToString("o");
    }

    // Runs one act on the member's own club and answers with the club page
    // built again afterwards.
    object ClubPageCommand(LocalSession session, string action, string value, string operation)
    {
        // The length limits apply before anything else, and the action and value also make up the
        // transaction's kind string.
        if (string.IsNullOrEmpty(action) || action.Length > 24 || (value != null && value.Length > 600))
            throw new ArgumentException("Unknown club action.");
        return InventoryTransaction(session.Ticket, operation, "clubpage:" + action + ":" + value,
            delegate (AccountRecord account) {
            // The club is looked up inside the transaction, so the membership checked is the one
            // that is then changed.
            EnsureCommunity();
            PlayerClub club = MemberClub(account.Avatar.Id);
            if (club == null) throw new ArgumentException("You are not in a club.");
            if (action == "leave") LeaveClubFromPage(account, club);
            else if (action == "give") GiveToClub(account, club, value);
            else
            {
                // Leaving and giving are open to any member, and every other action requires the
                // president.
                if (club.PresidentId != account.Avatar.Id)
                    throw new ArgumentException("Only the president can manage the club.");
                if (action == "transfer")
                {
                    // The new president must be given as bare digits, must not be the caller and
                    // must already be a member.
                    int other;
                    if (!int.TryParse(value, System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out other)
                        || other == account.Avatar.Id || !club.Members.Contains(other))
                        throw new ArgumentException("Choose another member of your club.");
                    club.PresidentId = other;
                }
                else if (action == "disband") DisbandClub(club);
                else if (action == "emblem") StepClubEmblem(club, value);
                else throw new ArgumentException("Unknown club action.");
            }
            // The page is rebuilt after the change, inside the same transaction.
            return ClubPage(account); });
    }

    static string ClubSilver(int silver)
    {
        // Formats with thousands separators in the invariant culture, so 12345 gives "12,345
        // Silver".
        return silver.ToString("N0", CultureInfo.InvariantCulture) + " Silver";
    }

    // One option row carrying the act and its value so the client can route
    // its clicks.
    static object ClubActionRow(string act, string value, string confirm, params string[] cells)
    {
        // Option rows are never marked as the viewer's own and carry the action, value and confirm
        // text for routing.
        return new
        {
            own = false,
            cells = cells,
            act = act,
            value = value,
            confirm = confirm
        };
    }

    // The club page's right pane: the treasury as a table (balance first,
    // then the givers), then the sums and acts as option rows.
    void ClubPageExtras(AccountRecord account, PlayerClub club, List<object> sections)
    {
        bool president = club.PresidentId == account.Avatar.Id;
        string silverHeader = "Silver";
        List<object> gifts = new List<object>();
        // The balance row always comes first, ahead of the sorted givers.
        gifts.Add(OverviewRow(false, new[] { "Balance", ClubSilver(club.Treasury) }));
        if (club.Gifts != null)
        {
            // Largest gift first, ties by name.
            List<ClubGift> listed = new List<ClubGift>(club.Gifts);
            // A copy is sorted so that the stored order, which decides which entry is evicted,
            // stays as it was. For example, gifts of 50 by B, 50 by A and 100 by C list as C, A,
            // B.
            listed.Sort(delegate (ClubGift left, ClubGift right) {
                int order = right.Silver.CompareTo(left.Silver);
                return order != 0 ? order : string.CompareOrdinal(left.Name, right.Name); });
            foreach (ClubGift gift in listed)
                gifts.Add(OverviewRow(gift.AvatarId == account.Avatar.Id,
                    new[] { gift.Name, ClubSilver(gift.Silver) }));
        }
        sections.Add(OverviewSection("Treasury", gifts, new[] { 13, 12 }, new[] { "Given by", silverHeader }));
        List<object> menu = new List<object>();
        // Only the sums the player can afford are offered. When none can be afforded, the section
        // is left out.
        foreach (int sum in clubGiftAmounts)
            if (account.Inventory != null && account.Inventory.Silver >= sum)
                menu.Add(ClubActionRow("give", sum.ToString(CultureInfo.InvariantCulture),
                    "Click again to give " + ClubSilver(sum), "Give " + ClubSilver(sum)));
        if (menu.Count > 0)
            sections.Add(OverviewSection("Give to the treasury", menu, new[] { 1 }, new string[0]));
        ClubEmblemRows(club, president, sections);
        List<object> acts = new List<object>();
        // The leave row appears for members who are not president and for a president who is
        // alone, which matches what LeaveClubFromPage allows.
        if (!president || club.Members.Count == 1)
            acts.Add(ClubActionRow("leave", "",
                club.Members.Count == 1 ? "Click again: the club disbands" : "Click again to leave the club",
                "Leave the club"));
        if (president) acts.Add(ClubActionRow("disband", "", "Click again to disband the club", "Disband the club"));
        sections.Add(OverviewSection(president ? "President" : "Membership", acts, new[] { 1 }, new string[0]));
        // The transfer list appears only when there are other members. Members whose SocialAvatar
        // is null are skipped.
        if (president && club.Members.Count > 1)
        {
            List<object> transfer = new List<object>();
            foreach (int other in club.Members)
                if (other != club.PresidentId)
                {
                    AccountRecord chosen = SocialAvatar(other);
                    if (chosen != null) transfer.Add(ClubActionRow("transfer",
                        other.ToString(CultureInfo.InvariantCulture), "Click again to pass it on", chosen.Avatar.Name));
                }
            if (transfer.Count > 0)
                sections.Add(OverviewSection("Pass the presidency to", transfer, new[] { 1 }, new string[0]));
        }
    }

    // The ranking of clubs by the sum of their members' experience in one
    // activity, capped and widened with the requester's own club.
    object ClubRankingPage(AccountRecord account, string activity)
    {
        // The activity must be listed, and "City" is ranked by Identity experience.
        if (activity == null || Array.IndexOf(overviewActivities, activity) < 0)
            throw new ArgumentException("Unknown overview activity.");
        string progressActivity = activity == "City" ? "Identity" : activity;
        PlayerClub mine = ClubOrNone(account.Avatar.Id);
        List<KeyValuePair<PlayerClub, long>> ordered = new List<KeyValuePair<PlayerClub, long>>();
        // Clubs count only when community data is at version 1, and disbanded clubs are skipped.
        // Points are summed as long.
        if (database.CommunityVersion == 1 && database.Clubs != null)
            foreach (PlayerClub club in database.Clubs)
                if (!club.Disbanded)
                {
                    long points = 0;
                    foreach (int memberId in club.Members)
                    {
                        AccountRecord member = SocialAvatar(memberId);
                        if (member != null)
                            points += ReadProgress(member, progressActivity).Experience;
                    }
                    ordered.Add(new KeyValuePair<PlayerClub, long>(club, points));
                }
        // Clubs are sorted by points, highest first, with ties broken by ordinal name.
        ordered.Sort(delegate (KeyValuePair<PlayerClub, long> left, KeyValuePair<PlayerClub, long> right) {
            int order = right.Value.CompareTo(left.Value);
            return order != 0 ? order : string.CompareOrdinal(left.Key.Name, right.Key.Name); });
        List<object> rows = new List<object>();
        for (int index = 0; index < ordered.Count; index++)
        {
            KeyValuePair<PlayerClub, long> entry = ordered[index];
            // The own club is matched by reference to the same PlayerClub object found by
            // ClubOrNone.
            bool own = ReferenceEquals(entry.Key, mine);
            // Keeps the first OverviewRankingRows rows and the own club at its real rank. For
            // example, with 10 rows and the own club 14th, the rows are 1 to 10 and then 14.
            if (index < OverviewRankingRows || own)
                rows.Add(OverviewRow(own, new[] { (index + 1).ToString(CultureInfo.InvariantCulture),
                    ordered[index].Key.Name, ordered[index].Key.Members.Count.ToString(CultureInfo.InvariantCulture),
                    ordered[index].Value.ToString(CultureInfo.InvariantCulture) }));
        }
        List<object> sections = new List<object>();
        // With no rows, the section is left out and sections is empty.
        if (rows.Count > 0)
            sections.Add(OverviewSection("Club ranking", rows, new[] { 3, 13, 5, 7 },
                new[] { "#", "Club", "Members", "Points" }));
        return new { view = "ClubRanking", activity = activity, sections = sections.ToArray() };
    }

    // Every running character's club, keyed by avatar id; empty until the
    // community data exists.
    string ClubWorldSnapshot()
    {
        // Gives an empty string before the community data exists.
        if (database.CommunityVersion != 1 || database.Clubs == null) return "";
        StringBuilder builder = new StringBuilder();
        HashSet<int> listed = new HashSet<int>();
        // Only active native sessions count, and the listed set keeps an avatar with several
        // sessions from appearing twice.
        foreach (LocalSession other in sessions.Values)
        {
            if (!other.Native || !other.Active) continue;
            AccountRecord account = database.Accounts.Find(
                delegate (AccountRecord value) { return value.Id == other.AccountId; });
            if (account == null || account.Avatar == null || !listed.Add(account.Avatar.Id)) continue;
            PlayerClub club = ClubOrNone(account.Avatar.Id);
            if (club == null) continue;
            if (builder.Length > 0) builder.Append(',');
            builder.Append('[').Append(account.Avatar.Id.ToString(CultureInfo.InvariantCulture)).Append("]={id=")
                .Append(club.Id.ToString(CultureInfo.InvariantCulture)).Append(",name=")
                .Append(ServiceLua(club.Name)).Append(",presidentId=").Append(club.PresidentId.ToString(CultureInfo.InvariantCulture));
            AppendClubEmblem(builder, club);
            builder.Append('}');
        }
        // For example, avatar 7 in club 3 gives ",clubs={[7]={id=3,name=…,presidentId=…}}"
        // followed by the emblem fields. With no members in clubs the result is ",clubs={}".
        return ",clubs={" + builder + "}";
    }

    // The club's chat channel, or 0 for a player without a club.
    long ClubChatId(int avatarId)
    {
        // A player without a club gets 0 instead of a channel id.
        PlayerClub club = ClubOrNone(avatarId);
        return club == null ? 0 : club.Id;
    }

    // The error carries its code as a bracketed token the client can act on.
    static ArgumentException PostalFault(string code, string text)
    {
        // For example, the code "MAIL_NOT_FOUND" turns the text into "This letter is not in your
        // mailbox. [MAIL_NOT_FOUND]".
        return new ArgumentException(text + " [" + code + "]");
    }

    // A letter's date as Unix seconds; the store keeps DateTime.UtcNow.ToString("o").
    static long PostalSeconds(string utc)
    {
        DateTime value;
        // A value that cannot be parsed gives 0. RoundtripKind keeps the stored kind or offset,
        // and the cast drops fractions, so a time 100.9 seconds after the epoch gives 100.
        if (!DateTime.TryParse(utc, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out value)) return 0;
        return (long)(value.ToUniversalTime()
            - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }

    // Resolves a letter id against its owner only, so a forged id names
    // nothing here.
    CommunityMail NativeLetter(AccountRecord account, long id)
    {
        // A letter is found only when its id matches, its mailbox is the caller's avatar and it is
        // not deleted.
        EnsureCommunity();
        CommunityMail mail = database.Mail.Find(delegate (CommunityMail m) {
            return m.Id == id && m.MailboxId == account.Avatar.Id && m.Status != "deleted"; });
        if (mail == null) throw PostalFault("MAIL_NOT_FOUND", "This letter is not in your mailbox.");
        return mail;
    }

    // One letter as the game's mailbox reads it.
    static object NativeMail(CommunityMail mail)
    {
        // Only the "returned" status switches the shown sender to the recipient.
        bool returned = mail.Status == "returned";
        // The sender of a returned letter is its addressee.
        return new
        {
            id = mail.Id,
            type = "USER_MAIL",
            from = returned ? mail.Recipient : mail.Sender,
            subject = mail.Subject,
            message = mail.Body,
            date = PostalSeconds(mail.CreatedUtc),
            expirationDate = -1,
            read = mail.ReadUtc != null,
            goldValue = mail.Silver,
            goldTakenOrPaid = false,
            hasItem = mail.Goods.Count > 0,
            returned = returned
        };
    }
}
}
