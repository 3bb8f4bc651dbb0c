/*
 * Repaints the ground under a hoed earthwork stroke by rewriting a HeightmapTool's paint
 * parameters for a while. The level-tile and level-section prefixes clear any leftover plan, read
 * the interaction's earthwork kind and surface through TryPlan, and store the chosen plan with the
 * native pointer of the interaction's tool. Their finalizers clear both again, whether the
 * original returns or throws. Apply saves the tool's current values, but only for the fields a
 * plan writes, and then writes them; AfterToolStroke, run from the spline finalizer, writes those
 * values back. All of this state is static, so only one stroke is tracked at a time.
 */
using System;
using System.Diagnostics;
using BepInEx.Logging;
using HarmonyLib;
using SSSGame;
using UnityEngine;

namespace AskaTidyTerrain;

/// The hoe's paint on earthwork. A hoed interaction's prefix picks the stroke plan for its earthwork
/// and surface and pins it to the interaction's tool; the finalizers disarm it again, whether the call
/// returns or throws. A tool whose fields were changed for a stroke gets them back afterwards.
internal static partial class StrokeHook
{
   // What the fields are set to and are set back to afterwards (only the ones the plan sets).
   private struct Saved
   {
      /// <summary>
      /// Each field is null when the plan leaves that tool field alone, so Restore writes back
      /// exactly what Apply overwrote and nothing more.
      /// </summary>
      public bool? SetTerrainType;
      public TerraformingMap.TerrainType? TerrainType;
      public bool? SetVegetationMask;
      public bool? ClearVegetation;
      public bool? SetBiomeType;
      public float? Radius;
   }

   // Which tool a begun stroke is on; zero while none is armed.
   private static nint _fieldTool;

   // The fields a begun stroke is on with, and the parameters it leaves a tool in; AfterToolStroke puts
   // the record back once the run returns or throws.
   private static StrokeFields _plan;
   /// <summary>
   /// The tool Apply last wrote to, or null once AfterToolStroke has taken it; it decides whether
   /// there is anything to put back.
   /// </summary>
   private static HeightmapTool _changed;
   private static Saved          _saved;

   /// One column per surface in the plan tables.
   private static readonly int SurfaceCount = Enum.GetValues(typeof(Surface)).Length;

   /// <summary>
   /// Indexed first by earthwork kind and then by surface, each sized from its enum's value count,
   /// so every kind-and-surface pair has one slot.
   /// </summary>
   private static readonly StrokeFields[,] _plans      = new StrokeFields[Enum.GetValues(typeof(EarthworkKind)).Length, SurfaceCount];
   private static readonly StrokeFields[,] _paintPlans = new StrokeFields[_plans.GetLength(0), SurfaceCount];

   /// A level tile's stroke is armed with the plan for its earthwork.
   public static bool TryLevelTilePrefix(TerraformingFieldInteraction __instance)
   {
      // Clearing first stops a plan left over from an earlier interaction from being pinned to
      // this one.
      Disarm();
      try
      {
         // A bool Harmony prefix that returns false skips the original method, so when no plan is
         // taken, run alone decides whether the game's stroke happens.
         if (!TryPlan(__instance, out bool run)) return run;
         Arm(__instance.heightmapTool);
      }
      catch (Exception e)
      {
         // The throw can come after the plan was set, so the plan is cleared again and the
         // original still runs with the tool's own fields.
         Disarm();
         Plugin.Log.LogError($"[TidyTerrain] stroke hook: reading the hoed earthwork threw; its stroke runs with the tool's own fields: {e}");
      }

      return true;
   }

   public static Exception TryLevelTileFinalizer(Exception __exception)
   {
      // Returning the caught exception unchanged lets it propagate; this finalizer only makes sure
      // the plan does not outlive the call.
      Disarm();
      return __exception;
   }

   /// A level section's strokes are armed the same way.
   public static bool LevelSectionPrefix(TerraformingSplineInteraction __instance)
   {
      // Same order as the level tile: clear, plan, pin the plan to the section's tool, and run the
      // original even when reading fails.
      Disarm();
      try
      {
         if (!TryPlan(__instance, out bool run)) return run;
         Arm(__instance.heightmapTool);
      }
      catch (Exception e)
      {
         Disarm();
         Plugin.Log.LogError($"[TidyTerrain] stroke hook: reading the hoed section's earthwork threw; its strokes run with the tool's own fields: {e}");
      }

      return true;
   }

   public static Exception LevelSectionFinalizer(Exception __exception)
   {
      Disarm();
      return __exception;
   }

   /// Everything outside a hoed run paints as always.
   public static void TerraformSplinePrefix(HeightmapTool __instance) => BeforeToolStroke(__instance);
   /// <summary>
   /// Always hands the exception back, after putting back any fields that were written for the
   /// stroke.
   /// </summary>
   public static Exception TerraformSplineFinalizer(Exception __exception) => AfterToolStroke(__exception);

   /// Reads the interaction's earthwork and surface. False when no plan is taken – the caller then
   /// returns 'run'; true once the plan is set.
   private static bool TryPlan(Component interaction, out bool run)
   {
      var (key, kind) = SurfaceChoices.EarthworkOf(interaction); // the structure key is read once
      bool hasSurface = SurfaceChoices.HasSurface(kind);
      // Example: while the choices are not loaded and the kind has a surface, run is false and the
      // game's stroke is held back. A loaded state, or a kind with no surface, gives true.
      run = SurfaceChoices.Loaded || !hasSurface;
      if (!SurfaceChoices.Loaded || !hasSurface || !Plugin.ConfigEnabled.Value) return false;
      // Reached only when the choices are loaded, the kind has a surface and the mod is enabled.
      _plan = Plan(kind!.Value, SurfaceChoices.SurfaceOf(key));
      return true;
   }

   /// Points the begun stroke at its tool (a null tool drops the plan).
   private static void Arm(HeightmapTool tool)
   {
      // With no tool there is nothing to pin the plan to, and _fieldTool stays zero from the
      // earlier Disarm.
      if (tool == null) { _plan = null; return; }
      // The native object pointer is stored, not the managed wrapper.
      _fieldTool = tool.Pointer;
   }

   private static void Disarm()
   {
      _fieldTool = IntPtr.Zero;
      _plan      = null;
   }

   private static StrokeFields PaintPlan(EarthworkKind kind, Surface surface)
   {
      var plan = StrokePlan.For(kind, surface);
      // The surface plan from StrokePlan is given a zero radius on top.
      StrokePlan.KeepItems(plan);
      return plan;
   }

   /// The writes a plan calls for, with the previous parameters set aside for Restore.
   private static void Apply(HeightmapTool tool, StrokeFields plan)
   {
      // Recorded before any write, so AfterToolStroke can find the tool even if SetFields throws
      // partway through.
      _changed = tool;
      var saved = new Saved
      {
         SetTerrainType      = plan.SetTerrainType is null      ? null : tool.setTerrainType,
         TerrainType         = plan.TerrainType is null         ? null : tool.terrainType,
         SetVegetationMask   = plan.SetVegetationMask is null   ? null : tool.setVegetationMask,
         ClearVegetation     = plan.ClearVegetation is null     ? null : tool.clearVegetation,
         SetBiomeType        = plan.SetBiomeType is null        ? null : tool.setBiomeType,
         Radius              = plan.Radius is null              ? null : tool.radius
      };

      // Example: a plan that sets Radius 0 and a TerrainType, on a tool at radius 3, saves 3 and
      // the old type and leaves the other four null; SetFields then writes 0 and the new type.
      _saved = saved;
      SetFields(tool, plan);
   }

   /// Only the fields a plan fills in.
   internal static void SetFields(HeightmapTool tool, StrokeFields plan)
   {
      // A null plan field is skipped, so the tool keeps its own value there.
      if (plan.SetTerrainType   is { } setTerrainType)   tool.setTerrainType   = setTerrainType;
      if (plan.TerrainType      is { } terrainType)      tool.terrainType      = (TerraformingMap.TerrainType)terrainType;
      if (plan.SetVegetationMask is { } setVegetationMask) tool.setVegetationMask = setVegetationMask;
      if (plan.ClearVegetation  is { } clearVegetation)  tool.clearVegetation  = clearVegetation;
      if (plan.SetBiomeType     is { } setBiomeType)     tool.setBiomeType     = setBiomeType;
      if (plan.Radius           is { } radius)           tool.radius           = radius;
   }

   /// Back to where the tool was.
   internal static Exception AfterToolStroke(Exception __exception)
   {
      // Nothing was written since the last restore, so the exception passes straight through.
      if (_changed == null) return __exception;
      var tool = _changed;
      // Cleared before restoring, so a throw inside Restore cannot make a later call restore the
      // same values again.
      _changed = null;

      try
      {
         Restore(tool, _saved);
      }
      catch (Exception e)
      {
         Plugin.Log.LogError($"[TidyTerrain] stroke hook: putting the earthwork's tool fields back threw: {e}");
      }
      finally
      {
         // Cleared on every path, so saved values are never carried over to the next tool.
         _saved = default;
      }

      return __exception;
   }

   private static void Restore(HeightmapTool tool, Saved saved)
   {
      if (saved.SetTerrainType   is { } setTerrainType)   tool.setTerrainType   = setTerrainType;
      if (saved.TerrainType      is { } terrainType)      tool.terrainType      = terrainType;
      if (saved.SetVegetationMask is { } setVegetationMask) tool.setVegetationMask = setVegetationMask;
      if (saved.ClearVegetation  is { } clearVegetation)  tool.clearVegetation  = clearVegetation;
      if (saved.SetBiomeType     is { } setBiomeType)     tool.setBiomeType     = setBiomeType;
      if (saved.Radius           is { } radius)           tool.radius           = radius;
   }

   /// <summary>
   /// Calls to this method are compiled in only when the DEV symbol is defined.
   /// </summary>
   [Conditional("DEV")]
   private static void LogFields(string phase, HeightmapTool tool)
   {
   }
}
