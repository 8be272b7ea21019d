/*
 * Runs several account features on the shared store: quest dialogs at in-game objects,
 * achievements, club invitations sent by mail, club emblems, several characters per account, and
 * the start of story mode. Public entry points either lock gate or hand a callback to
 * InventoryTransaction. That callback gets a key built from the request's parts and changes the
 * AccountRecord it is given. Read paths return JSON round-tripped copies, so callers never hold
 * live records. Characters share one login account by swapping every public AccountRecord field
 * not named in accountOwnFields between the active record and a parked one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace MideNix {

public sealed partial class AccountStore
{
    /// <summary>
    /// Builds the dialog for one object. The object's own quest always comes first, then every
    /// quest the player carries, in ordinal order. A quest gets a row only when ObjectDialogAction
    /// offers something for it here. The one exception is the object's own quest, which still shows
    /// when it has progress but nothing is on offer.
    /// </summary>
    object ObjectDialog(AccountRecord account, string dialogCode)
    {
        List<object> rows = new List<object>();
        string start = ObjectDialogQuest (dialogCode);
        List<string> codes = new List<string>();
        codes.Add (start);
        if (account.Quests != null && account.Quests.Entries != null) {
            // The keys are copied and sorted so the row order stays the same between calls,
            // whatever order the dictionary holds them in.
            List<string> carried = new List<string>(account.Quests.Entries.Keys);
            carried.Sort(StringComparer.Ordinal);
            foreach (string code in carried) {
                if (code != start) codes.Add (code);
            }
        }
        foreach (string code in codes) {
            long objective;
            string action = ObjectDialogAction(account, dialogCode, code, out objective);
            QuestProgress progress = ReadQuest(account, code);
            Dictionary<string, object> definition = Quests.Require (code);
            // With no progress a row reports status 1, step 0, no objectives and zero completions.
            // Objectives are copied into a new array, so the row does not share the progress list.
            if (action != null || (code == start && progress != null)) rows.Add(new {
                code = code,
                id = QuestCatalog.Number(definition, "id", 0L),
                status = progress == null ? 1 : progress.Status,
                step = progress == null ? 0 : progress.Step,
                objectives = progress == null ? new long[0] : new List<long>(progress.Objectives).ToArray(),
                completions = progress == null ? 0L : progress.Completions,
                objectAction = action,
                objectiveId = objective,
                definition = definition
            });
        }
        return new {
            dialogCode = dialogCode,
            entries = rows.ToArray()
        };
    }

    public object GetObjectDialog(string ticket, string dialogCode)
    {
        lock (gate) {
            AccountRecord account = RequirePlayer(ticket);
            RequireAtObject(account, dialogCode);
            // The serialize/deserialize round trip turns the anonymous objects and the live quest
            // definition into fresh dictionaries and arrays. Callers get no references into the
            // account or the catalog.
            return json.DeserializeObject(json.Serialize(ObjectDialog(account, dialogCode)));
        }
    }

    public object ObjectDialogCommand(string ticket, string dialogCode, string action, string code, string operation)
    {
        // The key joins dialog, action and quest code, for example "object-dialog:D1:claim:Q7".
        return InventoryTransaction(ticket, operation, "object-dialog:" + dialogCode + ":" + action + ":" + code, delegate(AccountRecord account) {
            RequireAtObject(account, dialogCode);
            Dictionary<string, object> definition = Quests.Require (code);
            long objective;
            // The offer is worked out again and must equal the requested action, so a stale or
            // forged click is refused. The null check keeps a missing action from matching a quest
            // that has nothing on offer.
            if (action == null || ObjectDialogAction(account, dialogCode, code, out objective) != action)
                throw new ArgumentException("That is not on offer here any more.");
            QuestProgress existing = ReadQuest(account, code);
            if (action == "accept") {
                // Accepting replaces any earlier entry with fresh progress but carries over its
                // Completions, so repeatable quests keep their count.
                QuestProgress progress = new QuestProgress {
                    Code = code,
                    AcceptedUtc = DateTime.UtcNow.ToString("o"),
                    Completions = existing == null ? 0L : existing.Completions
                };
                if (account.Quests == null) account.Quests = new PlayerQuests();
                account.Quests.Entries[code] = progress;
                AdvanceQuest(account, definition, progress);
            } else if (action == "continue") {
                // Uses the objective tied to this object's family and raises it as an
                // EntityStateReached event. The state it reports comes from that objective's
                // "validation" map.
                Dictionary<string, object> step = ObjectStateObjective(definition, existing, ObjectDialogFamily(dialogCode));
                ApplyQuestEvent(account, new QuestEvent {
                    EventId = operation, Kind = "EntityStateReached", AvatarId = account.Avatar.Id,
                    ContextId = account.Avatar.Zone, EntityId = dialogCode, State = QuestCatalog.Text (QuestCatalog.Map(QuestCatalog.Field(step, "validation")), "state")
                });
            } else if (action == "confirm") {
                // The objective id comes from ObjectDialogAction for this object, not from the
                // client.
                existing.Objectives.Add(objective);
                AdvanceQuest(account, definition, existing);
            } else if (action == "claim") {
                AwardQuest(account, definition);
                // Status 4 marks the quest as claimed. Completions rises by one on each claim, and
                // QuestsEnded sums these counts.
                existing.Status = 4;
                existing.ClaimedUtc = DateTime.UtcNow.ToString("o");
                existing.Completions++;
            } else throw new ArgumentException("That is not on offer here any more.");
            // Returns the rebuilt dialog, so the client sees the new offers straight after the
            // change.
            return ObjectDialog(account, dialogCode);
        });
    }

    /// <summary>
    /// True when the item is handed out on accepting this quest, or at one of its objectives. Null
    /// quest or item is never a handout.
    /// </summary>
    internal static bool QuestHandsOver(string quest, string itemCode)
    {
        if (quest == null || itemCode == null) return false;
        string code;
        if (acceptHandouts.TryGetValue(quest, out code) && code == itemCode) return true;
        foreach (KeyValuePair<long, string> entry in objectiveHandouts)
            if (entry.Value == itemCode && objectiveHandoutQuests[entry.Key] == quest) return true;
        return false;
    }

    /// <summary>
    /// Gives at most one copy. If the player already owns the item nothing is added. A new good
    /// takes the next id from the database counter and is bound.
    /// </summary>
    void HandOver(AccountRecord account, string itemCode)
    {
        OriginalItem item = Items.GetByCode(itemCode);
        if (CountItem(account, item.id) > 0L) return;
        account.Inventory.Goods.Add(new OwnedGood { Id = database.NextGoodId++, ItemId = item.id, Bound = true });
    }

    void HandOverAtObjective(AccountRecord account, long objectiveId)
    {
        string code;
        if (objectiveHandouts.TryGetValue(objectiveId, out code)) HandOver(account, code);
    }

    void HandOverAtAccept(AccountRecord account, string quest)
    {
        string code;
        if (acceptHandouts.TryGetValue(quest, out code)) HandOver(account, code);
    }

    /// <summary>
    /// Swaps in the whole catalog under gate. Achievements already won are kept, and later
    /// refreshes test against the new catalog.
    /// </summary>
    public void ConfigureAchievements(AchievementCatalog catalog) {
        if (catalog == null) throw new ArgumentNullException("catalog");
        lock (gate) achievementCatalog = catalog;
    }

    /// <summary>
    /// Creates any missing part of the achievement state, so callers can use Won and TalkedNpcs
    /// without null checks.
    /// </summary>
    static PlayerAchievements AchievementsOf(AccountRecord account) {
        if (account.Achievements == null) account.Achievements = new PlayerAchievements();
        if (account.Achievements.Won == null) account.Achievements.Won = new List<WonAchievement>();
        if (account.Achievements.TalkedNpcs == null) account.Achievements.TalkedNpcs = new List<int>();
        return account.Achievements;
    }

    /// <summary>
    /// Adds up Completions over quests that are still in the catalog and public, with negative
    /// counts treated as zero. For example, public quests done 2 and 1 times with a hidden one done
    /// 5 times give 3.
    /// </summary>
    long QuestsEnded(AccountRecord account) {
        long ended = 0;
        if (questCatalog == null || account.Quests == null || account.Quests.Entries == null) return 0;
        foreach (KeyValuePair<string, QuestProgress> entry in account.Quests.Entries)
            if (entry.Value != null
                && questCatalog.Definitions.ContainsKey(entry.Key)
                && PublicQuest(questCatalog.Require(entry.Key)))
                ended += Math.Max(0L, entry.Value.Completions);
        return ended;
    }

    /// <summary>
    /// Unknown rules are never met. NpcTalk only counts when the avatar's gender equals the entry's
    /// Subject.
    /// </summary>
    bool AchievementMet(AccountRecord account, AchievementEntry entry, PlayerAchievements state) {
        switch (entry.Rule) {
            case "Level":
                return progressionRules != null
                    && ActivityLevel(account, entry.Subject) >= entry.Number;
            case "Quests":
                return QuestsEnded(account) >= entry.Number;
            case "Kiss":
                return state.KissEmotes >= entry.Number;
            case "NpcTalk":
                return account.Avatar.Gender == entry.Subject && state.TalkedNpcs.Count >= entry.Number;
            default:
                return false;
        }
    }

    /// <summary>
    /// Each achievement is won at most once, since codes already in Won are skipped. Entries
    /// without a rule are never awarded. The win time is stored in round-trip "o" format.
    /// </summary>
    void RefreshAchievements(AccountRecord account) {
        if (achievementCatalog == null || account.Avatar == null) return;
        PlayerAchievements state = AchievementsOf(account);
        foreach (AchievementEntry entry in achievementCatalog.All) {
            if (entry.Rule == null
                || state.Won.Exists(delegate (WonAchievement won) { return won.Code == entry.Code; })
                || !AchievementMet(account, entry, state))
                continue;
            state.Won.Add(new WonAchievement {
                Code = entry.Code,
                WonUtc = DateTime.UtcNow.ToString("o")
            });
        }
    }

    /// <summary>
    /// Points are always 0 and the title and icon fields are empty.
    /// </summary>
    static object AchievementData(AchievementEntry entry) {
        return new {
            achievementId = entry.Id, achievementCode = entry.Code, achievementText = entry.Name,
            nbPoints = 0, titleText = "", titleCode = "", iconCode = ""
        };
    }

    object NativeAchievement(LocalSession session, AccountRecord account,
        NativeInventoryRequest request, string operation, out string callback) {
        // The callback is set before anything can return, so the out value is always assigned.
        callback = "achievementCallback";
        if (achievementCatalog == null) return new { achievements = new object[0] };
        string method = request.Method;
        int index = request.AchievementIndex, npc = request.AchievementNpcId;
        string gender = request.AchievementGender;
        // Unknown methods are refused before any transaction starts.
        if (method != "AchievementNews" && method != "AchievementPlayEmote"
            && method != "AchievementTalkToNpc")
            throw new ArgumentException("Unknown achievement request.");
        return InventoryTransaction(session.Ticket, operation, "achievement:" + method
            + ":" + index.ToString(CultureInfo.InvariantCulture)
            + ":" + npc.ToString(CultureInfo.InvariantCulture) + ":" + gender,
            delegate(AccountRecord saved) {
                PlayerAchievements state = AchievementsOf(saved);
                if (method == "AchievementPlayEmote") {
                    // Index 0 counts kisses and index 1 dances. Both stop at 1,000,000 so a flood
                    // of requests cannot grow them further.
                    if (index == 0) { if (state.KissEmotes < 1000000) state.KissEmotes++; }
                    else if (index == 1) {
                        if (state.DanceEmotes < 1000000) state.DanceEmotes++;
                    } else throw new ArgumentException("Unknown emote.");
                } else if (method == "AchievementTalkToNpc") {
                    // Only a conversation between avatars of opposite genders counts, and NPC id 0
                    // is refused. For example, an "F" avatar needs gender "M".
                    if ((gender != "M" && gender != "F") || gender == saved.Avatar.Gender
                        || npc == 0)
                        throw new ArgumentException("That conversation does not count.");
                    // Each NPC counts once, and at most 1000 NPCs are stored.
                    if (!state.TalkedNpcs.Contains(npc) && state.TalkedNpcs.Count < 1000)
                        state.TalkedNpcs.Add(npc);
                }
                RefreshAchievements(saved);
                List<object> news = new List<object>();
                // Reports each win only once. Told is set even when the code is no longer in the
                // catalog, so such a win is dropped rather than offered again.
                foreach (WonAchievement won in state.Won) {
                    if (won.Told) continue;
                    AchievementEntry entry = achievementCatalog.Find(won.Code);
                    won.Told = true;
                    if (entry != null) news.Add(AchievementData(entry));
                }
                return new { achievements = news.ToArray() };
            });
    }

    /// <summary>
    /// Lists won achievements as two-cell rows of name and description. Codes missing from the
    /// catalog are left out.
    /// </summary>
    List<object> AchievementRows(AccountRecord account) {
        List<object> rows = new List<object>();
        if (achievementCatalog == null || account.Achievements == null || account.Achievements.Won == null) return rows;
        foreach (WonAchievement won in account.Achievements.Won) {
            AchievementEntry entry = achievementCatalog.Find(won.Code);
            if (entry != null) rows.Add(new { own = false, code = (string)null, cells = new[] { entry.Name, entry.Description ?? "" } });
        }
        return rows;
    }

    static bool PendingInvitation(CommunityMail mail) {
        return mail.Kind == "clubInvitation" && mail.Invitation == "pending";
    }

    /// <summary>
    /// Fourteen days after creation a pending invitation becomes lapsed and is marked deleted.
    /// Dates that do not parse are left pending.
    /// </summary>
    void LapseClubInvitations() {
        DateTime limit = DateTime.UtcNow.AddDays(-ClubInvitationDays);
        foreach (CommunityMail mail in database.Mail) {
            DateTime created;
            if (!PendingInvitation(mail)) continue;
            if (!DateTime.TryParse(mail.CreatedUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out created)) continue;
            // The stored time is written with "o" and read back with RoundtripKind. Converting to
            // UTC keeps the comparison right even if a time carries an offset.
            if (created.ToUniversalTime() >= limit) continue;
            mail.Invitation = "lapsed";
            mail.Status = "deleted";
        }
    }

    /// <summary>
    /// Club invitations that were accepted, declined or lapsed count as out of the native mailbox.
    /// </summary>
    static bool OutOfNativeBox(CommunityMail mail) {
        return mail.Kind == "clubInvitation" && mail.Invitation != "pending";
    }

    /// <summary>
    /// Returns null when the mail is not a pending invitation or its club is missing or disbanded.
    /// </summary>
    object NativeInvitation(CommunityMail mail) {
        PlayerClub club;
        AccountRecord president;
        if (!PendingInvitation(mail)) return null;
        club = database.Clubs.Find(delegate (PlayerClub candidate) {
            return candidate.Id == mail.ClubId && !candidate.Disbanded;
        });
        if (club == null) return null;
        president = SocialAvatar(club.PresidentId);
        // The message carries the club id as text. The expiry is the creation time plus 1,209,600
        // seconds, which is 14 × 86,400 and matches the lapse rule.
        return new {
            id = mail.Id, type = "CLUB_INVITATION", from = mail.Sender,
            subject = club.Name, message = club.Id.ToString(CultureInfo.InvariantCulture),
            date = PostalSeconds(mail.CreatedUtc),
            expirationDate = PostalSeconds(mail.CreatedUtc) + 1209600L,
            read = mail.ReadUtc != null, goldValue = 0,
            goldTakenOrPaid = false, hasItem = false, returned = false,
            presidentId = club.PresidentId, presidentName = president == null ? "" : president.Avatar.Name
        };
    }

    object NativeClubInvitation(LocalSession session, AccountRecord account,
        NativeInventoryRequest request, string operation, out string callback) {
        // The club id comes from the request's ObjectiveId field.
        long clubId = request.ObjectiveId;
        bool join = request.Method == "PostalJoinClub";
        callback = join ? "postalClubJoined" : "postalInvitationRemoved";
        // The transaction's result is discarded and null is returned. The client is told only
        // through the named callback.
        InventoryTransaction(session.Ticket, operation, (join ? "postal-join-club:" : "postal-remove-invitation:") + clubId.ToString(CultureInfo.InvariantCulture),
            delegate (AccountRecord owner) {
                EnsureCommunity();
                // The invitation must be pending, for this club, addressed to the current avatar
                // and not deleted.
                CommunityMail found = database.Mail.Find(delegate (CommunityMail item) {
                    return PendingInvitation(item) && item.ClubId == clubId
                        && item.RecipientId == owner.Avatar.Id && item.Status != "deleted";
                });
                if (found == null) throw PostalFault("CLUB_INVALID", "The club invitation is not valid anymore.");
                if (!join) {
                    // Declining only changes Invitation. The mail then counts as out of the native
                    // box and no longer matches the search above.
                    found.Invitation = "declined";
                    return null;
                }
                // The checks run in order: the club exists, the player has no club, then there is
                // room. The first one that fails sets the error code.
                PlayerClub invited = database.Clubs.Find(delegate (PlayerClub candidate) {
                    return candidate.Id == clubId && !candidate.Disbanded;
                });
                if (invited == null) throw PostalFault("CLUB_NOT_FOUND", "The club no longer exists.");
                if (MemberClub(owner.Avatar.Id) != null) throw PostalFault("ALREADY_HAVE_CLUB", "Leave your current club before joining another.");
                if (invited.Members.Count >= TemporaryGroupMemberSafetyLimit) throw PostalFault("CLUB_INVALID", "This club is full.");
                ClubInvitation(owner, new CommunityAction { Action = "acceptInvite" }, found);
                return null;
            });
        return null;
    }

    /// <summary>
    /// A club has an emblem exactly when ShapeColor is set. The other emblem fields are only read
    /// after this test.
    /// </summary>
    static bool ClubHasEmblem(PlayerClub club) {
        return !string.IsNullOrEmpty(club.ShapeColor);
    }

    /// <summary>
    /// Reads the three digits after the letter, for example "L007" gives 7. Anything not exactly
    /// four characters, or with a sign, space or non-digit, gives 0.
    /// </summary>
    static int ClubEmblemNumber(string code) {
        int number;
        if (code == null || code.Length != 4
            || !int.TryParse(code.Substring(1), NumberStyles.None,
                CultureInfo.InvariantCulture, out number))
            return 0;
        return number;
    }

    /// <summary>
    /// clubColours and clubColourNames are parallel arrays. A colour not in the list is named
    /// "White".
    /// </summary>
    static string ClubColourName(string colour) {
        int index = Array.IndexOf(clubColours, colour);
        return index >= 0 ? clubColourNames[index] : "White";
    }

    /// <summary>
    /// Moves to the following colour and wraps at the end. A colour not in the list gives index -1
    /// + 1 = 0, the first colour.
    /// </summary>
    static string NextClubColour(string colour) {
        int index = Array.IndexOf(clubColours, colour);
        return clubColours[(index + 1) % clubColours.Length];
    }

    /// <summary>
    /// The new values are built in locals and only written after the value is validated, so a
    /// refused value leaves the club unchanged.
    /// </summary>
    void StepClubEmblem(PlayerClub club, string value) {
        string logo = club.Logo, pattern = club.Pattern, shape = club.ShapeColor;
        string patternColour = club.PatternColor, logoColour = club.LogoColor;
        if (!ClubHasEmblem(club)) {
            // The first press on a club with no emblem sets the defaults, whichever part was
            // chosen.
            logo = "L000"; pattern = "P000"; shape = clubColours[0];
            patternColour = clubColours[1]; logoColour = clubColours[1];
        } else if (value == "logo" || value == "logo:back") {
            // Backwards adds ClubLogos − 1 instead of subtracting 1, so the modulo never goes
            // negative. If ClubLogos were 10, "L000" back gives (0 + 9) % 10 = 9, "L009", and
            // forward from "L009" gives "L000".
            logo = "L" + ((ClubEmblemNumber(logo) + (value == "logo" ? 1 : ClubLogos - 1)) % ClubLogos).ToString("000", CultureInfo.InvariantCulture);
        } else if (value == "pattern" || value == "pattern:back") {
            pattern = "P" + ((ClubEmblemNumber(pattern) + (value == "pattern" ? 1 : ClubPatterns - 1)) % ClubPatterns).ToString("000", CultureInfo.InvariantCulture);
        } else if (value == "shape") {
            shape = NextClubColour(shape);
        } else if (value == "patternColor") {
            patternColour = NextClubColour(patternColour);
        } else if (value == "logoColor") {
            logoColour = NextClubColour(logoColour);
        }
        if (Array.IndexOf(new[] { "logo", "logo:back", "pattern", "pattern:back", "shape", "patternColor", "logoColor" }, value) < 0)
            throw new ArgumentException("Choose a part of the emblem.");
        club.Logo = logo; club.Pattern = pattern; club.ShapeColor = shape;
        club.PatternColor = patternColour; club.LogoColor = logoColour;
    }

    /// <summary>
    /// With no emblem, only the president gets a section, holding one button to create it. Members
    /// then see no emblem section at all.
    /// </summary>
    void ClubEmblemRows(PlayerClub club, bool president, List<object> sections) {
        List<object> rows = new List<object>();
        if (!ClubHasEmblem(club)) {
            if (!president) return;
            rows.Add(ClubActionRow("emblem", "logo", null, "Give the club an emblem"));
        } else {
            // Numbers are shown starting at 1, so "L000" reads "Logo 1 of" ClubLogos.
            string logo = "Logo " + (ClubEmblemNumber(club.Logo) + 1).ToString(CultureInfo.InvariantCulture) + " of " + ClubLogos.ToString(CultureInfo.InvariantCulture);
            string logoColour = "Logo colour: " + ClubColourName(club.LogoColor);
            string pattern = "Pattern " + (ClubEmblemNumber(club.Pattern) + 1).ToString(CultureInfo.InvariantCulture) + " of " + ClubPatterns.ToString(CultureInfo.InvariantCulture);
            string patternColour = "Pattern colour: " + ClubColourName(club.PatternColor);
            string shape = "Shirt colour: " + ClubColourName(club.ShapeColor);
            if (!president) {
                foreach (string row in new[] { logo, logoColour, pattern, patternColour, shape }) rows.Add(OverviewRow(false, row));
            } else {
                rows.Add(ClubActionRow("emblem", "logo", null, logo + " (click for the next)"));
                rows.Add(ClubActionRow("emblem", "logo:back", null, "Previous logo"));
                rows.Add(ClubActionRow("emblem", "logoColor", null, logoColour + " (click for the next)"));
                rows.Add(ClubActionRow("emblem", "pattern", null, pattern + " (click for the next)"));
                rows.Add(ClubActionRow("emblem", "pattern:back", null, "Previous pattern"));
                rows.Add(ClubActionRow("emblem", "patternColor", null, patternColour + " (click for the next)"));
                rows.Add(ClubActionRow("emblem", "shape", null, shape + " (click for the next)"));
            }
        }
        sections.Add(OverviewSection("Emblem on the club shirt and shorts", rows, new[] { 1 }));
    }

    /// <summary>
    /// Adds the five emblem fields as Lua-style key/value pairs, each value passed through
    /// ServiceLua. Adds nothing when there is no emblem.
    /// </summary>
    static void AppendClubEmblem(StringBuilder text, PlayerClub club) {
        if (!ClubHasEmblem(club)) return;
        text.Append(",logo=").Append(ServiceLua(club.Logo))
            .Append(",logoColor=").Append(ServiceLua(club.LogoColor))
            .Append(",pattern=").Append(ServiceLua(club.Pattern))
            .Append(",patternColor=").Append(ServiceLua(club.PatternColor))
            .Append(",shapeColor=").Append(ServiceLua(club.ShapeColor));
    }

    /// <summary>
    /// Take this snapshot before a change and pass it to GoodsReceivedSince to find what the change
    /// added.
    /// </summary>
    static HashSet<long> OwnedGoodIds(AccountRecord account) {
        HashSet<long> ids = new HashSet<long>();
        if (account.Inventory != null)
            foreach (OwnedGood good in account.Inventory.Goods) ids.Add(good.Id);
        return ids;
    }

    /// <summary>
    /// Lists goods whose ids were not in the snapshot, each as quantity 1. At most
    /// ClassifiedsPerSeller are listed.
    /// </summary>
    object[] GoodsReceivedSince(AccountRecord account, HashSet<long> before) {
        List<object> arrivals = new List<object>();
        if (account.Inventory != null)
            foreach (OwnedGood good in account.Inventory.Goods)
                if (!before.Contains(good.Id) && arrivals.Count < ClassifiedsPerSeller)
                    arrivals.Add(new { typeId = good.ItemId, quantity = 1, code = Items.Get(good.ItemId).data.code });
        return arrivals.ToArray();
    }

    /// <summary>
    /// Starts with the stored state and malus. It recomputes them only when health rules are
    /// loaded, the avatar's maximum equals the configured maximum, and current health lies between
    /// 0 and that maximum.
    /// </summary>
    internal void SportHealth(AvatarRecord avatar, out string state, out int malus) {
        state = avatar.HealthState; malus = avatar.HealthMalus;
        lock (gate) {
            if (healthRules == null || avatar.MaxHealth != healthRules.MaximumHealth
                || avatar.CurrentHealth < 0 || avatar.CurrentHealth > avatar.MaxHealth) return;
            state = StateFor(avatar.CurrentHealth, avatar.MaxHealth);
            // The loop does not stop at a match, so the last configuration with this state name
            // sets the malus.
            foreach (HealthStateConfiguration configured in healthRules.StateConfigurations)
                if (configured.Name == state) malus = configured.Malus;
        }
    }

    public void ConfigureCharacters(CharacterRules rules) {
        CharacterRules.Validate(rules);
        // Stores a JSON copy, so later changes to the caller's object cannot reach the live rules.
        // The getter below returns a copy for the same reason.
        lock (gate) characterRules = json.Deserialize<CharacterRules>(json.Serialize(rules));
    }

    public CharacterRules CharacterConfiguration {
        get { lock (gate) return json.Deserialize<CharacterRules>(json.Serialize(characterRules)); }
    }

    /// <summary>
    /// Swaps every public instance field except those named in accountOwnFields. Account-level
    /// fields stay with the login record, and everything about the character moves. Properties are
    /// not touched.
    /// </summary>
    static void ExchangeCharacter(AccountRecord left, AccountRecord right)
    {
        foreach (System.Reflection.FieldInfo field in typeof(AccountRecord).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)) {
            if (Array.IndexOf(accountOwnFields, field.Name) >= 0) continue;
            object value = field.GetValue(left); field.SetValue(left, field.GetValue(right)); field.SetValue(right, value);
        }
    }

    /// <summary>
    /// Looks at active avatars on all accounts first, then at parked characters, and returns the
    /// first record that passes the test.
    /// </summary>
    AccountRecord CharacterSave(Predicate<AccountRecord> test)
    {
        AccountRecord current = database.Accounts.Find(delegate(AccountRecord item) { return item.Avatar != null && test(item); });
        if (current != null) return current;
        foreach (AccountRecord owner in database.Accounts)
            if (owner.Characters != null)
                foreach (AccountRecord parked in owner.Characters)
                    if (parked != null && parked.Avatar != null && test(parked)) return parked;
        return null;
    }

    AccountRecord CharacterAccount(string ticket, bool change)
    {
        LocalSession session = GetSession(ticket);
        if (session == null) throw new UnauthorizedAccessException("Please log in again.");
        AccountRecord account = database.Accounts.Find(delegate(AccountRecord value) { return value.Id == session.AccountId; });
        if (account == null) throw new UnauthorizedAccessException("Please log in again.");
        // Changing character is refused while any native or sport session on this account is
        // active.
        if (change)
            foreach (LocalSession other in sessions.Values)
                if ((other.Native || other.Sport) && other.AccountId == account.Id && other.Active)
                    throw new ArgumentException("Save and close the game before changing character.");
        return account;
    }

    static object CharacterRow(AccountRecord save, bool active)
    {
        return new {
            id = save.Avatar.Id, name = save.Avatar.Name, gender = save.Avatar.Gender,
            height = save.Avatar.Height, zone = save.Avatar.Zone, active = active
        };
    }

    public object ListCharacters(string ticket)
    {
        lock (gate) {
            AccountRecord account = CharacterAccount(ticket, false);
            List<object> rows = new List<object>();
            // The active character is always listed first and marked active. Parked records
            // without an avatar are skipped.
            if (account.Avatar != null) rows.Add(CharacterRow(account, true));
            if (account.Characters != null)
                foreach (AccountRecord save in account.Characters)
                    if (save != null && save.Avatar != null) rows.Add(CharacterRow(save, false));
            return new {
                characters = rows.ToArray(), maximum = characterRules.MaximumCharacters,
                canAdd = account.Avatar != null && rows.Count < characterRules.MaximumCharacters,
                inGame = SessionCollection.ExistsNativeForAccount(sessions.Values, account.Id),
                originalScreens = characterRules.OriginalScreens, storyMode = characterRules.StoryMode
            };
        }
    }

    public AvatarRecord CreateCharacter(string ticket, string name, int height, double build,
        string gender, string head, string hair)
    {
        lock (gate) {
            AccountRecord account = CharacterAccount(ticket, true);
            // An account without a character gets its first one directly, without parking
            // anything.
            if (account.Avatar == null) return CreateAvatar(ticket, name, height, build, gender, head, hair);
            // Counts the active character plus the parked ones. With a maximum of 3, one active
            // and two parked give 3, which is refused.
            int count = 1 + (account.Characters == null ? 0 : account.Characters.Count);
            if (count >= characterRules.MaximumCharacters)
                throw new ArgumentException("This account already has its " + characterRules.MaximumCharacters + " characters.");
            // The name is trimmed and compared without case against the active avatar and every
            // parked character on every account.
            string trimmed = name == null ? null : name.Trim();
            if (string.Equals(account.Avatar.Name, trimmed, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("That character name is already in use.");
            foreach (AccountRecord owner in database.Accounts)
                if (owner.Characters != null)
                    foreach (AccountRecord save in owner.Characters)
                        if (save != null && save.Avatar != null && string.Equals(save.Avatar.Name, trimmed, StringComparison.OrdinalIgnoreCase))
                            throw new ArgumentException("That character name is already in use.");
            // The whole database is copied first. If parking or CreateAvatar fails, the copy is
            // restored and the error rethrown, so no half-moved character remains.
            string backup = json.Serialize(database);
            try {
                AccountRecord save = new AccountRecord();
                // Moves the current character into a new empty record and parks it. This leaves
                // the active slot empty for CreateAvatar to fill.
                ExchangeCharacter(account, save);
                if (account.Characters == null) account.Characters = new List<AccountRecord>();
                account.Characters.Add(save);
                return CreateAvatar(ticket, name, height, build, gender, head, hair);
            } catch {
                database = json.Deserialize<AccountDatabase>(backup);
                throw;
            }
        }
    }

    public AvatarRecord CreateCharacter(string ticket, IDictionary<string, object> data)
    {
        if (data == null || !data.ContainsKey("name") || !(data["name"] is string))
            throw new ArgumentException("A character name is required.");
        // Defaults apply per missing key. Height depends on the gender given: 170 for "F",
        // otherwise 185. Build defaults to 0.5.
        string gender = data.ContainsKey("gender") ? Convert.ToString(data["gender"], CultureInfo.InvariantCulture) : "M";
        int height = data.ContainsKey("height") ? Convert.ToInt32(data["height"], CultureInfo.InvariantCulture) : (gender == "F" ? 170 : 185);
        double build = data.ContainsKey("build") ? Convert.ToDouble(data["build"], CultureInfo.InvariantCulture) : 0.5;
        string head = data.ContainsKey("head") ? data["head"] as string : null;
        string hair = data.ContainsKey("hair") ? data["hair"] as string : null;
        return CreateCharacter(ticket, (string)data["name"], height, build, gender, head, hair);
    }

    public AvatarRecord SelectCharacter(string ticket, int avatarId)
    {
        lock (gate) {
            AccountRecord account = CharacterAccount(ticket, true);
            // Choosing the character that is already active changes nothing and returns a copy of
            // it.
            if (account.Avatar != null && account.Avatar.Id == avatarId) return json.Deserialize<AvatarRecord>(json.Serialize(account.Avatar));
            AccountRecord save = account.Characters == null ? null : account.Characters.Find(delegate(AccountRecord parked) {
                return parked != null && parked.Avatar != null && parked.Avatar.Id == avatarId; });
            if (save == null) throw new ArgumentException("That character is not on this account.");
            string backup = json.Serialize(database);
            try {
                // The swap puts the active character into the parked record. If there was no
                // active avatar, that record ends up empty and is removed.
                ExchangeCharacter(account, save);
                if (save.Avatar == null) account.Characters.Remove(save);
                // The database is restored from the backup if the swap or the save throws.
                Save();
            } catch {
                database = json.Deserialize<AccountDatabase>(backup);
                throw;
            }
            return json.Deserialize<AvatarRecord>(json.Serialize(account.Avatar));
        }
    }

    internal void StartStoryMode(AccountRecord account)
    {
        // Runs once per character, only when story mode is enabled. Any existing Story record
        // stops it.
        if (!characterRules.StoryMode || account == null || account.Avatar == null || account.Story != null) return;
        StoryModeRecord record = new StoryModeRecord {
            StartedUtc = DateTime.UtcNow.ToString("o"), EndedAt = StoryFirstState,
            EndedBecause = "The state after the intro cutscene opens a coach dialogue that only the original server held."
        };
        // The gift quest code ends with the avatar's gender, for example "AR_Welcome_Gift_F".
        string gift = "AR_Welcome_Gift_" + account.Avatar.Gender;
        Dictionary<string, object> definition;
        // The gift is awarded only when enabled, both catalogs are loaded and the quest is
        // defined. Otherwise the record still starts but has no WelcomeGift.
        if (characterRules.WelcomeGift && itemCatalog != null && questCatalog != null && questCatalog.Definitions.TryGetValue(gift, out definition)) {
            EnsureInventory(account);
            AwardQuest(account, definition);
            record.WelcomeGift = gift;
        }
        account.Story = record;
    }
}

}
