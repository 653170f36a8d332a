// Stand-in for the game's API (Vintagestory.API.Client and shapes): the client API, rendering, meshes,
// tesselation and handbook text components, with the members the mod calls. The host in Host/ implements
// the interfaces; there is no real renderer behind them.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public delegate void NetworkServerMessageHandler<T>(T packet);

    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientEventAPI Event { get; }
        new IClientWorldAccessor World { get; }
        new IClientNetworkAPI Network { get; }
        IRenderAPI Render { get; }
        ITesselatorAPI Tesselator { get; }
    }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
    }

    public interface IClientPlayer : IPlayer { }

    public interface IClientEventAPI : IEventAPI
    {
        event Action LeaveWorld;
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
    }

    public interface IClientNetworkAPI : INetworkAPI
    {
        new IClientNetworkChannel RegisterChannel(string channelName);
        IClientNetworkChannel GetChannel(string channelName);
    }

    public interface IClientNetworkChannel : INetworkChannel
    {
        bool Connected { get; }
        new IClientNetworkChannel RegisterMessageType<T>();
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
    }

    public enum EnumRenderStage { Before, Opaque, OIT, AfterOIT, Ortho, Done }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public interface IStandardShaderProgram
    {
        float[] ModelMatrix { set; }
        float[] ViewMatrix { set; }
        float[] ProjectionMatrix { set; }
        void Stop();
    }

    public interface IRenderAPI
    {
        float[] CameraMatrixOriginf { get; }
        float[] CurrentProjectionMatrix { get; }
        MultiTextureMeshRef UploadMultiTextureMesh(MeshData data);
        IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ);
        void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0);
    }

    public class MultiTextureMeshRef : IDisposable
    {
        public bool Disposed { get; private set; }
        /// <summary>
        /// In this stub Dispose only sets Disposed, so nothing is freed; the game's mesh ref frees
        /// the meshes it uploaded to the graphics card.
        /// </summary>
        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// This stub holds nothing but vertex positions, so Scale and Rotate move only those; the
    /// game's MeshData also carries UVs, colours, indices and other vertex data.
    /// </summary>
    public class MeshData
    {
        public float[] xyz = Array.Empty<float>();
        public int VerticesCount;

        public void AddVertex(float x, float y, float z)
        {
            if (xyz.Length < (VerticesCount + 1) * 3) Array.Resize(ref xyz, Math.Max(24, xyz.Length * 2));
            xyz[VerticesCount * 3] = x; xyz[VerticesCount * 3 + 1] = y; xyz[VerticesCount * 3 + 2] = z;
            VerticesCount++;
        }

        public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ) => Map(v => new[] {
            origin.X + (v[0] - origin.X) * scaleX, origin.Y + (v[1] - origin.Y) * scaleY, origin.Z + (v[2] - origin.Z) * scaleZ });

        /// <summary>Turns every vertex about origin, X then Y then Z, as Cuboidf.RotatedCopy turns boxes.</summary>
        public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ)
        {
            var m = Mat4f.RotateXYZ(Mat4f.Create(), radX, radY, radZ);
            return Map(v =>
            {
                var turned = new float[3];
                Mat4f.MulWithVec3(m, new[] { v[0] - origin.X, v[1] - origin.Y, v[2] - origin.Z }, turned);
                return new[] { turned[0] + origin.X, turned[1] + origin.Y, turned[2] + origin.Z };
            });
        }

        MeshData Map(Func<float[], float[]> move)
        {
            for (int i = 0; i < VerticesCount; i++) move(new[] { xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2] }).CopyTo(xyz, i * 3);
            return this;
        }
    }

    public interface ITesselatorAPI
    {
        void TesselateShape(CollectibleObject textureSourceCollectible, Shape shapeBase, out MeshData modeldata,
            Vec3f meshRotationDeg = null, int? quantityElements = null, string[] selectiveElements = null);
        void TesselateItem(Item item, out MeshData modeldata);
    }

    public interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data, int lodlevel = 1);
    }

    public class WorldInteraction
    {
        public string ActionLangCode;
    }

    public class RichTextComponentBase
    {
        public string DisplayText;
    }

    public class RichTextComponent : RichTextComponentBase
    {
        public RichTextComponent(ICoreClientAPI api, string displayText) { DisplayText = displayText; }
    }

    public class ItemstackTextComponent : RichTextComponentBase
    {
        public readonly ItemStack Itemstack;
        public ItemstackTextComponent(ICoreClientAPI capi, ItemStack itemstack) { Itemstack = itemstack; DisplayText = itemstack.ToString(); }
    }
}

namespace Vintagestory.API.Common
{
    public class ShapeElement
    {
        public string Name;
        public double[] From = new double[3], To = new double[3], RotationOrigin;
    }

    public class Shape
    {
        public ShapeElement[] Elements = Array.Empty<ShapeElement>();

        public static Shape TryGet(ICoreAPI api, AssetLocation shapePath) => api.Assets.TryGet(shapePath)?.ToObject<Shape>();
    }
}
