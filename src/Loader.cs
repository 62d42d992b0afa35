/*
 * Reroutes plugin loading so that listed plugin builds are rewritten before the runtime loads
 * them. Initialize puts a Harmony transpiler on Chainloader.Start that turns its
 * Assembly.LoadFile(string) calls into calls to Load. Load hashes each file and checks
 * RepairCatalog: a native build is logged, a build with a known repair is rewritten against
 * assembly_valheim.dll into a cache copy that is loaded instead, and anything else loads
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Mono.Cecil;
namespace ValheimThreeCompatibility;

/// <summary>
/// BepInEx 5 preloader patcher that repairs known plugin builds as they load; it patches no game assembly in place.
/// </summary>
public static class Loader
{
  /// <summary>
  /// Empty, so the preloader never hands an assembly to Patch; Initialize is the only entry point
  /// that does work.
  /// </summary>
  public static IEnumerable<string> TargetDLLs { get; } = [];

  public static void Patch( AssemblyDefinition assembly ) { }

  public static void Initialize()
  {
    new Harmony( BuildTarget.Name ).Patch( AccessTools.Method( typeof( Chainloader ), nameof( Chainloader.Start ) ), transpiler: new HarmonyMethod( typeof( Loader ), nameof( Transpiler ) ) );
  }

  private static IEnumerable<CodeInstruction> Transpiler( IEnumerable<CodeInstruction> instructions )
  {
    return instructions.MethodReplacer( AccessTools.Method( typeof( Assembly ), nameof( Assembly.LoadFile ), [ typeof( string ) ] ), AccessTools.Method( typeof( Loader ), nameof( Load ) ) );
  }

  public static Assembly Load( string path )
  {
    var fileName = Path.GetFileName( path );
    var hash = Sha256( path );
    if ( RepairCatalog.TryGetNativeBuild( fileName, hash, out var description ) )
      Console.WriteLine( $"[{BuildTarget.Name}] {fileName} is {description}." );
    else if ( RepairCatalog.TryGet( fileName, hash, out var repair ) )
    {
      var copy = Path.Combine( Directory.CreateDirectory( Path.Combine( Paths.CachePath, BuildTarget.Name ) ).FullName, fileName );
      // Both definitions are disposed before the copy is loaded, and the copy goes to a separate
      // cache folder, so the original file is only read.
      using ( var mod = AssemblyDefinition.ReadAssembly( path ) )
      using ( var game = AssemblyDefinition.ReadAssembly( Path.Combine( Paths.ManagedPath, "assembly_valheim.dll" ) ) )
      {
        repair( mod, game );
        mod.Write( copy );
      }
      Console.WriteLine( $"[{BuildTarget.Name}] Loading {fileName} from its repaired copy {copy}" );
      path = copy;
    }
    else if ( fileName.Equals( BuildTarget.TargetFile, StringComparison.OrdinalIgnoreCase ) )
      Console.WriteLine( $"[{BuildTarget.Name}] No repair is known for {fileName} sha256 {hash}; loading it unchanged." );
    // This call is not rerouted, because only Chainloader.Start is transpiled.
    return Assembly.LoadFile( path );
  }

  private static string Sha256( string path )
  {
    // Reads the whole file into memory and returns 64 uppercase hex digits.
    return Convert.ToHexString( SHA256.HashData( File.ReadAllBytes( path ) ) );
  }
}
