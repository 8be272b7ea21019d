/*
 * Loads a JSON talent file, checks it against fixed counts and source markers, and indexes each
 * talent by code and by item id. If a tree file sits beside it, the per-activity prerequisite
 * trees are then built from that file. The talent indexes must be filled before the tree catalog
 * is built, because every tree leaf is checked through TrickCatalog.Require. Queries gate learning
 * and equipping on the disabled and quest-only sets. The tree catalog converts a learned set to a
 * string of '0'/'1' flags in a fixed per-activity order plus a trailing '0', and back; the player
 * classes are plain serializable state holders.
 */
namespace MideNix;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Every failed check in the constructor throws, so an instance exists only after all of its data
/// has passed validation.
/// </summary>
public sealed class TrickCatalog
{
    /// <summary>
    /// Stays null when original-trick-trees.json is absent from the talent file's directory, so
    /// callers must check it before use.
    /// </summary>
    public readonly TrickTreeCatalog Trees;
    /// <summary>
    /// Both indexes hold the same trick objects, and the constructor rejects duplicate codes and
    /// duplicate item ids, so each code maps to exactly one item id and back.
    /// </summary>
    private readonly Dictionary<string,OriginalTrick> codes = new Dictionary<string,OriginalTrick>(StringComparer.Ordinal);
    private readonly Dictionary<int,OriginalTrick> ids = new Dictionary<int,OriginalTrick>();
    private readonly HashSet<string> disabled = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> questOnly = new HashSet<string>(StringComparer.Ordinal);
    public TrickCatalog(string path,ItemCatalog items)
    {
        // MaxJsonLength caps the input at 1 MiB; larger files are rejected by the serializer.
        OriginalTrickDocument document=new JavaScriptSerializer{MaxJsonLength=1024*1024}.Deserialize<OriginalTrickDocument>(File.ReadAllText(path));
        // The counts must match exactly (248 tricks, 7 sources, 2 disabled, 27 quest), and the
        // provenance string is compared ordinally, so any added or removed entry fails the load.
        if(document==null || document.record!=0 || document.provenance!="Empire of Sports 1.230 original bytecode data" || document.tricks==null || document.tricks.Count!=248 || document.sources==null || document.sources.Count!=7 || document.disabledTricks==null || document.disabledTricks.Count!=2 || document.questTricks==null || document.questTricks.Count!=27)
            throw new InvalidDataException("Original talent metadata is incomplete.");
        string[] classes=new string[] {"Common","DefsBasket","DefsBobsleigh","DefsSki","DefsSoccer","DefsTennis"};
        int[] classOffsets=new int[] {7047004,7049400,7061124,7074272,7088048,7105452};
        int[] classMethods=new int[] {2393,11722,13147,13773,17402,17838};
        // The three arrays are parallel: class i must map to a two-entry dictionary whose "1" and
        // "2" values equal classOffsets[i] and classMethods[i]. Together with the restriction
        // entry these fill all seven required sources.
        for(int i=0;i<classes.Length;i++)
        {
            Dictionary<string,int> pair;
            if(!document.sources.TryGetValue("Titan.Tricks."+classes[i],out pair) || pair.Count!=2 || !pair.ContainsKey("1") || !pair.ContainsKey("2") || pair["1"]!=classOffsets[i] || pair["2"]!=classMethods[i])
                throw new InvalidDataException("Original talent source mismatch.");
        }
        Dictionary<string,int> restriction;
        if(!document.sources.TryGetValue("Titan.TalentsTree.TAOTalentsTreeDescriptionData",out restriction) || restriction.Count!=2 || !restriction.ContainsKey("1") || !restriction.ContainsKey("2") || restriction["1"]!=6782520 || restriction["2"]!=6847)
            throw new InvalidDataException("Original talent restrictions mismatch.");
        // The first three characters of a code pick the activity, so "TNS_..." must carry activity
        // "Tennis". The Length<5 test keeps Substring(0,3) in range.
        Dictionary<string,string> activities=new Dictionary<string,string> {{"TNS","Tennis"},{"SCR","Soccer"},{"SKI","Ski"},{"BSK","Basket"},{"BOB","Bobsleigh"}};
        foreach(OriginalTrick trick in document.tricks)
        {
            string expectedActivity;
            if(trick==null || trick.code==null || trick.code.Length<5 || !activities.TryGetValue(trick.code.Substring(0,3),out expectedActivity) || trick.activity!=expectedActivity || trick.data==null || trick.itemId<1 || codes.ContainsKey(trick.code) || ids.ContainsKey(trick.itemId))
                throw new InvalidDataException("Invalid original talent definition.");
            OriginalItem item=items.Get(trick.itemId);
            // This is the single allowed mismatch, where the codes differ only in letter case;
            // every other trick needs itemCode identical to its own code, on an item of category
            // "Trick".
            bool knownCaseMismatch=trick.code=="SKI_ClearSight1" && trick.itemId==514 && trick.itemCode=="SKI_Clearsight1";
            if(item.data.category!="Trick" || item.data.code!=trick.itemCode || (!knownCaseMismatch && trick.code!=trick.itemCode))
                throw new InvalidDataException("Original talent item mapping mismatch.");
            codes.Add(trick.code,trick);
            ids.Add(trick.itemId,trick);
        }
        // Only the dictionary values are used. SetEquals requires exactly these two codes, so a
        // repeated code would leave one of them missing and fail.
        foreach(string code in document.disabledTricks.Values)
            disabled.Add(code);
        if(!disabled.SetEquals(new string[] {"SKI_SuperDeadening1","BOB_CopilotEffect1"}))
            throw new InvalidDataException("Original disabled talent list mismatch.");
        if(items.Get(6834).data.code!="SKI_SuperDeadening1" || items.Get(6832).data.code!="BOB_CopilotEffect1")
            throw new InvalidDataException("Original disabled talent item mismatch.");
        // Require throws ArgumentException rather than InvalidDataException for a quest code that
        // is not among the loaded tricks.
        foreach(string code in document.questTricks.Values)
        {
            Require(code);
            questOnly.Add(code);
        }
        // Passing this is sound because codes and ids are already filled; Trees is assigned only
        // after the tree catalog's own checks succeed.
        string treesPath=Path.Combine(Path.GetDirectoryName(path),"original-trick-trees.json");
        if(File.Exists(treesPath))
            Trees=new TrickTreeCatalog(treesPath,this);
    }
    public int Count { get { return codes.Count; } }
    public OriginalTrick Require(string code) { OriginalTrick trick; if(code==null || !codes.TryGetValue(code,out trick)) throw new ArgumentException("Unknown original talent."); return trick; }
    public OriginalTrick FindItem(int itemId) { OriginalTrick trick; return ids.TryGetValue(itemId,out trick)?trick:null; }
    /// <summary>
    /// Returns false both for an unknown item id and for a disabled talent.
    /// </summary>
    public bool Usable(int itemId) { OriginalTrick trick=FindItem(itemId); return trick!=null && !disabled.Contains(trick.code); }
    public bool QuestOnly(string code) { Require(code); return questOnly.Contains(code); }
    /// <summary>
    /// Fails for disabled or quest-only talents and for talents without a "cost" entry.
    /// Convert.ToInt32 turns the deserialized value into an int, and the result must lie in
    /// 1..1000.
    /// </summary>
    public int LearningCost(string code)
    {
        OriginalTrick trick=Require(code);
        object value; if(!Usable(trick.itemId) || QuestOnly(code) || !trick.data.TryGetValue("cost",out value))
            throw new ArgumentException("This original talent cannot be learned with points.");
        int cost=Convert.ToInt32(value); if(cost<1 || cost>1000) throw new InvalidDataException("Original talent cost is invalid.");
        return cost;
    }
    /// <summary>
    /// The activity comparison is exact and case-sensitive, for example "Ski", and disabled talents
    /// are refused as well.
    /// </summary>
    public void RequireActivity(int itemId,string activity)
    {
        OriginalTrick trick=FindItem(itemId);
        if(trick==null || trick.activity!=activity || !Usable(itemId)) throw new ArgumentException("That talent cannot be equipped for this activity.");
    }
}

/// <summary>
/// parents[0] is the hierarchy parent that fixes the serialization order. Any further parents are
/// extra prerequisites, each of which must appear as a reference. x and y must lie in 0..100.
/// </summary>
public sealed class OriginalTrickLeaf
{
    public string code; public string type; public int ordinal; public int x; public int y; public string[] parents;
}
public sealed class OriginalTrickReference { public string parent; public string child; }
public sealed class OriginalTrickTree
{
    public string activity; public string resource; public string sha256; public int record; public int indexEntry; public int offset; public int bytes;
    public List<OriginalTrickLeaf> leaves; public List<OriginalTrickReference> references;
}
public sealed class OriginalTrickTreesDocument
{
    public string provenance; public int record; public int indexCount; public List<OriginalTrickTree> trees;
}
public sealed class TrickTreeCatalog
{
    private readonly Dictionary<string,OriginalTrickTree> trees=new Dictionary<string,OriginalTrickTree>(StringComparer.Ordinal);
    private readonly Dictionary<string,OriginalTrickLeaf> leaves=new Dictionary<string,OriginalTrickLeaf>(StringComparer.Ordinal);
    /// <summary>
    /// Each activity's post-order array fixes the character position of every leaf in a tree-state
    /// string.
    /// </summary>
    private readonly Dictionary<string,string[]> orders=new Dictionary<string,string[]>(StringComparer.Ordinal);
    public TrickTreeCatalog(string path,TrickCatalog tricks)
    {
        OriginalTrickTreesDocument document=new JavaScriptSerializer{MaxJsonLength=1024*1024}.Deserialize<OriginalTrickTreesDocument>(File.ReadAllText(path));
        if(document==null || document.provenance!="Empire of Sports 1.230 original interface resources" || document.record!=1 || document.indexCount!=1959 || document.trees==null || document.trees.Count!=5)
            throw new InvalidDataException("Original talent tree metadata is incomplete.");
        string[] activities={"Basket","Bobsleigh","Ski","Soccer","Tennis"};
        string[] resources={"Basket","Bob","Ski","Soccer","Tennis"};
        // Arrays are indexed by position in activities; for example "Ski" at index 2 needs
        // Interface/Titan/SkiMainTree.ui, 38 leaves and 3 references. The counts sum to 233, which
        // matches the final leaf check.
        int[] counts={34,45,38,60,56};int[] offsets={649876,655840,25602764,25613612,26480648};int[] sizes={3992,6555,4296,6691,6071};int[] referenceCounts={2,1,3,4,0};
        foreach(OriginalTrickTree tree in document.trees)
        {
            int index=tree==null?-1:Array.IndexOf(activities,tree.activity);
            if(index<0 || trees.ContainsKey(tree.activity) || tree.record!=1 || tree.resource!="Interface/Titan/"+resources[index]+"MainTree.ui" || tree.offset!=offsets[index] || tree.bytes!=sizes[index] || tree.sha256==null || tree.sha256.Length!=64 || tree.leaves==null || tree.leaves.Count!=counts[index] || tree.references==null || tree.references.Count!=referenceCounts[index])
                throw new InvalidDataException("Original talent tree source differs.");
            Dictionary<string,OriginalTrickLeaf> local=new Dictionary<string,OriginalTrickLeaf>(StringComparer.Ordinal);
            HashSet<string> visited=new HashSet<string>(StringComparer.Ordinal);List<string> order=new List<string>();
            for(int ordinal=0;ordinal<tree.leaves.Count;ordinal++)
            {
                OriginalTrickLeaf leaf=tree.leaves[ordinal];
                // A leaf's ordinal must equal its list position, its code must be unique across
                // all trees, and it must be a known talent of the same activity.
                if(leaf==null || leaf.code==null || leaf.ordinal!=ordinal || leaf.parents==null || leaf.type==null || leaf.x<0 || leaf.x>100 || leaf.y<0 || leaf.y>100 || local.ContainsKey(leaf.code) || leaves.ContainsKey(leaf.code) || tricks.Require(leaf.code).activity!=tree.activity)
                    throw new InvalidDataException("Invalid original talent leaf.");
                local.Add(leaf.code,leaf);leaves.Add(leaf.code,leaf);
            }
            // Every parent after the first is recorded as "parent:child"; for example, a leaf C
            // with parents ["A","B"] adds "B:C". The first parent needs no reference.
            HashSet<string> links=new HashSet<string>(StringComparer.Ordinal);
            foreach(OriginalTrickLeaf leaf in tree.leaves)
            {
                HashSet<string> seenParents=new HashSet<string>(StringComparer.Ordinal);
                for(int parent=0;parent<leaf.parents.Length;parent++)
                {
                    string code=leaf.parents[parent];
                    if(code==null || code==leaf.code || !local.ContainsKey(code) || !seenParents.Add(code))
                        throw new InvalidDataException("Invalid original talent prerequisite.");
                    if(parent>0) links.Add(code+":"+leaf.code);
                }
            }
            // Each reference must remove exactly one recorded link, so a repeated reference fails
            // on its second removal and leftover links fail the completeness check.
            foreach(OriginalTrickReference reference in tree.references)
                if(reference==null || !links.Remove(reference.parent+":"+reference.child))
                    throw new InvalidDataException("Original talent reference differs from its prerequisite.");
            if(links.Count!=0) throw new InvalidDataException("Original talent references are incomplete.");
            // Detects cycles across all parents. The visited set is shared across leaves, so each
            // leaf is explored only once per tree.
            foreach(OriginalTrickLeaf leaf in tree.leaves) VisitPrerequisites(leaf,local,new HashSet<string>(StringComparer.Ordinal),visited);
            // Starts only from leaves with no parents and follows first-parent edges. The count
            // check then proves that every leaf hangs from some root and is emitted once.
            foreach(OriginalTrickLeaf leaf in tree.leaves)
                if(leaf.parents.Length==0) PostOrder(leaf,tree.leaves,order,new HashSet<string>(StringComparer.Ordinal));
            if(order.Count!=tree.leaves.Count || new HashSet<string>(order,StringComparer.Ordinal).Count!=tree.leaves.Count)
                throw new InvalidDataException("Original talent serialization hierarchy is incomplete.");
            trees.Add(tree.activity,tree);orders.Add(tree.activity,order.ToArray());
        }
        if(leaves.Count!=233) throw new InvalidDataException("Original selected talent leaf count differs.");
    }
    /// <summary>
    /// Depth-first search: stack holds the current path and visited holds finished leaves.
    /// all[code] cannot miss because the parents were validated earlier.
    /// </summary>
    private static void VisitPrerequisites(OriginalTrickLeaf leaf,Dictionary<string,OriginalTrickLeaf> all,HashSet<string> stack,HashSet<string> visited)
    {
        if(visited.Contains(leaf.code)) return;
        if(!stack.Add(leaf.code)) throw new InvalidDataException("Original talent graph contains a cycle.");
        foreach(string code in leaf.parents) VisitPrerequisites(all[code],all,stack,visited);
        stack.Remove(leaf.code);visited.Add(leaf.code);
    }
    /// <summary>
    /// Children are found by scanning the whole list, so siblings follow list order and each is
    /// emitted before its parent. For example, a root R with children A then B, where A has child
    /// C, gives C, A, B, R.
    /// </summary>
    private static void PostOrder(OriginalTrickLeaf leaf,List<OriginalTrickLeaf> all,List<string> order,HashSet<string> stack)
    {
        if(!stack.Add(leaf.code)) throw new InvalidDataException("Original talent hierarchy contains a cycle.");
        foreach(OriginalTrickLeaf child in all) if(child.parents.Length>0 && child.parents[0]==leaf.code) PostOrder(child,all,order,stack);
        order.Add(leaf.code);stack.Remove(leaf.code);
    }
    public int Count { get { return trees.Count; } }
    public int LeafCount { get { return leaves.Count; } }
    public OriginalTrickTree Require(string activity) { OriginalTrickTree tree; if(activity==null || !trees.TryGetValue(activity,out tree)) throw new ArgumentException("Unknown original talent tree activity."); return tree; }
    public OriginalTrickLeaf RequireLeaf(string code) { OriginalTrickLeaf leaf; if(code==null || !leaves.TryGetValue(code,out leaf)) throw new ArgumentException("This talent is not in an original interface-selected tree."); return leaf; }
    /// <summary>
    /// Returns a copy so callers cannot change the stored bit order.
    /// </summary>
    public string[] NetworkOrder(string activity) { Require(activity); return (string[])orders[activity].Clone(); }
    /// <summary>
    /// Checks every parent, not just the first; a root always returns true.
    /// </summary>
    public bool PrerequisitesLearned(string code,HashSet<string> learned)
    {
        OriginalTrickLeaf leaf=RequireLeaf(code);
        if(learned==null) throw new ArgumentNullException("learned");
        foreach(string ancestor in leaf.parents) if(!learned.Contains(ancestor)) return false;
        return true;
    }
    /// <summary>
    /// Writes one flag per leaf in stored order plus a trailing '0', and ignores learned codes that
    /// are not in this tree. For example, order C,A,B,R with learned {A,R} gives "01010".
    /// </summary>
    public string Encode(string activity,HashSet<string> learned)
    {
        Require(activity);
        if(learned==null) throw new ArgumentNullException("learned");
        StringBuilder result=new StringBuilder();
        foreach(string code in orders[activity]) result.Append(learned.Contains(code)?'1':'0');
        result.Append('0');
        return result.ToString();
    }
    /// <summary>
    /// The inverse of Encode, so "01010" yields {A,R}. It requires length order+1 and a trailing
    /// '0', accepts only '0' or '1', and does not check prerequisites.
    /// </summary>
    public HashSet<string> Decode(string activity,string state)
    {
        Require(activity);
        string[] order=orders[activity];
        if(state==null || state.Length!=order.Length+1 || state[state.Length-1]!='0')
            throw new ArgumentException("Original talent tree state has an invalid length or root.");
        HashSet<string> result=new HashSet<string>(StringComparer.Ordinal);
        for(int i=0;i<order.Length;i++)
        {
            if(state[i]=='1') result.Add(order[i]);
            else if(state[i]!='0') throw new ArgumentException("Original talent tree state contains an invalid flag.");
        }
        return result;
    }
}

public sealed class PlayerTalents
{
    public int Version=1;
    /// <summary>
    /// Keys are compared ordinally, like the talent codes elsewhere in this file.
    /// </summary>
    public Dictionary<string,int> Learned=new Dictionary<string,int>(StringComparer.Ordinal);
}

/// <summary>
/// Both timestamps are stored as strings, and the counters are 64-bit.
/// </summary>
public sealed class MissionProgress
{
    public string Sport;
    public string Code;
    public string FirstSuccessUtc;
    public string LastAttemptUtc;
    public long Attempts;
    public long Successes;
    public long Failures;
}

public sealed class PlayerMissions
{
    public int Version=1;
    public Dictionary<string,MissionProgress> Entries=new Dictionary<string,MissionProgress>(StringComparer.Ordinal);
}
