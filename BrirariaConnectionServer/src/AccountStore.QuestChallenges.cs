/*
 * Checks finished sport results against quest objectives and carries out the quest actions a
 * player performs at nearby NPCs. QuestChallenge picks the first unfinished objective in the
 * current step whose validation type maps to a known sport mode. The session keeps that spec, and
 * RecordQuestSport later derives it again, crediting a result only when the objective, mode and
 * parameters still match. The Route functions check the shape of the parameters and map them to a
 * mode id, and the Passed functions compare a result's outcome, value and statistics with the
 * thresholds. The public entry points take the gate lock, and QuestCommand runs inside
 * InventoryTransaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MideNix {
public sealed partial class AccountStore {
/// <summary>
/// Requires quest status 2 and a step index inside the steps list. It then walks that step's
/// objectives in order, skips the ids already recorded, and returns a spec for the first objective
/// whose route names a mode that SportCatalog knows.
/// </summary>
private QuestChallengeSpec QuestChallenge(AccountRecord account, string code) {
Dictionary<string,object> definition = Quests.Require(code);
QuestProgress progress = ReadQuest(account,code);
if(progress==null || progress.Status!=2) throw new ArgumentException("Accept this quest and reach its sport objective first.");
List<Dictionary<string,object>> steps=new List<Dictionary<string,object>>(QuestCatalog.Rows(QuestCatalog.Field(definition,"steps")));
if(progress.Step>=steps.Count) throw new ArgumentException("This quest has no current sport objective.");
foreach(Dictionary<string,object> objective in QuestCatalog.Rows(QuestCatalog.Field(steps[progress.Step],"objectives"))) {
long id=QuestCatalog.Number(objective,"id",0L);if(progress.Objectives.Contains(id)) continue;
// An unrecognised validation type leaves route null, so that objective is skipped and the loop
// moves on to the next one.
Dictionary<string,object> parameters=QuestCatalog.Map(QuestCatalog.Field(objective,"validation"));string type=QuestCatalog.Text(parameters,"type");string route=null;
// Mission types keep their own name in the route, so a type "TEN_X" becomes the mode id
// "tennis-TEN_X".
if(type!=null && type.StartsWith("TEN_", StringComparison.Ordinal)) route="tennis-"+type;
else if(type!=null && type.StartsWith("BSK_", StringComparison.Ordinal)) route="basketball-"+type;
else if(type=="Track_And_Field") route=TrackAndFieldQuestRoute(parameters);
else if(type=="Ski" || type=="Bobsleigh") route=WinterQuestRoute(parameters);
else if(type=="TennisMatch") route=TennisMatchQuestRoute(parameters);
else if(type=="BeatAI") route=BeatAiQuestRoute(parameters);
else if(type=="SoccerMatch" || type=="BasketMatch") route=TeamMatchQuestRoute(parameters);
// OfficialDemand's null becomes false. Parameters are serialized and read back, so the spec holds
// its own dictionary rather than the definition's.
if(route!=null && SportCatalog.Find(route)!=null) return new QuestChallengeSpec {Code=code,ObjectiveId=id,SportModeId=route,Official=(OfficialDemand(parameters)??false),Parameters=json.Deserialize<Dictionary<string,object>>(json.Serialize(parameters))};
}
// Reached when every unfinished objective in the step lacks a route or a registered mode.
throw new ArgumentException("This quest objective still needs its sport-statistics adapter.");
}
public QuestChallengeSpec GetQuestChallenge(string ticket,string code) { lock(gate) return QuestChallenge(RequirePlayer(ticket),code); }
/// <summary>
/// Returns the Lua literal nil when the session has no challenge. Otherwise the spec goes through a
/// JSON round trip, so ServiceLua receives plain dictionaries and values.
/// </summary>
public string QuestChallengeLua(LocalSession session) { lock(gate) return session.QuestChallenge==null?"nil":ServiceLua(json.DeserializeObject(json.Serialize(session.QuestChallenge))); }

/// <summary>
/// Credits a finished sport result to the session's quest challenge. It does nothing when there is
/// no challenge, when the quest has left status 2, or when the current objective no longer matches
/// the one the session started.
/// </summary>
private void RecordQuestSport(AccountRecord account, SportResultRecord result, LocalSession session) {
QuestChallengeSpec spec=session.QuestChallenge;if(spec==null)return;QuestProgress progress=ReadQuest(account,spec.Code);
// QuestChallenge throws when the quest has moved past its sport objective, and that case is simply
// ignored here.
if(progress==null||progress.Status!=2)return;QuestChallengeSpec current;try{current=QuestChallenge(account,spec.Code);}catch(ArgumentException){return;}
// Parameters are compared by their serialized JSON text, so any change to the objective's
// validation makes the stored challenge stale.
if(current.ObjectiveId!=spec.ObjectiveId||current.SportModeId!=session.SportMode||json.Serialize(current.Parameters)!=json.Serialize(spec.Parameters))return;
// The result is tagged with the quest and objective before the worn-item check, so a result played
// without the required items still carries the tag but earns no progress.
result.Quest=spec.Code;result.QuestObjectiveId=spec.ObjectiveId;if(!RequiredItemsWorn(account,spec.Parameters))return;
bool passed=false;string type=QuestCatalog.Text(spec.Parameters,"type");
if(type.StartsWith("TEN_", StringComparison.Ordinal) || type.StartsWith("BSK_", StringComparison.Ordinal)) {
// Mission objectives pass only on a "mission" result whose mission name equals the validation type
// and whose outcome is "success".
passed=result.Unit=="mission" && result.Mission==type && result.Outcome=="success";
} else if(type=="Track_And_Field") {
passed=TrackAndFieldQuestPassed(spec.Parameters,result);
} else if(type=="Ski" || type=="Bobsleigh") {
passed=WinterCoursePlayed(spec.Parameters,result) && WinterQuestPassed(spec.Parameters,result);
} else if(type=="TennisMatch") {
passed=TennisMatchQuestPassed(spec.Parameters,result);
} else if(type=="BeatAI") {
passed=BeatAiQuestPassed(spec.Parameters,result);
} else if(type=="SoccerMatch" || type=="BasketMatch") {
passed=TeamMatchQuestPassed(spec.Parameters,result);
}
if(!passed)return;
// The Contains guard keeps an objective id from being added twice before AdvanceQuest evaluates
// the step.
if(!progress.Objectives.Contains(spec.ObjectiveId))progress.Objectives.Add(spec.ObjectiveId);
AdvanceQuest(account,Quests.Require(spec.Code),progress);
}
/// <summary>
/// Accepts only Tennis activity with no keys beyond the five listed, an aiCode from the fixed list,
/// a bool isVictoryNeeded, and a whole minNumberOfExchanges from 0 to 1,000,000. Anything else
/// yields null, which QuestChallenge skips.
/// </summary>
internal static string BeatAiQuestRoute(Dictionary<string,object> parameters) {
if(QuestCatalog.Text(parameters,"type")!="BeatAI" || QuestCatalog.Text(parameters,"activity")!="Tennis")return null;
foreach(KeyValuePair<string,object> field in parameters)if(field.Key!="type" && field.Key!="activity" && field.Key!="aiCode" && field.Key!="isVictoryNeeded" && field.Key!="minNumberOfExchanges")return null;
string opponent=QuestCatalog.Text(parameters,"aiCode");
if(opponent!="BeatAI_01" && opponent!="BeatAI_03" && opponent!="BeatAI_05" && opponent!="BeatAI_JustineHenin_01" && opponent!="BeatAI_SantaClaus_01" && opponent!="BeatAI_TennisGuide_01" && opponent!="BeatAI_AnneBonny_01")return null;
object victory=QuestCatalog.Field(parameters,"isVictoryNeeded");object exchanges=QuestCatalog.Field(parameters,"minNumberOfExchanges");
if((victory!=null && !(victory is bool)) || (exchanges!=null && (!TryFiniteNumber(exchanges,out double value) || value<0 || value>1000000 || value!=Math.Floor(value))))return null;
return "tennis-match";
}
internal static bool BeatAiQuestPassed(Dictionary<string,object> parameters,SportResultRecord result) {
// A valid outcome is either "win" with value 1 or "loss" with value 0, and the opponent code must
// equal aiCode.
if(BeatAiQuestRoute(parameters)==null || result==null || result.Sport!="tennis" || result.Unit!="outcome" || result.Mission!=null || result.OpponentCode!=QuestCatalog.Text(parameters,"aiCode") || ((result.Outcome!="win" || result.Value!=1) && (result.Outcome!="loss" || result.Value!=0)))return false;
// When isVictoryNeeded is set, true requires a win and false requires a loss.
object victory=QuestCatalog.Field(parameters,"isVictoryNeeded");if(victory!=null && ((bool)victory)!=(result.Outcome=="win"))return false;
// A whole numberOfExchanges statistic between 0 and 1,000,000 must be present even when no minimum
// is demanded.
if(result.Statistics==null || !result.Statistics.TryGetValue("numberOfExchanges",out double exchanges) || !Finite(exchanges) || exchanges<0 || exchanges>1000000 || exchanges!=Math.Floor(exchanges))return false;
// With minNumberOfExchanges 10, a result of 12 exchanges passes and 9 fails.
object required=QuestCatalog.Field(parameters,"minNumberOfExchanges");return required==null || exchanges>=Convert.ToDouble(required,CultureInfo.InvariantCulture);
}
/// <summary>
/// Allows only type, isVictoryNeeded and onlyInOfficialMode, and both flags must be bool when
/// present.
/// </summary>
internal static string TennisMatchQuestRoute(Dictionary<string,object> parameters) {
if(QuestCatalog.Text(parameters,"type")!="TennisMatch")return null;
foreach(KeyValuePair<string,object> field in parameters)if(field.Key!="type" && field.Key!="isVictoryNeeded" && field.Key!="onlyInOfficialMode")return null;
object victory=QuestCatalog.Field(parameters,"isVictoryNeeded");object official=QuestCatalog.Field(parameters,"onlyInOfficialMode");
if((victory!=null && !(victory is bool)) || (official!=null && !(official is bool)))return null;
return "tennis-match";
}
internal static bool TennisMatchQuestPassed(Dictionary<string,object> parameters,SportResultRecord result) {
if(TennisMatchQuestRoute(parameters)==null || result==null || result.Sport!="tennis" || result.Unit!="outcome" || result.Mission!=null || ((result.Outcome!="win" || result.Value!=1) && (result.Outcome!="loss" || result.Value!=0)))return false;
// A set official demand must equal the result's Official flag, whichever way it points.
bool? demand=OfficialDemand(parameters);if(demand!=null && demand.Value!=result.Official)return false;
object victory=QuestCatalog.Field(parameters,"isVictoryNeeded");return victory==null || ((bool)victory)==(result.Outcome=="win");
}
internal static bool TrackAndFieldQuestPassed(Dictionary<string,object> parameters,SportResultRecord result) {
if(QuestCatalog.Text(parameters,"type")!="Track_And_Field" || result==null || !Finite(result.Value) || result.Value<=0)return false;
if(TrackAndFieldQuestRoute(parameters)==null)return false;
// The played sport's tutorial code must equal sportName, so a hurdles result cannot satisfy a
// Race100m objective.
string sportName=QuestCatalog.Text(parameters,"sportName");if(SportCatalog.AthleticsTutorialCode(result.Sport)!=sportName)return false;
if(result.Unit!=SportCatalog.AthleticsUnit(result.Sport))return false;
// With maxRaceTimeInMS 15000, a result of 14800 ms passes. Without that key, a time result above
// 80000 ms fails.
object maxTime=QuestCatalog.Field(parameters,"maxRaceTimeInMS");if(maxTime!=null){if(!TryFiniteNumber(maxTime,out double maxMs) || maxMs<=0 || result.Unit!="ms" || result.Value>maxMs)return false;} else if(result.Unit=="ms" && result.Value>80000d)return false;
// Metres are compared in centimetres: a 7.5 m minimum needs a value of at least 750, so 742 fails.
object jump=QuestCatalog.Field(parameters,"minJumpDistanceInMeters");if(jump!=null){if(!TryFiniteNumber(jump,out double metres) || metres<0 || metres>1000 || result.Unit!="cm" || result.Value<metres*100)return false;}
string[] names=new string[]{"maxFallenHurdles","requiredRank","minNbPlayers"};
// maxFallenHurdles and requiredRank are upper bounds on nbFallenHurdles and rank, and minNbPlayers
// is a lower bound on nbPlayers. With requiredRank 3, rank 2 passes and rank 4 fails. A missing or
// invalid statistic fails.
foreach(string name in names){object required=QuestCatalog.Field(parameters,name);if(required==null)continue;string actualName=name=="maxFallenHurdles"?"nbFallenHurdles":name=="requiredRank"?"rank":"nbPlayers";if(!TryFiniteNumber(required,out double threshold) || result.Statistics==null || !result.Statistics.TryGetValue(actualName,out double actual) || !AthleticsStatisticValid(actualName,actual) || (name=="minNbPlayers"?actual<threshold:actual>threshold))return false;}
return true;
}
internal static string TrackAndFieldQuestRoute(Dictionary<string,object> parameters) {
HashSet<string> expected=new HashSet<string>(new string[]{"type","sportName","maxRaceTimeInMS","minJumpDistanceInMeters","maxFallenHurdles","requiredRank","minNbPlayers","requiredItems"},StringComparer.Ordinal);
foreach(string key in parameters.Keys) if(!expected.Contains(key)) return null;
if(!RequiredItemsWellFormed(QuestCatalog.Field(parameters,"requiredItems"))) return null;
string sport=QuestCatalog.Text(parameters,"sportName");
// An unknown sportName leaves the mode null, which the caller treats as having no route.
string mode=sport=="Race100m"?"100m":sport=="Hurdle110m"?"hurdles":sport=="LongJump"?"long-jump":sport=="TripleJump"?"triple-jump":null;
string[] optional=new string[]{"maxFallenHurdles","requiredRank","minNbPlayers"};
// Each optional threshold must be whole. maxFallenHurdles must be 0 to 10 and appear only with
// Hurdle110m, requiredRank must be 1 to 1,000,000, and minNbPlayers is accepted only when it
// equals 1.
foreach(string name in optional){object value=QuestCatalog.Field(parameters,name);if(value==null)continue;if(!TryFiniteNumber(value,out double number) || number!=Math.Floor(number) || number<(name=="maxFallenHurdles"?0:1) || number>(name=="maxFallenHurdles"?10:name=="minNbPlayers"?1:1000000))return null;if(name=="maxFallenHurdles" && sport!="Hurdle110m")return null;}
return mode;
}
/// <summary>
/// Only whole values count. Fallen hurdles run from 0 to 10, rank and player count from 1 to 8, and
/// any other statistic name is rejected.
/// </summary>
internal static bool AthleticsStatisticValid(string name,double value) {
if(!(Finite(value) && value==Math.Floor(value)))return false;
if(name=="nbFallenHurdles")return value>=0 && value<=10;
if(name=="rank" || name=="nbPlayers")return value>=1 && value<=8;
return false;
}
private static bool WinterStatistic(string name) {
return name=="nbFalls" || name=="nbMissedWaypoints" || name=="nbGatesBrushed" || name=="maxSpeed" || name=="averageSpeed" || name=="nbCollisions" || name=="pushResult" || name=="countOrangeZone";
}
/// <summary>
/// Ski and Bobsleigh each have their own permitted key set. A named ski track gives
/// "skiing-{track}-{competition}", with competition defaulting to SuperG, so track "A" gives
/// "skiing-A-SuperG". With no track key the route is the generic "skiing", and a track value that
/// is not text gives null.
/// </summary>
internal static string WinterQuestRoute(Dictionary<string,object> parameters) {
string type=QuestCatalog.Text(parameters,"type");bool ski=type=="Ski";
string[] expected=ski?new string[]{"type","track","competition","trackTimeInSecs","averageSpeedInKMH","nbFalls","nbFallsComparator","nbMissedWaypoints","nbGatesBrushed","nbGatesBrushedComparator","maxSpeedInKMH","speedToReach","requiredItems"}:new string[]{"type","trackName","gameMode","trackTimeInSecs","nbCollisions","pushResult","pushResultComparator","maxSpeed","countOrangeZone","countOrangeZoneComparator","requiredItems"};
HashSet<string> allowed=new HashSet<string>(expected,StringComparer.Ordinal);foreach(string key in parameters.Keys)if(!allowed.Contains(key))return null;
if(!RequiredItemsWellFormed(QuestCatalog.Field(parameters,"requiredItems")))return null;
if(ski){string track=QuestCatalog.Text(parameters,"track");return track==null ? (QuestCatalog.Field(parameters,"track")==null?"skiing":null) : "skiing-"+track+"-"+(QuestCatalog.Text(parameters,"competition")??"SuperG");}
// A bobsleigh course adds the crew size, so trackName "B" with "2-Crew Bob" gives "bobsleigh-B-2".
// An unrecognised gameMode gives crew 0 and no route.
int crew=WinterQuestCrew(parameters);if(crew==0)return null;string course=QuestCatalog.Text(parameters,"trackName");return course==null ? (QuestCatalog.Field(parameters,"trackName")==null?"bobsleigh":null) : "bobsleigh-"+course+"-"+crew.ToString(CultureInfo.InvariantCulture);
}
private static int WinterQuestCrew(Dictionary<string,object> parameters) {
// A missing gameMode counts as Skeleton, which is crew 1.
string mode=QuestCatalog.Text(parameters,"gameMode")??"Skeleton";return mode=="Skeleton"?1:mode=="2-Crew Bob"?2:mode=="4-Crew Bob"?4:0;
}
/// <summary>
/// A named track is already fixed by the route. For the generic route, the result's own mode must
/// have a track and the matching module, and must also match the competition (ski) or the crew size
/// (bobsleigh).
/// </summary>
internal static bool WinterCoursePlayed(Dictionary<string,object> parameters,SportResultRecord result) {
bool ski=QuestCatalog.Text(parameters,"type")=="Ski";
if(QuestCatalog.Field(parameters,ski?"track":"trackName")!=null)return true;
SportMode played=result==null || result.Mode==null?null:SportCatalog.Find(result.Mode);
if(played==null || played.Track==null || played.Module!=(ski?"Whisky":"Jambabob"))return false;
if(ski){string competition=QuestCatalog.Text(parameters,"competition");return competition==null || played.GameType==competition;}
return played.Crew==WinterQuestCrew(parameters);
}
/// <summary>
/// An absent demand passes. A demanded value with no matching statistic in the result fails.
/// Otherwise the comparator decides.
/// </summary>
private static bool WinterThreshold(Dictionary<string,object> parameters,SportResultRecord result,string required,string actual,string comparator) {
object demanded=QuestCatalog.Field(parameters,required);if(demanded==null)return true;double value;
if(result.Statistics==null || !result.Statistics.TryGetValue(actual,out value))return false;
return Compare(value,comparator,Convert.ToDouble(demanded,CultureInfo.InvariantCulture));
}
internal static bool WinterQuestPassed(Dictionary<string,object> parameters,SportResultRecord result) {
// Winter results must be times in ms with a positive value.
if(result.Unit!="ms" || result.Value<=0)return false;
// trackTimeInSecs is converted to ms: with 90 s the limit is 90000, so 91234 fails.
object maxTime=QuestCatalog.Field(parameters,"trackTimeInSecs");if(maxTime!=null && result.Value>Convert.ToDouble(maxTime,CultureInfo.InvariantCulture)*1000)return false;
if(QuestCatalog.Text(parameters,"type")=="Ski") {
// speedToReach and maxSpeedInKMH are both checked against the maxSpeed statistic, so when both are
// present the result must meet both.
return WinterThreshold(parameters,result,"nbFalls","nbFalls",QuestCatalog.Text(parameters,"nbFallsComparator")??"LowerEqual") &&
WinterThreshold(parameters,result,"nbMissedWaypoints","nbMissedWaypoints","LowerEqual") &&
WinterThreshold(parameters,result,"nbGatesBrushed","nbGatesBrushed",QuestCatalog.Text(parameters,"nbGatesBrushedComparator")??"GreaterEqual") &&
WinterThreshold(parameters,result,"averageSpeedInKMH","averageSpeed","GreaterEqual") &&
WinterThreshold(parameters,result,"speedToReach","maxSpeed","GreaterEqual") &&
WinterThreshold(parameters,result,"maxSpeedInKMH","maxSpeed","GreaterEqual");
}
return WinterThreshold(parameters,result,"nbCollisions","nbCollisions","LowerEqual") &&
WinterThreshold(parameters,result,"pushResult","pushResult",QuestCatalog.Text(parameters,"pushResultComparator")??"GreaterEqual") &&
WinterThreshold(parameters,result,"maxSpeed","maxSpeed","GreaterEqual") &&
WinterThreshold(parameters,result,"countOrangeZone","countOrangeZone",QuestCatalog.Text(parameters,"countOrangeZoneComparator")??"LowerEqual");
}
/// <summary>
/// Lists quest NPCs in the avatar's zone within a straight-line radius of 1500 in world
/// coordinates.
/// </summary>
public object GetNearbyNpcs(string ticket) { lock(gate) { AccountRecord account=RequirePlayer(ticket);
var nearby=new List<object>();
const double radius=1500d;
foreach(OriginalQuestNpc npc in Quests.Npcs.Values) if(npc.Scene==account.Avatar.Zone) {
double x=npc.X-account.Avatar.X;double y=npc.Y-account.Avatar.Y;double z=npc.Z-account.Avatar.Z;
double distance=Math.Sqrt(x*x+y*y+z*z);
// Distance is reported divided by 100, and interaction needs 500 or less. An NPC offset by (300,
// 400, 0) is at 500, so it shows as 5 and can interact.
if(distance<=radius) nearby.Add(new { name=npc.Name,attributes=npc.Attributes,distance=distance/100d,canInteract=distance<=500d });
}
return new { scene=account.Avatar.Zone,npcs=nearby };
} }
/// <summary>
/// Handbook trainers and club traders open to this account pass directly. Any other NPC needs the
/// JobCode attribute "Shop".
/// </summary>
private OriginalQuestNpc RequireShopNpc(AccountRecord account,string npc) {
OriginalQuestNpc definition=RequireNearbyNpc(account,npc);
if(IsHandbookTrainer(definition) || IsClubTraderOpenTo(account,definition)) return definition;
string code;if(!definition.Attributes.TryGetValue("JobCode",out code) || code!="Shop") throw new ArgumentException("This NPC is not an original item vendor.");return definition;
}
/// <summary>
/// The transaction key joins action, code, npc and objective id, for example "quest:accept:C:N:0".
/// Every action first requires the NPC to be nearby.
/// </summary>
public object QuestCommand(string ticket,string action,string code,string npc,string operation,long objectiveId=0) { return InventoryTransaction(ticket,operation,"quest:"+action+":"+code+":"+npc+":"+objectiveId.ToString(CultureInfo.InvariantCulture),delegate(AccountRecord account) {
// before snapshots the owned goods, so the response can list only what this action handed over.
RequireNearbyNpc(account,npc);Dictionary<string,object> definition=Quests.Require(code);QuestProgress progress=ReadQuest(account,code);HashSet<long> before=OwnedGoodIds(account);
// Accept needs a public quest, this NPC as a starting point, and availability. Existing progress
// is replaced only after status 4 on a repeatable quest, and its completion count carries over.
// Abandon resets a previously completed quest to status 4 but deletes a never-completed one.
// Confirm collects the current step's unfinished ManualValidation objectives.
if(action=="accept"){if(!PublicQuest(definition) || !QuestNpcPoint(definition,"starting",npc) || !QuestAvailable(account,definition))throw new ArgumentException("This quest is unavailable from this NPC's public quest list.");if(progress!=null && (progress.Status!=4 || !QuestCatalog.Flag(definition,"repeatable")))throw new ArgumentException("This quest is already accepted or completed.");progress=new QuestProgress {Code=code,AcceptedUtc=DateTime.UtcNow.ToString("o"),Completions=progress==null?0:progress.Completions};if(account.Quests==null)account.Quests=new PlayerQuests();account.Quests.Entries[code]=progress;HandOverAtAccept(account,code);AdvanceQuest(account,definition,progress);}
else if(action=="abandon"){if(progress==null || progress.Status!=2)throw new ArgumentException("Only an active quest can be abandoned.");if(!QuestNpcPoint(definition,"starting",npc))throw new ArgumentException("Return to the NPC who offered this quest.");if(progress.Completions>0){progress.Status=4;progress.Objectives.Clear();progress.Step=0;}else account.Quests.Entries.Remove(code);}
else if(action=="confirm"){if(progress==null || progress.Status!=2 || !QuestNpcPoint(definition,"starting",npc))throw new ArgumentException("This NPC has no active confirmation for this quest.");var steps=new List<Dictionary<string,object>>(QuestCatalog.Rows(QuestCatalog.Field(definition,"steps")));if(progress.Step>=steps.Count)throw new ArgumentException("This quest has no current confirmation.");List<Dictionary<string,object>> manual=new List<Dictionary<string,object>>();foreach(Dictionary<string,object> objective in QuestCatalog.Rows(QuestCatalog.Field(steps[progress.Step],"objectives"))){Dictionary<string,object> validation=QuestCatalog.Map(QuestCatalog.Field(objective,"validation"));if(QuestCatalog.Text(validation,"type")=="ManualValidation" && !progress.Objectives.Contains(QuestCatalog.Number(objective,"id",0))) manual.Add(objective);}
// An objective id of 0 selects the only unfinished confirmation when there is exactly one. With
// ids 3 and 5 both open, 0 matches neither and the next check throws.
if(objectiveId==0 && manual.Count==1)objectiveId=QuestCatalog.Number(manual[0],"id",0);Dictionary<string,object> selected=null;foreach(Dictionary<string,object> option in manual) if(QuestCatalog.Number(option,"id",0)==objectiveId){selected=option;break;}
if(selected==null)throw new ArgumentException("Select one unfinished confirmation objective from the current quest step.");progress.Objectives.Add(objectiveId);AdvanceQuest(account,definition,progress);}
else if(action=="talk"){if(progress==null || progress.Status!=2)throw new ArgumentException("Accept this quest first.");QuestConversation(account,definition,progress,npc);QuestConversationRecord talk=progress.LastConversation;ApplyQuestEvent(account,new QuestEvent {EventId=operation,Kind="NpcConversation",AvatarId=account.Avatar.Id,ContextId=account.Avatar.Zone,QuestCode=code,Npc=npc,State=talk.State,ObjectiveId=talk.ObjectiveId});}
else if(action=="claim"){if(progress==null || progress.Status!=3 || !QuestNpcPoint(definition,"ending",npc))throw new ArgumentException("Finish all objectives and return to the quest's ending NPC for "+code+" ("+npc+").");foreach(Dictionary<string,object> step in QuestCatalog.Rows(QuestCatalog.Field(definition,"steps")))foreach(Dictionary<string,object> objective in QuestCatalog.Rows(QuestCatalog.Field(step,"objectives"))){Dictionary<string,object> validation=QuestCatalog.Map(QuestCatalog.Field(objective,"validation"));if(QuestCatalog.Flag(objective,"reversible") && PersistentObjective(validation) && !ObjectiveSatisfied(account,validation,null,null))throw new ArgumentException("A reversible objective is no longer satisfied. Restore its required items or character state first.");}
// Claim reaches this point only after every reversible persistent objective is checked again
// against the account's current state. The reward is granted before the status moves to 4 and the
// completion count rises.
AwardQuest(account,definition);progress.Status=4;progress.ClaimedUtc=DateTime.UtcNow.ToString("o");progress.Completions++;}
else if(action=="exchange"){if(Array.IndexOf(DuckRewardCodes,code)<0 || !IsDuckRewardNpc(npc))throw new ArgumentException("Duck Nest rewards are available only from the recovered Duck quest givers.");long cost=DuckVoucherCost(definition);OriginalItem voucher=Items.GetByCode("MIS_Duck_Voucher_01");if(CountItem(account,voucher.id)<cost)throw new ArgumentException("You do not have enough Duck Vouchers for this reward.");if(progress!=null && progress.Status!=4)throw new ArgumentException("This reward exchange is already in progress.");if(!QuestCatalog.Flag(definition,"repeatable") && (progress!=null || (code=="Ducks_Nest_Achievement" && account.OwnedTitles!=null && account.OwnedTitles.Contains("Competitive_Duck"))))throw new ArgumentException("This Duck Nest reward can only be collected once.");AwardQuest(account,definition);if(account.Quests==null)account.Quests=new PlayerQuests();if(progress==null)progress=new QuestProgress {Code=code,AcceptedUtc=DateTime.UtcNow.ToString("o")};progress.Status=4;progress.CompletedUtc=DateTime.UtcNow.ToString("o");progress.ClaimedUtc=progress.CompletedUtc;progress.Completions++;account.Quests.Entries[code]=progress;}
else throw new ArgumentException("Unknown quest action.");
// The response returns the goods gained since the snapshot, the re-read quest progress, the
// inventory and the title state, with kind "exchange" only for reward exchanges.
return new {kind=(action=="exchange")?"exchange":"action",action=action,received=GoodsReceivedSince(account,before),quest=ReadQuest(account,code),inventory=InventoryView(account),ownedTitles=account.OwnedTitles.ToArray(),titleCode=account.Avatar.TitleCode,titleText=Quests.TitleTextFor(account.Avatar.TitleCode),provenance="original-client-quest-definitions"};}); }
/// <summary>
/// A null name never matches, and a null pattern matches every name. Comma-separated alternatives
/// match exactly unless they start with '%', which matches a name ending in the rest when that rest
/// is only letters, digits or underscores. So "%Guard,Mayor" matches "CityGuard" and "Mayor". The
/// regex check has a 50 ms timeout.
/// </summary>
internal static bool LuaNpcPattern(string pattern,string name) { if(name==null)return false; if(pattern==null)return true; foreach(string alternative in pattern.Split(',')){ if(alternative.Length==0)continue; if(alternative[0]!='%'){ if(alternative==name)return true; continue; } string suffix=alternative.Substring(1); if(Regex.IsMatch(suffix,@"\A[A-Za-z0-9_]+\z",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(50)) && name.EndsWith(suffix,StringComparison.Ordinal))return true; } return false; }
/// <summary>
/// A quest counts as public when its visible flag is set or its codeName is one of the five listed
/// values.
/// </summary>
private static bool PublicQuest(Dictionary<string,object> definition) { string codeName=QuestCatalog.Text(definition,"codeName"); return QuestCatalog.Flag(definition,"visible") || codeName=="WP_CHOOSE_TENNIS" || codeName=="WP_CHOOSE_BASKET" || codeName=="WP_CHOOSE_FOOT" || codeName=="WP_CHOOSE_SKI" || codeName=="WP_CHOOSE_BOBSLEIGH"; }
} }
