/*
 * Catalogues the game's scene paths and answers three questions about any of them: is it a cabin,
 * is it outdoors, and which outdoor scene does it belong to. The two static arrays, All and
 * Cabins, are the only state. They are built once when the type initializes and are only read
 * afterwards. Find is the single lookup, searching All first and then Cabins, and IsOutdoor and
 * OutdoorFor both go through it. Matching is by exact string equality on the scene path. A scene
 * that isn't found counts as not a cabin and not outdoors, and belongs to the Outdoor constant.
 * SportMode is a separate mutable record, filled partly by its constructor and partly by later
 * field assignment.
 */
using System.IO.Compression;
using System.Net.Security;
using System.Reflection;
using System.Web.Script.Serialization;

namespace MideNix {
    /// <summary>
    /// The path constants are compile-time consts, so code in other assemblies that uses them keeps
    /// the old value until it is rebuilt. Changing a path here therefore means rebuilding every
    /// caller.
    /// </summary>
    public static class CityLocations
    {
        /// <summary>
        /// The fallback outdoor scene. Its own row lists it as its own outdoor scene, every Arabia
        /// interior and every cabin points to it, and OutdoorFor returns it for any scene that Find
        /// cannot match.
        /// </summary>
        public const string Outdoor = "Decor/Arabia1/Decor_Ara1F_Out_A";
        /// <summary>
        /// Each town has a main outdoor scene like this one. The town's interiors listed before its
        /// sector block point back to it rather than to a sector.
        /// </summary>
        public const string FranceOutdoor = "Decor/France2/Decor_Fra2F_Out_A";
        public const string EnglandOutdoor = "Decor/England2/Decor_Eng2F_Out_A";
        /// <summary>
        /// Each sector constant appears twice in its own row, as the scene and as its own outdoor
        /// scene. It appears again as the outdoor scene of the interiors that open onto that
        /// sector, so the sector is where OutdoorFor sends those interiors.
        /// </summary>
        public const string FranceSectorA = "Decor/France2/Decor_Fra2A_Out_A";
        public const string FranceSectorB = "Decor/France2/Decor_Fra2B_Out_A";
        public const string FranceSectorC = "Decor/France2/Decor_Fra2C_Out_A";
        public const string FranceSectorD = "Decor/France2/Decor_Fra2D_Out_A";
        public const string FranceSectorE = "Decor/France2/Decor_Fra2E_Out_A";
        public const string FranceSectorH = "Decor/France2/Decor_Fra2H_Out_A";
        public const string FranceSectorI = "Decor/France2/Decor_Fra2I_Out_A";
        public const string FranceSectorJ = "Decor/France2/Decor_Fra2J_Out_A";
        public const string FranceSectorK = "Decor/France2/Decor_Fra2K_Out_A";
        /// <summary>
        /// England sectors follow the same pattern as the France ones, but each has its own entry
        /// point. Of the England sectors, only Z uses Stp_Spawn_1.
        /// </summary>
        public const string EnglandSectorA = "Decor/England2/Decor_Eng2A_Out_A";
        public const string EnglandSectorC = "Decor/England2/Decor_Eng2C_Out_A";
        public const string EnglandSectorE = "Decor/England2/Decor_Eng2E_Out_A";
        public const string EnglandSectorH = "Decor/England2/Decor_Eng2H_Out_A";
        public const string EnglandSectorI = "Decor/England2/Decor_Eng2I_Out_A";
        public const string EnglandSectorJ = "Decor/England2/Decor_Eng2J_Out_A";
        public const string EnglandSectorZ = "Decor/England2/Decor_Eng2Z_Out_A";
        /// <summary>
        /// Going by the rows, each one gives the scene path, a display label, an entry point, the
        /// town, the outdoor scene it belongs to and whether it is outdoors itself. Outdoor rows
        /// name themselves and pass true, while interiors pass false and name their parent. For
        /// example, Decor_Fra2_In_ClubHouseJH maps to FranceSectorH, but Decor_Fra2_In_PostOffice
        /// maps to FranceOutdoor. Rooms reached from another room use that room's entry point, as
        /// Player_B and Player_C use Stp_From_ClubHousePlayer_A. Row order matters only if a path
        /// repeats, because Find returns the first match.
        /// </summary>
        public static readonly CityLocation[] All = new CityLocation[] {
            new CityLocation(Outdoor, "Arabia outdoors", "Stp_Airport", "Arabia", Outdoor, true),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_AirFranceAgency", "Arabia · Air France agency", "Stp_From_Ara1", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_AirFranceEmbarkation", "Arabia · Airport departure hall", "Stp_From_Ara1", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_AuctionHouse", "Arabia · Auction house", "Stp_From_Ara1", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_ClubHouseEuroLeague", "Arabia · EuroLeague clubhouse", "Stp_From_Ara1", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_ClubHouseFcBarca", "Arabia · FC Barcelona clubhouse", "Stp_From_Ara1", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_ClubHouseFIBT", "Arabia · FIBT clubhouse", "Stp_From_Ara1", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_ClubHouseJH", "Arabia · Justine Henin clubhouse", "Stp_From_Ara1", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_ClubHouseJHVIP", "Arabia · Justine Henin VIP room", "Stp_From_ClubHouseJH", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_ClubHousePlayer_A", "Arabia · Player clubhouse lobby", "Stp_From_Ara1", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_ClubHousePlayer_B", "Arabia · Player clubhouse side room", "Stp_From_ClubHousePlayer_A", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_ClubHousePlayer_C", "Arabia · Player clubhouse training room", "Stp_From_ClubHousePlayer_A", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_ClubHouse_AjaxAmsterdam_A", "Arabia · Ajax Amsterdam clubhouse", "Stp_From_Ara1", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_ClubHouse_AsRoma_A", "Arabia · AS Roma clubhouse", "Stp_From_Ara1", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_ClubHouse_AsRoma_VIP_A", "Arabia · AS Roma VIP room", "Stp_From_ClubHouseASRoma", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_ClubHouse_AtleticoMadrid_A", "Arabia · Atletico Madrid clubhouse", "Stp_From_Ara1", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_ClubHouse_Generic_A", "Arabia · Clubhouse", "Stp_From_Ara1", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_ClubHouse_Generic_VIP_A", "Arabia · Clubhouse VIP room", "Stp_From_ClubHouse_Generic", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_ElviviaStore", "Arabia · Elvivia shop", "Stp_From_Ara1", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_FcBarcaVIPRoom", "Arabia · FC Barcelona VIP room", "Stp_From_ClubHouseFcBarca", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_MedicalCenter", "Arabia · Medical center", "Stp_From_Ara1", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_PostOffice", "Arabia · Post office", "Stp_From_Ara1", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_ShootingRoom", "Arabia · Shooting room", "Stp_From_Ara1", "Arabia", Outdoor, false),
            new CityLocation("Decor/Arabia1/Decor_Ara1_In_StrengthRoom", "Arabia · Training center", "Stp_From_Ara1", "Arabia", Outdoor, false),
            // France (Fra2) interiors
            new CityLocation(FranceOutdoor, "France outdoors", "Stp_Airport", "France", FranceOutdoor, true),
            new CityLocation("Decor/France2/Decor_Fra2_In_ElviviaStore", "France · Elvivia store", "Stp_From_France2", "France", FranceOutdoor, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_PostOffice", "France · Post office", "Stp_From_France2", "France", FranceOutdoor, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_ShootingRoom", "France · Shooting room", "Stp_From_France2", "France", FranceOutdoor, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_MedicalCenter", "France · Medical center", "Stp_From_France2", "France", FranceOutdoor, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_StrengthRoom", "France · Training center", "Stp_From_France2", "France", FranceOutdoor, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_AirFranceEmbarkation", "France · Airport departure hall", "Stp_From_France2", "France", FranceOutdoor, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_AirFranceAgency", "France · Air France agency", "Stp_From_France2", "France", FranceOutdoor, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_AuctionHouse", "France · Auction house", "Stp_From_France2", "France", FranceOutdoor, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_ClubHousePlayer_A", "France · Player clubhouse", "Stp_From_France2", "France", FranceOutdoor, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_ClubHousePlayer_B", "France · Player clubhouse side room", "Stp_From_ClubHousePlayer_A", "France", FranceOutdoor, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_ClubHousePlayer_C", "France · Player clubhouse training room", "Stp_From_ClubHousePlayer_A", "France", FranceOutdoor, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_ClubhouseLequipe", "France · L’Équipe clubhouse", "Stp_From_France2", "France", FranceOutdoor, false),
            // France outdoor sectors, each its own outdoor scene
            new CityLocation(FranceSectorA, "France outdoor sector A", "Stp_From_ClubHouse_FIBT", "France", FranceSectorA, true),
            new CityLocation(FranceSectorB, "France outdoor sector B", "Stp_Spawn_1", "France", FranceSectorB, true),
            new CityLocation(FranceSectorC, "France outdoor sector C", "Stp_From_ClubHouseFcBarca", "France", FranceSectorC, true),
            new CityLocation(FranceSectorD, "France outdoor sector D", "Stp_Spawn_1", "France", FranceSectorD, true),
            new CityLocation(FranceSectorE, "France outdoor sector E", "Stp_Spawn_1", "France", FranceSectorE, true),
            new CityLocation(FranceSectorH, "France outdoor sector H", "Stp_Spawn_1", "France", FranceSectorH, true),
            new CityLocation(FranceSectorI, "France outdoor sector I", "Stp_Spawn_1", "France", FranceSectorI, true),
            new CityLocation(FranceSectorJ, "France outdoor sector J", "Stp_Spawn_1", "France", FranceSectorJ, true),
            new CityLocation(FranceSectorK, "France outdoor sector K", "Stp_Spawn_1", "France", FranceSectorK, true),
            new CityLocation("Decor/France2/Decor_Fra2_In_ClubHouseFIBT", "France · FIBT clubhouse", "Stp_From_France2", "France", FranceSectorA, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_ClubHouseFcBarca", "France · FC Barcelona clubhouse", "Stp_From_France2", "France", FranceSectorC, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_FcBarcaVIPRoom", "France · FC Barcelona VIP room", "Stp_From_ClubHouseFcBarca", "France", FranceSectorC, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_ClubHouse_AsRoma_A", "France · AS Roma clubhouse", "Stp_From_France2", "France", FranceSectorC, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_ClubHouse_AsRoma_VIP_A", "France · AS Roma VIP room", "Stp_From_ClubHouseAsRoma", "France", FranceSectorC, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_ClubHouse_Rennes_A", "France · Rennes clubhouse", "Stp_From_France2", "France", FranceSectorC, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_ClubHouse_AtleticoMadrid_A", "France · Atletico Madrid clubhouse", "Stp_From_France2", "France", FranceSectorC, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_ClubHouse_Bordeaux_A", "France · Bordeaux clubhouse", "Stp_From_Fra2", "France", FranceSectorC, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_ClubHouse_AjaxAmsterdam_A", "France · Ajax clubhouse", "Stp_From_Fra2", "France", FranceSectorC, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_ClubHouseJH", "France · Justine Henin clubhouse", "Stp_From_France2", "France", FranceSectorH, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_ClubHouseJHVIP", "France · Justine Henin VIP room", "Stp_From_ClubHouseJH", "France", FranceSectorH, false),
            new CityLocation("Decor/France2/Decor_Fra2_In_ClubHouseEuroLeague", "France · EuroLeague clubhouse", "Stp_From_France2", "France", FranceSectorJ, false),
            // England (Eng2) interiors
            new CityLocation(EnglandOutdoor, "England outdoors", "Stp_Airport", "England", EnglandOutdoor, true),
            new CityLocation("Decor/England2/Decor_Eng2_In_PostOffice", "England · Post office", "Stp_From_Eng2", "England", EnglandOutdoor, false),
            new CityLocation("Decor/England2/Decor_Eng2_In_ShootingRoom", "England · Shooting room", "Stp_From_Eng2", "England", EnglandOutdoor, false),
            new CityLocation("Decor/England2/Decor_Eng2_In_StrengthRoom", "England · Training center", "Stp_From_Eng2", "England", EnglandOutdoor, false),
            new CityLocation("Decor/England2/Decor_Eng2_In_AirFranceAgency", "England · Air France agency", "Stp_From_Eng2", "England", EnglandOutdoor, false),
            new CityLocation("Decor/England2/Decor_Eng2_In_AuctionHouse", "England · Auction house", "Stp_From_Eng2", "England", EnglandOutdoor, false),
            new CityLocation("Decor/England2/Decor_Eng2_In_AirFranceEmbarkation", "England · Airport departure hall", "Stp_From_Eng2", "England", EnglandOutdoor, false),
            new CityLocation("Decor/England2/Decor_Eng2_In_ElviviaStore", "England · Elvivia store", "Stp_From_Eng2", "England", EnglandOutdoor, false),
            new CityLocation("Decor/England2/Decor_Eng2_In_ClubHousePlayer_A", "England · Player clubhouse", "Stp_From_Eng2", "England", EnglandOutdoor, false),
            new CityLocation("Decor/England2/Decor_Eng2_In_ClubHousePlayer_B", "England · Player clubhouse side room", "Stp_From_ClubHousePlayer_A", "England", EnglandOutdoor, false),
            new CityLocation("Decor/England2/Decor_Eng2_In_ClubHousePlayer_C", "England · Player clubhouse training room", "Stp_From_ClubHousePlayer_A", "England", EnglandOutdoor, false),
            // England outdoor sectors, each its own outdoor scene
            new CityLocation(EnglandSectorA, "England outdoor sector A", "Stp_From_ClubHouseFIBT", "England", EnglandSectorA, true),
            new CityLocation(EnglandSectorC, "England outdoor sector C", "Stp_From_ClubHouseFcBarca", "England", EnglandSectorC, true),
            new CityLocation(EnglandSectorE, "England outdoor sector E", "Stp_From_MedicalCenter", "England", EnglandSectorE, true),
            new CityLocation(EnglandSectorH, "England outdoor sector H", "Stp_From_ClubHouseJH", "England", EnglandSectorH, true),
            new CityLocation(EnglandSectorI, "England outdoor sector I", "Stp_From_Eng2IIn_CasualStoreB", "England", EnglandSectorI, true),
            new CityLocation(EnglandSectorJ, "England outdoor sector J", "Stp_From_ClubHouse_EuroLeague", "England", EnglandSectorJ, true),
            new CityLocation(EnglandSectorZ, "England outdoor sector Z", "Stp_Spawn_1", "England", EnglandSectorZ, true),
            new CityLocation("Decor/England2/Decor_Eng2_In_ClubHouseFIBT", "England · FIBT clubhouse", "Stp_From_Eng2", "England", EnglandSectorA, false),
            new CityLocation("Decor/England2/Decor_Eng2_In_ClubHouseFcBarca", "England · FC Barcelona clubhouse", "Stp_From_Eng2", "England", EnglandSectorC, false),
            new CityLocation("Decor/England2/Decor_Eng2_In_FcBarcaVIPRoom", "England · FC Barcelona VIP room", "Stp_From_ClubHouseFcBarca", "England", EnglandSectorC, false),
            new CityLocation("Decor/England2/Decor_Eng2_In_ClubHouse_AsRoma_A", "England · AS Roma clubhouse", "Stp_From_Eng2", "England", EnglandSectorC, false),
            new CityLocation("Decor/England2/Decor_Eng2_In_ClubHouse_AsRoma_VIP_A", "England · AS Roma VIP room", "Stp_From_ClubHouse_AsRoma", "England", EnglandSectorC, false),
            new CityLocation("Decor/England2/Decor_Eng2_In_ClubHouse_AjaxAmsterdam_A", "England · Ajax Amsterdam clubhouse", "Stp_From_Eng2", "England", EnglandSectorC, false),
            new CityLocation("Decor/England2/Decor_Eng2_In_MedicalCenter", "England · Medical center", "Stp_From_Eng2", "England", EnglandSectorE, false),
            new CityLocation("Decor/England2/Decor_Eng2_In_ClubHouseJH", "England · Justine Henin clubhouse", "Stp_From_Eng2", "England", EnglandSectorH, false),
            new CityLocation("Decor/England2/Decor_Eng2_In_ClubHouseJHVIP", "England · Justine Henin VIP room", "Stp_From_ClubHouseJH", "England", EnglandSectorH, false),
            new CityLocation("Decor/England2/Decor_Eng2_In_ClubHouseEuroLeague", "England · EuroLeague clubhouse", "Stp_From_Eng2", "England", EnglandSectorJ, false)
        };
        /// <summary>
        /// Cabins are kept out of All so that IsCabin can tell them apart by which array they are
        /// in, though Find still reaches them after searching All. All three cabins pass Outdoor
        /// and false. As a result, OutdoorFor on a cabin gives the Arabia outdoor path and
        /// IsOutdoor gives false, whichever town the player left from.
        /// </summary>
        public static readonly CityLocation[] Cabins = new CityLocation[] {
            new CityLocation("Decor/Plane1/Decor_Pla1A_In_AFCabinFirstClass", "Air France · First cabin", "Stp_Spawn_1", "Plane", Outdoor, false),
            new CityLocation("Decor/Plane1/Decor_Pla1A_In_AFCabinSecondClass", "Air France · Business cabin", "Stp_Spawn_1", "Plane", Outdoor, false),
            new CityLocation("Decor/Plane1/Decor_Pla1A_In_AFCabinThirdClass", "Air France · Tempo cabin", "Stp_Spawn_1", "Plane", Outdoor, false)
        };
        /// <summary>
        /// Scans only Cabins and uses the ordinal, case-sensitive string ==. A cabin path that
        /// differs in case or has an extra slash returns false, and so does any scene that exists
        /// only in All.
        /// </summary>
        public static bool IsCabin(string scene) { foreach (CityLocation l in Cabins) if (l.Scene == scene) return true; return false; }
        /// <summary>
        /// A linear scan that returns the first row whose Scene equals the argument, checking All
        /// before Cabins, or null if neither array holds it. IsOutdoor and OutdoorFor each call it
        /// once and rely on that null to choose their fallback. With under a hundred rows, a miss
        /// walks every entry before returning.
        /// </summary>
        public static CityLocation Find(string scene) { foreach (CityLocation l in All) if (l.Scene == scene) return l; foreach (CityLocation l in Cabins) if (l.Scene == scene) return l; return null; }
        /// <summary>
        /// True only for rows flagged outdoor, which are a town's main outdoor scene or one of its
        /// sectors. Unknown scenes give false because Find returns null, and cabins give false
        /// because their rows pass false.
        /// </summary>
        public static bool IsOutdoor(string scene) { CityLocation l = Find(scene); return l != null && l.IsOutdoor; }
        /// <summary>
        /// An outdoor row returns its own path and an interior returns its parent. For example,
        /// Decor_Eng2_In_MedicalCenter gives EnglandSectorE, while Decor_Eng2_In_PostOffice gives
        /// EnglandOutdoor. Any scene Find cannot match gives Outdoor, so callers get a usable scene
        /// path and not null, even for paths they made up.
        /// </summary>
        public static string OutdoorFor(string scene) { CityLocation l = Find(scene); return l == null ? Outdoor : l.OutdoorScene; }
    }

    /// <summary>
    /// A plain mutable record for one sport mode. It has no behaviour, and nothing here checks its
    /// values, so callers must keep the fields consistent themselves.
    /// </summary>
    public sealed class SportMode {
        /// <summary>
        /// The constructor sets only Id, Name, Module, Entry, Unit and Mission. Track, GameType and
        /// Tutorial stay null until code assigns them directly after construction.
        /// </summary>
        public string Id, Name, Module, Entry, Unit, Mission, Track, GameType, Tutorial;
        /// <summary>
        /// The constructor never sets Crew, so it stays 0 until assigned.
        /// </summary>
        public int Crew;
        /// <summary>
        /// Comes from the optional constructor parameter, so it is false unless the caller passes
        /// true.
        /// </summary>
        public bool Accepted;
        /// <summary>
        /// Leaving out the trailing optional parameters gives Unit null, Accepted false and Mission null.
        /// The five leading parameters are all strings, so the compiler cannot catch a caller that
        /// passes two of them in swapped order. Calls must keep this order or use named arguments.
        /// </summary>
        public SportMode(string id, string name, string module, string entry, string unit = null, bool accepted = false, string mission = null) { Id = id; Name = name; Module = module; Entry = entry; Unit = unit; Accepted = accepted; Mission = mission; }
    }
}
