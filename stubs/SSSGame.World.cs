// Stand-in for the game's world (SSSGame): players and characters, item objects and their world
// instances, world-generation instances with their descriptors and instance buffers, the resource
// manager's range query, caves, spell effects, vegetation and the terrain material layers. Plain
// state that the host sets up and the game's own calls change.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Fusion;
using SandSailorStudio.Render;
using SandSailorStudio.TerrainTools;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Events;

namespace SSSGame
{
    public class Character : NetworkBehaviour
    {
    }

    public class Player : Il2CppSystem.Object
    {
        public Character playerCharacter { get; set; }
    }

    public class PlayerManager : MonoBehaviour
    {
        public UnityEvent OnPlayerSpawned { get; } = new UnityEvent();
        public Player LocalPlayer { get; private set; }

        /// <summary>The game spawning the local player's character.</summary>
        public void SpawnLocalPlayer(Character character)
        {
            LocalPlayer = new Player { playerCharacter = character };
            OnPlayerSpawned.Invoke();
        }
    }

    public enum InstanceDestructionLevel { PLAYER = 0, BOMBS = 1, SYSTEM = 2 }

    [Flags]
    public enum InstanceActivationContext { None = 0, Visible = 1, HasGameObject = 1024 }

    public class WorldItemInstance : Il2CppSystem.Object
    {
        protected Vector3 Position;

        /// <summary>Whether the game lets this instance be removed; the host decides.</summary>
        public bool Removable { get; set; } = true;
        public bool Destroyed { get; protected set; }
        public GameObject gameObject { get; internal set; }

        public virtual Vector3 GetPosition() => Position;

        public bool IsRemovable(InstanceDestructionLevel level) => Removable && !Destroyed;

        internal void Remove()
        {
            Destroyed = true;
            if (gameObject != null) UnityEngine.Object.Destroy(gameObject);
        }
    }

    /// <summary>A placed item: it moves its item object with it.</summary>
    public class InventoryItemInstance : WorldItemInstance
    {
        public InventoryItemInstance(Vector3 position) { Position = position; }

        public void SetPosition(ref Vector3 position, ref bool updateObject, ref bool notify)
        {
            Position = position;
            if (updateObject && gameObject != null) gameObject.transform.position = position;
        }
    }

    public class WorldItemObject : MonoBehaviour
    {
        public WorldItemInstance WorldInstance { get; set; }

        public void RemoveObjectFromWorld()
        {
            if (WorldInstance != null && WorldInstance.IsRemovable(InstanceDestructionLevel.SYSTEM)) WorldInstance.Remove();
        }
    }

    public class ItemObject : WorldItemObject
    {
        /// <summary>The host placing an item: a game object at the instance's position, carrying this.</summary>
        public static ItemObject Spawn(string name, WorldItemInstance instance)
        {
            var go = new GameObject(name);
            go.transform.position = instance.GetPosition();
            var item = go.AddComponent<ItemObject>();
            item.WorldInstance = instance;
            instance.gameObject = go;
            return item;
        }
    }

    /// <summary>Marks an item lying loose in the world.</summary>
    public class DynamicItemObject : MonoBehaviour
    {
    }

}

namespace SSSGame.Combat
{
    public class Creature : NetworkBehaviour
    {
        public void DespawnImmediatelyIfStateAuthority()
        {
            if (HasStateAuthority) Destroy(gameObject);
        }
    }

    public class CreatureItemObject : WorldItemObject
    {
        public bool _fullyDead;
        public Creature _creature;

        /// <summary>Puts the body on the terrain under it.</summary>
        public bool _SnapToTerrain(float blend)
        {
            var p = transform.position;
            transform.position = new Vector3(p.x, TerrainSampler.SampleHeight(p), p.z);
            return true;
        }
    }

}

namespace SSSGame
{
    public class BiomeItemInfo : Il2CppSystem.Object
    {
        public string Name { get; set; }
    }

    public class BiomeItemDescriptor : ScriptableObject
    {
        public bool _removableByTerraforming;
        public GameObject _biomeItemPrefab;
        public bool IsHarvestable { get; set; }
        public bool HealthData { get; set; }
        public BiomeItemInfo Info { get; set; }
        public Mesh VegetationMesh { get; set; }

        public bool HasHealthData() => HealthData;
        public BiomeItemInfo GetBiomeInfo() => Info;
        public Mesh GetVegetationObjectMesh() => VegetationMesh;
    }

    public class BiomeItemInstanceHandler : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.Dictionary<int, BiomeItemDescriptor> _descriptorsTable = new();
    }

    public class InstancesDataArrays : Il2CppSystem.Object
    {
        public NativeList<float3> positions = new();
        private readonly List<int> _uniqueIds = new();

        public int FindIndexOfUniqueId(int uniqueId) => _uniqueIds.IndexOf(uniqueId);

        internal void Add(int uniqueId, Vector3 position)
        {
            _uniqueIds.Add(uniqueId);
            positions.Add(new float3(position.x, position.y, position.z));
        }
    }

    public class BiomeItemInstancesBuffer : Il2CppSystem.Object
    {
        public InstancesDataArrays instances = new();
    }

    /// <summary>
    /// World-generation: its position lives in its buffer's slot; the game creates, refreshes and
    /// destroys its game object at that position.
    /// </summary>
    public class BiomeItemInstance : WorldItemInstance
    {
        private static int _nextUniqueId = 1;
        private readonly BiomeItemInstancesBuffer _buffer;
        private readonly Vector3 _scale;

        public static BiomeItemInstanceHandler Handler { get; set; }

        public BiomeItemInstance(BiomeItemDescriptor descriptor, BiomeItemInstancesBuffer buffer, Vector3 position, Vector3 scale)
        {
            Descriptor = descriptor;
            _buffer = buffer;
            _scale = scale;
            UniqueId = _nextUniqueId++;
            buffer.instances.Add(UniqueId, position);
        }

        public BiomeItemDescriptor Descriptor { get; }
        public int UniqueId { get; }
        public int Contexts { get; set; }

        public BiomeItemInstancesBuffer GetBuffer() => _buffer;
        public Vector3 GetScale() => _scale;
        public int GetContexts() => Contexts;

        public override Vector3 GetPosition()
        {
            var p = _buffer.instances.positions[_buffer.instances.FindIndexOfUniqueId(UniqueId)];
            return new Vector3(p.x, p.y, p.z);
        }

        public void Destroy(ref bool silent, ref InstanceDestructionLevel level)
        {
            if (IsRemovable(level)) Remove();
        }

        /// <summary>The game activating the instance: its game object appears at the stored position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _OnActivateInstance(InstanceActivationContext context)
        {
            if (Destroyed) return;
            Contexts |= (int)context;
            if (gameObject == null) CreateGameObject();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _RefreshGameObject(bool force)
        {
            if (Destroyed) return;
            if (gameObject == null) CreateGameObject();
            else if (force) gameObject.transform.position = GetPosition();
        }

        public void ForceRefreshGameObject() => _RefreshGameObject(true);

        /// <summary>The game dropping the game object (out of range); the instance stays.</summary>
        public void Deactivate()
        {
            if (gameObject != null) UnityEngine.Object.Destroy(gameObject);
            gameObject = null;
        }

        private void CreateGameObject()
        {
            var name = Descriptor._biomeItemPrefab != null ? Descriptor._biomeItemPrefab.name : "BiomeItem";
            ItemObject.Spawn(name, this);
        }
    }

    /// <summary>Every world instance of the world, queried by shape.</summary>
    public class ResourceManager : MonoBehaviour
    {
        private readonly List<WorldItemInstance> _instances = new();

        public void Register(WorldItemInstance instance) => _instances.Add(instance);

        internal IEnumerable<WorldItemInstance> All => _instances;

        public void GetAllInstancesList(Il2CppSystem.Collections.Generic.List<WorldItemInstance> result, Vector3 center, Quaternion rotation,
            Vector3 size, SDFShape shape, Il2CppSystem.Predicate<WorldItemInstance> filter, InstanceActivationContext context, bool includeDestroyed)
        {
            foreach (var instance in _instances)
            {
                if (instance.Destroyed && !includeDestroyed) continue;
                if (filter != null && !filter(instance)) continue;
                var d = instance.GetPosition() - center;
                var inside = shape == SDFShape.Sphere
                    ? d.magnitude <= size.x * 0.5f
                    : Math.Abs(d.x) <= size.x * 0.5f && Math.Abs(d.y) <= size.y * 0.5f && Math.Abs(d.z) <= size.z * 0.5f;
                if (inside) result.Add(instance);
            }
        }
    }

    /// <summary>Caves as areas with a ceiling height.</summary>
    public class CavesManager : MonoBehaviour
    {
        private readonly List<(Rect area, float ceiling)> _caves = new();

        public void AddCave(Rect area, float ceiling) => _caves.Add((area, ceiling));

        public bool GetCaveCeilingHeight(float x, float z, float margin, out float ceiling)
        {
            foreach (var (area, top) in _caves)
            {
                if (x >= area.xMin - margin && x <= area.xMax + margin && z >= area.yMin - margin && z <= area.yMax + margin)
                {
                    ceiling = top;
                    return true;
                }
            }
            ceiling = 0f;
            return false;
        }
    }

    public class GlobalSpellManager : MonoBehaviour
    {
        public List<BiomeItemInstance> DestroyEffects { get; } = new();

        public void SpawnDestroyFxForBiomeInstance(BiomeItemInstance instance) => DestroyEffects.Add(instance);
    }

    public class TerrainMaterialLayer : Il2CppSystem.Object
    {
        public int arrayIndex;
        public int slice;
    }

    public class TerrainMaterialLayerConfig : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<TerrainMaterialLayer> layers = new();
        public List<Texture2DArray> DiffuseArrays { get; } = new();

        public Texture2DArray GetDiffuseTextureArray(int index) => index >= 0 && index < DiffuseArrays.Count ? DiffuseArrays[index] : null;
    }
}

namespace SSSGame.Vegetation
{
    /// <summary>Refreshes the vegetation excluded under an area; the stand-in records each area.</summary>
    public class VegetationVFXAddon : MonoBehaviour
    {
        public static VegetationVFXAddon Instance { get; set; }
        public List<Rect> Refreshed { get; } = new();

        public void UpdateExcludedItems(Rect area) => Refreshed.Add(area);
    }
}

namespace AwesomeTechnologies.VegetationSystem
{
    // Stand-in for the vegetation system's cells and their caches.
    public class VegetationCell : Il2CppSystem.Object
    {
        public VegetationCell(Bounds bounds) { VegetationCellBounds = bounds; }

        public Bounds VegetationCellBounds { get; }
        public int CacheCleared { get; internal set; }
    }

    public class VegetationSystemPro : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<VegetationCell> VegetationCellList { get; } = new();
        public int AllCellsDirtied { get; private set; }

        public void SetVegetationCellsDirty() => AllCellsDirtied++;
        public void ClearCache(VegetationCell cell) => cell.CacheCleared++;
    }
}
