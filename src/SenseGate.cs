/*
 * Answers questions about one creature's track of one player: whether the track exists and is in
 * play, whether it was ever measured, and what sight and hearing report. Sight and Hearing assert
 * a negative from any measured track but a positive only while Budget.PositiveIsTrustworthy holds,
 * and Sense merges the two. MistVisionOf reads the mist-vision flag that Sight and Sense take as
 * an argument.
 */
using System.Runtime.CompilerServices;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Predicates over a creature's track of a player: whether the track can be
    /// resolved, whether it was ever measured, and what sight and hearing say.
    /// </summary>
    public static class SenseGate
    {
        /// <summary>
        /// Resolves the observer's creature state and the track slot for a player
        /// target; false whenever the target is not ours to drive.
        /// </summary>
        public static bool TryResolve(
            BaseAI observer, Character target, out CreatureState cs, out int slot)
        {
            // The outputs are set first, so every return leaves them assigned; cs can still be
            // filled when a later check returns false, so read them only on true.
            cs = null;
            slot = -1;
            // While perception is off, nothing resolves and no track is consulted.
            if (!Runtime.Perceiving) return false;

            if (observer == null || target == null) return false;
            if (!target.IsPlayer()) return false;
            if (!CreatureRegistry.TryGet(observer, out cs) || cs == null) return false;

            Character ai = cs.Creature;
            if (ai == null || ai.IsDead() || ai.IsTamed()) return false;
            if (cs.IsExempt) return false;
            if (StealthExemption.IsExempt(observer)) return false;

            long playerId = PlayerRegistry.IdOf(target as Player);
            // An id of 0 means the player is not registered.
            if (playerId == 0L) return false;

            TrackTable tracks = cs.Tracks;
            if (tracks == null) return false;
            if (!tracks.TryGet(playerId, out slot)) return false;

            return true;
        }

        /// <summary>
        /// A track written at least once is material; a never-measured one is
        /// not. "Measured" is LastEvalTime exceeding 0.
        /// </summary>
        public static bool Measured(in Track trk) => trk.LastEvalTime > 0f;

        /// <summary>
        /// Sight's opinion. A negative is asserted outright; a positive only while
        /// it is trustworthy and sight may be asserted under the mist rule.
        /// </summary>
        public static SenseOpinion Sight(in Track trk, float now, bool mistVision)
        {
            if (!Measured(in trk)) return SenseOpinion.None;
            // The negative is checked before trust, so even a stale "cannot see" is still asserted
            // as No.
            if (!trk.CanSee) return SenseOpinion.No;
            if (!Budget.PositiveIsTrustworthy(in trk, now)) return SenseOpinion.None;
            // A trustworthy positive still yields None when the mist rule forbids asserting sight.
            if (!Perception.MayAssertPositiveSight(mistVision)) return SenseOpinion.None;
            return SenseOpinion.Yes;
        }

        /// <summary>
        /// Hearing's opinion, with the same asymmetric staleness rules: a negative
        /// outright, a positive only while it is trustworthy.
        /// </summary>
        public static SenseOpinion Hearing(in Track trk, float now)
        {
            if (!Measured(in trk)) return SenseOpinion.None;
            // Same order as sight: a stale "cannot hear" is still No.
            if (!trk.CanHear) return SenseOpinion.No;
            if (!Budget.PositiveIsTrustworthy(in trk, now)) return SenseOpinion.None;
            return SenseOpinion.Yes;
        }

        /// <summary>
        /// The combined opinion: Yes when either sense says Yes, No when both say
        /// No, otherwise None.
        /// </summary>
        public static SenseOpinion Sense(in Track trk, float now, bool mistVision)
        {
            if (!Measured(in trk)) return SenseOpinion.None;
            SenseOpinion sight = Sight(in trk, now, mistVision);
            SenseOpinion hear  = Hearing(in trk, now);
            // A positive from either sense wins; for example, sight None (stale) with hearing Yes
            // gives Yes, while sight No with hearing None gives None.
            if (sight == SenseOpinion.Yes || hear == SenseOpinion.Yes) return SenseOpinion.Yes;
            if (sight == SenseOpinion.No && hear == SenseOpinion.No) return SenseOpinion.No;
            return SenseOpinion.None;
        }

        /// <summary>
        /// Mist vision for a creature: the BaseAI flag where it can be read, or
        /// the creature profile's MistVision flag.
        /// </summary>
        public static bool MistVisionOf(CreatureState cs)
        {
            if (cs == null) return false;
            BaseAI ai = cs.Ai;
            // The BaseAI flag is read only when VanillaBind.MistVisionReadable; otherwise this
            // part is false and the profile alone decides.
            bool live  = ai != null && VanillaBind.MistVisionReadable && ai.m_mistVision;
            // An empty DirProfile falls back to ProfileTable.Default; a named profile that comes
            // back null adds nothing.
            AIProfile profile = string.IsNullOrEmpty(cs.DirProfile)
                ? ProfileTable.Default
                : ProfileTable.Get(cs.DirProfile);
            return live || (profile != null && profile.MistVision);
        }
    }
}
