/*
 * Keeps the dense list of creature states and two indices over the same objects, one by AI and one
 * by Character, both keyed by instance id so a destroyed handle still finds its row. Creatures join
 * from the BaseAI.Awake patch or from the sweep in Tick, which also drops the destroyed and the
 * dead and refreshes every state's owner and liveness flags. Every add or removal bumps
 * StructuralVersion. A removed state is retired: its table goes back to the pool and its awareness
 * row is dropped.
 */
using System.Collections.Generic;

using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Live roster of the creatures this mod knows about.
    /// </summary>
    public static class CreatureRegistry
    {
        private static readonly List<CreatureState> _live = new List<CreatureState>(64);
        private static readonly Dictionary<int, CreatureState> _byAi = new Dictionary<int, CreatureState>(64);
        private static readonly Dictionary<int, CreatureState> _byCharacter = new Dictionary<int, CreatureState>(64);

        public static int Count => _live.Count;

        /// <summary>Changes whenever a state joins or leaves the list.</summary>
        public static int StructuralVersion { get; private set; }

        public static CreatureState At(int index) => _live[index];

        public static bool TryGet(BaseAI ai, out CreatureState state)
        {
            state = null;
            return !ReferenceEquals(ai, null) && _byAi.TryGetValue(ai.GetInstanceID(), out state);
        }

        /// <summary>A read only: an unknown character is never registered here.</summary>
        public static bool TryGet(Character c, out CreatureState state)
        {
            state = null;
            return !ReferenceEquals(c, null) && _byCharacter.TryGetValue(c.GetInstanceID(), out state);
        }

        /// <summary>
        /// Creates the state of a monster or an animal with a living character. Returns the
        /// existing state for a known AI, and null for one it does not take.
        /// </summary>
        public static CreatureState Register(BaseAI ai)
        {
            if (ai == null) return null;
            if (TryGet(ai, out CreatureState known)) return known;
            if (!(ai is MonsterAI) && !(ai is AnimalAI)) return null;

            Character c = ai.m_character != null ? ai.m_character : ai.GetComponent<Character>();
            if (c == null || c.IsDead()) return null;

            var cs = new CreatureState
            {
                Ai = ai,
                Creature = c,
                Monster = ai as MonsterAI,
                Animal = ai as AnimalAI,
                Tf = ai.transform,
                Tracks = Pools.RentTrackTable(),
            };
            Refresh(cs);
            _live.Add(cs);
            _byAi[ai.GetInstanceID()] = cs;
            _byCharacter[c.GetInstanceID()] = cs;
            StructuralVersion++;
            return cs;
        }

        public static void Unregister(BaseAI ai)
        {
            if (!TryGet(ai, out CreatureState cs)) return;
            int i = _live.IndexOf(cs);
            if (i >= 0) RemoveAt(i);
        }

        /// <summary>
        /// Sweeps the game's roster: registers creatures not seen yet, drops the destroyed and the
        /// dead, and refreshes the owner and liveness flags of the rest.
        /// </summary>
        public static void Tick(float now)
        {
            // The fallback rung includes disabled AIs, which Refresh marks as not alive.
            List<BaseAI> all = VanillaBind.Ok(VanillaBind.BaseAI_BaseAIInstances)
                ? BaseAI.BaseAIInstances
                : BaseAI.GetAllInstances();
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    if (all[i] != null && !_byAi.ContainsKey(all[i].GetInstanceID())) Register(all[i]);
                }
            }

            for (int i = _live.Count - 1; i >= 0; i--)
            {
                CreatureState cs = _live[i];
                if (cs.Ai == null || cs.Creature == null || cs.Creature.IsDead()) RemoveAt(i);
                else Refresh(cs);
            }
        }

        public static void Clear()
        {
            for (int i = _live.Count - 1; i >= 0; i--) RemoveAt(i);
        }

        /// <summary>True when this peer owns the creature, so it may hand it a target.</summary>
        public static bool IsAuthoritative(MonsterAI ai)
        {
            if (ai == null) return false;
            ZNetView view = ai.m_nview != null ? ai.m_nview : ai.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.IsOwner();
        }

        private static void Refresh(CreatureState cs)
        {
            if (cs.View == null) cs.View = cs.Ai.m_nview != null ? cs.Ai.m_nview : cs.Ai.GetComponent<ZNetView>();
            cs.IsOwner = cs.ViewValid && cs.View.IsOwner();
            cs.Alive = cs.Ai.isActiveAndEnabled && cs.Creature != null && !cs.Creature.IsDead();
        }

        private static void RemoveAt(int index)
        {
            CreatureState cs = _live[index];
            _live.RemoveAt(index);
            if (!ReferenceEquals(cs.Ai, null)) _byAi.Remove(cs.Ai.GetInstanceID());
            if (!ReferenceEquals(cs.Creature, null)) _byCharacter.Remove(cs.Creature.GetInstanceID());
            cs.Retired = true;
            cs.Alive = false;
            cs.Intent.Invalidate();
            Pools.ReturnTrackTable(ref cs.Tracks);
            AwarenessSystem.Clear(cs.Creature);
            StructuralVersion++;
        }
    }
}
