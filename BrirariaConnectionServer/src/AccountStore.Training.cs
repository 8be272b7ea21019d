/*
 * Implements the character-side rules of the account store: health recovery from items or a guide
 * NPC, trainer lessons and technique entries, training-machine scoring, timed buffs and handbooks,
 * and talent-point accounting. Changes to an account run either through InventoryTransaction,
 * which gets an identity string and a lambda that edits one AccountRecord, or under the gate lock.
 * Catalog lookups return empty arrays when their catalog is unset. Training results feed three
 * stores that share one highscore key format, "activity|mode|map": the rolling result list, the
 * per-account Records dictionary, and world records scanned across every account. Buff percents
 * summed by BuffGain are applied through Raised to experience, silver and gauge gains.
 */
namespace MideNix;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public sealed partial class AccountStore {
    /// <summary>
    /// Spends one health item on a fixed heal capped at MaxHealth. For example, current 90, max 100
    /// and a heal of 30 end at 100. A character at or above max is refused before the item is
    /// removed. AdvanceAvatarHealth runs first so the check and the heal see health as of now.
    /// </summary>
    object ConsumeHealthItem(AccountRecord account, OwnedGood good, OriginalItem item, string operationId) {
        AdvanceAvatarHealth(account, DateTime.UtcNow);
        int before=account.Avatar.CurrentHealth;
        if (account.Avatar.CurrentHealth >= account.Avatar.MaxHealth) throw new ArgumentException("Your character is already at full health.");
        int heal=HealthConfiguration.DefaultHealthPoints;
        int after=Math.Min(account.Avatar.MaxHealth,checked(account.Avatar.CurrentHealth+heal));
        account.Avatar.CurrentHealth=after; account.Avatar.HealthState=StateFor(after,account.Avatar.MaxHealth);
        account.Inventory.Goods.Remove(good);
        // Both quest events carry the same operation id: one for the item use and one for the
        // health values before and after.
        ApplyQuestEvent(account,new QuestEvent{EventId=operationId,Kind="ItemUsed",AvatarId=account.Avatar.Id,ContextId=account.Avatar.Zone,OwnedGoodId=good.Id,ItemTypeId=item.id});
        ApplyQuestEvent(account,new QuestEvent{EventId=operationId,Kind="HealthChanged",AvatarId=account.Avatar.Id,ContextId=account.Avatar.Zone,HealthBefore=before,HealthAfter=after,MaxHealth=account.Avatar.MaxHealth});
        return HealthView(account);
    }
    /// <summary>
    /// A health guide needs all three: an NPC, a scene name ending in "_In_MedicalCenter" (ordinal,
    /// case-sensitive) and a Title attribute exactly equal to "Health Guide".
    /// </summary>
    bool IsHealthGuide(OriginalQuestNpc npc){
        string title;
        return npc!=null&&npc.Scene.EndsWith("_In_MedicalCenter",StringComparison.Ordinal)&&npc.Attributes.TryGetValue("Title",out title)&&title=="Health Guide";
    }
    /// <summary>
    /// Returns at most one free recovery offer. A null name is looked up as the empty string.
    /// Missing rules, a missing catalog, an unknown NPC or a non-guide all yield an empty array
    /// rather than an error.
    /// </summary>
    object[] GetNativeHealthOffers(string npcName){
        OriginalQuestNpc npc;
        if(healthRules==null||questCatalog==null||!Quests.Npcs.TryGetValue(npcName??"",out npc)||!IsHealthGuide(npc))return new object[0];
        return new object[]{new{npc=npc.Name,title="Recover health (free)",provenance=healthRules.Provenance}};
    }
    /// <summary>
    /// Refills health to MaxHealth at no cost. The transaction identity includes the NPC name. The
    /// NPC must be near the player and must be a health guide.
    /// </summary>
    internal object RecoverHealthAtGuide(string ticket,string npcName,string operationId){
        return InventoryTransaction(ticket,operationId,"health-guide:"+npcName,account=>{
            OriginalQuestNpc npc=RequireNearbyNpc(account,npcName);
            if(!IsHealthGuide(npc))throw new ArgumentException("Ask the health guide inside the medical centre.");
            AdvanceAvatarHealth(account,DateTime.UtcNow);
            if(account.Avatar.CurrentHealth==account.Avatar.MaxHealth)throw new ArgumentException("Your character is already at full health.");
            account.Avatar.CurrentHealth=account.Avatar.MaxHealth; EnsureHealth(account); return HealthView(account);
        });
    }
    /// <summary>
    /// Replaces the catalog under the gate lock; a null catalog is refused.
    /// </summary>
    public void ConfigureTraining(TrainingCatalog value){if(value==null)throw new ArgumentNullException("value");lock(gate){trainingCatalog=value;}}
    internal object[] GetNativeNpcTrainingOffers(string npcName){
        OriginalQuestNpc npc;
        if(trainingCatalog==null||npcName==null||!Quests.Npcs.TryGetValue(npcName,out npc))return new object[0];
        // Only machine types 1, 7 and 10 produce an offer; every other type found for the NPC
        // gives an empty array.
        int type=trainingCatalog.FindMachineType(npc.Scene,npc.Name); if(type!=1&&type!=7&&type!=10)return new object[0];
        OriginalTrainingDescription description=trainingCatalog.Require(type);
        return new object[]{new{npc=npc.Name,scene=npc.Scene,machine=npc.Name,machineType=type,title=description.title,provenance="original-npc-machine-definition"}};
    }
    /// <summary>
    /// Maps an outdoor NPC's Title attribute to a tutorial module name. Indoor scenes, a missing
    /// Title or an unlisted title give null, which callers treat as not a trainer.
    /// </summary>
    static string TrainerModule(OriginalQuestNpc npc){
        string title; if(npc==null||!CityLocations.IsOutdoor(npc.Scene)||!npc.Attributes.TryGetValue("Title",out title))return null;
        switch(title){case "Track & Field Trainer":return "Lola";case "Tennis Trainer":return "Cyclop";case "Football Trainer":return "Rina";case "Basketball Trainer":return "Drunk";case "Ski Trainer":return "Whisky";case "Bobsleigh Trainer":return "Jambabob";default:return null;}
    }
    /// <summary>
    /// Lists every offline tutorial whose Module equals the trainer's module, in SportCatalog
    /// order; a non-trainer gets an empty array.
    /// </summary>
    internal object[] GetNativeTrainerLessons(string npcName){
        OriginalQuestNpc npc;
        if(questCatalog==null||!Quests.Npcs.TryGetValue(npcName??"",out npc))return new object[0];
        string module=TrainerModule(npc);
        if(module==null)return new object[0];
        List<object> lessons=new List<object>();
        foreach(SportMode mode in SportCatalog.OfflineTutorials)if(mode.Module==module)lessons.Add(new{id=mode.Id,name=mode.Name,provenance="offline-instructor-routing-original-tutorial"});
        return lessons.ToArray();
    }
    /// <summary>
    /// Under the gate lock, checks that the player is near the NPC and that the requested mode is
    /// an offline tutorial of that trainer's module, then starts it as a solo activity. A trainer
    /// therefore cannot launch another sport's tutorial.
    /// </summary>
    internal object RequestNativeTrainerLesson(string ticket,string npcName,string modeId){
        lock(gate){
            RequireNativeTransport(ticket);AccountRecord account=RequirePlayer(ticket);
            OriginalQuestNpc npc=RequireNearbyNpc(account,npcName);SportMode mode=SportCatalog.Require(modeId);
            if(TrainerModule(npc)!=mode.Module||!SportCatalog.IsOfflineTutorial(mode))throw new ArgumentException("Choose a tutorial taught by this sport's trainer.");
            return RequestNativeSoloActivity(ticket,modeId);
        }
    }
    /// <summary>
    /// Derives the technique-tree activity from the trainer module. "Lola" maps to null, so that
    /// trainer gives lessons but no technique offer.
    /// </summary>
    static string TrainerTechniqueActivity(OriginalQuestNpc npc){
        switch(TrainerModule(npc)){case "Cyclop":return "Tennis";case "Rina":return "Soccer";case "Drunk":return "Basket";case "Whisky":return "Ski";case "Jambabob":return "Bobsleigh";default:return null;}
    }
    internal object[] GetNativeTrainerTechniqueOffers(string npcName){
        OriginalQuestNpc npc;
        if(questCatalog==null||!Quests.Npcs.TryGetValue(npcName??"",out npc))return new object[0];
        string activity=TrainerTechniqueActivity(npc);
        if(activity==null)return new object[0];
        return new object[]{new{activity=activity,name="Learn sport techniques",provenance="offline-trainer-entry-original-talent-tree"}};
    }
    /// <summary>
    /// The session must be active and not inside a sport, and the tree must exist in TalentTrees.
    /// The call only confirms the NPC and activity and changes no account state.
    /// </summary>
    internal object RequestNativeTrainerTechniques(string ticket,string npcName){
        lock(gate){
            LocalSession session=RequireNativeTransport(ticket);
            if(!session.Active||session.Sport)throw new ArgumentException("Return to the city before talking to a trainer.");
            AccountRecord account=RequirePlayer(ticket);OriginalQuestNpc npc=RequireNearbyNpc(account,npcName);
            string activity=TrainerTechniqueActivity(npc);if(activity==null)throw new ArgumentException("This trainer has no recovered technique tree.");
            TalentTrees.Require(activity);
            return new{npc=npcName,activity=activity};
        }
    }
    /// <summary>
    /// Creates empty training state on first use. Any other version, missing lists or a negative
    /// completion count throws rather than being repaired.
    /// </summary>
    static void EnsureTraining(AccountRecord account){
        if(account.Training==null)account.Training=new PlayerTraining();
        if(account.Training.Version!=1||account.Training.Gauges==null||account.Training.Results==null||account.Training.Completions<0)throw new InvalidOperationException("Saved training is invalid.");
    }
    /// <summary>
    /// Reports every training sport's gauge for the current UTC day. Values saved under an earlier
    /// day read as 0 without being cleared here. A stored value outside 0 to 100 throws.
    /// </summary>
    object TrainingGauges(AccountRecord account){
        Dictionary<string,double> gauges=new Dictionary<string,double>(StringComparer.Ordinal);DateTime now=DateTime.UtcNow;string day=now.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
        foreach(string sport in trainingSports){double value=0;if(account.Training!=null){if(account.Training.Version!=1||account.Training.Gauges==null)throw new InvalidOperationException("Saved training is invalid.");if(account.Training.GaugeDayUtc==day)account.Training.Gauges.TryGetValue(sport,out value);}if(!Finite(value)||value<0||value>100)throw new InvalidOperationException("Saved training gauge is invalid.");gauges[sport]=value;}
        // secondsBeforeReset counts to the next UTC midnight, rounded up; at 23:59:59.5 it reports
        // 1.
        return new{secondsBeforeReset=(int)Math.Ceiling((now.Date.AddDays(1)-now).TotalSeconds),gaugeValues=gauges,provenance="reconstructed-private-server-rules"};
    }
    /// <summary>
    /// The serialize-then-deserialize round trip through JavaScriptSerializer turns the anonymous
    /// objects and result records into plain dictionaries and arrays. A player without training
    /// state reports zero completions and no results.
    /// </summary>
    public object GetTraining(string ticket){lock(gate){AccountRecord account=RequirePlayer(ticket);return json.DeserializeObject(json.Serialize(new{gauges=TrainingGauges(account),completions=account.Training==null?0L:account.Training.Completions,results=account.Training==null?new TrainingResultRecord[0]:account.Training.Results.ToArray()}));}}
    /// <summary>
    /// Normalises a mode or map part: null or empty becomes "Default". Only letters, digits,
    /// underscore, hyphen and space pass, up to 48 characters. This keeps '|' and ';' out of keys
    /// so they split back cleanly.
    /// </summary>
    static string HighscorePart(string value,string label){
        if(String.IsNullOrEmpty(value))return "Default";if(value.Length>48)throw new ArgumentException("Invalid training record "+label+".");
        foreach(char c in value)if(!((c>='A'&&c<='Z')||(c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='_'||c=='-'||c==' '))throw new ArgumentException("Invalid training record "+label+".");
        return value;
    }
    /// <summary>
    /// Builds the shared record key. For example, activity 12, mode "Race" and an empty map give
    /// "12|Race|Default". Activity ids outside 0 to 100000 throw.
    /// </summary>
    static string HighscoreKey(int activityId,string gameMode,string gameMap){
        if(activityId<0||activityId>100000)throw new ArgumentException("Invalid training record activity.");
        return activityId.ToString(CultureInfo.InvariantCulture)+"|"+HighscorePart(gameMode,"mode")+"|"+HighscorePart(gameMap,"map");
    }
    /// <summary>
    /// The map part prefers the catalog's gameMap, then the client's map, then "Level" plus the
    /// difficulty. Difficulty 3 with neither map therefore becomes "Level3".
    /// </summary>
    string MachineHighscoreKey(int machineType,int difficulty,string clientMap){
        OriginalTrainingDescription description=trainingCatalog.Require(machineType);
        string map=!String.IsNullOrEmpty(description.gameMap)?description.gameMap:(!String.IsNullOrEmpty(clientMap)?clientMap:"Level"+difficulty.ToString(CultureInfo.InvariantCulture));
        return HighscoreKey(description.activityId,description.gameMode,map);
    }
    /// <summary>
    /// Builds Records once from the saved results while it is still null, keeping the best score
    /// per key. It skips results with evaluation 8, scores that are non-finite, zero or above
    /// 1000000, and results whose machine type no longer yields a key. Results are keyed without a
    /// client map.
    /// </summary>
    void EnsureTrainingRecords(AccountRecord account){
        if(account.Training==null||account.Training.Records!=null)return;
        Dictionary<string,double> records=new Dictionary<string,double>(StringComparer.Ordinal);
        foreach(TrainingResultRecord r in account.Training.Results){
            if(r==null||r.Evaluation>=8||!Finite(r.Score)||r.Score<=0||r.Score>1000000)continue;
            string key;try{key=MachineHighscoreKey(r.MachineType,r.Difficulty,null);}catch(ArgumentException){continue;}
            double current;if(!records.TryGetValue(key,out current)||r.Score>current)records[key]=r.Score;
        }
        account.Training.Records=records;
    }
    /// <summary>
    /// Returns 0 when there is no record for the key; a stored value that is non-finite or outside
    /// 0 to 1000000 throws.
    /// </summary>
    static double TrainingRecord(AccountRecord account,string key){
        double value;if(account.Training==null||account.Training.Records==null||!account.Training.Records.TryGetValue(key,out value))return 0;
        if(!Finite(value)||value<0||value>1000000)throw new InvalidOperationException("Saved training record is invalid.");
        return value;
    }
    double WorldTrainingRecord(string key){string holder;return WorldTrainingRecord(key,out holder);}
    /// <summary>
    /// Scans every account and, as a side effect, fills in Records where missing. It keeps only a
    /// strictly higher score, so on a tie the first account found stays the holder. The holder is
    /// empty when nobody has a score or when the best account has no avatar.
    /// </summary>
    double WorldTrainingRecord(string key,out string holder){double best=0;holder="";foreach(AccountRecord account in database.Accounts){if(account!=null&&account.Training!=null){EnsureTrainingRecords(account);double local=TrainingRecord(account,key);if(local>best){best=local;holder=account.Avatar==null?"":account.Avatar.Name;}}}return best;}
    /// <summary>
    /// Expects up to PortalGamesPerActivity entries separated by ';', each "activityId|mode|map".
    /// NumberStyles.None rejects signs and spaces in the id. Each entry returns the player's own
    /// best, the world best and its holder.
    /// </summary>
    object RecordBoards(AccountRecord account,string keys){
        if(trainingCatalog==null)throw new ArgumentException("Training records are not configured.");
        if(String.IsNullOrEmpty(keys)||keys.Length>4096)throw new ArgumentException("Invalid record board request.");
        string[] items=keys.Split(';');if(items.Length>PortalGamesPerActivity)throw new ArgumentException("Invalid record board request.");
        EnsureTrainingRecords(account);List<object> boards=new List<object>();
        foreach(string item in items){
            string[] parts=item.Split('|');int activityId;if(parts.Length!=3||!Int32.TryParse(parts[0],NumberStyles.None,CultureInfo.InvariantCulture,out activityId))throw new ArgumentException("Invalid record board request.");
            string key=HighscoreKey(activityId,parts[1],parts[2]);string holder;double world=WorldTrainingRecord(key,out holder);
            boards.Add(new{personal=TrainingRecord(account,key),world=world,holder=holder});
        }
        return new{records=boards.ToArray(),provenance="local-records-original-highscore-identity"};
    }
    /// <summary>
    /// Same lookup as one record-board entry, without the holder name.
    /// </summary>
    object TrainingHighscores(AccountRecord account,int activityId,string gameMode,string gameMap){
        if(trainingCatalog==null)throw new ArgumentException("Training records are not configured.");
        string key=HighscoreKey(activityId,gameMode,gameMap);EnsureTrainingRecords(account);
        return new{personal=TrainingRecord(account,key),world=WorldTrainingRecord(key),provenance="local-records-original-highscore-identity"};
    }
    /// <summary>
    /// Replaces the activity's progress with a new entry holding the summed experience and, when
    /// completion is true, one more completion. Wins, losses and draws are copied over. The checked
    /// sums throw on overflow.
    /// </summary>
    void AddExperience(AccountRecord account,string activity,int experience,bool completion){
        ActivityProgress progress=ReadProgress(account,activity);if(account.Progression==null)account.Progression=new PlayerProgression();
        account.Progression.Activities[activity]=new ActivityProgress{Experience=checked(progress.Experience+experience),Completions=checked(progress.Completions+(completion?1:0)),Wins=progress.Wins,Losses=progress.Losses,Draws=progress.Draws};
    }
    /// <summary>
    /// Validation and the record key are computed before the transaction, and the serialized
    /// request fields form its identity, so two submissions with identical values share one
    /// identity.
    /// </summary>
    object CompleteTraining(string ticket,NativeInventoryRequest request,string operation){
        if(trainingCatalog==null||progressionRules==null)throw new ArgumentException("Training rewards are not configured.");
        OriginalTrainingDescription definition=trainingCatalog.Require(request.MachineType);
        if(request.Evaluation<1||request.Evaluation>8||request.Difficulty<1||request.Difficulty>100||!Finite(request.Score)||request.Score<0||request.Score>1000000||!Finite(request.Efficiency)||request.Efficiency<0||request.Efficiency>100)throw new ArgumentException("Invalid original training result.");
        if(String.IsNullOrEmpty(request.Machine)||request.Machine.Length>128||request.Scene==null||CityLocations.Find(request.Scene)==null)throw new ArgumentException("Unknown city training location.");
        trainingCatalog.RequireMachine(request.Scene,request.Machine,request.MachineType);
        // If HighscorePart rejects the client map, the key is rebuilt without it, falling back to
        // the catalog map or the difficulty level name.
        string recordKey;try{recordKey=MachineHighscoreKey(request.MachineType,request.Difficulty,request.GameMap);}catch(ArgumentException){recordKey=MachineHighscoreKey(request.MachineType,request.Difficulty,null);}
        string identity=json.Serialize(new object[]{"training",request.MachineType,request.Machine,request.Scene,request.Difficulty,request.Evaluation,request.Score,request.Efficiency});
        return InventoryTransaction(ticket,operation,identity,account=>{
            EnsureTraining(account);string day=DateTime.UtcNow.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
            // Gauges are cleared the first time a result arrives on a new UTC day, matching
            // TrainingGauges ignoring values from older days.
            if(account.Training.GaugeDayUtc!=day){account.Training.Gauges.Clear();account.Training.GaugeDayUtc=day;}
            // A result is positive only with evaluation below 8, efficiency above 0 and score
            // above 0. Non-positive results still add a completion but earn no experience, silver,
            // gauge or record.
            ActivityReward reward=progressionRules.Training;bool positive=request.Evaluation<8&&request.Efficiency>0&&request.Score>0;
            // Raised applies the summed buff percent. For example, 100 base experience with a 25
            // percent XP buff gives 125, and 7 with 50 percent gives 10.5, rounded away from zero
            // to 11.
            DateTime now=DateTime.UtcNow;int baseExperience=positive?reward.Experience:0;int experience=Raised(baseExperience,BuffGain(account,"XP",null,now));
            // Silver is capped so the inventory total cannot pass int.MaxValue.
            int silver=positive?(int)Math.Min(Raised(reward.Silver,BuffGain(account,"SILVER",null,now)),int.MaxValue-(long)account.Inventory.Silver):0;
            AddExperience(account,"Identity",experience,true);
            // Each sport gain raises its gauge by TrainingGaugeGain times the gain weight times
            // efficiency clamped to at most 1, scaled by the TECH buff and capped at 100. With
            // gauge gain 10, weight 0.5, efficiency 1 and a 20 percent buff, the step is 6, so 97
            // becomes 100. The sport also gets base experience times the weight, rounded, then
            // raised by its own XP buff.
            if(positive&&definition.sportGains!=null)foreach(KeyValuePair<string,double>gain in definition.sportGains){double existing;account.Training.Gauges.TryGetValue(gain.Key,out existing);account.Training.Gauges[gain.Key]=Math.Min(100,existing+progressionRules.TrainingGaugeGain*gain.Value*Math.Min(1,request.Efficiency)*(100+BuffGain(account,"TECH",gain.Key,now))/100);AddExperience(account,gain.Key,Raised((int)Math.Round(baseExperience*gain.Value,MidpointRounding.AwayFromZero),BuffGain(account,"XP",gain.Key,now)),false);}
            account.Inventory.Silver+=silver;account.Training.Completions=checked(account.Training.Completions+1);DepleteActivityHealth(account,"training",DateTime.UtcNow);
            // previous and world are read before this result is stored. world may therefore be
            // this player's own old record, and previous feeds the highscore reply.
            EnsureTrainingRecords(account);double previous=TrainingRecord(account,recordKey),world=WorldTrainingRecord(recordKey);
            bool record=positive&&request.Score>previous;string[] recordIdentity=recordKey.Split('|');object title=null;
            // A world-record title needs an existing world record above 0 that this score beats,
            // plus a matching "WR_activity_mode_map" entry in recordTitles.
            if(record&&world>0&&request.Score>world&&recordIdentity.Length==3&&recordTitles!=null){
                string id="WR_"+recordIdentity[0]+"_"+recordIdentity[1]+"_"+recordIdentity[2];
                if(recordTitles.Find(id)!=null)title=new{activityId=definition.activityId,mode=recordIdentity[1],map=recordIdentity[2],record=Math.Round(request.Score)};
            }
            if(record)account.Training.Records[recordKey]=request.Score;
            // Results keep only the last 100 entries; the oldest are removed from the front right
            // after this add.
            account.Training.Results.Add(new TrainingResultRecord{MachineType=request.MachineType,Machine=request.Machine,Scene=request.Scene,Difficulty=request.Difficulty,Evaluation=request.Evaluation,Score=request.Score,Efficiency=request.Efficiency,RewardExperience=experience,RewardSilver=silver,RewardProvenance=progressionRules.Provenance,RecordedUtc=DateTime.UtcNow.ToString("o")});
            while(account.Training.Results.Count>100)account.Training.Results.RemoveAt(0);
            if(positive){
                // The quest event is raised only for positive results on machine types that have a
                // quest predicate.
                string predicate=TrainingMachinePredicate(request.MachineType);
                if(predicate!=null)ApplyQuestEvent(account,new QuestEvent{EventId=operation,Kind="TrainingCompleted",AvatarId=account.Avatar.Id,ContextId=request.Scene,EntityId=request.Machine,Predicate=predicate,MachineType=request.MachineType,Difficulty=request.Difficulty,Evaluation=request.Evaluation,Score=request.Score,Efficiency=request.Efficiency,Success=true});
            }
            // highscore is null for non-positive results; worldRecord stays null unless a title
            // was found.
            return new{experience=experience,silverAwarded=silver,silver=account.Inventory.Silver,gold=account.Inventory.Gold,gauges=TrainingGauges(account),identity=ProgressionView(account,"Identity"),highscore=positive?new{newScore=request.Score,oldScore=previous,scoreType="Points",alreadyHasPersonalHighScore=previous>0,hasImprovedPersonalHighScore=record}:null,worldRecord=title};
        });
    }
    /// <summary>
    /// Splits a buff item code by the buffItemCode pattern into sport, kind, hours and percent. The
    /// out values are filled even when the range check fails. The result is true only for 1 to 240
    /// hours and 1 to 200 percent. activityId is the sport's position in buffSports.
    /// </summary>
    internal static bool TryBuffItem(string code,out string kind,out int activityId,out int percent,out int hours){
        kind=null;activityId=0;percent=0;hours=0;Match m=code==null?Match.Empty:buffItemCode.Match(code);if(!m.Success)return false;
        kind=m.Groups[2].Value;activityId=Array.IndexOf(buffSports,m.Groups[1].Value);hours=int.Parse(m.Groups[3].Value,CultureInfo.InvariantCulture);percent=int.Parse(m.Groups[4].Value,CultureInfo.InvariantCulture);
        return hours>=1&&hours<=240&&percent>=1&&percent<=200;
    }
    /// <summary>
    /// A matching handbook code gives the activity at the sport's position in buffActivities and a
    /// fixed experience amount, which must be at least 1.
    /// </summary>
    internal static bool TryHandbook(string code,out string activity,out int experience){
        activity=null;experience=0;Match m=code==null?Match.Empty:handbookCode.Match(code);if(!m.Success)return false;
        activity=buffActivities[Array.IndexOf(buffSports,m.Groups[1].Value)];experience=int.Parse(m.Groups[2].Value,CultureInfo.InvariantCulture);return experience>=1;
    }
    /// <summary>
    /// A missing or unreadable expiry becomes DateTime.MinValue, so LiveBuffs discards that buff.
    /// </summary>
    static DateTime BuffEnd(ActiveBuff buff){DateTime end;if(buff==null||!DateTime.TryParse(buff.ExpiresUtc,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out end))return DateTime.MinValue;return end.ToUniversalTime();}
    /// <summary>
    /// Prunes the saved list in place, dropping incomplete buffs and those already expired at now.
    /// It returns the same list so callers can edit it.
    /// </summary>
    List<ActiveBuff> LiveBuffs(AccountRecord account,DateTime now){
        if(account.Buffs==null)account.Buffs=new List<ActiveBuff>();
        account.Buffs.RemoveAll(buff=>buff==null||buff.ItemCode==null||buff.Kind==null||buff.Percent<1||BuffEnd(buff)<=now);return account.Buffs;
    }
    /// <summary>
    /// Sums the percents of live buffs of this kind whose activity id is 0 or matches the
    /// activity's index; with a null activity, only activity-0 buffs count. A held experience
    /// device adds 3 to XP, and the total is capped at 1000. For example, XP buffs of 50 and 30
    /// plus a device give 83.
    /// </summary>
    int BuffGain(AccountRecord account,string kind,string activity,DateTime now){
        int id=activity==null?-1:Array.IndexOf(buffActivities,activity);int percent=0;
        foreach(ActiveBuff buff in LiveBuffs(account,now))if(buff.Kind==kind&&(buff.ActivityId==0||buff.ActivityId==id))percent=checked(percent+buff.Percent);
        if(kind=="XP"&&HeldExperienceDevice(account)!=null)percent+=DevicePercent;
        return Math.Min(percent,1000);
    }
    /// <summary>
    /// Multiplies by (100 + percent) / 100, rounds half away from zero and caps the result at
    /// int.MaxValue.
    /// </summary>
    static int Raised(int amount,int percent){return (int)Math.Min(int.MaxValue,Math.Round(amount*(100d+percent)/100d,MidpointRounding.AwayFromZero));}
    /// <summary>
    /// For the two kinds the buff does not carry, the field groups get -2 as the activity id and 0
    /// as the gain. Remaining time is rounded up to whole seconds and is never below 1.
    /// </summary>
    static object NativeBuff(ActiveBuff buff,DateTime now){return new{BuffOrigin=1,GoodTypeCode=buff.ItemCode,DurationLeft=Math.Max(1,Math.Ceiling((BuffEnd(buff)-now).TotalSeconds)),XpBuffActivityId=buff.Kind=="XP"?buff.ActivityId:-2,XpPercentageGain=buff.Kind=="XP"?buff.Percent:0,GoldBuffActivityId=buff.Kind=="SILVER"?buff.ActivityId:-2,GoldPercentageGain=buff.Kind=="SILVER"?buff.Percent:0,CharacsBuffActivityId=buff.Kind=="TECH"?buff.ActivityId:-2,CharacsPercentageGain=buff.Kind=="TECH"?buff.Percent:0};}
    /// <summary>
    /// A held experience device is listed after the timed buffs with origin 2, duration -1 and a 3
    /// percent XP gain for activity 0, matching BuffGain.
    /// </summary>
    object NativeBuffs(AccountRecord account){DateTime now=DateTime.UtcNow;List<object> buffs=new List<object>();foreach(ActiveBuff buff in LiveBuffs(account,now))buffs.Add(NativeBuff(buff,now));string activeDevice=HeldExperienceDevice(account);if(activeDevice!=null)buffs.Add(new{BuffOrigin=2,GoodTypeCode=activeDevice,DurationLeft=-1,XpBuffActivityId=0,XpPercentageGain=DevicePercent,GoldBuffActivityId=-2,GoldPercentageGain=0,CharacsBuffActivityId=-2,CharacsPercentageGain=0});return buffs.ToArray();}
    /// <summary>
    /// Lists the live buffs that using this good would replace: those with the same kind and
    /// activity id. A good that is not a buff item yields an empty array.
    /// </summary>
    object NativeBuffsReplacedBy(AccountRecord account,long goodId){
        DateTime now=DateTime.UtcNow;List<object> buffs=new List<object>();string kind;int activity,percent,hours;
        OwnedGood good=RequireGood(account,goodId);
        if(TryBuffItem(Items.Get(good.ItemId).data.code,out kind,out activity,out percent,out hours))foreach(ActiveBuff buff in LiveBuffs(account,now))if(buff.Kind==kind&&buff.ActivityId==activity)buffs.Add(NativeBuff(buff,now));
        return buffs.ToArray();
    }
    /// <summary>
    /// Describes an item's bonuses for the client, checked in this order: health items, buff items
    /// by kind, handbooks, other experience items, experience devices, then catalog bonuses,
    /// otherwise an empty array.
    /// </summary>
    object NativeBonuses(OriginalItem item){
        if(item.data.category=="HealthItem"&&healthRules!=null)return new{healthPoints=healthRules.DefaultHealthPoints};
        string kind,activity;int activityId,percent,hours;
        if(item.data.category=="BuffItem"&&TryBuffItem(item.data.code,out kind,out activityId,out percent,out hours)){
            if(kind=="XP")return new{xpBuffGain=percent,xpBuffActivity=BonusActivityField,activityId=activityId};
            if(kind=="SILVER")return new{goldBuffGain=percent,goldBuffActivity=BonusActivityField,activityId=activityId};
            return new{characsBuffGain=percent,characsBuffActivity=BonusActivityField,activityId=activityId};
        }
        int experience;
        if(item.data.category=="ExperienceItem"&&TryHandbook(item.data.code,out activity,out experience))return new{xpBuffActivity=BonusActivityField,activityId=Array.IndexOf(buffActivities,activity)};
        if(item.data.category=="ExperienceItem"&&ExperienceItemActivityId(item.data.code)>=0)return new{xpBuffActivity=BonusActivityField,activityId=ExperienceItemActivityId(item.data.code)};
        if(IsExperienceDevice(item.data.code))return new{xpBuffGain=DevicePercent,xpBuffActivity=BonusActivityField,activityId=0};
        Dictionary<string,int> bonuses=Items.Bonuses(item.id);if(bonuses.Count>0)return bonuses;return new object[0];
    }
    /// <summary>
    /// A new buff replaces any live buff of the same kind and activity rather than stacking, and
    /// its full duration counts from now.
    /// </summary>
    object ConsumeBuffItem(AccountRecord account,OwnedGood good,OriginalItem item,string operationId){
        string kind;int activityId,percent,hours;
        if(!TryBuffItem(item.data.code,out kind,out activityId,out percent,out hours))throw new ArgumentException(ItemRefusal(item));
        DateTime now=DateTime.UtcNow;List<ActiveBuff> buffs=LiveBuffs(account,now);
        buffs.RemoveAll(old=>old.Kind==kind&&old.ActivityId==activityId);
        buffs.Add(new ActiveBuff{ItemCode=item.data.code,Kind=kind,ActivityId=activityId,Percent=percent,ExpiresUtc=now.AddHours(hours).ToString("o")});
        account.Inventory.Goods.Remove(good);
        ApplyQuestEvent(account,new QuestEvent{EventId=operationId,Kind="ItemUsed",AvatarId=account.Avatar.Id,ContextId=account.Avatar.Zone,OwnedGoodId=good.Id,ItemTypeId=item.id});
        return new{used=item.data.code,kind=kind,activityId=activityId,percent=percent,hours=hours};
    }
    /// <summary>
    /// Codes that are not activity handbooks go to ConsumeGeneralHandbook. A handbook is refused at
    /// the maximum level; otherwise it grants its whole amount without counting a completion.
    /// </summary>
    object ConsumeHandbook(AccountRecord account,OwnedGood good,OriginalItem item,string operationId){
        string activity;int experience;
        if(!TryHandbook(item.data.code,out activity,out experience))return ConsumeGeneralHandbook(account,good,item,operationId);
        if(progressionRules==null)throw new ArgumentException("Experience is not configured.");
        if(ActivityLevel(account,activity)>=progressionRules.MaximumLevel)throw new ArgumentException("You have already reached the maximum level in that sport.");
        AddExperience(account,activity,experience,false);
        account.Inventory.Goods.Remove(good);
        ApplyQuestEvent(account,new QuestEvent{EventId=operationId,Kind="ItemUsed",AvatarId=account.Avatar.Id,ContextId=account.Avatar.Zone,OwnedGoodId=good.Id,ItemTypeId=item.id});
        return new{used=item.data.code,activity=activity,experience=experience};
    }
    /// <summary>
    /// The good's id forms the transaction identity. The item category picks the handler, and
    /// unknown categories are refused with ItemRefusal text.
    /// </summary>
    public object UseConsumable(string ticket,long goodId,string operationId){
        return InventoryTransaction(ticket,operationId,"consume:"+goodId.ToString(CultureInfo.InvariantCulture),account=>{
            OwnedGood good=RequireGood(account,goodId);OriginalItem item=Items.Get(good.ItemId);
            switch(item.data.category){
                case "HealthItem":return ConsumeHealthItem(account,good,item,operationId);
                case "BuffItem":return ConsumeBuffItem(account,good,item,operationId);
                case "ExperienceItem":return ConsumeHandbook(account,good,item,operationId);
                case "BoostItem":return ConsumeQuestDrink(account,good,item,operationId);
                default:throw new ArgumentException(ItemRefusal(item));
            }
        });
    }
    /// <summary>
    /// Throws when talent-tree metadata was not loaded, so every talent method fails the same way.
    /// </summary>
    TrickTreeCatalog TalentTrees { get { if(Items.Tricks==null||Items.Tricks.Trees==null)throw new ArgumentException("Original talent tree metadata is unavailable.");return Items.Tricks.Trees; } }
    /// <summary>
    /// Collects talent codes for the activity from owned goods whose item is a usable trick of that
    /// activity.
    /// </summary>
    HashSet<string> OwnedTalents(AccountRecord account,string activity){
        TalentTrees.Require(activity);var codes=new HashSet<string>(StringComparer.Ordinal);
        if(account.Inventory!=null)foreach(OwnedGood good in account.Inventory.Goods){OriginalTrick trick=Items.Tricks.FindItem(good.ItemId);if(trick!=null&&trick.activity==activity&&Items.Tricks.Usable(good.ItemId))codes.Add(trick.code);}
        return codes;
    }
    /// <summary>
    /// Checks every learned talent across all activities. It throws if a talent is unknown, is not
    /// a tree leaf, was learned for a cost other than its current learning cost, or is no longer
    /// owned as a good. It sums costs only for the given activity.
    /// </summary>
    int SpentTalentPoints(AccountRecord account,string activity){
        if(account.Talents==null)return 0;if(account.Talents.Version!=1||account.Talents.Learned==null)throw new InvalidOperationException("Saved talents are invalid.");
        int spent=0;foreach(KeyValuePair<string,int> learned in account.Talents.Learned){
            OriginalTrick talent=Items.Tricks.Require(learned.Key);TalentTrees.RequireLeaf(learned.Key);
            if(learned.Value!=Items.Tricks.LearningCost(learned.Key)||account.Inventory==null||account.Inventory.Goods.Find(g=>g.ItemId==talent.itemId)==null)throw new InvalidOperationException("Saved talent cost or ownership is invalid.");
            if(talent.activity==activity)spent=checked(spent+learned.Value);
        }
        return spent;
    }
    /// <summary>
    /// Grants TalentPointsPerLevel for each activity level, minus spent points, never below 0. At
    /// level 5 with 2 per level, 4 spent leaves 6 and 12 spent leaves 0. Without progression rules,
    /// every level is worth 0.
    /// </summary>
    int AvailableTalentPoints(AccountRecord account,string activity){
        int perLevel=progressionRules==null?0:progressionRules.TalentPointsPerLevel;
        return Math.Max(0,checked(ActivityLevel(account,activity)*perLevel)-SpentTalentPoints(account,activity));
    }
}
