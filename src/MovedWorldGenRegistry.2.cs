using System.Runtime.CompilerServices;
using UnityEngine;

namespace AskaTidyTerrain;

/// <summary>
/// Positions of world-gen objects this mod moved, keyed by x/z, with the height each one
/// was moved to.
/// </summary>
internal static class MovedWorldGenRegistry
{
    /// <summary>
    /// Tolerance on x and z used by the index when matching positions.
    /// </summary>
    private const float XZMatchEpsilonMeters = 0.05f;

    private struct Entry
    {
        public float Y;

        public bool Logged;
    }

    private static readonly XzIndex<Entry> _entries = new XzIndex<Entry>(XZMatchEpsilonMeters);

    internal static int Count => _entries.Count;

    internal static Vector3 PositionAt(int i)
    {
        return new Vector3(_entries.XAt(i), _entries.ValueAt(i).Y, _entries.ZAt(i));
    }

    internal static void Record(Vector3 newPos)
    {
        Entry e = default;
        e.Y = newPos.y;
        _entries.Record(newPos.x, newPos.z, e);
    }

    internal static bool TryGetRecordedY(Vector3 pos, out float recordedY)
    {
        if (!_entries.TryGet(pos.x, pos.z, out Entry e))
        {
            // 0 is only a placeholder on a miss; callers must check the return value.
            recordedY = 0f;
            return false;
        }
        recordedY = e.Y;
        return true;
    }

    /// <summary>
    /// True the first time it is called for a recorded position, false afterwards and for
    /// positions that are not recorded.
    /// </summary>
    internal static bool TryMarkLogged(Vector3 pos)
    {
        int idx = _entries.IndexOf(pos.x, pos.z);
        if (idx < 0 || _entries.ValueAt(idx).Logged)
        {
            return false;
        }
        // Entry is a struct, so the changed copy has to be written back with SetValueAt.
        Entry e = _entries.ValueAt(idx);
        e.Logged = true;
        _entries.SetValueAt(idx, e);
        return true;
    }

    internal static void Clear()
    {
        _entries.Clear();
    }
}
