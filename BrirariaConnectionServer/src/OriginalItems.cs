/*
 * Plain data shapes for original clothing items. A document holds a list of items, and each item
 * pairs an id with data whose parts dictionary maps string keys to model, slot and texture
 * entries.
 */
using System.Collections.Generic;

namespace MideNix
{
    public sealed class OriginalItemPart
    {
        public string model;
        public string slot;
        public string texture;
        public bool isUnisexTextured;
    }

    public sealed class OriginalItemData
    {
        public string code;
        public string category;
        public string levelRequirementActivityCode;
        public int levelRequirement;
        public bool isUnisex;
        public bool isPaired;
        public bool isOverride;
        public bool isGraphicalModeration;
        public Dictionary<string, OriginalItemPart> parts;
    }

    public sealed class OriginalItem
    {
        public int id;
        public OriginalItemData data;
    }

    /// <summary>
    /// Carries source, record, offset and byte-count numbers next to the item list; nothing in
    /// these classes reads or checks them.
    /// </summary>
    public sealed class OriginalItemDocument
    {
        public string source;
        public int record;
        public int offset;
        public int bytes;
        public List<OriginalItem> items;
    }
}
