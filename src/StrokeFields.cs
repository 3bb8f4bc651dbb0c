/*
 * Turns an earthwork kind and a chosen surface into the tool parameters a repaint writes, without
 * reading anything from the game. StrokePlan.For returns null for the path, road and restore
 * kinds. For the levelling kinds it builds a surface plan through Paint and Typed and turns biome
 * writing off. KeepItems adds a zero radius on top. StrokeFields carries the result, and a null
 * property means that tool field is left as it is.
 */
using System;
using SSSGame;

namespace AskaTidyTerrain;

/// <summary>
/// The settings a player's paint is run with: the parameters to put a tool in. A field left null is
/// not written, and the tool keeps its own value there.
/// </summary>
public sealed class StrokeFields
{
   public bool?        SetTerrainType    { get; set; }
   public TerrainType? TerrainType       { get; set; }
   public bool?        SetVegetationMask { get; set; }
   public bool?        ClearVegetation   { get; set; }
   public bool?        SetBiomeType      { get; set; }
   public float?       Radius            { get; set; }
}

/// <summary>
/// The choices behind each earthwork kind's repaint: painting on its kind over the ground that is
/// already there. Nothing here reads the game, so it is checked on its own.
/// </summary>
public static class StrokePlan
{
   public static StrokeFields For(EarthworkKind kind, Surface surface)
   {
      switch (kind)
      {
         case EarthworkKind.PathMaker:
         case EarthworkKind.RoadPlanner:
         case EarthworkKind.Restore:
            // These kinds get no plan, so they are not repainted.
            return null;

         case EarthworkKind.LevelField:
         case EarthworkKind.Slope:
         case EarthworkKind.Ramp:
         case EarthworkKind.Terrace:
         case EarthworkKind.Level:
            var plan = Paint(surface);
            // Example: Terrace with Bare gives terrain type Natural, vegetation mask set and
            // cleared, and the biome write false, with the radius left null.
            plan.SetBiomeType = false;
            return plan;

         default:
            // Any other kind value throws rather than pick a plan.
            throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
      }
   }

   /// <summary>
   /// A paint plan runs with a zero radius.
   /// </summary>
   public static void KeepItems(StrokeFields plan)
   {
      plan.Radius = 0f;
   }

   private static StrokeFields Paint(Surface surface)
   {
      switch (surface)
      {
         case Surface.Dirt:
            return Typed(TerrainType.Dirt, clearVegetation: true);

         case Surface.Natural:
            return Typed(TerrainType.Natural, clearVegetation: false);

         // Bare uses the Natural terrain type too and differs only by clearing vegetation.
         case Surface.Bare:
            return Typed(TerrainType.Natural, clearVegetation: true);

         case Surface.Path:
            return Typed(TerrainType.Path, clearVegetation: true);

         case Surface.Road:
            return Typed(TerrainType.Road, clearVegetation: true);

         default:
            throw new ArgumentOutOfRangeException(nameof(surface), surface, null);
      }
   }

   /// The kind-and-clear plan.
   private static StrokeFields Typed(TerrainType type, bool clearVegetation)
   {
      // Radius and SetBiomeType stay null here; For and KeepItems fill them in.
      return new StrokeFields
      {
         SetTerrainType    = true,
         TerrainType       = type,
         SetVegetationMask = true,
         ClearVegetation   = clearVegetation
      };
   }
}
