/*
 * Decides whether SoM should leave a creature alone by reading an integer flag from its networked
 * ZDO. Both IsExempt overloads find the creature's network view through the same fallback chain,
 * and any exception answers "not exempt", logged once per session.
 */
using System;
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Whether a creature carries the exemption flag on its ZDO, in which case SoM leaves it alone.
    /// </summary>
    public static class StealthExemption
    {
        public const string ZDOKey = "SoMStealthExempt";

        /// <summary>
        /// Shared by both overloads, so only the first failure of the whole session is logged.
        /// </summary>
        private static bool _reportedFailure;

        public static bool IsExempt(Character c)
        {
            if (c == null) return false;

            try
            {
                return ReadExemptFlag(ResolveView(c));
            }
            catch (Exception ex)
            {
                Report(ex);
                return false;
            }
        }

        public static bool IsExempt(BaseAI ai)
        {
            if (ai == null) return false;

            try
            {
                // An AI whose character cannot be resolved counts as not exempt, and its ZDO is
                // never read.
                if (ResolveCharacter(ai) == null) return false;
                return ReadExemptFlag(ResolveView(ai));
            }
            catch (Exception ex)
            {
                Report(ex);
                return false;
            }
        }

        private static ZNetView ResolveView(Character c)
        {
            ZNetView view = c.m_nview;
            if (view != null) return view;

            // Fallback order: the component's own view first, then the one CreatureRegistry
            // recorded, then a GetComponent lookup.
            CreatureState state;
            if (CreatureRegistry.TryGet(c, out state) && state.View != null) return state.View;

            return c.GetComponent<ZNetView>();
        }

        private static ZNetView ResolveView(BaseAI ai)
        {
            ZNetView view = ai.m_nview;
            if (view != null) return view;

            CreatureState state;
            if (CreatureRegistry.TryGet(ai, out state) && state.View != null) return state.View;

            return ai.GetComponent<ZNetView>();
        }

        private static Character ResolveCharacter(BaseAI ai)
        {
            Character character = ai.m_character;
            if (character != null) return character;

            CreatureState state;
            if (CreatureRegistry.TryGet(ai, out state) && state.Creature != null) return state.Creature;

            return ai.GetComponent<Character>();
        }

        private static bool ReadExemptFlag(ZNetView nview)
        {
            // A missing or invalid view, or a null ZDO, reads as not exempt rather than failing.
            if (nview == null || !nview.IsValid()) return false;

            ZDO zdo = nview.GetZDO();
            if (zdo == null) return false;

            // Only exactly 1 counts: a missing key reads as the default 0, and any other value
            // such as 2 is also not exempt.
            return zdo.GetInt(SoMKeys.ExemptHash, 0) == 1;
        }

        private static void Report(Exception ex)
        {
            if (_reportedFailure) return;
            _reportedFailure = true;

            ShadowsOfMidgard.Log?.LogError(
                "[SoM] StealthExemption.IsExempt threw and answered 'not exempt' (further occurrences " +
                $"suppressed). A creature another mod marked exempt may be simulated by SoM: {ex}");
        }
    }
}
