/*
 * The training catalog: what each original training machine type is (its title, the activity,
 * mode and map its records are kept under, and the sport gauges it raises), and which machine of
 * which city scene is of which type. Require and RequireMachine refuse anything it does not hold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace MideNix
{
    /// <summary>
    /// Any file problem ends construction with InvalidDataException. Require and RequireMachine
    /// throw ArgumentException; FindMachineType returns 0 for an unknown machine.
    /// </summary>
    public sealed class TrainingCatalog
    {
        private sealed class Document
        {
            public string provenance;
            public Dictionary<string, OriginalTrainingDescription> descriptions;
            public Dictionary<string, Dictionary<string, int>> machines;
        }

        private readonly Dictionary<int, OriginalTrainingDescription> descriptions =
            new Dictionary<int, OriginalTrainingDescription>();
        private readonly Dictionary<string, Dictionary<string, int>> machines =
            new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);

        public TrainingCatalog(string path)
        {
            var document = new JavaScriptSerializer().Deserialize<Document>(File.ReadAllText(path));
            if (document == null || String.IsNullOrEmpty(document.provenance) || document.descriptions == null ||
                document.descriptions.Count < 1 || document.machines == null)
                throw new InvalidDataException("The original training catalog is incomplete.");
            // Descriptions are keyed by machine type; sport gains are weights of 0 or more.
            foreach (KeyValuePair<string, OriginalTrainingDescription> entry in document.descriptions)
            {
                int type;
                OriginalTrainingDescription d = entry.Value;
                if (!Int32.TryParse(entry.Key, NumberStyles.None, CultureInfo.InvariantCulture, out type) || type < 1 ||
                    d == null || String.IsNullOrEmpty(d.title) || d.activityId < 0 || d.activityId > 100000 ||
                    descriptions.ContainsKey(type))
                    throw new InvalidDataException("Invalid or duplicate original training description.");
                if (d.sportGains != null)
                    foreach (KeyValuePair<string, double> gain in d.sportGains)
                        if (String.IsNullOrEmpty(gain.Key) || Double.IsNaN(gain.Value) || Double.IsInfinity(gain.Value) || gain.Value < 0)
                            throw new InvalidDataException("Invalid original training gain.");
                descriptions.Add(type, d);
            }
            // Each machine of a scene is of a described type.
            foreach (KeyValuePair<string, Dictionary<string, int>> scene in document.machines)
            {
                if (String.IsNullOrEmpty(scene.Key) || scene.Value == null)
                    throw new InvalidDataException("Invalid original training scene.");
                var named = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, int> machine in scene.Value)
                {
                    if (String.IsNullOrEmpty(machine.Key) || !descriptions.ContainsKey(machine.Value))
                        throw new InvalidDataException("Invalid original training machine.");
                    named.Add(machine.Key, machine.Value);
                }
                machines.Add(scene.Key, named);
            }
        }

        public OriginalTrainingDescription Require(int machineType)
        {
            OriginalTrainingDescription description;
            if (!descriptions.TryGetValue(machineType, out description))
                throw new ArgumentException("Unknown original training machine type " + machineType.ToString(CultureInfo.InvariantCulture) + ".");
            return description;
        }

        // The machine must stand in this scene and be of this type.
        public void RequireMachine(string scene, string machine, int machineType)
        {
            if (FindMachineType(scene, machine) != machineType || machineType == 0)
                throw new ArgumentException("This is not an original training machine of that type in this scene.");
        }

        // 0 when the scene has no machine of that name.
        public int FindMachineType(string scene, string machine)
        {
            Dictionary<string, int> named;
            int type;
            if (scene == null || machine == null || !machines.TryGetValue(scene, out named) || !named.TryGetValue(machine, out type))
                return 0;
            return type;
        }
    }

    /// <summary>
    /// One machine type: its title, the activity id, game mode and map its records are kept
    /// under, and the weight each sport gauge gains from it.
    /// </summary>
    public sealed class OriginalTrainingDescription
    {
        public string title;
        public int activityId;
        public string gameMode;
        public string gameMap;
        public Dictionary<string, double> sportGains;
    }
}
