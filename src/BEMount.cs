/*
 * A placed mount. It keeps its specimen's attributes, a rotation and the filler cells it holds. Its
 * box is the mount block's selection box scaled by the definition's Scale about the bottom centre and
 * turned by Rotation about the block centre; AutoBoxes fills the other cells that box takes, and the
 * fillers ask this entity for their boxes. The client draws the block's shape scaled and turned the
 * same way, leaving the head elements out of the chunk mesh while DrawHeadSeparately says so.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Taxidermy;

public class BEMount : BlockEntity, IAutoBoxesOwner
{
    /// <summary>Asked at each tesselation whether the head is drawn apart from the chunk mesh.</summary>
    public static Func<BEMount, bool> DrawHeadSeparately;
    /// <summary>Raised on the main thread after each tesselation, once SeparateHead and HeadPivot are set or cleared.</summary>
    public static event Action<BEMount> HeadChanged;
    /// <summary>Raised when the mount is removed or unloaded.</summary>
    public static event Action<BEMount> MountGone;

    /// <summary>The filler cells this mount holds, in its own frame.</summary>
    private List<(int, int, int)> held = new();

    public ITreeAttribute SpecimenData { get; private set; }
    /// <summary>The turn about the vertical axis, in radians.</summary>
    public float Rotation { get; private set; }
    public bool IsGone { get; private set; }
    /// <summary>The head's own mesh while it is drawn apart, else null.</summary>
    public MeshData SeparateHead { get; private set; }
    /// <summary>Where the head turns, in block space, while it is drawn apart, else null.</summary>
    public Vec3f HeadPivot { get; private set; }

    /// <summary>The loaded definition whose Code is the specimen's "definition".</summary>
    public AnimalDefinition Definition
    {
        get
        {
            var code = SpecimenData?.GetString("definition");
            return code == null ? null : Api?.ModLoader.GetModSystem<TaxidermyModSystem>()?.Definitions.FirstOrDefault(d => d.Code == code);
        }
    }

    private float Scale => Definition?.Scale ?? 1f;

    public Cuboidf Box
    {
        get
        {
            var b = Block.SelectionBoxes[0];
            var s = Scale;
            return new Cuboidf(0.5f + (b.X1 - 0.5f) * s, b.Y1 * s, 0.5f + (b.Z1 - 0.5f) * s,
                    0.5f + (b.X2 - 0.5f) * s, b.Y2 * s, 0.5f + (b.Z2 - 0.5f) * s)
                .RotatedCopy(0, Rotation * GameMath.RAD2DEG, 0, new Vec3d(0.5, 0.5, 0.5));
        }
    }

    /// <summary>Server: takes the placing stack's specimen and the placer's facing, then fills the cells.</summary>
    public void OnPlaced(ITreeAttribute specimen, float rotation, IPlayer byPlayer)
    {
        SpecimenData = specimen?.Clone();
        Rotation = rotation;
        SyncFillers(byPlayer);
        MarkDirty(true);
    }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        // A loaded mount takes its cells again; a new one waits for OnPlaced.
        if (api.Side == EnumAppSide.Server && SpecimenData != null) SyncFillers(null);
    }

    private void SyncFillers(IPlayer byPlayer) =>
        held = AutoBoxes.Sync(Api.World, Pos, AutoBoxes.Cut(Box).Keys, held, byPlayer);

    private (int, int, int) Offset(BlockPos cell) => (cell.X - Pos.X, cell.Y - Pos.Y, cell.Z - Pos.Z);

    /// <summary>The whole box in the cell's frame where the box takes that cell, else none.</summary>
    public Cuboidf[] AutoBoxesAt(BlockPos cell)
    {
        var box = Box;
        var offset = Offset(cell);
        return AutoBoxes.Cut(box).ContainsKey(offset) ? new[] { AutoBoxes.Whole(box, offset) } : Array.Empty<Cuboidf>();
    }

    public Cuboidf[] AutoCollisionAt(BlockPos cell) => AutoBoxes.PieceAt(Box, Offset(cell));

    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        if (Api?.Side == EnumAppSide.Server) AutoBoxes.ReleaseAll(Api.World, Pos, held);
        Gone();
    }

    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        Gone();
    }

    private void Gone()
    {
        IsGone = true;
        MountGone?.Invoke(this);
    }

    /// <summary>Client: draws the mount again, which asks DrawHeadSeparately anew.</summary>
    public void RedrawHead() => MarkDirty(true);

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        if (SpecimenData != null) tree.SetAttribute("specimen", SpecimenData.Clone());
        tree.SetFloat("rotation", Rotation);
        tree.SetString("held", AutoBoxes.Write(held));
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        SpecimenData = tree.GetTreeAttribute("specimen")?.Clone();
        Rotation = tree.GetFloat("rotation");
        held = AutoBoxes.Read(tree.GetString("held"));
        if (Api?.Side == EnumAppSide.Client) MarkDirty(true);
    }

    /// <summary>Scales a mesh like the box, then turns it like the box.</summary>
    private MeshData Place(MeshData mesh, float scale) =>
        mesh.Scale(new Vec3f(0.5f, 0, 0.5f), scale, scale, scale).Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0, Rotation, 0);

    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        var shape = Block.Shape?.Base is AssetLocation code
            ? Shape.TryGet(Api, code.WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json")) : null;
        if (shape == null) return false;
        var apart = DrawHeadSeparately?.Invoke(this) == true ? Definition?.HeadElements ?? Array.Empty<string>() : Array.Empty<string>();
        var first = shape.Elements.FirstOrDefault(e => apart.Contains(e.Name));
        float s = Scale;
        tessThreadTesselator.TesselateShape(Block, shape, out var body, null, null,
            shape.Elements.Select(e => e.Name).Where(n => first == null || !apart.Contains(n)).ToArray());
        mesher.AddMeshData(Place(body, s));
        SeparateHead = null;
        HeadPivot = null;
        if (first != null)
        {
            tessThreadTesselator.TesselateShape(Block, shape, out var head, null, null, apart);
            SeparateHead = Place(head, s);
            // The pivot goes through the same scale and turn as the mesh.
            var origin = first.RotationOrigin ?? first.From;
            var turned = new float[3];
            Mat4f.MulWithVec3(Mat4f.RotateXYZ(Mat4f.Create(), 0, Rotation, 0), new[] {
                ((float)origin[0] / 16f - 0.5f) * s, (float)origin[1] / 16f * s - 0.5f, ((float)origin[2] / 16f - 0.5f) * s }, turned);
            HeadPivot = new Vec3f(turned[0] + 0.5f, turned[1] + 0.5f, turned[2] + 0.5f);
        }
        // Tesselation runs on the game's tesselation thread; the listeners upload meshes and register renderers, which
        // only the main thread may do.
        Api.Event.EnqueueMainThreadTask(() => HeadChanged?.Invoke(this), "taxidermy-head");
        return true;
    }
}
