/*
 * Holds the build version string and an enum of four directive sources.
 */
using System;

namespace ShadowsOfMidgard;

internal static class SoMBuild
{
	internal const string Version = "2.0.9";
}

public enum DirectiveSource
{
	Unresolved,
	Inert,
	NoZdo,
	Zdo
}
