/*
 * Rewrites a plugin's Harmony prefix so that it binds to the game's current method signature.
 * Terrain finds the prefix in the mod assembly and the TerrainOp.Settings parameter of
 * TerrainComp.PaintCleared in the game assembly. It then replaces three scalar parameters with
 * that one parameter, and each former argument load becomes a load of the matching settings field.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
namespace ValheimThreeCompatibility;

public class Repairs
{
  private readonly AssemblyDefinition mod;
  private readonly AssemblyDefinition game;

  public Repairs( AssemblyDefinition mod, AssemblyDefinition game )
  {
    this.mod = mod;
    this.game = game;
  }

  /// <summary>
  /// Harmony binds the prefix's arguments by name, and TerrainComp.PaintCleared now passes them in one TerrainOp.Settings.
  /// </summary>
  public void Terrain()
  {
    var prefix = mod.MainModule.GetType( "TerrainTools.Helpers.PreciseTerrainModifier" )?.Methods.SingleOrDefault( m => m.Name == "PaintClearedPrefix" && m.IsStatic );
    var settings = game.MainModule.GetType( "TerrainComp" )?.Methods.FirstOrDefault( m => m.Name == "PaintCleared" )?.Parameters.SingleOrDefault( p => p.ParameterType.FullName == "TerrainOp/Settings" );
    // All lookups happen before any edit, so a failed lookup throws and leaves the mod assembly as
    // it was read.
    if ( prefix == null || !prefix.HasBody || settings == null )
      throw new InvalidOperationException( "Missing reviewed TerrainTools paint prefix." );
    var fields = settings.ParameterType.Resolve().Fields;
    var moves = new[] { ( "radius", "m_paintRadius" ), ( "paintType", "m_paintType" ), ( "heightCheck", "m_paintHeightCheck" ) }.Select( n => ( old: prefix.Parameters.Single( p => p.Name == n.Item1 ), field: mod.MainModule.ImportReference( fields.Single( f => f.Name == n.Item2 ) ) ) ).ToArray();
    // This takes the game's parameter name, because Harmony binds by name. It is appended before
    // the old parameters are removed.
    var added = new ParameterDefinition( settings.Name, ParameterAttributes.None, mod.MainModule.ImportReference( settings.ParameterType ) );
    prefix.Parameters.Add( added );
    var body = prefix.Body;
    // Expands ldarg.1 and similar forms to Ldarg with a ParameterDefinition operand. The match
    // below then works by reference, and indices may shift until OptimizeMacros encodes them
    // again.
    body.SimplifyMacros();
    foreach ( var ( old, field ) in moves )
    {
      foreach ( var load in body.Instructions.Where( i => i.Operand == old ).ToArray() )
      {
        // An ldarga or starg of the parameter cannot become a field load, so any use other than
        // Ldarg is refused.
        if ( load.OpCode != OpCodes.Ldarg )
          throw new InvalidOperationException( "Unexpected TerrainTools paint argument use." );
        load.Operand = added;
        body.GetILProcessor().InsertAfter( load, Instruction.Create( OpCodes.Ldfld, field ) );
      }
      // Example: (worldPos, radius, paintType, heightCheck) ends as (worldPos, settings), and
      // ldarg radius becomes ldarg settings; ldfld m_paintRadius.
      prefix.Parameters.Remove( old );
    }
    body.OptimizeMacros();
  }

  // TryGet never reaches these in this build; they belong to the builds made for those mods.
  public void Creature()
  {
    throw new NotSupportedException();
  }

  public void Teleport()
  {
    throw new NotSupportedException();
  }
}
