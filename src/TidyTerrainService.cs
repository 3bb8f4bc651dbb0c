/*
 * Moves objects inside a footprint onto the current ground height, or removes them in bulldozer
 * mode, and keeps the vegetation renderer's cached cells in step. ResnapRegion scans scene
 * ItemObjects, then corpses, then (with WorldGen on) instances returned by ResourceManager sphere
 * queries. It skips anything the cave test places underground, and moves an object only when it
 * lies outside Plugin.Tolerance of a target derived from a GroundSample height. World-gen moves
 * write both the transform and the native positions list and are recorded in
 * _movedWorldGenPositions; RefreshMovedWorldGenCells turns those records into cache clears and
 * then empties the index. RemoveFootprintContents runs world-gen, item-object and corpse removal
 * in that order, filters each object through KeepReason and counts outcomes in a RemovalTally.
 */
using System;
using System.Collections.Generic;
using AwesomeTechnologies.VegetationSystem;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame;
using SSSGame.Combat;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace AskaTidyTerrain;

internal static class TidyTerrainService
{
    /// <summary>
    /// Matching tolerance handed to the XZ index of moved world-gen positions; AlreadyMovedThisPass
    /// uses it so an instance already moved through its ItemObject is not moved a second time by
    /// the instance scan.
    /// </summary>
    private const float PositionMatchEpsilonMeters = 0.05f;
    /// <summary>
    /// Resolved once by CaveMeshLayerResolved; the roof raycast hits only colliders on this layer.
    /// </summary>
    private const string CaveMeshLayerName = "Interior";
    private const float RoofProbeStartOffsetMeters = 0.1f;
    /// <summary>
    /// Extra ray length past the ground height, so a roof collider sitting at or slightly above
    /// ground level is still reached.
    /// </summary>
    private const float RoofProbeMarginMeters = 0.25f;
    /// <summary>
    /// Two vegetation cells whose bounds centres lie within this distance count as one cell when
    /// the dirty list is built.
    /// </summary>
    private const float CellCenterMatchEpsilonMeters = 0.01f;

    /// <summary>
    /// Scene managers are looked up with FindObjectOfType on first use and cached here; a lookup is
    /// repeated whenever the cached value tests null.
    /// </summary>
    private static VegetationSystemPro _vegetationSystemPro;
    private static CavesManager _cavesManager;
    private static ResourceManager _resourceManager;
    private static GlobalSpellManager _globalSpellManager;
    /// <summary>
    /// One-shot flags, so each matching Warn...Once method logs a single time for the lifetime of
    /// these statics.
    /// </summary>
    private static bool _caveQueryUnavailableLogged;
    private static bool _boulderQueryUnavailableLogged;
    private static bool _boulderFxUnavailableLogged;

    /// <summary>
    /// Type names already warned about; HashSet.Add returning false is what suppresses the repeat
    /// warning.
    /// </summary>
    private static readonly HashSet<string> _boulderMeshWarnedTypes = new HashSet<string>();
    private static readonly HashSet<string> _worldGenMeshWarnedTypes = new HashSet<string>();
    private static readonly HashSet<string> _unremovableWarnedTypes = new HashSet<string>();
    /// <summary>
    /// Positions of world-gen instances moved in the current ResnapRegion pass, with the new Y as
    /// payload. It is cleared at the start of each pass and again when RefreshMovedWorldGenCells
    /// finishes.
    /// </summary>
    private static readonly XzIndex<float> _movedWorldGenPositions = new XzIndex<float>(PositionMatchEpsilonMeters);
    /// <summary>
    /// -2 means not resolved yet. After resolution it holds NameToLayer's result, which is negative
    /// when the layer is missing, so the lookup and its warning happen only once.
    /// </summary>
    private static int _caveMeshLayer = -2;

    /// <summary>
    /// Counters filled by bulldozer removal. Removed is the total, and Boulders, Planted, Loose and
    /// Corpses split it by kind; NotRemovable, SkippedOther and ArrivedLater count kept objects.
    /// </summary>
    internal sealed class RemovalTally
    {
        public int Removed;
        public int Boulders;
        public int Planted;
        public int Loose;
        public int Corpses;
        public int NotRemovable;
        public int SkippedOther;
        public int ArrivedLater;
    }

    /// <summary>
    /// Re-snaps eligible objects whose XZ lies in the footprint and returns how many moved. y is
    /// the height at which the instance sphere queries are centred. The moved-position index is
    /// cleared and a GroundHeight pass begun before the empty check, so even an empty call resets
    /// per-pass state.
    /// </summary>
    public static int ResnapRegion(Footprint footprint, float y)
    {
        _movedWorldGenPositions.Clear();
        GroundHeight.BeginPass();
        if (footprint.IsEmpty)
            return 0;

        // Computed once and reused by the world-gen instance query further down.
        List<QueryCircle> circles = footprint.QueryCircles();

        Il2CppArrayBase<ItemObject> items;
        try
        {
            // A failure in the scene scan abandons the whole pass and returns zero, skipping
            // corpses and world-gen too.
            items = UnityEngine.Object.FindObjectsOfType<ItemObject>();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] FindObjectsOfType<ItemObject>() threw: {ex}");
            return 0;
        }

        int count = 0;
        foreach (ItemObject obj in items)
        {
            if (obj == null)
                continue;
            // Each object gets its own try block, so one bad object is logged and the loop carries
            // on.
            try
            {
                Transform transform = obj.transform;
                if (transform == null)
                    continue;
                Vector3 pos = transform.position;
                if (!footprint.Contains(pos.x, pos.z))
                    continue;
                // One ground sample is shared by the cave test and the re-snap, so both see the
                // same height.
                var ground = new GroundSample(pos, transform);
                if (IsInsideCave(pos, ground, out _, out _))
                    continue;
                // Only real moves are counted; objects already within tolerance of their target
                // return false.
                if (ResnapOne(obj, ground, out _))
                    count++;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] error processing '{SafeName(obj)}': {ex}");
            }
        }

        // Corpses and world-gen instances are handled after the ItemObject loop.
        if (Plugin.Corpses)
            count += ResnapCorpsesInRegion(footprint);

        // Running after the ItemObject loop lets AlreadyMovedThisPass skip instances that loop
        // already moved through their proxies, because their XZ is now in the index.
        if (Plugin.WorldGen)
        {
            // The destroyed-boulder count is discarded here; only re-snapped boulders and
            // re-snapped world-gen objects add to the total.
            int bouldersResnapped = ResnapSupplementaryInstancesInRegion(footprint, circles, y, out _, out int worldGenResnapped);
            count += bouldersResnapped + worldGenResnapped;
        }

        // Cells are refreshed once after all moves instead of once per object; with nothing moved
        // the refresh is skipped.
        if (_movedWorldGenPositions.Count > 0)
            RefreshMovedWorldGenCells();

        return count;
    }

    /// <summary>
    /// The query always runs, so its one-time warnings can appear even when Plugin.CaveExclusion is
    /// off; in that case the result is ignored and false is returned. ceilingY and caveFoundAtXZ
    /// are filled by the query either way.
    /// </summary>
    internal static bool IsInsideCave(Vector3 pos, GroundSample ground, out float ceilingY, out bool caveFoundAtXZ)
    {
        bool inside = QueryInsideCave(pos, ground, out ceilingY, out caveFoundAtXZ, out _);
        if (!Plugin.CaveExclusion)
            return false;
        return inside;
    }

    /// <summary>
    /// Combines two tests: the CavesManager ceiling at this XZ (inside when pos.y is below the
    /// ceiling), then, if that did not report inside, an upward raycast against the cave layer.
    /// unavailable names the first test that could not run; KeepReason keeps objects on it, while
    /// IsInsideCave ignores it.
    /// </summary>
    private static bool QueryInsideCave(Vector3 pos, GroundSample ground, out float ceilingY, out bool caveFoundAtXZ, out string unavailable)
    {
        ceilingY = 0f;
        caveFoundAtXZ = false;
        unavailable = null;
        bool inside = false;
        try
        {
            CavesManager caves = GetCavesManager();
            if (caves == null)
            {
                unavailable = "no CavesManager found in scene";
                WarnCaveQueryUnavailableOnce(unavailable);
            }
            else if (caves.GetCaveCeilingHeight(pos.x, pos.z, Plugin.CaveMargin, out float ceiling))
            {
                caveFoundAtXZ = true;
                ceilingY = ceiling;
                // Example: ceiling 12 and pos.y 10.5 give inside; pos.y exactly 12 is not below
                // and falls through to the roof probe.
                inside = pos.y < ceiling;
            }

            if (!inside)
            {
                // A reason already set because the manager is missing is kept, so the first
                // failure found is the one reported.
                if (!CaveMeshLayerResolved() && unavailable == null)
                    unavailable = "no 'Interior' layer";
                inside = IsUnderCaveRoof(pos, ground);
            }
        }
        catch (Exception ex)
        {
            // Any exception counts as not inside, with the reason kept for the caller.
            unavailable = $"GetCaveCeilingHeight threw: {ex}";
            WarnCaveQueryUnavailableOnce(unavailable);
            return false;
        }
        return inside;
    }

    /// <summary>
    /// Objects at or above ground are never treated as under a roof. Example: pos.y 10 and ground
    /// 13 give depth 3, so the ray starts at 10.1 and runs 3.25 m up to 13.35.
    /// </summary>
    private static bool IsUnderCaveRoof(Vector3 pos, GroundSample ground)
    {
        if (!CaveMeshLayerResolved())
            return false;
        if (!ground.TryGetY(out float groundY))
            return false;
        float depth = groundY - pos.y;
        if (depth <= 0f)
            return false;
        // The mask is the single bit for the cave layer, and trigger colliders are included
        // through QueryTriggerInteraction.Collide.
        return Physics.Raycast(
            new Vector3(pos.x, pos.y + RoofProbeStartOffsetMeters, pos.z),
            Vector3.up,
            depth + RoofProbeMarginMeters,
            1 << _caveMeshLayer,
            QueryTriggerInteraction.Collide);
    }

    private static bool CaveMeshLayerResolved()
    {
        // Only the first call does the name lookup and the warning; after that the stored result
        // is returned.
        if (_caveMeshLayer == -2)
        {
            _caveMeshLayer = LayerMask.NameToLayer(CaveMeshLayerName);
            if (_caveMeshLayer < 0)
                Plugin.Log.LogWarning("[TidyTerrain] no 'Interior' layer in this build; cave-roof detection is off and objects in a cave the ceiling query does not cover may be re-snapped to the surface.");
        }
        return _caveMeshLayer >= 0;
    }

    private static void WarnCaveQueryUnavailableOnce(string reason)
    {
        // The first reason wins; later failures with different reasons are not logged.
        if (_caveQueryUnavailableLogged)
            return;
        _caveQueryUnavailableLogged = true;
        Plugin.Log.LogWarning($"[TidyTerrain] cave detection unavailable ({reason}); objects inside caves may be re-snapped to the surface.");
    }

    internal static CavesManager GetCavesManager()
    {
        // A scene without the manager repeats the FindObjectOfType search on every call, because
        // the cache stays null.
        if (_cavesManager == null)
            _cavesManager = UnityEngine.Object.FindObjectOfType<CavesManager>();
        return _cavesManager;
    }

    internal static ResourceManager GetResourceManager()
    {
        if (_resourceManager == null)
            _resourceManager = UnityEngine.Object.FindObjectOfType<ResourceManager>();
        return _resourceManager;
    }

    private static GlobalSpellManager GetGlobalSpellManager()
    {
        if (_globalSpellManager == null)
            _globalSpellManager = UnityEngine.Object.FindObjectOfType<GlobalSpellManager>();
        return _globalSpellManager;
    }

    private static VegetationSystemPro GetVegetationSystemPro()
    {
        if (_vegetationSystemPro == null)
            _vegetationSystemPro = UnityEngine.Object.FindObjectOfType<VegetationSystemPro>();
        return _vegetationSystemPro;
    }

    /// <summary>
    /// Turns the moved XZ positions into a set of vegetation cells and clears each cell's cache. It
    /// falls back to a global SetVegetationCellsDirty when the cell list is missing or empty, or
    /// when any position lies in no cell. The finally block empties the index on every exit path,
    /// early returns included.
    /// </summary>
    private static void RefreshMovedWorldGenCells()
    {
        try
        {
            VegetationSystemPro vegetationSystem = GetVegetationSystemPro();
            if (vegetationSystem == null)
            {
                Plugin.Log.LogWarning("[TidyTerrain] no VegetationSystemPro found in scene; world-gen array writes were made but not marked dirty.");
                return;
            }

            Il2CppSystem.Collections.Generic.List<VegetationCell> cells;
            try
            {
                cells = vegetationSystem.VegetationCellList;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] reading VegetationSystemPro.VegetationCellList threw: {ex}");
                cells = null;
            }

            if (cells == null || cells.Count == 0)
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

            int cellCount = cells.Count;
            // Bounds are read once up front; null cells and cells whose read throws keep hasBounds
            // false and are never matched.
            var cellBounds = new Bounds[cellCount];
            var hasBounds = new bool[cellCount];
            for (int cell = 0; cell < cellCount; cell++)
            {
                try
                {
                    VegetationCell vegetationCell = cells[cell];
                    if (vegetationCell == null)
                        continue;
                    cellBounds[cell] = vegetationCell.VegetationCellBounds;
                    hasBounds[cell] = true;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"[TidyTerrain] reading VegetationCellBounds for cell {cell} threw: {ex}");
                }
            }

            var dirtyCells = new List<int>();
            bool anyUnmatched = false;
            // Linear search per position: the first cell whose XZ bounds contain it wins, and
            // edges are inclusive, so a point on a shared border goes to the lower index.
            for (int index = 0; index < _movedWorldGenPositions.Count; index++)
            {
                float x = _movedWorldGenPositions.XAt(index);
                float z = _movedWorldGenPositions.ZAt(index);
                int match = -1;
                for (int cell = 0; cell < cellCount; cell++)
                {
                    if (!hasBounds[cell])
                        continue;
                    Bounds bounds = cellBounds[cell];
                    if (x >= bounds.min.x && x <= bounds.max.x && z >= bounds.min.z && z <= bounds.max.z)
                    {
                        match = cell;
                        break;
                    }
                }

                if (match < 0)
                {
                    anyUnmatched = true;
                    continue;
                }

                Vector3 center = cellBounds[match].center;
                bool alreadyListed = false;
                // Cells are de-duplicated by bounds centre rather than by list index, so two
                // entries covering the same area are cleared only once.
                foreach (int dirty in dirtyCells)
                {
                    if (Vector3.Distance(cellBounds[dirty].center, center) <= CellCenterMatchEpsilonMeters)
                    {
                        alreadyListed = true;
                        break;
                    }
                }
                if (!alreadyListed)
                    dirtyCells.Add(match);
            }

            foreach (int cell in dirtyCells)
            {
                try
                {
                    // Each clear has its own try block, so one failure does not stop the remaining
                    // cells.
                    vegetationSystem.ClearCache(cells[cell]);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"[TidyTerrain] ClearCache(VegetationCell) threw: {ex}");
                }
            }

            // The per-cell clears above have already run; the global call is added on top of them.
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
            _movedWorldGenPositions.Clear();
        }
    }

    /// <summary>
    /// Same scan shape as the ItemObject loop in ResnapRegion: footprint test, cave test, then
    /// ResnapCorpse. Returns the number the game reports as snapped.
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

        int count = 0;
        foreach (CreatureItemObject creature in creatures)
        {
            if (creature == null)
                continue;
            try
            {
                Transform transform = creature.transform;
                if (transform == null)
                    continue;
                Vector3 pos = transform.position;
                if (!footprint.Contains(pos.x, pos.z))
                    continue;
                var ground = new GroundSample(pos, transform);
                if (IsInsideCave(pos, ground, out _, out _))
                    continue;
                if (ResnapCorpse(creature, pos, ground))
                    count++;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] error processing corpse '{SafeName(creature)}': {ex}");
            }
        }
        return count;
    }

    /// <summary>
    /// Only fully dead creatures are moved, and one already within Plugin.Tolerance of the sampled
    /// ground is left alone. When the ground height cannot be read, the game's own _SnapToTerrain
    /// is still called, and its result is returned.
    /// </summary>
    private static bool ResnapCorpse(CreatureItemObject creatureObj, Vector3 pos, GroundSample ground)
    {
        bool isCorpse;
        try
        {
            isCorpse = IsCorpse(creatureObj);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] reading CreatureItemObject._fullyDead threw: {ex}");
            return false;
        }

        if (!isCorpse)
            return false;
        if (ground.TryGetY(out float groundY) && Mathf.Abs(pos.y - groundY) <= Plugin.Tolerance)
            return false;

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
    /// Picks a path by exact native class: an InventoryItemInstance is a placed item, handled when
    /// Plugin.Vegetation is on; a BiomeItemInstance is world-gen, handled when Plugin.WorldGen is
    /// on; every other class is left alone. movedWorldGen tells the caller that a world-gen array
    /// entry was written.
    /// </summary>
    private static bool ResnapOne(ItemObject obj, GroundSample ground, out bool movedWorldGen)
    {
        movedWorldGen = false;

        WorldItemInstance instance;
        try
        {
            instance = obj.WorldInstance;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] reading WorldInstance threw: {ex}");
            return false;
        }
        if (instance == null)
            return false;

        bool placed;
        bool worldGen;
        try
        {
            placed = IsPlacedItem(instance);
            // Exact class tests, not inheritance tests, so derived instance classes fall through
            // to the return below.
            worldGen = !placed && IsExactly<BiomeItemInstance>(instance);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] reading WorldInstance real type threw: {ex}");
            return false;
        }
        if (!placed && !worldGen)
            return false;

        Vector3 currentPos;
        try
        {
            // The current height comes from the instance, while the ground was sampled at the
            // transform position.
            currentPos = instance.GetPosition();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] GetPosition() threw: {ex}");
            return false;
        }

        if (!ground.TryGetY(out float groundY))
            return false;

        if (placed)
        {
            if (!Plugin.Vegetation)
                return false;
            // Example: ground 5 and SinkOffset 0.1 give a target of 4.9; a current y of 4.95 with
            // tolerance 0.1 is within range and is not moved.
            float placedTargetY = groundY - Plugin.SinkOffset;
            if (Mathf.Abs(currentPos.y - placedTargetY) <= Plugin.Tolerance)
                return false;
            return ResnapInventoryItemInstance(instance, currentPos, placedTargetY);
        }

        if (!Plugin.WorldGen)
            return false;
        // World-gen uses a sink capped by the mesh height instead of the flat offset used for
        // placed items.
        float worldGenTargetY = groundY - WorldGenSinkOffset(instance);
        if (Mathf.Abs(currentPos.y - worldGenTargetY) <= Plugin.Tolerance)
            return false;
        movedWorldGen = ResnapBiomeItemInstance(instance, obj.transform, currentPos, worldGenTargetY);
        return movedWorldGen;
    }

    /// <summary>
    /// Returns a placeholder when the name cannot be read, so it can be used inside catch blocks
    /// without throwing again.
    /// </summary>
    private static string SafeName(ItemObject obj)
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

    /// <summary>
    /// Moves a placed item through the game's own SetPosition, keeping X and Z and replacing Y. The
    /// two flags go in by reference as true and false; any exception becomes false.
    /// </summary>
    private static bool ResnapInventoryItemInstance(WorldItemInstance wi, Vector3 currentPos, float targetY)
    {
        try
        {
            InventoryItemInstance item = wi.Cast<InventoryItemInstance>();
            var target = new Vector3(currentPos.x, targetY, currentPos.z);
            bool first = true;
            bool second = false;
            item.SetPosition(ref target, ref first, ref second);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] InventoryItemInstance re-snap threw: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Moves a world-gen instance by writing both its transform (when there is one) and its entry
    /// in the buffer's native positions list, found by unique id. Each successful move is recorded
    /// in the per-pass index and passed to MovedWorldGenRegistry.Record.
    /// </summary>
    private static bool ResnapBiomeItemInstance(WorldItemInstance wi, Transform objTransform, Vector3 currentPos, float targetY)
    {
        try
        {
            BiomeItemInstance biome = wi.Cast<BiomeItemInstance>();
            BiomeItemInstancesBuffer buffer = biome.GetBuffer();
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
            NativeList<float3> positions = arrays.positions;
            if (positions == null)
            {
                Plugin.Log.LogError("[TidyTerrain] arrays.positions is null; skipping.");
                return false;
            }

            int length = positions.Length;
            int slot = arrays.FindIndexOfUniqueId(biome.UniqueId);
            // An index at or past the list length is folded into the not-found path, so the write
            // below stays inside the list.
            if (slot >= length)
                slot = -1;
            if (slot < 0)
            {
                string name = objTransform != null && objTransform.gameObject != null ? objTransform.gameObject.name : "<unknown>";
                Plugin.Log.LogWarning($"[TidyTerrain] no VSP array slot found for '{name}' (positions.Length={length}); skipping world-gen re-snap for this object.");
                return false;
            }

            var target = new Vector3(currentPos.x, targetY, currentPos.z);
            // The transform write is skipped when there is none; the array write still happens.
            if (objTransform != null)
                objTransform.position = target;
            positions[slot] = new float3(currentPos.x, targetY, currentPos.z);
            // Y is stored as payload; RefreshMovedWorldGenCells reads only X and Z.
            _movedWorldGenPositions.Record(target.x, target.z, target.y);
            MovedWorldGenRegistry.Record(target);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] BiomeItemInstance re-snap threw: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Handles world-gen instances from the ResourceManager query, including ones with no
    /// ItemObject. Each live instance inside the footprint, not yet moved this pass and not in a
    /// cave, is routed by descriptor. With a boulder action it is destroyed when the action is
    /// Destroy and the destroy takes, otherwise re-snapped as a boulder. Without an action it is
    /// skipped if it is a known boulder and otherwise re-snapped as ordinary world-gen. Returns the
    /// boulder re-snap count.
    /// </summary>
    private static int ResnapSupplementaryInstancesInRegion(Footprint footprint, List<QueryCircle> circles, float y, out int destroyedCount, out int worldGenResnapped)
    {
        destroyedCount = 0;
        worldGenResnapped = 0;
        // A null result means the query could not run; the reason has already been logged.
        List<WorldItemInstance> instances = CollectInstances(circles, y, "proxy-less world-gen objects were not handled this pass");
        if (instances == null)
            return 0;

        int bouldersResnapped = 0;
        int total = instances.Count;
        for (int index = 0; index < total; index++)
        {
            try
            {
                BiomeItemInstance biome = AsBiomeItemInstance(instances[index]);
                if (biome == null || biome.Destroyed)
                    continue;
                BiomeItemDescriptor descriptor = biome.Descriptor;
                if (descriptor == null)
                    continue;
                Vector3 pos = biome.GetPosition();
                if (!footprint.Contains(pos.x, pos.z))
                    continue;
                if (AlreadyMovedThisPass(pos))
                    continue;
                // No transform is passed here; the re-snap methods resample from the GameObject
                // when one exists.
                var ground = new GroundSample(pos, null);
                if (IsInsideCave(pos, ground, out _, out _))
                    continue;

                if (!BoulderService.TryGetAction(descriptor, out BoulderAction action))
                {
                    // A known boulder type with no configured action stays where it is.
                    if (BoulderService.IsKnownBoulderDescriptor(descriptor))
                        continue;
                    if (ResnapWorldGenInstance(biome, descriptor, pos, ground))
                        worldGenResnapped++;
                    continue;
                }

                // A failed destroy falls through to the re-snap, so the boulder still ends up on
                // the new ground.
                if (action == BoulderAction.Destroy && TryDestroyBoulder(biome, descriptor, pos))
                {
                    destroyedCount++;
                    continue;
                }

                if (ResnapBoulder(biome, descriptor, pos, ground))
                    bouldersResnapped++;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[TidyTerrain] error processing one world-gen instance: {ex}");
            }
        }
        return bouldersResnapped;
    }

    /// <summary>
    /// Queries the ResourceManager once per circle, using a sphere the circle's diameter across,
    /// centred at height y. Circles can overlap, so instances are de-duplicated by native
    /// pointer. Returns null, after logging consequence, when there is no ResourceManager or the
    /// query throws; partial results are then discarded.
    /// </summary>
    private static List<WorldItemInstance> CollectInstances(List<QueryCircle> circles, float y, string consequence)
    {
        ResourceManager resources = GetResourceManager();
        if (resources == null)
        {
            WarnBoulderQueryUnavailableOnce("no ResourceManager found in scene");
            return null;
        }

        var result = new List<WorldItemInstance>();
        // Keys are native pointers, so one native object reached through two managed wrappers, or
        // found by two overlapping circles, is kept once.
        var seen = new HashSet<nint>();
        var buffer = new Il2CppSystem.Collections.Generic.List<WorldItemInstance>();
        try
        {
            foreach (QueryCircle circle in circles)
            {
                // The Il2Cpp list is reused for every circle and emptied first.
                buffer.Clear();
                // The shape size is a full diameter; for example radius 4 gives an 8 by 8 by 8
                // sphere.
                float diameter = circle.Radius * 2f;
                resources.GetAllInstancesList(
                    buffer,
                    new Vector3(circle.X, y, circle.Z),
                    Quaternion.identity,
                    new Vector3(diameter, diameter, diameter),
                    SandSailorStudio.Render.SDFShape.Sphere,
                    null,
                    InstanceActivationContext.HasGameObject,
                    false);
                for (int index = 0; index < buffer.Count; index++)
                {
                    WorldItemInstance instance = buffer[index];
                    if (instance != null && seen.Add(instance.Pointer))
                        result.Add(instance);
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] ResourceManager.GetAllInstancesList threw; {consequence}: {ex}");
            return null;
        }
        return result;
    }

    /// <summary>
    /// Bulldozer entry point: removes what the policy allows inside the footprint and returns the
    /// counts. Without state authority, or before BoulderService knows the boulder types, it logs
    /// and returns an empty tally. itemsBefore holds native pointers from CaptureItems; items
    /// missing from it are kept as ArrivedLater.
    /// </summary>
    internal static RemovalTally RemoveFootprintContents(Footprint footprint, float y, bool hasStateAuthority, HashSet<nint> itemsBefore)
    {
        var tally = new RemovalTally();
        if (!hasStateAuthority)
        {
            Plugin.Log.LogWarning("[TidyTerrain] bulldozer: this peer has no state authority over the grid; nothing was removed.");
            return tally;
        }
        if (!BoulderService.IsInitialized)
        {
            Plugin.Log.LogWarning("[TidyTerrain] bulldozer: the boulder types are not known yet; nothing was removed.");
            return tally;
        }
        if (footprint.IsEmpty)
            return tally;

        // A new ground-height pass starts before any sample is taken for removal.
        GroundHeight.BeginPass();
        bool bulldozer = Plugin.ConfigBulldozer.Value;
        // Shared by reference across the three stages, so the cave-unavailable warning appears at
        // most once per call.
        bool caveUnavailableLogged = false;
        // Order is world-gen instances, then item objects, then creatures.
        RemoveWorldGenInstances(footprint, y, bulldozer, tally, ref caveUnavailableLogged);
        RemoveItemObjects(footprint, itemsBefore, bulldozer, tally, ref caveUnavailableLogged);
        RemoveCorpses(footprint, bulldozer, tally, ref caveUnavailableLogged);

        Plugin.Log.LogInfo(
            $"[TidyTerrain] bulldozer removal: {tally.Removed} removed ({tally.Boulders} boulder(s), " +
            $"{tally.Planted} planted, {tally.Loose} loose item(s), {tally.Corpses} corpse(s)), " +
            $"{tally.NotRemovable} kept because the game reports them not removable, " +
            $"{tally.ArrivedLater} item(s) kept because they arrived after the first stroke, " +
            $"{tally.SkippedOther} kept for other reasons.");
        return tally;
    }

    /// <summary>
    /// Non-biome classes returned by the query are counted by native type name and summarised in
    /// one log line per name. Every live in-footprint biome instance goes to RemoveOne as Boulder
    /// for known boulder descriptors and WorldGen otherwise; a null descriptor counts as
    /// SkippedOther.
    /// </summary>
    private static void RemoveWorldGenInstances(Footprint footprint, float y, bool bulldozer, RemovalTally tally, ref bool caveUnavailableLogged)
    {
        List<WorldItemInstance> instances = CollectInstances(footprint.QueryCircles(), y, "bulldozer mode removed no world-gen objects");
        if (instances == null)
            return;

        var skippedTypes = new Dictionary<string, int>();
        foreach (WorldItemInstance instance in instances)
        {
            try
            {
                BiomeItemInstance biome = AsBiomeItemInstance(instance);
                if (biome == null)
                {
                    string typeName = SafeIl2CppTypeName(instance);
                    // TryGetValue leaves seen at 0 for a new name, so the first sighting stores 1.
                    skippedTypes.TryGetValue(typeName, out int seen);
                    skippedTypes[typeName] = seen + 1;
                    continue;
                }
                if (biome.Destroyed)
                    continue;
                Vector3 pos = biome.GetPosition();
                if (!footprint.Contains(pos.x, pos.z))
                    continue;
                BiomeItemDescriptor descriptor = biome.Descriptor;
                if (descriptor == null)
                {
                    tally.SkippedOther++;
                    continue;
                }
                ObjectKind kind = BoulderService.IsKnownBoulderDescriptor(descriptor) ? ObjectKind.Boulder : ObjectKind.WorldGen;
                RemoveOne(biome, descriptor, kind, pos, bulldozer, tally, ref caveUnavailableLogged);
            }
            catch (Exception ex)
            {
                tally.SkippedOther++;
                Plugin.Log.LogError($"[TidyTerrain] bulldozer: error removing one world-gen instance: {ex}");
            }
        }

        // One summary line per skipped type, written after the loop.
        foreach (KeyValuePair<string, int> entry in skippedTypes)
            Plugin.Log.LogInfo($"[TidyTerrain] bulldozer: the instance query returned {entry.Value} '{entry.Key}' instance(s); the world-gen removal skips them.");
    }

    /// <summary>
    /// Exact native class match; subclasses of InventoryItemInstance do not count as placed items.
    /// </summary>
    private static bool IsPlacedItem(WorldItemInstance wi)
    {
        return IsExactly<InventoryItemInstance>(wi);
    }

    /// <summary>
    /// Snapshot of native pointers for each ItemObject's world instance, later passed to
    /// RemoveFootprintContents as itemsBefore. Unlike the other scans, exceptions here are not
    /// caught.
    /// </summary>
    internal static HashSet<nint> CaptureItems()
    {
        var captured = new HashSet<nint>();
        foreach (ItemObject obj in UnityEngine.Object.FindObjectsOfType<ItemObject>())
        {
            WorldItemInstance instance = obj != null ? obj.WorldInstance : null;
            if (instance != null)
                captured.Add(instance.Pointer);
        }
        return captured;
    }

    /// <summary>
    /// Only exact InventoryItemInstance objects are considered. Those with a DynamicItemObject
    /// component are LooseItem and the rest PlantedVegetation. A failure reading the transform or
    /// instance is caught and counted as SkippedOther.
    /// </summary>
    private static void RemoveItemObjects(Footprint footprint, HashSet<nint> itemsBefore, bool bulldozer, RemovalTally tally, ref bool caveUnavailableLogged)
    {
        Il2CppArrayBase<ItemObject> items;
        try
        {
            items = UnityEngine.Object.FindObjectsOfType<ItemObject>();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] bulldozer: FindObjectsOfType<ItemObject>() threw; no planted or loose items were removed: {ex}");
            return;
        }

        foreach (ItemObject obj in items)
        {
            if (obj == null)
                continue;
            try
            {
                Transform transform = obj.transform;
                Vector3 pos = transform.position;
                if (!footprint.Contains(pos.x, pos.z))
                    continue;
                WorldItemInstance instance = obj.WorldInstance;
                if (instance == null || !IsPlacedItem(instance))
                    continue;
                ObjectKind kind = obj.GetComponent<DynamicItemObject>() != null ? ObjectKind.LooseItem : ObjectKind.PlantedVegetation;
                string name = SafeName(obj);
                // The snapshot check comes before KeepReason, so a late arrival is counted only as
                // ArrivedLater and never under another reason.
                if (!itemsBefore.Contains(instance.Pointer))
                {
                    tally.ArrivedLater++;
                    continue;
                }
                if (KeepReason(pos, new GroundSample(pos, transform), kind, bulldozer, tally, ref caveUnavailableLogged) == null)
                    RemoveWorldItemObject(obj, instance, kind, name, tally);
            }
            catch (Exception ex)
            {
                tally.SkippedOther++;
                Plugin.Log.LogError($"[TidyTerrain] bulldozer: error removing '{SafeName(obj)}': {ex}");
            }
        }
    }

    /// <summary>
    /// Living creatures are passed as LivingCreature so the policy decides their fate too; only
    /// those it marks for removal reach RemoveCorpse.
    /// </summary>
    private static void RemoveCorpses(Footprint footprint, bool bulldozer, RemovalTally tally, ref bool caveUnavailableLogged)
    {
        Il2CppArrayBase<CreatureItemObject> creatures;
        try
        {
            creatures = UnityEngine.Object.FindObjectsOfType<CreatureItemObject>();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] bulldozer: FindObjectsOfType<CreatureItemObject>() threw; no corpses were removed: {ex}");
            return;
        }

        foreach (CreatureItemObject creature in creatures)
        {
            if (creature == null)
                continue;
            try
            {
                Transform transform = creature.transform;
                Vector3 pos = transform.position;
                if (!footprint.Contains(pos.x, pos.z))
                    continue;
                ObjectKind kind = IsCorpse(creature) ? ObjectKind.Corpse : ObjectKind.LivingCreature;
                string name = SafeName(creature);
                if (KeepReason(pos, new GroundSample(pos, transform), kind, bulldozer, tally, ref caveUnavailableLogged) == null)
                    RemoveCorpse(creature, name, tally);
            }
            catch (Exception ex)
            {
                tally.SkippedOther++;
                Plugin.Log.LogError($"[TidyTerrain] bulldozer: error removing corpse '{SafeName(creature)}': {ex}");
            }
        }
    }

    private static bool IsCorpse(CreatureItemObject obj)
    {
        // A creature counts as a corpse only when _fullyDead is set.
        return obj._fullyDead;
    }

    /// <summary>
    /// Removes through the world instance when there is one; otherwise it despawns the Creature
    /// component, which is also counted as a removed corpse. With neither, the creature is kept as
    /// SkippedOther.
    /// </summary>
    private static string RemoveCorpse(CreatureItemObject obj, string name, RemovalTally tally)
    {
        WorldItemInstance instance = obj.WorldInstance;
        if (instance != null)
            return RemoveWorldItemObject(obj, instance, ObjectKind.Corpse, name, tally);

        Creature creature = obj._creature;
        if (creature == null)
        {
            tally.SkippedOther++;
            return "kept, no world instance and no creature";
        }
        creature.DespawnImmediatelyIfStateAuthority();
        tally.Removed++;
        tally.Corpses++;
        return "removed (creature despawned)";
    }

    /// <summary>
    /// Removability is checked at SYSTEM level first, then the object is removed and Destroyed read
    /// back; only a confirmed destroy adds to Removed and its kind counter. Kinds other than
    /// planted, loose and corpse add to Removed alone. Unremovable names are warned once each
    /// through the set shared with the world-gen path.
    /// </summary>
    private static string RemoveWorldItemObject(WorldItemObject obj, WorldItemInstance wi, ObjectKind kind, string name, RemovalTally tally)
    {
        if (!wi.IsRemovable(InstanceDestructionLevel.SYSTEM))
        {
            if (_unremovableWarnedTypes.Add(name))
                Plugin.Log.LogWarning("[TidyTerrain] bulldozer: '" + name + "' reports IsRemovable(SYSTEM)=false, so bulldozer mode leaves it to the re-snap pass. Further instances of this type are silent.");
            tally.NotRemovable++;
            return "kept, IsRemovable(SYSTEM) is false";
        }

        obj.RemoveObjectFromWorld();
        if (!wi.Destroyed)
        {
            Plugin.Log.LogWarning($"[TidyTerrain] bulldozer: '{name}' still reports Destroyed=false after RemoveObjectFromWorld; it is left to the re-snap pass.");
            tally.SkippedOther++;
            return "kept, the destroy did not take";
        }

        tally.Removed++;
        switch (kind)
        {
            case ObjectKind.PlantedVegetation:
                tally.Planted++;
                break;
            case ObjectKind.LooseItem:
                tally.Loose++;
                break;
            case ObjectKind.Corpse:
                tally.Corpses++;
                break;
        }
        return "removed";
    }

    /// <summary>
    /// Returns null when the object may be removed, otherwise a reason after adding to
    /// SkippedOther. The checks run in order: policy fate, whether the cave test could run at all,
    /// then whether the object is inside a cave with exclusion on. An unavailable cave test keeps
    /// the object even when exclusion is off, unlike the re-snap path.
    /// </summary>
    private static string KeepReason(Vector3 pos, GroundSample ground, ObjectKind kind, bool bulldozer, RemovalTally tally, ref bool caveUnavailableLogged)
    {
        if (BulldozerPolicy.FateOf(kind, bulldozer) != ObjectFate.Remove)
        {
            tally.SkippedOther++;
            return "kept by the policy";
        }

        bool inside = QueryInsideCave(pos, ground, out _, out _, out string unavailable);
        if (unavailable != null)
        {
            if (!caveUnavailableLogged)
            {
                caveUnavailableLogged = true;
                Plugin.Log.LogWarning($"[TidyTerrain] bulldozer: cave detection unavailable ({unavailable}); objects whose cave test cannot run are kept this pass.");
            }
            tally.SkippedOther++;
            return "kept, cave test unavailable";
        }

        if (inside && Plugin.CaveExclusion)
        {
            tally.SkippedOther++;
            return "kept, inside a cave";
        }
        return null;
    }

    /// <summary>
    /// World-gen counterpart of RemoveWorldItemObject: KeepReason first, then a BOMBS-level
    /// removability check, then TryDestroyBoulder for boulders or TryRemoveWorldGen for other
    /// kinds. Only a confirmed removal is counted.
    /// </summary>
    private static string RemoveOne(BiomeItemInstance instance, BiomeItemDescriptor descriptor, ObjectKind kind, Vector3 pos, bool bulldozer, RemovalTally tally, ref bool caveUnavailableLogged)
    {
        string reason = KeepReason(pos, new GroundSample(pos, null), kind, bulldozer, tally, ref caveUnavailableLogged);
        if (reason != null)
            return reason;

        if (!instance.IsRemovable(InstanceDestructionLevel.BOMBS))
        {
            string name = SafeDescriptorName(descriptor);
            if (_unremovableWarnedTypes.Add(name))
                Plugin.Log.LogWarning("[TidyTerrain] bulldozer: '" + name + "' reports IsRemovable(BOMBS)=false, so bulldozer mode leaves it to the re-snap pass. Further instances of this type are silent.");
            tally.NotRemovable++;
            return "kept, IsRemovable(BOMBS) is false";
        }

        bool removed = kind == ObjectKind.Boulder
            ? TryDestroyBoulder(instance, descriptor, pos)
            : TryRemoveWorldGen(instance, descriptor);
        if (!removed)
        {
            tally.SkippedOther++;
            return "kept, the destroy did not take";
        }

        tally.Removed++;
        if (kind == ObjectKind.Boulder)
            tally.Boulders++;
        return "removed";
    }

    /// <summary>
    /// Destroys silently at BOMBS level and confirms through Destroyed; exceptions go to the
    /// caller's per-instance catch.
    /// </summary>
    private static bool TryRemoveWorldGen(BiomeItemInstance instance, BiomeItemDescriptor descriptor)
    {
        bool silent = false;
        InstanceDestructionLevel level = InstanceDestructionLevel.BOMBS;
        instance.Destroy(ref silent, ref level);
        if (!instance.Destroyed)
        {
            Plugin.Log.LogWarning($"[TidyTerrain] bulldozer: '{SafeDescriptorName(descriptor)}' still reports Destroyed=false after Destroy(level=BOMBS); it is left to the re-snap pass.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the native class's full name for the skipped-type summary, or a placeholder when it
    /// cannot be read.
    /// </summary>
    private static string SafeIl2CppTypeName(WorldItemInstance wi)
    {
        try
        {
            return wi.GetIl2CppType().FullName;
        }
        catch
        {
            return "<unreadable type>";
        }
    }

    /// <summary>
    /// Returns the instance cast to BiomeItemInstance only when its native class is exactly that
    /// class; null input, other classes and a failed class read all return null.
    /// </summary>
    internal static BiomeItemInstance AsBiomeItemInstance(WorldItemInstance wi)
    {
        if (wi == null)
            return null;

        bool isBiome;
        try
        {
            isBiome = IsExactly<BiomeItemInstance>(wi);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] reading WorldItemInstance real type threw: {ex}");
            return null;
        }
        if (!isBiome)
            return null;
        return wi.Cast<BiomeItemInstance>();
    }

    /// <summary>
    /// Compares the object's native class pointer with the one registered for T, so it is an
    /// exact-type test with no inheritance. obj must not be null; every caller checks first.
    /// </summary>
    private static bool IsExactly<T>(Il2CppObjectBase obj) where T : Il2CppObjectBase
    {
        return IL2CPP.il2cpp_object_get_class(obj.Pointer) == Il2CppClassPointerStore<T>.NativeClassPtr;
    }

    /// <summary>
    /// Looks up XZ only, so an instance that has just been moved vertically still matches its
    /// recorded position.
    /// </summary>
    private static bool AlreadyMovedThisPass(Vector3 pos)
    {
        return _movedWorldGenPositions.IndexOf(pos.x, pos.z) >= 0;
    }

    /// <summary>
    /// Samples ground under the boulder's GameObject when it has one, otherwise at the instance
    /// position, then moves it to BoulderTargetY if it is outside tolerance.
    /// </summary>
    private static bool ResnapBoulder(BiomeItemInstance instance, BiomeItemDescriptor descriptor, Vector3 currentPos, GroundSample instanceGround)
    {
        Transform transform;
        try
        {
            GameObject gameObject = instance.gameObject;
            transform = gameObject != null ? gameObject.transform : null;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] reading boulder GameObject threw: {ex}");
            return false;
        }

        GroundSample ground = transform != null ? new GroundSample(transform.position, transform) : instanceGround;
        if (!ground.TryGetY(out float groundY))
            return false;
        float targetY = BoulderTargetY(instance, descriptor, groundY);
        if (Mathf.Abs(currentPos.y - targetY) <= Plugin.Tolerance)
            return false;
        return ResnapBiomeItemInstance(instance, transform, currentPos, targetY);
    }

    /// <summary>
    /// Falls back to the flat Plugin.SinkOffset when the descriptor has no mesh or reading the mesh
    /// or scale throws, warning once per descriptor name.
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
                // Places the point that lies BoulderSinkFraction of the way up the scaled mesh at
                // groundY, so that fraction of the boulder ends up below ground. The mesh bottom
                // is center - extents and the top is center + extents, so that point is center +
                // extents * (2 * fraction - 1). Example: bounds center.y 1 and extents.y 1 (mesh spans
                // 0..2), scale.y 1.5 and fraction 0.5 give groundY - 1.5 * (1 + 0) = groundY -
                // 1.5. The boulder then spans groundY - 1.5 to groundY + 1.5.
                return groundY - scale.y * (bounds.center.y + bounds.extents.y * (2f * Plugin.BoulderSinkFraction - 1f));
            }
            WarnBoulderMeshUnavailableOnce(descriptor, "has no vegetation mesh");
        }
        catch (Exception ex)
        {
            WarnBoulderMeshUnavailableOnce(descriptor, "mesh/scale read threw (" + ex.Message + ")");
        }
        return groundY - Plugin.SinkOffset;
    }

    /// <summary>
    /// Same flow as ResnapBoulder, but the sink is capped by WorldGenSinkOffset; a destroyed
    /// instance or a failed read leaves the object alone.
    /// </summary>
    private static bool ResnapWorldGenInstance(BiomeItemInstance instance, BiomeItemDescriptor descriptor, Vector3 currentPos, GroundSample instanceGround)
    {
        try
        {
            if (instance.Destroyed)
                return false;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] reading BiomeItemInstance.Destroyed threw; leaving '{SafeDescriptorName(descriptor)}' alone: {ex}");
            return false;
        }

        Transform transform;
        try
        {
            GameObject gameObject = instance.gameObject;
            transform = gameObject != null ? gameObject.transform : null;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] reading world-gen instance GameObject threw: {ex}");
            return false;
        }

        GroundSample ground = transform != null ? new GroundSample(transform.position, transform) : instanceGround;
        if (!ground.TryGetY(out float groundY))
            return false;
        float targetY = groundY - WorldGenSinkOffset(instance);
        if (Mathf.Abs(currentPos.y - targetY) <= Plugin.Tolerance)
            return false;
        return ResnapBiomeItemInstance(instance, transform, currentPos, targetY);
    }

    /// <summary>
    /// Sink depth for world-gen objects: the smaller of Plugin.SinkOffset and
    /// Plugin.SinkCapFraction times the scaled mesh height. Example: mesh height 0.4, scale.y 1 and
    /// fraction 0.25 give a cap of 0.1; with SinkOffset 0.3 the result is 0.1. A missing descriptor
    /// or mesh, or a height of zero or less, gives the flat offset.
    /// </summary>
    private static float WorldGenSinkOffset(WorldItemInstance wi)
    {
        BiomeItemDescriptor descriptor = null;
        try
        {
            BiomeItemInstance biome = wi.Cast<BiomeItemInstance>();
            descriptor = biome.Descriptor;
            if (descriptor == null)
                return Plugin.SinkOffset;
            Mesh mesh = descriptor.GetVegetationObjectMesh();
            if (mesh == null)
                return Plugin.SinkOffset;
            float height = mesh.bounds.size.y * biome.GetScale().y;
            if (height <= 0f)
                return Plugin.SinkOffset;
            float cap = Plugin.SinkCapFraction * height;
            return cap < Plugin.SinkOffset ? cap : Plugin.SinkOffset;
        }
        catch (Exception ex)
        {
            WarnWorldGenMeshUnavailableOnce(descriptor, ex);
            return Plugin.SinkOffset;
        }
    }

    private static void WarnWorldGenMeshUnavailableOnce(BiomeItemDescriptor descriptor, Exception ex)
    {
        // The warning is keyed by descriptor name, so each type warns once and unnamed types share
        // one warning.
        string name = descriptor != null ? SafeDescriptorName(descriptor) : "<unnamed>";
        if (!_worldGenMeshWarnedTypes.Add(name))
            return;
        Plugin.Log.LogWarning(
            $"[TidyTerrain] world-gen type '{name}': reading the mesh bounds for the sink cap threw, so it is " +
            $"re-snapped with the flat SinkOffset ({Plugin.SinkOffset:F2}m) and may look buried if it is a squat " +
            $"object. Further instances of this type are silent: {ex.Message}");
    }

    /// <summary>
    /// Returns true only when the boulder is gone: removability is checked at BOMBS level, Destroy
    /// is called with silent taken from BoulderService.ExplosionEffects, and Destroyed is read
    /// back. A false return makes callers re-snap the boulder instead. If reading Destroyed throws,
    /// the boulder is treated as destroyed.
    /// </summary>
    private static bool TryDestroyBoulder(BiomeItemInstance instance, BiomeItemDescriptor descriptor, Vector3 pos)
    {
        string name = SafeDescriptorName(descriptor);

        bool removable;
        try
        {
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

        bool silent = !BoulderService.ExplosionEffects;
        try
        {
            InstanceDestructionLevel level = InstanceDestructionLevel.BOMBS;
            instance.Destroy(ref silent, ref level);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[TidyTerrain] boulder '{name}': Destroy(silent={silent}, level=BOMBS) threw; re-snapping it instead: {ex}");
            return false;
        }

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
            Plugin.Log.LogWarning($"[TidyTerrain] boulder '{name}': reading Destroyed after the destroy threw; treating it as destroyed: {ex.Message}");
        }

        // silent is read after Destroy, which takes it by reference; effects are spawned only for
        // a non-silent destroy.
        if (!silent)
            SpawnBoulderDestroyFx(instance, name);
        return true;
    }

    /// <summary>
    /// Effect failures are logged but do not change the outcome, since the boulder is already
    /// destroyed.
    /// </summary>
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

    /// <summary>
    /// Logged once, on the first failed ResourceManager lookup; later failures with other reasons
    /// stay silent.
    /// </summary>
    private static void WarnBoulderQueryUnavailableOnce(string reason)
    {
        if (_boulderQueryUnavailableLogged)
            return;
        _boulderQueryUnavailableLogged = true;
        Plugin.Log.LogWarning("[TidyTerrain] supplementary instance scan unavailable (" + reason + "); boulders will be neither re-snapped nor destroyed, and world-gen objects with no interaction proxy (the small rocks) will not be re-snapped either.");
    }

    private static void WarnBoulderFxUnavailableOnce()
    {
        if (_boulderFxUnavailableLogged)
            return;
        _boulderFxUnavailableLogged = true;
        Plugin.Log.LogWarning("[TidyTerrain] no GlobalSpellManager found in scene; boulders set to Destroy are still removed, but without the explosion effect.");
    }

    /// <summary>
    /// One warning per descriptor name, shared between the no-mesh and the read-failure reasons.
    /// </summary>
    private static void WarnBoulderMeshUnavailableOnce(BiomeItemDescriptor descriptor, string reason)
    {
        string name = SafeDescriptorName(descriptor);
        if (!_boulderMeshWarnedTypes.Add(name))
            return;
        Plugin.Log.LogWarning(
            $"[TidyTerrain] boulder type '{name}' {reason}; re-snapping it with the flat SinkOffset " +
            $"({Plugin.SinkOffset:F2}m) instead of the half-buried target. Further instances of this type are silent.");
    }

    /// <summary>
    /// Name used in log lines and as the warn-once key; a null or unreadable name collapses to one
    /// placeholder, so such types share a single warning.
    /// </summary>
    private static string SafeDescriptorName(BiomeItemDescriptor descriptor)
    {
        try
        {
            return BoulderService.DescriptorName(descriptor) ?? "<unnamed>";
        }
        catch
        {
            return "<unnamed>";
        }
    }
}
