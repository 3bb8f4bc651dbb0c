using System;

namespace AskaTidyTerrain;

/// <summary>
/// The grouping rule that maps a boulder's prefab name to one of this mod's boulder
/// configuration groups. Only names starting with "Rock" are boulders; "RockDraugar" is the
/// Draugar group, otherwise a "Large" or "Big" label picks the group.
/// </summary>
internal static class BoulderGroups
{
    internal const string Big = "Big";
    internal const string Large = "Large";
    internal const string Draugar = "Draugar";

    /// <summary>
    /// Returns false for a name that belongs to no group; <paramref name="group"/> is left
    /// empty in that case.
    /// </summary>
    internal static bool TryGetGroup(string prefabName, out string group)
    {
        group = string.Empty;
        if (string.IsNullOrEmpty(prefabName) || !prefabName.StartsWith("Rock", StringComparison.Ordinal))
            return false;

        // Matched exactly and checked first, so only the bare "RockDraugar" joins the Draugar
        // group; "RockDraugarLarge" falls through to the label checks.
        if (prefabName == "RockDraugar")
            group = Draugar;
        else if (HasLabel(prefabName, Large))
            group = Large;
        else if (HasLabel(prefabName, Big))
            group = Big;

        return group.Length > 0;
    }

    // A label counts only at a word edge: followed by end-of-string or by a character that is
    // not lower-case (uppercase, a digit, punctuation), so "RockLarge2" matches while
    // "Biggest" does not match "Big".
    private static bool HasLabel(string name, string label)
    {
        var from = 0;
        while (true)
        {
            var at = name.IndexOf(label, from, StringComparison.Ordinal);
            if (at < 0) return false;
            var after = at + label.Length;
            // For "RockBiggest", "Big" is found at 4, the next character 'g' is lower-case, so the
            // search resumes at 7 and finds nothing.
            if (after == name.Length || !char.IsLower(name[after])) return true;
            // Searching resumes past a rejected hit, so "RockBiggestBig" still matches on its
            // second occurrence.
            from = after;
        }
    }
}
