// Stand-in for the game's host (not the game): one side's world. Blocks on a solid and a fluid layer,
// block entities, registries and recipes. The server's world mirrors its block changes and block entity
// data to the client's; the client's redraws a block by running its tesselation into a recorded mesh list.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.Host
{
    public sealed class HostWorld : IServerWorldAccessor, IClientWorldAccessor, IBlockAccessor, ILandClaimAPI, IWorldChunk
    {
        readonly HostApi api;
        readonly Dictionary<BlockPos, int> solid = new(), fluid = new();
        readonly Dictionary<BlockPos, BlockEntity> entities = new();
        /// <summary>The server's world mirrors to this one, the client's.</summary>
        internal HostWorld Peer;

        public HostPlayer Player { get; }
        public List<Block> Blocks { get; } = new();
        public List<Item> Items { get; } = new();
        public List<GridRecipe> GridRecipes { [MethodImpl(MethodImplOptions.NoInlining)] get; } = new();
        public List<BarrelRecipe> BarrelRecipes { get; } = new();
        /// <summary>Client side: what the last redraw of each block put into the chunk mesh.</summary>
        public Dictionary<BlockPos, List<MeshData>> ChunkMeshes { get; } = new();
        public Random Rand { get; set; } = new();

        internal HostWorld(HostApi api)
        {
            this.api = api;
            Player = new HostPlayer(this);
        }

        public EnumAppSide Side => api.Side;
        public ICoreAPI Api => api;
        public IBlockAccessor BlockAccessor => this;
        public ILandClaimAPI Claims => this;
        IList<Block> IWorldAccessor.Blocks => Blocks;
        IList<Item> IWorldAccessor.Items => Items;
        IPlayer[] IWorldAccessor.AllOnlinePlayers => new IPlayer[] { Player };
        IServerPlayer[] IServerWorldAccessor.AllOnlinePlayers => new IServerPlayer[] { Player };
        IClientPlayer IClientWorldAccessor.Player => Player;

        public Block GetBlock(AssetLocation blockCode) => Blocks.FirstOrDefault(b => b.Code.Equals(blockCode));
        public Item GetItem(AssetLocation itemCode) => Items.FirstOrDefault(i => i.Code.Equals(itemCode));

        /// <summary>
        /// The player and the access flag are ignored here; only positions listed in the host's
        /// DeniedClaims are refused.
        /// </summary>
        public EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag) =>
            api.Host.DeniedClaims.Contains(pos) ? EnumWorldAccessResponse.DeniedByClaim : EnumWorldAccessResponse.Granted;

        public Block GetBlock(BlockPos pos) => GetBlock(pos, BlockLayersAccess.Default);
        public Block GetBlock(BlockPos pos, int layer) =>
            Blocks[(layer == BlockLayersAccess.Fluid ? fluid : solid).GetValueOrDefault(pos)];
        public BlockEntity GetBlockEntity(BlockPos position) => entities.GetValueOrDefault(position);
        /// <summary>
        /// The whole world counts as one chunk that is always loaded, unlike the game, which
        /// returns the chunk holding the position or null when it is not loaded.
        /// </summary>
        public IWorldChunk GetChunkAtBlockPos(BlockPos pos) => this;
        public void SetBlock(int blockId, BlockPos pos) => SetBlock(blockId, pos, BlockLayersAccess.Solid);

        public void SetBlock(int blockId, BlockPos pos, int layer)
        {
            var key = pos.Copy();
            var cells = layer == BlockLayersAccess.Fluid ? fluid : solid;
            if (layer != BlockLayersAccess.Fluid && entities.Remove(key, out var old)) old.OnBlockRemoved();
            if (blockId == 0) cells.Remove(key); else cells[key] = blockId;
            BlockEntity be = null;
            if (layer != BlockLayersAccess.Fluid && Blocks[blockId].EntityClass is string entityClass)
            {
                be = (BlockEntity)Activator.CreateInstance(api.EntityClasses[entityClass]);
                be.Pos = key.Copy();
                be.Block = Blocks[blockId];
                entities[key] = be;
                be.Initialize(api);
            }
            if (Peer == null) { Redraw(key); return; }
            // The client's copy changes within this same call, not through a later update from the
            // server as in the game.
            Peer.SetBlock(blockId, key, layer);
            if (be != null && entities.GetValueOrDefault(key) == be) EntityDirty(be, false);
        }

        public void MarkBlockDirty(BlockPos pos) => (Peer ?? this).Redraw(pos);

        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f) =>
            GetBlock(pos).OnBlockBroken(this, pos, byPlayer, dropQuantityMultiplier);

        /// <summary>Server: hands the entity's data to the client's copy. Either side: redraws there when asked.</summary>
        internal void EntityDirty(BlockEntity be, bool redrawOnClient)
        {
            if (Peer?.GetBlockEntity(be.Pos) is BlockEntity copy)
            {
                var tree = new TreeAttribute();
                be.ToTreeAttributes(tree);
                copy.FromTreeAttributes(tree, Peer);
            }
            if (redrawOnClient) MarkBlockDirty(be.Pos);
        }

        /// <summary>Client: runs the block entity's tesselation, else the block's own shape, into the chunk mesh, on a
        /// thread of its own as the game's tesselation thread does.</summary>
        internal void Redraw(BlockPos pos)
        {
            var pool = new MeshPool();
            var tesselator = ((ClientApi)api).Tesselator;
            Exception failed = null;
            var thread = new Thread(() =>
            {
                try
                {
                    if (GetBlockEntity(pos)?.OnTesselation(pool, tesselator) != true && GetBlock(pos).Shape?.Base is AssetLocation shape)
                    {
                        tesselator.TesselateShape(GetBlock(pos), Shape.TryGet(api, shape.WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json")), out var mesh);
                        pool.AddMeshData(mesh);
                    }
                }
                catch (Exception e) { failed = e; }
            });
            thread.Start();
            thread.Join();
            if (failed != null) ExceptionDispatchInfo.Throw(failed);
            ChunkMeshes[pos.Copy()] = pool.Meshes;
        }

        /// <summary>Unloads every block entity, as leaving the world does.</summary>
        internal void Unload()
        {
            foreach (var be in entities.Values.ToArray()) be.OnBlockUnloaded();
            entities.Clear();
        }

        /// <summary>Saves every block entity and loads it again, as a chunk loads: each new instance gets its saved data, then all are initialized.</summary>
        public void SaveAndLoad()
        {
            var saved = entities.Values.Select(be => { var tree = new TreeAttribute(); be.ToTreeAttributes(tree); return (be.GetType(), tree); }).ToList();
            Unload();
            var loaded = saved.Select(s => (BlockEntity)Activator.CreateInstance(s.Item1)).ToList();
            foreach (var (be, tree) in loaded.Zip(saved.Select(s => s.tree)))
            {
                be.FromTreeAttributes(tree, this);
                entities[be.Pos.Copy()] = be;
            }
            foreach (var be in loaded) be.Initialize(api);
        }

        internal void LoadRegistries(AssetManager assets)
        {
            var none = Array.Empty<Cuboidf>();
            // Besides the mod's own blocks and items, only these few base-game entries exist here,
            // so other game codes resolve to nothing.
            Blocks.Add(new Block { Code = new AssetLocation("game:air"), Replaceable = 9999, SelectionBoxes = none, CollisionBoxes = none });
            Blocks.Add(new BlockGroundStorage { Code = new AssetLocation("game:groundstorage"), EntityClass = "GroundStorage",
                SelectionBoxes = new[] { new Cuboidf(0, 0, 0, 1, 0.125f, 1) }, CollisionBoxes = new[] { new Cuboidf(0, 0, 0, 1, 0.125f, 1) } });
            Blocks.Add(new BlockAntlerMount { Code = new AssetLocation("game:antlermount"), EntityClass = "AntlerMount",
                SelectionBoxes = new[] { new Cuboidf(0.125f, 0.125f, 0.875f, 0.875f, 0.875f, 1) }, CollisionBoxes = new[] { new Cuboidf(0.125f, 0.125f, 0.875f, 0.875f, 0.875f, 1) } });
            Blocks.Add(new Block { Code = new AssetLocation("game:rock-granite"), CreativeInventoryStacks = new[] { new CreativeTabAndStackList
                { Tabs = new[] { "general" }, Stacks = new[] { new JsonItemStack { Type = EnumItemClass.Block, Code = new AssetLocation("game:rock-granite") } } } } });
            Blocks.Add(new Block { Code = new AssetLocation("game:water-still-7"), Replaceable = 9500, SelectionBoxes = none, CollisionBoxes = none });
            Items.Add(new Item { Code = new AssetLocation("game:hide-raw-small") });
            foreach (var asset in assets.InFolder("blocktypes")) Blocks.Add(Load<Block>(asset, api.BlockClasses));
            foreach (var asset in assets.InFolder("itemtypes")) Items.Add(Load<Item>(asset, api.ItemClasses));
            for (int i = 0; i < Blocks.Count; i++) Blocks[i].Id = i;
            for (int i = 0; i < Items.Count; i++) Items[i].Id = i + 1;
            foreach (var collectible in Blocks.Cast<CollectibleObject>().Concat(Items))
            {
                foreach (var stack in collectible.CreativeInventoryStacks?.SelectMany(t => t.Stacks) ?? Enumerable.Empty<JsonItemStack>())
                    stack.Resolve(this, collectible.Code.ToString());
                foreach (var props in collectible.TransitionableProps ?? Array.Empty<TransitionableProperties>())
                    props.TransitionedStack?.Resolve(this, collectible.Code.ToString());
                if (Side == EnumAppSide.Client) collectible.CollectibleBehaviors = new CollectibleBehavior[] { new CollectibleBehaviorHandbookTextAndExtraInfo(collectible) };
            }
            GridRecipes.AddRange(assets.InFolder("recipes/grid").SelectMany(a => Many<GridRecipe>(a)).Where(r => r.ResolveIngredients(this)));
            BarrelRecipes.AddRange(assets.InFolder("recipes/barrel").SelectMany(a => Many<BarrelRecipe>(a)).Where(r => r.Resolve(this)));
        }

        static IEnumerable<T> Many<T>(Asset asset) => JToken.Parse(asset.ToText()) is JArray list ? list.ToObject<T[]>() : new[] { asset.ToObject<T>() };

        /// <summary>
        /// Only the fields below are read; variant groups, inheritance and patches are not applied
        /// as the game's loader does.
        /// </summary>
        static T Load<T>(Asset asset, Dictionary<string, Type> classes) where T : CollectibleObject
        {
            var json = JObject.Parse(asset.ToText());
            var obj = (T)Activator.CreateInstance(json["class"] is JToken cls ? classes[(string)cls] : typeof(T));
            obj.Code = new AssetLocation(asset.Location.Domain, (string)json["code"]);
            obj.Attributes = json["attributes"] is JToken attributes ? new JsonObject(attributes) : null;
            obj.Shape = json["shape"]?.ToObject<CompositeShape>();
            obj.CreativeInventoryStacks = json["creativeinventoryStacks"]?.ToObject<CreativeTabAndStackList[]>();
            obj.TransitionableProps = json["transitionableProps"]?.ToObject<TransitionableProperties[]>();
            if (obj is Block block)
            {
                block.EntityClass = (string)json["entityClass"];
                block.Replaceable = (int?)json["replaceable"] ?? 0;
                if (json["selectionBox"] is JToken selection) block.SelectionBoxes = new[] { selection.ToObject<Cuboidf>() };
                if (json["collisionBox"] is JToken collision) block.CollisionBoxes = new[] { collision.ToObject<Cuboidf>() };
            }
            return obj;
        }
    }

    /// <summary>Collects the meshes a block's redraw adds.</summary>
    sealed class MeshPool : ITerrainMeshPool
    {
        public readonly List<MeshData> Meshes = new();
        public void AddMeshData(MeshData data, int lodlevel = 1) => Meshes.Add(data);
    }
}
