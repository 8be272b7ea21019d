/*
 * Tracks a signed-in player's place in the city and turns room-change requests into confirmed
 * moves. RequestTravel records a destination by raising the game session's TravelRequestedId.
 * PollWorldBridge then reads each native session's "-state.json" companion file, checks it and
 * applies the position, and counts the move as complete only when the file echoes that request. It
 * then writes a Lua world snapshot for every session. Profile and world text come from LuaAvatar,
 * and all shared state (sessions, accounts, travel counters) is touched under the gate lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MideNix {
public sealed partial class AccountStore {

    /// <summary>
    /// Finds the first active native session of the ticket's account and reports its state. With no
    /// avatar or an unknown zone it falls back to region "Arabia" and a fixed outdoor scene.
    /// pending stays true while TravelRequestedId is ahead of TravelCompletedId.
    /// </summary>
    public object WorldStatus(string webTicket) {
      lock (gate) {
        AccountRecord account = GetAccount(webTicket);
        if (account == null) throw new UnauthorizedAccessException("Please log in again.");
        LocalSession session = null;
        foreach (LocalSession candidate in sessions.Values) {
          if (candidate.Native && candidate.AccountId == account.Id && candidate.Active) { session = candidate; break; }
        }
        CityLocation location = account.Avatar == null ? null : CityLocations.Find(account.Avatar.Zone);
        return new {
          connected = session != null,
          tour = session != null && session.TourEnabled,
          scene = location == null ? null : location.Scene,
          location = location == null ? null : location.Name,
          region = location == null ? "Arabia" : location.Region,
          outside = location == null ? "Decor/Arabia1/Decor_Ara1F_Out_A" : CityLocations.OutdoorFor(location.Scene),
          pending = session != null && session.TravelRequestedId > session.TravelCompletedId,
          error = session == null ? null : session.TravelError
        };
      }
    }

    /// <summary>
    /// The ticket must belong to a web-linked session, not a native or sport one. The same
    /// account's native session must be active, in tour mode and updated within the last 10
    /// seconds. For example, requested 3 and completed 3 returns 4, which stays pending until a
    /// poll accepts completed id 4.
    /// </summary>
    public int RequestTravel(string webTicket, string scene) {
      lock (gate) {
        LocalSession linked = GetSession(webTicket);
        if (linked == null || linked.Native || linked.Sport) throw new UnauthorizedAccessException("Please sign in on the account page.");
        if (CityLocations.Find(scene) == null) throw new ArgumentException("That location is unavailable in this tour.");
        // RefuseCabinTravel runs after the scene is known to exist and before any session field is
        // written.
        RefuseCabinTravel(GetAccount(webTicket), scene); LocalSession session = null;
        foreach (LocalSession candidate in sessions.Values) {
          if (candidate.Native && candidate.AccountId == linked.AccountId && candidate.Active) { session = candidate; break; }
        }
        if (session == null || !session.TourEnabled || (DateTime.UtcNow - session.LastWorldUpdateUtc).TotalSeconds > 10.0)
          throw new ArgumentException("Enter the local city tour and wait for your character to appear first.");
        // Only one room change may be in flight per session.
        if (session.TravelRequestedId > session.TravelCompletedId) throw new ArgumentException("Wait for the current room change to finish.");
        // Clearing TravelError stops WorldStatus from reporting the previous request's failure.
        session.TravelScene = scene; session.TravelError = null;
        return ++session.TravelRequestedId;
      }
    }

    /// <summary>
    /// The "R" format with the invariant culture always uses '.' as the decimal point and
    /// round-trips the double, so 0.1 is written as 0.1 whatever the machine's locale.
    /// </summary>
    private static string Number(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Backslashes are escaped before quotes so the backslashes added for quotes are not doubled.
    /// For example, a"b becomes "a\"b".
    /// </summary>
    private static string LuaString(string value) { return "\"" + value.Replace("\\","\\\\").Replace("\"","\\\"") + "\""; }
    private static string LuaPosition(CityPosition p) {
      return "{x=" + Number(p.X) + ",y=" + Number(p.Y) + ",z=" + Number(p.Z) + ",ax=" + Number(p.AngleX) + ",ay=" + Number(p.AngleY) + ",az=" + Number(p.AngleZ) + "}";
    }
    /// <summary>
    /// Requires a non-null position whose six coordinates all pass Finite.
    /// </summary>
    private static bool ValidPosition(CityPosition p) {
      return p != null && Finite(p.X) && Finite(p.Y) && Finite(p.Z) && Finite(p.AngleX) && Finite(p.AngleY) && Finite(p.AngleZ);
    }
    /// <summary>
    /// Writes the whole text to a ".tmp" sibling first, then swaps it in with File.Replace or
    /// File.Move, so the target never holds a partial write. An IOException during the swap is
    /// swallowed and the caller continues.
    /// </summary>
    private void AtomicText(string path, string text) {
      string temp = path + ".tmp";
      File.WriteAllText(temp, text, new UTF8Encoding(false));
      try {
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
      } catch (IOException) { }
    }
    /// <summary>
    /// Builds one Lua table literal for an avatar. The owning account may be null; levels then
    /// default to 1. movementSession adds movement flags only when that session has movement input.
    /// stopMovement forces every direction flag to false but keeps running as reported.
    /// </summary>
    private string LuaAvatar(AvatarRecord avatar, LocalSession movementSession = null, bool stopMovement = false) {
      AccountRecord account = database.Accounts.Find(value => value.Avatar != null && value.Avatar.Id == avatar.Id);
      string titleCode; string titleText = WornTitle(account, out titleCode);
      SortedDictionary<string, bool> tutorials = new SortedDictionary<string, bool>(StringComparer.Ordinal);
    SortedDictionary<string, bool> bobTutorials = new SortedDictionary<string, bool>(StringComparer.Ordinal);
    SortedDictionary<string, bool> skiTutorials = new SortedDictionary<string, bool>(StringComparer.Ordinal);
      // Tutorial codes carry the 9-character "Tutorial_" prefix, which Substring(9) strips
      // ("Tutorial_X" gives "X"). A tutorial counts only after at least one success.
      if (account != null && account.Missions != null) foreach (MissionProgress progress in account.Missions.Entries.Values) {
        string group = SportCatalog.AthleticsTutorialCode(progress.Sport);
        if (group != null && progress.Code == "Tutorial_" + group && progress.Successes > 0) tutorials[group] = true;
        if (progress.Sport == "bobsleigh" && progress.Code.StartsWith("Tutorial_", StringComparison.Ordinal) && SportCatalog.IsBobTutorial(progress.Code.Substring(9)) && progress.Successes > 0) bobTutorials[progress.Code.Substring(9)] = true;
        if (progress.Sport == "skiing" && progress.Code.StartsWith("Tutorial_", StringComparison.Ordinal) && SportCatalog.IsSkiTutorial(progress.Code.Substring(9)) && progress.Successes > 0) skiTutorials[progress.Code.Substring(9)] = true;
      }
      int general = account == null ? 1 : ActivityLevel(account, "Identity");
      List<string> levels = new List<string>();
      // Every progression activity gets a level, but Identity gets no talent-point entry.
      foreach (string name in progressionActivities) levels.Add(name + "=" + (account == null ? 1 : ActivityLevel(account, name)).ToString(CultureInfo.InvariantCulture));
      List<string> talents = new List<string>();
      foreach (string name in progressionActivities) if (name != "Identity") talents.Add(name + "=" + ProfileTalentPoints(account, name).ToString(CultureInfo.InvariantCulture));
      List<string> ids = new List<string>();
      // Missing gear is treated as an empty array, giving "gear={}".
      foreach (int id in avatar.Gear ?? new int[0]) ids.Add(id.ToString(CultureInfo.InvariantCulture));
      SortedDictionary<string, int> equipment = new SortedDictionary<string, int>(StringComparer.Ordinal);
      // An item covering several slots fills each of them. A later gear item overwrites an earlier
      // one in the same slot.
      if (itemCatalog != null) foreach (int id in avatar.Gear ?? new int[0]) foreach (string slot in itemCatalog.Slots(id)) equipment[slot] = id;
      List<string> equipmentParts = new List<string>();
      foreach (KeyValuePair<string, int> entry in equipment) equipmentParts.Add("[" + LuaString(entry.Key) + "]=" + entry.Value.ToString(CultureInfo.InvariantCulture));
      SortedDictionary<string, SortedDictionary<string, int>> sportEquipment = new SortedDictionary<string, SortedDictionary<string, int>>(StringComparer.Ordinal);
      // Saved loadouts map slot numbers, stored as strings, to owned-good ids. Each id is resolved
      // to its catalog ItemId, and goods no longer owned are skipped. A non-numeric slot key
      // throws and aborts the whole avatar build.
      if (itemCatalog != null && account != null && account.Inventory != null && account.Inventory.Loadouts != null) foreach (KeyValuePair<string, Dictionary<string, long>> pair in account.Inventory.Loadouts) {
        if (pair.Key == "Identity") continue;
        SortedDictionary<string, int> parsedSlots = new SortedDictionary<string, int>(StringComparer.Ordinal);
        sportEquipment[pair.Key] = parsedSlots;
        foreach (KeyValuePair<string, long> entry in pair.Value) {
          int slot; if (!int.TryParse(entry.Key, out slot)) throw new InvalidOperationException("Invalid saved equipment slot.");
          // The slot number and the avatar's gender give the descriptor whose Category keys the
          // loadout entry.
          OriginalSlot descriptor = itemCatalog.EquipmentSlots.Require(slot, avatar.Gender);
          OwnedGood owned = account.Inventory.Goods.Find(value => value.Id == entry.Value); if (owned != null) parsedSlots[descriptor.Category] = owned.ItemId;
        }
      }
      // Build a client-consumable bonus table only for recognized worn/selected
      // items.
      List<string> allBonuses = new List<string>();
      TechniqueBook techniques = itemCatalog == null ? null : itemCatalog.TechniqueBonuses;
      if (techniques != null) {
        // The sorted dictionary removes duplicate item ids across the worn set and every loadout,
        // and fixes their output order.
        SortedDictionary<int, bool> itemIds = new SortedDictionary<int, bool>();
        foreach (int id in equipment.Values) itemIds[id] = true;
        foreach (SortedDictionary<string,int> loadout in sportEquipment.Values) foreach (int id in loadout.Values) itemIds[id] = true;
        foreach (int itemId in itemIds.Keys) {
          List<string> bonusFields = new List<string>();
          // Bonuses are copied into an ordinal-sorted dictionary so the text is stable between
          // writes. Items with no bonuses are left out.
          foreach (KeyValuePair<string,int> b in new SortedDictionary<string,int>(itemCatalog.Bonuses(itemId), StringComparer.Ordinal))
            bonusFields.Add("[" + LuaString(b.Key) + "]=" + b.Value.ToString(CultureInfo.InvariantCulture));
          if (bonusFields.Count > 0) allBonuses.Add("[" + itemId.ToString(CultureInfo.InvariantCulture) + "]={" + string.Join(",", bonusFields.ToArray()) + "}");
        }
      }
      List<string> techniqueBuffs = new List<string>();
      // Only positive "TECH" buff percentages are listed, computed against the current UTC time.
      if (account != null && techniques != null) foreach (string activity in TechniqueBook.Activities) {
        int pct = BuffGain(account, "TECH", activity, DateTime.UtcNow); if (pct > 0) techniqueBuffs.Add(activity + "=" + pct.ToString(CultureInfo.InvariantCulture));
      }
      // The whole technique section, including its leading comma, appears only when the catalog
      // has TechniqueBonuses.
      string technique = techniques == null ? "" : ",soloTechniques=" + LuaString(techniques.UseCharacter ? "character" : "developer") + ",itemBonuses={" + string.Join(",", allBonuses.ToArray()) + "},techniqueBuffs={" + string.Join(",", techniqueBuffs.ToArray()) + "}";
      string movementFields = (movementSession != null && movementSession.HasMovementInput) ?
        ",movement={left=" + ((!stopMovement && movementSession.MoveLeft) ? "true" : "false") + ",forward=" + ((!stopMovement && movementSession.MoveForward) ? "true" : "false") + ",right=" + ((!stopMovement && movementSession.MoveRight) ? "true" : "false") + ",backward=" + ((!stopMovement && movementSession.MoveBackward) ? "true" : "false") + ",strafeLeft=" + ((!stopMovement && movementSession.StrafeLeft) ? "true" : "false") + ",strafeRight=" + ((!stopMovement && movementSession.StrafeRight) ? "true" : "false") + ",running=" + (movementSession.Running ? "true" : "false") + "}" : "";
      string health; int healthMalus; SportHealth(avatar, out health, out healthMalus);
      // The Serialize/DeserializeObject round trip turns typed dictionaries into the generic
      // object dictionaries JavaScriptSerializer produces before ServiceLua renders them.
      // recordNotices is emitted only when the account has at least one notice.
      return "{id=" + avatar.Id + ",name=" + LuaString(avatar.Name) + ",zone=" + LuaString(avatar.Zone) + ",titleCode=" + LuaString(titleCode) + ",titleText=" + LuaString(titleText) + ",outdoorReturn=" + (avatar.OutdoorReturn == null ? "nil" : LuaPosition(avatar.OutdoorReturn)) + movementFields + EmoteLua(movementSession) + ",attributes={Build=" + Number(avatar.Build) + ",GeneralLevel=" + general + "},activityLevels={" + string.Join(",", levels.ToArray()) + "},activityTalentPoints={" + string.Join(",", talents.ToArray()) + "},sportRecords=" + LuaSportRecords(account) + ((account != null && account.RecordNotices != null && account.RecordNotices.Count > 0) ? ",recordNotices=" + LuaRecordNotices(account) : "") + ",stringAttributes={Name=" + LuaString(avatar.Name) + ",Gender=" + LuaString(avatar.Gender) + ",Height=" + LuaString(avatar.Height.ToString()) + ",Head=" + LuaString(avatar.Head) + ",Hair=" + LuaString(avatar.Hair) + ",Faction=" + LuaString(avatar.Faction) + "},Health={currentHealth=" + avatar.CurrentHealth + ",maxHealth=" + avatar.MaxHealth + ",healthState=" + LuaString(health) + ",healthMalus=" + healthMalus + ",regeneration=" + HealthRecoveryRate(avatar) + "},gear={" + string.Join(",", ids.ToArray()) + "},equipment={" + string.Join(",", equipmentParts.ToArray()) + "},skiingTutorials=" + ServiceLua(json.DeserializeObject(json.Serialize(skiTutorials))) + ",bobsleighTutorials=" + ServiceLua(json.DeserializeObject(json.Serialize(bobTutorials))) + ",athleticsTutorials=" + ServiceLua(json.DeserializeObject(json.Serialize(tutorials))) + ",trickLoadouts=" + ServiceLua(json.DeserializeObject(json.Serialize((account != null && account.Inventory != null) ? (account.Inventory.TrickLoadouts ?? new Dictionary<string,bool>()) : new Dictionary<string,bool>()))) + ",sportEquipment=" + ServiceLua(json.DeserializeObject(json.Serialize(sportEquipment))) + technique + ",position=" + LuaPosition(CityPosition.From(avatar)) + "}"; }
    private void WriteProfile(LocalSession session, AvatarRecord avatar) {
      // A missing avatar still produces a valid chunk, "return nil", so the client can tell that
      // no profile exists.
      string text = avatar == null ? "return nil\n" : "return " + LuaAvatar(avatar) + "\n";
      AtomicText(Path.Combine(BridgeDirectory, session.Ticket + "-profile.lua"), text);
    }
    // Avoid deleting the existing companion file.
    private void WriteWorldSnapshot(LocalSession session, string text) {
      string completePath = Path.Combine(BridgeDirectory, session.Ticket + "-world.lua");
      byte[] bytes = Encoding.UTF8.GetBytes(text);
      try {
        using (FileStream stream = new FileStream(completePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite)) {
          stream.SetLength(0); stream.Write(bytes, 0, bytes.Length); stream.Flush();
        }
      } catch (IOException) { }
    }

    /// <summary>
    /// Runs at most once per 200 ms unless forced. nextPoll is set before taking the lock, so
    /// concurrent callers inside the window return at once. Order matters: race rooms, then
    /// position files, then saving, then chat, inventory and race bridges, and last the snapshots.
    /// </summary>
    public void PollWorldBridge(bool force = false) {
        if (!force && DateTime.UtcNow < nextPoll) return;
        this.nextPoll = DateTime.UtcNow.AddMilliseconds(200);
        lock (this.gate) {
          UpdateRaceRooms();
          // One sequence number and clock reading are shared by every snapshot written in this
          // pass.
          long sequence = ++worldSequence; long elapsedMs = worldClock.ElapsedMilliseconds;
        bool changed = false;
        // Iterates over a copy because inactive sessions are removed inside the loop.
        foreach (LocalSession session in new List<LocalSession>(sessions.Values)) {
            // An inactive session gets a final quit snapshot with no avatars before it is dropped.
            if (!session.Active) {
                WriteWorldSnapshot(session, "return {quit=true,avatars={}}\n");
                sessions.Remove(session.Ticket); continue;
            }
            if (session.Sport) { PollSportResult(session); continue; }
            if (!session.Native) continue;
            string path = Path.Combine(BridgeDirectory, session.Ticket + "-state.json");
            if (!File.Exists(path)) continue;
            FileInfo info = new FileInfo(path);
            // Files over 4096 bytes are skipped. So are files not newer than the last accepted
            // update, which means each write is applied at most once.
            if (info.Length > 4096 || info.LastWriteTimeUtc <= session.LastWorldUpdateUtc) continue;
            try {
                string fileText = File.ReadAllText(path);
                Dictionary<string, object> raw = json.Deserialize<Dictionary<string, object>>(fileText);
                // The untyped dictionary shows which keys are really present, which the typed
                // AvatarRecord cannot distinguish from defaults.
                if (raw == null || !raw.ContainsKey("X") || !raw.ContainsKey("Y") || !raw.ContainsKey("Z") || !raw.ContainsKey("AngleX") || !raw.ContainsKey("AngleY") || !raw.ContainsKey("AngleZ")) continue;
                AvatarRecord update = json.Deserialize<AvatarRecord>(fileText);
                AccountRecord account = database.Accounts.Find(value => value.Id == session.AccountId);
                if (update == null || account.Avatar == null) continue;
                if (!Finite(update.X) || !Finite(update.Y) || !Finite(update.Z) ||
                    !Finite(update.AngleX) || !Finite(update.AngleY) || !Finite(update.AngleZ)) continue;
                // Older companions omit Zone, so preserve the authoritative field.
                string updateZone = raw.ContainsKey("Zone") ? update.Zone : account.Avatar.Zone;
                // A direct teleport or rejected engine load cannot become the
                // Briraria endpoint; only the session's exact requested name and ID
                // are applied. We intentionally leave LastWorldUpdateUtc
                // unchanged on rejection so the active movement file stays live.
                if (updateZone != account.Avatar.Zone) {
                    object completedRaw;
                    // For example, with TravelRequestedId 4 the file must carry TravelCompletedId
                    // 4 and a Zone equal to TravelScene. Otherwise TravelError is set and no
                    // position is applied.
                    bool matchedTravel = raw.TryGetValue("TravelCompletedId", out completedRaw) && completedRaw is int && (int)completedRaw == session.TravelRequestedId;
                    if (session.TravelRequestedId <= session.TravelCompletedId || session.TravelScene != updateZone || !matchedTravel) {
                        session.TravelError = "The room change was rejected because it did not match an active destination request.";
                        continue;
                    }
                }
                // An unknown zone, or an OutdoorReturn that is present but invalid, drops the
                // whole update without recording an error.
                if (CityLocations.Find(updateZone) == null ||
                    (raw.TryGetValue("OutdoorReturn", out object returnRaw) && returnRaw != null && !ValidPosition(update.OutdoorReturn))) continue;
                // Absence means this companion schema is old.
                if (raw.TryGetValue("OutdoorReturn", out returnRaw))
                  account.Avatar.OutdoorReturn = returnRaw == null ? null : update.OutdoorReturn;
                object movementRaw; Dictionary<string,object> movement = null;
                if (raw.TryGetValue("Movement", out movementRaw)) movement = movementRaw as Dictionary<string,object>;
                // A file without Movement clears HasMovementInput, so LuaAvatar then omits the
                // movement table.
                session.HasMovementInput = movement != null;
                session.MoveLeft = MovementFlag(movement, "left"); session.MoveForward = MovementFlag(movement, "forward"); session.MoveRight = MovementFlag(movement, "right"); session.MoveBackward = MovementFlag(movement, "backward"); session.StrafeLeft = MovementFlag(movement, "strafeLeft"); session.StrafeRight = MovementFlag(movement, "strafeRight"); session.Running = MovementFlag(movement, "running");
                ReadEmote(session, raw);
                account.Avatar.Zone = updateZone;
                account.Avatar.X = update.X;
                account.Avatar.Y = update.Y;
                account.Avatar.Z = update.Z;
                account.Avatar.AngleX = update.AngleX;
                account.Avatar.AngleY = update.AngleY;
                account.Avatar.AngleZ = update.AngleZ;
                // The event id joins the first TemporaryGroupMemberSafetyLimit characters of the
                // ticket with the file's write ticks, so each accepted file write produces its own
                // id. A shorter ticket makes Substring throw an ArgumentOutOfRangeException, which
                // the ArgumentException handler catches.
                ApplyQuestEvent(account, new QuestEvent { EventId = "zone_" + session.Ticket.Substring(0, TemporaryGroupMemberSafetyLimit) + "_" + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture), Kind = "ZoneVisited", AvatarId = account.Avatar.Id, ContextId = account.Avatar.Zone });
                // In an outdoor zone the current position becomes the return point, overriding any
                // OutdoorReturn read above.
                if (CityLocations.IsOutdoor(updateZone)) account.Avatar.OutdoorReturn = CityPosition.From(account.Avatar);
                object tourRaw;
                // TourEnabled is true only when the key holds a boolean true, so a missing or
                // malformed value turns tour mode off.
                session.TourEnabled = raw.TryGetValue("TourEnabled", out tourRaw) && tourRaw is bool && (bool)tourRaw;
                object completeRaw, errorRaw;
                if (raw.TryGetValue("TravelCompletedId", out completeRaw) && completeRaw is int) {
                    int completed = (int)completeRaw;
                    string failure = raw.TryGetValue("TravelError", out errorRaw) ? errorRaw as string : null;
                    // The completed id must lie in (TravelCompletedId, TravelRequestedId]. For
                    // example, with prior 2, requested 3 and completed 3 in the requested scene,
                    // TravelCompletedId becomes 3 and pending clears.
                    if (completed > session.TravelCompletedId && completed <= session.TravelRequestedId) {
                        // Only acknowledge an acceptance at the requested ID,
                        // and a failure only when it names that same active
                        // request. Missing or stale status leaves travel active.
                        if (updateZone == session.TravelScene || !string.IsNullOrEmpty(failure)) {
                          session.TravelCompletedId = completed;
                          session.TravelError = string.IsNullOrEmpty(failure) ? null : "The room change failed. Return outside or reconnect and try another room.";
                        }
                    }
                }
                // Only an accepted update advances LastWorldUpdateUtc. RequestTravel's 10-second
                // check and the 5-second actor filter rely on this timestamp.
                session.LastWorldUpdateUtc = info.LastWriteTimeUtc; changed = true;
            } catch (IOException) { /* Retry the complete file on the next poll. */ }
            catch (ArgumentException) { /* Ignore a malformed partial write. */ }
            catch (InvalidOperationException) { /* Ignore a malformed partial write. */ }
            catch (OverflowException) { /* Ignore a non-Briraria floating-point overflow. */ }
        }
        if (changed) {
            // A crash or application close can occur between two 200 ms
            // movement reports. Flush accepted room changes conservatively.
            if (force || DateTime.UtcNow >= nextSave) { Save(); nextSave = DateTime.UtcNow.AddSeconds(5); }
        }
        // Each bridge kind runs over every session before the next kind starts.
        List<LocalSession> bridgeSessions = new List<LocalSession>(sessions.Values);
        foreach (LocalSession session in bridgeSessions) if (session.Native && session.Active) PollChatBridge(session);
        foreach (LocalSession session in bridgeSessions) if (session.Native && session.Active) PollNativeInventoryBridge(session);
        foreach (LocalSession session in bridgeSessions) if (session.Native && session.Active) PollRaceBridge(session);
        // Write complete pending-slot snapshots only after inventory arrivals have
        // updated the companion bridge and the server-side bought/transferred queues.
        foreach (LocalSession session in new List<LocalSession>(sessions.Values)) {
            // Only native and sport sessions receive snapshots. Web-linked sessions get none.
            if (!(session.Native || session.Sport)) continue;
            List<string> actors = new List<string>();
            AccountRecord self = database.Accounts.Find(value => value.Id == session.AccountId);
            foreach (LocalSession other in sessions.Values) {
                // Sport sessions never list other avatars. Others list only fresh, active native
                // sessions of other accounts in the same zone.
                if (session.Sport || !other.Native || !other.Active || other.AccountId == session.AccountId) continue;
                if ((DateTime.UtcNow - other.LastWorldUpdateUtc).TotalSeconds > 5) continue;
                AccountRecord account = database.Accounts.Find(value => value.Id == other.AccountId);
                // An avatar silent for more than half a second is sent with its direction flags
                // off so it stops walking on other screens.
                bool stopping = (DateTime.UtcNow - other.LastWorldUpdateUtc).TotalSeconds > 0.5;
                if (account.Avatar != null && self.Avatar != null && account.Avatar.Zone == self.Avatar.Zone) actors.Add(LuaAvatar(account.Avatar, other, stopping));
            }
            // The travel table is present only while a request is pending, giving the id, scene
            // and the location's Arrival target.
            string travelPatch = session.TravelRequestedId > session.TravelCompletedId ? ",travel={id=" + session.TravelRequestedId + ",scene=" + LuaString(session.TravelScene) + ",target=" + LuaString(CityLocations.Find(session.TravelScene).Arrival) + "}" : "";
            string currentScene = self == null || self.Avatar == null ? "" : self.Avatar.Zone;
            // sportAck echoes LastSportCounter. Each helper's fragment is appended before the
            // avatars table, which closes the chunk.
            WriteWorldSnapshot(session, "return {quit=" + (session.Quit ? "true" : "false") + ",worldEpoch=" + LuaString(worldEpoch) + ",worldSequence=" + sequence.ToString(CultureInfo.InvariantCulture) + ",serverTimeMs=" + elapsedMs.ToString(CultureInfo.InvariantCulture) + ",scene=" + LuaString(currentScene) + ",sportAck=" + session.LastSportCounter + travelPatch + FlightWorld(session, self) + ChatSnapshot(session) + NativeInventorySnapshot(session) + RaceWorldSnapshot(session) + PortalWorldSnapshot(session) + ",avatars={" + string.Join(",", actors.ToArray()) + "}}\n");
        }
        }
    }
}
}
