namespace AskaTidyTerrain;

/// <summary>
/// What a live boulder gets.
/// </summary>
internal enum BoulderAction
{
    /// <summary>Re-place it.</summary>
    Resnap,
    /// <summary>Destroy it.</summary>
    Destroy,
}
