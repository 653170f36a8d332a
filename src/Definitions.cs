/*
 * Describes, as JSON-loaded settings, how each mountable creature is recognised and displayed, and
 * what skinning its head yields. AnimalDefinition matches entity codes by wildcard and resolves
 * per-type chance and size with the same first-match lookup. It also picks a pose by code. The
 * resolved size then feeds HeadSkinningDrop.Make, and WithHide completes each drop list with a raw
 * hide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace Taxidermy;

public sealed class AnimalDefinition
{
    public string Code { get; set; }

    public string[] EntityCodes { get; set; } = Array.Empty<string>();

    public string Pelt { get; set; }

    public string PeltShape { get; set; }

    public string FurTexture { get; set; }

    public float? Chance { get; set; }

    /// <summary>Per-entity-code overrides of Chance, matched like HideSizeByType.</summary>
    public Dictionary<string, float> ChanceByType { get; set; }

    /// <summary>
    /// Picks the chance for entityCode, falling back to <see cref="Chance"/>.
    /// Keys match the same way as HideSizeByType.
    /// </summary>
    public float? ChanceFor(string entityCode)
    {
        // Patterns containing a colon are tested against the full domain:path form, others against
        // the path only. For entityCode "wolf-male", both "wolf-*" and "game:wolf-*" match,
        // because the location takes the default domain. The first match in dictionary order wins.
        if (ChanceByType != null && entityCode != null)
        {
            var entity = new AssetLocation(entityCode);
            foreach (var (pattern, chance) in ChanceByType)
                if (WildcardUtil.Match(pattern, pattern.Contains(':') ? entity.ToString() : entity.Path))
                    return chance;
        }
        // Null when no override matches and Chance is unset.
        return Chance;
    }

    /// <summary>Animal category (e.g. mob or animal)</summary>
    public string Category { get; set; }

    /// <summary>
    /// The comparison ignores case, so "Mob" counts too, while a null Category is not a mob.
    /// </summary>
    [JsonIgnore]
    public bool IsMob => string.Equals(Category, "mob", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Code path of Group, or of the animal's own code when no group is set.
    /// </summary>
    public string GroupCode => new AssetLocation(!string.IsNullOrEmpty(Group) ? Group : Code ?? "").Path;

    public float Scale { get; set; } = 1f;

    public string[] HeadElements { get; set; } = { "head" };
    public bool KeepEyes { get; set; } = true;

    /// <summary>
    /// Skinning drops for this animal's head; see HeadSkinningDrop.
    /// </summary>
    public HeadSkinningDrop[] HeadSkinningDrops { get; set; }

    /// <summary>
    /// Default size name (small, medium, large, ...); see SizeFor.
    /// </summary>
    public string HideSize { get; set; } = "medium";

    /// <summary>
    /// Optional per-entity-code size overrides; keys are exact codes or * / ? wildcard
    /// patterns, first match wins.
    /// </summary>
    public Dictionary<string, string> HideSizeByType { get; set; }

    /// <summary>Picks the skin size for entityCode, falling back to <see cref="HideSize"/>.</summary>
    public string SizeFor(string entityCode)
    {
        // Uses the same key rule as ChanceFor. A null map or null entityCode goes straight to
        // HideSize.
        if (HideSizeByType != null && entityCode != null)
        {
            var entity = new AssetLocation(entityCode);
            foreach (var (pattern, size) in HideSizeByType)
                if (WildcardUtil.Match(pattern, pattern.Contains(':') ? entity.ToString() : entity.Path))
                    return size;
        }
        return HideSize;
    }

    public int Priority { get; set; }
    public string CreativeTab { get; set; }
    public string Group { get; set; }

    /// <summary>
    /// Disabled definitions never match. Patterns are tested against the raw entityCode with no
    /// domain handling, and an empty EntityCodes matches nothing.
    /// </summary>
    public bool Matches(string entityCode) =>
        Enabled && EntityCodes.Any(p => WildcardUtil.Match(p, entityCode));

    /// <summary>
    /// Defaults to one "standing" pose with no animation. PoseByCode relies on at least one entry
    /// being present, since it reads Poses[0].
    /// </summary>
    public PoseDefinition[] Poses { get; set; } = { new() };

    /// <summary>Resolves the pose for a pose code;
    /// unknown or unset falls back to the first pose.</summary>
    public PoseDefinition PoseByCode(string code) =>
        Poses.FirstOrDefault(p => p.Code == code) ?? Poses[0];

    public bool Enabled { get; set; } = true;
}

/// <summary>
/// Code "" = no drop.
/// </summary>
public sealed class HeadSkinningDrop
{
    public string Code { get; set; }
    public string Type { get; set; } = "item"; // item or block
    public float Quantity { get; set; } = 1f;
    public float Chance { get; set; } = 1f;

    /// <summary>
    /// Every WithHide call that needs a hide appends this same instance, so changing its fields
    /// affects all those results.
    /// </summary>
    private static readonly HeadSkinningDrop LegacyHide = new() { Code = "game:hide-raw-small" };

    /// <summary>
    /// Drops of which none is a "hide-" item get the raw hide appended.
    /// </summary>
    public static IEnumerable<HeadSkinningDrop> WithHide(HeadSkinningDrop[] drops)
    {
        // A null list becomes empty, so the result is then only the raw hide.
        drops ??= Array.Empty<HeadSkinningDrop>();
        return drops.Any(d => d.Code != null && new AssetLocation(d.Code).Path.StartsWith("hide-"))
            ? drops
            : drops.Append(LegacyHide);
    }

    /// <summary>Map of size name (e.g. "small") to the quantity used instead of Quantity.</summary>
    public Dictionary<string, float> QuantityBySize { get; set; }

    /// <param name="size">The mount's size name.</param>
    public ItemStack Make(IWorldAccessor world, string size)
    {
        if (string.IsNullOrEmpty(Code)) return null;
        // A Chance of 1 or more always drops. Below that, a roll in [0,1) must fall under Chance,
        // so 0.25 drops about a quarter of the time and 0 never drops.
        if (Chance < 1f && world.Rand.NextDouble() >= Chance) return null;
        var location = new AssetLocation(Code);
        // Any Type other than "block" is looked up as an item.
        var collectible = Type == "block"
            ? (CollectibleObject)world.GetBlock(location)
            : world.GetItem(location);
        // A size entry replaces Quantity rather than scaling it. With no map, or no entry for
        // size, Quantity applies.
        float baseQuantity = QuantityBySize != null && QuantityBySize.TryGetValue(size, out var bySize)
            ? bySize
            : Quantity;
        // Fractions round up at random in proportion to the fraction. So 1.5 gives 1 or 2 equally
        // often, and 0.3 gives 0, and thus no stack, seven times in ten.
        int quantity = GameMath.RoundRandom(world.Rand, baseQuantity);
        // A collectible that fails to resolve, or a zero quantity, yields null instead of a stack.
        return collectible == null || quantity <= 0 ? null : new ItemStack(collectible, quantity);
    }
}

public sealed class PoseDefinition
{
    /// <summary>
    /// Pose name matched by PoseByCode.
    /// </summary>
    public string Code { get; set; } = "standing";
    public string Animation { get; set; }
    public float Frame { get; set; }
}
