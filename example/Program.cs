// Starts the stand-in host with the mod's assembly and assets on a server and a client side, advances a
// few ticks, prints what the mod registered and stops. Exits 1 when an error was logged.
using System;
using System.Linq;
using Taxidermy;
using Vintagestory.API.Common;
using Vintagestory.Host;

using var host = new GameHost(AppContext.BaseDirectory, typeof(TaxidermyModSystem).Assembly, echoLog: true);
host.Tick(1000);
foreach (HostApi side in new HostApi[] { host.Server, host.Client })
{
    Console.WriteLine($"{side.Side} systems: {string.Join(", ", side.Systems.Select(s => s.GetType().Name))}");
    Console.WriteLine($"{side.Side} channels: {string.Join(", ", side.Network.ChannelNames)}");
}
foreach (CollectibleObject c in host.Server.World.Blocks.Cast<CollectibleObject>().Concat(host.Server.World.Items)
    .Where(c => c.Code.Domain == host.ModInfo.ModID))
    Console.WriteLine($"{c.ItemClass} {c.Code}: {c.GetType().Name}{((c as Block)?.EntityClass is string be ? " with block entity " + be : "")}");
int errors = host.Logger.Entries.Count(e => e.Level == "Error");
Console.WriteLine(errors == 0 ? "Started with no error logged." : $"{errors} error(s) logged.");
return errors == 0 ? 0 : 1;
