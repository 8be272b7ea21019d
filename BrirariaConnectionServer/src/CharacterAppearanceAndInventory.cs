/*
 * Builds a fixed catalog of head and hair codes with display labels, lets callers check whether a
 * code belongs to it, and gives per-gender default codes. It also declares the data shapes for a
 * player's inventory: currency, owned items, loadouts and stored operation receipts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace MideNix
{
    public sealed class CharacterAppearanceOption
    {
        public string code;
        public string label;
    }

    /// <summary>
    /// Static fields initialize in textual order, so variants must stay above heads and hairs, and
    /// heads and hairs above the code sets built from them.
    /// </summary>
    public static class CharacterAppearanceCatalog
    {
        private static readonly string[] faceFamilies = new string[] { "AA", "AB", "AC", "AD", "AE", "AF", "AG", "AH", "AI", "AJ", "AK", "AL", "AM", "AN", "AO", "AP", "AQ", "AR", "AS" };
        private static readonly string[] hairFamilies = new string[] { "AA", "AB", "AC", "AD", "AE", "AF", "AG", "AH", "AI", "AJ", "AK", "AL", "AM", "AN", "AO", "AP" };
        private static readonly string[] variants = new string[] { "01", "02", "03", "04" };
        private static readonly CharacterAppearanceOption[] heads = Build(faceFamilies, "Head", "Face", "Skin");
        private static readonly CharacterAppearanceOption[] hairs = Build(hairFamilies, "Hair", "Cut", "Hair color");
        private static readonly HashSet<string> headCodes = Codes(heads);
        private static readonly HashSet<string> hairCodes = Codes(hairs);

        /// <summary>
        /// Makes one option for every family and variant pair, families outer. For example, family
        /// index 0 ("AA") with variant index 1 gives code "Head-AA-02" and label "Face 1 · Skin 2",
        /// so heads hold 19×4 = 76 options and hairs hold 16×4 = 64.
        /// </summary>
        private static CharacterAppearanceOption[] Build(string[] families, string stem, string familyLabel, string variantLabel)
        {
            var options = new List<CharacterAppearanceOption>(families.Length * variants.Length);
            for (int family = 0; family < families.Length; family++)
                for (int variant = 0; variant < variants.Length; variant++)
                {
                    string number = (family + 1).ToString(CultureInfo.InvariantCulture);
                    options.Add(new CharacterAppearanceOption
                    {
                        code = stem + "-" + families[family] + "-" + variants[variant],
                        label = familyLabel + " " + number + " · " + variantLabel + " " + (variant + 1).ToString(CultureInfo.InvariantCulture)
                    });
                }
            return options.ToArray();
        }

        private static HashSet<string> Codes(CharacterAppearanceOption[] options)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            foreach (var option in options) result.Add(option.code);
            return result;
        }

        /// <summary>
        /// Matching is exact and case-sensitive because the sets use ordinal comparison.
        /// </summary>
        public static bool IsHead(string code) { return code != null && headCodes.Contains(code); }
        public static bool IsHair(string code) { return code != null && hairCodes.Contains(code); }
        /// <summary>
        /// Returns a shallow copy, so callers can reorder their array without changing the catalog,
        /// but the option objects inside are shared.
        /// </summary>
        public static CharacterAppearanceOption[] Heads() { return (CharacterAppearanceOption[])heads.Clone(); }
        public static CharacterAppearanceOption[] Hairs() { return (CharacterAppearanceOption[])hairs.Clone(); }
        /// <summary>
        /// Any value other than exactly "F", including null, gets the male default.
        /// </summary>
        public static string DefaultHead(string gender) { return gender == "F" ? "Head-AG-02" : "Head-AA-01"; }
        public static string DefaultHair(string gender) { return gender == "F" ? "Hair-AI-04" : "Hair-AA-04"; }
    }

    public sealed class OwnedGood
    {
        public long Id;
        public int ItemId;
        public int ResellSilver;
        public bool Bound;
        public bool Equipped;
        public bool Worn;
    }

    public sealed class OperationReceipt
    {
        public string Fingerprint;
        public string Response;
        public long Sequence;
    }

    public sealed class PlayerInventory
    {
        public int Version = 1;
        public int Silver;
        public int Gold;
        public long ReceiptSequence;
        public List<OwnedGood> Goods = new List<OwnedGood>();
        /// <summary>
        /// Receipts are keyed with ordinal comparison, so keys that differ only in case are
        /// separate entries.
        /// </summary>
        public Dictionary<string, OperationReceipt> Receipts = new Dictionary<string, OperationReceipt>(StringComparer.Ordinal);
        public Dictionary<string, bool> TrickLoadouts = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Unlike the other collections, this field starts out null.
        /// </summary>
        public Dictionary<string, Dictionary<string, long>> Loadouts;
    }
}
