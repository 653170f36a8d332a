/*
 * The mount block. Its selection and collision boxes at its own cell are those its BEMount gives for
 * that cell; the fillers answer for the other cells.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Taxidermy;

public class BlockMount : Block
{
    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) =>
        blockAccessor.GetBlockEntity(pos) is BEMount be ? be.AutoBoxesAt(pos) : base.GetSelectionBoxes(blockAccessor, pos);

    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) =>
        blockAccessor.GetBlockEntity(pos) is BEMount be ? be.AutoCollisionAt(pos) : base.GetCollisionBoxes(blockAccessor, pos);
}
