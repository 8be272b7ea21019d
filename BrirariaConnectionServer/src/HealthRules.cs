/*
 * The health rules read from a JSON file: maximum and starting health, what a health item heals,
 * what each sport, training or mission takes, how fast health comes back after a rest, and the
 * named health states with their upper steps and malus. Validate throws InvalidDataException for
 * rules the store could not work with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace MideNix
{
    public sealed class HealthRules
    {
        public string Provenance;
        public int MaximumHealth;
        public int StartingHealth;
        // Healed by one health item or flight meal.
        public int DefaultHealthPoints;
        public int SportDepletion;
        public int TrainingDepletion;
        public int MissionDepletion;
        public int RestBeforeRecoverySeconds;
        public int RegenerationPointsPerSecond;
        // At most this many seconds are credited in one update.
        public int MaximumRegenerationSeconds;
        public List<HealthStateConfiguration> StateConfigurations = new List<HealthStateConfiguration>();

        public static HealthRules Load(string path)
        {
            var rules = new JavaScriptSerializer().Deserialize<HealthRules>(File.ReadAllText(path, Encoding.UTF8));
            Validate(rules);
            return rules;
        }

        // A saved avatar's health must stay between 0 and MaximumHealth and its malus between 0
        // and 100000, or the store refuses it; depletion -1 means an unknown activity there.
        internal static void Validate(HealthRules rules)
        {
            if (rules == null || string.IsNullOrEmpty(rules.Provenance) ||
                rules.MaximumHealth < 1 || rules.MaximumHealth > 1000000 ||
                rules.StartingHealth < 0 || rules.StartingHealth > rules.MaximumHealth ||
                rules.DefaultHealthPoints < 1 || rules.DefaultHealthPoints > 1000000 ||
                rules.SportDepletion < 0 || rules.TrainingDepletion < 0 || rules.MissionDepletion < 0 ||
                rules.RestBeforeRecoverySeconds < 0 || rules.RegenerationPointsPerSecond < 0 ||
                rules.MaximumRegenerationSeconds < 1 ||
                rules.StateConfigurations == null || rules.StateConfigurations.Count == 0)
                throw new InvalidDataException("Invalid health rules.");
            foreach (HealthStateConfiguration state in rules.StateConfigurations)
                if (state == null || string.IsNullOrEmpty(state.Name) || state.Malus < 0 || state.Malus > 100000)
                    throw new InvalidDataException("Invalid health state configuration.");
        }
    }

    // A state covers health up to its UpperStep.
    public sealed class HealthStateConfiguration
    {
        public string Name;
        public int UpperStep;
        public int Malus;
    }
}
