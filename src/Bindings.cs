/*
 * Declares two enums: four binding impact levels and a three-valued sense opinion.
 */
using HarmonyLib;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ShadowsOfMidgard;

public enum BindImpact
{
	Fatal,
	FeatureOff,
	TermDegraded,
	Advisory,
}

public enum SenseOpinion { None, No, Yes }
