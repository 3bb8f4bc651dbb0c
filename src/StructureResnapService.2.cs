using System;
using Il2CppInterop.Runtime.InteropTypes;
using SSSGame;
using SSSGame.Pathfinding;
using UnityEngine;

namespace AskaTidyTerrain
{
    /// <summary>
    /// After Tidy Terrain reshapes a clearing, structures the player already built there can be left floating in
    /// mid-air or sunk into the ground, because the structure itself is never moved by the terrain pass.
    /// This service re-seats them. For each settlement structure whose lateral position falls inside a reshaped
    /// query circle it samples the ground at the structure's own position and moves the structure there.
    ///
    /// Two things have to move together with the transform:
    ///  - <c>StructureNavigation.UpdateLocalNavMesh()</c> puts the local navmesh back under the new ground;
    ///  - <c>PlacementGrid.gridY</c> is shifted by the same amount as the structure.
    /// </summary>
    internal static class StructureResnapService
    {
        // Cached: FindObjectOfType is a full scene search.
        private static SettlementManager _settlementManager;

        /// <summary>
        /// Snaps loaded settlement structures that lie under <paramref name="footprint"/> onto the ground at
        /// <paramref name="y"/>. No-op unless <see cref="Plugin.ConfigResnapStructures"/> is true.
        /// Returns the number of structures moved.
        /// </summary>
        internal static int ResnapRegion(Footprint footprint, float y)
        {
            if (!Plugin.ConfigEnabled.Value || !Plugin.ConfigResnapStructures.Value) return 0;
            if (footprint.IsEmpty) return 0;

            Settlement settlement = GetPlayerSettlement();
            if (settlement == null) return 0; // loaded world with no settlement (yet): nothing to protect or snap.

            Structure core = GetSettlementCore(settlement);
            // Shared across all circles of one call, keyed by the native pointer, so a structure
            // is moved at most once per ResnapRegion even when circles overlap; a second move
            // would apply the delta twice to gridY.
            var handled = new System.Collections.Generic.HashSet<IntPtr>();
            int moved = 0;
            foreach (QueryCircle circle in footprint.QueryCircles())
                moved += ResnapCircle(settlement, core, new Vector3(circle.X, y, circle.Z), circle.Radius, handled);
            return moved;
        }

        private static int ResnapCircle(Settlement settlement, Structure core, Vector3 center, float radius,
            System.Collections.Generic.HashSet<IntPtr> handled)
        {
            // The margin widens the query beyond the reshaped circle, so a structure whose
            // position lies just outside the circle but whose footprint reaches into it is still
            // found.
            float searchRadius = radius + Plugin.StructureRadiusMargin;

            // The results come back in an Il2Cpp list. Guard both the Il2Cpp call and reading the list:
            // an exception here must not take the terrain pass down.
            var results = new Il2CppSystem.Collections.Generic.List<Structure>();
            int count;
            try
            {
                Vector3 queryCenter = center;
                float queryRadius = searchRadius;
                settlement.FindStructuresInRange(ref queryCenter, ref queryRadius, results, null);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] Settlement.FindStructuresInRange threw; structures were not handled this pass: {ex}");
                return 0;
            }

            // Count is read once and the loop uses that value, so the list is not re-queried on
            // each step.
            try { count = results.Count; }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] reading the structure result list's Count threw: {ex}");
                return 0;
            }
            // Zero results skip the radius setup and the loop.
            if (count <= 0) return 0;
            // Squared radius so the per-structure test needs no square root; a radius of 4 plus
            // margin 1 gives 25, compared with dx*dx + dz*dz.
            float searchRadiusSqr = searchRadius * searchRadius;

            int moved = 0;
            for (int i = 0; i < count; i++)
            {
                // Diagnostic label, initialised before anything can throw so the catch below always has something to report.
                string structureLabel = "<unknown>";
                try
                {
                    // Each structure runs in its own try, so one failing structure is logged and
                    // the rest of the circle is still processed.
                    Structure structure = results[i];
                    if (structure == null) continue;

                    // Skip inactive or dismantled structures.
                    structureLabel = SafeName(structure);
                    // The label is set before these checks so a throw from IsActive or Dismantled
                    // is reported with the structure's name.
                    if (!structure.IsActive || structure.Dismantled) continue;

                    // Never move the settlement core.
                    if (IsSettlementCore(structure, core)) continue;

                    Transform structureTransform = structure.transform;
                    if (structureTransform == null) continue;

                    // Stacked structures move with their carrier; moving them separately double-counts the drop.
                    if (IsStackedOnAnotherStructure(structureTransform, out string carrierLabel)) continue;

                    Vector3 pos = structureTransform.position;

                    // Radial test against the search circle.
                    float dx = pos.x - center.x;
                    float dz = pos.z - center.z;
                    // The range query is not relied on alone; this keeps only structures whose own
                    // x/z position lies within the search circle, ignoring height.
                    if (dx * dx + dz * dz > searchRadiusSqr) continue;

                    // Overlapping query circles can return the same structure more than once.
                    if (!handled.Add(structure.Pointer)) continue;

                    // Probe the ground at the structure's own lateral position.
                    var ground = new GroundSample(pos, structureTransform);
                    // Cave spots are skipped because the ground sample there is not the surface
                    // the structure should sit on.
                    if (TidyTerrainService.IsInsideCave(pos, ground, out _, out _)) continue;
                    if (!ground.TryGetY(out float groundY)) continue;

                    // delta is the signed vertical move, reused for gridY: a structure at y 12.0
                    // over ground at 10.5 gives -1.5, so it drops and gridY drops by 1.5; ground
                    // above the structure gives a positive delta and raises both.
                    float delta = groundY - pos.y;
                    // Already on the ground (or any shift is below the tolerance).
                    if (Mathf.Abs(delta) <= Plugin.Tolerance) continue;

                    // A real collider between the structure and the new ground supports it; leave it where it is.
                    if (IsSupportedFromBelow(structureTransform, pos, groundY, out string supportLabel)) continue;

                    // Only y changes; x and z stay, so the structure does not drift sideways.
                    structureTransform.position = new Vector3(pos.x, groundY, pos.z);
                    // Navigation and grid fix-ups run only after the transform has moved, and each
                    // guards its own throws so one failing does not block the other or the count.
                    UpdateNavigation(structure, structureLabel);
                    // Uses the same delta as the move, so gridY stays at the same offset from the
                    // structure it had before.
                    ShiftPlacementGrid(structure, structureLabel, delta);
                    moved++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"[TidyTerrain] error processing structure '{structureLabel}': {ex}");
                }
            }
            return moved;
        }

        /// <summary>
        /// True when an ancestor transform carries its own <see cref="SSSGame.Structure"/> component: such a
        /// structure is stacked on the structure below it and must never be moved independently.
        /// A throw is treated as the same decision (skip).
        /// </summary>
        private static bool IsStackedOnAnotherStructure(Transform t, out string carrierLabel)
        {
            carrierLabel = "<unknown>";
            try
            {
                // Walks every ancestor, not just the direct parent, so a structure nested several
                // levels under a carrier is still skipped.
                for (Transform parent = t.parent; parent != null; parent = parent.parent)
                {
                    Structure hostStructure = parent.GetComponent<Structure>();
                    if (hostStructure != null)
                    {
                        carrierLabel = SafeName(hostStructure);
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] structure parent-chain check threw; skipping this structure: {ex}");
                carrierLabel = "<parent-chain check threw>";
                // A throw counts as stacked, so an unknown hierarchy leads to leaving the
                // structure alone rather than moving it.
                return true;
            }
        }

        /// <summary>
        /// Support probe: true when a real collider is found between the structure's own height and
        /// <paramref name="groundY"/> — the structure is standing on something there, so it must not be moved.
        /// Swallows its own throws and then reports support, so the structure is skipped.
        /// </summary>
        private static bool IsSupportedFromBelow(Transform t, Vector3 pos, float groundY, out string supportLabel)
        {
            supportLabel = "<unknown>";
            try
            {
                // The probe covers the span between the current height and the new ground, in
                // either direction of the move.
                if (!GroundHeight.TryFindSupportBetween(pos, t, pos.y, groundY, out string foundLabel)) return false;
                supportLabel = string.IsNullOrEmpty(foundLabel) ? "<unnamed>" : foundLabel;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] structure support probe threw; skipping this structure: {ex}");
                supportLabel = "<support probe threw>";
                // A failed probe reports support, so doubt again means the structure stays put.
                return true;
            }
        }

        private static void UpdateNavigation(Structure structure, string structureLabel)
        {
            try
            {
                StructureNavigation nav = structure.GetComponentInChildren<StructureNavigation>();
                if (nav == null) return;
                nav.UpdateLocalNavMesh();
            }
            catch (Exception ex)
            {
                // The move itself already happened; a navmesh update that throws must not stop the gridY shift.
                Plugin.Log.LogError($"[TidyTerrain] structure '{structureLabel}': navmesh update after the move threw (the structure was still moved): {ex}");
            }
        }

        /// <summary>
        /// Shifts <c>PlacementGrid.gridY</c> by the same amount the structure was moved, so it keeps tracking the new ground.
        /// </summary>
        private static void ShiftPlacementGrid(Structure structure, string structureLabel, float deltaY)
        {
            try
            {
                PlacementGrid grid = structure.GetComponentInChildren<PlacementGrid>();
                if (grid == null) return;
                grid.gridY += deltaY;
            }
            catch (Exception ex)
            {
                // Already moved; see UpdateNavigation's note above.
                Plugin.Log.LogError($"[TidyTerrain] structure '{structureLabel}': PlacementGrid.gridY fix-up threw (the structure was still moved): {ex}");
            }
        }

        private static bool IsSettlementCore(Structure structure, Structure core)
        {
            // With no core known nothing is treated as the core, so the pass still runs but the
            // core may be moved.
            if (core == null) return false;
            // Compared by native pointer because separate managed wrappers can refer to the same
            // game object.
            try { return structure.Pointer == core.Pointer; }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] comparing a structure against the settlement core threw: {ex}");
                return false;
            }
        }

        private static Structure GetSettlementCore(Settlement settlement)
        {
            try { return settlement._settlementCore; }
            catch (Exception ex)
            {
                // Better to log and run without the core protection than to crash.
                Plugin.Log.LogError($"[TidyTerrain] reading Settlement._settlementCore threw; the core is not protected this pass: {ex}");
                return null;
            }
        }

        /// <summary>
        /// The player's settlement. The settlement manager is cached after the first successful lookup and
        /// looked up again once it is gone. Throw-safe: nothing may escape into the terrain pass.
        /// </summary>
        internal static Settlement GetPlayerSettlement()
        {
            try
            {
                // The cached manager is looked up again when it compares equal to null, which also
                // covers a destroyed Unity object after a scene change.
                if (_settlementManager == null) _settlementManager = UnityEngine.Object.FindObjectOfType<SettlementManager>();
                if (_settlementManager == null) return null;
                return _settlementManager.GetPlayerSettlement();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] locating the player settlement threw; structures were not handled this pass: {ex}");
                return null;
            }
        }

        private static string SafeName(Structure structure)
        {
            string objectName = "<unknown>";
            try
            {
                // Each name part is read in its own try so a failing StructureName still leaves
                // the object name.
                if (structure.gameObject != null) objectName = structure.gameObject.name;
            }
            catch (Exception)
            {
                // Diagnostics only; an unresolvable name must not break the pass.
            }
            try
            {
                string name = structure.StructureName;
                if (!string.IsNullOrEmpty(name)) return $"{objectName} ({name})";
            }
            catch (Exception)
            {
                // Structure.StructureName resolves an Il2Cpp string property and can throw.
            }
            return objectName;
        }
    }
}
