using System;
using System.Collections.Generic;

namespace MideNix
{
    public sealed class MatchAction
    {
        public string Input;
        public object Values;
        public double? At;
        public bool Echo;
        public bool Latest;
    }

    public sealed class MatchEvent
    {
        public long sequence;
        public long eventTimeMs;
        public int avatarId;
        public string input;
        public object values;
        public double? at;
        public bool echo;
        internal bool Latest;
    }

    public sealed class MatchResult
    {
        public int avatarId;
        public object values;
    }

    public sealed class MatchComputer
    {
        public int id;
        public int place;
        public int team;
        public int manager;
    }

    public sealed class MatchMember
    {
        public int Id;
        public int Place;
        public int Team;
        public bool Ready;
        public bool Left;
        public bool Late;
        public bool HasResult;
        public object Result;
        public long LastSeen;
        public long Ack;
        public long TokensAt;
        public double Tokens;
        public Dictionary<string, double> State = new Dictionary<string, double>(StringComparer.Ordinal);
    }
}
