/*
 * Sport and training results and the world-record titles. SportBridgeResult is the shape of the
 * `<ticket>-sport-result.json` file that a sport session writes into the bridge folder;
 * SportResultRecord and TrainingResultRecord are the checked results kept on an account, and
 * RecordNotice is a "new record" notice waiting to be shown. RecordTitleCatalog reads the record
 * titles from a JSON list and finds them by code; a title's code is always
 * "WR_<activityId>_<mode>_<map>", the form the store rebuilds from a notice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace MideNix
{
    // A finished sport as the session reports it; checked before anything is kept.
    public sealed class SportBridgeResult
    {
        public int Counter;
        public string Name;
        public int OriginalAvatarId;
        public string Sport;
        public string Mission;
        public string Track;
        public string GameType;
        public int Crew;
        public string Outcome;
        public string OpponentCode;
        public string Unit;
        public double Value;
        public int TimeMs;
        public Dictionary<string, double> Statistics = new Dictionary<string, double>(StringComparer.Ordinal);
    }

    public sealed class SportResultRecord
    {
        public int Id;
        public string Sport;
        public string Mode;
        public string Mission;
        public bool Official;
        public int OriginalAvatarId;
        public string Outcome;
        public string OpponentCode;
        public string Unit;
        public double Value;
        public int TimeMs;
        public Dictionary<string, double> Statistics = new Dictionary<string, double>(StringComparer.Ordinal);
        public string Quest;
        public long QuestObjectiveId;
        public int RewardExperience;
        public int RewardSilver;
        public string RewardProvenance;
        public string RecordedUtc;
    }

    public sealed class TrainingResultRecord
    {
        public int MachineType;
        public string Machine;
        public string Scene;
        public int Difficulty;
        public int Evaluation;
        public double Score;
        public double Efficiency;
        public int RewardExperience;
        public int RewardSilver;
        public string RewardProvenance;
        public string RecordedUtc;
    }

    public sealed class RecordNotice
    {
        public int Id;
        public int ActivityId;
        public string Mode;
        public string Map;
        public double Record;
    }

    // One entry of the record title file, read as it stands.
    public sealed class RecordTitle
    {
        public string code;
        public int activityId;
        public string mode;
        public string map;
        public string male;
        public string female;
        public string details;
    }

    public sealed class RecordTitleCatalog
    {
        public readonly List<RecordTitle> All = new List<RecordTitle>();
        private readonly Dictionary<string, RecordTitle> byCode =
            new Dictionary<string, RecordTitle>(StringComparer.Ordinal);

        // The file is a JSON list of titles.
        public RecordTitleCatalog(string path)
        {
            List<RecordTitle> titles = new JavaScriptSerializer().Deserialize<List<RecordTitle>>(File.ReadAllText(path));
            if (titles == null || titles.Count == 0)
                throw new InvalidDataException("The record title list is empty.");
            foreach (RecordTitle title in titles)
            {
                // Notices are matched back to their title by this code, so it must follow the
                // scheme; both texts and the details are shown as they stand.
                if (title == null || title.mode == null || title.map == null ||
                    title.code != "WR_" + title.activityId.ToString(CultureInfo.InvariantCulture) + "_" + title.mode + "_" + title.map ||
                    string.IsNullOrEmpty(title.male) || string.IsNullOrEmpty(title.female) || title.details == null)
                    throw new InvalidDataException("Invalid record title.");
                if (byCode.ContainsKey(title.code))
                    throw new InvalidDataException("A record title is listed twice: " + title.code);
                byCode.Add(title.code, title);
                All.Add(title);
            }
        }

        // Null when no title has the code.
        public RecordTitle Find(string code)
        {
            RecordTitle title;
            return code != null && byCode.TryGetValue(code, out title) ? title : null;
        }
    }
}
