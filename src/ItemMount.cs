/*
 * The mount item. Used on a block face, it places taxidermy:mount in the cell beside, when that cell
 * may be replaced and the player may build there, and hands the new mount the stack's specimen and the
 * player's facing.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Taxidermy;

public class ItemMount : Item
{
    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
        EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        if (blockSel == null || slot.Itemstack == null) return;
        handling = EnumHandHandling.PreventDefault;
        var world = byEntity.World;
        // Only the server places; the client's copy arrives with the block.
        if (world.Side != EnumAppSide.Server) return;
        var pos = blockSel.Position.AddCopy(blockSel.Face);
        var mount = world.GetBlock(new AssetLocation("taxidermy:mount"));
        if (mount == null || !world.BlockAccessor.GetBlock(pos).IsReplacableBy(mount)) return;
        var player = (byEntity as EntityPlayer)?.Player;
        // Only where the player may build, as for the fillers.
        if (player != null && world.Claims.TestAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak) != EnumWorldAccessResponse.Granted) return;
        world.BlockAccessor.SetBlock(mount.Id, pos);
        // The facing is snapped to a quarter turn, so the box stays square to the grid.
        float facing = GameMath.PIHALF * (float)Math.Round(byEntity.Pos.Yaw / GameMath.PIHALF);
        if (world.BlockAccessor.GetBlockEntity(pos) is BEMount be)
            be.OnPlaced(slot.Itemstack.Attributes, facing, player);
        slot.TakeOut(1);
        slot.MarkDirty();
    }
}
