/*
 * Holds the time trial's settings, with built-in defaults that a JSON file may override key by
 * key. Load applies every override it finds first, then validates the whole result, so bad
 * defaults combined with a partial file still throw InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace MideNix
{
    // The time trial's rules: the durations it offers, its usual duration, the ski race's length
    // and the delay before a run, read from a file when there is one.
    public sealed class TimeTrialRules
    {
        public int PriceSilver;
        /// <summary>
        /// Durations are in seconds.
        /// </summary>
        public int[] Durations = new int[] { 300, 600, 900, 1200 };
        public int DefaultSeconds = 300;
        public int SoloSeconds = 300;
        public int RaceSeconds = 600;
        public int RunDelayMs = 4444;

        /// <summary>
        /// DefaultSeconds and SoloSeconds must both pass this test against the final list of
        /// durations.
        /// </summary>
        public bool Offers(int seconds) { return Array.IndexOf(Durations, seconds) >= 0; }

        public static TimeTrialRules Load(string path)
        {
            var rules = new TimeTrialRules();
            // With no file, the defaults are returned without being validated.
            if (path == null || !File.Exists(path)) { return rules; }
            // JavaScriptSerializer returns a Dictionary for a JSON object and an object array for
            // a JSON list; any other top-level value fails the cast and throws.
            var map = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;
            if (map == null) { throw new InvalidDataException("The time trial's rules are not a map."); }
            object value;
            if (map.TryGetValue("Durations", out value))
            {
                var list = value as object[];
                // The list must hold 1 to 16 entries.
                if (list == null || list.Length == 0 || list.Length > 16)
                {
                    throw new InvalidDataException("The time trial needs its durations.");
                }
                // Convert.ToInt32 rounds a fractional entry to the nearest integer instead of
                // refusing it.
                rules.Durations = Array.ConvertAll<object, int>(list, delegate(object item) { return Convert.ToInt32(item); });
            }
            if (map.TryGetValue("DefaultSeconds", out value)) { rules.DefaultSeconds = Convert.ToInt32(value); }
            if (map.TryGetValue("SoloSeconds", out value)) { rules.SoloSeconds = Convert.ToInt32(value); }
            if (map.TryGetValue("RaceSeconds", out value)) { rules.RaceSeconds = Convert.ToInt32(value); }
            if (map.TryGetValue("RunDelayMs", out value)) { rules.RunDelayMs = Convert.ToInt32(value); }
            if (map.TryGetValue("PriceSilver", out value)) { rules.PriceSilver = Convert.ToInt32(value); }
            foreach (int seconds in rules.Durations)
            {
                if (seconds < 30 || seconds > 3600) { throw new InvalidDataException("A time trial lasts between 30 and 3600 seconds."); }
            }
            // A file that sets Durations to [600, 900] but omits DefaultSeconds fails here,
            // because the default of 300 is no longer offered.
            if (!rules.Offers(rules.DefaultSeconds) || !rules.Offers(rules.SoloSeconds))
            {
                throw new InvalidDataException("The time trial's usual duration is not one it offers.");
            }
            if (rules.RaceSeconds < 30 || rules.RaceSeconds > 3600)
            {
                throw new InvalidDataException("A ski race lasts between 30 and 3600 seconds.");
            }
            if (rules.RunDelayMs < 3900 || rules.RunDelayMs > 30000)
            {
                throw new InvalidDataException("A run cannot start before its countdown of 3900 ms is over.");
            }
            if (rules.PriceSilver != 0)
            {
                throw new InvalidDataException("A time trial is free: no client text states a price and nothing charges one.");
            }
            return rules;
        }
    }
}
