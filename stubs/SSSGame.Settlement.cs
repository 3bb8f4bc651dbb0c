// Stand-in for the game's settlements and building UI (SSSGame, SSSGame.UI): structure templates,
// structures and their settlement, the build page whose press creates the structure, the build
// menu, the select wheel, and the input actions the UI reads.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using SandSailorStudio.Inventory;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SSSGame
{
    public class StructureTemplate : ItemInfo
    {
        [Flags]
        public enum Options { None = 0, DoBuild = 1 }
    }

    public class Placement : Il2CppSystem.Object
    {
        public Vector3 position;
        public float rotation;
    }

    public class Structure : MonoBehaviour
    {
        public bool IsActive { get; set; } = true;
        public bool Dismantled { get; set; }
        public string StructureName { get; set; }
        public StructureTemplate Template { get; set; }
        public int TemplateID { get; set; }
        public Settlement Settlement { get; internal set; }

        /// <summary>The id the game numbers a structure with when it joins a settlement; a loaded
        /// structure keeps the id it was saved with, which the host sets.</summary>
        public int StructureID { get; set; } = -1;

        public int GetStructureID() => Settlement != null ? StructureID : -1;
    }

    public class StructureNavigation : MonoBehaviour
    {
        public int NavMeshUpdates { get; private set; }
        public void UpdateLocalNavMesh() => NavMeshUpdates++;
    }

    public class PlacementGrid : MonoBehaviour
    {
        public float gridY;
    }

    public class Settlement : MonoBehaviour
    {
        private readonly Il2CppSystem.Collections.Generic.List<Structure> _structures = new();
        public Structure _settlementCore;
        private static int _nextStructureId;

        public Il2CppSystem.Collections.Generic.List<Structure> GetStructures() => _structures;

        /// <summary>The host placing an existing structure in this settlement.</summary>
        public void AddStructure(Structure structure)
        {
            structure.Settlement = this;
            if (structure.StructureID < 0) structure.StructureID = _nextStructureId++;
            _structures.Add(structure);
        }

        public void FindStructuresInRange(ref Vector3 center, ref float radius, Il2CppSystem.Collections.Generic.List<Structure> results, Il2CppSystem.Predicate<Structure> filter)
        {
            foreach (var s in _structures.ToList())
            {
                if (s == null) continue;
                var d = s.transform.position - center;
                if (d.x * d.x + d.z * d.z <= radius * radius && (filter == null || filter(s))) results.Add(s);
            }
        }

        /// <summary>Builds a structure of a template at the placement.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Structure CreateStructure(StructureTemplate s, Placement placement, Structure parent, StructureTemplate.Options options, int ownerId)
        {
            var go = new GameObject(s.name);
            if (parent != null) go.transform.SetParent(parent.transform, false);
            if (placement != null)
            {
                go.transform.position = placement.position;
                go.transform.eulerAngles = new Vector3(0f, placement.rotation, 0f);
            }
            var structure = go.AddComponent<Structure>();
            structure.Template = s;
            structure.TemplateID = s.id;
            structure.StructureName = s.name;
            AddStructure(structure);
            return structure;
        }
    }

    public class SettlementManager : MonoBehaviour
    {
        public Settlement PlayerSettlement { get; set; }
        public Settlement GetPlayerSettlement() => PlayerSettlement;
    }

    public class Controls : Il2CppSystem.Object
    {
        public struct UIActions
        {
            public InputAction Click { get; internal set; }
            public InputAction Submit { get; internal set; }
        }

        private readonly InputAction _click = new();
        private readonly InputAction _submit = new();

        public UIActions UI => new UIActions { Click = _click, Submit = _submit };
    }

    public static class InputManager
    {
        public static Controls controls { get; set; }
    }
}

namespace SSSGame.UI
{
    public class SelectWheelOption : Il2CppSystem.Object
    {
        public SelectWheelOption(string text, Sprite icon, Color color)
        {
            this.text = text;
            this.icon = icon;
            this.color = color;
        }

        public string text;
        public Sprite icon;
        public Color color;
    }

    /// <summary>A radial menu; it closes when the player picks an option or cancels, calling its close callback first.</summary>
    public class SelectWheel : MonoBehaviour
    {
        public class SelectWheelMenuParams : Il2CppSystem.Object
        {
            public Il2CppSystem.Collections.Generic.List<SelectWheelOption> options;
            public bool closeOnClick;
            public bool cancelInCenter;
            public bool useUIContext;
            public Il2CppSystem.Action<SelectWheel> onBeforeCloseCallback;
        }

        public SelectWheelMenuParams Params { get; private set; }
        public bool IsActive => this != null && gameObject.activeSelf;
        public bool IsCancelled { get; private set; }
        public int ChosenOptionIndex { get; private set; } = -1;

        public static bool CreateWheel(out SelectWheel wheel, SelectWheelMenuParams menuParams, SelectWheel prefabOverride)
        {
            var go = new GameObject("SelectWheel");
            wheel = go.AddComponent<SelectWheel>();
            wheel.Params = menuParams;
            return menuParams?.options != null && menuParams.options.Count > 0;
        }

        /// <summary>The player clicking an option.</summary>
        public void Choose(int index)
        {
            ChosenOptionIndex = index;
            Close();
        }

        /// <summary>The player cancelling in the centre.</summary>
        public void Cancel()
        {
            IsCancelled = true;
            Close();
        }

        private void Close()
        {
            Params?.onBeforeCloseCallback?.Invoke(this);
            Destroy(gameObject);
        }
    }

    public class BuildMenu : MonoBehaviour
    {
        public CanvasGroup CanvasGroup => GetComponent<CanvasGroup>();
    }

    /// <summary>A page of the build menu: pressing Build on it places its item in the player's settlement.</summary>
    public class BuildPreviewTabPage : MonoBehaviour
    {
        public Item _currentItem;
        public SelectWheel ColorWheelPrefabOvr;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectForBuild()
        {
            var template = _currentItem?.info as StructureTemplate;
            var settlement = UnityEngine.Object.FindObjectOfType<SettlementManager>()?.GetPlayerSettlement();
            if (template == null || settlement == null) return;
            settlement.CreateStructure(template, new Placement(), null, StructureTemplate.Options.DoBuild, 0);
        }
    }
}
