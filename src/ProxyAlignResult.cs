/*
 * Outcome of aligning a proxy: unregistered, aligned, or corrected.
 */
namespace AskaTidyTerrain;

internal enum ProxyAlignResult
{
    Unregistered,
    Aligned,
    Corrected
}
