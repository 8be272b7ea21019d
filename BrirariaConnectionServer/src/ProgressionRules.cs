/*
 * The experience, level, reward and talent-reset rules read from a JSON file. The store checks
 * them when they are handed to ConfigureProgression; Load only reads the file.
 */
using System.IO;
using System.Web.Script.Serialization;

namespace MideNix
{
    public sealed class ProgressionRules
    {
        public int Version;
        public string Provenance;
        public int MaximumLevel;
        // Level n costs ExperiencePerLevel × n.
        public int ExperiencePerLevel;
        public double TrainingGaugeGain;
        public int TalentPointsPerLevel;
        public bool TalentResetEnabled;
        public int TalentResetSilver;
        public int TalentResetGold;
        public int TalentResetSilverPerLevel;
        public int TalentResetLevelsPerGold;
        // When set, a sport's silver is multiplied by the player's level in that sport.
        public bool RewardSilverPerLevel;
        public ActivityReward Win;
        public ActivityReward Loss;
        public ActivityReward Draw;
        public ActivityReward Finish;
        public ActivityReward Training;

        public static ProgressionRules Load(string path)
        {
            var rules = new JavaScriptSerializer().Deserialize<ProgressionRules>(File.ReadAllText(path));
            if (rules == null) throw new InvalidDataException("The progression rules file is empty.");
            return rules;
        }
    }
}
