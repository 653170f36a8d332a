/*
 * Exercises the filler-block scheme, in which a block whose box reaches past its own cell claims
 * neighbouring cells with filler blocks that record it as their owner. The first test runs the
 * whole path through a started host. It places a mount by its item, checks the fillers that appear
 * on server and client and the boxes they report, and passes interaction, picking and breaking on
 * to the owner under land claims. The others call AutoBoxes directly: Cut splitting a box into
 * per-cell pieces, Read and Write for the stored cell list, and Sync and SyncCarried placing and
 * lifting fillers, including through a save and reload.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Host;
using Xunit;

namespace Taxidermy.Tests;

public class AutoBoxesTests
{
    /// <summary>
    /// Written by Capture when Harmony calls it ahead of Block.OnBlockInteractStart. It is static
    /// because a Harmony prefix is a static method, so it keeps whatever the last interaction left
    /// and is set to null before the check that expects none.
    /// </summary>
    static BlockSelection seen;
    /// <summary>
    /// Harmony fills blockSel by matching the patched method's parameter name, so renaming it would
    /// leave seen unset; returning void lets the original method run as usual.
    /// </summary>
    static void Capture(BlockSelection blockSel) => seen = blockSel;

    /// <summary>
    /// Lists the offsets from at, within two cells on each axis (Enumerable.Range(-2, 5) is -2..2),
    /// whose block is a filler, ordered by x, then y, then z; a filler three or more cells away is
    /// missed, and callers sort before comparing.
    /// </summary>
    static List<(int, int, int)> FillerCells(HostWorld world, BlockPos at) =>
        Enumerable.Range(-2, 5).SelectMany(x => Enumerable.Range(-2, 5).SelectMany(y => Enumerable.Range(-2, 5).Select(z => (x, y, z))))
            .Where(o => world.GetBlock(at.AddCopy(o.x, o.y, o.z)) is BlockAutoBoxesFiller).Select(o => (o.x, o.y, o.z)).ToList();

    [Fact]
    public void AMountPlacedByItsItemFillsTheFreeCellsItsBoxTakes()
    {
        using var host = Hosts.Start();
        var world = host.Server.World;
        var ground = new BlockPos(10, 10, 10);
        var at = ground.AddCopy(0, 1, 0);
        world.SetBlock(Hosts.Id(world, "game:rock-granite"), ground);
        // The bear's box spans x -0.3..1.3, y 0..1.4, z 0.1..0.9: cells x -1..1 and y 0..1.
        world.SetBlock(Hosts.Id(world, "game:rock-granite"), at.AddCopy(-1, 0, 0));
        // The cell holding only still water on the fluid layer gets no filler in the expected
        // result below, so fluid counts as taken.
        world.SetBlock(Hosts.Id(world, "game:water-still-7"), at.AddCopy(1, 0, 0), BlockLayersAccess.Fluid);
        // A claim refused on (-1,1,0) alone withholds that one filler while the mount itself is
        // still placed.
        host.DeniedClaims.Add(at.AddCopy(-1, 1, 0));
        // Where the claim refuses the mount's own cell, nothing is placed and the item stays.
        host.DeniedClaims.Add(at);
        // Using the item while the mount's own cell is refused gives back a slot that still holds
        // the stack.
        Assert.NotNull(host.UseItem(Hosts.Specimen(world, "taxidermy:mount", "bear"), ground, BlockFacing.UP).Itemstack);
        Assert.Equal(0, world.GetBlock(at).Id);
        // Only the refusal on the mount's cell is lifted; the one on (-1,1,0) stays for the second
        // attempt.
        host.DeniedClaims.Remove(at);

        var slot = host.UseItem(Hosts.Specimen(world, "taxidermy:mount", "bear"), ground, BlockFacing.UP);

        Assert.Null(slot.Itemstack);
        var mount = Assert.IsType<BEMount>(world.GetBlockEntity(at));
        // Of the six cells x -1..1, y 0..1: (0,0,0) is the mount, (-1,0,0) is granite, (1,0,0) has
        // water and (-1,1,0) is refused, which leaves these two.
        var expected = new[] { (0, 1, 0), (1, 1, 0) };
        Assert.Equal(expected, FillerCells(world, at).OrderBy(o => o));
        // The client world shows the same fillers, so they reach the client as well as the server.
        Assert.Equal(expected, FillerCells(host.Client.World, at).OrderBy(o => o));
        var tree = new TreeAttribute();
        mount.ToTreeAttributes(tree);
        // The mount saves its filler offsets under "held" in the text form AutoBoxes.Read parses.
        Assert.Equal(expected, AutoBoxes.Read(tree.GetString("held")).OrderBy(o => o));

        var filler = at.AddCopy(0, 1, 0);
        foreach (var side in new[] { world, host.Client.World })
        {
            // The filler at (0,1,0) reports the mount's whole selection box shifted into its own
            // coordinates (y 0..1.4 becomes -1..0.4), while its collision box is only the part
            // inside its cell: x 0..1, y 0..0.4.
            Hosts.Box(side.GetBlock(filler).GetSelectionBoxes(side, filler).Single(), -0.3f, -1, 0.1f, 1.3f, 0.4f, 0.9f);
            Hosts.Box(side.GetBlock(filler).GetCollisionBoxes(side, filler).Single(), 0, 0, 0.1f, 1, 0.4f, 0.9f);
            // The mount likewise selects by its full box but collides only within its own cell, x
            // 0..1 and y 0..1.
            Hosts.Box(side.GetBlock(at).GetSelectionBoxes(side, at).Single(), -0.3f, 0, 0.1f, 1.3f, 1.4f, 0.9f);
            Hosts.Box(side.GetBlock(at).GetCollisionBoxes(side, at).Single(), 0, 0, 0.1f, 1, 1, 0.9f);
        }

        var harmony = new Harmony("tests.interact");
        // A prefix on the base Block.OnBlockInteractStart records the selection that reaches it;
        // the finally block removes it so no later test runs patched, even when an assert fails.
        harmony.Patch(AccessTools.Method(typeof(Block), nameof(Block.OnBlockInteractStart)), new HarmonyMethod(typeof(AutoBoxesTests), nameof(Capture)));
        try
        {
            // A player whom the mount's claim refuses does not reach it through a filler.
            seen = null;
            host.DeniedClaims.Add(at);
            host.Interact(filler, new Vec3d(0.3, 0.5, 0.5), 2);
            // With the owner's cell refused, the interaction through the filler never reaches
            // OnBlockInteractStart.
            Assert.Null(seen);
            host.DeniedClaims.Remove(at);
            host.Interact(filler, new Vec3d(0.3, 0.5, 0.5), 2);
        }
        finally { harmony.UnpatchAll("tests.interact"); }
        // The interaction arrives at the mount: the hit 0.5 up in the filler becomes 1.5 in the
        // mount's coordinates, and the box index is 0, the mount's only selection box.
        Assert.Equal(at, seen.Position);
        Assert.Equal(0, seen.SelectionBoxIndex);
        Assert.Equal(1.5, seen.HitPosition.Y, 5);

        var fillerBlock = world.GetBlock(filler);
        // Picking a filler, or breaking the mount, gives the mount item back with its specimen.
        var picked = fillerBlock.OnPickBlock(world, filler);
        // Picking a filler yields the mount item with the same "definition" attribute that
        // breaking the mount drops.
        Assert.IsType<ItemMount>(picked.Collectible);
        Assert.Equal("bear", picked.Attributes.GetString("definition"));
        Assert.Equal("bear", world.GetBlock(at).GetDrops(world, at, null).Single().Attributes.GetString("definition"));
        // The name and interaction help shown for a filler are those of the mount it belongs to.
        Assert.Equal("Mount", fillerBlock.GetPlacedBlockName(world, filler));
        Assert.Equal(world.GetBlock(at).GetPlacedBlockInteractionHelp(world, new BlockSelection { Position = at }, null).Single().ActionLangCode,
            fillerBlock.GetPlacedBlockInteractionHelp(world, new BlockSelection { Position = filler }, null).Single().ActionLangCode);

        // Breaking a filler while the mount's cell is refused leaves the mount standing.
        host.DeniedClaims.Add(at);
        host.Break(filler);
        Assert.IsType<BEMount>(world.GetBlockEntity(at));
        host.DeniedClaims.Remove(at);
        // Once allowed, breaking the filler removes the mount and every one of its fillers, on
        // server and client.
        host.Break(filler);
        Assert.Equal(0, world.GetBlock(at).Id);
        Assert.Empty(FillerCells(world, at));
        Assert.Empty(FillerCells(host.Client.World, at));
    }

    [Fact]
    public void CutLetsFacesWithinSlackStayAndGivesThinBoxesTheMiddleCell()
    {
        // A box reaching 0.02 past x = 1 stays whole in cell (0,0,0) instead of spilling into
        // (1,0,0), and keeps its full 1.02 extent.
        Assert.Equal(new[] { (0, 0, 0) }, AutoBoxes.Cut(new Cuboidf(0, 0, 0, 1.02f, 1, 1)).Keys);
        Hosts.Box(AutoBoxes.Cut(new Cuboidf(0, 0, 0, 1.02f, 1, 1))[(0, 0, 0)], 0, 0, 0, 1.02f, 1, 1);
        // x -0.5..1.5 covers cells -1, 0 and 1; each piece is given in its own cell's coordinates,
        // so (-1,0,0) gets 0.5..1 and (1,0,0) gets 0..0.5.
        var wide = AutoBoxes.Cut(new Cuboidf(-0.5f, 0, 0, 1.5f, 1, 1));
        Assert.Equal(new[] { (-1, 0, 0), (0, 0, 0), (1, 0, 0) }, wide.Keys.OrderBy(k => k));
        Hosts.Box(wide[(-1, 0, 0)], 0.5f, 0, 0, 1, 1, 1);
        Hosts.Box(wide[(1, 0, 0)], 0, 0, 0, 0.5f, 1, 1);
        // A 0.02-wide box straddling x = 1 goes to cell (1,0,0), where it becomes -0.01..0.01.
        var thin = AutoBoxes.Cut(new Cuboidf(0.99f, 0, 0, 1.01f, 1, 1));
        Hosts.Box(thin.Single(p => p.Key == (1, 0, 0)).Value, -0.01f, 0, 0, 0.01f, 1, 1);
        // A box of zero width, and a null box, give no cells.
        Assert.Empty(AutoBoxes.Cut(new Cuboidf(0.5f, 0, 0, 0.5f, 1, 1)));
        Assert.Empty(AutoBoxes.Cut(null));
    }

    [Fact]
    public void ReadSkipsMalformedEntries()
    {
        // Entries split on ';' must be three comma-separated integers; "bad", the two-part "1,2"
        // and the non-numeric "x,1,1" are dropped, and the valid ones keep their order.
        Assert.Equal(new[] { (1, 0, 0), (0, 1, -1) }, AutoBoxes.Read("1,0,0;bad;0,1,-1;1,2;x,1,1"));
        Assert.Empty(AutoBoxes.Read(null));
        // Write joins cells in the same format Read parses.
        Assert.Equal("1,0,0;0,1,-1", AutoBoxes.Write(new[] { (1, 0, 0), (0, 1, -1) }));
    }

    [Fact]
    public void SyncDrawsOverNoBlockAndLiftsNoOtherOwnersFiller()
    {
        using var host = Hosts.Start();
        var world = host.Server.World;
        var owner = new BlockPos(0, 5, 0);
        var other = new BlockPos(9, 5, 9);
        world.SetBlock(Hosts.Id(world, "game:rock-granite"), owner.AddCopy(1, 0, 0));
        // The filler at (0,1,0) is handed to a different owner before Sync runs.
        world.SetBlock(Hosts.Id(world, AutoBoxes.FillerCode), owner.AddCopy(0, 1, 0));
        ((BEAutoBoxesFiller)world.GetBlockEntity(owner.AddCopy(0, 1, 0))).SetOwner(other);
        // With nothing held before (null), the one wanted free cell is filled and returned as the
        // new held list.
        var ours = AutoBoxes.Sync(world, owner, new[] { (2, 0, 0) }, null);
        Assert.Equal(new[] { (2, 0, 0) }, ours);

        // Wanted are the owner's own cell, the granite cell, the other owner's filler and one free
        // cell. Previously held are (2,0,0) and, wrongly listed as ours, (0,1,0).
        var held = AutoBoxes.Sync(world, owner, new[] { (0, 0, 0), (1, 0, 0), (0, 1, 0), (0, 0, 1) }, ours.Append((0, 1, 0)));

        // Only the free cell is taken. (2,0,0) is no longer wanted and is cleared to id 0, the
        // granite stays, the foreign filler keeps its owner though listed as held, and the owner's
        // own cell gets no filler.
        Assert.Equal(new[] { (0, 0, 1) }, held);
        Assert.Equal(0, world.GetBlock(owner.AddCopy(2, 0, 0)).Id);
        Assert.Equal("game:rock-granite", world.GetBlock(owner.AddCopy(1, 0, 0)).Code.ToString());
        Assert.Equal(other, ((BEAutoBoxesFiller)world.GetBlockEntity(owner.AddCopy(0, 1, 0))).Owner);
        Assert.Equal(owner, ((BEAutoBoxesFiller)world.GetBlockEntity(owner.AddCopy(0, 0, 1))).Owner);
        Assert.IsNotType<BlockAutoBoxesFiller>(world.GetBlock(owner));
    }

    [Fact]
    public void CarriedFillersFollowTheBoxAndLiftThemselvesOnceTheOwnerIsGone()
    {
        using var host = Hosts.Start();
        var world = host.Server.World;
        var owner = new BlockPos(0, 5, 0);
        var other = new BlockPos(9, 5, 9);
        host.Display(owner, Hosts.Specimen(world, "taxidermy:head", "wolf"));
        world.SetBlock(Hosts.Id(world, AutoBoxes.FillerCode), owner.AddCopy(-1, 0, 0));
        ((BEAutoBoxesFiller)world.GetBlockEntity(owner.AddCopy(-1, 0, 0))).SetOwner(other);
        // A box 1.5 wide and tall reaches beyond the owner's cell, and (0,1,0) is among the cells
        // that get a filler.
        AutoBoxes.SyncCarried(world, owner, new Cuboidf(0, 0, 0, 1.5f, 1.5f, 1), true);
        Assert.IsType<BlockAutoBoxesFiller>(world.GetBlock(owner.AddCopy(0, 1, 0)));

        // The new box is one cell tall and reaches left into (-1,0,0), which already belongs to
        // another owner.
        AutoBoxes.SyncCarried(world, owner, new Cuboidf(-0.5f, 0, 0, 1.5f, 1, 1), true);

        // (0,1,0), now outside the box, is lifted, while the foreign filler at (-1,0,0) is not
        // taken over.
        Assert.Equal(0, world.GetBlock(owner.AddCopy(0, 1, 0)).Id);
        Assert.Equal(other, ((BEAutoBoxesFiller)world.GetBlockEntity(owner.AddCopy(-1, 0, 0))).Owner);
        var filler = owner.AddCopy(1, 0, 0);
        // A carried filler keeps the whole box in owner coordinates as Carried, but collides only
        // with its own slice, x 0..0.5.
        Hosts.Box(((BEAutoBoxesFiller)world.GetBlockEntity(filler)).Carried, -0.5f, 0, 0, 1.5f, 1, 1);
        Hosts.Box(world.GetBlock(filler).GetCollisionBoxes(world, filler).Single(), 0, 0, 0, 0.5f, 1, 1);
        // Ticking while the head is still displayed leaves the filler in place.
        host.Tick(2000);
        Assert.IsType<BlockAutoBoxesFiller>(world.GetBlock(filler));
        // Once the head is taken away the owner no longer holds the cell, and the next check lifts the filler.
        host.Display(owner, null);
        host.Tick(2000);
        Assert.Equal(0, world.GetBlock(filler).Id);
    }

    [Fact]
    public void FillersAndMountsKeepTheirStateThroughSaveAndLoad()
    {
        using var host = Hosts.Start();
        var world = host.Server.World;
        var ground = new BlockPos(0, 5, 0);
        world.SetBlock(Hosts.Id(world, "game:rock-granite"), ground);
        // The bear mount on ground (0,5,0) stands at (0,6,0).
        host.UseItem(Hosts.Specimen(world, "taxidermy:mount", "bear"), ground, BlockFacing.UP);
        var at = ground.AddCopy(0, 1, 0);
        var carrier = new BlockPos(20, 5, 0);
        host.Display(carrier, Hosts.Specimen(world, "taxidermy:head", "wolf"));
        AutoBoxes.SyncCarried(world, carrier, new Cuboidf(0, 0, 0, 1.5f, 1, 1), true);

        world.SaveAndLoad();

        var mount = (BEMount)world.GetBlockEntity(at);
        Assert.Equal("bear", mount.Definition.Code);
        var tree = new TreeAttribute();
        mount.ToTreeAttributes(tree);
        // All six cells x -1..1, y 0..1 are free here, so the mount holds five fillers (every cell
        // but its own), and the count survives the reload.
        Assert.Equal(5, AutoBoxes.Read(tree.GetString("held")).Count);
        Assert.Equal(at, ((BEAutoBoxesFiller)world.GetBlockEntity(at.AddCopy(1, 1, 0))).Owner);
        var filler = (BEAutoBoxesFiller)world.GetBlockEntity(carrier.AddCopy(1, 0, 0));
        Assert.Equal(carrier, filler.Owner);
        // The true passed to SyncCarried comes back as Solid after reload, together with the
        // carried box.
        Assert.True(filler.Solid);
        Hosts.Box(filler.Carried, 0, 0, 0, 1.5f, 1, 1);
    }
}
