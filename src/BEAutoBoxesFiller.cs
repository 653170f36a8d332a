/*
 * Stores what a filler cell needs: the block that owns it, the box it carries for that owner and
 * whether that box collides. SetOwner sets all three and pushes them to clients, while
 * ToTreeAttributes and FromTreeAttributes keep them across saves and sync. A cached collision
 * piece is cleared whenever these values change. On the server, a repeating delayed check removes
 * the filler once its owner no longer holds the cell.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Taxidermy;

// Holds the filler's owner position, the carried box and the solid flag, and
// saves them so they reach the client and survive reloads.
public class BEAutoBoxesFiller : BlockEntity
{
    public BlockPos Owner { get; private set; }
    public Cuboidf Carried { get; private set; }
    public bool Solid { get; private set; }

    // The piece of `Carried` standing at `Pos`, which
    // BlockAutoBoxesFiller.GetCollisionBoxes answers with. Cached until the owner
    // or `Carried` changes; empty while the filler is unowned.
    private Cuboidf[] piece;

    /// <summary>
    /// The piece is computed once and kept until SetOwner or a load clears it; for example, this
    /// cell at (10,64,5) with its owner at (9,64,5) asks AutoBoxes.PieceAt for offset (1,0,0).
    /// </summary>
    public Cuboidf[] CollisionPiece() => piece ??= Owner == null
        ? System.Array.Empty<Cuboidf>()
        : AutoBoxes.PieceAt(Carried, (Pos.X - Owner.X, Pos.Y - Owner.Y, Pos.Z - Owner.Z));

    public void SetOwner(BlockPos owner, Cuboidf carried = null, bool solid = false)
    {
        // Copy and Clone keep later changes to the caller's objects out of this entity.
        Owner = owner.Copy();
        Carried = carried?.Clone();
        Solid = solid;
        piece = null;
        // MarkDirty(true) sends the new values to clients and redraws the block.
        MarkDirty(true);
    }

    // On the server the owner is checked after a delay; a filler whose owner no
    // longer holds this cell removes itself. While the owner's chunk is not
    // loaded the check is registered again.
    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        if (api.Side == EnumAppSide.Server)
            RegisterDelayedCallback(_ => CheckOwner(), 2000);
    }

    private void CheckOwner()
    {
        // While the owner's chunk is unloaded the owner can't be judged, so the check is retried
        // in 2000 ms instead of removing the filler.
        if (Owner != null && Api.World.BlockAccessor.GetChunkAtBlockPos(Owner) == null)
        {
            RegisterDelayedCallback(_ => CheckOwner(), 2000);
            return;
        }
        var ba = Api.World.BlockAccessor;
        // The owner's own answer wins: its selection boxes include this cell or
        // they do not. The carried box and the Valid gate are only the fallback.
        var holds = Owner != null
            ? ba.GetBlockEntity(Owner) is IAutoBoxesOwner boxesOwner
                ? boxesOwner.AutoBoxesAt(Pos).Length != 0
                : Carried != null && AutoBoxes.Valid(ba, Owner)
            : false;
        // An unowned filler never holds, so it is always removed. While the filler holds, the
        // check repeats only if it has a carried box; an IAutoBoxesOwner owner without one is
        // checked just once.
        if (!holds)
        {
            // The cell is cleared only if it still contains a filler block.
            if (ba.GetBlock(Pos) is BlockAutoBoxesFiller) ba.SetBlock(0, Pos);
        }
        else if (Carried != null) RegisterDelayedCallback(_ => CheckOwner(), 2000);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        if (Owner != null)
        {
            tree.SetInt("ownerX", Owner.X);
            tree.SetInt("ownerY", Owner.Y);
            tree.SetInt("ownerZ", Owner.Z);
        }
        if (Carried != null)
        {
            tree.SetFloat("boxX1", Carried.X1);
            tree.SetFloat("boxY1", Carried.Y1);
            tree.SetFloat("boxZ1", Carried.Z1);
            tree.SetFloat("boxX2", Carried.X2);
            tree.SetFloat("boxY2", Carried.Y2);
            tree.SetFloat("boxZ2", Carried.Z2);
            // The solid flag is saved only together with a box; a load without a box reads it as
            // false.
            tree.SetBool("solid", Solid);
        }
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        // The owner takes this entity's dimension, since only X, Y and Z are saved.
        Owner = tree.HasAttribute("ownerX")
            ? new BlockPos(tree.GetInt("ownerX"), tree.GetInt("ownerY"), tree.GetInt("ownerZ"), Pos.dimension)
            : null;
        Carried = tree.HasAttribute("boxX1")
            ? new Cuboidf(tree.GetFloat("boxX1"), tree.GetFloat("boxY1"), tree.GetFloat("boxZ1"),
                tree.GetFloat("boxX2"), tree.GetFloat("boxY2"), tree.GetFloat("boxZ2"))
            : null;
        Solid = tree.GetBool("solid");
        // The loaded values may differ from the cached ones, so the piece is rebuilt on demand.
        piece = null;
        // Listeners of AutoBoxes.CarriedSeen are told about each loaded owner, with its box and
        // solid flag.
        if (Owner != null && Carried != null) AutoBoxes.CarriedSeen?.Invoke(Owner, Carried, Solid);
        // The null-conditional skips this while Api is unset; on the client, the cell is redrawn
        // with the loaded boxes.
        if (Api?.Side == EnumAppSide.Client)
            Api.World.BlockAccessor.MarkBlockDirty(Pos);
    }
}
