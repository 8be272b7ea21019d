/*
 * Keeps one failing step from ending a service loop: Run calls the step, and an exception it
 * throws is written to the log, once per name until that step succeeds again, instead of
 * propagating.
 */
using System;
using System.Collections.Generic;

namespace MideNix
{
    public sealed class ServiceFaults
    {
        readonly Action<string> log;
        readonly HashSet<string> failing = new HashSet<string>(StringComparer.Ordinal);

        public ServiceFaults(Action<string> logger)
        {
            log = logger ?? delegate { };
        }

        public void Run(string name, Action step)
        {
            try
            {
                step();
                failing.Remove(name);
            }
            catch (Exception error)
            {
                if (failing.Add(name)) log("The " + name + " failed and keeps running: " + error.Message);
            }
        }
    }
}
