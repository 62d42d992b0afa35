/*
 * Looks up plugin files by name and content hash against a fixed list of known builds, all gated
 * on the name equalling BuildTarget.TargetFile. TryGetNativeBuild reports a build with only a
 * description and no repair, while TryGet hands back an action that patches a loaded Cecil
 * assembly, with a second AssemblyDefinition passed along. RepairTerrainDescriptions checks one
 * method's IL layout before it changes anything, so an unexpected build throws instead of being
 * patched.
 */
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.Reflection;
namespace ValheimThreeCompatibility;

public static class RepairCatalog
{
  /// <summary>
  /// Names and hashes compare case-insensitively, and a non-null description is what makes this
  /// return true.
  /// </summary>
  public static bool TryGetNativeBuild( string fileName, string hash, out string description )
  {
    description = null!;
    if ( !String.Equals( fileName, BuildTarget.TargetFile, StringComparison.OrdinalIgnoreCase ) )
      return false;
    if ( String.Equals( fileName, "QuickTeleport.dll", StringComparison.OrdinalIgnoreCase ) && String.Equals( hash, "C975F95FA5DD8634C9D8301070DC098339688A8943ACCD96EB916D65DC1ABEB9", StringComparison.OrdinalIgnoreCase ) )
      description = "QuickTeleport 2.0.4";
    return description != null;
  }

  /// <summary>
  /// The checks run in sequence and a later match would overwrite repair, but every name-and-hash
  /// pair differs, so at most one action is chosen.
  /// </summary>
  public static bool TryGet( string fileName, string hash, out Action<AssemblyDefinition, AssemblyDefinition> repair )
  {
    repair = null!;
    if ( !fileName.Equals( BuildTarget.TargetFile, StringComparison.OrdinalIgnoreCase ) )
      return false;
    if ( fileName.Equals( "CreatureLevelControl.dll", StringComparison.OrdinalIgnoreCase ) && hash.Equals( "601739B998F956BC49A871A4B0C7761E1F6389E5F8604D3234868F9E92D2761E", StringComparison.OrdinalIgnoreCase ) )
      repair = ( a, g ) => new Repairs( a, g ).Creature();
    if ( fileName.Equals( "TerrainTools.dll", StringComparison.OrdinalIgnoreCase ) && hash.Equals( "BE8F51E45BAFA1C6B9BC2587360A22B4D33D69516EDF191A46383DE18E608D15", StringComparison.OrdinalIgnoreCase ) )
      repair = ( a, g ) => new Repairs( a, g ).Terrain();
    if ( fileName.Equals( "TerrainTools.dll", StringComparison.OrdinalIgnoreCase ) && hash.Equals( "E4E790CEE60AEF94B1EA36725BC93F4A1CA98AD52A0BA6038310FE748C86749B", StringComparison.OrdinalIgnoreCase ) )
      repair = ( a, _ ) => RepairTerrainDescriptions( a );
    if ( fileName.Equals( "QuickTeleport.dll", StringComparison.OrdinalIgnoreCase ) && hash.Equals( "25283FA2010A0EE8AD9A1B921FF7F447AE5C63406F46FFAB9F5949E782A318D2", StringComparison.OrdinalIgnoreCase ) )
      repair = ( a, g ) => new Repairs( a, g ).Teleport();
    return repair != null;
  }

  private static void RepairTerrainDescriptions( AssemblyDefinition target )
  {
    // SingleOrDefault also throws if more than one static two-string SetDescription overload
    // exists.
    var type = target.MainModule.GetType( "TerrainTools.Core.InitManager" );
    var method = type?.Methods.SingleOrDefault( m => m.Name == "SetDescription" && m.IsStatic && m.Parameters.Count == 2 && m.Parameters.All( p => p.ParameterType.FullName == "System.String" ) );
    if ( method == null || !method.HasBody )
      throw new InvalidOperationException( "Missing reviewed TerrainTools description method." );
    // Exactly one op_Implicit call must exist, so the branch after it is the one edited.
    var tests = method.Body.Instructions.Where( i => i.OpCode == OpCodes.Call && i.Operand is MethodReference r && r.FullName == "System.Boolean UnityEngine.Object::op_Implicit(UnityEngine.Object)" ).ToArray();
    if ( tests.Length != 1 )
      throw new InvalidOperationException( "Unexpected TerrainTools description validity test." );
    var branch = tests[0].Next;
    // Requires brtrue.s jumping to the message load, with the fall-through doing ldloc.0, ldarg.1,
    // stfld Piece::m_description.
    if ( branch == null || branch.OpCode != OpCodes.Brtrue_S || !( branch.Operand is Instruction landing ) || landing.OpCode != OpCodes.Ldstr || !Equals( landing.Operand, "Could not set description for: " ) || branch.Next.OpCode != OpCodes.Ldloc_0 || branch.Next.Next.OpCode != OpCodes.Ldarg_1 || branch.Next.Next.Next.OpCode != OpCodes.Stfld || !( branch.Next.Next.Next.Operand is FieldReference f ) || f.FullName != "System.String Piece::m_description" )
      throw new InvalidOperationException( "Unexpected TerrainTools description branch layout." );
    // Now a true test falls through to store the second argument as the description, and a false
    // test jumps to the message.
    branch.OpCode = OpCodes.Brfalse_S;
  }
}
