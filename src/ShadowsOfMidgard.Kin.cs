/*
 * Decides whether two creatures count as one species. SameFamily tries cheap checks in order
 * (null, same object, shared m_group, shared m_name) and only then falls back to a species token
 * from FamilyOf. The Character overload of FamilyOf finds the prefab name through the creature's
 * ZDO prefab hash and normalises it with the string overload. It memoises the token per hash in a
 * static dictionary that Clear empties.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// "Do these two creatures belong together?" - kin are the same species.
    ///
    /// Deliberately simple rather than deep. We compare <see cref="Character.m_group"/> first, then the
    /// character name, and fall back to normalising the prefab name so recolours and numbered siblings
    /// ("Greydwarf_Elite", "Skeleton_Poison_2") still count as one species.
    /// </summary>
    public static class Kin
    {
        public static bool SameFamily(Character a, Character b)
        {
            // Checks run cheapest first and stop at the first match; a null on either side is
            // never kin, and an object is always kin with itself.
            if (a == null || b == null)
            {
                return false;
            }
            if (a == b)
            {
                return true;
            }

            // Group and name matches are ordinal and case-sensitive. An empty group or name on a
            // never matches, so two creatures that both lack a group are not paired by this check.
            string gA = a.m_group;
            if (!string.IsNullOrEmpty(gA) && String.Equals(gA, b.m_group, StringComparison.Ordinal))
            {
                return true;
            }

            // Some spawns carry no group; the character name and then the prefab family are the fallbacks.
            string nA = a.m_name;
            if (!string.IsNullOrEmpty(nA) && String.Equals(nA, b.m_name, StringComparison.Ordinal))
            {
                return true;
            }

            string fa = FamilyOf(a);
            // An empty token on a returns false even when b's token is also empty, so two
            // unresolvable creatures are never paired through an empty string.
            if (fa.Length == 0)
            {
                return false;
            }
            return String.Equals(fa, FamilyOf(b), StringComparison.Ordinal);
        }

        /// <summary>
        /// The normalised family token for a live creature (see <see cref="FamilyOf(string)"/>).
        /// Cached in a dictionary keyed by the ZDO prefab hash so the normalisation is not repeated.
        /// </summary>
        public static string FamilyOf(Character c)
        {
            if (c == null)
            {
                return string.Empty;
            }

            ZNetView nview = c.m_nview;
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // Without a valid ZDO the GameObject name is normalised directly and nothing is
            // cached, since there is no prefab hash to key on.
            if (zdo == null)
            {
                return FamilyOf(c.gameObject.name);
            }

            int prefabHash = zdo.GetPrefab();
            string cached;
            if (_familyByPrefab.TryGetValue(prefabHash, out cached))
            {
                return cached;
            }

            // If ZNetScene is not up or does not know the hash, the GameObject name (for example
            // with a "(Clone)" suffix) is normalised instead, and that result is still cached
            // under the hash until Clear.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            cached = FamilyOf(prefab != null ? prefab.name : c.gameObject.name);
            _familyByPrefab[prefabHash] = cached;
            return cached;
        }

        /// <summary>
        /// Normalise a Valheim prefab name to its species token:
        /// <c>"Greydwarf_Elite"</c>/<c>"Greydwarf_Shaman_Forest"</c> -> <c>"greydwarf"</c>,
        /// <c>"Skeleton_Poison_2"</c> -> <c>"skeleton"</c>, <c>"Troll"</c> -> <c>"troll"</c>.
        ///
        /// Anything from the first '(' on (such as "(Clone)") is cut off. We take the first '_' token
        /// that is not a short or all-caps tag, then cut a digit or CamelCase suffix ("Troll2",
        /// "GreydwarfLing"). "greyling" counts as "greydwarf".
        /// </summary>
        public static string FamilyOf(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return string.Empty;
            }

            int paren = prefabName.IndexOf('(');
            // A '(' at index 0 cuts nothing; for "Troll(Clone)" the cut leaves "Troll".
            if (paren > 0)
            {
                prefabName = prefabName.Substring(0, paren);
            }
            prefabName = prefabName.Trim();
            if (prefabName.Length == 0)
            {
                return string.Empty;
            }

            // The species is the first '_' token that is not a tag; variant tags follow it ("Greydwarf_Elite", "Skeleton_Poison_2").
            string head = null;
            int start = 0;
            // Walks the '_' separated tokens. An empty token from a leading or doubled '_' is
            // skipped by end > start, and after the last token start becomes Length + 1, which
            // ends the loop. If every token is a tag, the whole trimmed name is used.
            while (start <= prefabName.Length)
            {
                int end = prefabName.IndexOf('_', start);
                if (end < 0)
                {
                    end = prefabName.Length;
                }
                if (end > start)
                {
                    string candidate = prefabName.Substring(start, end - start);
                    if (!LooksLikeTag(candidate))
                    {
                        head = candidate;
                        break;
                    }
                }
                start = end + 1;
            }
            if (head == null)
            {
                head = prefabName;
            }

            // Cut a digit or CamelCase suffix ("GreydwarfLing" -> "Greydwarf"), but only when at least three characters remain.
            int cut = head.Length;
            // Starts at index 1 so the leading capital is never a cut point. "Troll2" cuts at the
            // digit (index 5) to "Troll", and "GreydwarfLing" cuts at 'L' (index 9) to
            // "Greydwarf". "Ox2" would cut at 2, under the three-character floor, so it stays
            // "Ox2".
            for (int i = 1; i < head.Length; i++)
            {
                char ch = head[i];
                if (char.IsDigit(ch) || (char.IsUpper(ch) && char.IsLower(head[i - 1])))
                {
                    cut = i;
                    break;
                }
            }
            string token = cut >= 3 ? head.Substring(0, cut) : head;

            token = token.ToLowerInvariant();
            return token == "greyling" ? "greydwarf" : token;
        }

        /// <summary>
        /// A token is a tag when it is shorter than three characters or has no lowercase letter, so
        /// "2", "AB" and "ELITE" are skipped, while "Poison" would be taken if it came first.
        /// </summary>
        private static bool LooksLikeTag(string part)
        {
            if (part.Length < 3)
            {
                return true;
            }
            for (int i = 0; i < part.Length; i++)
            {
                if (char.IsLower(part[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Static and shared by every caller, filled lazily by FamilyOf(Character) and emptied only
        /// by Clear.
        /// </summary>
        private static readonly Dictionary<int, string> _familyByPrefab = new Dictionary<int, string>();

        /// <summary>Drops the cached prefab families.</summary>
        public static void Clear()
        {
            _familyByPrefab.Clear();
        }
    }
}
