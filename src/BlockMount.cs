/*
 * The mount block. Its selection and collision boxes at its own cell are those its BEMount gives for
 * that cell; the fillers answer for the other cells. Picked or broken, it gives back the mount item
 * with its specimen.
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

    /// <summary>The mount item (it shares this block's code) carrying the placed specimen.</summary>
    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        var stack = new ItemStack(world.GetItem(Code));
        if (world.BlockAccessor.GetBlockEntity(pos) is BEMount { SpecimenData: { } specimen }) stack.Attributes = specimen.Clone();
        return stack;
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f) =>
        new[] { OnPickBlock(world, pos) };
}
