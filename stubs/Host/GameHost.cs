// Stand-in for the game's host (not the game): a small in-process single player. It starts a server side
// and a client side with the mod's systems and assets, joins one player, and drives what a player and the
// game loop would do: ticks, item use, interaction, breaking, displays, render frames and the handbook.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.Host
{
    public sealed class GameHost : IDisposable
    {
        public ServerApi Server { get; }
        public ClientApi Client { get; }
        public HostLogger Logger { get; } = new();
        public ModInfo ModInfo { get; }
        /// <summary>Positions where the claims refuse the player; everywhere else they grant.</summary>
        public HashSet<BlockPos> DeniedClaims { get; } = new();
        internal AssetManager Assets { get; }
        public string ConfigFolder { get; } = Directory.CreateTempSubdirectory("modconfig-").FullName;

        /// <summary>Starts both sides with the mod systems of the assembly and the modinfo.json and assets/ in modFolder.</summary>
        public GameHost(string modFolder, Assembly modAssembly, bool echoLog = false)
        {
            Logger.Echo = echoLog;
            RuntimeEnv.MainThreadId = Environment.CurrentManagedThreadId;
            ModInfo = JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(Path.Combine(modFolder, "modinfo.json")));
            Assets = new AssetManager(Path.Combine(modFolder, "assets"));
            if (Assets.TryGet(new AssetLocation(ModInfo.ModID, "lang/en.json")) is IAsset lang)
                foreach (var (key, text) in lang.ToObject<Dictionary<string, string>>()) Lang.Entries[ModInfo.ModID + ":" + key] = text;
            Server = new ServerApi(this);
            Client = new ClientApi(this);
            Server.World.Peer = Client.World;
            Server.Network.Peer = Client.Network;
            Client.Network.Peer = Server.Network;
            Server.Network.RemotePlayer = Server.World.Player;
            var systems = modAssembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract).ToList();
            Server.Launch(systems, ModInfo);
            Client.Launch(systems, ModInfo);
            Server.Event.JoinPlayer(Server.World.Player);
        }

        /// <summary>Advances both sides' clocks together, in steps of at most 50 ms.</summary>
        public void Tick(int milliseconds)
        {
            for (int done = 0; done < milliseconds; done += 50)
            {
                int step = Math.Min(50, milliseconds - done);
                Server.Event.Advance(step);
                Client.Event.Advance(step);
            }
        }

        /// <summary>The player uses the stack on a face of the block at pos; the slot keeps what is left.</summary>
        public ItemSlot UseItem(ItemStack stack, BlockPos pos, BlockFacing face)
        {
            var slot = new DummySlot(stack);
            var handling = EnumHandHandling.NotHandled;
            stack.Collectible.OnHeldInteractStart(slot, Server.World.Player.Entity,
                new BlockSelection { Position = pos.Copy(), Face = face, HitPosition = new Vec3d(0.5, 0.5, 0.5) }, null, true, ref handling);
            return slot;
        }

        /// <summary>The player right-clicks the block at pos, on the server.</summary>
        public bool Interact(BlockPos pos, Vec3d hitPosition, int selectionBoxIndex = 0) =>
            Server.World.GetBlock(pos).OnBlockInteractStart(Server.World, Server.World.Player,
                new BlockSelection { Position = pos.Copy(), HitPosition = hitPosition, SelectionBoxIndex = selectionBoxIndex });

        /// <summary>The player breaks the block at pos.</summary>
        public void Break(BlockPos pos) => Server.World.BreakBlock(pos, Server.World.Player);

        /// <summary>Puts the stack on ground storage (or an antler mount) at pos, placing the holder when it is missing; null takes it away.</summary>
        public void Display(BlockPos pos, ItemStack stack, bool antlerMount = false)
        {
            var holder = Server.World.GetBlock(new AssetLocation(antlerMount ? "game:antlermount" : "game:groundstorage"));
            if (Server.World.GetBlock(pos) != holder) Server.World.SetBlock(holder.Id, pos);
            var display = (BlockEntityDisplay)Server.World.GetBlockEntity(pos);
            display.Inventory[0].Itemstack = stack;
            display.MarkDirty(true);
        }

        /// <summary>Draws one frame on the client: every registered renderer, in render order.</summary>
        public void RenderFrame(float dt)
        {
            foreach (var (renderer, stage) in Client.Event.Renderers.OrderBy(r => r.Renderer.RenderOrder).ToList())
                renderer.OnRenderFrame(dt, stage);
        }

        public GuiDialogHandbook OpenHandbook() => new(Client);

        /// <summary>Leaves the world: the client first, then the server.</summary>
        public void Dispose()
        {
            Client.Event.Leave();
            foreach (var side in new HostApi[] { Client, Server })
            {
                side.World.Unload();
                foreach (var system in side.Systems) system.Dispose();
            }
            Directory.Delete(ConfigFolder, true);
        }
    }
}
