/*
 * Stores, for each moved world gen position, the height it was moved to and whether it has been
 * logged, in an XzIndex matched on X and Z within a small tolerance. Record adds a row and
 * TryGetRecordedY reads the height near a position. TryMarkLogged lets only the first caller log a
 * row. Count and PositionAt enumerate the rows as 3D positions.
 */
using UnityEngine;

namespace AskaTidyTerrain;

/// <summary>
/// Post-move Y values for the <c>=== Moved World Gen ===</c> section.
/// Keys are rounded XZ, not full object identity, so several undo or rebuild paths agree on which
/// world gen a later Y lookup belongs to.
/// </summary>
internal static class MovedWorldGenRegistry
{
    /// <summary>
    /// How close in XZ two positions must be to name the same world gen.
    /// </summary>
    private const float XZMatchEpsilonMeters = 0.05f;

    // XZ matching keeps one world gen's moved row recognisable across numeric drift.
    private static readonly XzIndex<Entry> _entries = new(XZMatchEpsilonMeters);

    private struct Entry
    {
        public float Y;
        /// <summary>
        /// False when Record creates the entry, and set once by TryMarkLogged.
        /// </summary>
        public bool Logged;
    }

    internal static int Count => _entries.Count;

    /// <summary>
    /// Rebuilds the point from the stored XZ and the recorded Y, so it gives the moved height.
    /// </summary>
    internal static Vector3 PositionAt(int i) =>
        new Vector3(_entries.XAt(i), _entries.ValueAt(i).Y, _entries.ZAt(i));

    internal static void Record(Vector3 newPos)
    {
        _entries.Record(newPos.x, newPos.z, new Entry { Y = newPos.y });
    }

    internal static bool TryGetRecordedY(Vector3 pos, out float recordedY)
    {
        if (!_entries.TryGet(pos.x, pos.z, out var entry))
        {
            recordedY = default;
            return false;
        }

        recordedY = entry.Y;
        return true;
    }

    internal static bool TryMarkLogged(Vector3 pos)
    {
        var index = _entries.IndexOf(pos.x, pos.z);
        // An unknown position or a row already logged returns false, so each row is reported at
        // most once.
        if (index < 0 || _entries.ValueAt(index).Logged) return false;

        // Entry is a struct and this local is a copy, so the change has to be written back with
        // SetValueAt.
        var entry = _entries.ValueAt(index);
        entry.Logged = true;
        _entries.SetValueAt(index, entry);
        return true;
    }

    internal static void Clear()
    {
        _entries.Clear();
    }
}
