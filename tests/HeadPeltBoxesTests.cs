/*
 * Checks how a head or hide displayed on ground storage gets its boxes. The client measures the
 * specimen's shape and sends the box as a DisplayBoxPacket on the taxidermy channel. The server
 * then places a filler block in the neighbouring cell that the box reaches into. Until a
 * measurement arrives, and again after the client's measurements are disposed, the holder answers
 * with a flat 1 by 0.125 by 1 box. The server refuses packets for cells without a head, for denied
 * claims, or with NaN or oversized coordinates, and it orders and clamps the corners it accepts.
 */
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Host;
using Xunit;

namespace Taxidermy.Tests;

public class HeadPeltBoxesTests
{
    /// <summary>
    /// The +x and +z neighbours of this cell start empty, so any filler found there came from a
    /// box.
    /// </summary>
    static readonly BlockPos At = new(20, 10, 20);

    /// <summary>A head on ground storage, measured: the client's first query queues it and the next half-second tick sends the box.</summary>
    static GameHost Measured(bool antlerMount = false)
    {
        var host = Hosts.Start();
        host.Display(At, Hosts.Specimen(host.Server.World, "taxidermy:head", "wolf"), antlerMount);
        var client = host.Client.World;
        // The unmeasured default height is 0.875 on an antler mount and 0.125 otherwise.
        Assert.Equal(antlerMount ? 0.875f : 0.125f, client.GetBlock(At).GetSelectionBoxes(client, At).Single().Y2);
        host.Tick(500);
        return host;
    }

    /// <summary>
    /// Sends a raw box from the client, so the server can be handed boxes that no measurement would
    /// produce. The box values run x1, y1, z1, x2, y2, z2.
    /// </summary>
    static void Send(GameHost host, BlockPos pos, params float[] box) =>
        host.Client.Network.GetChannel("taxidermy").SendPacket(new DisplayBoxPacket
            { X = pos.X, Y = pos.Y, Z = pos.Z, X1 = box[0], Y1 = box[1], Z1 = box[2], X2 = box[3], Y2 = box[4], Z2 = box[5] });

    [Fact]
    public void AHeadOnGroundStorageIsMeasuredSentAndAnsweredOnBothSides()
    {
        using var host = Measured();
        var beside = At.AddCopy(1, 0, 0);
        foreach (HostWorld side in new[] { host.Server.World, host.Client.World })
        {
            var holder = side.GetBlock(At);
            // The head's shape is 1.5 blocks long, so its box leaves the cell on the +x side.
            Hosts.Box(holder.GetSelectionBoxes(side, At).Single(), 0, 0, 0, 1.5f, 0.625f, 0.75f);
            // Collision is clipped to the holder's own cell at x 1, while selection keeps the full
            // 1.5.
            Hosts.Box(holder.GetCollisionBoxes(side, At).Single(), 0, 0, 0, 1, 0.625f, 0.75f);
            var filler = Assert.IsType<BlockAutoBoxesFiller>(side.GetBlock(beside));
            // The filler's selection is the same shape shifted by -1 on x, so both cells select
            // one box. Its collision covers only the 0.5 that reaches into it.
            Hosts.Box(filler.GetSelectionBoxes(side, beside).Single(), -1, 0, 0, 0.5f, 0.625f, 0.75f);
            Hosts.Box(filler.GetCollisionBoxes(side, beside).Single(), 0, 0, 0, 0.5f, 0.625f, 0.75f);
        }

        // A hide in its place is measured again at the next query: flat, and reaching past the cell on the +z side.
        var client = host.Client.World;
        host.Display(At, Hosts.Specimen(host.Server.World, "taxidermy:hide", "wolf"));
        Hosts.Box(client.GetBlock(At).GetSelectionBoxes(client, At).Single(), 0, 0, 0, 1, 0.0625f, 1.25f);
        // The hide reaches along +z rather than +x, so the server removes the old +x filler.
        Assert.Equal(0, host.Server.World.GetBlock(beside).Id);
        beside = At.AddCopy(0, 0, 1);
        Assert.IsType<BlockAutoBoxesFiller>(host.Server.World.GetBlock(beside));

        // With nothing displayed, the holder returns to the flat default box at once.
        host.Display(At, null);
        Hosts.Box(client.GetBlock(At).GetSelectionBoxes(client, At).Single(), 0, 0, 0, 1, 0.125f, 1);
        Hosts.Box(client.GetBlock(At).GetCollisionBoxes(client, At).Single(), 0, 0, 0, 1, 0.125f, 1);
        // The +z filler's removal needs ticks before both sides show air.
        host.Tick(2000);
        Assert.Equal(0, host.Server.World.GetBlock(beside).Id);
        Assert.Equal(0, client.GetBlock(beside).Id);
    }

    [Fact]
    public void TheServerRejectsBoxesWithoutAHeadOrAccessOrWithBadCoordinates()
    {
        using var host = Hosts.Start();
        var world = host.Server.World;
        var bare = new BlockPos(0, 10, 0);
        host.Display(bare, null);
        host.Display(At, Hosts.Specimen(world, "taxidermy:head", "bear"));
        // Refused: nothing is displayed at this cell.
        Send(host, bare, 0, 0, 0, 1.5f, 1, 1);
        host.DeniedClaims.Add(At);
        // Refused: the claim at At is denied to the sender.
        Send(host, At, 0, 0, 0, 1.5f, 1, 1);
        host.DeniedClaims.Clear();
        // Refused for a NaN corner.
        Send(host, At, 0, 0, 0, float.NaN, 1, 1);
        // Refused because 7.5 reaches further than the server accepts.
        Send(host, At, 0, 0, 0, 7.5f, 1, 1);
        Assert.Equal(0, world.GetBlock(bare.AddCopy(1, 0, 0)).Id);
        Assert.Equal(0, world.GetBlock(At.AddCopy(1, 0, 0)).Id);
        // All four packets were refused, so no filler exists and the head keeps the default box.
        Hosts.Box(world.GetBlock(At).GetCollisionBoxes(world, At).Single(), 0, 0, 0, 1, 0.125f, 1);
    }

    [Fact]
    public void TheServerFitsSwappedCornersAndClampsEachEdge()
    {
        using var host = Hosts.Start();
        var world = host.Server.World;
        host.Display(At, Hosts.Specimen(world, "taxidermy:head", "bear"));
        // The corners arrive swapped: x runs from 1.5 to 0 and z from 5 to -5, and y is only 0.01
        // thick.
        Send(host, At, 1.5f, 0.2f, 5, 0, 0.21f, -5);
        var filler = (BEAutoBoxesFiller)world.GetBlockEntity(At.AddCopy(1, 0, 0));
        // The server orders the corners and clamps z to -3 through 3. It grows y to 0.0625 around
        // its centre 0.205, so 0.205 ± 0.03125 gives 0.17375 to 0.23625.
        Hosts.Box(filler.Carried, 0, 0.17375f, -3, 1.5f, 0.23625f, 3);
        Assert.True(filler.Solid);
    }

    [Fact]
    public void AnAntlerMountKeepsItsOwnBoxesAndSelectsPartsWhileAHeadIsOn()
    {
        using var host = Measured(antlerMount: true);
        var client = host.Client.World;
        var holder = client.GetBlock(At);
        // With a head on, the antler mount selects parts: the head's measured box and the mount's
        // own box.
        Assert.True(holder.DoPartialSelection(client, At));
        var boxes = holder.GetSelectionBoxes(client, At);
        Assert.Equal(2, boxes.Length);
        Hosts.Box(boxes[0], 0, 0.25f, 0.25f, 1.5f, 0.875f, 1);
        // The second box is the mount's own, left unchanged by the measurement.
        Hosts.Box(boxes[1], 0.125f, 0.125f, 0.875f, 0.875f, 0.875f, 1);
        Assert.Equal(2, holder.GetCollisionBoxes(client, At).Length);
        host.Display(At, null, antlerMount: true);
        // Without a head, it returns to whole-block selection.
        Assert.False(holder.DoPartialSelection(client, At));
    }

    [Fact]
    public void DisposeClearsTheClientsMeasurements()
    {
        using var host = Measured();
        // Dropping the client's measurements makes the holder answer with the default again; no
        // tick follows, so nothing is measured anew before the checks.
        HeadPeltBoxes.Dispose(EnumAppSide.Client);
        var client = host.Client.World;
        Hosts.Box(client.GetBlock(At).GetSelectionBoxes(client, At).Single(), 0, 0, 0, 1, 0.125f, 1);
        Hosts.Box(client.GetBlock(At).GetCollisionBoxes(client, At).Single(), 0, 0, 0, 1, 0.125f, 1);
    }
}
