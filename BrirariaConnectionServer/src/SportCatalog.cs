/*
 * Holds the fixed list of playable sport modes and answers questions about it: lookups by id,
 * which modes are offline tutorials, and which result unit and mission a finished session may
 * report. The list is built once, when the class is first used, from hand-written entries plus
 * generated ski and bobsleigh track modes, and every other lookup searches it. Result checks go
 * through Require, so an unknown mode id throws instead of returning null. ResultUnit and
 * ResultMissionMatches test the module and Tutorial in the same order, with the bobsleigh and ski
 * tutorials checked first.
 */
using System;
using System.Collections.Generic;

namespace MideNix
{
    public static class SportCatalog
    {
        /// <summary>
        /// Filled lazily by OfflineTutorials from All and never changed afterwards.
        /// </summary>
        static SportMode[] offlineTutorials;

        /// <summary>
        /// Copies the given modes and appends the generated track modes after them, so Find still
        /// reaches the hand-written entries first. The result is 15 ski tracks times 3 game types,
        /// giving 45 modes, plus 6 bobsleigh tracks times 3 crew sizes, giving 18 modes.
        /// </summary>
        static SportMode[] WithWinterTracks(SportMode[] basic)
        {
            var modes = new List<SportMode>(basic);
            // Ids take the form "skiing-TrackKA-SuperG". These modes pass no mission code and set
            // no Tutorial, so ResultUnit gives them "ms".
            foreach (var track in new[] { "TrackKA", "EasyTrack01", "EasyTrack02", "EasyTrack03", "EasyTrack04",
                "IntermediateTrack01", "IntermediateTrack02", "IntermediateTrack02A", "ExpertTrack01",
                "TrackI", "TrackJ", "TrackLA", "TrackMR", "TrackPA", "TrackPB" })
            foreach (var gameType in new[] { "SuperG", "Downhill", "TimeTrial" })
                modes.Add(new SportMode("skiing-" + track + "-" + gameType, "Skiing: " + track + " (" + gameType + ")",
                    "Whisky", "StartLoading", "ms") { Track = track, GameType = gameType });
            // Ids take the form "bobsleigh-Igls-4", where the last part is the crew size 1, 2 or
            // 4.
            foreach (var track in new[] { "Winterberg", "StMoritz", "LaPlagne", "Igls", "Cortina", "LakePlacid" })
                foreach (var crew in new[] { 1, 2, 4 })
                    modes.Add(new SportMode("bobsleigh-" + track + "-" + crew,
                        "Bobsleigh: " + track + " (" + crew + " crew)",
                        "Jambabob", "StartOfflineGame", "ms") { Track = track, Crew = crew });
            return modes.ToArray();
        }

        /// <summary>
        /// The mission code is stored unchanged, so "TEN_01" gives id "tennis-TEN_01". Tennis
        /// tutorials set no Tutorial and count as offline tutorials only through their "Tutorial_"
        /// mission prefix.
        /// </summary>
        static SportMode TennisMission(string code, string name)
        {
            return new SportMode("tennis-" + code, "Tennis: " + name, "Cyclop",
                "StartOfflineMission", "mission", false, code);
        }

        /// <summary>
        /// Sets both Tutorial ("Race100m") and the mission "Tutorial_Race100m". The entry argument
        /// names the start point separately because it differs from the code, as with
        /// "Race100mLane0".
        /// </summary>
        static SportMode AthleticsTutorial(string code, string entry, string name)
        {
            return new SportMode("athletics-tutorial-" + code, name, "Lola", entry, "mission", false,
                "Tutorial_" + code) { Tutorial = code };
        }

        /// <summary>
        /// TutorialName knows none of the bobsleigh codes except "UseATrick", so "Pushing" is shown
        /// as "Bobsleigh tutorial: Pushing".
        /// </summary>
        static SportMode BobTutorial(string code)
        {
            return new SportMode("bobsleigh-tutorial-" + code,
                "Bobsleigh tutorial: " + TutorialName(code), "Jambabob", "StartTutorial",
                "mission", false, "Tutorial_" + code) { Tutorial = code };
        }

        /// <summary>
        /// "SpecialTutorial" gets its own fixed name; the other codes get a readable name, for
        /// example "SpecialMovements" becomes "Classic skiing tutorial: Deadening".
        /// </summary>
        static SportMode SkiTutorial(string code)
        {
            return new SportMode("skiing-tutorial-" + code,
                code == "SpecialTutorial" ? "Skiing story tutorial" : "Classic skiing tutorial: " + TutorialName(code),
                "Whisky", "StartTutorialMode", "mission", false, "Tutorial_" + code) { Tutorial = code };
        }

        /// <summary>
        /// An unknown code comes back unchanged, so display names never end up null.
        /// </summary>
        static string TutorialName(string code)
        {
            switch (code)
            {
                case "BasicControls": return "Basic controls";
                case "SpecialMovements": return "Deadening";
                case "CrossAGate": return "Crossing gates";
                case "BoostGauge": return "Boost gauge";
                case "UseATrick": return "Use a trick";
                default: return code;
            }
        }

        /// <summary>
        /// "SpecialTutorial" counts here, although ResultMissionMatches keeps it apart from the
        /// classic ski tutorials.
        /// </summary>
        public static bool IsSkiTutorial(string code)
        {
            return code == "BasicControls" || code == "SpecialMovements" || code == "CrossAGate"
                || code == "BoostGauge" || code == "UseATrick" || code == "SpecialTutorial";
        }

        /// <summary>
        /// "UseATrick" is in both this list and the ski list, so the same mission string passes
        /// both checks.
        /// </summary>
        public static bool IsBobTutorial(string code)
        {
            return code == "Pushing" || code == "Jumping" || code == "Piloting"
                || code == "Balance" || code == "UseATrick";
        }

        /// <summary>
        /// Any module other than "Rina" gets the "Basketball: " prefix. Ids join sport and code, as
        /// in "basketball-BSK_01".
        /// </summary>
        static SportMode TeamMission(string module, string sport, string code, string name)
        {
            return new SportMode(sport + "-" + code,
                (module == "Rina" ? "Football: " : "Basketball: ") + name,
                module, "StartGameMissionOffline", "mission", false, code);
        }

        /// <summary>
        /// Built by a static field initializer, so this whole list exists before any method of the
        /// class runs. All ids are distinct, since tutorials of different sports differ in their
        /// sport prefix.
        /// </summary>
        public static readonly SportMode[] All = WithWinterTracks(new[] {
            new SportMode("100m", "100 metres", "Lola", "Race100mLane0", "ms", true),
            new SportMode("hurdles", "110 metres hurdles", "Lola", "Hurdles110mLane0", "ms"),
            new SportMode("long-jump", "Long jump", "Lola", "LongJump", "cm"),
            new SportMode("triple-jump", "Triple jump", "Lola", "TripleJump", "cm"),
            new SportMode("endurance", "Endurance", "Lola", "EnduranceLane0", "ms"),
            new SportMode("athletics", "Athletics event menu", "Lola", "MainMenu"),
            AthleticsTutorial("Race100m", "Race100mLane0", "100 metres tutorial"),
            AthleticsTutorial("Hurdle110m", "Hurdles110mLane0", "Hurdles tutorial"),
            AthleticsTutorial("LongJump", "LongJump", "Long jump tutorial"),
            AthleticsTutorial("TripleJump", "TripleJump", "Triple jump tutorial"),
            new SportMode("tennis", "Tennis practice menu", "Cyclop", "MainMenu"),
            new SportMode("tennis-match", "Tennis vs CPU", "Cyclop", "StartOfflineMatch"),
            new SportMode("football", "Football practice menu", "Rina", "MainMenu"),
            new SportMode("football-match", "Football solo match", "Rina", "StartGameOffLine"),
            new SportMode("basketball", "Basketball practice menu", "Drunk", "MainMenu"),
            new SportMode("basketball-match", "Basketball solo match", "Drunk", "StartGameOffLine"),
            new SportMode("skiing", "Skiing and track selection", "Whisky", "MainMenu"),
            SkiTutorial("BasicControls"), SkiTutorial("SpecialMovements"), SkiTutorial("CrossAGate"),
            SkiTutorial("BoostGauge"), SkiTutorial("UseATrick"), SkiTutorial("SpecialTutorial"),
            new SportMode("bobsleigh", "Bobsleigh and track selection", "Jambabob", "MainMenu"),
            BobTutorial("Pushing"), BobTutorial("Jumping"), BobTutorial("Piloting"),
            BobTutorial("Balance"), BobTutorial("UseATrick"),
            TennisMission("Tutorial_Move", "Movement tutorial"),
            TennisMission("Tutorial_Stroke", "Stroke tutorial"),
            TennisMission("Tutorial_AllStrokes", "All strokes tutorial"),
            TennisMission("Tutorial_Trick", "Tricks tutorial"),
            TennisMission("Tutorial_Basics", "Basics tutorial"),
            TennisMission("TEN_01", "Mission 01"), TennisMission("TEN_02", "Mission 02"),
            TennisMission("TEN_03", "Mission 03"), TennisMission("TEN_11", "Mission 11"),
            TennisMission("TEN_12", "Mission 12"), TennisMission("TEN_13", "Mission 13"),
            TennisMission("TEN_21", "Mission 21"), TennisMission("TEN_22", "Mission 22"),
            TennisMission("TEN_23", "Mission 23"), TennisMission("TEN_41", "Mission 41"),
            TennisMission("TEN_61", "Mission 61"), TennisMission("TEN_62", "Mission 62"),
            TeamMission("Rina", "football", "Tutorial_Move", "Movement tutorial"),
            TeamMission("Rina", "football", "Tutorial_Pass", "Passing tutorial"),
            TeamMission("Rina", "football", "Tutorial_Shoot", "Shooting tutorial"),
            TeamMission("Rina", "football", "Tutorial_Interception", "Interception tutorial"),
            TeamMission("Rina", "football", "Tutorial_Steal", "Stealing tutorial"),
            TeamMission("Rina", "football", "Tutorial_Tackle", "Tackling tutorial"),
            TeamMission("Rina", "football", "Tutorial_Workshops", "Workshop tutorial"),
            TeamMission("Drunk", "basketball", "Tutorial_Move", "Movement tutorial"),
            TeamMission("Drunk", "basketball", "Tutorial_Pass", "Passing tutorial"),
            TeamMission("Drunk", "basketball", "Tutorial_Shoot", "Shooting tutorial"),
            TeamMission("Drunk", "basketball", "Tutorial_FreeThrow", "Free throw tutorial"),
            TeamMission("Drunk", "basketball", "Tutorial_Interception", "Interception tutorial"),
            TeamMission("Drunk", "basketball", "Tutorial_Steal", "Stealing tutorial"),
            TeamMission("Drunk", "basketball", "Tutorial_Bash", "Blocking tutorial"),
            TeamMission("Drunk", "basketball", "Tutorial_Layup", "Layup tutorial"),
            TeamMission("Drunk", "basketball", "Tutorial_JumpBall", "Jump ball tutorial"),
            TeamMission("Drunk", "basketball", "Tutorial_Trick", "Tricks tutorial"),
            TeamMission("Drunk", "basketball", "BSK_01", "Mission 01"), TeamMission("Drunk", "basketball", "BSK_02", "Mission 02"),
            TeamMission("Drunk", "basketball", "BSK_03", "Mission 03"), TeamMission("Drunk", "basketball", "BSK_04", "Mission 04"),
            TeamMission("Drunk", "basketball", "BSK_05", "Mission 05"), TeamMission("Drunk", "basketball", "BSK_06", "Mission 06"),
            TeamMission("Drunk", "basketball", "BSK_07", "Mission 07"), TeamMission("Drunk", "basketball", "BSK_08", "Mission 08")
        });

        /// <summary>
        /// A linear scan with ordinal, case-sensitive string equality; the first match wins, and an
        /// unknown id gives null.
        /// </summary>
        public static SportMode Find(string id)
        {
            foreach (var mode in All)
                if (mode.Id == id) return mode;
            return null;
        }

        /// <summary>
        /// Selects the tutorials once, in the order of All, and hands out a shallow copy each time.
        /// Callers cannot rearrange the cached array, but they get the same SportMode objects.
        /// </summary>
        public static SportMode[] OfflineTutorials
        {
            get
            {
                if (offlineTutorials == null)
                {
                    var tutorials = new List<SportMode>();
                    foreach (var mode in All)
                        if (IsOfflineTutorial(mode)) tutorials.Add(mode);
                    offlineTutorials = tutorials.ToArray();
                }
                return (SportMode[])offlineTutorials.Clone();
            }
        }

        /// <summary>
        /// Athletics, ski and bobsleigh tutorials count through Tutorial; tennis and team tutorials
        /// count through a "Tutorial_" mission. Missions such as "TEN_01" or "BSK_01" do not count,
        /// and null gives false.
        /// </summary>
        public static bool IsOfflineTutorial(SportMode mode)
        {
            return mode != null && (mode.Tutorial != null ||
                (mode.Mission != null && mode.Mission.StartsWith("Tutorial_", StringComparison.Ordinal)));
        }

        /// <summary>
        /// Throws for null and for any module outside the six listed, so it should only get modes
        /// that IsOfflineTutorial accepted.
        /// </summary>
        public static string TutorialSportName(SportMode mode)
        {
            if (mode == null) throw new ArgumentNullException("mode");
            switch (mode.Module)
            {
                case "Lola": return "Athletics";
                case "Cyclop": return "Tennis";
                case "Rina": return "Football";
                case "Drunk": return "Basketball";
                case "Whisky": return "Skiing";
                case "Jambabob": return "Bobsleigh";
                default: throw new ArgumentException("Unsupported offline tutorial sport.");
            }
        }

        /// <summary>
        /// The exception carries a player-facing message; all result checks reach the list through
        /// this method.
        /// </summary>
        public static SportMode Require(string id)
        {
            var mode = Find(id);
            if (mode == null) throw new ArgumentException("Choose an available sport.");
            return mode;
        }

        /// <summary>
        /// Takes sport names, which are not mode ids: "long-jump" gives null while "longjump" and
        /// "longJump" give "cm". Timed events give milliseconds, jumps give centimetres, and any
        /// other value gives null.
        /// </summary>
        public static string AthleticsUnit(string sport)
        {
            if (sport == "100m" || sport == "hurdle110m" || sport == "110m" || sport == "endurance") return "ms";
            if (sport == "longjump" || sport == "triplejump" ||
                sport == "longJump" || sport == "tripleJump") return "cm";
            return null;
        }

        /// Units accepted in a results report.
        public static string ResultUnit(string modeId, string sport)
        {
            var mode = Require(modeId);
            // These tutorials are checked before the general mission branch because they also
            // carry "Tutorial_" missions, and that branch lists no rule for "bobsleigh" or
            // "skiing" and would return null.
            if (mode.Module == "Jambabob" && mode.Tutorial != null)
                return sport == "bobsleigh" ? "mission" : null;
            if (mode.Module == "Whisky" && mode.Tutorial != null)
                return sport == "skiing" ? "mission" : null;
            // For an athletics tutorial, any sport with a tutorial code passes here. Whether it
            // fits the reported mission is decided in ResultMissionMatches.
            if (mode.Mission != null)
                return (mode.Module == "Lola" && mode.Tutorial != null &&
                        AthleticsTutorialCode(sport) != null) ||
                    (mode.Module == "Cyclop" && sport == "tennis") ||
                    (mode.Module == "Rina" && sport == "football") ||
                    (mode.Module == "Drunk" && sport == "basketball")
                    ? "mission" : null;
            // This covers every athletics mode without a mission, including the event menu. The
            // unit comes from the reported sport, so mode "100m" with sport "triplejump" gives
            // "cm".
            if (mode.Module == "Lola") return AthleticsUnit(sport);
            // Tennis, football and basketball sessions report a win or loss outcome, not a
            // measured value.
            if ((mode.Module == "Cyclop" && sport == "tennis") ||
                (mode.Module == "Rina" && sport == "football") ||
                (mode.Module == "Drunk" && sport == "basketball")) return "outcome";
            if ((mode.Module == "Whisky" && sport == "skiing") ||
                (mode.Module == "Jambabob" && sport == "bobsleigh")) return "ms";
            // A null result means the report's sport does not fit this mode.
            return null;
        }

        /// <summary>
        /// "endurance" has no tutorial and gives null, and so do mode ids such as "hurdles".
        /// </summary>
        public static string AthleticsTutorialCode(string sport)
        {
            if (sport == "100m") return "Race100m";
            if (sport == "hurdle110m" || sport == "110m") return "Hurdle110m";
            if (sport == "longJump" || sport == "longjump") return "LongJump";
            if (sport == "tripleJump" || sport == "triplejump") return "TripleJump";
            return null;
        }

        public static bool ResultMissionMatches(string modeId, string sport, string mission)
        {
            var mode = Require(modeId);
            // "Tutorial_" is 9 characters long, so Substring(9) leaves the bare code. Any
            // bobsleigh tutorial mode accepts any bobsleigh tutorial mission, so mode "Pushing"
            // also passes "Tutorial_Balance".
            if (mode.Module == "Jambabob" && mode.Tutorial != null)
                return sport == "bobsleigh" && mission != null &&
                    mission.StartsWith("Tutorial_", StringComparison.Ordinal) &&
                    IsBobTutorial(mission.Substring(9));
            // The story tutorial accepts only its own mission. Every classic ski tutorial mode
            // accepts any classic ski mission but never "Tutorial_SpecialTutorial".
            if (mode.Module == "Whisky" && mode.Tutorial != null)
                return sport == "skiing" && mission != null &&
                    (mode.Tutorial == "SpecialTutorial"
                        ? mission == "Tutorial_SpecialTutorial"
                        : mission.StartsWith("Tutorial_", StringComparison.Ordinal) &&
                            IsSkiTutorial(mission.Substring(9)) &&
                            mission != "Tutorial_SpecialTutorial");
            if (mode.Module == "Lola" && mode.Tutorial != null)
            {
                // The expected mission comes from the reported sport, not from the mode's
                // Tutorial: sport "longjump" requires "Tutorial_LongJump".
                var code = AthleticsTutorialCode(sport);
                return code != null && mission == "Tutorial_" + code;
            }
            // Exact ordinal match. When mode.Mission is null, only a null mission matches.
            return mission == mode.Mission;
        }
    }
}
