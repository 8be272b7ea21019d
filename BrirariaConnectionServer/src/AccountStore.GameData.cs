/*
 * Holds the fixed game data used across the account store: bag groupings, track display names,
 * quest counter mappings, item code patterns, club colours and activity lists. It also defines the
 * small private state classes for race rooms, portal games and searches, notifications and player
 * exchanges. For exchanges, SweepExchanges ends trades whose players are no longer together or
 * have sat idle, and queues cancel or timeout events for both sides. ExchangeSnapshot runs that
 * sweep first, prunes inboxes of ended sessions, and renders the caller's queued events as a table
 * fragment to append to a reply. ConfigureTimeTrial hands time trial rules to the Ski sport.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace MideNix
{
    public sealed partial class AccountStore
    {
        /// <summary>
        /// Orders classifieds by ascending Silver and breaks ties by Id, so the order is fixed even
        /// though List.Sort is unstable; e.g. (Silver 50, Id 9) sorts before (Silver 50, Id 12),
        /// and both sort before (Silver 60, Id 1).
        /// </summary>
        private static int CompareClassifieds(Classified a, Classified b)
        {
            int c = a.Silver.CompareTo(b.Silver);
            if (c == 0)
            {
                return a.Id.CompareTo(b.Id);
            }
            return c;
        }

        /// <summary>
        /// Maps a bag view name to the item categories it shows; Buff gathers six categories while
        /// the other views show one or four, and keys match case-sensitively because the comparer
        /// is ordinal.
        /// </summary>
        private static readonly Dictionary<string, string[]> bagViews = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "Nutrition", new[] { "HealthItem" } },
            {
                "Buff",
                new[]
                {
                    "BuffItem",
                    "BoostItem",
                    "ExperienceItem",
                    "BuffCertificate",
                    "GoodPack",
                    "BonusPack"
                }
            },
            { "QuestItem", new[] { "QuestItem" } },
            { "Ticket", new[] { "Cup_Token", "flying_blue_ticket", "Token", "LoudSpeaker_Token" } }
        };
        /// <summary>
        /// Temporary group invites stay valid for two minutes from when they are made.
        /// </summary>
        private static readonly TimeSpan TemporaryGroupInviteLifetime = TimeSpan.FromMinutes(2d);
        /// <summary>
        /// Identity comes first, followed by the six sports; City is not part of this list.
        /// </summary>
        private static readonly string[] progressionActivities = new string[]
        {
            "Identity",
            "Athletics",
            "Tennis",
            "Soccer",
            "Basket",
            "Ski",
            "Bobsleigh"
        };
        /// <summary>
        /// Each code here also starts one pair in athleticsEventNames, in the same order.
        /// </summary>
        private static readonly string[] athleticsRecordEvents = new string[] { "Race100m", "Hurdle110m", "LongJump", "TripleJump", "1500m" };
        /// <summary>
        /// Unlike progressionActivities this list includes City, leaves out Identity and uses its
        /// own order.
        /// </summary>
        private static readonly string[] overviewActivities = new string[] { "City", "Soccer", "Basket", "Tennis", "Ski", "Bobsleigh", "Athletics" };
        /// <summary>
        /// Each pair is an athletics event code followed by its display label, e.g. "Hurdle110m" to
        /// "110m hurdles".
        /// </summary>
        private static readonly string[][] athleticsEventNames = new string[][]
        {
            new[] { "Race100m", "100m" },
            new[] { "Hurdle110m", "110m hurdles" },
            new[] { "LongJump", "Long jump" },
            new[] { "TripleJump", "Triple jump" },
            new[] { "1500m", "Endurance" }
        };
        /// <summary>
        /// Maps an internal track code to the name shown to players; codes are matched
        /// case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, string> trackNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "EasyTrack01", "White Dream" },
            { "EasyTrack02", "Starry Night" },
            { "EasyTrack03", "Easy Ride" },
            { "EasyTrack04", "Snow Time" },
            { "IntermediateTrack01", "Snow Rush" },
            { "IntermediateTrack02", "Crystal Run" },
            { "IntermediateTrack02A", "Third Swiss Life Track" },
            { "ExpertTrack01", "Vertigo Frenzy" },
            { "TrackI", "Frost Odyssey" },
            { "TrackJ", "Purple Maze" },
            { "TrackKA", "Urban Chill" },
            { "TrackLA", "Val d'Isère" },
            { "TrackMR", "Bruno Kernen's favourite" },
            { "TrackPA", "Swiss Life track" },
            { "TrackPB", "Second Swiss Life Track" },
            { "StMoritz", "St-Moritz" },
            { "LaPlagne", "La Plagne" },
            { "LakePlacid", "Lake Placid" },
            { "Winterberg", "Winterberg" },
            { "Igls", "Igls" },
            { "Cortina", "Cortina" }
        };
        /// <summary>
        /// The six sports that have training, with neither Identity nor City.
        /// </summary>
        private static readonly string[] trainingSports = new string[] { "Athletics", "Tennis", "Soccer", "Basket", "Ski", "Bobsleigh" };
        /// <summary>
        /// Matches a whole buff code because it is anchored with \A and \z, which also rejects a
        /// trailing newline that $ would accept; "BUFF_SKI_XP_10_30" yields the groups SKI, XP, 10
        /// and 30.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex buffItemCode = new System.Text.RegularExpressions.Regex("\\ABUFF_(ALL|TNS|SKI|BSK|BOB|SCR|ATH)_(XP|SILVER|TECH)_([0-9]{1,3})_([0-9]{1,3})\\z");
        /// <summary>
        /// Sport-specific handbook codes end in exactly four digits; the GNR form is handled by
        /// generalHandbookCode.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex handbookCode = new System.Text.RegularExpressions.Regex("\\AMIS_XpItem_(TNS|SKI|BSK|BOB|SCR|ATH)_Fix_([0-9]{4})\\z");
        /// <summary>
        /// Used in parallel with buffActivities by index: index 0 is ALL, which has no activity,
        /// indices 1 to 5 are null in both arrays, and from index 6 on each sport code lines up
        /// with its activity, e.g. index 7 is SKI and Ski.
        /// </summary>
        private static readonly string[] buffSports = new string[] { "ALL", null, null, null, null, null, "TNS", "SKI", "BSK", "BOB", "SCR", "ATH" };
        private static readonly string[] buffActivities = new string[] { null, null, null, null, null, null, "Tennis", "Ski", "Basket", "Bobsleigh", "Soccer", "Athletics" };
        private static readonly string[] DuckRewardCodes = new string[]
        {
            "Ducks_Nest_Silvers",
            "Ducks_Nest_Suit",
            "Ducks_Nest_Achievement"
        };
        /// <summary>
        /// Used for ordinal membership tests; it holds the same seven names as brokerActivities but
        /// in no order.
        /// </summary>
        private static readonly HashSet<string> equipmentActivities = new HashSet<string>(new[] { "Identity", "Tennis", "Soccer", "Basket", "Athletics", "Ski", "Bobsleigh" }, StringComparer.Ordinal);
        /// <summary>
        /// Maps a soccer quest condition key to the stat counter it is checked against. The min and
        /// max prefixes set the bound, and both ballPossessionPercentage keys point at one counter
        /// so a quest can limit it from both sides.
        /// </summary>
        private static readonly Dictionary<string, string> soccerQuestCounters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "minNbTackles", "nbSuccessfulTackles" },
            { "minNbSteals", "nbSuccessfulSteals" },
            { "minNbPasses", "nbPasses" },
            { "minNbShotsAtGoal", "nbShots" },
            { "minNbGoals", "nbGoalsScored" },
            { "minRunDistanceInMeters", "runDistanceInMeters" },
            { "minBallPossessionTimeInSecs", "possessionTimeInSecs" },
            { "minNbPenaltyShootoutsScored", "nbPenaltyShootoutsScored" },
            { "minNbPenaltyKicksScored", "nbPenaltyKicksScored" },
            { "minNbCornersShot", "nbCornersShot" },
            { "minNbThrowsIn", "nbThrowsIn" },
            { "minNbFreeKicks", "nbFreeKicks" },
            { "maxNbFouls", "nbFouls" },
            { "maxNbRedCards", "nbRedCards" },
            { "minPreloadedPass", "nbPreloadedPass" },
            { "minBallPossessionPercentage", "ballPossessionPercentage" },
            { "maxBallPossessionPercentage", "ballPossessionPercentage" }
        };
        /// <summary>
        /// The basketball counterpart of soccerQuestCounters; maxNbFouls also appears there, and
        /// keeping a separate table per sport keeps each key's meaning tied to that sport.
        /// </summary>
        private static readonly Dictionary<string, string> basketQuestCounters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "minNbShoot", "nbShoot" },
            { "minNbSuccessfulShoot", "nbSuccessfulShoot" },
            { "minNbDunk", "nbDunk" },
            { "minNbSuccessfulDunk", "nbSuccessfulDunk" },
            { "minNbShoot2Points", "nbShoot2Points" },
            { "minNbSuccessfulShoot2Points", "nbSuccessfulShoot2Points" },
            { "minNbShoot3Points", "nbShoot3Points" },
            { "minNbSuccessfulShoot3Points", "nbSuccessfulShoot3Points" },
            { "minNbFreeThrow", "nbFreeThrow" },
            { "minNbSuccessfulFreeThrow", "nbSuccessfulFreeThrow" },
            { "maxNbFouls", "nbFouls" },
            { "maxNbFoulBackInZone", "nbFoulBackInZone" },
            { "maxNbFoulTraveling", "nbFoulTraveling" },
            { "maxNbFoulBallOut", "nbFoulBallOut" },
            { "minNbSteal", "nbSteal" },
            { "minNbPass", "nbPass" },
            { "minNbBash", "nbBash" },
            { "minNbSuccessfulBash", "nbSuccessfulBash" },
            { "minNbIntercept", "nbIntercept" },
            { "minRunDistanceInMeters", "runDistanceInMeters" },
            { "minBallPossessionTimeInSecs", "possessionTimeInSecs" }
        };
        private static readonly string[] flightClassNames = new string[] { "First", "Business", "Tempo" };
        /// <summary>
        /// The GNR handbook form, which handbookCode cannot match because its sport group leaves
        /// GNR out.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex generalHandbookCode = new System.Text.RegularExpressions.Regex("\\AMIS_XpItem_GNR_Fix_([0-9]{4})\\z");
        /// <summary>
        /// Anchored only at the start, so it reads the sport from any code with a MIS_XpItem_ or
        /// XP_ prefix; "XP_BOB_G_Pro" yields BOB in group 1.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex experienceItemSport = new System.Text.RegularExpressions.Regex("\\A(?:MIS_XpItem|XP)_(TNS|SKI|BSK|BOB|SCR|ATH|GNR)_");
        /// <summary>
        /// Matches a full cup pack code such as "XP_TNS_S_Elite": a sport, one letter out of G, S
        /// or B, and one of the four names also listed in packGrades.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex cupPackCode = new System.Text.RegularExpressions.Regex("\\AXP_(TNS|SKI|BSK|BOB|SCR|ATH)_[GSB]_(Amateur|Experienced|Pro|Elite)\\z");
        /// <summary>
        /// Accepts exactly two device codes, the ones ending in 01 and 02.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex deviceCode = new System.Text.RegularExpressions.Regex("\\AMIS_DeviceLequipe_0[12]\\z");
        private static readonly int[] clubGiftAmounts = new int[] { 100, 1000, 10000 };
        /// <summary>
        /// An assignable delegate rather than a direct call to DateTime.UtcNow, so code in the
        /// assembly can replace the clock; by default it returns the current UTC time.
        /// </summary>
        internal static Func<DateTime> BrokerClock = delegate { return DateTime.UtcNow; };
        private static readonly string[] brokerActivities = new[]
        {
            "Identity", "Soccer", "Basket", "Tennis", "Ski", "Bobsleigh", "Athletics"
        };
        /// <summary>
        /// Group 1 is an item key that must also be a key of noelPackItems, and group 2 is the
        /// digit 1 to 4 that follows a literal 0.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex noelPackCode =
            new System.Text.RegularExpressions.Regex(@"\APCK_EVE_NOEL_Gift_(skis|racquet|bobsleigh|studs|headath|handbsk|treasure)_0([1-4])\z");
        private static readonly string[] packGrades = new[] { "Amateur", "Experienced", "Pro", "Elite" };
        /// <summary>
        /// Maps a gift key from noelPackCode to an item code; each value ends in an underscore.
        /// </summary>
        private static readonly Dictionary<string, string> noelPackItems = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "skis", "U_SKI_Skis_AA_XMAS_01_" },
            { "racquet", "U_TNS_Racket_AB_XMAS_01_" },
            { "bobsleigh", "U_BOB_Bobsleigh_XMAS_01_" },
            { "studs", "U_SCR_Studs_AB_XMAS_01_" },
            { "headath", "U_ATH_Band_AA_XMAS_01_" },
            { "handbsk", "U_BSK_Wristband_AA_XMAS_01_" },
            { "treasure", "MIS_XMAS_TreasuryBond_01_" }
        };
        /// <summary>
        /// Built once when the class initializes; static initializers run in the order they are
        /// written, so the tables above this line are already set when BuildObjectDialogQuests runs
        /// and the ones below are not.
        /// </summary>
        private static readonly Dictionary<string, string> objectDialogQuests = BuildObjectDialogQuests();
        /// <summary>
        /// Has the same keys as objectiveHandoutQuests, which ties both handouts to quest
        /// VIP_DSM_01_03.
        /// </summary>
        private static readonly Dictionary<long, string> objectiveHandouts = new Dictionary<long, string>
        {
            { 7095L, "Food_Fruit_Apple_01" }, { 8369L, "BOOST_ALL_XP_DSM_1" }
        };
        private static readonly Dictionary<string, string> acceptHandouts = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "VIP_DSM_01_04", "BOOST_ALL_XP_DSM_2" }
        };
        private static readonly Dictionary<long, string> objectiveHandoutQuests = new Dictionary<long, string>
        {
            { 7095L, "VIP_DSM_01_03" }, { 8369L, "VIP_DSM_01_03" }
        };
        /// <summary>
        /// Parallel to clubColours by index, and both arrays hold twelve entries; index 2 is "Red",
        /// which pairs with "990000".
        /// </summary>
        private static readonly string[] clubColourNames = new string[]
        {
            "White", "Black", "Red", "Green", "Blue", "Yellow", "Orange", "Purple", "Sky blue", "Pink", "Grey", "Dark blue"
        };
        private static readonly string[] clubColours = new string[]
        {
            "999999", "000000", "990000", "009900", "000099", "999900", "995000", "500099", "009999", "995099", "505050", "000050"
        };
        private static readonly string[] accountOwnFields = new string[] { "Id", "Username", "Salt", "PasswordHash", "PasswordIterations", "Characters" };
        private static readonly string[] portalActivities = new string[] { "Athletics", "Basket", "Bobsleigh", "Ski", "Soccer", "Tennis" };
        /// <summary>
        /// One seat in a race room, found by session ticket; LastInputCounter and InputFingerprint
        /// are kept alongside the cached InputReply.
        /// </summary>
        private sealed class RaceMember
        {
            public string Ticket;
            public int AccountId, AvatarId;
            public int LastInputCounter;
            public string InputFingerprint;
            public RaceInputReply InputReply;
        }

        private sealed class RaceRoom
        {
            public string Id;
            public long Created;
            public MatchRelay Match;
            public List<RaceMember> Members = new List<RaceMember>();
            /// <summary>
            /// Returns the first member whose ticket is ordinally equal, or null when no member has
            /// it.
            /// </summary>
            public RaceMember Seat(string ticket)
            {
                return Members.Find(delegate(RaceMember value) { return value.Ticket == ticket; });
            }
        }

        public sealed class SocialAvatarView
        {
            public int avatarId;
            public string name;
            public bool online;
            public string place;
            public bool inSport;
        }

        private sealed class NativeLaunchGrant
        {
            public int AccountId;
            public string WebTicket;
            public DateTime ExpiresUtc;
        }

        private sealed class NotificationEvent
        {
            public long Seq;
            public string Kind;
            public int RequestId, Code, SenderId;
            public string SenderName;
        }

        private sealed class PendingAsk
        {
            public int Asker, Recipient, RequestId;
            public DateTime ExpiresUtc;
        }

        private sealed class PortalMember
        {
            public string Ticket;
            public int AccountId;
            public int AvatarId;
            public int Team, Position;
            public bool Ready, Spectator;
        }

        /// <summary>
        /// With its defaults a new game accepts levels 1 to 100 and at most 8 players in one team
        /// of one, and it starts as a Friendly match in the WaitingRoom state.
        /// </summary>
        private sealed class PortalGame
        {
            public int Id, Owner, FixedLevel;
            public int MinLevel = 1, MaxLevel = 100, MaxPlayers = 8, Teams = 1, PerTeam = 1;
            public string Activity, Name, Map, Password, MatchType = "Friendly";
            public string State = "WaitingRoom";
            public string RoomId;
            public object GameType, Options;
            public List<PortalMember> Members = new List<PortalMember>();
            public long Created;
            public long Launched;
            public long StartAt;
            public bool ServerOwned;
            /// <summary>
            /// Searches every member, spectators included, and returns null if the avatar has not
            /// joined.
            /// </summary>
            public PortalMember Find(int avatar)
            {
                return Members.Find(delegate(PortalMember value) { return value.AvatarId == avatar; });
            }

            /// <summary>
            /// Builds a new list on each read that leaves spectators out, so changing the result
            /// does not change Members.
            /// </summary>
            public List<PortalMember> Players
            {
                get { return Members.FindAll(delegate(PortalMember value) { return !value.Spectator; }); }
            }
        }

        /// <summary>
        /// First and Last stay at -1 until a range is set; Listed, Sent and Events hold what this
        /// seat has been shown and what it still has to collect.
        /// </summary>
        private sealed class PortalSeat
        {
            public string Ticket, Activity, ListType, WatchedSent, WatchedScore;
            public int AccountId, AvatarId, Watched;
            public bool Listing, OnlyWaiting;
            public long Sequence, LastSeen;
            public int First = -1, Last = -1;
            public HashSet<int> Listed = new HashSet<int>();
            public Dictionary<int, string> Sent = new Dictionary<int, string>();
            public List<Dictionary<string, object>> Events = new List<Dictionary<string, object>>();
        }

        private sealed class PortalPlace
        {
            public PortalMember Member;
            public int Tier, Position;
            public double Mark;
            public bool Left, Marked;
        }

        private sealed class PortalSearch
        {
            public int Leader, Low, High, Level, MaxPlayers, Teams, PerTeam;
            public string Activity, Kind, Map;
            public object GameType, Options;
            public List<int> Members = new List<int>();
            public long Started;
            public bool Group;
        }

        private sealed class PortalNotice
        {
            public int Avatar;
            public long Number, Expires;
            public Dictionary<string, object> Value;
        }

        /// <summary>
        /// One player's offer: silver, an acceptance flag, and item quantities keyed by item code
        /// with ordinal matching.
        /// </summary>
        private sealed class ExchangeSide
        {
            public int Avatar, Silver;
            public bool Accepted;
            public Dictionary<string, long> Items = new Dictionary<string, long>(StringComparer.Ordinal);
        }

        private sealed class PlayerExchange
        {
            public int Correlator;
            public bool Open;
            public DateTime LastStepUtc;
            public ExchangeSide Asker, Partner;
            /// <summary>
            /// Returns null for an avatar that is in neither side.
            /// </summary>
            public ExchangeSide Side(int avatar)
            {
                if (Asker.Avatar == avatar)
                {
                    return Asker;
                }

                return Partner.Avatar == avatar ? Partner : null;
            }

            /// <summary>
            /// Unlike Side, this returns Asker for any avatar that is not Asker, a stranger
            /// included, so its result means something only once Side has confirmed the avatar
            /// belongs.
            /// </summary>
            public ExchangeSide Other(int avatar)
            {
                return Asker.Avatar == avatar ? Partner : Asker;
            }
        }

        /// <summary>
        /// One flat shape serves every event kind; fields a kind does not use stay at zero or null
        /// and are still written out by ExchangeSnapshot.
        /// </summary>
        private sealed class ExchangeEvent
        {
            public long Seq, GoodId;
            public string Kind, Name;
            public int Correlator, AvatarId, Code, Quantity, TypeId, PosX, PosY;
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt does not skip the next entry, and each continue
        /// makes sure an exchange is removed and announced at most once. The limits count from
        /// LastStepUtc: 60 seconds when the exchange is not Open, and 300 seconds when it is.
        /// </summary>
        private void SweepExchanges()
        {
            DateTime now = ExchangeNow();
            for (int index = exchanges.Count - 1; index >= 0; index--)
            {
                PlayerExchange exchange = exchanges[index];
                int a = exchange.Asker.Avatar, b = exchange.Partner.Avatar;
                // Once the two players are no longer together, each side is sent a cancel that
                // names the other avatar.
                if (!ExchangeTogether(a, b))
                {
                    exchanges.RemoveAt(index);
                    PushExchange(a, new ExchangeEvent { Kind = "cancel", AvatarId = b });
                    PushExchange(b, new ExchangeEvent { Kind = "cancel", AvatarId = a });
                    continue;
                }

                // E.g. last step at 12:00:00 and now 12:01:00 gives 60 seconds, which removes the
                // exchange: the asker gets a timeout carrying the correlator, and the partner gets
                // a cancel naming the asker.
                if (!exchange.Open && (now - exchange.LastStepUtc).TotalSeconds >= ExchangeAskSeconds)
                {
                    exchanges.RemoveAt(index);
                    PushExchange(a, new ExchangeEvent { Kind = "timeout", Correlator = exchange.Correlator });
                    PushExchange(b, new ExchangeEvent { Kind = "cancel", AvatarId = a });
                    continue;
                }
                // An open exchange with no step for five minutes ends in a cancel for both
                // players.
                if (exchange.Open && (now - exchange.LastStepUtc).TotalSeconds >= ExchangeIdleSeconds)
                {
                    exchanges.RemoveAt(index);
                    PushExchange(a, new ExchangeEvent { Kind = "cancel", AvatarId = b });
                    PushExchange(b, new ExchangeEvent { Kind = "cancel", AvatarId = a });
                }
            }
        }

        private string ExchangeSnapshot(LocalSession session)
        {
            SweepExchanges();
            // Every inbox of a live session is keyed by that session's ticket, so more inboxes
            // than sessions proves some are stale; the keys are copied first because removing from
            // a Dictionary while enumerating it throws.
            if (exchangeInbox.Count > sessions.Count)
            {
                foreach (string ticket in new List<string>(exchangeInbox.Keys))
                {
                    if (!sessions.ContainsKey(ticket))
                    {
                        exchangeInbox.Remove(ticket);
                        exchangeSequence.Remove(ticket);
                    }
                }
            }

            List<ExchangeEvent> events;
            // Returns an empty string when nothing is queued, so the caller can append the result
            // either way; events are read here but not removed.
            if (!exchangeInbox.TryGetValue(session.Ticket, out events) || events.Count == 0)
            {
                return "";
            }

            // Starts with a comma so it appends straight onto an existing table; one event renders
            // as ,exchange={{seq=…,kind=…,…,posY=…}}.
            var text = new StringBuilder(",exchange={");
            for (int i = 0; i < events.Count; i++)
            {
                ExchangeEvent value = events[i];
                if (i > 0)
                {
                    text.Append(',');
                }

                // Every field is written for every event, with a null Name rendered as empty and
                // numbers in invariant culture so no locale separators appear.
                text.Append("{seq=").Append(value.Seq.ToString(CultureInfo.InvariantCulture))
                    .Append(",kind=").Append(LuaString(value.Kind))
                    .Append(",correlator=").Append(value.Correlator.ToString(CultureInfo.InvariantCulture))
                    .Append(",avatarId=").Append(value.AvatarId.ToString(CultureInfo.InvariantCulture))
                    .Append(",name=").Append(LuaString(value.Name ?? ""))
                    .Append(",code=").Append(value.Code.ToString(CultureInfo.InvariantCulture))
                    .Append(",quantity=").Append(value.Quantity.ToString(CultureInfo.InvariantCulture))
                    .Append(",id=").Append(value.GoodId.ToString(CultureInfo.InvariantCulture))
                    .Append(",typeId=").Append(value.TypeId.ToString(CultureInfo.InvariantCulture))
                    .Append(",posX=").Append(value.PosX.ToString(CultureInfo.InvariantCulture))
                    .Append(",posY=").Append(value.PosY.ToString(CultureInfo.InvariantCulture)).Append('}');
            }

            return text.Append('}').ToString();
        }

        /// <summary>
        /// Throws on null rules; if no "Ski" sport is registered nothing happens, and a registered
        /// Ski entry that is not a SkiSport makes the cast throw InvalidCastException.
        /// </summary>
        public void ConfigureTimeTrial(TimeTrialRules rules)
        {
            if (rules == null) throw new ArgumentNullException("rules");
            MatchSport sport;
            if (matchSports.TryGetValue("Ski", out sport)) ((SkiSport)sport).Rules = rules;
        }
    }
}
