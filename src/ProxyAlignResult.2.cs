namespace AskaTidyTerrain;

/// <summary>
/// Outcome of aligning a moved object against the registered proxies.
/// </summary>
internal enum ProxyAlignResult
{
    /// <summary>Not one of our registered proxies.</summary>
    Unregistered,
    /// <summary>Registered but already on the surface.</summary>
    Aligned,
    /// <summary>Registered and just corrected.</summary>
    Corrected,
}
