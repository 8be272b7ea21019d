/*
 * The saved records of one account: the login fields, the active avatar with its appearance,
 * health, city position and flight, and the per-character state (inventory, results, bests,
 * progression, training, quests, talents, missions, buffs, social lists, titles, story mode).
 * Also the city position copied to and from an avatar, the pending local launch of a sport, and
 * the per-activity progression and reward records.
 */
using System;
using System.Collections.Generic;

namespace MideNix
{
    /// <summary>
    /// One account. Id, Username, Salt, PasswordHash, PasswordIterations and Characters belong to
    /// the account; every other field belongs to the active character and is swapped with a parked
    /// record in Characters when the player changes character.
    /// </summary>
    public sealed class AccountRecord
    {
        public int Id;
        public string Username;
        public string Salt;
        public string PasswordHash;
        public int PasswordIterations = 100000;
        public List<AccountRecord> Characters = new List<AccountRecord>();
        public AvatarRecord Avatar;
        public PlayerInventory Inventory;
        public List<SportResultRecord> Results = new List<SportResultRecord>();
        // Stays null until SportBests builds it from Results.
        public Dictionary<string, double> Bests;
        public List<RecordNotice> RecordNotices = new List<RecordNotice>();
        public int RecordNoticeCounter;
        public List<string> OwnedTitles = new List<string>();
        public PlayerProgression Progression;
        public PlayerTraining Training;
        public PlayerQuests Quests;
        public PlayerTalents Talents;
        public PlayerMissions Missions;
        public PlayerCompetition Competition;
        public PlayerAchievements Achievements;
        public StoryModeRecord Story;
        public RemoteOptionSet Options;
        public List<ActiveBuff> Buffs = new List<ActiveBuff>();
        public List<int> FriendAvatarIds = new List<int>();
        public List<int> BlockedAvatarIds = new List<int>();
    }

    /// <summary>
    /// The active character: appearance, nationality, health (timestamps as "o" strings), city
    /// position and any flight in progress.
    /// </summary>
    public sealed class AvatarRecord
    {
        public int Id;
        public string Name;
        public string Gender;
        public int Height;
        public double Build;
        public string Head;
        public string Hair;
        // Never assigned, but written into the client's Lua tables, so it must not be null.
        public string Faction = "";
        public string TitleCode;
        public string Nationality;
        public string NationalityChangedUtc;
        public bool NationalityHidden;
        public int[] Gear;
        public int CurrentHealth;
        public int MaxHealth;
        public string HealthState;
        public int HealthMalus;
        public string HealthUpdatedUtc;
        public string HealthRecoveryAfterUtc;
        // A new character, and a flight landing with nowhere known to return to, start here.
        public string Zone = CityLocations.Outdoor;
        public double X;
        public double Y;
        public double Z;
        public double AngleX;
        public double AngleY;
        public double AngleZ;
        public CityPosition OutdoorReturn;
        public FlightRecord Flight;
    }

    /// <summary>
    /// A city spot: coordinates and facing angles, without the zone.
    /// </summary>
    public sealed class CityPosition
    {
        public double X;
        public double Y;
        public double Z;
        public double AngleX;
        public double AngleY;
        public double AngleZ;

        // Copies the avatar's six position fields into a new position.
        public static CityPosition From(AvatarRecord avatar)
        {
            return new CityPosition
            {
                X = avatar.X, Y = avatar.Y, Z = avatar.Z,
                AngleX = avatar.AngleX, AngleY = avatar.AngleY, AngleZ = avatar.AngleZ
            };
        }
    }

    /// <summary>
    /// A flight in progress: the origin and destination scenes, the seat class (1 to 3) and
    /// whether the meal was eaten.
    /// </summary>
    public sealed class FlightRecord
    {
        public string From;
        public string To;
        public int Class;
        public bool Eaten;
    }

    /// <summary>
    /// A consumed buff item: Kind is "XP", "SILVER" or "TECH", ActivityId 0 counts for every
    /// activity, and ExpiresUtc is a round-trip ("o") timestamp.
    /// </summary>
    public sealed class ActiveBuff
    {
        public string ItemCode;
        public string Kind;
        public int ActivityId;
        public int Percent;
        public string ExpiresUtc;
    }

    /// <summary>
    /// A queued launch of a sport from the native city client, with the place to return to.
    /// </summary>
    public sealed class LocalLaunchIntent
    {
        public string IntentId;
        public string NativeTicket;
        public string CoordinatorTicket;
        public int AccountId;
        public string ModeId;
        public string ModeName;
        public string QuestCode;
        public bool Official;
        public string ReturnLocation;
        public CityPosition ReturnPosition;
        public CityPosition ReturnOutdoorPosition;
        public DateTime ExpiresUtc;
    }

    /// <summary>
    /// Training state. Gauges hold the values of the day in GaugeDayUtc ("yyyy-MM-dd"). Records
    /// stays null until EnsureTrainingRecords builds it from Results.
    /// </summary>
    public sealed class PlayerTraining
    {
        public int Version = 1;
        public Dictionary<string, double> Gauges = new Dictionary<string, double>(StringComparer.Ordinal);
        public string GaugeDayUtc;
        public long Completions;
        public List<TrainingResultRecord> Results = new List<TrainingResultRecord>();
        public Dictionary<string, double> Records;
    }

    public sealed class PlayerProgression
    {
        public int Version = 1;
        public Dictionary<string, ActivityProgress> Activities = new Dictionary<string, ActivityProgress>(StringComparer.Ordinal);
    }

    public sealed class ActivityProgress
    {
        public long Experience;
        public long Completions;
        public long Wins;
        public long Losses;
        public long Draws;
    }

    /// <summary>
    /// What one finished activity pays.
    /// </summary>
    public sealed class ActivityReward
    {
        public int Experience;
        public int Silver;
    }
}
