/*
 * Builds raycast layer masks from layer names looked up at runtime and caches the results.
 * ViewBlock reads vanilla's BaseAI.m_viewBlockMask; while that value is still 0 it answers with a
 * fallback built from a fixed name list, and the first nonzero value is bound for good and
 * compared bit by bit against that fallback. Vegetation and Shadow are built on first access from
 * their own name lists, with every missing name logged.
 */
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Physics layer masks for SoM's own raycasts, built from symbolic layer
    /// NAMES - never from raw indices.
    ///
    /// ViewBlock follows vanilla's BaseAI.m_viewBlockMask once vanilla has
    /// assigned it; until then it answers with a hardcoded fallback rung, and
    /// the two are compared once so a disagreement is reported.
    /// </summary>
    public static class LayerMasks
    {
        private static readonly string[] ViewBlockLayerNames =
            { "Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle" };

        private static readonly string[] VegetationLayerNames =
            { "Default", "static_solid", "Default_small", "piece" };

        private static readonly string[] ShadowLayerNames =
            { "Default", "piece", "piece_nonsolid", "static_solid", "terrain" };

        /// <summary>
        /// -1 marks a mask not yet built; a built mask of 0 is cached like any other, because the
        /// rebuild test is &lt; 0.
        /// </summary>
        private static int _vegetation = -1;
        private static int _shadow     = -1;

        /// <summary>
        /// Holds vanilla's value only once _viewBlockAuthoritative is set; _fallbackUses counts the
        /// answers given from the fallback before then, for the disagreement report.
        /// </summary>
        private static int _viewBlock;
        private static bool _viewBlockAuthoritative;
        private static int _fallbackUses;
        private static bool _fallbackWarned;
        private static bool _readFailed;
        private static int _fallback;
        private static bool _fallbackBuilt;

        /// <summary>The line-of-sight cast mask. Never empty: a zero mask casts at
        /// nothing, and creatures would see the player through walls.</summary>
        public static int ViewBlock
        {
            get
            {
                if (_viewBlockAuthoritative) return _viewBlock;
                return ResolveViewBlock();
            }
        }

        /// <summary>True once ViewBlock is bound to vanilla's own mask.</summary>
        public static bool ViewBlockAuthoritative => _viewBlockAuthoritative;

        /// <summary>
        /// Runs on every ViewBlock read until vanilla's mask is bound. The read is tried only if no
        /// earlier read threw and either the capability probe has not run or it cleared
        /// BaseAI_ViewBlockMask; after a throw, every later answer comes from the fallback.
        /// </summary>
        private static int ResolveViewBlock()
        {
            int fallback = Fallback;
            int vanilla = 0;
            if (!_readFailed &&
                (!VanillaBind.Probed || VanillaBind.Ok(VanillaBind.BaseAI_ViewBlockMask)))
            {
                try { vanilla = ReadVanillaViewBlockMask(); }
                catch (System.Exception ex)
                {
                    _readFailed = true;
                    ShadowsOfMidgard.Log?.LogError(
                        "[SoM/LayerMasks] BaseAI.m_viewBlockMask could not be read; falling back to the hardcoded " +
                        "layer list permanently. SoM's LOS cast can no longer be proven to match vanilla's. " +
                        ex.GetType().Name + ": " + ex.Message);
                }
            }

            // A 0 read means no BaseAI.Awake has assigned the mask yet; each such call is counted,
            // and the warning is logged only the first time.
            if (vanilla == 0)
            {
                _fallbackUses++;
                if (!_fallbackWarned)
                {
                    _fallbackWarned = true;
                    ShadowsOfMidgard.Log?.LogWarning(
                        "[SoM/LayerMasks] ViewBlock requested before the first BaseAI.Awake assigned " +
                        "BaseAI.m_viewBlockMask (live BaseAI count: " + LiveAiCountSafe() + "). Using the hardcoded rung " +
                        "[" + Describe(fallback) + "] until vanilla publishes its own. This is expected once at world load.");
                }
                return fallback;
            }

            // From here the ViewBlock getter returns _viewBlock directly, so binding and the
            // comparison happen once per session.
            _viewBlock = vanilla;
            _viewBlockAuthoritative = true;
            CompareDerivations(vanilla, fallback);
            return vanilla;
        }

        /// <summary>
        /// Kept in its own non-inlined method so that a failure to resolve the BaseAI member
        /// surfaces when this method is called, inside the caller's try, rather than when the
        /// caller is compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int ReadVanillaViewBlockMask()
        {
            return BaseAI.m_viewBlockMask;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int LiveAiCountSafe()
        {
            // Used only in the warning text; any failure reading the instance list reports -1.
            try { return BaseAI.BaseAIInstances.Count; }
            catch { return -1; }
        }

        private static void CompareDerivations(int vanilla, int fallback)
        {
            if (vanilla == fallback)
            {
                ShadowsOfMidgard.Log?.LogInfo(
                    "[SoM/LayerMasks] ViewBlock bound to BaseAI.m_viewBlockMask = 0x" + vanilla.ToString("X") +
                    " [" + Describe(vanilla) + "]; hardcoded rung agrees.");
                return;
            }

            // missedByRung holds bits vanilla sets that the fallback lacks, extraInRung the
            // reverse. With vanilla 0b1011 and fallback 0b0011, missedByRung is 0b1000 and
            // extraInRung is 0.
            int missedByRung = vanilla & ~fallback;
            int extraInRung  = fallback & ~vanilla;
            var sb = new System.Text.StringBuilder(320);
            sb.Append("[SoM/LayerMasks] VIEW-BLOCK MASK DISAGREEMENT. Vanilla 0x").Append(vanilla.ToString("X"))
              .Append(" [").Append(Describe(vanilla)).Append("] vs SoM's hardcoded rung 0x").Append(fallback.ToString("X"))
              .Append(" [").Append(Describe(fallback)).Append("].");
            if (missedByRung != 0)
                sb.Append(" Layers vanilla blocks sight on that the rung MISSES: [").Append(Describe(missedByRung))
                  .Append("] - the rung would have let creatures see through them.");
            if (extraInRung != 0)
                sb.Append(" Layers the rung blocks on that vanilla does NOT: [").Append(Describe(extraInRung)).Append("].");
            sb.Append(" Now using vanilla's value. Update LayerMasks.ViewBlockLayerNames to match.");
            if (_fallbackUses > 0)
                sb.Append(' ').Append(_fallbackUses)
                  .Append(" line-of-sight question(s) were already answered against the stale rung this session.");
            ShadowsOfMidgard.Log?.LogError(sb.ToString());
        }

        private static int Fallback
        {
            get
            {
                if (_fallbackBuilt) return _fallback;
                // Set before building, so the names are resolved and any missing ones logged only
                // once.
                _fallbackBuilt = true;
                _fallback = BuildMask("ViewBlock fallback", ViewBlockLayerNames);
                if (_fallback == 0)
                {
                    // Over-blocking is acceptable; a zero mask would let creatures see through walls.
                    _fallback = Physics.DefaultRaycastLayers;
                    ShadowsOfMidgard.Log?.LogError(
                        "[SoM/LayerMasks] Not one of SoM's view-block layer names exists in this build. Falling back " +
                        "to Physics.DefaultRaycastLayers, which over-blocks sight. Stealth will be far too easy until " +
                        "this is fixed - but a zero mask would make every creature see through walls, and perceiving " +
                        "MORE than vanilla is the one failure mode that is never acceptable.");
                }
                return _fallback;
            }
        }

        public static int Vegetation
        {
            get
            {
                if (_vegetation < 0) _vegetation = BuildMask("Vegetation sampler", VegetationLayerNames);
                return _vegetation;
            }
        }

        public static int Shadow
        {
            get
            {
                if (_shadow < 0) _shadow = BuildMask("Shadow ray", ShadowLayerNames);
                return _shadow;
            }
        }

        /// <summary>
        /// ORs in 1 &lt;&lt; index for each name Unity resolves; NameToLayer gives -1 for an
        /// unknown name, and a thrown lookup is treated the same. All missing names are joined into
        /// one error line, and the mask comes back without them, 0 if none resolved.
        /// </summary>
        private static int BuildMask(string label, string[] names)
        {
            int mask = 0;
            string missing = null;
            for (int i = 0; i < names.Length; i++)
            {
                int idx;
                try { idx = LayerMask.NameToLayer(names[i]); }
                catch { idx = -1; }
                if (idx < 0) { missing = missing == null ? names[i] : missing + ", " + names[i]; continue; }
                mask |= 1 << idx;
            }
            if (missing != null)
                ShadowsOfMidgard.Log?.LogError("[SoM/LayerMasks] " + label + ": layer name(s) absent from this game build: " +
                              missing + ". The mask is short by those layers - SoM and vanilla will " +
                              "disagree about anything on them.");
            return mask;
        }

        /// <summary>
        /// Lists the set bits from layer 0 upward by name, using "layerN" where a layer has no
        /// name; mask 0x5 lists layers 0 and 2.
        /// </summary>
        public static string Describe(int mask)
        {
            if (mask == 0) return "<empty>";
            var sb = new System.Text.StringBuilder(64);
            for (int i = 0; i < 32; i++)
            {
                if ((mask & (1 << i)) == 0) continue;
                if (sb.Length > 0) sb.Append(", ");
                string n = null;
                try { n = LayerMask.LayerToName(i); } catch { }
                if (string.IsNullOrEmpty(n)) sb.Append("layer").Append(i);
                else sb.Append(n);
            }
            return sb.ToString();
        }
    }
}
