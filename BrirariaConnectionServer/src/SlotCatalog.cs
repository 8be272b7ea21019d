/*
 * Reads equipment slot metadata from JSON and rejects the file unless its header fields and slot
 * count equal fixed expected values. Each slot name is split into activity, optional gender and
 * category, and the slot is indexed by id. Lookups by id or by activity filter on gender: a slot
 * without a gender serves both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace MideNix
{
    /// <summary>
    /// Activity, Gender and Category are not read from JSON; the constructor derives them from
    /// name.
    /// </summary>
    public sealed class OriginalSlot
    {
        public int id;
        public string name;
        public string Activity, Gender, Category;
    }
    public sealed class OriginalSlotDocument
    {
        public int record, offset, bytes;
        public List<OriginalSlot> slots;
    }

    public sealed class SlotCatalog
    {
        private readonly Dictionary<int, OriginalSlot> byId = new Dictionary<int, OriginalSlot>();

        public SlotCatalog(string path)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            OriginalSlotDocument document = serializer.Deserialize<OriginalSlotDocument>(File.ReadAllText(path));
            // The header values and the count of 148 slots must all match exactly, or loading
            // fails.
            if (document == null || document.record != 0 || document.offset != 5908020 ||
                document.bytes != 6024 || document.slots == null || document.slots.Count != 148)
                throw new InvalidDataException("Original equipment slot metadata is incomplete.");
            foreach (OriginalSlot slot in document.slots)
            {
                // Ids must be positive and unique, since byId.Add would otherwise throw.
                if (slot == null || slot.id < 1 || string.IsNullOrEmpty(slot.name) || byId.ContainsKey(slot.id))
                    throw new InvalidDataException("Invalid original equipment slot.");
                // The name needs a non-empty activity before its first underscore.
                int cut = slot.name.IndexOf('_');
                if (cut < 1) throw new InvalidDataException("Invalid original equipment slot name.");
                slot.Activity = slot.name.Substring(0, cut);
                string rest = slot.name.Substring(cut + 1);
                // "Ski_M_Skis" gives activity Ski, gender M and category Skis. A name without an
                // M_ or F_ part leaves Gender null.
                if (rest.StartsWith("M_", StringComparison.Ordinal) || rest.StartsWith("F_", StringComparison.Ordinal))
                {
                    slot.Gender = rest.Substring(0, 1);
                    rest = rest.Substring(2);
                }
                slot.Category = rest;
                byId.Add(slot.id, slot);
            }
        }

        public OriginalSlot Require(int id, string gender)
        {
            OriginalSlot slot;
            // A gendered slot demands the same gender, while a slot with no gender accepts any.
            if (!byId.TryGetValue(id, out slot) || (slot.Gender != null && slot.Gender != gender))
                throw new ArgumentException("That slot does not belong to this character.");
            return slot;
        }

        public OriginalSlot[] ForActivity(string activity, string gender)
        {
            // Activity "City" is looked up as the "Identity" slots.
            if (activity == "City") activity = "Identity";
            List<OriginalSlot> result = new List<OriginalSlot>();
            foreach (OriginalSlot slot in byId.Values)
                if (slot.Activity == activity && (slot.Gender == null || slot.Gender == gender)) result.Add(slot);
            // An unknown activity throws rather than returning an empty array, so Find throws for
            // it too.
            if (result.Count == 0) throw new ArgumentException("Unknown original equipment activity.");
            // Sorted by id, so the result does not depend on dictionary order.
            result.Sort(delegate(OriginalSlot a, OriginalSlot b) { return a.id.CompareTo(b.id); });
            return result.ToArray();
        }

        public OriginalSlot Find(string activity, string gender, string category)
        {
            // Returns null when the activity exists but has no slot of that category.
            foreach (OriginalSlot slot in ForActivity(activity, gender)) if (slot.Category == category) return slot;
            return null;
        }

        public bool HasCategory(string category)
        {
            foreach (OriginalSlot slot in byId.Values) if (slot.Category == category) return true;
            return false;
        }

        public bool HasPartSlot(string slot)
        {
            // Left and right skis and poles have no slots of their own and count as present when
            // any Skis or Poles slot exists.
            if (slot == "Left_Ski" || slot == "Right_Ski") return HasCategory("Skis");
            if (slot == "Left_Pole" || slot == "Right_Pole") return HasCategory("Poles");
            return HasCategory(slot);
        }
    }
}
