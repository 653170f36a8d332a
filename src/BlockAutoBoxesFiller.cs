/*
 * Answers every world query on a filler cell by finding its owner and asking the owner's block
 * instead. OwnerOf reads the owner position from the cell's BEAutoBoxesFiller and keeps it only
 * while AutoBoxes.Valid accepts it, and each override returns an empty or default answer when
 * there is no owner. Selections passed on are rebuilt by Forwarded so that the owner's block sees
 * its own position. Boxes come first from an owner entity that implements IAutoBoxesOwner, and
 * otherwise from the box the filler's entity carries.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Taxidermy;

// Fills the extra cells an owner block's boxes reach into. Selection, collision,
// interaction, breaking and the info texts are answered by the owner.
public class BlockAutoBoxesFiller : Block
{
    private static BEAutoBoxesFiller Be(IBlockAccessor ba, BlockPos pos) =>
        ba.GetBlockEntity(pos) as BEAutoBoxesFiller;

    /// <summary>
    /// Null when the cell has no filler entity, when the entity has no owner, or when
    /// AutoBoxes.Valid rejects the stored position; every caller treats null as no owner.
    /// </summary>
    private static BlockPos OwnerOf(IBlockAccessor ba, BlockPos pos)
    {
        var owner = Be(ba, pos)?.Owner;
        return owner != null && AutoBoxes.Valid(ba, owner) ? owner : null;
    }

    // The owner's own answer when it gives one, else the whole carried box
    // relative to this cell.
    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        var be = Be(blockAccessor, pos);
        var owner = OwnerOf(blockAccessor, pos);
        if (owner == null) return System.Array.Empty<Cuboidf>();
        if (blockAccessor.GetBlockEntity(owner) is IAutoBoxesOwner boxesOwner)
            return boxesOwner.AutoBoxesAt(pos);
        // `be` cannot be null here, since a non-null owner was read from it.
        if (be.Carried == null) return System.Array.Empty<Cuboidf>();
        // This is the offset from the owner to this cell; for example, a filler at (10,64,5) with
        // its owner at (9,64,5) gives (1,0,0).
        var local = (pos.X - owner.X, pos.Y - owner.Y, pos.Z - owner.Z);
        return new[] { AutoBoxes.Whole(be.Carried, local) };
    }

    // The owner's own answer when it gives one; otherwise only a solid filler
    // with a carried box and a valid owner collides, with its piece of that box.
    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        var be = Be(blockAccessor, pos);
        // Unlike the other overrides, this reads the owner without going through OwnerOf, so an
        // IAutoBoxesOwner owner answers before Valid is consulted; only the fallback path applies
        // Valid.
        var owner = be?.Owner;
        if (owner == null) return System.Array.Empty<Cuboidf>();
        if (blockAccessor.GetBlockEntity(owner) is IAutoBoxesOwner boxesOwner)
            return boxesOwner.AutoCollisionAt(pos) ?? System.Array.Empty<Cuboidf>();
        if (!be.Solid || be.Carried == null || !AutoBoxes.Valid(blockAccessor, owner))
            return System.Array.Empty<Cuboidf>();
        // The piece is cached in the entity, so repeated collision queries don't rebuild it.
        return be.CollisionPiece();
    }

    /// <summary>
    /// Particles hit exactly the boxes that entities collide with.
    /// </summary>
    public override Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) =>
        GetCollisionBoxes(blockAccessor, pos);

    // A copy of the selection at the owner, the hit point shifted by the same
    // displacement and the selection box index reset.
    private static BlockSelection Forwarded(BlockSelection selection, BlockPos owner)
    {
        var forwarded = selection.Clone();
        forwarded.Position = owner.Copy();
        // The hit point is shifted so that it stays local to the new Position: with the filler at
        // (10,64,5), the owner at (9,64,5) and a hit of (0.3,0.5,0.5), the forwarded hit is
        // (1.3,0.5,0.5).
        if (selection.HitPosition != null)
            forwarded.HitPosition = selection.HitPosition.AddCopy(
                selection.Position.X - owner.X,
                selection.Position.Y - owner.Y,
                selection.Position.Z - owner.Z);
        // The box index picked among the filler's boxes is not carried over, so the owner always
        // sees index 0.
        forwarded.SelectionBoxIndex = 0;
        return forwarded;
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer,
        BlockSelection blockSel)
    {
        // With no owner, or for a player whom the owner's claim refuses, the interaction does not start.
        var owner = OwnerOf(world.BlockAccessor, blockSel.Position);
        return owner != null &&
            (byPlayer == null || world.Claims.TestAccess(byPlayer, owner, EnumBlockAccessFlags.Use) == EnumWorldAccessResponse.Granted) &&
            world.BlockAccessor.GetBlock(owner).OnBlockInteractStart(world, byPlayer,
                Forwarded(blockSel, owner));
    }

    public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world,
        IPlayer byPlayer, BlockSelection blockSel)
    {
        var owner = OwnerOf(world.BlockAccessor, blockSel.Position);
        return owner != null &&
            world.BlockAccessor.GetBlock(owner).OnBlockInteractStep(secondsUsed, world, byPlayer,
                Forwarded(blockSel, owner));
    }

    public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer,
        BlockSelection blockSel)
    {
        var owner = OwnerOf(world.BlockAccessor, blockSel.Position);
        if (owner != null)
            world.BlockAccessor.GetBlock(owner)
                .OnBlockInteractStop(secondsUsed, world, byPlayer, Forwarded(blockSel, owner));
    }

    // Server only: a filler without a valid owner removes itself; otherwise the
    // owner is broken, if the player may break there.
    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer,
        float dropQuantityMultiplier = 1f)
    {
        // Clients return at once, so only the server changes blocks.
        if (world.Side != EnumAppSide.Server) return;
        var owner = OwnerOf(world.BlockAccessor, pos);
        if (owner == null)
        {
            // Block id 0 is placed here, which removes the orphaned filler.
            world.BlockAccessor.SetBlock(0, pos);
            return;
        }
        // The claim test runs only when there is a player; a denied player breaks nothing, not
        // even the filler.
        if (byPlayer != null && world.Claims.TestAccess(byPlayer, owner, EnumBlockAccessFlags.BuildOrBreak) != EnumWorldAccessResponse.Granted)
            return;
        // The base OnBlockBroken is never called, so this call leaves the filler in place and only
        // breaks the owner.
        world.BlockAccessor.BreakBlock(owner, byPlayer, dropQuantityMultiplier);
    }

    // The filler itself drops nothing.
    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer,
        float dropQuantityMultiplier = 1f) => System.Array.Empty<ItemStack>();

    // Pick-block and the placed-name and info texts describe the owner, not the
    // filler.
    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        var owner = OwnerOf(world.BlockAccessor, pos);
        // Picking a filler returns what the owner would give at its own position, or null when
        // there is no owner.
        return owner == null ? null : world.BlockAccessor.GetBlock(owner).OnPickBlock(world, owner);
    }

    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        var owner = OwnerOf(world.BlockAccessor, pos);
        // Without an owner, the filler's own name from the base implementation is shown.
        return owner == null
            ? base.GetPlacedBlockName(world, pos)
            : world.BlockAccessor.GetBlock(owner).GetPlacedBlockName(world, owner);
    }

    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        var owner = OwnerOf(world.BlockAccessor, pos);
        // An orphaned filler shows an empty info text.
        return owner == null
            ? ""
            : world.BlockAccessor.GetBlock(owner).GetPlacedBlockInfo(world, owner, forPlayer);
    }

    // The help texts are the owner's, asked with the selection moved to the owner.
    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world,
        BlockSelection selection, IPlayer forPlayer)
    {
        var owner = OwnerOf(world.BlockAccessor, selection.Position);
        return owner == null
            ? System.Array.Empty<WorldInteraction>()
            : world.BlockAccessor.GetBlock(owner)
                .GetPlacedBlockInteractionHelp(world, Forwarded(selection, owner), forPlayer);
    }
}
