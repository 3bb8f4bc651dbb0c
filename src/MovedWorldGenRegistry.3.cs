using UnityEngine;

namespace AskaTidyTerrain;

/// <summary>
/// The XZ-keyed registry of world-gen decoration instances this mod has moved, reset at each scene
/// transition.
///
/// Keying by XZ rather than by object reference lets a later visit of the same (x, z) find the
/// entry an earlier visit recorded, with the height the item was moved to. The registry holds
/// positions and heights only, never a live reference.
/// </summary>
internal static class MovedWorldGenRegistry
{
    /// <summary>
    /// Two positions within 0.05 m in X and Z count as the same item.
    /// </summary>
    private const float XZMatchEpsilonMeters = 0.05f;

    /// <summary>The number of moved-item entries recorded this session.</summary>
    internal static int Count
    {
        get { return _entries.Count; }
    }

    /// <summary>The i-th entry's XZ at its recorded height, for a caller scanning the registry.</summary>
    internal static Vector3 PositionAt(int i)
    {
        return new Vector3(_entries.XAt(i), _entries.ValueAt(i).Y, _entries.ZAt(i));
    }

    /// <summary>Records a move under its final XZ; a repeat of the same (x, z) overwrites the entry.</summary>
    internal static void Record(Vector3 newPos)
    {
        // The stored height is the final one; a later move to the same XZ replaces it and clears
        // the logged flag.
        _entries.Record(newPos.x, newPos.z, new Entry { Y = newPos.y });
    }

    /// <summary>Whether the XZ matches a recorded entry, whose height comes out through recordedY.</summary>
    internal static bool TryGetRecordedY(Vector3 pos, out float recordedY)
    {
        if (!_entries.TryGet(pos.x, pos.z, out Entry e))
        {
            recordedY = 0f;
            return false;
        }
        recordedY = e.Y;
        return true;
    }

    /// <summary>
    /// Marks the entry for this XZ as logged. Returns true only the first time for a recorded
    /// entry; the caller logs the move only on that true. A position with no entry returns false.
    /// </summary>
    internal static bool TryMarkLogged(Vector3 pos)
    {
        int idx = _entries.IndexOf(pos.x, pos.z);
        if (idx < 0 || _entries.ValueAt(idx).Logged)
            return false;
        // `Entry` is a struct, so the changed copy must be written back with `SetValueAt`.
        Entry e = _entries.ValueAt(idx);
        e.Logged = true;
        _entries.SetValueAt(idx, e);
        return true;
    }

    /// <summary>Resets the registry at scene teardown.</summary>
    internal static void Clear()
    {
        _entries.Clear();
    }

    private static readonly XzIndex<Entry> _entries = new(XZMatchEpsilonMeters);

    private struct Entry
    {
        public float Y;
        public bool Logged;
    }
}
