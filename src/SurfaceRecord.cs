/*
 * Keeps one settlement's record of which surface each structure's added earthwork was changed to,
 * and turns it into and back from a line-based text. Set and TryGet read and write a single
 * dictionary keyed by structure id. Write emits a header line followed by one line per recorded
 * choice. TryRead rebuilds a record only when every line parses, counting BiomePainter lines
 * without storing them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AskaTidyTerrain;

/// <summary>
/// Which surface each structure's <b>added</b> ground has been changed to — the
/// settlement's surfacing record. One per settlement, keyed by structure id.
///
/// <para>Only the earthworks that carry a <see cref="Surface"/> get a line
/// (see <see cref="Holds"/>).</para>
/// </summary>
public sealed class SurfaceRecord
{
    /// <summary>The first line of every record text.</summary>
    private const string Header = "tidyterrain-surface 2";

    /// <summary>
    /// Kind written for a skipped BiomePainter slot. Such a line is only counted in
    /// <see cref="SkippedBiomePainters"/>; its surface is never recorded.
    /// </summary>
    private const string BiomePainterKind = "BiomePainter";

    /// <summary>Tag written after every recorded surface.</summary>
    private const string Unchanged = "unchanged";

    /// <summary>
    /// Holds at most one choice per structure id; a later Set for the same id replaces the earlier
    /// one.
    /// </summary>
    private readonly Dictionary<int, (EarthworkKind Kind, Surface Surface)> _choices = new();

    public int Count => _choices.Count;

    public int SkippedBiomePainters { get; private set; }

    /// <summary>
    /// Gates both Set and parsing, so a record never holds a kind outside these four.
    /// </summary>
    public static bool Holds(EarthworkKind kind) => kind is
        EarthworkKind.LevelField or EarthworkKind.Slope
        or EarthworkKind.Ramp or EarthworkKind.Level;

    public void Set(int structureId, EarthworkKind kind, Surface surface)
    {
        if (structureId < 0)
            throw new ArgumentOutOfRangeException(nameof(structureId),
                structureId, "A structure id is an index into its settlement's structure list.");
        if (!Holds(kind))
            throw new ArgumentOutOfRangeException(nameof(kind), kind,
                "Only an earthwork kind that carries a Surface is recorded.");
        // Rejects numeric casts that match no named Surface, so Write can always print a name that
        // TryParseName can read back.
        if (!Enum.IsDefined(typeof(Surface), surface))
            throw new ArgumentOutOfRangeException(nameof(surface), surface, null);
        _choices[structureId] = (kind, surface);
    }

    public bool TryGet(int structureId, out EarthworkKind kind, out Surface surface)
    {
        // On a miss, value is the default tuple, so kind and surface come out as the enums' zero
        // values and only the return value tells a hit from a miss.
        bool found = _choices.TryGetValue(structureId, out (EarthworkKind kind, Surface surface) value);
        kind = value.kind;
        surface = value.surface;
        return found;
    }

    public string Write()
    {
        var sb = new StringBuilder(Header).Append('\n');
        // Lines follow the dictionary's enumeration order; TryRead does not depend on order, only
        // on ids being unique.
        foreach (KeyValuePair<int, (EarthworkKind Kind, Surface Surface)> e in _choices)
        {
            // Example: id 12 with Slope and Dirt becomes "12 Slope Dirt unchanged", with the
            // number written without culture-specific formatting.
            sb.Append(e.Key.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(e.Value.Kind).Append(' ')
                .Append(e.Value.Surface).Append(' ')
                .Append(Unchanged).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Whole-or-nothing: any bad or repeated line rejects the whole text.</summary>
    public static bool TryRead(string? text, out SurfaceRecord? record)
    {
        record = null;
        if (text == null) return false;

        string[] lines = text.Split('\n');
        if (lines[0].TrimEnd('\r') != Header) return false;

        var result = new SurfaceRecord();
        for (int i = 1; i < lines.Length; i++)
        {
            string line = lines[i].TrimEnd('\r');
            // Only the empty piece after the final newline is skipped; an empty line elsewhere
            // splits into one part and fails parsing.
            if (line.Length == 0 && i == lines.Length - 1) break;
            if (!TryParseLine(line, out int id, out EarthworkKind kind, out Surface surface, out bool biomePainter))
                return false;
            if (biomePainter) { result.SkippedBiomePainters++; continue; }
            // A repeated id rejects the whole text instead of letting the later line win.
            if (result.TryGet(id, out _, out _)) return false;
            result.Set(id, kind, surface);
        }
        record = result;
        return true;
    }

    private static bool TryParseLine(string line, out int structureId,
        out EarthworkKind kind, out Surface surface, out bool biomePainter)
    {
        kind = EarthworkKind.LevelField;
        surface = Surface.Dirt;
        biomePainter = false;

        string[] parts = line.Split(' ');
        // NumberStyles.None accepts digits only, so signs, spaces and values past int.MaxValue
        // fail, and Set's non-negative check cannot throw here.
        if (parts.Length != 4
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out structureId))
        {
            structureId = 0;
            return false;
        }
        // A BiomePainter line needs only four parts and a valid id; its other fields are not
        // checked.
        if (parts[1] == BiomePainterKind)
        {
            // A skip marker ends here; the surface it names is never recorded.
            biomePainter = true;
            return true;
        }
        return TryParseName(parts[1], out kind) && Holds(kind)
            && TryParseName(parts[2], out surface)
            && parts[3] == Unchanged;
    }

    private static bool TryParseName<T>(string name, out T value) where T : struct, Enum
    {
        // Matches names exactly and case-sensitively, so numeric text such as "1" or a differently
        // cased name is rejected.
        foreach (T candidate in (T[])Enum.GetValues(typeof(T)))
        {
            if (candidate.ToString() == name)
            {
                value = candidate;
                return true;
            }
        }
        value = default;
        return false;
    }
}
