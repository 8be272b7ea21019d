using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace MideNix.Tests
{
    // The account store configured from the shipped content files, through its own calls.
    public class ContentStoreTests
    {
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        static Dictionary<string, object> Plain(object value) { return (Dictionary<string, object>)json.DeserializeObject(json.Serialize(value)); }

        // One request of the game's native inventory channel; its result as plain values.
        static object NativeResult(LocalApi api, LocalSession native, NativeInventoryRequest request)
        {
            request.Counter = native.LastInventoryCounter + 1;
            request.AvatarId = api.Store.GetAccount(native.Ticket).Avatar.Id;
            request.OperationId = "native-operation-" + request.Counter;
            var reply = Plain(api.Store.ApplyNativeInventoryRequest(native.Ticket, request));
            Assert.Null(reply["error"]);
            return reply["result"];
        }

        internal static Dictionary<string, object> Native(LocalApi api, LocalSession native, NativeInventoryRequest request)
        {
            return NativeResult(api, native, request) as Dictionary<string, object>;
        }

        // Runs a 100m race through the sport bridge, as the game reports it.
        static void Race(LocalApi api, string ticket, string quest, int timeMs)
        {
            LocalSession sport = api.Store.StartLocalSport(ticket, "100m", quest, false);
            File.WriteAllText(Path.Combine(api.Store.BridgeDirectory, sport.Ticket + "-sport-result.json"),
                json.Serialize(new { Counter = 1, Name = api.Store.GetAccount(ticket).Avatar.Name, Sport = "100m", Unit = "ms", Value = timeMs, TimeMs = timeMs }));
            api.Store.EndLocalSport(sport.Ticket);
        }

        [Fact]
        public void EquipUnequipAndSellABoughtShirt()
        {
            using (var api = new LocalApi())
            {
                string ticket = api.Player("runner1", "Runner One");
                api.Store.BuyItem(ticket, "city-tshirt-m", "shirt-purchase");
                // Goods[0] is the welcome gift every new character holds.
                long good = api.Store.GetAccount(ticket).Inventory.Goods[1].Id;
                api.Store.EquipItem(ticket, good, "shirt-equip-1");
                Assert.Contains(101, api.Store.GetAccount(ticket).Avatar.Gear);
                api.Store.UnequipItem(ticket, good, "shirt-unequip-1");
                Assert.DoesNotContain(101, api.Store.GetAccount(ticket).Avatar.Gear ?? new int[0]);
                api.Store.SellItem(ticket, good, "shirt-sell-1");
                var inventory = api.Store.GetAccount(ticket).Inventory;
                Assert.NotEqual(good, Assert.Single(inventory.Goods).Id);
                Assert.InRange(inventory.Silver, 701, 999);
            }
        }

        [Fact]
        public void ShopRefusesUnknownOffersAndMissingSilver()
        {
            using (var api = new LocalApi())
            {
                string ticket = api.Player("runner1", "Runner One");
                Assert.Throws<ArgumentException>(() => api.Store.BuyItem(ticket, "no-such-offer", "refused-purchase-1"));
                api.Store.BuyItem(ticket, "original-106", "jacket-purchase-1");
                var refused = Assert.Throws<ArgumentException>(() => api.Store.BuyItem(ticket, "original-106", "jacket-purchase-2"));
                Assert.Contains("silver", refused.Message);
                Assert.Equal(400, api.Store.GetAccount(ticket).Inventory.Silver);
            }
        }

        [Fact]
        public void HealthItemFromTheFruitMachineRestoresHealth()
        {
            using (var api = new LocalApi())
            {
                string ticket = api.Player("runner1", "Runner One");
                Race(api, ticket, null, 14000);
                Assert.Equal(90, api.Store.GetAccount(ticket).Avatar.CurrentHealth);
                LocalSession native = api.EnterCity("runner1");
                Native(api, native, new NativeInventoryRequest { Method = "BuyOffer", ShopCode = "ITEM_FRU_GOLD_A", OfferId = "vendor-fruit-apple" });
                var account = api.Store.GetAccount(ticket);
                Assert.Equal(1000 + 10 - 10, account.Inventory.Silver);
                api.Store.UseHealthItem(ticket, account.Inventory.Goods[1].Id, "apple-eaten-1");
                account = api.Store.GetAccount(ticket);
                Assert.Equal(100, account.Avatar.CurrentHealth);
                Assert.Equal(101, Assert.Single(account.Inventory.Goods).ItemId);
            }
        }

        [Fact]
        public void QuestIsAcceptedAndAdvancedAtItsNpc()
        {
            using (var api = new LocalApi())
            {
                string ticket = api.Player("runner1", "Runner One");
                Assert.Throws<ArgumentException>(() => api.Store.QuestCommand(ticket, "accept", "Starter_Run_01", "NPC_Guide_A", "quest-accept-0"));
                LocalSession native = api.EnterCity("runner1");
                var far = Assert.Throws<ArgumentException>(() => api.Store.QuestCommand(ticket, "accept", "Starter_Run_01", "NPC_Far_A", "quest-accept-1"));
                Assert.Contains("close", far.Message);
                api.Store.QuestCommand(ticket, "accept", "Starter_Run_01", "NPC_Guide_A", "quest-accept-2");
                api.Store.QuestCommand(ticket, "talk", "Starter_Run_01", "NPC_Guide_A", "quest-talk-1");
                QuestChallengeSpec challenge = api.Store.GetQuestChallenge(ticket, "Starter_Run_01");
                Assert.Equal("100m", challenge.SportModeId);
                Assert.Equal(2, challenge.ObjectiveId);
                api.Store.EndNativeSession(native.Ticket);
                Race(api, ticket, "Starter_Run_01", 14000);
                api.EnterCity("runner1");
                api.Store.QuestCommand(ticket, "claim", "Starter_Run_01", "NPC_Guide_A", "quest-claim-1");
                var account = api.Store.GetAccount(ticket);
                Assert.Equal(4, account.Quests.Entries["Starter_Run_01"].Status);
                Assert.Equal(1000 + 10 + 100, account.Inventory.Silver);
                // The reward pack (beside the welcome gift, item 101) is a consumable: opening it gives the skis it holds.
                OwnedGood pack = Assert.Single(account.Inventory.Goods, good => good.ItemId != 101);
                api.Store.OpenGoodPack(ticket, pack.Id, "pack-open-1");
                Assert.Equal("U_SKI_Skis_AA_XMAS_01_Amateur", api.Store.Items.Get(Assert.Single(api.Store.GetAccount(ticket).Inventory.Goods, good => good.ItemId != 101).ItemId).data.code);
            }
        }

        [Fact]
        public void SportResultGivesProgressionAndRecordTitle()
        {
            using (var api = new LocalApi())
            {
                string first = api.Player("runner1", "Runner One"), second = api.Player("runner2", "Runner Two");
                Race(api, first, null, 14000);
                var progression = Plain(api.Store.GetProgression(first, "Athletics"));
                Assert.Equal(25, progression["totalExperience"]);
                Assert.Equal(1010, api.Store.GetAccount(first).Inventory.Silver);
                Race(api, second, null, 12000);
                var account = api.Store.GetAccount(second);
                Assert.Equal(12000, account.Bests["Race100m"]);
                Assert.Equal("Race100m", Assert.Single(account.RecordNotices).Mode);
            }
        }

        [Fact]
        public void TrainingResultIsScored()
        {
            using (var api = new LocalApi())
            {
                string ticket = api.Player("runner1", "Runner One");
                LocalSession native = api.EnterCity("runner1");
                Func<int, NativeInventoryRequest> training = evaluation => new NativeInventoryRequest { Method = "CompleteTraining", MachineType = 1,
                    Machine = "NPC_Trainer_A", Scene = CityLocations.Outdoor, Difficulty = 1, Evaluation = evaluation, Score = 500, Efficiency = 1 };
                Native(api, native, training(3));
                var account = api.Store.GetAccount(ticket);
                Assert.Equal(1002, account.Inventory.Silver);
                Assert.Equal(10, account.Training.Gauges["Athletics"]);
                Native(api, native, training(8));
                account = api.Store.GetAccount(ticket);
                Assert.Equal(1002, account.Inventory.Silver);
                Assert.Equal(2, account.Training.Completions);
            }
        }

        [Fact]
        public void TalentIsLearnedAndResetIsPriced()
        {
            using (var api = new LocalApi())
            {
                string ticket = api.Player("runner1", "Runner One");
                api.Store.LearnTalent(ticket, "SKI_Talent01", "talent-learn-1");
                Assert.Equal("[" + api.Store.Items.GetByCode("SKI_Talent01").id + "]", json.Serialize(api.Store.GetOwnedTalents(ticket, "Ski")));
                var costs = (object[])api.Store.GetTalentResetCosts(ticket, "Ski");
                Assert.Equal(100, Plain(costs[0])["gold"]);
                Assert.Throws<ArgumentException>(() => api.Store.ResetTalents(ticket, "Ski", 50, 0, "talent-reset-1"));
                api.Store.ResetTalents(ticket, "Ski", 100, 0, "talent-reset-2");
                Assert.Equal("[]", json.Serialize(api.Store.GetOwnedTalents(ticket, "Ski")));
                Assert.Equal(900, api.Store.GetAccount(ticket).Inventory.Silver);
            }
        }

        // Reports the character standing in the room the game was asked to change to.
        static void Reach(LocalApi api, LocalSession native, string zone, object travelId)
        {
            string state = Path.Combine(api.Store.BridgeDirectory, native.Ticket + "-state.json");
            File.WriteAllText(state, json.Serialize(new { Zone = zone, X = 0, Y = 0, Z = 0, AngleX = 0, AngleY = 0, AngleZ = 0, TourEnabled = true, TravelCompletedId = travelId }));
            File.SetLastWriteTimeUtc(state, DateTime.UtcNow);
            api.Store.PollWorldBridge(true);
        }

        [Fact]
        public void FlightFromTheAgencyServesAMealAndLands()
        {
            using (var api = new LocalApi())
            {
                string ticket = api.Player("runner1", "Runner One");
                LocalSession native = api.EnterCity("runner1");
                string agency = "Decor/Arabia1/Decor_Ara1_In_AirFranceAgency";
                Reach(api, native, agency, Native(api, native, new NativeInventoryRequest { Method = "TravelToLocation", Scene = agency })["travelId"]);
                var flight = Native(api, native, new NativeInventoryRequest { Method = "TravelByAirportGuide", Npc = "NPC_Ara1_CentralArea_Airport_GUI_A", Scene = CityLocations.FranceOutdoor, FlightClass = "Tempo" });
                Reach(api, native, (string)flight["cabin"], flight["travelId"]);
                Native(api, native, new NativeInventoryRequest { Method = "EatFlightMeal" });
                Assert.True(api.Store.GetAccount(ticket).Avatar.Flight.Eaten);
                Reach(api, native, CityLocations.FranceOutdoor, Native(api, native, new NativeInventoryRequest { Method = "LandFlight", Scene = "France2" })["travelId"]);
                Assert.Equal(CityLocations.FranceOutdoor, api.Store.GetAccount(ticket).Avatar.Zone);
                Assert.DoesNotContain("flight=", File.ReadAllText(Path.Combine(api.Store.BridgeDirectory, native.Ticket + "-world.lua")));
                // A travel guide outdoors arranges a direct trip instead.
                var trip = Native(api, native, new NativeInventoryRequest { Method = "TravelByAirportGuide", Npc = "NPC_Fra2_CentralArea_Out_GUI_H", Scene = CityLocations.EnglandOutdoor });
                Assert.Equal(CityLocations.EnglandOutdoor, trip["scene"]);
            }
        }

        [Fact]
        public void ZoneTouchStateAndQuizEventsCompleteAQuest()
        {
            using (var api = new LocalApi())
            {
                string ticket = api.Player("runner1", "Runner One");
                LocalSession native = api.EnterCity("runner1");
                // A reversible objective that the welcome gift (item 101) meets all along stays recorded through every event.
                string game = Path.Combine(LocalApi.Root, "research", "full-game");
                var quests = new QuestCatalog(Path.Combine(game, "original-quests.json"), Path.Combine(game, "original-npcs.json"));
                ((IList)((Dictionary<string, object>)((IList)quests.Definitions["Starter_Tour_01"]["steps"])[0])["objectives"]).Add(new Dictionary<string, object> {
                    { "id", 5 }, { "reversible", true }, { "validation", new Dictionary<string, object> { { "type", "HaveXObjects" }, { "objectId", 101 }, { "comparator", "GreaterEqual" }, { "number", 1 } } } });
                api.Store.ConfigureQuests(quests);
                api.Store.QuestCommand(ticket, "accept", "Starter_Tour_01", "NPC_Guide_A", "quest-accept-1");
                Assert.Equal(false, Native(api, native, new NativeInventoryRequest { Method = "QuestZoneEvent", ZoneCode = "Decor/Arabia1/Decor_Ara1C_Out_A" })["accepted"]);
                Assert.Equal(true, Native(api, native, new NativeInventoryRequest { Method = "QuestZoneEvent", ZoneCode = "Decor/Arabia1/Decor_Ara1B_Out_A" })["accepted"]);
                Assert.Equal(true, Native(api, native, new NativeInventoryRequest { Method = "QuestEntityEvent", EventKind = "EntityTouched", EntityId = "Ara1_Fountain" })["accepted"]);
                Assert.Equal(true, Native(api, native, new NativeInventoryRequest { Method = "QuestEntityEvent", EventKind = "EntityStateReached", EntityId = "Ara1_Fountain", State = "Ara1_Fountain_On" })["accepted"]);
                Assert.Equal(2, api.Store.GetAccount(ticket).Quests.Entries["Starter_Tour_01"].Status);
                Assert.Contains(5L, api.Store.GetAccount(ticket).Quests.Entries["Starter_Tour_01"].Objectives);
                Assert.Equal(true, Native(api, native, new NativeInventoryRequest { Method = "QuestQuizEvent", QuizCode = "Quiz_Ara1_01", QuizValue = 7 })["accepted"]);
                Assert.Equal(3, api.Store.GetAccount(ticket).Quests.Entries["Starter_Tour_01"].Status);
            }
        }

        [Fact]
        public void PhoneDialogGivesConfirmsAndPaysItsQuest()
        {
            using (var api = new LocalApi())
            {
                string ticket = api.Player("runner1", "Runner One");
                LocalSession native = api.EnterCity("runner1");
                Reach(api, native, CityLocations.EnglandOutdoor, Native(api, native, new NativeInventoryRequest { Method = "TravelToLocation", Scene = CityLocations.EnglandOutdoor })["travelId"]);
                string dialog = "CKY_Eng2_Phone_UK_01_01_init";
                foreach (string action in new[] { "accept", "confirm", "claim" })
                {
                    var entry = (Dictionary<string, object>)((ArrayList)api.Call("object-dialog", ticket, new { dialogCode = dialog })["entries"])[0];
                    Assert.Equal(action, entry["objectAction"]);
                    api.Call("object-dialog-command", ticket, new { dialogCode = dialog, action, code = "Phone_UK_01_01", operationId = "phone-" + action });
                }
                Assert.Equal(4, api.Store.GetAccount(ticket).Quests.Entries["Phone_UK_01_01"].Status);
            }
        }

        [Fact]
        public void BoostItemHandedOverByItsQuestIsUsedForIt()
        {
            using (var api = new LocalApi())
            {
                string ticket = api.Player("runner1", "Runner One");
                LocalSession native = api.EnterCity("runner1");
                api.Store.QuestCommand(ticket, "accept", "VIP_DSM_01_04", "NPC_Guide_A", "quest-accept-1");
                long boost = api.Store.GetAccount(ticket).Inventory.Goods.Find(good => good.ItemId == api.Store.Items.GetByCode("BOOST_ALL_XP_DSM_2").id).Id;
                Native(api, native, new NativeInventoryRequest { Method = "GetNonExpiredBuffsOverriddenByBoostItem", GoodId = boost });
                Native(api, native, new NativeInventoryRequest { Method = "UseBoostItem", GoodId = boost });
                var account = api.Store.GetAccount(ticket);
                Assert.DoesNotContain(account.Inventory.Goods, good => good.Id == boost);
                Assert.Equal(3, account.Quests.Entries["VIP_DSM_01_04"].Status);
            }
        }

        [Fact]
        public void StoryModeGivesANewCharacterItsWelcomeGift()
        {
            using (var api = new LocalApi())
            {
                string ticket = api.Player("runner1", "Runner One");
                var story = api.Call("story-mode", ticket);
                Assert.Equal(true, story["enabled"]);
                Assert.Equal("AR_Welcome_Gift_M", story["welcomeGift"]);
                Assert.Equal("M_Torso_Tshirt_Blue", api.Store.Items.Get(Assert.Single(api.Store.GetAccount(ticket).Inventory.Goods).ItemId).data.code);
            }
        }

        [Fact]
        public void BankGoldPaysTheHairdresserTheBeauticianAndABuff()
        {
            using (var api = new LocalApi())
            {
                string ticket = api.Player("runner1", "Runner One");
                LocalSession native = api.EnterCity("runner1", 2000, 150);
                var bank = api.Call("community-command", ticket, new { kind = "bank", npc = "NPC_Bank_A", payload = json.Serialize(new { Action = "buyGold", Gold = 30 }), operationId = "gold-purchase-1" });
                Assert.Equal(700, bank["silver"]);
                Native(api, native, new NativeInventoryRequest { Method = "ChangeHair", Npc = "NPC_Hair_A", AppearanceCode = "Hair-AA-01" });
                Native(api, native, new NativeInventoryRequest { Method = "ChangeHead", Npc = "NPC_Face_A", AppearanceCode = "Head-AB-01" });
                Native(api, native, new NativeInventoryRequest { Method = "BuyOffer", ShopCode = "BUFF_ALL_CREDIT_A", OfferId = "vendor-buff-201" });
                var account = api.Store.GetAccount(ticket);
                Assert.Equal(0, account.Inventory.Gold);
                Assert.Equal("Hair-AA-01", account.Avatar.Hair);
                Assert.Equal("Head-AB-01", account.Avatar.Head);
                Native(api, native, new NativeInventoryRequest { Method = "UseBuffItem", GoodId = account.Inventory.Goods[1].Id });
                var buff = (Dictionary<string, object>)Assert.Single((object[])NativeResult(api, native, new NativeInventoryRequest { Method = "GetAllAvatarBuffs" }));
                Assert.Equal(10, buff["XpPercentageGain"]);
            }
        }

        [Fact]
        public void ClubIsFoundedJoinedAndWrittenTo()
        {
            using (var api = new LocalApi())
            {
                string first = api.Player("runner1", "Runner One"), second = api.Player("runner2", "Runner Two");
                LocalSession president = api.EnterCity("runner1", -2000, 150), member = api.EnterCity("runner2", -2000, 150);
                api.Call("community-command", first, new { kind = "club", npc = "NPC_Club_A", payload = json.Serialize(new { Action = "create", Name = "Runners" }), operationId = "club-create-1" });
                api.Call("community-command", first, new { kind = "club", npc = "NPC_Club_A", payload = json.Serialize(new { Action = "invite", Recipient = "Runner Two" }), operationId = "club-invite-1" });
                var club = (Dictionary<string, object>)((ArrayList)api.Call("community", second, new { kind = "club", npc = "NPC_Club_A" })["directory"])[0];
                Native(api, member, new NativeInventoryRequest { Method = "PostalJoinClub", ObjectiveId = (int)club["id"] });
                Native(api, president, new NativeInventoryRequest { Method = "PostalSendMailToClubMembers", CommunityPayload = json.Serialize(new { Subject = "Training", Body = "Track at six." }) });
                Assert.Equal(1000 - 500 - 10, api.Store.GetAccount(first).Inventory.Silver);
                Native(api, president, new NativeInventoryRequest { Method = "ClubCommand", CommunityKind = "give", CommunityPayload = "100" });
                Assert.Equal(1000 - 500 - 10 - 100, api.Store.GetAccount(first).Inventory.Silver);
                Assert.Contains("Track at six.", json.Serialize(Native(api, member, new NativeInventoryRequest { Method = "PostalGetPaginatedMails", PageSize = 20 })));
            }
        }

        [Fact]
        public void HealthGuideInTheMedicalCentreRestoresHealth()
        {
            using (var api = new LocalApi())
            {
                string ticket = api.Player("runner1", "Runner One");
                Race(api, ticket, null, 14000);
                LocalSession native = api.EnterCity("runner1");
                const string centre = "Decor/Arabia1/Decor_Ara1_In_MedicalCenter";
                api.Call("travel", ticket, new { scene = centre });
                // The game reports the finished room change with the character at the guide.
                string state = Path.Combine(api.Store.BridgeDirectory, native.Ticket + "-state.json");
                File.WriteAllText(state, json.Serialize(new { Zone = centre, X = 0, Y = 0, Z = 100, AngleX = 0, AngleY = 0, AngleZ = 0, TravelCompletedId = 1 }));
                File.SetLastWriteTimeUtc(state, DateTime.UtcNow);
                api.Store.PollWorldBridge(true);
                Native(api, native, new NativeInventoryRequest { Method = "RecoverHealthAtGuide", Npc = "NPC_Health_A" });
                Assert.Equal(100, api.Store.GetAccount(ticket).Avatar.CurrentHealth);
            }
        }

        [Fact]
        public void SkiTrainerOpensTechniquesAndSellsTheHandbook()
        {
            using (var api = new LocalApi())
            {
                string ticket = api.Player("runner1", "Runner One");
                LocalSession native = api.EnterCity("runner1", 0, -1800);
                var techniques = Native(api, native, new NativeInventoryRequest { Method = "OpenTrainerTechniques", Npc = "NPC_SkiTrainer_A" });
                Assert.Equal("Ski", techniques["activity"]);
                Native(api, native, new NativeInventoryRequest { Method = "BuyOffer", Npc = "NPC_SkiTrainer_A", OfferId = "vendor-handbook-202" });
                OwnedGood handbook = Assert.Single(api.Store.GetAccount(ticket).Inventory.Goods, good => good.ItemId == 202);
                api.Call("use-consumable", ticket, new { goodId = handbook.Id, operationId = "handbook-1" });
                Assert.Equal(100, Plain(api.Store.GetProgression(ticket, "Ski"))["totalExperience"]);
            }
        }

        [Fact]
        public void NationalityManagerChangesTheNationality()
        {
            using (var api = new LocalApi())
            {
                api.Player("runner1", "Runner One");
                LocalSession native = api.EnterCity("runner1", -2000, 150);
                var changed = Native(api, native, new NativeInventoryRequest { Method = "UpdateNationality", Npc = "NPC_Nation_A", AppearanceCode = "XA" });
                Assert.Equal("XA", changed["nationality"]);
                Assert.Equal(900, changed["silver"]);
            }
        }
    }
}
