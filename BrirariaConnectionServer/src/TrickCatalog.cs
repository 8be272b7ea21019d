/*
 * Declares the shape of the trick JSON document: a list of tricks, each with loosely typed data,
 * plus quest, disabled and source lookup maps.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace MideNix
{
    public sealed class OriginalTrick
    {
        public string code;
        public string activity, itemCode;
        public int itemId;
        public Dictionary<string, object> data;
    }
    public sealed class OriginalTrickDocument
    {
        public string provenance;
        public int record;
        public Dictionary<string, Dictionary<string, int>> sources;
        public Dictionary<string, string> questTricks;
        public Dictionary<string, string> disabledTricks;
        public List<OriginalTrick> tricks;
    }
}
