using Vintagestory.API.MathTools;

namespace Taxidermy
{
    /// <summary>
    /// A block that supplies its own selection and collision boxes for each cell it covers.
    /// </summary>
    public interface IAutoBoxesOwner
    {
        /// <summary>The selection boxes at this cell.</summary>
        Cuboidf[] AutoBoxesAt(BlockPos cell);

        /// <summary>The collision boxes at this cell.</summary>
        Cuboidf[] AutoCollisionAt(BlockPos cell);
    }
}
