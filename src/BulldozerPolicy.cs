namespace AskaTidyTerrain;

/// <summary>
/// Fate of an object by kind: structures resnap, living creatures are kept, and anything else
/// is removed when bulldozing and resnapped otherwise.
/// </summary>
internal static class BulldozerPolicy
{
    internal static ObjectFate FateOf(ObjectKind kind, bool bulldozer)
    {
        // The bulldozer flag only affects kinds other than Structure and LivingCreature.
        return kind switch
        {
            ObjectKind.Structure => ObjectFate.Resnap,
            ObjectKind.LivingCreature => ObjectFate.Keep,
            _ => bulldozer ? ObjectFate.Remove : ObjectFate.Resnap,
        };
    }

    /// <summary>
    /// Whole earthworks are leveled from the first stroke when either AutoComplete or Bulldozer is on.
    /// </summary>
    internal static bool LevelsWholeEarthwork(bool autoComplete, bool bulldozer) => autoComplete || bulldozer;
}
