/*
 * Two enums: one for the class of an object found on reshaped ground, and one for what happens to
 * it.
 */
namespace AskaTidyTerrain;

// The classes of object found on reshaped ground.
public enum ObjectKind
{
    WorldGen,
    Boulder,
    PlantedVegetation,
    LooseItem,
    Corpse,
    Structure,
    LivingCreature
}

// What happens to an object on reshaped ground: Keep / Resnap / Remove.
public enum ObjectFate
{
    Keep,
    Resnap,
    Remove
}
