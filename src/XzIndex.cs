/*
 * Entries are stored in a list and bucketed by 1 m grid cell under a packed long key, so a lookup
 * scans only the cells its epsilon box overlaps. List indices never change until Clear, so callers
 * can walk Count, XAt, ZAt and ValueAt and update values through SetValueAt.
 */
using System;
using System.Collections.Generic;

namespace AskaTidyTerrain;

/// <summary>
/// XZ spatial index from a float-valued coordinate to T. Float coordinates from different sources
/// round differently, so exact-key lookup would miss; a query matches any entry within epsilon on
/// both axes. Record overwrites an existing match's value in place and keeps indices stable.
/// </summary>
internal sealed class XzIndex<T>
{
    // Cell size >= epsilon, so a query's epsilon box spans at most 3x3 cells.
    private const float CellSizeMeters = 1f;

    private readonly float _epsilon;
    private readonly List<Entry> _entries = new List<Entry>();
    /// <summary>
    /// Maps a cell key to the indices of entries whose exact coordinates fall in that cell, in
    /// ascending order because they are appended.
    /// </summary>
    private readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();

    /// <param name="epsilon">Query tolerance on each axis, in meters; must be &lt; 1 (the cell size).</param>
    internal XzIndex(float epsilon)
    {
        // Example: epsilon 0.05 is accepted; 0 or 1 throws.
        if (epsilon <= 0f || epsilon >= CellSizeMeters)
            throw new ArgumentOutOfRangeException(nameof(epsilon), epsilon, $"must be in (0, {CellSizeMeters})");
        _epsilon = epsilon;
    }

    internal int Count => _entries.Count;
    internal float XAt(int i) => _entries[i].X;
    internal float ZAt(int i) => _entries[i].Z;
    internal T ValueAt(int i) => _entries[i].Value;
    /// <summary>
    /// Entry is a struct, so it is copied out, changed and written back; changing the list element
    /// in place would not compile.
    /// </summary>
    internal void SetValueAt(int i, T value) { Entry e = _entries[i]; e.Value = value; _entries[i] = e; }

    /// <summary>Adds the point, or - when a key already sits within epsilon on both axes - overwrites
    /// that entry's value. Returns the entry index.</summary>
    internal int Record(float x, float z, T value)
    {
        // A match keeps its first-recorded coordinates. With eps 0.05, recording 10.03 after 10.00
        // updates entry 0, and a later 10.07 is 0.07 from the kept 10.00, so it becomes a new
        // entry.
        int existing = IndexOf(x, z);
        if (existing >= 0)
        {
            SetValueAt(existing, value);
            return existing;
        }
        int idx = _entries.Count;
        _entries.Add(new Entry { X = x, Z = z, Value = value });
        // Bucketed by its exact coordinates; the epsilon spread is handled at query time.
        long cellKey = CellKey(CellOf(x), CellOf(z));
        if (!_cells.TryGetValue(cellKey, out List<int> bucket))
        {
            bucket = new List<int>();
            _cells.Add(cellKey, bucket);
        }
        bucket.Add(idx);
        return idx;
    }

    internal bool TryGet(float x, float z, out T value)
    {
        int idx = IndexOf(x, z);
        if (idx < 0)
        {
            value = default(T);
            return false;
        }
        value = _entries[idx].Value;
        return true;
    }

    /// <summary>The lowest-index entry within epsilon on both axes, else -1.</summary>
    internal int IndexOf(float x, float z)
    {
        // Example: x = 3.98, eps 0.05 scans cells floor(3.93) = 3 to floor(4.03) = 4.
        int minCellX = CellOf(x - _epsilon), maxCellX = CellOf(x + _epsilon);
        int minCellZ = CellOf(z - _epsilon), maxCellZ = CellOf(z + _epsilon);
        int best = -1;
        for (int cx = minCellX; cx <= maxCellX; cx++)
        {
            for (int cz = minCellZ; cz <= maxCellZ; cz++)
            {
                if (!_cells.TryGetValue(CellKey(cx, cz), out List<int> bucket))
                    continue;
                for (int k = 0; k < bucket.Count; k++)
                {
                    int idx = bucket[k];
                    // Keeping the lowest index makes the answer the same whichever order the cells
                    // are scanned in when several entries match.
                    if ((best < 0 || idx < best) && Matches(_entries[idx], x, z))
                        best = idx;
                }
            }
        }
        return best;
    }

    internal void Clear()
    {
        _entries.Clear();
        _cells.Clear();
    }

    private bool Matches(in Entry e, float x, float z) =>
        Math.Abs(e.X - x) <= _epsilon && Math.Abs(e.Z - z) <= _epsilon;

    /// <summary>
    /// Math.Floor sends negatives down, so -0.5 falls in cell -1, not the 0 that a plain int cast
    /// would give.
    /// </summary>
    private static int CellOf(float v) => (int)Math.Floor(v / CellSizeMeters);

    /// <summary>
    /// cx fills the high 32 bits, and cz is cast to uint so that a negative cz cannot sign-extend
    /// over cx. Example: (1, -1) gives 0x00000001FFFFFFFF.
    /// </summary>
    private static long CellKey(int cx, int cz) => ((long)cx << 32) | (uint)cz;

    private struct Entry { public float X; public float Z; public T Value; }
}
