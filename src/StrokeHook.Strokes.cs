/*
 * The other half of StrokeHook: the plan tables' lookups and the two places a plan is written to a
 * tool. BeforeToolStroke applies the armed plan when the stroking tool is the armed one;
 * PaintGridCell runs one paint stroke over a grid cell with the paint plan and puts the fields back.
 */
using SSSGame;
using UnityEngine;

namespace AskaTidyTerrain;

internal static partial class StrokeHook
{
   /// The plan for a kind and surface, built once into its slot.
   private static StrokeFields Plan(EarthworkKind kind, Surface surface) =>
      _plans[(int)kind, (int)surface] ??= StrokePlan.For(kind, surface);

   /// A stroke of the armed tool runs with the armed plan; AfterToolStroke puts the fields back.
   internal static void BeforeToolStroke(HeightmapTool tool)
   {
      if (_plan == null || _fieldTool == 0 || tool == null || tool.Pointer != _fieldTool) return;
      Apply(tool, _plan);
   }

   /// One paint stroke of cellSize x cellSize at the position and yaw, with the surface's paint plan.
   internal static void PaintGridCell(HeightmapTool tool, EarthworkKind kind, Surface surface, float cellSize, Vector3 position, float yaw)
   {
      var plan = _paintPlans[(int)kind, (int)surface] ??= PaintPlan(kind, surface);
      Apply(tool, plan);
      try
      {
         tool.RunOnArea(TerraformingToolOperation.PAINT, cellSize, cellSize, 0f, position, yaw);
      }
      finally
      {
         AfterToolStroke(null);
      }
   }
}
