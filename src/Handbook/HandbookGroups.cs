/*
 * Reads the grouping rules that collectibles carry in their JSON attribute handbookGroup: "key" names
 * the attributes whose values make the group key, "title" an optional lang code, "shared" an optional
 * code that lets several collectibles merge equal keys, "extraStacks" item stacks that get pages of
 * their own, and "sections" extra handbook sections. A rule is read afresh at each lookup.
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace Taxidermy.Handbook;

public static class HandbookGroups
{
    public sealed class Rule
    {
        public string[] Key = Array.Empty<string>();
        public string Title;
        /// <summary>Null groups per collectible; collectibles naming the same code merge equal keys.</summary>
        public object Shared;
        public ItemStack[] ExtraStacks;
        public ExtraHandbookSection[] Sections;
    }

    /// <summary>The client API, which resolves the rules' extra stacks.</summary>
    internal static ICoreAPI Api;

    /// <summary>The rule of the stack's collectible, or null when it has none.</summary>
    public static Rule RuleFor(ItemStack stack)
    {
        var json = stack?.Collectible?.Attributes?["handbookGroup"];
        if (json == null || !json.Exists) return null;
        return new Rule
        {
            Key = json["key"].AsArray<string>() ?? throw new FormatException("handbookGroup needs a key list"),
            Title = json["title"].AsString(),
            Shared = json["shared"].AsString(),
            ExtraStacks = json["extraStacks"].AsArray<JsonItemStack>()?
                .Where(s => s.Resolve(Api.World, "handbookGroup of " + stack.Collectible.Code)).Select(s => s.ResolvedItemstack).ToArray(),
            Sections = json["sections"].AsArray<ExtraHandbookSection>()
        };
    }

    /// <summary>The values of the rule's key attributes, joined.</summary>
    public static string KeyOf(ItemStack stack, Rule rule) =>
        string.Join("|", rule.Key.Select(k => stack.Attributes?[k]?.GetValue()?.ToString() ?? ""));

    /// <summary>The rule's title, else the stack's name.</summary>
    public static string TitleOf(ItemStack stack, Rule rule) => rule.Title != null ? Lang.Get(rule.Title) : stack.GetName();

    /// <summary>Adds the rule's sections to the behavior's extra handbook sections, each once.</summary>
    public static void AddSections(ICoreClientAPI capi, CollectibleBehaviorHandbookTextAndExtraInfo behavior, ItemStack stack)
    {
        var sections = RuleFor(stack)?.Sections;
        if (sections == null) return;
        var have = behavior.ExtraHandBookSections ?? Array.Empty<ExtraHandbookSection>();
        behavior.ExtraHandBookSections = have
            .Concat(sections.Where(s => !have.Any(h => h.Title == s.Title && h.Text == s.Text))).ToArray();
    }
}
