/*
 * Checks the seasonal effect on mounts. While the server reports the season active, the client
 * moves each mount's head out of the chunk mesh into a separate mesh. A MountHeadRenderer draws
 * that mesh and turns it towards a player in front. Learning of a head and applying the season
 * packet each wait for a client tick. Turning the setting off or breaking the mount disposes the
 * renderer and its uploaded mesh, and InSeason decides the season from the date alone.
 */
using System;
using System.IO;
using System.Linq;
using Vintagestory.API.MathTools;
using Vintagestory.Host;
using Xunit;

namespace Taxidermy.Tests;

public class SeasonalTests
{
    /// <summary>
    /// The mount stands on the granite at Ground, so its block entity sits at At, one block above.
    /// </summary>
    static readonly BlockPos Ground = new(0, 10, 0), At = new(0, 11, 0);

    /// <summary>A wolf mount placed, and the server's word that the season is on.</summary>
    static GameHost InSeasonWithAMount()
    {
        var host = Hosts.Start();
        var world = host.Server.World;
        world.SetBlock(Hosts.Id(world, "game:rock-granite"), Ground);
        host.UseItem(Hosts.Specimen(world, "taxidermy:mount", "wolf"), Ground, BlockFacing.UP);
        // Before the season, all 16 vertices of head and body sit in one chunk mesh.
        Assert.Equal(16, host.Client.World.ChunkMeshes[At].Sum(m => m.VerticesCount));
        // The client learns of each tesselated head on its main thread, at the next tick.
        host.Tick(50);
        host.Server.Network.GetChannel("taxidermyseasonal").SendPacket(new SeasonalPacket { Active = true }, world.Player);
        // No renderer exists yet, because the packet only takes effect at the next tick.
        Assert.Empty(host.Client.Event.Renderers);
        host.Tick(50);
        return host;
    }

    /// <summary>Where one frame turns the head's nose (-1,0,0) with the player's eyes at this offset from the head's pivot.</summary>
    static float[] NoseAfterFrame(GameHost host, double dx, double dz)
    {
        var player = host.Client.World.Player.Entity;
        // Puts the eyes level with the head pivot, offset by dx and dz from it; the pivot sits at
        // 0.1875, 0.5, 0.5 within the cell.
        player.Pos.SetPos(At.X + 0.1875 + dx, At.Y + 0.5 - player.LocalEyePos.Y, At.Z + 0.5 + dz);
        host.RenderFrame(1f);
        var nose = new float[3];
        // The last shader's model matrix carries this frame's head turn.
        Mat4f.MulWithVec3(host.Client.Render.Shaders.Last().ModelMatrix, new[] { -1f, 0, 0 }, nose);
        return nose;
    }

    [Fact]
    public void InSeasonTheHeadIsDrawnApartAndTurnsTowardsAPlayerInFront()
    {
        using var host = InSeasonWithAMount();
        var mount = (BEMount)host.Client.World.GetBlockEntity(At);
        // The 16 vertices are split: 8 stay in the chunk mesh and 8 form the separate head.
        Assert.Equal(8, host.Client.World.ChunkMeshes[At].Sum(m => m.VerticesCount));
        Assert.Equal(8, mount.SeparateHead.VerticesCount);
        Assert.Equal((0.1875f, 0.5f, 0.5f), (mount.HeadPivot.X, mount.HeadPivot.Y, mount.HeadPivot.Z));
        Assert.IsType<MountHeadRenderer>(host.Client.Event.Renderers.Single().Renderer);

        var nose = NoseAfterFrame(host, -3, 1.5);

        // The mesh drawn is the one that was uploaded, and its shader is stopped after the frame.
        Assert.Same(host.Client.Render.Uploaded.Single(), host.Client.Render.Rendered.Single());
        Assert.True(host.Client.Render.Shaders.Single().Stopped);

        // The player stands 26.6 degrees off the nose, so the head turns the full 25 degrees their way.
        Assert.Equal(MathF.Sin(25 * GameMath.DEG2RAD), nose[2], 3);
        Assert.Equal(-MathF.Cos(25 * GameMath.DEG2RAD), nose[0], 3);
    }

    [Fact]
    public void TheHeadRestsWhenThePlayerIsBehindOrOutOfRange()
    {
        using var host = InSeasonWithAMount();
        NoseAfterFrame(host, -3, 1.5);
        // With the player behind the nose at dx +3, the head rests with z at 0.
        Assert.Equal(0, NoseAfterFrame(host, 3, 1.5)[2], 3);
        // Turning the head towards the front first makes the following rest a real change.
        NoseAfterFrame(host, -3, 1.5);
        // At 9 blocks away the player is out of range, and the head rests again.
        Assert.Equal(0, NoseAfterFrame(host, -9, 1.5)[2], 3);
    }

    [Fact]
    public void TheSeasonRunsFromOctober25ToNovember1()
    {
        Assert.False(SeasonalSystem.InSeason(new DateTime(2026, 10, 24)));
        Assert.True(SeasonalSystem.InSeason(new DateTime(2026, 10, 25)));
        // The last day counts up to its final minute.
        Assert.True(SeasonalSystem.InSeason(new DateTime(2026, 11, 1, 23, 59, 0)));
        Assert.False(SeasonalSystem.InSeason(new DateTime(2026, 11, 2)));
    }

    [Fact]
    public void TurningTheSettingOffPutsTheHeadBackAndDisposesTheRenderer()
    {
        using var host = InSeasonWithAMount();
        // The config file is written with the effect on.
        Assert.Contains("\"SeasonalEffects\": true", File.ReadAllText(Path.Combine(host.ConfigFolder, "taxidermy.json")));
        host.Client.StoreModConfig(new TaxidermyConfig { SeasonalEffects = false }, "taxidermy.json");
        // The saved-config event alone leaves the renderer in place; its removal waits for the
        // next tick.
        host.Client.Event.PushEvent("configlib:taxidermy:config-saved");
        Assert.Single(host.Client.Event.Renderers);
        host.Tick(50);
        Assert.Empty(host.Client.Event.Renderers);
        Assert.True(host.Client.Render.Uploaded.Single().Disposed);
        Assert.Null(((BEMount)host.Client.World.GetBlockEntity(At)).SeparateHead);
        // The head is back in the chunk mesh with all 16 vertices.
        Assert.Equal(16, host.Client.World.ChunkMeshes[At].Sum(m => m.VerticesCount));
    }

    [Fact]
    public void RemovingTheMountDisposesItsRenderer()
    {
        using var host = InSeasonWithAMount();
        // Breaking the block removes the renderer at once, with no tick in between.
        host.Break(At);
        Assert.Empty(host.Client.Event.Renderers);
        Assert.True(host.Client.Render.Uploaded.Single().Disposed);
    }
}
