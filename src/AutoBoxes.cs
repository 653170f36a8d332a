/*
 * Works in integer cell offsets from the owner's position, with (0,0,0) as the owner's own cell,
 * which no method here ever fills or lifts. The keys of Cut feed Sync as the wanted cells, and
 * Sync hands back the cells it actually holds, which Write turns into text and Read restores for
 * the next Sync or for ReleaseAll. SyncCarried keeps no such list: it finds its stale fillers by
 * scanning a cube around the owner, and it hands every filler the whole box and a solid flag. A
 * filler counts as ours only when its recorded owner equals the given owner position.
 */
namespace Taxidermy;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

/// <summary>
/// The auto boxes: the full cell set of any box that crosses cells.
///
/// The box is cut into one part per cell it takes. The owner keeps the part in
/// cell zero, and a filler block holds each other part, one per cell, each
/// carrying the part it holds in its own cell's frame.
/// </summary>
public static class AutoBoxes {
	/// <summary>The filler's asset code.</summary>
	public const string FillerCode = "taxidermy:autoboxesfiller";

	/// <summary>
	/// Slack on a face that lands within this of a cell's plane.
	/// </summary>
	public const float Slack = 0.03125f;

	/// <summary>
	/// Below this a part is a sliver and is dropped.
	/// </summary>
	const float Eps = 0.0001f;

	/// <summary>
	/// Optional check whether the owner of a filler's answer still stands.
	/// Without it, any block entity at the owner's position counts.
	/// </summary>
	public static Func<IBlockAccessor, BlockPos, bool> OwnerStillValid;

	public static Action<BlockPos, Cuboidf, bool> CarriedSeen;

	/// <summary>
	/// Every cell the box's pieces take, each mapped to the part of the box
	/// that falls in it, written in that cell's own frame. The zero cell is
	/// among them when the box reaches into it. A face within Slack of a
	/// cell's plane does not claim the cell beyond it, and a part thinner
	/// than Eps is dropped.
	/// </summary>
	public static Dictionary<(int, int, int), Cuboidf> Cut(Cuboidf box) {
		// A null box yields an empty map.
		var cut = new Dictionary<(int, int, int), Cuboidf>();
		if (box is null) return cut;
		// Each axis gives a half-open cell range, and the cells are every combination of the three
		// ranges.
		var (x1, x2) = Cells(box.X1, box.X2);
		var (y1, y2) = Cells(box.Y1, box.Y2);
		var (z1, z2) = Cells(box.Z1, box.Z2);
		for (var cx = x1; cx < x2; cx++)
		for (var cy = y1; cy < y2; cy++)
		for (var cz = z1; cz < z2; cz++) {
			// The first and last cells take the box's raw faces, so a face pulled in by Slack
			// still reaches slightly past its cell. For X from -0.5 to 1.5 the cells are -1, 0 and
			// 1, holding 0.5–1, 0–1 and 0–0.5 in their own frames.
			var lox = (cx == x1 ? box.X1 : Math.Max(box.X1, cx)) - cx;
			var hix = (cx == x2 - 1 ? box.X2 : Math.Min(box.X2, cx + 1)) - cx;
			var loy = (cy == y1 ? box.Y1 : Math.Max(box.Y1, cy)) - cy;
			var hiy = (cy == y2 - 1 ? box.Y2 : Math.Min(box.Y2, cy + 1)) - cy;
			var loz = (cz == z1 ? box.Z1 : Math.Max(box.Z1, cz)) - cz;
			var hiz = (cz == z2 - 1 ? box.Z2 : Math.Min(box.Z2, cz + 1)) - cz;
			// Only a degenerate box reaches this: one with X1 equal to X2 lands in a single cell
			// with zero width, so Cut returns nothing.
			if (hix - lox <= Eps || hiy - loy <= Eps || hiz - loz <= Eps) continue;
			cut[(cx, cy, cz)] = new Cuboidf(lox, loy, loz, hix, hiy, hiz);
		}
		return cut;
	}

	static (int, int) Cells(float v1, float v2) {
		// Slack pulls both faces inward before rounding, so a box from 0 to 1.02 takes only cell
		// 0.
		var from = (int)Math.Floor(v1 + Slack);
		var to = (int)Math.Ceiling(v2 - Slack);
		if (to > from) return (from, to);
		// When slack leaves no cell, the box is thin and sits on a plane, so it goes to the cell
		// holding its middle. For 0.99 to 1.01, from and to are both 1, mid is 1, and cell 1 gets
		// the part from -0.01 to 0.01.
		var mid = (int)Math.Floor((v1 + v2) / 2f);
		return (mid, mid + 1);
	}

	/// <summary>
	/// The whole box, moved into the frame of the cell at the offset.
	/// </summary>
	public static Cuboidf Whole(Cuboidf box, (int, int, int) offset) =>
		box.OffsetCopy(-offset.Item1, -offset.Item2, -offset.Item3);

	/// <summary>
	/// The part of the box that falls in the cell at the offset, in that
	/// cell's frame, or nothing when the box has no part there.
	/// </summary>
	public static Cuboidf[] PieceAt(Cuboidf box, (int, int, int) offset) =>
		box is not null && Cut(box).TryGetValue(offset, out var part) ? new[] { part } : Array.Empty<Cuboidf>();

	/// <summary>
	/// Reconcile the filler cells against the cells a target takes: lift
	/// away the ones it no longer takes, put a filler in each free one it
	/// does, and point every new filler at it. Never draws over a block
	/// that is already there, and never lifts one that is not ours.
	/// Returns the cells the owner holds this way, written in the owner's
	/// own frame, so it can let go of them again when it goes.
	/// </summary>
	public static List<(int, int, int)> Sync(IWorldAccessor world, BlockPos owner,
		IEnumerable<(int, int, int)> wanted, IEnumerable<(int, int, int)> held,
		IPlayer byPlayer = null) {
		// The owner's own cell is dropped even when it is wanted.
		var want = new HashSet<(int, int, int)>(wanted
			.Where(o => o != (0, 0, 0)));
		var nowHeld = new List<(int, int, int)>();
		// A held cell survives only if it is still wanted and still holds a filler of ours.
		// Anything else is released, which leaves blocks that are not ours standing. A null held
		// list counts as empty.
		foreach (var o in held ?? Array.Empty<(int, int, int)>()) {
			if (want.Contains(o) && IsOurs(world, owner, o)) nowHeld.Add(o);
			else Release(world, owner, o);
		}
		var filler = world.GetBlock(new AssetLocation(FillerCode));
		// Without the filler block only the kept cells come back, and the released ones are
		// already gone.
		if (filler is null) return nowHeld;
		foreach (var o in want) {
			if (nowHeld.Contains(o)) continue;
			var pos = owner.AddCopy(o.Item1, o.Item2, o.Item3);
			var ba = world.BlockAccessor;
			// Any solid or fluid block keeps the cell unfilled, and that cell stays out of the
			// returned list.
			if (ba.GetBlock(pos, BlockLayersAccess.Solid).Id != 0 || ba.GetBlock(pos, BlockLayersAccess.Fluid).Id != 0)
				continue;
			// A cell the player may not build in is left as it was.
			if (!MayFill(world, byPlayer, pos)) continue;
			ba.SetBlock(filler.Id, pos);
			// New fillers placed here get the owner but no box and a false solid flag.
			if (ba.GetBlockEntity(pos) is BEAutoBoxesFiller f) f.SetOwner(owner, null, false);
			nowHeld.Add(o);
		}
		// Holds the kept cells plus the newly filled ones, which the caller must store to release
		// them later.
		return nowHeld;
	}

	/// <summary>
	/// Whether the owner still stands: its block entity is an owner, or else
	/// the installed check says so, or else, with no check installed, any
	/// block entity stands there.
	/// </summary>
	internal static bool Valid(IBlockAccessor ba, BlockPos owner) =>
		ba.GetBlockEntity(owner) is IAutoBoxesOwner ||
		(OwnerStillValid is { } stillValid ? stillValid(ba, owner) : ba.GetBlockEntity(owner) is not null);

	/// <summary>
	/// Reconcile the fillers for a carried box: every filler of ours within
	/// reach that the box no longer takes is lifted, every one it still takes
	/// is handed the box again, and a new filler goes into each free cell it
	/// takes.
	/// </summary>
	public static void SyncCarried(IWorldAccessor world, BlockPos owner, Cuboidf box,
			bool solid = false, int reach = 7, IPlayer byPlayer = null) {
		// The cells Cut is keyed by, origin left out: the zero cell is the
		// owner's own block, so it never belongs in `want`.
		var want = new HashSet<(int, int, int)>(Cut(box).Keys
			.Where(o => o != (0, 0, 0)));
		var ba = world.BlockAccessor;
		// With the default reach of 7 this visits a cube 15 cells wide, 3375 positions. Fillers of
		// ours outside it are not looked at, while wanted cells are filled however far out they
		// lie.
		for (var x = -reach; x <= reach; x++)
		for (var y = -reach; y <= reach; y++)
		for (var z = -reach; z <= reach; z++) {
			if (want.Contains((x, y, z)) || (x == 0 && y == 0 && z == 0)) continue;
			Release(world, owner, (x, y, z));
		}
		var filler = world.GetBlock(new AssetLocation(FillerCode));
		if (filler is null) return;
		foreach (var o in want) {
			var pos = owner.AddCopy(o.Item1, o.Item2, o.Item3);
			// A filler of ours already in a wanted cell is updated in place rather than replaced.
			if (ba.GetBlockEntity(pos) is BEAutoBoxesFiller f && Equals(f.Owner, owner)) {
				f.SetOwner(owner, box, solid);
				continue;
			}
			if (ba.GetBlock(pos).Id != 0 || ba.GetBlock(pos, BlockLayersAccess.Fluid).Id != 0)
				continue;
			if (!MayFill(world, byPlayer, pos)) continue;
			ba.SetBlock(filler.Id, pos);
			if (ba.GetBlockEntity(pos) is BEAutoBoxesFiller g) g.SetOwner(owner, box, solid);
		}
	}

	/// <summary>
	/// Whether a filler may be put here at all: always without a player,
	/// otherwise only where the player's claims allow building.
	/// </summary>
	static bool MayFill(IWorldAccessor world, IPlayer byPlayer, BlockPos pos) =>
		byPlayer is null || world.Claims.TestAccess(byPlayer, pos, EnumBlockAccessFlags.BuildOrBreak) ==
		EnumWorldAccessResponse.Granted;

	/// <summary>Lifts every filler cell.</summary>
	public static void ReleaseAll(IWorldAccessor world, BlockPos owner, IEnumerable<(int, int, int)> held) {
		// A null list lifts nothing, and each cell still goes through Release's ownership check.
		foreach (var o in held ?? Array.Empty<(int, int, int)>()) Release(world, owner, o);
	}

	static bool IsOurs(IWorldAccessor world, BlockPos owner, (int, int, int) o) =>
		world.BlockAccessor.GetBlockEntity(owner.AddCopy(o.Item1, o.Item2, o.Item3)) is
		BEAutoBoxesFiller f && Equals(f.Owner, owner);

	/// <summary>Lifts one filler cell, but only if it is ours to lift.</summary>
	static void Release(IWorldAccessor world, BlockPos owner, (int, int, int) o) {
		// Only our own filler is set to air, id 0.
		if (IsOurs(world, owner, o))
			world.BlockAccessor.SetBlock(0, owner.AddCopy(o.Item1, o.Item2, o.Item3));
	}

	/// <summary>
	/// The held cells going on the target, as the serialized form.
	/// </summary>
	public static string Write(IEnumerable<(int, int, int)> held) =>
		string.Join(";", (held ?? Array.Empty<(int, int, int)>()).Select(o => $"{o.Item1},{o.Item2},{o.Item3}"));

	/// <summary>
	/// The held cells back off the target. A malformed entry is skipped,
	/// never thrown.
	/// </summary>
	public static List<(int, int, int)> Read(string text) {
		var held = new List<(int, int, int)>();
		// Entries are x,y,z triples joined by ';', as Write makes them, so (1,0,0) and (0,1,-1)
		// become "1,0,0;0,1,-1". An empty or null text splits into one empty entry, which fails
		// the three-part test, so an empty list comes back.
		foreach (var part in (text ?? "").Split(';')) {
			var bits = part.Split(',');
			// Duplicate entries are kept as read.
			if (bits.Length == 3 && int.TryParse(bits[0], out var x) && int.TryParse(bits[1], out var y) &&
				int.TryParse(bits[2], out var z)) held.Add((x, y, z));
		}
		return held;
	}
}
