using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Host;
using Xunit;

// The mod keeps static state (patches, hooks, the client API), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Taxidermy.Tests;

static class Hosts
{
    /// <summary>The stand-in host with the mod built beside the tests.</summary>
    public static GameHost Start() => new(AppContext.BaseDirectory, typeof(TaxidermyModSystem).Assembly);

    /// <summary>A copy of the listed specimen stack of the item.</summary>
    public static ItemStack Specimen(HostWorld world, string item, string definition, int coat = 0) =>
        world.GetItem(new AssetLocation(item)).CreativeInventoryStacks[0].Stacks.Select(s => s.ResolvedItemstack)
            .First(s => s.Attributes.GetString("definition") == definition && s.Attributes.GetInt("textureIndex") == coat).Clone();

    public static int Id(HostWorld world, string block) => world.GetBlock(new AssetLocation(block)).Id;

    public static void Box(Cuboidf actual, float x1, float y1, float z1, float x2, float y2, float z2)
    {
        var want = new[] { x1, y1, z1, x2, y2, z2 };
        var got = new[] { actual.X1, actual.Y1, actual.Z1, actual.X2, actual.Y2, actual.Z2 };
        Assert.True(want.Zip(got).All(p => Math.Abs(p.First - p.Second) < 1e-4), $"expected {string.Join(", ", want)} but was {actual}");
    }
}
