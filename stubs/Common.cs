// Stand-in for the game's API (Vintagestory.API.Common): the core interfaces, enums and delegates that the
// mod calls, named as the game's API docs give them. The host in Host/ implements them.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    [JsonConverter(typeof(AssetLocationConverter))]
    public class AssetLocation : IEquatable<AssetLocation>
    {
        public string Domain { get; }
        public string Path { get; }

        public AssetLocation(string domainAndPath) : this(null, domainAndPath) { }

        public AssetLocation(string domain, string path)
        {
            int colon = path.IndexOf(':');
            Domain = (colon < 0 ? domain ?? "game" : path[..colon]).ToLowerInvariant();
            Path = colon < 0 ? path : path[(colon + 1)..];
        }

        /// <summary>
        /// This stub returns a new location when it adds the prefix or appendix and leaves this one
        /// unchanged, unlike the game, whose methods change the path of this location in place and
        /// return it.
        /// </summary>
        public AssetLocation WithPathPrefixOnce(string prefix) => Path.StartsWith(prefix) ? this : new AssetLocation(Domain, prefix + Path);
        public AssetLocation WithPathAppendixOnce(string appendix) => Path.EndsWith(appendix) ? this : new AssetLocation(Domain, Path + appendix);

        public bool Equals(AssetLocation other) => other is not null && Domain == other.Domain && Path == other.Path;
        public override bool Equals(object obj) => Equals(obj as AssetLocation);
        public override int GetHashCode() => HashCode.Combine(Domain, Path);
        public override string ToString() => Domain + ":" + Path;
    }

    class AssetLocationConverter : JsonConverter<AssetLocation>
    {
        public override AssetLocation ReadJson(JsonReader reader, Type objectType, AssetLocation existingValue, bool hasExistingValue, JsonSerializer serializer) =>
            reader.Value is string code ? new AssetLocation(code) : null;
        public override void WriteJson(JsonWriter writer, AssetLocation value, JsonSerializer serializer) => writer.WriteValue(value?.ToString());
    }

    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }
    public enum EnumBlockAccessFlags { None = 0, BuildOrBreak = 1, Use = 2, Traverse = 4 }
    public enum EnumWorldAccessResponse { Granted, InSafeZone, InWrongGameMode, DeniedByMod, DeniedByClaim, NoPrivilege }
    public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }
    public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAction, PreventDefaultAnimation }
    public enum EnumItemClass { Block, Item }
    public enum EnumTransitionType { Perish, Dry, Burn, Cure, Convert, Ripen, Melt, Harden }

    public static class BlockLayersAccess
    {
        public const int Default = 0, Solid = 1, Fluid = 2;
    }

    public delegate void EventBusListenerDelegate(string eventName, ref EnumHandling handling, IAttribute data);
    public delegate bool ActionConsumable<T>(T t1);

    public interface ILogger
    {
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
    }

    public interface ICoreAPICommon
    {
        void RegisterBlockClass(string blockClassName, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockentityType);
        void RegisterItemClass(string itemClassName, Type itemType);
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T jsonSerializeableData, string filename);
    }

    public interface ICoreAPI : ICoreAPICommon
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        ILogger Logger { get; }
        INetworkAPI Network { get; }
        IEventAPI Event { get; }
        IAssetManager Assets { get; }
        IModLoader ModLoader { get; }
    }

    public interface IEventAPI
    {
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        long RegisterCallback(Action<float> OnTimePassed, int millisecondDelay);
        void UnregisterCallback(long listenerId);
        void EnqueueMainThreadTask(Action action, string code);
        void RegisterEventBusListener(EventBusListenerDelegate OnEvent, double priority = 0.5, string filterByEventName = null);
        void PushEvent(string eventName, IAttribute data = null);
    }

    public interface INetworkAPI
    {
        INetworkChannel RegisterChannel(string channelName);
    }

    public interface INetworkChannel
    {
        string ChannelName { get; }
        INetworkChannel RegisterMessageType<T>();
    }

    public interface IAssetManager
    {
        IAsset Get(AssetLocation location);
        IAsset TryGet(AssetLocation location);
    }

    public interface IAsset
    {
        AssetLocation Location { get; }
        string ToText();
        T ToObject<T>();
    }

    public interface IModLoader
    {
        T GetModSystem<T>() where T : ModSystem;
    }

    public class ModInfo
    {
        public string ModID { get; set; }
        public string Name { get; set; }
    }

    public class Mod
    {
        public ModInfo Info { get; internal set; }
    }

    public abstract class ModSystem
    {
        public Mod Mod { get; internal set; }

        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public interface IWorldChunk { }

    public interface IWorldAccessor
    {
        EnumAppSide Side { get; }
        ICoreAPI Api { get; }
        Random Rand { get; }
        IBlockAccessor BlockAccessor { get; }
        ILandClaimAPI Claims { get; }
        IList<Block> Blocks { get; }
        IList<Item> Items { get; }
        List<GridRecipe> GridRecipes { get; }
        IPlayer[] AllOnlinePlayers { get; }
        Block GetBlock(AssetLocation blockCode);
        Item GetItem(AssetLocation itemCode);
    }

    public interface ILandClaimAPI
    {
        EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
    }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        Block GetBlock(BlockPos pos, int layer);
        void SetBlock(int blockId, BlockPos pos);
        void SetBlock(int blockId, BlockPos pos, int layer);
        BlockEntity GetBlockEntity(BlockPos position);
        IWorldChunk GetChunkAtBlockPos(BlockPos pos);
        void MarkBlockDirty(BlockPos pos);
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f);
    }

    public interface IPlayer
    {
        string PlayerName { get; }
        EntityPlayer Entity { get; }
    }
}
