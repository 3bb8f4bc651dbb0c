/*
 * Lowers or raises settlement structures onto the reshaped ground around a terraforming footprint.
 * ResnapRegion finds the player settlement and its core, then runs ResnapCircle on each of the
 * footprint's circles. All circles share one set of handled native pointers, so a structure inside
 * several overlapping circles moves at most once. ResnapCircle filters candidates step by step,
 * skipping inactive, core, stacked, earthwork, cave and supported pieces and any already within
 * tolerance of the ground. It then sets the new height and updates navigation and the placement
 * grid. Every game read is wrapped, so a failing structure or call is logged and skipped without
 * stopping the sweep.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SSSGame;
using UnityEngine;

namespace AskaTidyTerrain;

internal static class StructureResnapService
{
   /// <summary>
   /// Found once through FindObjectOfType and reused; looked up again on each call while it is
   /// still null.
   /// </summary>
   private static SettlementManager _settlementManager;

   /// <summary>
   /// Sweep structures whose bounding circle overlaps the disk around the footprint and drop each
   /// onto the ground beneath its own footprint.
   /// </summary>
   internal static int ResnapRegion(Footprint footprint, float y)
   {
      // Returns how many structures moved: zero when the mod or resnapping is off, the footprint
      // is empty or there is no player settlement.
      if (!Plugin.ConfigEnabled.Value || !Plugin.ResnapStructures) return 0;
      if (footprint.IsEmpty) return 0;

      Settlement settlement = GetPlayerSettlement();
      if (settlement == null) return 0;

      // Read once per region; a null core only means no structure is left out as the core.
      Structure core = GetSettlementCore(settlement);
      var handled = new HashSet<IntPtr>();
      int moved = 0;

      foreach (QueryCircle circle in footprint.QueryCircles())
      {
         // Each circle is queried at height y; only its x, z and radius come from the footprint.
         moved += ResnapCircle(settlement, core, footprint, new Vector3(circle.X, y, circle.Z), circle.Radius, handled);
      }

      return moved;
   }

   private static int ResnapCircle(Settlement settlement, Structure core, Footprint footprint,
      Vector3 center, float radius, HashSet<IntPtr> handled)
   {
      // The margin widens the query so structures whose centres sit just outside the circle are
      // still found. Example: a radius of 4 with a margin of 1 queries 5, which is compared below
      // as 25 squared.
      float searchRadius = radius + Plugin.StructureRadiusMargin;
      var results = new Il2CppSystem.Collections.Generic.List<Structure>();
      int count;
      try
      {
         Vector3 queryCenter   = center;
         // The copies keep center and radius unchanged whatever the ref call does with them.
         float   queryRadius   = searchRadius; // ref-bindable locals
         settlement.FindStructuresInRange(ref queryCenter, ref queryRadius, results, null);
      }
      catch (Exception e)
      {
         Plugin.Log.LogError($"[TidyTerrain] Settlement.FindStructuresInRange threw; structures were not handled this pass: {e}");
         return 0;
      }

      try
      {
         count = results.Count;
      }
      catch (Exception e)
      {
         Plugin.Log.LogError($"[TidyTerrain] reading the structure result list's Count threw: {e}");
         return 0;
      }

      if (count <= 0) return 0;

      float searchRadiusSq = searchRadius * searchRadius;
      int moved = 0;

      // Each structure runs in its own try, so a throw is logged under its label and the loop
      // moves on to the next one.
      for (int i = 0; i < count; i++)
      {
         // Set from the structure as soon as it is known, so the log names it if a later step
         // throws.
         string label = "<unknown>";
         try
         {
            Structure s = results[i];
            if (s == null) continue;

            label = SafeName(s);
            if (!s.IsActive || s.Dismantled) continue;
            if (IsSettlementCore(s, core)) continue;

            Transform t = s.transform;
            if (t == null) continue;

            // A structure seated on another one is left where it is.
            if (IsStackedOnAnotherStructure(t, out string carrierLabel)) continue;

            float dx = t.position.x - center.x;
            float dz = t.position.z - center.z;
            Vector3 currentPos = t.position;
            // Horizontal distance only, against the squared query radius: a structure at dx 3, dz
            // 4 is 25 away squared and stays in with a radius of 5.
            if (dx * dx + dz * dz > searchRadiusSq) continue;
            if (!footprint.IsNear(currentPos.x, currentPos.z, Plugin.StructureRadiusMargin)) continue;
            // Marked only after the distance tests, so a structure outside this circle can still
            // be taken by a later one.
            if (!handled.Add(s.Pointer)) continue; // already handled via an earlier overlapping circle

            // Earthwork pieces (splines and grids) are not moved by this sweep.
            if (IsEarthwork(s)) continue;

            var sample = new GroundSample(currentPos, t);
            // A structure inside a cave is left where it is.
            if (TidyTerrainService.IsInsideCave(currentPos, sample, out _, out _)) continue;

            // Drop this structure onto the ground sampled under it.
            if (!sample.TryGetY(out float groundTarget)) continue; // no ground under it
            float deltaY = groundTarget - currentPos.y;
            // Example: ground at 10.2 under a structure at 10.0 gives deltaY 0.2, and the
            // structure moves only if that exceeds the tolerance.
            if (UnityEngine.Mathf.Abs(deltaY) <= Plugin.Tolerance) continue;

            // Checked last because it needs the target height: anything solid between the current
            // height and the ground holds the structure in place.
            if (IsSupportedFromBelow(t, currentPos, groundTarget, out string supportLabel)) continue;

            // Only y changes; x and z stay as they were.
            t.position = new Vector3(currentPos.x, groundTarget, currentPos.z);
            UpdateNavigation(s, label);
            // Both updates have their own guards, so a failure there still leaves the structure
            // moved and counted.
            ShiftPlacementGrid(s, label, deltaY);
            moved++;
         }
         catch (Exception e)
         {
            Plugin.Log.LogError($"[TidyTerrain] error processing structure '{label}': {e}");
         }
      }

      return moved;
   }

   /// <summary>
   /// True when any transform above <paramref name="t"/> carries a Structure - the parent-chain
   /// test that decides whether a structure rests on another structure.
   /// </summary>
   private static bool IsStackedOnAnotherStructure(Transform t, out string carrierLabel)
   {
      carrierLabel = "<unknown>";
      try
      {
         // Only components on ancestors are checked, not any on t itself.
         for (Transform parent = t.parent; parent != null; parent = parent.parent)
         {
            Structure carrier = parent.GetComponent<Structure>();
            if (carrier != null)
            {
               carrierLabel = SafeName(carrier);
               return true;
            }
         }
         return false;
      }
      catch (Exception e)
      {
         Plugin.Log.LogError($"[TidyTerrain] structure parent-chain check threw; skipping this structure: {e}");
         carrierLabel = "<parent-chain check threw>";
         return true; // hold the structure rather than land it on an unverified state
      }
   }

   /// <summary>
   /// True when something solid sits between the structure's position and the ground the resnap
   /// would land it on; the structure is then held where it is.
   /// </summary>
   private static bool IsSupportedFromBelow(Transform t, Vector3 pos, float groundY, out string supportLabel)
   {
      supportLabel = "<unknown>";
      try
      {
         if (!GroundHeight.TryFindSupportBetween(pos, t, pos.y, groundY, out string label)) return false;
         // An empty label from the probe shows as <unnamed>; either way the structure is held.
         supportLabel = string.IsNullOrEmpty(label) ? "<unnamed>" : label;
         return true;
      }
      catch (Exception e)
      {
         Plugin.Log.LogError($"[TidyTerrain] structure support probe threw; skipping this structure: {e}");
         supportLabel = "<support probe threw>";
         return true; // hold the structure rather than land it on an unverified state
      }
   }

   private static void UpdateNavigation(Structure structure, string structureLabel)
   {
      try
      {
         // GetComponentInChildren also finds the component on the structure's own object.
         StructureNavigation navigation = structure.GetComponentInChildren<StructureNavigation>();
         if (navigation == null) return;
         navigation.UpdateLocalNavMesh();
      }
      catch (Exception e)
      {
         Plugin.Log.LogError($"[TidyTerrain] structure '{structureLabel}': navmesh update after the move threw (the structure was still moved): {e}");
      }
   }

   private static void ShiftPlacementGrid(Structure structure, string structureLabel, float deltaY)
   {
      try
      {
         PlacementGrid grid = structure.GetComponentInChildren<PlacementGrid>();
         // Shifted by the same delta as the structure: landing 2 lower gives deltaY -2, so a gridY
         // of 10 becomes 8.
         if (grid != null) grid.gridY += deltaY;
      }
      catch (Exception e)
      {
         Plugin.Log.LogError($"[TidyTerrain] structure '{structureLabel}': PlacementGrid.gridY fix-up threw (the structure was still moved): {e}");
      }
   }

   private static bool IsEarthwork(Structure structure)
   {
      // includeInactive is true, so a disabled spline or grid still marks the structure as
      // earthwork.
      return structure.GetComponentInChildren<TerraformingSpline>(true) != null
             || structure.GetComponentInChildren<TerraformingGrid>(true) != null;
   }

   private static bool IsSettlementCore(Structure structure, Structure core)
   {
      if (core == null) return false;
      try
      {
         // Native pointers are compared, so two wrappers of the same game object match.
         return structure.Pointer == core.Pointer;
      }
      catch (Exception e)
      {
         Plugin.Log.LogError($"[TidyTerrain] comparing a structure against the settlement core threw: {e}");
         return false;
      }
   }

   private static Structure GetSettlementCore(Settlement settlement)
   {
      try
      {
         return settlement._settlementCore;
      }
      catch (Exception e)
      {
         Plugin.Log.LogError($"[TidyTerrain] reading Settlement._settlementCore threw; the core is not protected this pass: {e}");
         return null;
      }
   }

   internal static Settlement GetPlayerSettlement()
   {
      try
      {
         if (_settlementManager == null) _settlementManager = UnityEngine.Object.FindObjectOfType<SettlementManager>();
         if (_settlementManager == null) return null;
         return _settlementManager.GetPlayerSettlement();
      }
      catch (Exception e)
      {
         Plugin.Log.LogError($"[TidyTerrain] locating the player settlement threw; structures were not handled this pass: {e}");
         return null;
      }
   }

   private static string SafeName(Structure structure)
   {
      string name = "<unknown>";
      try
      {
         // Each read has its own guard, so a failure in one still keeps the other; the result
         // reads as the object name followed by the structure name in parentheses.
         if (structure.gameObject != null) name = structure.gameObject.name;
      }
      catch (Exception)
      {
         /* ignore */
      }

      try
      {
         string structureName = structure.StructureName;
         if (!string.IsNullOrEmpty(structureName)) return name + " (" + structureName + ")";
      }
      catch (Exception)
      {
         /* ignore */
      }

      return name;
   }
}
