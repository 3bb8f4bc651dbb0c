// Stand-in for the game studio's shared libraries (SandSailorStudio.*): the manager registry,
// session storage, splines, localization, terrain sampling, render shapes and inventory items.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SandSailorStudio
{
    public static class GameManagers
    {
        /// <summary>The world's manager of a type, if the world has one.</summary>
        public static bool TryGet<T>(out T manager) where T : UnityEngine.Object
        {
            manager = UnityEngine.Object.FindObjectOfType<T>();
            return manager != null;
        }
    }
}

namespace SandSailorStudio.Storage
{
    /// <summary>Sessions are folders under StorageRoot; a save writes the session and then tells the clients.</summary>
    public class StorageManager : MonoBehaviour
    {
        public string StorageRoot { get; set; }
        public string ActiveSessionID { get; set; }

        public bool TryGetSessionStoragePath(string sessionId, out string path)
        {
            path = null;
            if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(StorageRoot)) return false;
            path = Path.Combine(StorageRoot, sessionId);
            Directory.CreateDirectory(path);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveCurrentSession()
        {
            if (!TryGetSessionStoragePath(ActiveSessionID, out var path)) return;
            File.WriteAllText(Path.Combine(path, "session.sav"), $"saved at {Time.time}");
            _NotifyClientsOfSuccessfulSave();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _NotifyClientsOfSuccessfulSave()
        {
        }
    }
}

namespace SandSailorStudio.Splines
{
    /// <summary>A road's centre line as samples, cut into consecutive sections.</summary>
    public class HermiteSplineInterpolator : Il2CppSystem.Object
    {
        public struct Section
        {
            public int offset;
            public int count;
        }

        private readonly List<Vector3> _samples;
        private readonly List<Section> _sections = new();

        /// <summary>Splits the samples into sectionCount sections of (nearly) equal sample counts.</summary>
        public HermiteSplineInterpolator(IEnumerable<Vector3> samples, int sectionCount)
        {
            _samples = new List<Vector3>(samples);
            var per = _samples.Count / Math.Max(1, sectionCount);
            for (var i = 0; i < sectionCount; i++)
                _sections.Add(new Section { offset = i * per, count = i == sectionCount - 1 ? _samples.Count - i * per : per });
        }

        public int GetSampleCount() => _samples.Count;
        public int GetSectionCount() => _sections.Count;
        public Vector3 GetSample(int index) => _samples[index];
        public Section GetSection(int index) => _sections[index];
    }
}

namespace SandSailorStudio.Localization
{
    public enum Language { english, german, french }

    public class LocalizationManager : MonoBehaviour
    {
        public static LocalizationManager Instance { get; set; }
        public Language SystemLanguage { get; set; }
    }
}

namespace SandSailorStudio.TerrainTools
{
    public static class TerrainSampler
    {
        /// <summary>The world height of the active terrain under a position (0 without a terrain).</summary>
        public static float SampleHeight(Vector3 position)
        {
            var terrain = Terrain.activeTerrain;
            return terrain == null ? 0f : terrain.transform.position.y + terrain.SampleHeight(position);
        }
    }
}

namespace SandSailorStudio.Render
{
    public enum SDFShape { Box = 0, Sphere = 1 }
}

namespace SandSailorStudio.Inventory
{
    public class ItemInfo : ScriptableObject
    {
        public int id { get; set; }
        public Sprite icon { get; set; }
    }

    public class Item : Il2CppSystem.Object
    {
        public ItemInfo info { get; set; }
    }
}
