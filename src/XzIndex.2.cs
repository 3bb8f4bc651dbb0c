using System;
using System.Collections.Generic;

namespace AskaTidyTerrain
{
    /// <summary>
    /// Points indexed by XZ alone, with an explicit tolerance.
    ///
    /// <para>
    /// Why not just use an exact-key dictionary with a rounded key: a rounded key puts a pair of points
    /// within one epsilon apart in different buckets exactly when they straddle a rounding boundary.
    /// Searching the neighbouring buckets keeps the tolerance meaning what it says: a query finds any
    /// point within <see cref="_epsilon"/> on each axis.
    /// </para>
    ///
    /// <para>
    /// Entries are only ever appended, so index <c>i</c> stays stable and callers may keep parallel
    /// tables keyed by the same index.
    /// </para>
    /// </summary>
    internal sealed class XzIndex<T>
    {
        // Exposed as a count AND a pair of axis reads rather than as an IEnumerable of structs so the
        // caller can obtain X/Z without the value type leaking out of the index.
        internal int Count => _entries.Count;
        internal float XAt(int i) => _entries[i].X;
        internal float ZAt(int i) => _entries[i].Z;
        internal T ValueAt(int i) => _entries[i].Value;
        internal void SetValueAt(int i, T value)
        {
            // Entry is a struct, so the list returns a copy; it must be written back or the change
            // is lost.
            var e = _entries[i];
            e.Value = value;
            _entries[i] = e;
        }
        // Cell side must exceed the tolerance, so a point within epsilon of a query lands in the query's
        // cell or one of its neighbours.
        private const float CellSizeMeters = 1f;

        private readonly float _epsilon;
        private readonly List<Entry> _entries = new();
        private readonly Dictionary<long, List<int>> _cells = new();

        /// <summary>
        /// The tolerance must sit strictly between zero and the cell side; a tolerance of one cell
        /// or more could reach a point two cells away, which the neighbour search never visits.
        /// </summary>
        internal XzIndex(float epsilon)
        {
            if (epsilon <= 0f || epsilon >= CellSizeMeters)
            {
                throw new ArgumentOutOfRangeException(nameof(epsilon), epsilon,
                    $"must be in (0, {CellSizeMeters})");
            }
            _epsilon = epsilon;
        }

        internal void Clear()
        {
            _entries.Clear();
            _cells.Clear();
        }

        /// <summary>THE table of record: index <c>i</c> here IS index <c>i</c> in every caller's
        /// parallel array, because appending is the only way a point gets in.</summary>
        internal int Record(float x, float z, T value)
        {
            var existing = IndexOf(x, z);
            if (existing >= 0)
            {
                // Overwrite rather than ignore: a point this close lands in the same slot.
                SetValueAt(existing, value);
                return existing;
            }
            // The new index equals the old count, which keeps every caller's parallel table
            // aligned with this one.
            var index = _entries.Count;
            _entries.Add(new Entry { X = x, Z = z, Value = value });
            var key = CellKey(CellOf(x), CellOf(z));
            if (!_cells.TryGetValue(key, out var bucket))
            {
                bucket = new List<int>();
                _cells[key] = bucket;
            }
            bucket.Add(index);
            return index;
        }

        internal bool TryGet(float x, float z, out T value)
        {
            var i = IndexOf(x, z);
            if (i < 0)
            {
                value = default;
                return false;
            }
            value = _entries[i].Value;
            return true;
        }

        internal int IndexOf(float x, float z)
        {
            // Cells spanned by the query box; with epsilon below one cell this is one or two cells
            // per axis, so at most four buckets are searched.
            var cxMin = CellOf(x - _epsilon);
            var cxMax = CellOf(x + _epsilon);
            var czMin = CellOf(z - _epsilon);
            var czMax = CellOf(z + _epsilon);
            var best = -1;
            for (var cx = cxMin; cx <= cxMax; cx++)
            {
                for (var cz = czMin; cz <= czMax; cz++)
                {
                    if (!_cells.TryGetValue(CellKey(cx, cz), out var bucket))
                    {
                        continue;
                    }
                    for (var k = 0; k < bucket.Count; k++)
                    {
                        var candidate = bucket[k];
                        // Lowest index wins among matches.
                        if (best >= 0 && candidate > best)
                        {
                            continue;
                        }
                        if (Matches(_entries[candidate], x, z))
                        {
                            best = candidate;
                        }
                    }
                }
            }
            return best;
        }

        /// <summary>The ONE predicate: within epsilon on each axis.</summary>
        private bool Matches(Entry e, float x, float z)
            => Math.Abs(e.X - x) <= _epsilon && Math.Abs(e.Z - z) <= _epsilon;

        /// <summary>
        /// Floor rather than truncation, so -0.5 maps to cell -1 and 0.5 to cell 0 instead of both
        /// to cell 0.
        /// </summary>
        private static int CellOf(float v) => (int)Math.Floor(v / CellSizeMeters);

        /// <summary>
        /// X fills the high 32 bits and Z the low; casting Z through uint keeps a negative cell
        /// from sign-extending over X. Example: cells (1, -1) give key 0x00000001FFFFFFFF.
        /// </summary>
        private static long CellKey(int cx, int cz) => ((long)cx << 32) | (uint)cz;

        private struct Entry
        {
            public float X;
            public float Z;
            public T Value;
        }
    }
}
