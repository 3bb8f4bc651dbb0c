using System;
using System.Collections.Generic;
using System.Reflection;
using AwesomeTechnologies.VegetationSystem;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SandSailorStudio.Render;
using SSSGame;
using SSSGame.Combat;
using SSSGame.Utils;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using VSP = AwesomeTechnologies.VegetationSystem.VegetationSystemPro;

namespace AskaTidyTerrain
{
    internal static class TidyTerrainService
    {
        private static readonly HashSet<string> _boulderMeshWarnedTypes = new HashSet<string>();
        private static readonly HashSet<string> _worldGenMeshWarnedTypes = new HashSet<string>();
        private const float PositionMatchEpsilonMeters = 0.05f;
        private static readonly XzIndex<float> _movedWorldGenPositions = new XzIndex<float>(PositionMatchEpsilonMeters);
        private static VSP _vegetationSystemPro;
        private static CavesManager _cavesManager;
        private static ResourceManager _resourceManager;
        private static GlobalSpellManager _globalSpellManager;
        private static bool _caveQueryUnavailableLogged;
        private static bool _boulderQueryUnavailableLogged;
        private static bool _boulderFxUnavailableLogged;
        private static int _caveMeshLayer = UNINITIALIZED;
        private const int UNINITIALIZED = -2;
        private const string CaveMeshLayerName = "Interior";
        private const float RoofProbeStartOffsetMeters = 0.1f;
        private const float RoofProbeMarginMeters = 0.25f;
        private const float CellCenterMatchEpsilonMeters = 0.01f;

        public static int ResnapRegion(Footprint footprint, float y)
        {
            // Fresh moved-position record for this pass; RefreshMovedWorldGenCells drains it before the next pass.
            _movedWorldGenPositions.Clear();
            // Starts the ground sampler's per-pass state before anything can return early.
            GroundHeight.BeginPass();
            if (footprint.IsEmpty)
            {
                return 0;
            }
            List<QueryCircle> circles = footprint.QueryCircles();

            Il2CppArrayBase<ItemObject> objects;
            try
            {
                objects = UnityEngine.Object.FindObjectsOfType<ItemObject>();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] FindObjectsOfType<ItemObject>() threw: {ex}");
                return 0;
            }

            int fixedCount = 0;
            foreach (ItemObject obj in objects)
            {
                if (obj == null) continue; // dead proxy from a previous unload

                try
                {
                    Transform t = obj.transform;
                    if (t == null) continue;

                    Vector3 pos = t.position; // one native read caches the whole position in Unity
                    if (!footprint.Contains(pos.x, pos.z)) continue;
                    GroundSample ground = new GroundSample(pos, t);

                    // The ceiling and found flag are not needed here; only the cave decision is
                    // used.
                    if (IsInsideCave(pos, ground, out _, out _)) continue; // inside a cave

                    if (ResnapOne(obj, ground, out bool movedWorldGen))
                    {
                        fixedCount++;
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"[TidyTerrain] error processing '{SafeName(obj)}': {ex}");
                }
            }

            // Sink corpses of never-withdrawn enemies (killed but the item/loot did not despawn).
            if (Plugin.Corpses)
            {
                fixedCount += ResnapCorpsesInRegion(footprint);
            }

            // World-gen supplementary objects (boulders plus other proxy-less ground objects such as rocks).
            int destroyedBoulders = 0, worldGenResnapped = 0;
            if (Plugin.WorldGen)
            {
                // Boulder destroys are counted in destroyedBoulders but not added to fixedCount.
                int bouldersResnapped = ResnapSupplementaryInstancesInRegion(footprint, circles, y, out destroyedBoulders, out worldGenResnapped);
                fixedCount += bouldersResnapped + worldGenResnapped;
            }

            // Refresh Vegetation Studio Pro once for the whole world-gen dirty set (not per moved instance).
            if (_movedWorldGenPositions.Count > 0)
            {
                RefreshMovedWorldGenCells();
            }

            return fixedCount;
        }

        /// <summary>
        /// True when the object sits in a cave. Primary check: <see cref="CavesManager.GetCaveCeilingHeight"/> compared
        /// with the object's Y. Fallback: under-roof detection via a short upward ray against the 'Interior' layer.
        /// Always false when cave exclusion is turned off or the cave query throws.
        /// </summary>
        internal static bool IsInsideCave(Vector3 pos, GroundSample ground, out float ceilingY, out bool caveFoundAtXZ)
        {
            ceilingY = 0f;
            caveFoundAtXZ = false;
            bool exempt = false;

            try
            {
                CavesManager caves = GetCavesManager();
                if (caves == null)
                {
                    WarnCaveQueryUnavailableOnce("no CavesManager found in scene");
                }
                else if (caves.GetCaveCeilingHeight(pos.x, pos.z, Plugin.CaveMargin, out float ceiling))
                {
                    caveFoundAtXZ = true;
                    ceilingY = ceiling;
                    // Only below the ceiling counts as inside; an object above the roof at the
                    // same XZ is still re-snapped.
                    exempt = pos.y < ceiling;
                }

                // The roof ray also runs when the ceiling query found no cave, covering caves that
                // query misses.
                if (!exempt)
                {
                    exempt = IsUnderCaveRoof(pos, ground);
                }
            }
            catch (Exception ex)
            {
                // One-time: a native-call failure would otherwise repeat on every object every pass.
                WarnCaveQueryUnavailableOnce($"GetCaveCeilingHeight threw: {ex}");
                // Returns false even when cave exclusion is on, so a throwing query means objects
                // get re-snapped rather than skipped.
                return false;
            }

            // Checked after the queries, so the detection and its one-time warnings still run with
            // exclusion off.
            if (!Plugin.CaveExclusion)
            {
                return false;
            }

            return exempt;
        }

        /// <summary>
        /// True when geometry on the 'Interior' layer is directly above the object - a cave roof. Reads the
        /// terrain Y from <paramref name="ground"/>; triggers are ignored.
        /// Fails safe: no terrain Y, no ray, or an unknown 'Interior' layer each mean "not in a cave".
        /// </summary>
        private static bool IsUnderCaveRoof(Vector3 pos, GroundSample ground)
        {
            // Resolved once per session (cached -1 = layer absent).
            if (_caveMeshLayer == UNINITIALIZED)
            {
                // NameToLayer returns -1 for an unknown name; that value is cached, so the lookup
                // and warning happen once, separate from the UNINITIALIZED marker of -2.
                _caveMeshLayer = LayerMask.NameToLayer(CaveMeshLayerName);
                if (_caveMeshLayer < 0)
                {
                    Plugin.Log.LogWarning($"[TidyTerrain] no '{CaveMeshLayerName}' layer in this build; cave-roof detection is off and objects in a cave the ceiling query does not cover may be re-snapped to the surface.");
                }
            }
            if (_caveMeshLayer < 0)
            {
                return false;
            }

            if (!ground.TryGetY(out float surfaceY))
            {
                return false; // no terrain beneath, so no distance to measure the roof against
            }

            // Positive only when the object is below the terrain surface, which is the only case
            // where a roof above is looked for.
            float distance = surfaceY - pos.y;
            if (distance <= 0f)
            {
                return false; // on or above the surface - nothing can be overhead yet
            }

            // Starts slightly above the pivot so geometry touching the pivot is not hit.
            Vector3 origin = new Vector3(pos.x, pos.y + RoofProbeStartOffsetMeters, pos.z);

            // The ray reaches past the surface height by the margin, so only geometry above the
            // object on the Interior layer counts as a roof.
            return Physics.Raycast(origin, Vector3.up, distance + RoofProbeMarginMeters,
                1 << _caveMeshLayer, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Logs the cave-detection degradation once instead of per object.</summary>
        private static void WarnCaveQueryUnavailableOnce(string reason)
        {
            if (_caveQueryUnavailableLogged) return;
            _caveQueryUnavailableLogged = true;
            Plugin.Log.LogWarning($"[TidyTerrain] cave detection unavailable ({reason}); objects inside caves may be re-snapped to the surface.");
        }

        internal static CavesManager GetCavesManager()
        {
            if (_cavesManager == null)
            {
                _cavesManager = UnityEngine.Object.FindObjectOfType<CavesManager>();
            }
            return _cavesManager;
        }

        internal static ResourceManager GetResourceManager()
        {
            if (_resourceManager == null)
            {
                _resourceManager = UnityEngine.Object.FindObjectOfType<ResourceManager>();
            }
            return _resourceManager;
        }

        private static GlobalSpellManager GetGlobalSpellManager()
        {
            if (_globalSpellManager == null)
            {
                _globalSpellManager = UnityEngine.Object.FindObjectOfType<GlobalSpellManager>();
            }
            return _globalSpellManager;
        }

        private static VSP GetVegetationSystemPro()
        {
            if (_vegetationSystemPro == null)
            {
                _vegetationSystemPro = UnityEngine.Object.FindObjectOfType<VSP>();
            }
            return _vegetationSystemPro;
        }

        private static void RefreshMovedWorldGenCells()
        {
            try
            {
                VSP vegetationSystem = GetVegetationSystemPro();
                if (vegetationSystem == null)
                {
                    Plugin.Log.LogWarning("[TidyTerrain] no VegetationSystemPro found in scene; world-gen array writes were made but not marked dirty.");
                    return;
                }

                Il2CppSystem.Collections.Generic.List<VegetationCell> cellsIl2Cpp;
                try
                {
                    cellsIl2Cpp = vegetationSystem.VegetationCellList;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"[TidyTerrain] reading VegetationSystemPro.VegetationCellList threw: {ex}");
                    cellsIl2Cpp = null;
                }

                // No cell list means per-cell clearing cannot be done; everything is marked dirty
                // instead so the render is not left stale.
                if (cellsIl2Cpp == null || cellsIl2Cpp.Count == 0)
                {
                    Plugin.Log.LogWarning("[TidyTerrain] VegetationCellList unavailable/empty; falling back to global SetVegetationCellsDirty().");
                    try
                    {
                        vegetationSystem.SetVegetationCellsDirty();
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogError($"[TidyTerrain] fallback SetVegetationCellsDirty() threw: {ex}");
                    }
                    return;
                }

                int cellCount = cellsIl2Cpp.Count;

                // Read each cell's VegetationCellBounds once into managed locals, then do the per-instance
                // XZ tests against that cache.
                Bounds[] boundsCache = new Bounds[cellCount];
                bool[] haveBounds = new bool[cellCount];
                for (int i = 0; i < cellCount; i++)
                {
                    try
                    {
                        VegetationCell cell = cellsIl2Cpp[i];
                        if (cell == null)
                        {
                            continue;
                        }
                        // Bounds are read once per cell up front, so the nested loop below makes
                        // no native calls.
                        boundsCache[i] = cell.VegetationCellBounds;
                        haveBounds[i] = true;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogError($"[TidyTerrain] reading VegetationCellBounds for cell {i} threw: {ex}");
                    }
                }

                // For each moved world-gen position, find the owning VegetationCell (XZ containment against the cached bounds)
                // and add its index to a "cells to invalidate" set.
                List<int> cellIndicesToInvalidate = new List<int>();
                bool anyUnmatched = false;
                int unmatchedInstances = 0;

                // Cost is moved positions times cells; each position stops at its first matching
                // cell.
                for (int m = 0; m < _movedWorldGenPositions.Count; m++)
                {
                    float movedX = _movedWorldGenPositions.XAt(m);
                    float movedZ = _movedWorldGenPositions.ZAt(m);

                    int matchedCell = -1;
                    for (int i = 0; i < cellCount; i++)
                    {
                        if (!haveBounds[i])
                        {
                            continue;
                        }
                        Bounds b = boundsCache[i];
                        // XZ-only inclusive test; a position on a shared edge goes to the first
                        // cell in list order.
                        if (movedX >= b.min.x && movedX <= b.max.x &&
                            movedZ >= b.min.z && movedZ <= b.max.z)
                        {
                            matchedCell = i;
                            break;
                        }
                    }

                    if (matchedCell < 0)
                    {
                        anyUnmatched = true;
                        unmatchedInstances++;
                        continue;
                    }

                    // De-dupe by cell-centre equality: the list indexer hands out fresh wrapper objects each read,
                    // so reference equality between two reads of the same cell does not hold.
                    bool alreadyQueued = false;
                    Vector3 matchedCenter = boundsCache[matchedCell].center;
                    for (int q = 0; q < cellIndicesToInvalidate.Count; q++)
                    {
                        // Compares bounds centres, not list indices, so two cells with matching
                        // centres are only queued once.
                        if (Vector3.Distance(boundsCache[cellIndicesToInvalidate[q]].center, matchedCenter) <= CellCenterMatchEpsilonMeters)
                        {
                            alreadyQueued = true;
                            break;
                        }
                    }
                    if (!alreadyQueued)
                    {
                        cellIndicesToInvalidate.Add(matchedCell);
                    }
                }

                int cellsInvalidated = 0;
                foreach (int idx in cellIndicesToInvalidate)
                {
                    try
                    {
                        // Indexes the list again with the cached index, giving a fresh wrapper for
                        // the same cell.
                        vegetationSystem.ClearCache(cellsIl2Cpp[idx]);
                        cellsInvalidated++;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogError($"[TidyTerrain] ClearCache(VegetationCell) threw: {ex}");
                    }
                }

                // Safety net: if any moved instance fell outside every cached cell, fall back to marking all
                // cells dirty so the world-gen render is refreshed instead of silently going stale.
                if (anyUnmatched)
                {
                    Plugin.Log.LogWarning("[TidyTerrain] one or more moved world-gen positions did not match a loaded VegetationCell; falling back to global SetVegetationCellsDirty() as a safety net.");
                    try
                    {
                        vegetationSystem.SetVegetationCellsDirty();
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogError($"[TidyTerrain] safety-net SetVegetationCellsDirty() threw: {ex}");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] RefreshMovedWorldGenCells() threw: {ex}");
            }
            finally
            {
                // Drain the consumed moved-world-gen position record (normal path, early returns and exception paths all reach here) so the next pass's dirty set doesn't see stale entries.
                _movedWorldGenPositions.Clear();
            }
        }

        /// <summary>
        /// Re-snaps dead creatures whose objects never despawned.
        /// </summary>
        private static int ResnapCorpsesInRegion(Footprint footprint)
        {
            Il2CppArrayBase<CreatureItemObject> creatures;
            try
            {
                creatures = UnityEngine.Object.FindObjectsOfType<CreatureItemObject>();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] FindObjectsOfType<CreatureItemObject>() threw: {ex}");
                return 0;
            }

            int fixedCount = 0;
            foreach (CreatureItemObject creatureObj in creatures)
            {
                if (creatureObj == null) continue; // dead proxy from a previous unload

                try
                {
                    Transform t = creatureObj.transform;
                    if (t == null) continue;

                    Vector3 pos = t.position; // one native read caches the whole position in Unity
                    if (!footprint.Contains(pos.x, pos.z)) continue;
                    GroundSample ground = new GroundSample(pos, t);

                    if (IsInsideCave(pos, ground, out _, out _)) continue; // inside a cave

                    if (ResnapCorpse(creatureObj, pos, ground))
                    {
                        fixedCount++;
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"[TidyTerrain] error processing corpse '{SafeName(creatureObj)}': {ex}");
                }
            }

            return fixedCount;
        }

        private static bool ResnapCorpse(CreatureItemObject creatureObj, Vector3 pos, GroundSample ground)
        {
            try
            {
                // Living creatures are never moved, and a failed read also leaves the creature in
                // place.
                if (!creatureObj._fullyDead) return false; // only dead creatures are moved
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] reading CreatureItemObject._fullyDead threw: {ex}");
                return false;
            }

            // With no ground sample the tolerance check is skipped and the engine's own terrain
            // snap decides.
            if (ground.TryGetY(out float y) && Mathf.Abs(pos.y - y) <= Plugin.Tolerance) return false;

            try
            {
                return creatureObj._SnapToTerrain(1f);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] CreatureItemObject._SnapToTerrain threw: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Re-snaps one ItemObject: inventory items via SetPosition, world-gen (biome) items via the
        /// in-place buffer-position + transform overwrite. Sets <paramref name="movedWorldGen"/> when the
        /// item is a world-gen instance whose buffer this call actually rewrote. Any other instance kind is ignored.
        /// </summary>
        private static bool ResnapOne(ItemObject obj, GroundSample ground, out bool movedWorldGen)
        {
            movedWorldGen = false;

            WorldItemInstance wi;
            try
            {
                wi = obj.WorldInstance;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] reading WorldInstance threw: {ex}");
                return false;
            }
            if (wi == null) return false;

            // The kind comes from the object's native class pointer; only exact matches are handled.
            bool isInventory, isBiome;
            try
            {
                isInventory = IsExactly<InventoryItemInstance>(wi);
                // Exactly one kind can be true; a subclass of either type matches neither and is
                // left alone.
                isBiome = !isInventory && IsExactly<BiomeItemInstance>(wi);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] reading WorldInstance real type threw: {ex}");
                return false;
            }
            if (!isInventory && !isBiome) return false;

            Vector3 currentPos;
            try
            {
                currentPos = wi.GetPosition();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] GetPosition() threw: {ex}");
                return false;
            }

            // No ground for this object (hole, over a ledge): keep its height.
            if (!ground.TryGetY(out float groundY)) return false;

            if (isInventory)
            {
                // Inventory items: the vegetation sink rule.
                if (!Plugin.Vegetation) return false;
                // Inventory items use the flat SinkOffset with no cap for model height.
                float targetY = groundY - Plugin.SinkOffset;
                // Within tolerance of the target nothing is written, so a second pass over the
                // same area does nothing.
                if (Mathf.Abs(currentPos.y - targetY) <= Plugin.Tolerance) return false;
                return ResnapInventoryItemInstance(wi, currentPos, targetY);
            }

            // World-gen: capped sink relative to the model's own height.
            if (!Plugin.WorldGen) return false;
            float worldGenTargetY = groundY - WorldGenSinkOffset(wi);
            if (Mathf.Abs(currentPos.y - worldGenTargetY) <= Plugin.Tolerance) return false;

            // Only a successful buffer write counts as a world-gen move for the caller.
            bool changed = ResnapBiomeItemInstance(wi, obj.transform, currentPos, worldGenTargetY);
            movedWorldGen = changed;
            return changed;
        }

        private static string SafeName(ItemObject obj)
        {
            try
            {
                // Guarded because reading gameObject on a destroyed native object can throw inside
                // an error handler.
                return obj.gameObject != null ? obj.gameObject.name : "<unknown>";
            }
            catch
            {
                return "<unknown>";
            }
        }

        private static string SafeName(CreatureItemObject obj)
        {
            try
            {
                return obj.gameObject != null ? obj.gameObject.name : "<unknown>";
            }
            catch
            {
                return "<unknown>";
            }
        }

        private static bool ResnapInventoryItemInstance(WorldItemInstance wi, Vector3 currentPos, float targetY)
        {
            try
            {
                InventoryItemInstance inv = wi.Cast<InventoryItemInstance>();
                Vector3 newPos = new Vector3(currentPos.x, targetY, currentPos.z);
                bool instant = true;
                bool applyXZ = false;
                // instant true with applyXZ false asks for an immediate move with X/Z left as they
                // are; the arguments are passed by ref as the method signature requires.
                inv.SetPosition(ref newPos, ref instant, ref applyXZ);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] InventoryItemInstance re-snap threw: {ex}");
                return false;
            }
        }

        private static bool ResnapBiomeItemInstance(WorldItemInstance wi, Transform objTransform, Vector3 currentPos, float targetY)
        {
            try
            {
                BiomeItemInstance bii = wi.Cast<BiomeItemInstance>();

                BiomeItemInstancesBuffer buffer = bii.GetBuffer();
                if (buffer == null)
                {
                    Plugin.Log.LogError("[TidyTerrain] BiomeItemInstance.GetBuffer() returned null; skipping.");
                    return false;
                }

                InstancesDataArrays arrays = buffer.instances;
                if (arrays == null)
                {
                    Plugin.Log.LogError("[TidyTerrain] buffer.instances is null; skipping.");
                    return false;
                }

                NativeList<float3> positionsArray = arrays.positions;
                if (positionsArray == null)
                {
                    Plugin.Log.LogError("[TidyTerrain] arrays.positions is null; skipping.");
                    return false;
                }

                int arrayLength = positionsArray.Length;

                // The slot is looked up by unique id on every call; an index past the array end is
                // treated as not found, so the write below stays in range.
                int index = arrays.FindIndexOfUniqueId(bii.UniqueId);
                if (index >= arrayLength) index = -1;

                if (index < 0)
                {
                    Plugin.Log.LogWarning($"[TidyTerrain] no VSP array slot found for '{(objTransform != null && objTransform.gameObject != null ? objTransform.gameObject.name : "<unknown>")}' " +
                        $"(positions.Length={arrayLength}); skipping world-gen re-snap for this object.");
                    return false;
                }

                Vector3 newPos = new Vector3(currentPos.x, targetY, currentPos.z);

                // Visual: move the live GameObject transform if there is one.
                if (objTransform != null)
                {
                    objTransform.position = newPos;
                }

                // Persistence: write the new Y into the buffer's positions array; X/Z stay as the engine has them.
                // Writes the whole float3 but keeps the original X/Z, so only Y changes in the
                // stored instance data.
                positionsArray[index] = new float3(currentPos.x, targetY, currentPos.z);

                // Recorded for this pass's cell refresh, matched XZ-only against VegetationCellBounds.
                _movedWorldGenPositions.Record(newPos.x, newPos.z, newPos.y);

                // Also record the position in the process-wide moved registry.
                MovedWorldGenRegistry.Record(newPos);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] BiomeItemInstance re-snap threw: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Supplementary pass: queries ResourceManager.GetAllInstancesList for each query circle, which also sees
        /// instances without a scene object. Boulders with a configured action are destroyed or re-snapped; other
        /// world-gen objects (except known boulder descriptors) are re-snapped with the world-gen sink policy.
        /// Positions the item pass already moved are skipped.
        /// </summary>
        private static int ResnapSupplementaryInstancesInRegion(
            Footprint footprint, List<QueryCircle> circles, float y,
            out int destroyedCount, out int worldGenResnapped)
        {
            destroyedCount = 0;
            worldGenResnapped = 0;

            ResourceManager resourceManager = GetResourceManager();
            if (resourceManager == null)
            {
                WarnBoulderQueryUnavailableOnce("no ResourceManager found in scene");
                return 0;
            }

            // Deduplicated across the overlapping disc set, kept in query order.
            List<WorldItemInstance> instances = new List<WorldItemInstance>();
            HashSet<IntPtr> seenPointers = new HashSet<IntPtr>();
            Il2CppSystem.Collections.Generic.List<WorldItemInstance> worldList = new Il2CppSystem.Collections.Generic.List<WorldItemInstance>();
            try
            {
                foreach (QueryCircle circle in circles)
                {
                    // The list is reused across circles, so it must be cleared before each query
                    // or earlier results would be added again.
                    worldList.Clear();
                    resourceManager.GetAllInstancesList(
                        worldList,
                        new Vector3(circle.X, y, circle.Z),
                        Quaternion.identity,
                        new Vector3(circle.Radius, circle.Radius, circle.Radius),
                        SDFShape.Sphere,
                        null, // no filter
                        InstanceActivationContext.Default,
                        false);
                    for (int i = 0; i < worldList.Count; i++)
                    {
                        WorldItemInstance inst = worldList[i];
                        // The same instance can come back from several overlapping circles;
                        // deduping by native pointer keeps it to one visit.
                        if (inst != null && seenPointers.Add(inst.Pointer))
                        {
                            instances.Add(inst);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] ResourceManager.GetAllInstancesList threw; proxy-less world-gen objects were not handled this pass: {ex}");
                return 0;
            }

            // Same cave-exemption check as the item pass.
            int fixedCount = 0;
            for (int i = 0, n = instances.Count; i < n; i++)
            {
                try
                {
                    // Only exact BiomeItemInstance objects go on; other instance kinds in the
                    // query result are skipped.
                    BiomeItemInstance biome = AsBiomeItemInstance(instances[i]);
                    // Instances the query returns already destroyed are left alone.
                    if (biome == null || biome.Destroyed) continue;
                    BiomeItemDescriptor descriptor = biome.Descriptor;
                    if (descriptor == null) continue;

                    Vector3 pos = biome.GetPosition();
                    if (!footprint.Contains(pos.x, pos.z)) continue;
                    // Matches within PositionMatchEpsilonMeters in XZ, so a boulder or rock the
                    // item pass already moved is not sunk a second time.
                    if (AlreadyMovedThisPass(pos)) continue; // the item pass beat us to it
                    GroundSample ground = new GroundSample(pos, null);

                    if (IsInsideCave(pos, ground, out _, out _)) continue; // inside a cave

                    if (!BoulderService.TryGetAction(descriptor, out BoulderAction action))
                    {
                        // No boulder action: known boulder descriptors are left alone, everything else
                        // follows the world-gen sink rule.
                        if (BoulderService.IsKnownBoulderDescriptor(descriptor)) continue;
                        if (ResnapWorldGenInstance(biome, descriptor, pos, ground))
                        {
                            worldGenResnapped++;
                        }
                        continue;
                    }

                    // A failed destroy falls through to the re-snap below, so the boulder is never
                    // left floating.
                    if (action == BoulderAction.Destroy && TryDestroyBoulder(biome, descriptor, pos))
                    {
                        destroyedCount++;
                        continue;
                    }

                    // Re-snap when the action is not Destroy or when the destroy failed, so the boulder
                    // still ends up on the ground instead of floating.
                    if (ResnapBoulder(biome, descriptor, pos, ground))
                    {
                        fixedCount++;
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"[TidyTerrain] error processing one world-gen instance: {ex}");
                }
            }

            return fixedCount;
        }

        /// <summary>
        /// Returns the instance as a BiomeItemInstance, or null for null or any other real native type.
        /// The real type is checked first so the cast is only made on an exact match.
        /// </summary>
        internal static BiomeItemInstance AsBiomeItemInstance(WorldItemInstance wi)
        {
            if (wi == null) return null;
            try
            {
                if (!IsExactly<BiomeItemInstance>(wi)) return null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] reading WorldItemInstance real type threw: {ex}");
                return null;
            }
            // Reached only after the exact-type check, so the cast does not convert the wrong
            // native type.
            return wi.Cast<BiomeItemInstance>();
        }

        /// <summary>
        /// True when the object's real native type is exactly T, read from the object's own class pointer via
        /// il2cpp_object_get_class. Exact-class only; subclasses fail this comparison.
        /// </summary>
        private static bool IsExactly<T>(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase obj)
            where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            // Compares the native class pointer of the object itself; the managed wrapper type
            // does not matter, so a base-typed wrapper is still classified correctly.
            return IL2CPP.il2cpp_object_get_class(obj.Pointer) == Il2CppClassPointerStore<T>.NativeClassPtr;
        }

        /// <summary>
        /// True when this pass already moved a world-gen instance at this XZ position, so it must not be
        /// moved again.
        /// </summary>
        private static bool AlreadyMovedThisPass(Vector3 pos)
        {
            return _movedWorldGenPositions.IndexOf(pos.x, pos.z) >= 0;
        }

        /// <summary>
        /// Places a boulder at its buried target height (see <see cref="BoulderTargetY"/>), writing through
        /// the same buffer-and-transform path the item pass uses.
        /// </summary>
        private static bool ResnapBoulder(BiomeItemInstance instance, BiomeItemDescriptor descriptor, Vector3 currentPos, GroundSample instanceGround)
        {
            Transform objTransform;
            try
            {
                GameObject gameObject = instance.gameObject;
                objTransform = gameObject != null ? gameObject.transform : null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] reading boulder GameObject threw: {ex}");
                return false;
            }

            // The ground is sampled under the live transform when there is one, otherwise under
            // the instance position.
            if (!(objTransform != null ? new GroundSample(objTransform.position, objTransform) : instanceGround).TryGetY(out float groundY)) return false; // no ground (hole): keep height

            float targetY = BoulderTargetY(instance, descriptor, groundY);
            if (Mathf.Abs(currentPos.y - targetY) <= Plugin.Tolerance) return false;

            return ResnapBiomeItemInstance(instance, objTransform, currentPos, targetY);
        }

        /// <summary>
        /// The buried height: sinks BoulderSinkFraction of the boulder's scaled mesh height below the ground.
        /// Falls back to the plain SinkOffset where the mesh is missing or the reads throw, with a one-time
        /// warning per descriptor type.
        /// </summary>
        private static float BoulderTargetY(BiomeItemInstance instance, BiomeItemDescriptor descriptor, float groundY)
        {
            try
            {
                Mesh mesh = descriptor.GetVegetationObjectMesh();
                if (mesh != null)
                {
                    Bounds bounds = mesh.bounds;
                    Vector3 scale = instance.GetScale();
                    // bottom is the mesh-space Y of the point that will sit at ground level:
                    // centre minus extents at fraction 0 (mesh bottom on the ground), centre at
                    // 0.5, centre plus extents at 1 (fully buried). Example: centre.y 1, extents.y
                    // 1, fraction 0.5 gives bottom 1, so the pivot goes 1 x scale.y below the
                    // ground.
                    float bottom = bounds.center.y + bounds.extents.y * (2f * Plugin.BoulderSinkFraction - 1f);
                    // Scales the local offset by instance Y scale only; with scale.y 2 and bottom
                    // 1 the pivot lands 2 m under the ground.
                    return groundY - scale.y * bottom;
                }
                WarnBoulderMeshUnavailableOnce(descriptor, "has no vegetation mesh");
            }
            catch (Exception ex)
            {
                WarnBoulderMeshUnavailableOnce(descriptor, $"mesh/scale read threw ({ex.Message})");
            }
            return groundY - Plugin.SinkOffset;
        }

        /// <summary>
        /// Sinks a world-gen object by the world-gen sink offset, skipping instances the engine destroyed
        /// since the scan so their slot is not written again.
        /// </summary>
        private static bool ResnapWorldGenInstance(BiomeItemInstance instance, BiomeItemDescriptor descriptor, Vector3 currentPos, GroundSample instanceGround)
        {
            try
            {
                // Writing the slot of an instance the engine already destroyed could bring it
                // back.
                if (instance.Destroyed) return false; // engine beat us to it; do not resurrect it
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] reading BiomeItemInstance.Destroyed threw; leaving '{SafeDescriptorName(descriptor)}' alone: {ex}");
                return false;
            }

            Transform objTransform;
            try
            {
                GameObject gameObject = instance.gameObject;
                objTransform = gameObject != null ? gameObject.transform : null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] reading world-gen instance GameObject threw: {ex}");
                return false;
            }

            if (!(objTransform != null ? new GroundSample(objTransform.position, objTransform) : instanceGround).TryGetY(out float groundY)) return false; // no ground (hole): keep height

            float targetY = groundY - WorldGenSinkOffset(instance);
            if (Mathf.Abs(currentPos.y - targetY) <= Plugin.Tolerance) return false;

            return ResnapBiomeItemInstance(instance, objTransform, currentPos, targetY);
        }

        /// <summary>
        /// The world-gen sink depth for one instance: the SinkOffset, capped at SinkCapFraction of the model's
        /// own height (mesh bounds y times instance scale y). Falls back to SinkOffset when the height is unknown.
        /// </summary>
        private static float WorldGenSinkOffset(WorldItemInstance wi)
        {
            BiomeItemDescriptor descriptor = null;
            try
            {
                BiomeItemInstance biomeInstance = wi.Cast<BiomeItemInstance>();
                descriptor = biomeInstance.Descriptor;
                if (descriptor == null) return Plugin.SinkOffset;
                Mesh mesh = descriptor.GetVegetationObjectMesh();
                if (mesh == null) return Plugin.SinkOffset;
                float modelHeight = mesh.bounds.size.y * biomeInstance.GetScale().y;
                // A flat or negatively scaled mesh gives no usable cap, so the plain offset is
                // used.
                if (modelHeight <= 0f) return Plugin.SinkOffset;
                float cap = Plugin.SinkCapFraction * modelHeight;
                // The smaller of the two wins, so squat models are not buried. Example: SinkOffset
                // 0.3, SinkCapFraction 0.25, model height 0.8 gives a cap of 0.2, so the sink is
                // 0.2.
                return cap < Plugin.SinkOffset ? cap : Plugin.SinkOffset;
            }
            catch (Exception ex)
            {
                // Falling back to the full SinkOffset is logged once per descriptor type, same as
                // WarnBoulderMeshUnavailableOnce.
                WarnWorldGenMeshUnavailableOnce(descriptor, ex);
                return Plugin.SinkOffset;
            }
        }

        private static void WarnWorldGenMeshUnavailableOnce(BiomeItemDescriptor descriptor, Exception ex)
        {
            string name = descriptor != null ? SafeDescriptorName(descriptor) : "<unnamed>";
            // Keyed by display name, so descriptors sharing a name share one warning.
            if (!_worldGenMeshWarnedTypes.Add(name)) return;
            Plugin.Log.LogWarning($"[TidyTerrain] world-gen type '{name}': reading the mesh bounds for the sink cap threw, so it is " +
                $"re-snapped with the flat SinkOffset ({Plugin.SinkOffset:F2}m) and may look buried if it is a squat " +
                $"object. Further instances of this type are silent: {ex.Message}");
        }

        private static bool TryDestroyBoulder(BiomeItemInstance instance, BiomeItemDescriptor descriptor, Vector3 pos)
        {
            string name = SafeDescriptorName(descriptor);

            bool removable;
            try
            {
                // Only instances that report removable at BOMBS level are destroyed; anything else
                // is re-snapped.
                removable = instance.IsRemovable(InstanceDestructionLevel.BOMBS);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] boulder '{name}': IsRemovable(BOMBS) threw; re-snapping it instead: {ex}");
                return false;
            }

            if (!removable)
            {
                Plugin.Log.LogWarning($"[TidyTerrain] boulder '{name}' at ({pos.x:F1},{pos.y:F1},{pos.z:F1}) reports IsRemovable(BOMBS)=false; " +
                    "re-snapping it onto the new ground instead of destroying it.");
                return false;
            }

            // Silent destruction when explosion effects are turned off.
            bool silent = !BoulderService.ExplosionEffects;

            InstanceDestructionLevel level;
            try
            {
                level = InstanceDestructionLevel.BOMBS;
                instance.Destroy(ref silent, ref level);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] boulder '{name}': Destroy(silent={silent}, level=BOMBS) threw; re-snapping it instead: {ex}");
                return false;
            }

            // Confirm the engine actually removed it; otherwise re-snap it instead.
            try
            {
                if (!instance.Destroyed)
                {
                    Plugin.Log.LogWarning($"[TidyTerrain] boulder '{name}' still reports Destroyed=false after Destroy(level=BOMBS); re-snapping it instead.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // A failed read after a Destroy call that did not throw counts as success, so the
                // boulder is not re-snapped as well.
                Plugin.Log.LogWarning($"[TidyTerrain] boulder '{name}': reading Destroyed after the destroy threw; treating it as destroyed: {ex.Message}");
            }

            // Effects spawn only after the destroy is confirmed, and only when not silent.
            if (!silent)
            {
                SpawnBoulderDestroyFx(instance, name);
            }
            return true;
        }

        private static void SpawnBoulderDestroyFx(BiomeItemInstance instance, string name)
        {
            try
            {
                GlobalSpellManager spellManager = GetGlobalSpellManager();
                if (spellManager == null)
                {
                    WarnBoulderFxUnavailableOnce();
                    return;
                }
                spellManager.SpawnDestroyFxForBiomeInstance(instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] boulder '{name}': SpawnDestroyFxForBiomeInstance threw (the boulder was still destroyed): {ex}");
            }
        }

        private static void WarnBoulderQueryUnavailableOnce(string reason)
        {
            if (_boulderQueryUnavailableLogged) return;
            _boulderQueryUnavailableLogged = true;
            Plugin.Log.LogWarning($"[TidyTerrain] supplementary instance scan unavailable ({reason}); boulders will be neither re-snapped nor destroyed, and world-gen objects with no interaction proxy (the small rocks) will not be re-snapped either.");
        }

        private static void WarnBoulderFxUnavailableOnce()
        {
            if (_boulderFxUnavailableLogged) return;
            _boulderFxUnavailableLogged = true;
            Plugin.Log.LogWarning("[TidyTerrain] no GlobalSpellManager found in scene; boulders set to Destroy are still removed, but without the explosion effect.");
        }

        /// <summary>
        /// Once per descriptor type: the buried height needs the model's own mesh; without it the flat
        /// SinkOffset is used instead.
        /// </summary>
        private static void WarnBoulderMeshUnavailableOnce(BiomeItemDescriptor descriptor, string reason)
        {
            string name = SafeDescriptorName(descriptor);
            // A HashSet Add that returns false means this type already warned.
            if (!_boulderMeshWarnedTypes.Add(name)) return;
            Plugin.Log.LogWarning($"[TidyTerrain] boulder type '{name}' {reason}; re-snapping it with the flat SinkOffset " +
                $"({Plugin.SinkOffset:F2}m) instead of the half-buried target. Further instances of this type are silent.");
        }

        /// <summary>Descriptor display name, guarded.</summary>
        private static string SafeDescriptorName(BiomeItemDescriptor descriptor)
        {
            try
            {
                // A null name falls back to the placeholder, as does a read that throws.
                return BoulderService.DescriptorName(descriptor) ?? "<unnamed>";
            }
            catch
            {
                return "<unnamed>";
            }
        }
    }
}
