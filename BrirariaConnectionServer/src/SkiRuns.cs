/*
 * Tracks each skier's current run and best run, keyed by id. Begin opens a run, Gate counts each
 * gate once per run, and Finish closes the run, picks its time and updates the best. GiveUp closes
 * a run without counting it. Ranking orders skiers by best gates passed, then best time, and gives
 * equal ranks to exact ties. Of creates an empty record for any id it has not seen, so every
 * method accepts unknown ids.
 */
using System;
using System.Collections.Generic;

namespace MideNix
{
    // A ski race's runs. An index's own run: gates hit, ends run, each end a time, the best of
    // them kept. The race's ranking reads: gates, then time, then the number.
    public sealed class SkiRun
    {
        public int Id;
        /// <summary>
        /// The number of finished runs; runs given up are not counted.
        /// </summary>
        public int Runs;
        public int Passed;
        public int Missed;
        public int BestPassed;
        public int BestMissed;
        /// <summary>
        /// Finished and FinishedAt are set by Finish but never read in this class.
        /// </summary>
        public bool InRun;
        public bool Finished;
        public bool HasBest;
        public long Start;                    // when the run could have begun, server time
        public long FinishedAt;
        public double BestMs;
        /// <summary>
        /// Holds the ids of gates already counted in the current run.
        /// </summary>
        public HashSet<int> Gates = new HashSet<int>();
    }

    public sealed class SkiRuns
    {
        public const long UnderMs = 3000;     // a claimed time may be this much under the elapsed one
        public const long OverMs = 500;       // and this much over it

        public readonly Dictionary<int, SkiRun> Skiers = new Dictionary<int, SkiRun>();

        public SkiRun Of(int id)
        {
            SkiRun run;
            if (!Skiers.TryGetValue(id, out run))
            {
                run = new SkiRun { Id = id };
                Skiers[id] = run;
            }
            return run;
        }

        /// <summary>
        /// Resets only the current run's counts; Runs and the best run are kept across runs.
        /// </summary>
        public void Begin(int id, long start)
        {
            var run = Of(id);
            run.InRun = true;
            run.Start = start;
            run.Passed = 0;
            run.Missed = 0;
            run.Gates.Clear();
        }

        // Each gate is passed or missed once a run. Out of a run everything is refused.
        public bool Gate(int id, int gate, bool passed)
        {
            var run = Of(id);
            // HashSet.Add returns false for a gate already seen, so the second report of a gate,
            // passed or missed, is refused.
            if (!run.InRun || !run.Gates.Add(gate)) { return false; }
            if (passed) { run.Passed++; }
            else { run.Missed++; }
            return true;
        }

        public void GiveUp(int id) { Of(id).InRun = false; }

        // The time of a run: the claimed one if it is close to the elapsed one, else the elapsed one.
        public double Finish(int id, double claimedMs, long now)
        {
            var run = Of(id);
            if (!run.InRun) { return -1; }
            // The elapsed time is at least 1 ms, even if now is not after Start.
            long elapsed = Math.Max(1, now - run.Start);
            // With Start 0 and now 20000, a claim from 17000 to 20500 is kept; a claim of 16000,
            // 20600 or 0 is replaced by 20000.
            double time = claimedMs >= elapsed - UnderMs && claimedMs <= elapsed + OverMs && claimedMs > 0 ? claimedMs : elapsed;
            run.InRun = false;
            run.Finished = true;
            run.FinishedAt = now;
            run.Runs++;
            // More gates passed always beats a faster time, and missed gates are never compared.
            if (!run.HasBest || run.Passed > run.BestPassed || (run.Passed == run.BestPassed && time < run.BestMs))
            {
                run.HasBest = true;
                run.BestMs = time;
                run.BestPassed = run.Passed;
                run.BestMissed = run.Missed;
            }
            return time;
        }

        // The players offered, best first, in the ranking of the race's end.
        public Dictionary<string, object>[] Ranking(IEnumerable<int> ids, ICollection<int> left)
        {
            var list = new List<SkiRun>();
            // Of adds a record for an id not seen before, so such a skier appears unranked as
            // withdrawn.
            foreach (int id in ids) { list.Add(Of(id)); }
            list.Sort(delegate(SkiRun a, SkiRun b)
            {
                // Skiers without a finished run sort after all others and among themselves by id.
                if (a.HasBest != b.HasBest) { return a.HasBest ? -1 : 1; }
                if (a.HasBest)
                {
                    if (a.BestPassed != b.BestPassed) { return b.BestPassed.CompareTo(a.BestPassed); }
                    if (a.BestMs != b.BestMs) { return a.BestMs.CompareTo(b.BestMs); }
                }
                return a.Id.CompareTo(b.Id);
            });
            var ranked = new List<Dictionary<string, object>>();
            int rank = 0;
            for (int i = 0; i < list.Count; i++)
            {
                SkiRun run = list[i], before = i > 0 ? list[i - 1] : null;
                // Only adjacent finished runs with equal gates and an equal time tie, so times
                // 50000, 50000 and 52000 give ranks 1, 1 and 3, and the first entry is marked as
                // tied afterwards.
                bool tied = before != null && run.HasBest && before.HasBest && before.BestPassed == run.BestPassed && before.BestMs == run.BestMs;
                if (!tied) { rank = i + 1; }
                else { ranked[i - 1]["tied"] = true; }
                ranked.Add(new Dictionary<string, object>
                {
                    { "id", run.Id }, { "rank", rank }, { "tied", tied },
                    { "timeMs", run.HasBest ? Math.Round(run.BestMs) : 0.0 },
                    { "gatesPassed", run.BestPassed }, { "gatesMissed", run.BestMissed }, { "runs", run.Runs },
                    { "withdrawn", !run.HasBest }, { "left", left != null && left.Contains(run.Id) }
                });
            }
            return ranked.ToArray();
        }
    }
}
