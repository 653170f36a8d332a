/*
 * Starts the host and checks on both server and client that exactly the two mod systems load, both
 * network channels are registered and the filler block exists, with no error logged.
 */
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.Host;
using Xunit;

namespace Taxidermy.Tests;

public class HostStartTests
{
    [Fact]
    public void TheModStartsOnBothSidesFromItsAssets()
    {
        using var host = Hosts.Start();
        foreach (HostApi side in new HostApi[] { host.Server, host.Client })
        {
            Assert.Equal(new[] { "SeasonalSystem", "TaxidermyModSystem" }, side.Systems.Select(s => s.GetType().Name).OrderBy(n => n));
            Assert.Contains("taxidermy", side.Network.ChannelNames);
            Assert.Contains("taxidermyseasonal", side.Network.ChannelNames);
            Assert.IsType<BlockAutoBoxesFiller>(side.World.GetBlock(new AssetLocation(AutoBoxes.FillerCode)));
        }
        Assert.DoesNotContain(host.Logger.Entries, e => e.Level == "Error");
    }
}
