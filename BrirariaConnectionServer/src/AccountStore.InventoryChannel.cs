/*
 * Routes one inventory-channel request from the game client to the handler for its method name,
 * and picks the named reply callback the client expects. Each request first passes an ownership
 * check on the authenticated character. Prefix-named families go to their own dispatchers.
 * Everything else is answered in one switch, either inline or through store methods keyed by the
 * session ticket. The file also holds the helpers that resolve a shop seller, filter the bag and
 * decode, validate and save remote option changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace MideNix {
    public sealed partial class AccountStore {
        /// <summary>
        /// Returns the reply payload and sets callback to the client function that should receive
        /// it. Any unknown or invalid request leaves by throwing ArgumentException.
        /// </summary>
        private object DispatchNativeInventory(LocalSession session, NativeInventoryRequest request, out string callback) {
            // A request for another character's inventory is rejected before any work is done.
            // GetInventory runs on every request before dispatch, and its return value is not used
            // here. callback starts null, so a branch that throws never names a reply.
            AccountRecord account = RequirePlayer(session.Ticket); if (request.AvatarId != account.Avatar.Id) throw new ArgumentException("Inventory belongs to the authenticated character."); GetInventory(session.Ticket); callback = null;
            // Derived operation id used by handlers that get no client-supplied id: for example,
            // counter 42 gives "native_" plus the ticket's first TemporaryGroupMemberSafetyLimit
            // characters plus "_42". Substring throws when the ticket is shorter than that limit.
            // QuestCommand, RecoverHealthAtGuide, BuyOffer, CommunityCommand and
            // ObjectDialogCommand pass request.OperationId instead.
            string operationId = "native_" + session.Ticket.Substring(0, TemporaryGroupMemberSafetyLimit) + "_" + request.Counter.ToString(CultureInfo.InvariantCulture);
            // These prefix checks run before the switch, so any method whose name starts with
            // Postal, Broker, Achievement, Notification, AvatarCard or Exchange never reaches a
            // switch case.
            if (request.Method.StartsWith("Postal", StringComparison.Ordinal)) return NativePostal(session, account, request, operationId, out callback);
            if (request.Method.StartsWith("Broker", StringComparison.Ordinal)) return NativeBroker(session, account, request, operationId, out callback);
            if (request.Method.StartsWith("Achievement", StringComparison.Ordinal)) return NativeAchievement(session, account, request, operationId, out callback);
            if (request.Method.StartsWith("Notification", StringComparison.Ordinal)) return NativeNotification(session, account, request, out callback);
            if (request.Method.StartsWith("AvatarCard", StringComparison.Ordinal)) return NativeAvatarCard(session, account, request, out callback);
            if (request.Method.StartsWith("Exchange", StringComparison.Ordinal)) return NativeExchange(session, account, request, out callback);
            // Blocking and unblocking by name share one handler, which receives the method name
            // through the request.
            if (request.Method == "ChatBlockName" || request.Method == "ChatUnblockName") return NativeBlockByName(session, account, request, out callback);
            if (request.Method == "Portal") return NativePortal(session, account, request, out callback);
            switch (request.Method) {
                case "GetCommunity": callback = "communityCallback"; return GetCommunity(session.Ticket, request.CommunityKind, request.Npc, request.Page);
                case "CommunityCommand": callback = "communityCallback"; return CommunityCommand(session.Ticket, request.CommunityKind, request.Npc, request.CommunityPayload, request.OperationId);
                // The NPC must be near the character before its quests are listed. The journal
                // call is then reused with that NPC and no journal filter.
                case "GetNpcQuests": callback = "npcQuestsCallback"; RequireNearbyNpc(account, request.Npc); return GetQuestJournal(session.Ticket, request.Npc, request.Page, null);
                case "GetQuestJournal": callback = "questJournalCallback"; return GetQuestJournal(session.Ticket, null, request.Page, request.JournalFilter);
                case "LaunchQuestChallenge": callback = "activityLaunchCallback"; return RequestNativeQuestChallenge(session.Ticket, request.Npc, request.QuestCode);
                case "LaunchJournalChallenge": callback = "activityLaunchCallback"; return RequestNativeJournalChallenge(session.Ticket, request.QuestCode);
                case "LaunchSoloActivity": callback = "activityLaunchCallback"; return RequestNativeSoloActivity(session.Ticket, request.ModeId);
                case "LaunchOfficialMatch": callback = "activityLaunchCallback"; return RequestNativeOfficialMatch(session.Ticket, request.ModeId);
                case "LaunchTrainerLesson": callback = "activityLaunchCallback"; return RequestNativeTrainerLesson(session.Ticket, request.Npc, request.ModeId);
                case "OpenTrainerTechniques": callback = "trainerTechniquesCallback"; return RequestNativeTrainerTechniques(session.Ticket, request.Npc);
                case "GetOfflineTutorials": callback = "offlineTutorialsCallback"; return GetNativeOfflineTutorials(session.Ticket);
                case "GetTourDestinations": callback = "tourDestinationsCallback"; return GetNativeTourDestinations(session.Ticket);
                case "TravelToLocation": callback = "travelCallback"; return RequestNativeTourTravel(session.Ticket, request.Scene, false);
                case "TravelByAirportGuide": callback = "airportFlightCallback"; return RequestNativeAirportFlightTravel(session.Ticket, request.Npc, request.Scene, request.FlightClass);
                case "LandFlight": callback = "flightLandingCallback"; return RequestNativeFlightLanding(session.Ticket, request.Scene);
                case "EatFlightMeal": callback = "flightMealCallback"; return EatNativeFlightMeal(session.Ticket, operationId);
                // Quest commands require a client-supplied operation id, and the derived id from
                // above is not accepted as a substitute.
                case "QuestCommand": callback = "questCommandCallback"; if (string.IsNullOrEmpty(request.OperationId)) throw new ArgumentException("A persistent quest operation identifier is required."); return QuestCommand(session.Ticket, request.QuestAction, request.QuestCode, request.Npc, request.OperationId, request.ObjectiveId);
                case "QuestEntityEvent": callback = "questEntityEventCallback"; return RecordNativeEntityQuestEvent(session.Ticket, request.EventKind, request.EntityId, request.State, operationId);
                case "GetObjectDialog": callback = "objectDialogCallback"; return GetObjectDialog(session.Ticket, request.EntityId);
                case "ObjectDialogCommand": callback = "objectDialogCommandCallback"; return ObjectDialogCommand(session.Ticket, request.EntityId, request.QuestAction, request.QuestCode, request.OperationId);
                case "QuestQuizEvent": callback = "questQuizEventCallback"; return RecordNativeQuizQuestEvent(session.Ticket, request.QuizCode, request.QuizValue, operationId);
                case "QuestZoneEvent": callback = "questZoneEventCallback"; return RecordNativeZoneQuestEvent(session.Ticket, request.ZoneCode, operationId);
                case "GetTrainingGauges": callback = "getTrainingGaugesCallback"; return TrainingGauges(account);
                case "CompleteTraining": callback = "trainingCompletedCallback"; return CompleteTraining(session.Ticket, request, operationId);
                case "GetTrainingHighscores": callback = "trainingHighscoresCallback"; return TrainingHighscores(account, request.ActivityId, request.GameMode, request.GameMap);
                case "GetRecordBoards": callback = "recordBoardsCallback"; return RecordBoards(account, request.RecordKeys);
                case "ClubCommand": callback = "clubCommandCallback"; return ClubPageCommand(session, request.CommunityKind, request.CommunityPayload, operationId);
                case "GetAvatarOverview": callback = "avatarOverviewCallback"; return AvatarOverview(account, request.OverviewView, request.Activity);
                case "GetAllAvatarBuffs": callback = "OnAllAvatarBuffs"; return NativeBuffs(account);
                // Always replies with three zeros.
                case "GetMaxPercentageGains": callback = "OnMaxPercentageGains"; return new int[3];
                case "GetNonExpiredBuffsOverriddenByBuffItem": callback = "GetNonExpiredBuffsOverriddenByBuffItemCallback"; return NativeBuffsReplacedBy(account, request.GoodId);
                case "GetNonExpiredBuffsOverriddenByBoostItem": callback = "GetNonExpiredBuffsOverriddenByBoostItemCallback"; RequireGood(account, request.GoodId); return new object[0];
                // Only activity ids 6 through 11 are accepted, and the range check runs before
                // buffActivities is indexed with the id. The gain is computed for the TECH
                // category at the current UTC time.
                case "GetPercentageGainForActivity": callback = "GetPercentageGainForActivityCallback"; if (request.ActivityId < 6 || request.ActivityId > 11) throw new ArgumentException("Unknown sport activity."); return BuffGain(account, "TECH", buffActivities[request.ActivityId], DateTime.UtcNow);
                case "UseBuffItem": callback = "UseBuffItemCallback"; UseConsumable(session.Ticket, request.GoodId, operationId); return null;
                case "UseBoostItem": callback = "UseBoostItemCallback"; UseConsumable(session.Ticket, request.GoodId, operationId); return null;
                case "UseGoodPack": callback = "useGoodPackCallback"; return OpenGoodPack(session.Ticket, request.GoodId, operationId);
                case "SetAvatarTitle": callback = "avatarTitleCallback"; return SetAvatarTitle(account, request.TitleCode);
                case "AcknowledgeRecordNotices": callback = "recordNoticesCallback"; return AcknowledgeRecordNotices(account, request.NoticeId);
                case "SaveRemoteOptions": callback = "remoteOptionsSavedCallback"; return SaveRemoteOptions(account, request.OptionScope, request.OptionChanges);
                case "GetAvatarProgressionByActivity": callback = "getAvatarProgressionCallback"; return ProgressionView(account, request.Activity);
                case "GetAvatarHealth": callback = "getAvatarHealthCallback"; return NativeHealthTuple(account);
                case "RecoverHealthAtGuide": callback = "healthGuideCallback"; if (string.IsNullOrEmpty(request.OperationId)) throw new ArgumentException("A persistent treatment operation identifier is required."); return RecoverHealthAtGuide(session.Ticket, request.Npc, request.OperationId);
                // Each health state's UpperStep becomes a negative fraction of maximum health:
                // UpperStep 250 with MaximumHealth 1000 gives -0.25. A step of zero or below is
                // sent as 0.0.
                case "GetHealthStateConfigurations": { callback = "getHealthStateConfigurationsCallback"; List<object> cards = new List<object>(); foreach (HealthStateConfiguration configuration in HealthConfiguration.StateConfigurations) cards.Add(new { name = configuration.Name, upperStep = configuration.UpperStep <= 0 ? 0.0 : -(double)configuration.UpperStep / HealthConfiguration.MaximumHealth, malus = configuration.Malus }); return cards.ToArray(); }
                // The reply re-reads the player after the item is used, so it reflects the updated
                // health.
                case "UseHealthItem": callback = "useHealthItemCallback"; UseHealthItem(session.Ticket, request.GoodId, operationId); return NativeHealthTuple(RequirePlayer(session.Ticket));
                case "UseConsumableGood": callback = "useConsumableGoodCallback"; UseConsumable(session.Ticket, request.GoodId, operationId); return null;
                case "ChangeHair": callback = "ReplyChangeHair"; return ChangeNativeAppearance(session.Ticket, request.Npc, request.AppearanceCode, true, operationId);
                case "ChangeHead": callback = "ReplyChangeHead"; return ChangeNativeAppearance(session.Ticket, request.Npc, request.AppearanceCode, false, operationId);
                case "GetTricksByAvatarForActivity": callback = "ReplyGetTricksByAvatarForActivity"; return GetOwnedTalents(session.Ticket, request.Activity);
                case "GetTricksTreeByAvatarForActivity": callback = "ReplyGetTricksTreeByAvatarForActivity"; return GetTalentTree(session.Ticket, request.Activity);
                case "GiveTrickToAvatar": callback = "ReplyGiveTrickToAvatar"; LearnTalent(session.Ticket, request.TrickCode, operationId); return null;
                case "UpdateTalentsTree": callback = "talentTreeSavedCallback"; return ValidateTalentTreeUpload(session.Ticket, request.Activity, request.TreeState, request.PointExpense, operationId);
                // The slot replies are fixed numbers: nine in total, six bought, six buyable, a
                // cost of 0 silver and 0 gold, and level 0. Only some of these cases validate the
                // activity first.
                case "GetTotalTrickSlotNumber": TalentTrees.Require(request.Activity); callback = "ReplyGetTotalTrickSlotNumber"; return 9;
                case "GetNumberOfBoughtTrickSlots": TalentTrees.Require(request.Activity); callback = "ReplyGetBoughtTrickSlotNumber"; return 6;
                case "GetNumberOfBuyableTrickSlots": callback = "ReplyGetBuyableTrickSlotNumber"; return 6;
                case "GetNextTrickSlotCost": TalentTrees.Require(request.Activity); callback = "ReplyGetNextTrickSlotCost"; return new object[]{0, 0};
                case "GetNextTrickSlotLevel": TalentTrees.Require(request.Activity); callback = "ReplyGetNextTrickSlotLevel"; return 0;
                // Always throws once the activity is valid, so no callback is named.
                case "BuyTrickSlot": TalentTrees.Require(request.Activity); throw new ArgumentException("All nine recovery talent positions are already available.");
                // The reply is a two-element array of silver cost then gold cost for resetting the
                // given activity.
                case "GetResetCost": RequireTalentResetRules(); callback = "ReplyGetResetCost"; return new object[] { TalentResetSilver(account, request.Activity), TalentResetGold(account, request.Activity) };
                case "GetAllResetCosts": callback = "ReplyGetAllResetCosts"; return GetTalentResetCosts(session.Ticket, request.Activity);
                // ResetTalents returns a dictionary, and only its paidAmount entry is sent back;
                // the cast throws if another type is returned.
                case "ResetAvatarTricksInActivity": callback = "ReplyResetAvatarTricksInActivity"; var reset = (Dictionary<string, object>) ResetTalents(session.Ticket, request.Activity, request.SilverAmount, request.GoldAmount, operationId); return reset["paidAmount"];
                // Builds a map from slot id, written as an invariant-culture string, to the good
                // on that slot. Empty slots are left out. The reply is the array [avatar id, map].
                case "GetEquippedItemsByAvatar": { var items = new Dictionary<string, object>(); var slots = Items.EquipmentSlots.ForActivity(request.Activity, account.Avatar.Gender); for(int i=0;i<slots.Length;i++){var slot=slots[i]; OwnedGood good=GoodOnSlot(account,slot); if(good!=null) items.Add(slot.id.ToString(CultureInfo.InvariantCulture),NativeGood(good,0));} callback="ReplyGetEquippedItemsByAvatar"; return new object[]{account.Avatar.Id,items};}
                // For Trick_ slot categories, the code is resolved through the trick table to its
                // item id. Other categories look the item up by item code. The first owned good
                // with that item id is equipped, and the request fails if none is owned.
                case "EquipSlotByCodeAndItemCode": {var slot=RequireNativeSlotCode(account,request.Category); var item=slot.Category.StartsWith("Trick_",StringComparison.Ordinal)?Items.Get(Items.Tricks.Require(request.TrickCode).itemId):Items.GetByCode(request.TrickCode); OwnedGood good=account.Inventory.Goods.Find(candidate=>candidate.ItemId==item.id)??throw new ArgumentException("That original item is not owned by this character."); EquipNativeSlot(session.Ticket,good.Id,slot,operationId); callback="ReplyEquipSlotByCodeAndItemCode"; return null;}
                case "UnequipSlotByCode": {var slot=RequireNativeSlotCode(account,request.Category); UnequipNativeSlot(session.Ticket,slot,operationId); callback="ReplyUnequipSlotByCode"; return null;}
                // The reply is a pair in the order silver, gold.
                case "GetAvatarMoney": callback = "getAvatarMoneyCallback"; return new object[] { account.Inventory.Silver, account.Inventory.Gold };
                case "GetTransactionMaximumGolds": callback = "GetTransactionMaximumGoldsCbk"; return Int32.MaxValue;
                case "GetShopSeller": {ShopSellerProfile seller=NativeShopSeller(account,null,request.ShopCode); callback="shopSellerCallback"; return new { shopCode=request.ShopCode,shopType=seller.ShopType,@available=seller.Available,message=seller.Message,name=seller.Name,title=seller.Title };}
                case "GetNationality": callback = "nationalityStateCallback"; return NationalityState(account);
                case "GetNationalityDelayLeft": callback = "nationalityDelayCallback"; return NationalityDaysLeft(account, DateTime.UtcNow);
                case "GetUpdateNationalityPrize": callback = "nationalityPriceCallback"; return NationalityPrice();
                case "UpdateNationality": callback = "nationalityChangedCallback"; return ChangeNationality(session.Ticket, request.Npc, request.AppearanceCode, operationId);
                case "UpdateNationalityVisibility": callback = "nationalityVisibilityCallback"; return ChangeNationalityVisibility(session.Ticket, request.AppearanceCode, operationId);
                // Items.Get runs first so that an unknown type id fails before the count.
                case "CountOwnedItemByTypeId": callback = "countOwnedItemCallback"; Items.Get(request.ItemTypeId); return OwnedItemCount(account, request.ItemTypeId);
                // A positive GoodId describes an owned instance, which must belong to the
                // character. Otherwise ItemTypeId describes a catalog item with id 0, so owned,
                // equipped and bound are false. Resell is 0 for catalog items and bound goods.
                case "GetItemDetails": { OwnedGood instance = request.GoodId > 0 ? RequireGood(account, request.GoodId) : null; OriginalItem item = Items.Get(instance != null ? instance.ItemId : request.ItemTypeId); callback = "itemDetailsCallback"; return new { id = instance != null ? instance.Id : 0L, typeId = item.id, code = item.data.code, name = Items.DisplayName(item.id), category = item.data.category, levelRequirement = item.data.levelRequirement, levelActivity = item.data.levelRequirementActivityCode, owned = instance != null, equipped = instance != null && instance.Equipped, bound = instance != null && instance.Bound, resellSilver = instance == null || instance.Bound ? 0 : instance.ResellSilver, bonuses = Items.Bonuses(item.id) }; }
                // Empty entries and entries starting with Accessory0 are removed from the category
                // list: "Hat,,Accessory01,Shoes" becomes "Hat,Shoes". Page size is capped at
                // ClassifiedsPerSeller. Owned counts are tallied per item id. A buff lasting 2
                // hours is sent as 7200 seconds. Energy is filled only for HealthItem goods when
                // healthRules is present. wearNow ignores the conflict text.
                case "GetShopOffers": {ShopSellerProfile seller = request.Npc == null && request.ShopCode == null ? null : NativeShopSeller(account,request.Npc,request.ShopCode); string category=request.Category; if (!String.IsNullOrEmpty(category)) { List<string> filtered = new List<string>(); foreach (string value in category.Split(',')) if (value.Length > 0 && !value.StartsWith("Accessory0", StringComparison.Ordinal)) filtered.Add(value); category=String.Join(",",filtered.ToArray()); } ShopOfferPage page = Items.Browse(account.Avatar.Gender,request.Activity,category,request.Search,request.Page,Math.Min(request.PageSize,ClassifiedsPerSeller),seller); Dictionary<int,int> owned=new Dictionary<int,int>(); foreach (OwnedGood good in account.Inventory.Goods) { int count; owned.TryGetValue(good.ItemId, out count); owned[good.ItemId]=count+1; } List<object> cards=new List<object>(); foreach (ShopOffer offer in page.Offers) { OriginalItem item=Items.Get(offer.ItemId); int count; owned.TryGetValue(offer.ItemId, out count); bool supportsEquipment=Items.Slots(offer.ItemId).Length>0; bool equippable=!supportsEquipment || Items.CanEquip(offer.ItemId,account.Avatar.Gender); bool levelMet=MeetsItemLevel(account, offer.ItemId); string buffCategory; int buffLevel, buffPercent, buffHours; if (!TryBuffItem(item.data.code, out buffCategory, out buffLevel, out buffPercent, out buffHours)) { buffCategory=""; buffPercent=0; buffHours=0; } cards.Add(new { id=offer.Id, typeId=offer.ItemId, code=item.data.code, name=Items.DisplayName(offer.ItemId), category=item.data.category, silverPrice=offer.SilverPrice, goldPrice=offer.GoldPrice, priceBasis=offer.Basis, priceSource=offer.Source, ownedCount=count, genderFits=equippable, levelMet=levelMet, wearNow=CityWearSlots(account,offer.ItemId,out string conflict)!=null, levelRequirement=item.data.levelRequirement, levelActivity=item.data.levelRequirementActivityCode, energy=item.data.category=="HealthItem" && healthRules!=null ? healthRules.DefaultHealthPoints : 0, buffKind=buffCategory, buffPercent=buffPercent, buffSeconds=buffHours*3600, bonuses=Items.Bonuses(offer.ItemId) }); }
                // Without a seller, both the activity list and the slot list are empty arrays.
                string[] sellerActivities=seller==null ? new string[0] : Items.SellerActivities(account.Avatar.Gender,seller);
                string[] sellerSlots=seller==null ? new string[0] : Items.SellerSlots(account.Avatar.Gender,request.Activity,seller);
                // Along with the offers, the reply carries the current purse, the paging state and
                // the seller card, which is null when no seller was named.
                callback = "offersCallback"; return new { offers=cards.ToArray(), seller=seller==null ? null : new { key=seller.Key, name=seller.Name, title=seller.Title, specialty=seller.Specialty, activity=seller.Activity, available=seller.Available, message=seller.Message, shopType=seller.ShopType }, silver=account.Inventory.Silver, gold=account.Inventory.Gold, page=page.Page, pageSize=page.PageSize, total=page.Total, hasMore=page.HasMore, categories=page.Categories, activities=sellerActivities,slots=sellerSlots,provenance=Items.Rules.Provenance }; }
                // The seller is resolved only when an NPC or shop code is given. EquipNow must be
                // exactly 1 to equip on purchase, and the purchase uses the client's own operation
                // id.
                case "BuyOffer": {ShopSellerProfile seller=request.Npc==null && request.ShopCode==null ? null : NativeShopSeller(account,request.Npc,request.ShopCode); callback="purchaseCallback"; return BuyNativeOffer(session.Ticket,request.OfferId,request.OperationId,seller,request.EquipNow==1);}
                // Only a quantity of exactly 1 is accepted, and the sale runs before the callback
                // is named.
                case "SellGoods": if (request.Quantity != 1) throw new ArgumentException("Sell one owned item at a time."); SellNativeGood(session.Ticket, request.GoodId, operationId); callback = "sellGoodsCallback"; return null;
                // Direct money changes are always refused.
                case "DebitAvatarMoney": case "CreditAvatarMoney": throw new ArgumentException("This payment must use a restored shop or activity.");
                case "CountBagContent": callback = "countBagContentCallback"; return BagGoods(account, request.Activity).Count;
                case "GetBagContent": case "GetPaginatedBagContent": case "GetAllBagContent": {
                    // GetAllBagContent ignores the client's paging and always uses page 1 with 200
                    // items.
                    List<OwnedGood> bag = BagGoods(account,request.Activity); int page = request.Method == "GetAllBagContent" ? 1 : request.Page, pageSize = request.Method == "GetAllBagContent" ? 200 : request.PageSize;
                    // Accepted pages are 1 to 10000 and page sizes are 1 to 200. This keeps the
                    // offset below about two million.
                    if (page < 1 || page > 10000 || pageSize < 1 || pageSize > 200) throw new ArgumentException("Invalid inventory page.");
                    // The whole-bag reply refuses to truncate and fails instead when the bag holds
                    // more than 200 goods.
                    if (request.Method == "GetAllBagContent" && bag.Count > 200) throw new ArgumentException("Use paginated inventory for more than 200 items.");
                    // Page 3 with size 20 starts at index 40 and returns goods 40 to 59 with
                    // positions 41 to 60. A page past the end returns an empty array. The callback
                    // name follows the method that was called.
                    var cards=new List<object>(); int first = checked((page - 1) * pageSize); for(int i=first;i<bag.Count&&i<first+pageSize;i++)cards.Add(NativeGood(bag[i],i+1)); callback = request.Method == "GetBagContent" ? "getBagContentCallback" : request.Method == "GetPaginatedBagContent" ? "getPaginatedBagContentCallback" : "getAllBagContentCallback"; return cards.ToArray(); }
                // Positions come from the full inventory list, not from the matches, so they can
                // skip numbers. All matches are collected before the 200 limit is checked.
                case "GetItemsBySlotCategory": { if (!Items.EquipmentSlots.HasCategory(request.Category)) throw new ArgumentException("Unknown original equipment category."); var cards = new List<object>(); for(int index=0;index<account.Inventory.Goods.Count;index++){OwnedGood good=account.Inventory.Goods[index]; if(Items.FitsCategory(good.ItemId,request.Category))cards.Add(NativeGood(good,index+1));} if(cards.Count>200) throw new ArgumentException("Use the paginated bag to view this category."); callback = "getItemsBySlotCategoryCallback"; return cards.ToArray();}
                // Every slot for the activity and gender is listed. An empty slot carries
                // {installed=false}, and both id and typeId hold the slot id.
                case "GetAllSlotsByOwnerAndActivity": { var cards=new List<object>(); OriginalSlot[] slots=Items.EquipmentSlots.ForActivity(request.Activity,account.Avatar.Gender); for(int index=0;index<slots.Length;index++){OriginalSlot slot=slots[index]; object item=new { installed=false }; OwnedGood good=GoodOnSlot(account,slot); if(good!=null)item=NativeGood(good,0); cards.Add(new { id=slot.id, typeId=slot.id, type=slot.name, equippedItem=item });} callback = "getAllSlotsByOwnerAndActivityCallback"; return cards.ToArray(); }
                // The slot is resolved for the character's gender, and the owned good must fit its
                // category before it is equipped.
                case "EquipItemOnSlotById": { OriginalSlot slot=Items.EquipmentSlots.Require(request.SlotId,account.Avatar.Gender); OwnedGood instance=RequireGood(account,request.GoodId); if(!Items.FitsCategory(instance.ItemId,slot.Category))throw new ArgumentException("That item cannot be equipped in this slot."); EquipNativeSlot(session.Ticket,request.GoodId,slot,operationId); callback = "equipItemOnSlotByIdCallback"; return null;}
                case "UnequipSlotById": { OriginalSlot slot=Items.EquipmentSlots.Require(request.SlotId,account.Avatar.Gender); UnequipNativeSlot(session.Ticket,slot,operationId); callback="unequipSlotByIdCallback"; return null;}
                // Bound goods resell for 0. Otherwise the reply field holds the good's
                // ResellSilver.
                case "CalculateResellPrice": callback = "calculateResellPriceCallback"; OwnedGood selected=RequireGood(account,request.GoodId); return new { gold = selected.Bound ? 0 : selected.ResellSilver };
                // Any method not matched by a prefix or a case ends here.
                default: throw new ArgumentException("This inventory service is still being restored.");
            }
        }
        /// <summary>
        /// Resolves the seller behind a shop request. An NPC, when given, takes precedence and
        /// shopCode is then ignored. An empty shop code, or one longer than RemoteOptionKeyLength,
        /// is rejected. A code naming a shop object comes next. A code that is neither an object
        /// seller nor a known NPC yields an unavailable placeholder keyed "unrestored-" plus the
        /// code. Any other code is treated as an NPC.
        /// </summary>
        private ShopSellerProfile NativeShopSeller(AccountRecord account,string npc,string shopCode){
            if(npc!=null)return Items.Seller(RequireShopNpc(account,npc));
            if(String.IsNullOrEmpty(shopCode)||shopCode.Length>RemoteOptionKeyLength)throw new ArgumentException("This shop is unavailable.");
            ShopSellerProfile seller=Items.ObjectSeller(shopCode);
            if(seller!=null)return seller;
            if(!Quests.Npcs.ContainsKey(shopCode))return new ShopSellerProfile{Key="unrestored-"+shopCode,Name="",Title="Shop",Specialty="",Available=false,Message="This shop's goods are not restored yet."};
            return Items.Seller(RequireShopNpc(account,shopCode));
        }
        /// <summary>
        /// A null or unmapped code returns the inventory's own goods list, after ForActivity has
        /// checked the code and gender. A code found in bagViews returns a new list holding only
        /// goods whose category is in that view, in inventory order.
        /// </summary>
        private List<OwnedGood> BagGoods(AccountRecord account,string code){string[] categories; if(code==null||!bagViews.TryGetValue(code,out categories)){Items.EquipmentSlots.ForActivity(code,account.Avatar.Gender); return account.Inventory.Goods;} List<OwnedGood> matches=new List<OwnedGood>(); foreach(OwnedGood good in account.Inventory.Goods)if(Array.IndexOf(categories,Items.Get(good.ItemId).data.category)>=0)matches.Add(good);return matches;}
        /// <summary>
        /// Checks decoded option text. Null and text longer than the limit fail. Keys must be
        /// non-empty and use only characters 32 to 126. Values may also hold tab and newline but no
        /// other control character, DEL or U+FFFD. U+FFFD is what UTF-8 decoding substitutes for
        /// invalid bytes.
        /// </summary>
        private static bool RemoteOptionText(string text,int limit,bool key) { if(text==null || text.Length>limit || (key && text.Length==0)) return false; foreach(char value in text) { if(key ? (value<32 || value>126) : (value<32 && value!=10 && value!=9 || value==127 || value==0xfffd)) return false; } return true; }
        /// <summary>
        /// Percent-decodes text into UTF-8. Letters, digits, underscore, dot and hyphen pass
        /// through as they are. Any other literal, including '+' or a space, returns null. So does
        /// a '%' without two hex digits after it. For example, "a%20b" becomes "a b", and "%C3%A9"
        /// forms two bytes that decode together.
        /// </summary>
        private static string RemoteOptionDecode(string text) { List<byte> data=new List<byte>(); for(int i=0;i<text.Length;i++) { char value=text[i]; if(value=='%') { int decoded; if(i+2>=text.Length || !Int32.TryParse(text.Substring(i+1,2),NumberStyles.AllowHexSpecifier,CultureInfo.InvariantCulture,out decoded)) return null; data.Add((byte)decoded); i+=2; } else if((value>='a'&&value<='z')||(value>='A'&&value<='Z')||(value>='0'&&value<='9')||value=='_'||value=='.'||value=='-') data.Add((byte)value); else return null; } return Encoding.UTF8.GetString(data.ToArray()); }
        /// <summary>
        /// Changes are '&amp;'-separated: "!name" removes a key, and "name=value" sets one. For
        /// example, "volume=80&amp;!mute" gives written 1 and removed 1 if mute existed. An empty
        /// entry, such as one left by a trailing '&amp;', fails the whole batch. A new key beyond
        /// RemoteOptionCount fails, while overwriting an existing key does not. The whole database
        /// is serialized first. Any exception, including one from Save, replaces the database with
        /// that snapshot before the exception is rethrown.
        /// </summary>
        private object SaveRemoteOptions(AccountRecord account,string scope,string changes) { if(scope!="avatar"&&scope!="account") throw new ArgumentException("Unknown remote option scope."); if(String.IsNullOrEmpty(changes)||changes.Length>4096) throw new ArgumentException("Invalid remote option changes."); string snapshot=json.Serialize(database); try { if(account.Options==null) account.Options=new RemoteOptionSet(); if(account.Options.Version!=1||account.Options.Avatar==null||account.Options.Account==null) throw new InvalidOperationException("Saved remote options are invalid."); Dictionary<string,string> values=scope=="avatar"?account.Options.Avatar:account.Options.Account; int set=0, removed=0; foreach(string change in changes.Split('&')) { if(change.Length==0) throw new ArgumentException("Invalid remote option changes."); if(change[0]=='!') { string key=RemoteOptionDecode(change.Substring(1)); if(!RemoteOptionText(key,RemoteOptionKeyLength,true)) throw new ArgumentException("Invalid remote option name."); if(values.Remove(key)) removed++; continue; } int separator=change.IndexOf('='); if(separator<1) throw new ArgumentException("Invalid remote option changes."); string name=RemoteOptionDecode(change.Substring(0,separator)), value=RemoteOptionDecode(change.Substring(separator+1)); if(!RemoteOptionText(name,RemoteOptionKeyLength,true)) throw new ArgumentException("Invalid remote option name."); if(!RemoteOptionText(value,RemoteOptionValueLength,false)) throw new ArgumentException("Invalid remote option value."); if(!values.ContainsKey(name) && values.Count>=RemoteOptionCount) throw new ArgumentException("Too many remote options are saved."); values[name]=value; set++; } Save(); return new { scope=scope, written=set, removed=removed, count=values.Count }; } catch { database=json.Deserialize<AccountDatabase>(snapshot); throw; } }
        /// <summary>
        /// Writes value as a double-quoted string from its UTF-8 bytes. ASCII letters, digits,
        /// underscore, space, dot, hyphen, comma and colon are copied. Every other byte becomes a
        /// backslash and three decimal digits, so "é" becomes \195\169 and a quote becomes \034.
        /// </summary>
        private static void LuaOptionString(StringBuilder text,string value) { text.Append('"'); foreach(byte data in Encoding.UTF8.GetBytes(value)) { if(data>=97&&data<=122||data>=65&&data<=90||data>=48&&data<=57||data=='_'||data==32||data=='.'||data=='-'||data==44||data==58) text.Append((char)data); else text.Append('\\').Append(data.ToString("000",CultureInfo.InvariantCulture)); } text.Append('"'); }
    }
}
