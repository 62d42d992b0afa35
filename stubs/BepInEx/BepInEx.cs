// Stand-in for BepInEx 5, the game's mod loader, which no registry serves: it starts the preloader
// patchers, then its chainloader loads the plugins.
using System;
using System.IO;
using System.Reflection;
namespace BepInEx
{
  public static class Paths
  {
    public static string GameRootPath { get; set; }
    public static string ManagedPath => Path.Combine( GameRootPath, "valheim_Data", "Managed" );
    public static string CachePath => Path.Combine( GameRootPath, "BepInEx", "cache" );
    public static string PluginPath => Path.Combine( GameRootPath, "BepInEx", "plugins" );
  }
}
namespace BepInEx.Bootstrap
{
  public static class Chainloader
  {
    public static void Start()
    {
      // Loads every top-level DLL here without a metadata scan, while BepInEx 5 also searches
      // subfolders and loads only assemblies that hold plugins.
      foreach ( var file in Directory.GetFiles( Paths.PluginPath, "*.dll" ) )
        Console.WriteLine( $"[Info   :   BepInEx] Loaded {Assembly.LoadFile( file ).Location}" );
    }

    public static void Main( string[] args )
    {
      Paths.GameRootPath = Path.GetFullPath( args[0] );
      foreach ( var file in Directory.GetFiles( Path.Combine( Paths.GameRootPath, "BepInEx", "patchers" ), "*.dll" ) )
        foreach ( var type in Assembly.LoadFile( file ).GetExportedTypes() )
          if ( type.GetProperty( "TargetDLLs", BindingFlags.Public | BindingFlags.Static ) != null )
            type.GetMethod( "Initialize", BindingFlags.Public | BindingFlags.Static )?.Invoke( null, null );
      Start();
    }
  }
}
