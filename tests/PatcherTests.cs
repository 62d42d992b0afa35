using System;
using System.IO;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Bootstrap;
using Mono.Cecil;
using ValheimThreeCompatibility;
using Xunit;

public class PatcherTests
{
  [Fact]
  public void TerrainRepairBindsPrefixToSettings()
  {
    using var mod = AssemblyDefinition.ReadAssembly( typeof( PatcherTests ).Assembly.Location );
    using var patcher = AssemblyDefinition.ReadAssembly( typeof( Repairs ).Assembly.Location );
    // The patcher assembly has no TerrainComp, so Terrain throws before it edits anything and mod
    // stays unchanged for the next step.
    Assert.Throws<InvalidOperationException>( () => new Repairs( mod, patcher ).Terrain() );
    Assert.True( RepairCatalog.TryGet( "TerrainTools.dll", "be8f51e45bafa1c6b9bc2587360a22b4d33d69516edf191a46383de18e608d15", out var repair ) );
    // The test assembly serves as both mod and game, since it defines the prefix and TerrainComp.
    repair( mod, mod );
    var stream = new MemoryStream();
    mod.Write( stream );
    stream.Position = 0;
    // A new unnamed context lets the rewritten copy load next to the already loaded test assembly
    // of the same identity.
    var loaded = new AssemblyLoadContext( null ).LoadFromStream( stream );
    var settings = Activator.CreateInstance( loaded.GetType( "TerrainOp+Settings" ) );
    var prefix = loaded.GetType( "TerrainTools.Helpers.PreciseTerrainModifier" ).GetMethod( "PaintClearedPrefix" );
    // The argument 1 is worldPos, and the values 4 and 2 come from the Settings field defaults,
    // which shows the prefix now reads them from settings.
    Assert.Equal( "1 4 2", prefix.Invoke( null, new object[] { 1f, settings } ) );
  }

  [Fact]
  public void UnknownTerrainToolsLoadsUnchangedWithWarning()
  {
    Paths.GameRootPath = Directory.CreateTempSubdirectory().FullName;
    Directory.CreateDirectory( Paths.PluginPath );
    File.Copy( typeof( PatcherTests ).Assembly.Location, Path.Combine( Paths.PluginPath, "TerrainTools.dll" ) );
    var output = new StringWriter();
    Console.SetOut( output );
    // This patches Chainloader.Start for the whole process, so the Start call below goes through
    // Loader.Load.
    Loader.Initialize();
    Chainloader.Start();
    Assert.Contains( "No repair is known for TerrainTools.dll", output.ToString() );
  }
}

public class TerrainOp
{
  public class Settings
  {
    public float m_paintRadius = 4;
    public int m_paintType = 2;
    public bool m_paintHeightCheck = true;
  }
}

public class TerrainComp
{
  /// <summary>
  /// The parameter is named settings, so the repair names its added parameter settings too.
  /// </summary>
  public void PaintCleared( float worldPos, TerrainOp.Settings settings )
  {
  }
}

namespace TerrainTools.Helpers
{
  public static class PreciseTerrainModifier
  {
    public static string PaintClearedPrefix( float worldPos, float radius, int paintType, bool heightCheck )
    {
      // The heightCheck parameter is left out of the result, so the test only checks radius and
      // paintType.
      return $"{worldPos} {radius} {paintType}";
    }
  }
}
