/*
 * Checks animal definitions, skinning drops and the mod's network packets. One test starts a host
 * and confirms that both sides load the shipped definitions in order and that a placed bear mount
 * carries its definition's scale on server and client. Another builds a definition by hand to pin
 * down wildcard matching, the per-type chance and size lookups with their fallbacks, pose lookup
 * and group codes. The drop test seeds the world's Random so its rolls repeat, and the packet test
 * sends each packet type from client to server over the taxidermy channel and compares them field
 * by field through JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.MathTools;
using Xunit;

namespace Taxidermy.Tests;

public class DefinitionsAndNetworkTests
{
    [Fact]
    public void TheShippedDefinitionsLoadAndAPlacedMountFindsItsOwn()
    {
        using var host = Hosts.Start();
        foreach (var side in new Vintagestory.Host.HostApi[] { host.Server, host.Client })
            Assert.Equal(new[] { "wolf", "bear" }, side.GetModSystem<TaxidermyModSystem>().Definitions.Select(d => d.Code));
        var world = host.Server.World;
        world.SetBlock(Hosts.Id(world, "game:rock-granite"), new BlockPos(0, 10, 0));
        host.UseItem(Hosts.Specimen(world, "taxidermy:mount", "bear"), new BlockPos(0, 10, 0), BlockFacing.UP);
        foreach (var side in new[] { world, host.Client.World })
            Assert.Equal(2f, ((BEMount)side.GetBlockEntity(new BlockPos(0, 11, 0))).Definition.Scale);
    }

    [Fact]
    public void MatchingAndPerTypeLookupsFollowTheirRules()
    {
        var def = new AnimalDefinition
        {
            Code = "wolf", EntityCodes = new[] { "wolf-*", "game:fox-?" }, Chance = 0.9f, Category = "Mob",
            ChanceByType = new Dictionary<string, float> { ["wolf-male"] = 0.1f, ["game:wolf-*"] = 0.2f, ["*"] = 0.3f },
            HideSizeByType = new Dictionary<string, string> { ["bear-*"] = "large" },
            Poses = new[] { new PoseDefinition(), new PoseDefinition { Code = "sitting" } }
        };
        // EntityCodes hold wildcard patterns: "wolf-*" takes "wolf-male" and "game:fox-?" takes
        // "game:fox-a".
        Assert.True(def.Matches("wolf-male"));
        Assert.True(def.Matches("game:fox-a"));
        // A pattern without a domain does not match a code that names its domain, so "wolf-*"
        // misses "game:wolf-male".
        Assert.False(def.Matches("game:wolf-male"));
        // A disabled definition, or one with no EntityCodes, matches nothing.
        Assert.False(new AnimalDefinition { EntityCodes = new[] { "wolf-*" }, Enabled = false }.Matches("wolf-male"));
        Assert.False(new AnimalDefinition().Matches("wolf-male"));

        // "wolf-male" gets 0.1 from its own key, although "game:wolf-*" and "*" fit it too.
        Assert.Equal(0.1f, def.ChanceFor("wolf-male"));
        // Here a code without a domain does reach the domained key "game:wolf-*", unlike in
        // Matches, and a code of another domain falls through to "*".
        Assert.Equal(0.2f, def.ChanceFor("wolf-female"));
        Assert.Equal(0.3f, def.ChanceFor("other:wolf-female"));
        // A null code skips the table and gives Chance; a definition with neither gives null.
        Assert.Equal(0.9f, def.ChanceFor(null));
        Assert.Null(new AnimalDefinition().ChanceFor("wolf"));
        // The size is "medium" when no key matches.
        Assert.Equal("large", def.SizeFor("bear-brown"));
        Assert.Equal("medium", def.SizeFor("wolf-male"));

        Assert.Equal("sitting", def.PoseByCode("sitting").Code);
        // An unknown or null pose code yields the pose coded "standing".
        Assert.Equal("standing", def.PoseByCode("lying").Code);
        Assert.Equal("standing", def.PoseByCode(null).Code);
        Assert.True(def.IsMob);
        Assert.False(new AnimalDefinition().IsMob);
        // GroupCode falls back to Code and drops the domain from Group.
        Assert.Equal("wolf", def.GroupCode);
        Assert.Equal("canines", new AnimalDefinition { Code = "wolf", Group = "game:canines" }.GroupCode);
    }

    [Fact]
    public void HeadSkinningDropsGetARawHideAndRollTheirQuantities()
    {
        // A drop list without a raw hide gets one added: null becomes a single small hide, and a
        // bone list grows to two. A list that already has a hide comes back as the same instance.
        Assert.Equal("game:hide-raw-small", HeadSkinningDrop.WithHide(null).Single().Code);
        var hides = new[] { new HeadSkinningDrop { Code = "game:hide-raw-medium" } };
        Assert.Same(hides, HeadSkinningDrop.WithHide(hides));
        Assert.Equal(2, HeadSkinningDrop.WithHide(new[] { new HeadSkinningDrop { Code = "game:bone" } }).Count());

        using var host = Hosts.Start();
        var world = host.Server.World;
        // A fixed seed makes the quantity and chance rolls below repeat on every run.
        world.Rand = new Random(7);
        // Make gives null for an empty code, a zero chance, a code that names nothing, and a block
        // code looked up as the default type; only Type "block" finds the granite.
        Assert.Null(new HeadSkinningDrop { Code = "" }.Make(world, "small"));
        Assert.Null(new HeadSkinningDrop { Code = "game:hide-raw-small", Chance = 0 }.Make(world, "small"));
        Assert.Null(new HeadSkinningDrop { Code = "game:nothing" }.Make(world, "small"));
        Assert.Null(new HeadSkinningDrop { Code = "game:rock-granite" }.Make(world, "small"));
        Assert.Equal("game:rock-granite", new HeadSkinningDrop { Code = "game:rock-granite", Type = "block" }.Make(world, "small").Collectible.Code.ToString());
        var sized = new HeadSkinningDrop { Code = "game:hide-raw-small", QuantityBySize = new() { ["large"] = 3 } };
        // QuantityBySize picks the count for the size given; a size without an entry gets 1.
        Assert.Equal(3, sized.Make(world, "large").StackSize);
        Assert.Equal(1, sized.Make(world, "small").StackSize);
        // Quantity 1.5 rounds randomly, so over 200 rolls both 1 and 2 come up and nothing else.
        var rolls = Enumerable.Range(0, 200).Select(_ => new HeadSkinningDrop { Code = "game:hide-raw-small", Quantity = 1.5f }.Make(world, "small").StackSize).ToList();
        Assert.Equal(new[] { 1, 2 }, rolls.Distinct().OrderBy(n => n));
        var halves = Enumerable.Range(0, 200).Select(_ => new HeadSkinningDrop { Code = "game:hide-raw-small", Chance = 0.5f }.Make(world, "small")).ToList();
        // Chance 0.5 gives null about half the time; 60..140 out of 200 leaves room for chance.
        Assert.InRange(halves.Count(d => d == null), 60, 140);
    }

    [Fact]
    public void TheFourPacketsCrossChannelTaxidermyIntact()
    {
        using var host = Hosts.Start();
        var received = new List<object>();
        var server = host.Server.Network.GetChannel("taxidermy");
        server.SetMessageHandler<MountAdjustPacket>((_, p) => received.Add(p));
        server.SetMessageHandler<HeadAdjustPacket>((_, p) => received.Add(p));
        server.SetMessageHandler<OpenAdjustPacket>((_, p) => received.Add(p));
        server.SetMessageHandler<DisplayBoxPacket>((_, p) => received.Add(p));
        var client = host.Client.Network.GetChannel("taxidermy");
        var sent = new object[]
        {
            new MountAdjustPacket { Pose = "sitting", OffX = 0.1f, OffY = -0.2f, OffZ = 0.3f, RotationDeg = 90, TiltDeg = 5, BoxFollows = true },
            new HeadAdjustPacket { X = 1, Y = -2, Z = 3, OffX = 0.5f, OffY = 0.25f, OffZ = -1, RotationDeg = 45, TiltDeg = -10 },
            new OpenAdjustPacket { X = 4, Y = 5, Z = -6, Head = true },
            new DisplayBoxPacket { X = 7, Y = 8, Z = 9, X1 = -0.5f, Y1 = 0, Z1 = 0.25f, X2 = 1.5f, Y2 = 0.75f, Z2 = 1 }
        };
        client.SendPacket((MountAdjustPacket)sent[0]);
        client.SendPacket((HeadAdjustPacket)sent[1]);
        client.SendPacket((OpenAdjustPacket)sent[2]);
        client.SendPacket((DisplayBoxPacket)sent[3]);
        // The JSON of each received packet equals that of its sent one, in order, so every field
        // survives the trip.
        Assert.Equal(sent.Select(JsonConvert.SerializeObject), received.Select(JsonConvert.SerializeObject));
        // None of the received objects is one of the sent ones, so the handlers see packets
        // rebuilt by the channel rather than the sender's own instances.
        Assert.DoesNotContain(received, p => sent.Contains(p));
    }
}
