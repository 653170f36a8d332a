/*
 * Checks how the handbook lists taxidermy specimens: recipes that take or make a hide or head show
 * up as the matching specimen variants, and a coat with no variant of its own falls back to coat
 * 0. BuildingPrefix and BuildingFinalizer bracket a page build. Between them the client sees
 * expanded copies of its barrel and grid recipe lists. Each finalizer must get the state its own
 * prefix returned, so nested builds unwind in order. The expansion is cached and is rebuilt once
 * the live recipe lists change.
 */
using System;
using System.Linq;
using Taxidermy.Handbook;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Vintagestory.Host;
using Xunit;

namespace Taxidermy.Tests;

public class HandbookVariantsTests
{
    /// <summary>
    /// Renders the stack's page and returns the stacks listed right after the component whose
    /// DisplayText equals the title, stopping at the first component that is not an item stack. If
    /// the title never appears, SkipWhile consumes everything and the result is empty.
    /// </summary>
    static ItemStack[] Section(GameHost host, ItemStack page, string title) =>
        new GuiHandbookItemStackPage(host.Client, page).GetPageText(host.Client, Array.Empty<ItemStack>(), null)
            .SkipWhile(c => c.DisplayText != title).Skip(1).TakeWhile(c => c is ItemstackTextComponent)
            .Select(c => ((ItemstackTextComponent)c).Itemstack).ToArray();

    /// <summary>
    /// Reduces a stack to item path, definition, coat index and pelt, such as "head wolf 0 grey",
    /// so that expectations compare as plain strings.
    /// </summary>
    static string Describe(ItemStack stack) =>
        $"{stack.Collectible.Code.Path} {stack.Attributes.GetString("definition")} {stack.Attributes.GetInt("textureIndex")} {stack.Attributes.GetString("pelt")}";

    [Fact]
    public void AHidePageShowsEachRecipeAsItsOwnSpecimens()
    {
        using var host = Hosts.Start();
        var world = host.Client.World;
        var wolf = Hosts.Specimen(world, "taxidermy:hide", "wolf");
        // The wolf hide is made only from the grey coat-0 head.
        Assert.Equal(new[] { "head wolf 0 grey" }, Section(host, wolf, "handbook-createdby").Select(Describe));
        // Both wolf mounts take this hide: the white coat has no hide of its own and falls back to coat 0.
        Assert.Equal(new[] { "mount wolf 0 grey", "mount wolf 1 white" }, Section(host, wolf, "handbook-ingredientfor").Select(Describe));
        // The bear has a single coat, so each section holds one bear stack.
        var bear = Hosts.Specimen(world, "taxidermy:hide", "bear");
        Assert.Equal(new[] { "head bear 0 brown" }, Section(host, bear, "handbook-createdby").Select(Describe));
        Assert.Equal(new[] { "mount bear 0 brown" }, Section(host, bear, "handbook-ingredientfor").Select(Describe));
    }

    [Fact]
    public void AnUnlistedCoatFallsBackToCoatZero()
    {
        using var host = Hosts.Start();
        var world = host.Client.World;
        var head = world.GetItem(new AssetLocation("taxidermy:head"));
        var coat2 = Hosts.Specimen(world, "taxidermy:hide", "wolf", 2).Attributes;
        // The hide item has a coat-2 wolf variant, so VariantOf keeps index 2 for it, while the
        // head has none and drops to coat 0.
        Assert.Equal(2, HandbookVariants.VariantOf(host.Client, world.GetItem(new AssetLocation("taxidermy:hide")), coat2).Attributes.GetInt("textureIndex"));
        Assert.Equal(0, HandbookVariants.VariantOf(host.Client, head, coat2).Attributes.GetInt("textureIndex"));
        // Once the entity code no longer matches any listed head, VariantOf returns null instead
        // of a fallback.
        coat2.SetString("entityCode", "fox");
        Assert.Null(HandbookVariants.VariantOf(host.Client, head, coat2));
        // A bare head with no attributes resolves to the page code of the listed coat-0 wolf head.
        Assert.Equal(GuiHandbookItemStackPage.PageCodeForStack(Hosts.Specimen(world, "taxidermy:head", "wolf")),
            HandbookVariants.PageCodeFor(host.Client, new ItemStack(head)));
        // A plain head listed on the coat-2 hide's page shows as that page's head, keeping its own size.
        HandbookVariants.BuildingPrefix(new DummySlot(Hosts.Specimen(world, "taxidermy:hide", "wolf", 2)), out var state);
        // Stack size 3 shows that ListEntryPrefix replaces the entry through ref but carries its
        // size over.
        var entry = new ItemStack(head, 3);
        HandbookVariants.ListEntryPrefix(host.Client, ref entry);
        // The finalizer takes the state that BuildingPrefix produced and closes that build before
        // the next pages are rendered.
        HandbookVariants.BuildingFinalizer(null, state);
        Assert.Equal(("head wolf 0 grey", 3), (Describe(entry), entry.StackSize));
        // Turning a coat-1 wolf head back gives the coat-0 hide, because no coat-1 wolf hide is
        // listed.
        Assert.Equal(new[] { "hide wolf 0 grey" }, Section(host, Hosts.Specimen(world, "taxidermy:head", "wolf", 1), "handbook-turnsinto").Select(Describe));
        Assert.Equal(new[] { "hide bear 0 brown" }, Section(host, Hosts.Specimen(world, "taxidermy:head", "bear"), "handbook-turnsinto").Select(Describe));
    }

    [Fact]
    public void OnlyATaxidermyPageBuildSeesTheExpandedListsAndANestedBuildRestoresIt()
    {
        using var host = Hosts.Start();
        // Captured before any build so that later checks can tell the plain list from the expanded
        // one by reference.
        var plain = host.Client.World.BarrelRecipes;
        HandbookVariants.BuildingPrefix(new DummySlot(Hosts.Specimen(host.Client.World, "taxidermy:hide", "wolf")), out var outer);
        var expanded = host.Client.GetBarrelRecipes();
        Assert.NotSame(plain, expanded);
        // Through the IWorldAccessor view, the grid list holds three specimen outputs: the grey
        // and white wolf mounts and the bear mount.
        Assert.Equal(3, ((IWorldAccessor)host.Client.World).GridRecipes.Count(r => Taxidermy.Specimen.Of(r.Output.ResolvedItemStack) != null));
        // A granite page is not a taxidermy page, so this nested build sees the plain list again.
        HandbookVariants.BuildingPrefix(new DummySlot(new ItemStack(host.Client.World.GetBlock(new AssetLocation("game:rock-granite")))), out var inner);
        Assert.Same(plain, host.Client.GetBarrelRecipes());
        // Finalizing the inner build brings back the outer expansion, so finalizers must run in
        // reverse order, each with its own state.
        HandbookVariants.BuildingFinalizer(null, inner);
        Assert.Same(expanded, host.Client.GetBarrelRecipes());
        HandbookVariants.BuildingFinalizer(null, outer);
        Assert.Same(plain, host.Client.GetBarrelRecipes());
        // After the outer finalizer, the interface view and the world's own grid list are the same
        // object again.
        Assert.Same(host.Client.World.GridRecipes, ((IWorldAccessor)host.Client.World).GridRecipes);
    }

    [Fact]
    public void TheExpansionIsRebuiltWhenTheRecipeListChanges()
    {
        using var host = Hosts.Start();
        // A granite-to-granite barrel recipe, resolved so it can be appended to the live list.
        var rock = new BarrelRecipe { Code = "rock", Ingredients = new[] { new BarrelRecipeIngredient { Type = EnumItemClass.Block, Code = new AssetLocation("game:rock-granite") } },
            Output = new BarrelOutputStack { Type = EnumItemClass.Block, Code = new AssetLocation("game:rock-granite") } };
        Assert.True(rock.Resolve(host.Client.World));
        // A one-slot grid recipe from hide to hide with no attributes, which the expansion has to
        // copy for each listed hide.
        var hides = new GridRecipe { IngredientPattern = "S", Ingredients = new() { ["S"] = new GridRecipeIngredient { Type = EnumItemClass.Item, Code = new AssetLocation("taxidermy:hide") } },
            Output = new CraftingRecipeIngredient { Type = EnumItemClass.Item, Code = new AssetLocation("taxidermy:hide") } };
        Assert.True(hides.ResolveIngredients(host.Client.World));
        var grid = host.Client.World.GridRecipes;
        HandbookVariants.BuildingPrefix(new DummySlot(Hosts.Specimen(host.Client.World, "taxidermy:hide", "wolf")), out var state);
        var before = host.Client.GetBarrelRecipes();
        // With no change to the lists, a repeated call returns the cached expansion.
        Assert.Same(before, host.Client.GetBarrelRecipes());
        // Adding to both live lists must make the next call rebuild.
        host.Client.World.BarrelRecipes.Add(rock);
        grid.Add(hides);
        var after = host.Client.GetBarrelRecipes();
        // Each listed hide gets its own copy of the hide-from-hide recipe, beside the three mounts.
        Assert.Equal(new[] { "hide wolf 0 grey", "hide wolf 2 grey", "hide bear 0 brown" },
            ((IWorldAccessor)host.Client.World).GridRecipes.Skip(3).Select(r => Describe(r.ResolvedIngredients[0].ResolvedItemStack)));
        HandbookVariants.BuildingFinalizer(null, state);
        // The rebuilt barrel list has exactly one more recipe, and the granite recipe appears
        // once.
        Assert.Equal(before.Count + 1, after.Count);
        Assert.Single(after, r => r == rock);
    }
}
