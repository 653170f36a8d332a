// Stand-in for the game's host (not the game): the server and client APIs handed to the mod, with their
// events and clock (advanced by the host, never by waiting), loopback network channels that serialise
// with protobuf-net, a recording renderer, a box tesselator, players, logging, assets and mod config.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.Host
{
    public abstract class HostApi : ICoreAPI, IModLoader
    {
        internal readonly GameHost Host;
        internal readonly Dictionary<string, Type> BlockClasses = new(), ItemClasses = new();
        internal readonly Dictionary<string, Type> EntityClasses = new()
            { ["GroundStorage"] = typeof(BlockEntityGroundStorage), ["AntlerMount"] = typeof(BlockEntityAntlerMount) };

        public EnumAppSide Side { get; }
        public HostWorld World { get; }
        public HostEvents Event { get; } = new();
        public HostNetwork Network { get; } = new();
        public List<ModSystem> Systems { get; } = new();

        protected HostApi(GameHost host, EnumAppSide side) { Host = host; Side = side; World = new HostWorld(this); }

        IWorldAccessor ICoreAPI.World => World;
        IEventAPI ICoreAPI.Event => Event;
        INetworkAPI ICoreAPI.Network => Network;
        public ILogger Logger => Host.Logger;
        public IAssetManager Assets => Host.Assets;
        public IModLoader ModLoader => this;
        public T GetModSystem<T>() where T : ModSystem => Systems.OfType<T>().FirstOrDefault();

        public void RegisterBlockClass(string blockClassName, Type blockType) => BlockClasses[blockClassName] = blockType;
        public void RegisterBlockEntityClass(string className, Type blockentityType) => EntityClasses[className] = blockentityType;
        public void RegisterItemClass(string itemClassName, Type itemType) => ItemClasses[itemClassName] = itemType;

        public T LoadModConfig<T>(string filename)
        {
            var path = Path.Combine(Host.ConfigFolder, filename);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
        }

        public void StoreModConfig<T>(T jsonSerializeableData, string filename) =>
            File.WriteAllText(Path.Combine(Host.ConfigFolder, filename), JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));

        /// <summary>Every mod system's Start, then the registries from the assets, then the side's own start.</summary>
        internal void Launch(IEnumerable<Type> systemTypes, ModInfo info)
        {
            foreach (var type in systemTypes)
            {
                var system = (ModSystem)Activator.CreateInstance(type);
                system.Mod = new Mod { Info = info };
                if (system.ShouldLoad(Side)) Systems.Add(system);
            }
            foreach (var system in Systems) system.Start(this);
            World.LoadRegistries(Host.Assets);
            foreach (var system in Systems) StartSide(system);
        }

        protected abstract void StartSide(ModSystem system);
    }

    public sealed class ServerApi : HostApi, ICoreServerAPI
    {
        internal ServerApi(GameHost host) : base(host, EnumAppSide.Server) { }
        IServerWorldAccessor ICoreServerAPI.World => World;
        IServerEventAPI ICoreServerAPI.Event => Event;
        IServerNetworkAPI ICoreServerAPI.Network => Network;
        protected override void StartSide(ModSystem system) => system.StartServerSide(this);
    }

    public sealed class ClientApi : HostApi, ICoreClientAPI
    {
        internal ClientApi(GameHost host) : base(host, EnumAppSide.Client) { Tesselator = new HostTesselator(this); }
        IClientWorldAccessor ICoreClientAPI.World => World;
        IClientEventAPI ICoreClientAPI.Event => Event;
        IClientNetworkAPI ICoreClientAPI.Network => Network;
        public HostRender Render { get; } = new();
        IRenderAPI ICoreClientAPI.Render => Render;
        public ITesselatorAPI Tesselator { get; }
        protected override void StartSide(ModSystem system) => system.StartClientSide(this);
    }

    /// <summary>One side's events, tick listeners, callbacks, main thread tasks, event bus and renderers, on a clock the host advances.</summary>
    public sealed class HostEvents : IServerEventAPI, IClientEventAPI
    {
        sealed class Timer { public long Id, Due, Last; public int Interval; public Action<float> Handler; }

        readonly List<Timer> timers = new();
        readonly ConcurrentQueue<Action> mainThreadTasks = new();
        readonly List<(EventBusListenerDelegate Handler, double Priority, string Filter)> listeners = new();
        long now, lastId;

        public event PlayerDelegate PlayerNowPlaying;
        public event Action LeaveWorld;
        public List<(IRenderer Renderer, EnumRenderStage Stage)> Renderers { get; } = new();

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0) =>
            Add(onGameTick, millisecondInterval, millisecondInterval + initialDelayOffsetMs);
        public long RegisterCallback(Action<float> OnTimePassed, int millisecondDelay) => Add(OnTimePassed, 0, millisecondDelay);
        public void UnregisterCallback(long listenerId) => timers.RemoveAll(t => t.Id == listenerId);

        long Add(Action<float> handler, int interval, int delay)
        {
            timers.Add(new Timer { Id = ++lastId, Due = now + delay, Last = now, Interval = interval, Handler = handler });
            return lastId;
        }

        public void EnqueueMainThreadTask(Action action, string code) => mainThreadTasks.Enqueue(action);

        /// <summary>Runs every listener and callback that falls due within the next milliseconds, in time order, then the queued main thread tasks.</summary>
        internal void Advance(long milliseconds)
        {
            long end = now + milliseconds;
            while (timers.Where(t => t.Due <= end).OrderBy(t => t.Due).ThenBy(t => t.Id).FirstOrDefault() is Timer timer)
            {
                float dt = (timer.Due - timer.Last) / 1000f;
                now = timer.Last = timer.Due;
                if (timer.Interval > 0) timer.Due += timer.Interval; else timers.Remove(timer);
                timer.Handler(dt);
            }
            while (mainThreadTasks.TryDequeue(out var task)) task();
            now = end;
        }

        public void RegisterEventBusListener(EventBusListenerDelegate OnEvent, double priority = 0.5, string filterByEventName = null) =>
            listeners.Add((OnEvent, priority, filterByEventName));

        public void PushEvent(string eventName, IAttribute data = null)
        {
            foreach (var listener in listeners.Where(l => l.Filter == null || l.Filter == eventName).OrderByDescending(l => l.Priority).ToList())
            {
                var handling = EnumHandling.PassThrough;
                listener.Handler(eventName, ref handling, data);
                if (handling == EnumHandling.PreventSubsequent) break;
            }
        }

        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Renderers.Add((renderer, renderStage));
        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.Remove((renderer, renderStage));

        internal void JoinPlayer(IServerPlayer player) => PlayerNowPlaying?.Invoke(player);
        internal void Leave() => LeaveWorld?.Invoke();
    }

    public sealed class HostNetwork : IServerNetworkAPI, IClientNetworkAPI
    {
        internal readonly Dictionary<string, HostChannel> Channels = new();
        internal HostNetwork Peer;
        internal HostPlayer RemotePlayer;

        public IEnumerable<string> ChannelNames => Channels.Keys;

        public HostChannel RegisterChannel(string channelName) => Channels[channelName] = new HostChannel(this, channelName);
        INetworkChannel INetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        IServerNetworkChannel IServerNetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        IClientNetworkChannel IClientNetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        public HostChannel GetChannel(string channelName) => Channels.GetValueOrDefault(channelName);
        IServerNetworkChannel IServerNetworkAPI.GetChannel(string channelName) => GetChannel(channelName);
        IClientNetworkChannel IClientNetworkAPI.GetChannel(string channelName) => GetChannel(channelName);
    }

    /// <summary>A loopback channel: a packet is serialised with protobuf-net and handed to the other side's handler.</summary>
    public sealed class HostChannel : IServerNetworkChannel, IClientNetworkChannel
    {
        readonly HostNetwork network;
        readonly List<Type> types = new();
        readonly Dictionary<Type, Delegate> handlers = new();

        internal HostChannel(HostNetwork network, string name) { this.network = network; ChannelName = name; }

        public string ChannelName { get; }
        public bool Connected => network.Peer?.Channels.ContainsKey(ChannelName) == true;

        public HostChannel RegisterMessageType<T>() { types.Add(typeof(T)); return this; }
        INetworkChannel INetworkChannel.RegisterMessageType<T>() => RegisterMessageType<T>();
        IServerNetworkChannel IServerNetworkChannel.RegisterMessageType<T>() => RegisterMessageType<T>();
        IClientNetworkChannel IClientNetworkChannel.RegisterMessageType<T>() => RegisterMessageType<T>();

        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler) { handlers[typeof(T)] = handler; return this; }
        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler) { handlers[typeof(T)] = handler; return this; }

        /// <summary>
        /// Delivery is synchronous: the peer's handler runs on a deserialised copy before
        /// SendPacket returns, whereas the game hands a packet to the other side later, on that
        /// side's own processing.
        /// </summary>
        public void SendPacket<T>(T message) => Deliver(message);
        /// <summary>
        /// With a single client, the listed players make no difference beyond there having to be at
        /// least one; an empty list sends nothing.
        /// </summary>
        public void SendPacket<T>(T message, params IServerPlayer[] players) { if (players.Length > 0) Deliver(message); }

        void Deliver<T>(T message)
        {
            var peer = network.Peer?.Channels.GetValueOrDefault(ChannelName);
            if (!types.Contains(typeof(T)) || peer == null || !peer.types.Contains(typeof(T)))
                throw new InvalidOperationException($"{typeof(T).Name} is not registered on both ends of channel {ChannelName}");
            using var bytes = new MemoryStream();
            ProtoBuf.Serializer.Serialize(bytes, message);
            bytes.Position = 0;
            var copy = ProtoBuf.Serializer.Deserialize<T>(bytes);
            switch (peer.handlers.GetValueOrDefault(typeof(T)))
            {
                case NetworkClientMessageHandler<T> onServer: onServer(network.Peer.RemotePlayer, copy); break;
                case NetworkServerMessageHandler<T> onClient: onClient(copy); break;
            }
        }
    }

    public sealed class HostPlayer : IServerPlayer, IClientPlayer
    {
        internal HostPlayer(IWorldAccessor world) { Entity = new EntityPlayer { World = world, Player = this }; Entity.Pos.SetPos(0.5, 1, 0.5); }
        /// <summary>
        /// A fixed name for the only player, unlike the game, which gives each player's own name.
        /// </summary>
        public string PlayerName => "player";
        public EntityPlayer Entity { get; }
    }

    /// <summary>Records what the mod draws: each shader prepared with its matrices, and each mesh rendered.</summary>
    public sealed class HostRender : IRenderAPI
    {
        public sealed class RecordingShader : IStandardShaderProgram
        {
            public float[] ModelMatrix { get; set; }
            public float[] ViewMatrix { get; set; }
            public float[] ProjectionMatrix { get; set; }
            public bool Stopped { get; private set; }
            public void Stop() => Stopped = true;
        }

        public float[] CameraMatrixOriginf { get; } = Mat4f.Create();
        public float[] CurrentProjectionMatrix { get; } = Mat4f.Create();
        public List<RecordingShader> Shaders { get; } = new();
        public List<MultiTextureMeshRef> Uploaded { get; } = new();
        public List<MultiTextureMeshRef> Rendered { get; } = new();

        public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data)
        {
            // As with the game's graphics context, only the main thread may upload.
            if (Environment.CurrentManagedThreadId != RuntimeEnv.MainThreadId) throw new InvalidOperationException("Meshes are uploaded on the main thread only");
            Uploaded.Add(new MultiTextureMeshRef());
            return Uploaded[^1];
        }

        /// <summary>
        /// The block position is ignored and a fresh recording shader is returned; the game uses
        /// the position to set the shader's lighting for that spot.
        /// </summary>
        public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ)
        {
            Shaders.Add(new RecordingShader());
            return Shaders[^1];
        }

        /// <summary>
        /// Nothing is drawn here; the mesh reference is only appended to Rendered.
        /// </summary>
        public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0) => Rendered.Add(mmr);
    }

    /// <summary>Turns each shape element into the eight corners of its box, in block units (no rotations).</summary>
    sealed class HostTesselator : ITesselatorAPI
    {
        readonly ICoreAPI api;
        public HostTesselator(ICoreAPI api) { this.api = api; }

        /// <summary>
        /// meshRotationDeg and quantityElements are ignored and no faces, normals or texture
        /// coordinates are built, unlike the game's tesselator.
        /// </summary>
        public void TesselateShape(CollectibleObject textureSourceCollectible, Shape shapeBase, out MeshData modeldata,
            Vec3f meshRotationDeg = null, int? quantityElements = null, string[] selectiveElements = null)
        {
            modeldata = new MeshData();
            foreach (var element in shapeBase.Elements.Where(e => selectiveElements == null || selectiveElements.Contains(e.Name)))
                for (int i = 0; i < 8; i++)
                    modeldata.AddVertex((float)((i & 1) == 0 ? element.From[0] : element.To[0]) / 16f,
                        (float)((i & 2) == 0 ? element.From[1] : element.To[1]) / 16f, (float)((i & 4) == 0 ? element.From[2] : element.To[2]) / 16f);
        }

        public void TesselateItem(Item item, out MeshData modeldata) =>
            TesselateShape(item, Shape.TryGet(api, item.Shape.Base.WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json")), out modeldata);
    }

    public sealed class HostLogger : ILogger
    {
        public List<(string Level, string Message)> Entries { get; } = new();
        public bool Echo;

        void Log(string level, string format, object[] args)
        {
            Entries.Add((level, string.Format(format, args)));
            if (Echo) Console.WriteLine($"[{level}] {Entries[^1].Message}");
        }

        public void Warning(string format, params object[] args) => Log("Warning", format, args);
        public void Error(string format, params object[] args) => Log("Error", format, args);
    }

    /// <summary>The files under an assets folder, one domain per subfolder.</summary>
    public sealed class AssetManager : IAssetManager
    {
        readonly Dictionary<AssetLocation, string> files = new();

        internal AssetManager(string assetsFolder)
        {
            foreach (var domain in Directory.GetDirectories(assetsFolder))
                foreach (var file in Directory.GetFiles(domain, "*", SearchOption.AllDirectories))
                    files[new AssetLocation(Path.GetFileName(domain), Path.GetRelativePath(domain, file).Replace('\\', '/'))] = file;
        }

        public IAsset Get(AssetLocation location) => TryGet(location) ?? throw new FileNotFoundException("No asset " + location);
        public IAsset TryGet(AssetLocation location) => files.TryGetValue(location, out var file) ? new Asset(location, file) : null;

        internal IEnumerable<Asset> InFolder(string folder) =>
            files.Where(f => f.Key.Path.StartsWith(folder + "/")).OrderBy(f => f.Key.ToString()).Select(f => new Asset(f.Key, f.Value));
    }

    public sealed class Asset : IAsset
    {
        readonly string file;
        internal Asset(AssetLocation location, string file) { Location = location; this.file = file; }
        public AssetLocation Location { get; }
        public string ToText() => File.ReadAllText(file);
        public T ToObject<T>() => JsonConvert.DeserializeObject<T>(ToText());
    }
}
