/*
 * Groups compile-time string constants for a target's name, version and file name.
 */
namespace ValheimThreeCompatibility;

internal static class BuildTarget
{
    public const string Name = "AdvancedTerrainCompatibility";
    public const string Version = "1.0.3";
    public const string TargetFile = "TerrainTools.dll";
}
