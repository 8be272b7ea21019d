using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using Xunit;

namespace MideNix.Tests
{
    public class LocalServiceTests
    {
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();


        [Fact]
        public void RegisterLoginCreateAvatarAndSeeInventory()
        {
            using (var api = new LocalApi())
            {
                api.Call("register", null, new { username = "runner1", password = LocalApi.Password });
                string ticket = (string)api.Call("login", null, new { username = "runner1", password = LocalApi.Password })["ticket"];
                var options = api.Call("avatar-options", ticket);
                string head = (string)((Dictionary<string, object>)((ArrayList)options["heads"])[0])["code"];
                var avatar = api.Call("create-character", ticket, new { name = "Runner One", gender = "M", height = 185, build = 0.5, head });
                Assert.Equal("Runner One", avatar["Name"]);
                Assert.Equal(head, avatar["Head"]);
                var inventory = api.Call("inventory", ticket);
                Assert.Equal(1000, inventory["silver"]);
            }
        }

        [Fact]
        public void ShopPurchaseMovesSilverAndAddsTheGood()
        {
            using (var api = new LocalApi())
            {
                string ticket = api.Player("runner1", "Runner One");
                var offers = (ArrayList)api.Call("shop", ticket)["offers"];
                var offer = (Dictionary<string, object>)((Dictionary<string, object>)offers[0])["offer"];
                api.Call("buy", ticket, new { offerId = offer["Id"], operationId = "buy-operation-1" });
                var inventory = api.Call("inventory", ticket);
                Assert.Equal(1000 - (int)offer["SilverPrice"], inventory["silver"]);
                // goods[0] is the welcome gift every new character holds.
                var good = (Dictionary<string, object>)((ArrayList)inventory["goods"])[1];
                Assert.Equal(offer["ItemId"], good["ItemId"]);
                Dictionary<string, object> error;
                Assert.Equal(400, api.Post("buy", ticket, new { offerId = "no-such-offer", operationId = "buy-operation-2" }, out error));
            }
        }

        [Fact]
        public void WorldStatusAndTravelRequest()
        {
            using (var api = new LocalApi())
            {
                string ticket = api.Player("runner1", "Runner One");
                var status = api.Call("world-status", ticket);
                Assert.Equal(CityLocations.Outdoor, status["scene"]);
                Assert.Equal(false, status["connected"]);
                api.EnterCity("runner1");
                Assert.Equal(true, api.Call("world-status", ticket)["connected"]);
                var travel = api.Call("travel", ticket, new { scene = CityLocations.FranceOutdoor });
                Assert.Equal(1, travel["requestId"]);
                Assert.Equal(true, api.Call("world-status", ticket)["pending"]);
            }
        }

        [Fact]
        public void FriendRequestBetweenTwoAccounts()
        {
            using (var api = new LocalApi())
            {
                string first = api.Player("runner1", "Runner One"), second = api.Player("runner2", "Runner Two");
                api.Call("friend-request", first, new { characterName = "Runner Two" });
                var incoming = (ArrayList)api.Call("social", second)["incoming"];
                var request = (Dictionary<string, object>)incoming[0];
                api.Call("friend-accept", second, new { requestId = request["requestId"] });
                Assert.Single((ArrayList)api.Call("social", first)["friends"]);
            }
        }

        [Fact]
        public void CommunityLetterReachesItsRecipient()
        {
            using (var api = new LocalApi())
            {
                string first = api.Player("runner1", "Runner One"), second = api.Player("runner2", "Runner Two");
                api.EnterCity("runner1", 0, 400);
                string letter = json.Serialize(new { Action = "send", Recipient = "Runner Two", Subject = "Hello", Body = "See you at the track." });
                api.Call("community-command", first, new { kind = "postal", npc = "NPC_Post_A", payload = letter, operationId = "letter-operation-1" });
                api.EnterCity("runner2", 0, 400);
                string view = json.Serialize(api.Call("community", second, new { kind = "postal", npc = "NPC_Post_A" }));
                Assert.Contains("See you at the track.", view);
            }
        }

        [Fact]
        public void NativeLoginWithAStoreAccount()
        {
            string keyFile = Path.GetTempFileName();
            using (var key = NativeLogin.MakeKeyFile(keyFile))
            using (var api = new LocalApi())
            using (var listener = new ConnectionListener(0, null, null) { AuthKeyPath = keyFile, Accounts = api.Store })
            {
                api.Player("runner1", "Runner One");
                using (var client = new TcpClient("127.0.0.1", listener.Endpoint.Port))
                {
                    byte[] success = ConnectionProbeTests.LogIn(listener.ProcessOne, client.GetStream(), key, "runner1", LocalApi.Password);
                    Assert.Equal(0x0C, success[19]);
                    Assert.True(api.Store.HasNativeSession(1));
                }
                using (var client = new TcpClient("127.0.0.1", listener.Endpoint.Port))
                {
                    byte[] failure = ConnectionProbeTests.LogIn(listener.ProcessOne, client.GetStream(), key, "nobody", LocalApi.Password);
                    Assert.Equal(0x71, failure[19]);
                    Assert.Equal(9u, BitConverter.ToUInt32(failure, 24));
                }
            }
            File.Delete(keyFile);
        }

        [Fact]
        public void BridgeLoopAppliesStateAndWritesWorldSnapshot()
        {
            using (var api = new LocalApi())
            {
                string ticket = api.Player("runner1", "Runner One");
                LocalSession native = api.EnterCity("runner1", 120, -80);
                var avatar = api.Store.GetAccount(ticket).Avatar;
                Assert.Equal(120, avatar.X);
                Assert.Equal(-80, avatar.Z);
                Assert.True(File.Exists(Path.Combine(api.Store.BridgeDirectory, native.Ticket + "-world.lua")));
            }
        }

        [Fact]
        public void RefusalsMapToStatusCodes()
        {
            using (var api = new LocalApi())
            {
                Dictionary<string, object> answer;
                api.Call("register", null, new { username = "runner1", password = LocalApi.Password });
                Assert.Equal(401, api.Post("login", null, new { username = "runner1", password = "wrong-password" }, out answer));
                Assert.Equal(401, api.Post("inventory", null, null, out answer));
                Assert.Equal(400, api.Post("no-such-request", null, null, out answer));
                Assert.Contains("no-such-request", (string)answer["error"]);
            }
        }

        [Fact]
        public void LeavingARaceRoomKeepsTheWorldSnapshotGoing()
        {
            using (var api = new LocalApi())
            {
                api.Player("runner1", "Runner One");
                api.Player("runner2", "Runner Two");
                LocalSession first = api.EnterCity("runner1"), second = api.EnterCity("runner2");
                string room = api.Store.ApplyRaceCommand(first.Ticket, new RaceCommand { Counter = 1, Method = "Create", Sport = "100m" }).roomId;
                Assert.Null(api.Store.ApplyRaceCommand(second.Ticket, new RaceCommand { Counter = 1, Method = "Join", RoomId = room }).error);
                Assert.Null(api.Store.ApplyRaceCommand(second.Ticket, new RaceCommand { Counter = 2, Method = "Leave", RoomId = room }).error);
                api.Store.PollWorldBridge(true);
                Assert.Contains("race=nil", File.ReadAllText(Path.Combine(api.Store.BridgeDirectory, second.Ticket + "-world.lua")));
            }
        }

        // A match value too long as a whole is refused, and the acknowledgement of a batch that the
        // rate limit refuses still counts, so the events it let go don't force a resync.
        [Fact]
        public void MatchRelayRefusesALongValueAndKeepsARefusedBatchsAcknowledgement()
        {
            var match = new MatchRelay(new MatchSport { Burst = 1, Rate = 0 }, null, 0);
            match.Join(1, 0); match.Join(2, 0); match.BeginLoading(1, 0);
            Assert.Equal("A match value is too large.", match.Publish(1, new[] { new MatchAction { Input = "say", Values = new string('x', 3000) } }, 0, 0));
            Assert.Null(match.Publish(1, new[] { new MatchAction { Input = "say" } }, 0, 0));
            Assert.Null(match.Publish(2, new[] { new MatchAction { Input = "say" } }, 0, 0));
            Assert.Null(match.Publish(1, new MatchAction[0], 2, 0));
            Assert.Contains("rate limit", match.Publish(2, new[] { new MatchAction { Input = "say" } }, 2, 0));
            bool resync;
            match.Pending(2, out resync);
            Assert.False(resync);
        }

        [Fact]
        public void SilverAttachedToANativeLetterReachesItsRecipient()
        {
            using (var api = new LocalApi())
            {
                string first = api.Player("runner1", "Runner One"), second = api.Player("runner2", "Runner Two");
                api.Store.BuyItem(first, "city-tshirt-m", "shirt-purchase");
                var bought = api.Store.GetAccount(first).Inventory;
                long shirt = bought.Goods[bought.Goods.Count - 1].Id;
                LocalSession sender = api.EnterCity("runner1", 0, 400);
                ContentStoreTests.Native(api, sender, new NativeInventoryRequest { Method = "PostalCreateMail",
                    CommunityPayload = json.Serialize(new { Recipient = "Runner Two", Subject = "Silver", CodSilver = 40, Goods = new[] { shirt } }) });
                LocalSession recipient = api.EnterCity("runner2", 0, 400);
                var mail = (Dictionary<string, object>)((object[])ContentStoreTests.Native(api, recipient, new NativeInventoryRequest { Method = "PostalGetPaginatedMails", PageSize = 20 })["mails"])[0];
                Assert.Equal(40, mail["goldValue"]);
                ContentStoreTests.Native(api, recipient, new NativeInventoryRequest { Method = "PostalTakeMoney", ObjectiveId = (int)mail["id"] });
                ContentStoreTests.Native(api, recipient, new NativeInventoryRequest { Method = "PostalTakeItem", ObjectiveId = (int)mail["id"], GoodId = shirt });
                // A returned letter brings its silver back to the sender.
                ContentStoreTests.Native(api, sender, new NativeInventoryRequest { Method = "PostalCreateMail", CommunityPayload = json.Serialize(new { Recipient = "Runner Two", Subject = "Back", CodSilver = 30 }) });
                mail = (Dictionary<string, object>)((object[])ContentStoreTests.Native(api, recipient, new NativeInventoryRequest { Method = "PostalGetPaginatedMails", PageSize = 20 })["mails"])[0];
                ContentStoreTests.Native(api, recipient, new NativeInventoryRequest { Method = "PostalReturnMail", ObjectiveId = (int)mail["id"] });
                ContentStoreTests.Native(api, sender, new NativeInventoryRequest { Method = "PostalTakeMoney", ObjectiveId = (int)mail["id"] });
                Assert.Equal(bought.Silver - 40, api.Store.GetAccount(first).Inventory.Silver);
                Assert.Equal(1040, api.Store.GetAccount(second).Inventory.Silver);
                Assert.Contains(api.Store.GetAccount(second).Inventory.Goods, good => good.Id == shirt);
            }
        }
    }
}
