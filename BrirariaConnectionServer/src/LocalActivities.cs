/*
 * Solo play's game launches beyond the city: the pages' "launch-sport" and "launch-quest"
 * requests, and the activities the city asks for through the native channel (sports, quest
 * challenges, official matches, lessons), which the store queues as LocalLaunchIntents. A sport
 * starts with the same start script online play writes (OnlineActivities.StartSport), its result
 * is applied by the store's bridge poll, and its session ends when the client exits. An activity
 * from the city first closes the city, and afterwards puts the character back where it stood and
 * reopens the city. Each runs on a worker thread; the city's activities one at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.Script.Serialization;

namespace MideNix
{
    public sealed class LocalActivities
    {
        readonly AccountStore store;
        readonly AccountApi api;
        readonly IOnlineGame game;
        readonly OnlineActivities sports;
        readonly Action<string> log;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        int active;

        // How long the city may take to close on its own after the quit request before the city
        // client the service started is ended.
        public int CloseWaitMs = 10000;

        public LocalActivities(AccountStore accountStore, AccountApi accountApi, IOnlineGame localGame, string projectRoot, Action<string> logger)
        {
            store = accountStore;
            api = accountApi;
            game = localGame;
            log = logger ?? delegate { };
            // Only its sport start is used: it writes the start script in the store's own bridge folder.
            sports = new OnlineActivities(null, 0, projectRoot, store.BridgeDirectory, log, game);
        }

        // Called from the service loop: runs the next activity the city asked for once none runs.
        public void ProcessOne()
        {
            if (Volatile.Read(ref active) != 0) return;
            LocalLaunchIntent intent = store.TakeNativeLaunchIntent();
            if (intent != null) Begin("Local activity " + intent.ModeId, delegate { FromCity(intent); });
        }

        // launch-quest plays the quest's current challenge ({quest}); launch-sport a sport mode
        // ({sport}, 100m when left out).
        public object Page(string operation, string ticket, Dictionary<string, object> data)
        {
            object value;
            string quest = null, modeId;
            if (operation == "launch-quest")
            {
                if (!data.TryGetValue("quest", out value) || !(value is string)) throw new ArgumentException("Missing quest.");
                quest = (string)value;
                modeId = store.GetQuestChallenge(ticket, quest).SportModeId;
            }
            else modeId = data.TryGetValue("sport", out value) && value is string ? (string)value : "100m";
            LocalSession sport = store.StartLocalSport(ticket, modeId, quest, false);
            int pid = StartSport(sport);
            Begin("Local sport " + modeId, delegate { Watch(sport, pid); });
            return new { pid = pid, message = "Opening the original " + SportCatalog.Require(modeId).Name + ". Its result is saved on this account." };
        }

        void Begin(string name, Action activity)
        {
            Interlocked.Increment(ref active);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { activity(); }
                catch (Exception exception) { log(name + " ended: " + exception.Message); }
                finally { Interlocked.Decrement(ref active); }
            });
        }

        // The fields OnlineActivities.StartSport reads from a started sport, the mode as the store
        // hands it to online play (the store already wrote the profile and world files, so there
        // are none to write). A client that fails to start ends the sport session.
        int StartSport(LocalSession sport)
        {
            try
            {
                return sports.StartSport(new Dictionary<string, object>
                {
                    { "ticket", sport.Ticket }, { "official", sport.Official }, { "files", null },
                    { "quest", sport.QuestChallenge == null ? null : store.QuestChallengeLua(sport) },
                    { "mode", json.DeserializeObject(json.Serialize(AccountStore.SportModeFields(SportCatalog.Require(sport.SportMode)))) }
                });
            }
            catch { store.EndLocalSport(sport.Ticket); throw; }
        }

        // The bridge poll applies the result while the client runs; EndLocalSport's last poll
        // applies one written just before it exits.
        void Watch(LocalSession sport, int pid)
        {
            while (game.Running(pid)) Thread.Sleep(200);
            store.EndLocalSport(sport.Ticket);
        }

        // Waits until the account's native session has ended.
        bool WaitClosed(int accountId, int milliseconds)
        {
            for (int waited = 0; store.HasNativeSession(accountId); waited += 100)
            {
                if (waited >= milliseconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        void FromCity(LocalLaunchIntent intent)
        {
            try
            {
                if (!store.NativeLaunchIntentIsCurrent(intent)) throw new ArgumentException("The activity request expired or its account session changed.");
                // The game closes on the quit its world snapshot now carries; a city client that
                // stays open is ended, which ends its native session.
                store.RequestGameExit(intent.CoordinatorTicket);
                if (!WaitClosed(intent.AccountId, CloseWaitMs)) api.EndCity();
                if (!WaitClosed(intent.AccountId, 10000)) throw new ArgumentException("The game has not closed yet; the activity was not started.");
                LocalSession sport = store.StartLocalSport(intent.CoordinatorTicket, intent.ModeId, intent.QuestCode, intent.Official);
                log("Local activity started: " + intent.ModeId + ".");
                Watch(sport, StartSport(sport));
                store.RestoreNativeLaunchReturnLocation(intent);
                var grant = (Dictionary<string, object>)json.DeserializeObject(json.Serialize(store.OnlineOperation("launch/grant", intent.CoordinatorTicket, null)));
                // Reopened in tour mode, as online play reopens it.
                int city = game.StartCity(true, (string)grant["username"], (string)grant["grant"]);
                log("Local activity ended; the city is opening where the character stood.");
                // Completing the intent drops the grant, so the city signs in first.
                for (int waited = 0; waited < 30000 && game.Running(city) && !store.HasNativeSession(intent.AccountId); waited += 250) Thread.Sleep(250);
            }
            finally { store.CompleteNativeLaunchIntent(intent); }
        }
    }
}
