/*
 * Harmony patches note which head, hide or mount page is being built, and only while one is set
 * they swap the barrel and grid recipe lists for cached expanded lists. In those lists each
 * matching recipe is cloned once per specimen stack taken from the creative inventory. StacksOf
 * and VariantOf build shared lookups, guarded by gate, that map an item plus its specimen data to
 * the exact listed stack, and the recipe copies use them to swap ingredients and outputs. Apply
 * must run before pages are built, and Remove undoes every patch and empties every cache.
 */
using Vintagestory.GameContent;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace Taxidermy.Handbook
{
    /// <summary>Shows each taxidermy recipe in the handbook once per listed specimen - every head, hide and mount - instead of once with
    /// the default variant.</summary>
    /// <remarks>
    /// The handbook asks the API for recipes while it builds a page, so the stack of the page being built is remembered and the recipe
    /// lists are answered with per-specimen copies only during that build.
    ///
    /// The page being built is thread-static: the handbook builds pages on several tasks at once, and each build must see only its own
    /// page.</remarks>
    internal static class HandbookVariants
    {
        /// <summary>
        /// Guards stacksOf, byKey, barrel and grid, but only for single reads and writes. The lists
        /// themselves are built outside the lock.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Per-collectible cache of listed specimen stacks, filled on the first StacksOf call for
        /// that collectible and kept until Remove.
        /// </summary>
        private static readonly Dictionary<CollectibleObject, List<ItemStack>> stacksOf = new Dictionary<CollectibleObject, List<ItemStack>>();
        /// <summary>
        /// Writes the ingredient's resolvedItemStack field directly, so Show can set the stack an
        /// ingredient displays and matches.
        /// </summary>
        private static readonly AccessTools.FieldRef<CraftingRecipeIngredient, ItemStack> ownStack = AccessTools.FieldRefAccess<CraftingRecipeIngredient, ItemStack>("resolvedItemStack");
        /// <summary>
        /// Null whenever the page being built on this thread is not a head, hide or mount, and then
        /// every postfix leaves its list unchanged.
        /// </summary>
        [ThreadStatic] private static ItemStack page;
        private static Harmony harmony;
        /// <summary>
        /// Null until the first VariantOf call builds it from every head, hide and mount item.
        /// </summary>
        private static Dictionary<string, ItemStack> byKey;
        /// <summary>
        /// The source list, its count when expanded, and the expanded list. A different list
        /// object, or the same list with a new count, is expanded again.
        /// </summary>
        private static (List<BarrelRecipe> From, int Count, List<BarrelRecipe> Expanded) barrel;
        private static (List<GridRecipe> From, int Count, List<GridRecipe> Expanded) grid;

        public static void Apply(ICoreClientAPI capi)
        {
            // A second Apply does nothing while the patches stand.
            if (harmony != null) return;
            harmony = new Harmony("taxidermy.handbookvariants");

            // Without a patch the handbook shows the recipes as they are written - each one once. The page still builds then, so a patch that
            // fails leaves the plural pages plainer, not broken.
            Patch(capi, () =>
            {
                // The prefix and finalizer bracket GetHandbookInfo. A finalizer runs even when the
                // method throws, so page is always restored.
                var getter = AccessTools.Method(typeof(CollectibleBehaviorHandbookTextAndExtraInfo), "GetHandbookInfo");
                harmony.Patch(getter,
                    prefix: new HarmonyMethod(typeof(HandbookVariants), nameof(BuildingPrefix)),
                    finalizer: new HarmonyMethod(typeof(HandbookVariants), nameof(BuildingFinalizer)));
            }, "page building");
            Patch(capi, () =>
            {
                var recipes = AccessTools.Method(typeof(ApiAdditions), nameof(ApiAdditions.GetBarrelRecipes));
                harmony.Patch(recipes, postfix: new HarmonyMethod(typeof(HandbookVariants), nameof(BarrelPostfix)));
            }, "barrel recipes");
            Patch(capi, () =>
            {
                // Throwing here sends a missing getter to Patch, which logs a warning instead of
                // handing Harmony a null method.
                var gridGetter = GridRecipesGetter(capi.World.GetType())
                    ?? throw new MissingMethodException("GridRecipes getter");
                harmony.Patch(gridGetter, postfix: new HarmonyMethod(typeof(HandbookVariants), nameof(GridPostfix)));
            }, "grid recipes");
            Patch(capi, () =>
            {
                // The prefix takes the entry by ref, so it can replace the stack before
                // addToListUniquely adds it.
                var list = AccessTools.Method(typeof(CollectibleBehaviorHandbookTextAndExtraInfo), "addToListUniquely")
                    ?? throw new MissingMethodException("addToListUniquely");
                harmony.Patch(list, new HarmonyMethod(typeof(HandbookVariants), nameof(ListEntryPrefix)));
            }, "Ingredient for list");
        }

        // The recipe list is served by the world type's own implementation, so the getter to patch is looked up through the interface map
        // rather than on the interface itself.
        private static MethodInfo GridRecipesGetter(Type world)
        {
            var map = world.GetInterfaceMap(typeof(IWorldAccessor));
            // InterfaceMethods and TargetMethods share indexes: if get_GridRecipes sits at index 7
            // of the first, TargetMethods[7] is the world type's implementation.
            var i = Array.FindIndex(map.InterfaceMethods, m => m.Name == "get_" + nameof(IWorldAccessor.GridRecipes));
            return i < 0 ? null : map.TargetMethods[i];
        }

        private static void Patch(ICoreClientAPI capi, Action patch, string what)
        {
            // Each patch catches its own failure, so a later patch is still tried.
            try { patch(); }
            catch (Exception e) { capi.Logger.Warning("[Taxidermy] Handbook {0} not patched - pages show the plain recipes: {1}", what, e.Message); }
        }

        public static void Remove()
        {
            // Removes only the patches made under this id.
            harmony?.UnpatchAll("taxidermy.handbookvariants");
            harmony = null;
            // Clears every cache, so a later Apply rebuilds its lookups from empty.
            lock (gate) { stacksOf.Clear(); byKey = null; barrel = default; grid = default; }
        }

        /// <summary>Every specimen stack of this collectible the creative inventory lists.</summary>
        public static List<ItemStack> StacksOf(CollectibleObject item)
        {
            // Returns the cached list object itself, so every caller shares one list.
            lock (gate) { if (stacksOf.TryGetValue(item, out var cached)) return cached; }
            // Stacks are deduplicated by handbook page code, and the first stack for a code is
            // kept. Stacks without specimen data are skipped.
            var seen = new HashSet<string>();
            var all = new List<ItemStack>();
            // Missing tab or stack arrays count as empty.
            foreach (var tab in item.CreativeInventoryStacks ?? System.Array.Empty<CreativeTabAndStackList>())
                foreach (var json in tab.Stacks ?? System.Array.Empty<JsonItemStack>())
                    if (json?.ResolvedItemstack is ItemStack stack && Specimen.Of(stack) != null && seen.Add(GuiHandbookItemStackPage.PageCodeForStack(stack))) all.Add(stack);
            // If two threads build the same entry at once, the later write replaces the earlier
            // one.
            lock (gate) { stacksOf[item] = all; }
            return all;
        }

        /// <summary>The lookup key of a variant: item, definition, creature and coat.</summary>
        private static string KeyOf(CollectibleObject item, ITreeAttribute data, int coat) =>
            item.Code + "|" + data.GetString("definition") + "|" + data.GetString("entityCode") + "|" + coat;

        public static ItemStack VariantOf(ICoreAPI api, CollectibleObject item, ITreeAttribute data)
        {
            // A null item or null data gives null.
            if (item == null || data == null) return null;
            Dictionary<string, ItemStack> index;
            // The index is read under the lock but built outside it. Concurrent callers may each
            // build one, and the last one stored is kept.
            lock (gate) { index = byKey; }
            if (index == null)
            {
                index = new Dictionary<string, ItemStack>();
                // TryAdd keeps the first stack found for each key.
                foreach (var i in api.World.Items.Where(i => i is ItemHead or ItemTaxidermyHide or ItemMount))
                    foreach (var stack in StacksOf(i)) index.TryAdd(KeyOf(i, Specimen.Of(stack), Specimen.Of(stack).GetInt("textureIndex")), stack);
                lock (gate) { byKey = index; }
            }
            // The exact coat is tried first, then coat 0. For example, a creature with
            // textureIndex 3 whose coat 3 is not listed gets its coat 0 stack, or null if neither
            // is listed.
            return index.TryGetValue(KeyOf(item, data, data.GetInt("textureIndex")), out var exact) ? exact
                : index.TryGetValue(KeyOf(item, data, 0), out var fallback) ? fallback : null;
        }

        /// <summary>The handbook page code of the specimen variant this stack stands for, or null.</summary>
        public static string PageCodeFor(ICoreAPI api, ItemStack stack)
        {
            if (stack?.Collectible == null || api == null) return null;
            // Any failure while looking up the variant gives null instead of an exception.
            try
            {
                var data = Specimen.Of(stack);
                // A stack without specimen data maps to the first listed specimen of its
                // collectible, or to null if none is listed.
                var item = data != null ? VariantOf(api, stack.Collectible, data) : StacksOf(stack.Collectible).FirstOrDefault();
                return item == null ? null : GuiHandbookItemStackPage.PageCodeForStack(item);
            } catch (Exception) { return null; }
        }

        /// <summary>Remembers which stack the page being built belongs to. Only taxidermy pages look at it.</summary>
        public static void BuildingPrefix(ItemSlot inSlot, out ItemStack __state)
        {
            var stack = inSlot?.Itemstack;
            var item = stack?.Collectible;
            // Saving the previous page lets a page built inside another build on the same thread
            // restore the outer page afterwards.
            __state = page;
            // Any other page clears page, so recipe lists stay plain even while it is built inside
            // a taxidermy build.
            page = item is ItemHead or ItemTaxidermyHide or ItemMount ? stack : null;
        }

        public static Exception BuildingFinalizer(Exception __exception, ItemStack __state)
        {
            // Returning __exception unchanged keeps any failure of the page build as it was.
            page = __state;
            return __exception;
        }

        public static void BarrelPostfix(ICoreAPI api, ref List<BarrelRecipe> __result)
        {
            // Outside a taxidermy page build the API's list is returned untouched.
            if (page == null || __result == null) return;
            // If expansion fails, the original list stays.
            try { __result = BarrelFor(api, __result); } catch (System.Exception) { }
        }

        public static void GridPostfix(object __instance, ref List<GridRecipe> __result)
        {
            // __instance is the world whose getter ran, and its Api is passed on to GridFor.
            if (page == null || __result == null || __instance is not IWorldAccessor world) return;
            try { __result = GridFor(world.Api, __result); } catch (System.Exception) { }
        }

        /// <summary>A plain head, hide or mount listed on a specimen page is shown as the variant of that page.</summary>
        public static void ListEntryPrefix(ICoreClientAPI capi, ref ItemStack entry)
        {
            // Only plain heads, hides and mounts are replaced. An entry that already carries
            // specimen data is left alone.
            if (page == null || entry?.Collectible is not (ItemHead or ItemTaxidermyHide or ItemMount) || Specimen.Of(entry) != null) return;
            try
            {
                var data = Specimen.Of(page);
                // The entry keeps its own stack size, and only the variant changes.
                if (data != null && VariantOf(capi, entry.Collectible, data) is ItemStack variant) entry = Sized(variant, entry.StackSize);
            } catch (System.Exception) { }
        }

        /// <summary>Points each plain hide a specimen turns into at the variant of that specimen - the variant of the page when it is the same creature.</summary>
        public static TransitionableProperties[] ExactTransitions(ICoreAPI api, ItemStack stack, TransitionableProperties[] props)
        {
            if (page == null || props == null) return props;
            try
            {
                var specimen = Specimen.Of(stack);
                if (specimen == null) return props;
                var shown = Specimen.Of(page);
                // When the stack is the same definition and creature as the page, the page's data
                // is used, so the resulting hide shows the page's coat.
                if (shown != null && shown.GetString("definition") == specimen.GetString("definition") && shown.GetString("entityCode") == specimen.GetString("entityCode")) specimen = shown;
                TransitionableProperties[] result = null;
                for (int i = 0; i < props.Length; i++)
                {
                    // Only entries whose result is a plain hide, without specimen data, are
                    // redirected.
                    if (props[i]?.TransitionedStack is not JsonItemStack next || next.ResolvedItemstack is not ItemStack hide || hide.Collectible is not ItemTaxidermyHide || Specimen.Of(hide) != null) continue;
                    if (VariantOf(api, hide.Collectible, specimen) is not ItemStack variant) continue;
                    (result ??= (TransitionableProperties[])props.Clone())[i] = props[i].Clone();
                    result[i].TransitionedStack.ResolvedItemstack = Sized(variant, hide.StackSize);
                }
                // When no entry was replaced, props itself is returned.
                return result ?? props;
            } catch (System.Exception) { return props; }
        }

        /// <summary>Each barrel recipe that turns a head or hide into another is copied once per listed specimen of its output, with the matching input variant.</summary>
        private static List<BarrelRecipe> BarrelFor(ICoreAPI api, List<BarrelRecipe> original)
        {
            // Repeated calls with the same list and count reuse the earlier expansion.
            lock (gate) if (barrel.From == original && barrel.Count == original.Count && barrel.Expanded != null) return barrel.Expanded;

            // Only recipes that make a head or hide from a head or hide are expanded. The rest
            // pass through as they are.
            var toExpand = original.Where(r => r?.Output?.ResolvedItemStack?.Collectible is ItemHead or ItemTaxidermyHide
                                             && r.Ingredients?.Any(i => i?.ResolvedItemStack?.Collectible is ItemHead or ItemTaxidermyHide) == true).ToList();
            // Except also yields each remaining recipe only once. The expanded originals are
            // dropped, and only their copies are added.
            var expanded = original.Except(toExpand).ToList();
            foreach (var recipe in toExpand)
            {
                // This index always exists, because the filter above required such an ingredient.
                int head = System.Array.FindIndex(recipe.Ingredients, i => i?.ResolvedItemStack?.Collectible is ItemHead or ItemTaxidermyHide);
                var item = recipe.Ingredients[head].ResolvedItemStack.Collectible;
                foreach (var made in StacksOf(recipe.Output.ResolvedItemStack.Collectible))
                {
                    // The output's specimen data picks the matching input. An output with no
                    // matching input variant is skipped.
                    var variant = VariantOf(api, item, Specimen.Of(made));
                    if (variant == null) continue;
                    var copy = recipe.Clone();
                    // The ingredients and the output are cloned explicitly before they are
                    // changed.
                    copy.Ingredients = recipe.Ingredients.Select(i => i?.Clone()).ToArray();
                    copy.Output = recipe.Output.Clone();
                    // The swapped ingredient keeps the recipe's original quantity.
                    Show(copy.Ingredients[head], variant, recipe.Ingredients[head].ResolvedItemStack.StackSize);
                    copy.Output.ResolvedItemStack = Sized(made, recipe.Output.ResolvedItemStack.StackSize);
                    expanded.Add(copy);
                }
            }

            // The result is cached under the list and count it was built from.
            lock (gate) barrel = (original, original.Count, expanded);
            return expanded;
        }

        /// <summary>Mount recipes are copied per listed mount, from the recipe whose head carries that mount's pelt; recipes that make a hide from
        /// a hide are copied per listed output.</summary>

        private static List<GridRecipe> GridFor(ICoreAPI api, List<GridRecipe> original)
        {
            lock (gate) if (grid.From == original && grid.Count == original.Count && grid.Expanded != null) return grid.Expanded;

            // Recipes making a mount are grouped for per-pelt copying, and recipes making a hide
            // from a hide for per-output copying. Everything else stays plain.
            var mountRecipes = original.Where(r => r?.Output?.ResolvedItemStack?.Collectible is ItemMount && r.ResolvedIngredients != null).ToList();
            var hideRecipes = original.Where(r => r?.Output?.ResolvedItemStack?.Collectible is ItemTaxidermyHide && r.ResolvedIngredients?.Any(i => i?.ResolvedItemStack?.Collectible is ItemTaxidermyHide) == true).ToList();
            var plain = original.Except(mountRecipes).Except(hideRecipes).ToList();

            // Maps each pelt value to the first mount recipe whose head ingredient carries it. The
            // value is read from the resolved attributes first, then from the stack's attributes.
            var byPelt = new Dictionary<string, GridRecipe>();
            foreach (var recipe in mountRecipes)
            {
                var head = recipe.ResolvedIngredients.FirstOrDefault(i => i?.ResolvedItemStack?.Collectible is ItemHead);
                string key = head?.ResolvedAttributes?.GetString("pelt") ?? head?.ResolvedItemStack?.Attributes?.GetString("pelt");
                if (key != null) byPelt.TryAdd(key, recipe);
            }
            // The listed mounts are taken from the output item of the first mount recipe.
            var item = mountRecipes.FirstOrDefault()?.Output.ResolvedItemStack.Collectible;
            foreach (var made in (item == null ? Array.Empty<ItemStack>() : StacksOf(item).ToArray()))
            {
                var data = Specimen.Of(made);
                string pelt = data.GetString("pelt");
                // A mount with no pelt, or with a pelt that no recipe's head carries, gets no
                // copy.
                if (pelt == null || !byPelt.TryGetValue(pelt, out var from)) continue;
                plain.Add(GridCopy(api, from, made));
            }
            // Each hide-from-hide recipe is copied once per listed stack of its output.
            foreach (var recipe in hideRecipes)
                foreach (var made in StacksOf(recipe.Output.ResolvedItemStack.Collectible))
                    plain.Add(GridCopy(api, recipe, made));

            lock (gate) grid = (original, original.Count, plain);
            return plain;
        }

        private static GridRecipe GridCopy(ICoreAPI api, GridRecipe recipe, ItemStack made)
        {
            // The output stack's specimen data picks the variant for every head and hide
            // ingredient.
            var data = Specimen.Of(made);
            var result = recipe.Clone();

            result.ResolvedIngredients = recipe.ResolvedIngredients.Select(i => i?.Clone()).ToArray();
            result.Output = recipe.Output.Clone();

            foreach (var i in result.ResolvedIngredients)
            {
                var item = i?.ResolvedItemStack?.Collectible;
                if (item is not (ItemHead or ItemTaxidermyHide)) continue;
                var variant = VariantOf(api, item, data);
                // An ingredient with no matching variant keeps its default stack.
                if (variant != null) Show(i, variant, i.ResolvedItemStack.StackSize);
            }
            // The output keeps the recipe's quantity but shows the exact specimen.
            result.Output.ResolvedItemStack = Sized(made, recipe.Output.ResolvedItemStack.StackSize);
            return result;
        }

        /// <summary>Makes an ingredient show and match this exact stack, attributes included.</summary>
        private static void Show(CraftingRecipeIngredient ingredient, ItemStack stack, int size)
        {
            var sized = Sized(stack, size);
            // Setting the resolved stack makes the ingredient both display and match this variant.
            ownStack(ingredient) = sized;
            // The attributes are cloned again so the ingredient does not share them with the stack
            // it shows.
            ingredient.ResolvedAttributes = sized.Attributes.Clone();
            // The JSON attributes are rebuilt from the stack's own attributes, so they agree with
            // the resolved stack.
            ingredient.Attributes = new JsonObject(JToken.Parse(stack.Attributes.ToJsonToken()));
        }

        private static ItemStack Sized(ItemStack stack, int size)
        {
            var sized = stack.Clone();
            // The size is at least 1: a size of 0 or -2 both become 1.
            sized.StackSize = System.Math.Max(1, size);
            return sized;
        }
    }
}
