/*
 * Makes a head or pelt on a ground storage or antler mount selectable and solid where its mesh is
 * drawn. On the client, a twice-a-second tick measures each queued display: it runs the held
 * item's mesh through that slot's transform, fits the bounds and sends the box over the
 * "taxidermy" channel. The server checks the holder and the player's claim access, fits the box
 * again, stores it and hands it to AutoBoxes. Harmony postfixes then replace or extend the
 * holders' selection and collision boxes from the stored measurements. OwnPiece is filled on both
 * sides, while Pending, MeasuredAt and capi are client state that StartClient resets and Dispose
 * clears.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Taxidermy;

/// <summary>
/// Selection and collision boxes for a head or pelt on a display: the box is measured from the
/// displayed mesh and its transform on the client, sent to the server and stored per position.
/// </summary>
public static class HeadPeltBoxes
{
    /// <summary>
    /// Limits for every box edge: Fit clamps each axis to between Min (1/16) and Max (6) in length.
    /// The server also rejects any received coordinate beyond Max + 1, which is 7.
    /// </summary>
    const float Max = 6f;
    const float Min = 1f / 16f;

    /// <summary>Our own piece boxes per position.</summary>
    static readonly ConcurrentDictionary<BlockPos, Cuboidf[]> OwnPiece = new();

    /// <summary>
    /// Both reflected members may resolve to null; Patch logs that, and Measure then returns gone
    /// so nothing is ever stored in MeasuredAt.
    /// </summary>
    static readonly MethodInfo GetMeshMethod
        = AccessTools.Method(typeof(BlockEntityDisplay), "getMesh");
    static readonly FieldInfo TfField
        = AccessTools.Field(typeof(BlockEntityDisplay), "tfMatrices");

    /// <summary>
    /// The mesh, transform array and stack are kept so SelectionPostfix can spot a change by
    /// reference identity.
    /// </summary>
    sealed record Measured(Cuboidf Box, MeshData Mesh, float[] Tf, ItemStack Stack);

    /// <summary>Holders awaiting their first measurement, bounded so an unloaded one drops off.</summary>
    static readonly ConcurrentDictionary<BlockPos, int> Pending = new();
    /// <summary>
    /// A plain Dictionary; SelectionPostfix returns early off the main thread before touching it.
    /// </summary>
    static readonly Dictionary<BlockPos, Measured> MeasuredAt = new();
    static ICoreClientAPI capi;

    /// <summary>
    /// The key is copied so a caller's BlockPos changing later cannot move the entry.
    /// </summary>
    static void Remember(BlockPos pos, Cuboidf box)
        => OwnPiece[pos.Copy()] = AutoBoxes.PieceAt(box, (0, 0, 0));

    public static bool IsHolder(Block block) => block is BlockGroundStorage or BlockAntlerMount;

    /// <summary>The slot holding the head or pelt, the one the display draws; -1 when either is gone.</summary>
    public static int HeldSlot(BlockEntity be)
    {
        // Null, a non-display entity, or another display type all give -1; otherwise the first
        // slot holding an ItemHead or ItemTaxidermyHide wins.
        if (be is not BlockEntityGroundStorage and not BlockEntityAntlerMount
            || be is not BlockEntityDisplay display) return -1;
        var inventory = display.Inventory;
        for (int i = 0; i < inventory.Count; i++)
            if (inventory[i]?.Itemstack?.Collectible is ItemHead or ItemTaxidermyHide) return i;
        return -1;
    }

    /// <summary>The predicates AutoBoxes asks: still a head or pelt in there, and our own pieces left behind.</summary>
    public static void Start()
    {
        AutoBoxes.OwnerStillValid = (ba, pos) => HeldSlot(ba.GetBlockEntity(pos)) >= 0;
        // Only solid boxes become collision pieces.
        AutoBoxes.CarriedSeen = (owner, box, solid) => { if (solid) Remember(owner, box); };
    }

    /// <summary>Postfixes the holders' selection, partial selection and collision boxes.</summary>
    public static void Patch(Harmony harmony, ICoreAPI api)
    {
        // Each method is patched once, also where both holders share it.
        var post = new HarmonyMethod(typeof(HeadPeltBoxes), nameof(SelectionPostfix));
        var patched = new HashSet<MethodBase>();
        foreach (var type in new[] { typeof(BlockGroundStorage), typeof(BlockAntlerMount) })
        {
            var method = AccessTools.Method(type, nameof(Block.GetSelectionBoxes),
                new[] { typeof(IBlockAccessor), typeof(BlockPos) });
            if (method is null) { api.Logger.Error("[Taxidermy] {0}.GetSelectionBoxes not found - head/pelt boxes stay vanilla", type.Name); continue; }
            if (patched.Add(method)) harmony.Patch(method, postfix: post);
        }

        // The antler mount must select its parts separately while a head or pelt is on it.
        try
        {
            var dps = AccessTools.Method(typeof(BlockAntlerMount), nameof(Block.DoPartialSelection),
                new[] { typeof(IWorldAccessor), typeof(BlockPos) });
            // When the method found is inherited, the declaring type's own method is patched, so
            // PartialPostfix filters by instance type.
            if (dps is not null && dps.DeclaringType != null && dps.DeclaringType != typeof(BlockAntlerMount))
                dps = AccessTools.DeclaredMethod(dps.DeclaringType, nameof(Block.DoPartialSelection),
                    new[] { typeof(IWorldAccessor), typeof(BlockPos) });
            if (dps is null) api.Logger.Error("[Taxidermy] DoPartialSelection not found - head and plaque outline together");
            else harmony.Patch(dps, postfix: new HarmonyMethod(typeof(HeadPeltBoxes), nameof(PartialPostfix)));
        }
        catch (Exception e)
        {
            api.Logger.Error("[Taxidermy] Could not patch DoPartialSelection - head and plaque outline together: {0}", e.Message);
        }

        var collision = new HarmonyMethod(typeof(HeadPeltBoxes), nameof(CollisionPostfix));
        // The set is reused so collision methods get the same once-only check.
        patched.Clear();
        foreach (var type in new[] { typeof(BlockGroundStorage), typeof(BlockAntlerMount) })
        {
            var method = AccessTools.Method(type, nameof(Block.GetCollisionBoxes),
                new[] { typeof(IBlockAccessor), typeof(BlockPos) });
            if (method is null) { api.Logger.Error("[Taxidermy] {0}.GetCollisionBoxes not found - head/pelt collision stays vanilla", type.Name); continue; }
            if (patched.Add(method)) harmony.Patch(method, postfix: collision);
        }

        if (GetMeshMethod is null || TfField is null)
            api.Logger.Error("[Taxidermy] BlockEntityDisplay.getMesh/tfMatrices not found - head/pelt boxes cannot be measured");
    }

    /// <summary>Client side: pending displays are measured twice a second.</summary>
    public static void StartClient(ICoreClientAPI api)
    {
        capi = api;
        MeasuredAt.Clear();
        Pending.Clear();
        api.Event.RegisterGameTickListener(_ => ProcessPending(), 500);
    }

    /// <summary>Queues a display to be measured and its box sent.</summary>
    public static void Notice(BlockPos pos)
    {
        // Re-noticing resets the position's failed-attempt count to 0.
        if (pos != null && capi != null) Pending[pos.Copy()] = 0;
    }

    static void ProcessPending()
    {
        // A snapshot of the keys, because entries are removed inside the loop.
        foreach (var pos in Pending.Keys.ToArray())
        {
            // A null result without gone counts one failed try: counts 0 through 20 pass the
            // check, so the 22nd failure, about 11 seconds in, drops the position.
            var measured = Measure(pos, out bool gone);
            if (measured != null)
            {
                // An unsent box stays queued without counting a try, so it waits for the channel
                // indefinitely.
                if (!Send(pos, measured.Box)) continue;
                MeasuredAt[pos] = measured;
                Remember(pos, measured.Box);
                Pending.TryRemove(pos, out _);
            }
            else if (gone || Pending[pos]++ > 20) Pending.TryRemove(pos, out _);
        }
    }

    /// <summary>null when nothing is displayed, the mesh is still loading, or it cannot be read on this side.</summary>
    static Measured Measure(BlockPos pos, out bool gone)
    {
        gone = false;
        // Without the reflected members nothing can ever be measured, so the position is dropped
        // at once.
        if (capi == null || GetMeshMethod == null || TfField == null) { gone = true; return null; }
        var display = capi.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityDisplay;
        var slot = HeldSlot(display);
        if (slot < 0) { gone = true; return null; }
        var stack = display.Inventory[slot];
        // Mesh not ready yet: measure again later.
        if (stack.Itemstack.Collectible is IContainedMeshSource { } cms
            && cms.GetMeshCacheKey(stack)?.EndsWith("|wait") == true) return null;
        var tf = TfField.GetValue(display) as float[][];
        var mesh = GetMeshMethod.Invoke(display, new object[] { stack }) as MeshData;
        // A missing transform or an empty mesh is treated as not ready yet and retried.
        if (tf is null || slot >= tf.Length || tf[slot] is null || mesh is null || mesh.VerticesCount == 0) return null;
        var m = tf[slot];
        // VerticesCount above zero guarantees these extremes are replaced.
        float lox = float.MaxValue, loy = float.MaxValue, loz = float.MaxValue;
        float hix = float.MinValue, hiy = float.MinValue, hiz = float.MinValue;
        var xyz = mesh.xyz;
        for (int v = 0; v < mesh.VerticesCount; v++)
        {
            float x = xyz[v * 3], y = xyz[v * 3 + 1], z = xyz[v * 3 + 2];
            // Applies the affine part of a column-major 4x4 matrix, with translation in m[12..14].
            // For example, an identity matrix with m[12] = 0.5 moves x = 0.2 to 0.7.
            float nx = m[0] * x + m[4] * y + m[8] * z + m[12];
            float ny = m[1] * x + m[5] * y + m[9] * z + m[13];
            float nz = m[2] * x + m[6] * y + m[10] * z + m[14];
            lox = Math.Min(lox, nx); hix = Math.Max(hix, nx);
            loy = Math.Min(loy, ny); hiy = Math.Max(hiy, ny);
            loz = Math.Min(loz, nz); hiz = Math.Max(hiz, nz);
        }
        (lox, hix) = Fit(lox, hix);
        (loy, hiy) = Fit(loy, hiy);
        (loz, hiz) = Fit(loz, hiz);
        return new Measured(new Cuboidf(lox, loy, loz, hix, hiy, hiz), mesh, m, stack.Itemstack);
    }

    /// <summary>Keeps the middle of the range and clamps its half size to between 1/32 and half of Max.</summary>
    static (float Lo, float Hi) Fit(float lo, float hi)
    {
        // For example, (0.2, 0.21) has centre 0.205 and half 0.005, raised to 1/32, giving
        // (0.17375, 0.23625). (-5, 5) has its half lowered to 3, giving (-3, 3).
        float centre = (lo + hi) / 2f;
        float half = Math.Clamp((hi - lo) / 2f, Min / 2f, Max / 2f);
        return (centre - half, centre + half);
    }

    static bool Send(BlockPos pos, Cuboidf box)
    {
        var chan = capi?.Network?.GetChannel("taxidermy");
        // False leaves the caller to keep the position queued.
        if (chan == null || !chan.Connected) return false;
        chan.SendPacket(new DisplayBoxPacket {
            X = pos.X, Y = pos.Y, Z = pos.Z,
            X1 = box.X1, Y1 = box.Y1, Z1 = box.Z1, X2 = box.X2, Y2 = box.Y2, Z2 = box.Z2
        });
        return true;
    }

    /// <summary>Adds our box whenever a holder asks, re-measuring when the item in it differs.</summary>
    public static void SelectionPostfix(Block __instance, IBlockAccessor __0, BlockPos __1, ref Cuboidf[] __result)
    {
        var access = __0;
        var pos = __1;
        // On the server capi is null, so the vanilla selection boxes stand there.
        if (capi == null || !IsHolder(__instance) || Environment.CurrentManagedThreadId != RuntimeEnv.MainThreadId) return;
        var display = access.GetBlockEntity(pos) as BlockEntityDisplay;
        var slot = HeldSlot(display);
        // A stale measurement is forgotten once the head or pelt is gone.
        if (slot < 0) { MeasuredAt.Remove(pos); return; }
        // The first request only queues a measurement; this call keeps the vanilla boxes.
        if (!MeasuredAt.TryGetValue(pos, out var measured)) { Notice(pos); return; }
        var tf = TfField.GetValue(display) as float[][];
        var mesh = GetMeshMethod.Invoke(display, new object[] { display.Inventory[slot] }) as MeshData;
        // A new transform array, a different mesh instance or a replaced stack all count as a
        // change.
        if (!(tf != null && slot < tf.Length && tf[slot] == measured.Tf
            && ReferenceEquals(mesh, measured.Mesh) && ReferenceEquals(display.Inventory[slot].Itemstack, measured.Stack)))
        {
            // Changed since it was measured: measure again and send the new box.
            var fresh = Measure(pos, out _);
            // Without a fresh measurement this call keeps the vanilla result and the old entry.
            if (fresh is null) return;
            if (!Send(pos, fresh.Box)) { Notice(pos); return; }
            // The key is copied because pos belongs to the caller.
            MeasuredAt[pos.Copy()] = measured = fresh;
            Remember(pos, fresh.Box);
        }
        // An antler mount keeps its own boxes after ours; any other holder gets ours alone.
        if (__instance is BlockAntlerMount && __result is { Length: > 0 }) __result = Prepend(measured.Box, __result);
        else __result = new[] { measured.Box };
    }

    public static void PartialPostfix(Block __instance, IWorldAccessor __0, BlockPos __1, ref bool __result)
    {
        var world = __0;
        var pos = __1;
        // Partial selection is only forced on, never off, and only while a head or pelt is held.
        if (!__result && __instance is BlockAntlerMount && world != null && pos != null && HeldSlot(world.BlockAccessor.GetBlockEntity(pos)) >= 0) __result = true;
    }

    public static void CollisionPostfix(Block __instance, IBlockAccessor __0, BlockPos __1, ref Cuboidf[] __result)
    {
        var access = __0;
        var pos = __1;
        // OwnPiece is filled by the server from OnBox and by the client from its own measurements
        // and AutoBoxes. Without a piece or a held item, collision stays vanilla.
        if (!IsHolder(__instance) || !OwnPiece.TryGetValue(pos, out var piece) || piece.Length == 0
            || HeldSlot(access.GetBlockEntity(pos)) < 0) return;
        // An antler mount keeps its own boxes with ours after them; any other holder gets ours alone.
        __result = __instance is BlockAntlerMount && __result is { Length: > 0 } ? __result.Concat(piece).ToArray() : piece;
    }

    /// <summary>The head's box ahead of the block's own boxes, built in one array.</summary>
    static Cuboidf[] Prepend(Cuboidf head, Cuboidf[] rest)
    {
        var all = new Cuboidf[1 + rest.Length];
        all[0] = head;
        Array.Copy(rest, 0, all, 1, rest.Length);
        return all;
    }

    /// <summary>Clears the stored pieces; the client also drops its measurements and queue.</summary>
    public static void Dispose(EnumAppSide side)
    {
        // Both sides store pieces; only the client has a queue and measurements.
        OwnPiece.Clear();
        if (side != EnumAppSide.Client) return;
        MeasuredAt.Clear();
        Pending.Clear();
        // With capi null, Notice and SelectionPostfix do nothing until StartClient runs again.
        capi = null;
    }

    /// <summary>Server side: receives the boxes clients measured.</summary>
    public static void StartServer(ICoreServerAPI sapi)
    {
        sapi.Network.GetChannel("taxidermy")
            .SetMessageHandler<DisplayBoxPacket>((p, packet) => OnBox(sapi, p, packet));
    }

    static void OnBox(ICoreServerAPI sapi, IServerPlayer player, DisplayBoxPacket p)
    {
        // The dimension comes from the sender's entity, or 0 when it has none.
        var pos = new BlockPos(p.X, p.Y, p.Z, player.Entity?.Pos.Dimension ?? 0);
        if (HeldSlot(sapi.World.BlockAccessor.GetBlockEntity(pos)) < 0) return;
        // Only players who may build or break there can set the box.
        if (sapi.World.Claims.TestAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak) != EnumWorldAccessResponse.Granted) return;
        var raw = new[] { p.X1, p.Y1, p.Z1, p.X2, p.Y2, p.Z2 };
        // Rejects NaN, infinities and any coordinate more than 7 from the block origin.
        if (raw.Any(f => !float.IsFinite(f) || Math.Abs(f) > Max + 1)) return;
        // Corners may arrive swapped; the server fits them again with the client's clamps, so no
        // stored box exceeds Max.
        var (lox, hix) = Fit(Math.Min(p.X1, p.X2), Math.Max(p.X1, p.X2));
        var (loy, hiy) = Fit(Math.Min(p.Y1, p.Y2), Math.Max(p.Y1, p.Y2));
        var (loz, hiz) = Fit(Math.Min(p.Z1, p.Z2), Math.Max(p.Z1, p.Z2));
        var box = new Cuboidf(lox, loy, loz, hix, hiy, hiz);
        Remember(pos, box);
        // The fitted box is handed to AutoBoxes along with the sending player.
        AutoBoxes.SyncCarried(sapi.World, pos, box, true, 7, player);
    }
}
