/*
 * Merges the handbook's item stack pages into group pages once the vanilla page list is built, and
 * records where each member went. Postfix guards Group, which first adds pages for extra stacks
 * that rules name, then buckets every item stack page by its rule's shared model (or its
 * collectible) and key. Each bucket becomes one HandbookGroupPage, which takes the list slot of
 * the bucket's first page. The member pages it replaces are disposed. The member codes go into a
 * per-client alias index that Redirect reads later, when a page is opened.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace Taxidermy.Handbook;

/// <summary>Postfix of the handbook's page list build. Item stack pages that share a grouping rule and key are
/// merged into one <c>HandbookGroupPage</c>, placed where the first member stood. The member page codes are kept
/// as aliases, so opening a member leads to its group.</summary>
public static class HandbookGroupsCreatePatch
{
    private sealed class GroupIndex
    {
        // alias page code -> (group page, member)
        public Dictionary<string, (HandbookGroupPage Page, ItemStack Stack)> Aliases = new();
    }

    /// <summary>
    /// Keyed weakly by the client API, so each client keeps one index, and an index does not
    /// outlive its API instance.
    /// </summary>
    private static readonly ConditionalWeakTable<ICoreClientAPI, GroupIndex> indexes = new();

    public static void Postfix(ICoreClientAPI ___capi, ref List<GuiHandbookPage> __result)
    {
        // A failure below still leaves a valid (ungrouped) page list.
        try { Group(___capi, ref __result); }
        catch (System.Exception e) { ___capi?.Logger?.Warning("[HandbookGroups] Handbook pages not grouped: {0}", e.Message); }
    }

    private static void Group(ICoreClientAPI capi, ref List<GuiHandbookPage> pages)
    {
        if (pages == null) return;
        // Seeded with every existing code, so an extra stack never adds a second page under a code
        // already in use.
        var pageCodes = new HashSet<string>(pages.Select(p => p.PageCode));
        var seen = new HashSet<CollectibleObject>();
        var extras = new List<GuiHandbookPage>();
        // Extra member stacks named by a rule get pages of their own, so they can join their group.
        foreach (var sp in pages.OfType<GuiHandbookItemStackPage>())
        {
            // Each collectible's rule is consulted once, so a collectible shown on many variant
            // pages adds its extra stacks only once.
            if (sp.Stack?.Collectible == null || !seen.Add(sp.Stack.Collectible)) continue;
            var r = HandbookGroups.RuleFor(sp.Stack);
            if (r?.ExtraStacks == null) continue;
            foreach (var stack in r.ExtraStacks)
            {
                if (stack?.Collectible == null) continue;
                GuiHandbookItemStackPage p;
                try { p = new GuiHandbookItemStackPage(capi, stack); } catch { continue; }
                if (pageCodes.Add(p.PageCode)) extras.Add(p);
                else p.Dispose(); // a page with this code already exists
            }
        }
        // Appended before bucketing, so the extra pages are grouped in the same pass as the
        // vanilla ones.
        pages.AddRange(extras);
        var buckets = new Dictionary<(object shared, string key), (HandbookGroups.Rule rule, List<GuiHandbookItemStackPage> pages)>();
        foreach (var page in pages.OfType<GuiHandbookItemStackPage>())
        {
            HandbookGroups.Rule r;
            // A page whose rule lookup throws stays an ordinary, ungrouped page.
            try { r = HandbookGroups.RuleFor(page.Stack); } catch { continue; }
            if (r == null) continue;
            // Without a shared model a rule groups by the collectible.
            var bucket = r.Shared ?? page.Stack.Collectible;
            // Pages with the same key fall into one bucket only if they also share the bucket
            // object. Two variants of one collectible with an equal key merge into one group,
            // while an equal key under two different shared models gives two groups.
            var bucketKey = (bucket, HandbookGroups.KeyOf(page.Stack, r));
            if (!buckets.TryGetValue(bucketKey, out var entry))
                buckets[bucketKey] = entry = (r, new List<GuiHandbookItemStackPage>());
            entry.pages.Add(page);
        }
        if (buckets.Count == 0) return;
        var index = new GroupIndex();
        var pageByItem = new Dictionary<GuiHandbookItemStackPage, HandbookGroupPage>();
        foreach (var ((shared, key), (rule, bucketPages)) in buckets)
        {
            var stacks = bucketPages.Select(p => p.Stack).ToList();
            HandbookGroupPage page;
            // Even a one-member bucket becomes a group page. If the constructor throws, none of
            // the bucket's pages enter pageByItem, so all of them stay in the list unchanged.
            try { page = new HandbookGroupPage(capi, stacks, key, HandbookGroups.TitleOf(stacks[0], rule)); }
            catch (System.Exception e) { capi?.Logger?.Warning("[HandbookGroups] {0}: pages left ungrouped: {1}", stacks[0]?.Collectible?.Code, e.Message); continue; }
            foreach (var m in bucketPages)
            {
                pageByItem[m] = page;
                index.Aliases[m.PageCode] = (page, m.Stack);
            }
        }
        var newList = new List<GuiHandbookPage>();
        var inserted = new HashSet<HandbookGroupPage>();
        foreach (var p in pages)
        {
            if (p is GuiHandbookItemStackPage isp && pageByItem.TryGetValue(isp, out var g))
            {
                // If a group's members are all extras, its first slot is among the appended pages,
                // so the group lands at the end of the list.
                if (inserted.Add(g)) newList.Add(g); // first member's slot; group sits in the vanilla sort order
                p.Dispose();                          // replaced by the group
            }
            else newList.Add(p);
        }
        // ConditionalWeakTable.Add throws when the key is already present, so the index from an
        // earlier build is removed first.
        indexes.Remove(capi);
        indexes.Add(capi, index);
        // Assigning through ref replaces the list that the patched method returns.
        pages = newList;
    }

    /// <summary>Maps a member's page code to its group page and selects that member there; returns whether the
    /// code was an alias.</summary>
    public static bool Redirect(ICoreClientAPI api, ref string pageCode)
    {
        // If no index exists for this API, or the code is not an alias, pageCode is left untouched
        // and false is returned.
        if (api != null && pageCode != null && indexes.TryGetValue(api, out var index)
            && index.Aliases.TryGetValue(pageCode, out var hit))
        {
            // The member is selected before the code is rewritten, so the group page already shows
            // that member when the caller opens it.
            hit.Page.Select(hit.Stack);
            pageCode = hit.Page.PageCode;
            return true;
        }
        return false;
    }
}

/// <summary>Adds the group sections to a collectible's handbook text.</summary>
public static class HandbookSectionsPatch
{
    public static void Prefix(CollectibleBehaviorHandbookTextAndExtraInfo __instance, ICoreClientAPI capi, ItemStack stack)
    {
        // The prefix returns nothing, so the original text build always runs, even when adding the
        // sections fails.
        try { HandbookGroups.AddSections(capi, __instance, stack); }
        catch { }
    }
}
