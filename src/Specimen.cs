/*
 * A specimen is a head, hide or mount stack whose attributes name the animal definition it was made
 * from, with its creature code, coat (textureIndex) and pelt beside it.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Taxidermy;

public static class Specimen
{
    /// <summary>The stack's attributes when they hold a "definition", else null.</summary>
    public static ITreeAttribute Of(ItemStack stack) =>
        stack?.Attributes?.HasAttribute("definition") == true ? stack.Attributes : null;
}
