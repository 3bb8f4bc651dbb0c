/*
 * The two outcomes for a boulder: resnap it or destroy it.
 */
namespace AskaTidyTerrain;

internal enum BoulderAction
{
    Resnap,
    Destroy
}
