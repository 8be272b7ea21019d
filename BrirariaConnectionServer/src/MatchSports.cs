/*
 * Builds an ordinal-keyed table of every playable sport by name. Each call creates new sport
 * instances, so separate callers never receive the same objects.
 */
using System;
using System.Collections.Generic;

namespace MideNix
{
  // The sports that can be played, by name.
  public static class MatchSports
  {
    public static Dictionary<string, MatchSport> All()
    {
      Dictionary<string, MatchSport> sports = new Dictionary<string, MatchSport>(StringComparer.Ordinal);
      // Dictionary.Add throws on a repeated key, so every name here must be unique.
      sports.Add("100m", new Race100mSport());
      // An athletics entry pairs its name with the list of event names it covers.
      sports.Add("110mHurdles", new AthleticsSport("110mHurdles", new string[] { "Hurdle110m" }));
      sports.Add("LongJump", new AthleticsSport("LongJump", new string[] { "LongJump" }));
      sports.Add("TripleJump", new AthleticsSport("TripleJump", new string[] { "TripleJump" }));
      // The football and basketball entries differ only in the values passed to TeamSport.
      sports.Add("Football3v3", new TeamSport("Football3v3", true, 1, 2, true));
      sports.Add("Football5v5", new TeamSport("Football5v5", true, 3, 4, true));
      sports.Add("Football7v7", new TeamSport("Football7v7", true, 5, 6, true));
      sports.Add("Football11v11", new TeamSport("Football11v11", true, 6, 10, true));
      sports.Add("FootballIndoor", new TeamSport("FootballIndoor", true, 7, 3, false));
      sports.Add("Basketball2v2", new TeamSport("Basketball2v2", false, 1, 2, false));
      sports.Add("Basketball3v3", new TeamSport("Basketball3v3", false, 2, 3, false));
      sports.Add("Basketball5v5", new TeamSport("Basketball5v5", false, 4, 5, false));
      sports.Add("1500m", new AthleticsSport("1500m", new string[] { "Endurance" }));
      // AthleticsAll lists four single events in one entry.
      sports.Add("AthleticsAll", new AthleticsSport("AthleticsAll", new string[] { "Race100m", "Hurdle110m", "LongJump", "TripleJump" }));
      sports.Add("Tennis", new TennisSport("Tennis", false));
      sports.Add("TennisDoubles", new TennisSport("TennisDoubles", true));
      // The three bobsleigh entries differ only in the number passed.
      sports.Add("Bobsleigh1", new BobsleighSport(1));
      sports.Add("Bobsleigh2", new BobsleighSport(2));
      sports.Add("Bobsleigh4", new BobsleighSport(4));
      sports.Add("Ski", new SkiSport());
      return sports;
    }
  }
}
