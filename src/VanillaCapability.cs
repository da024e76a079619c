using HarmonyLib;
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// One vanilla member SoM depends on, and the verdict on it.
    /// </summary>
    public sealed class VanillaCapability
    {
        /// <summary>
        /// The probe's lookup key. LayerMasks queries VanillaBind.Ok with strings such as
        /// "BaseAI.m_viewBlockMask [static field]".
        /// </summary>
        public string Name        { get; }

        public BindImpact Impact  { get; }

        /// <summary>
        /// What SoM's behaviour is once this binding fails.
        /// </summary>
        public string Consequence { get; }

        /// <summary>Did the symbol load.</summary>
        public bool Ok { get; internal set; }

        /// <summary>The probe's detail, or the load error, once probed.</summary>
        public string Detail { get; internal set; }

        internal VanillaCapability(string name, BindImpact impact, string consequence)
        {
            Name        = name;
            Impact      = impact;
            Consequence = consequence;
            // Starts as failed until a probe sets it, so an unprobed capability never reads as
            // available.
            Ok          = false;
            Detail      = "not probed";
        }
    }
}
