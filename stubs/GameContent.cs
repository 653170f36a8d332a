// Stand-in for the game's own content (Vintagestory.GameContent): the ground storage and antler mount
// displays, barrel recipes, and the survival handbook with its text behaviour. Plain versions, doing just
// what the mod reads, patches or overrides; the methods the mod patches with Harmony are NoInlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Host;

namespace Vintagestory.GameContent
{
    public interface IContainedMeshSource
    {
        string GetMeshCacheKey(ItemSlot slot);
    }

    /// <summary>A block entity that shows its slots' contents, each slot drawn through its own transform.</summary>
    public abstract class BlockEntityDisplay : BlockEntity
    {
        /// <summary>
        /// Block stacks get no mesh in this stub: getMesh returns null for anything that is not an
        /// Item. In the game, blocks in a display are tesselated as well.
        /// </summary>
        protected InventoryBase inventory;
        protected float[][] tfMatrices;
        readonly Dictionary<string, MeshData> meshes = new();

        protected BlockEntityDisplay(int slots) { inventory = new InventoryBase(slots); }

        public virtual InventoryBase Inventory => inventory;

        protected abstract float[][] genTransformationMatrices();

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            tfMatrices = genTransformationMatrices();
        }

        /// <summary>The slot's mesh, made once per item and attributes and then served from the cache.</summary>
        protected virtual MeshData getMesh(ItemSlot slot)
        {
            if (Api is not ICoreClientAPI capi || slot.Itemstack?.Item is not Item item) return null;
            string key = item is IContainedMeshSource source ? source.GetMeshCacheKey(slot)
                : item.Code + slot.Itemstack.Attributes.ToJsonToken();
            if (!meshes.TryGetValue(key, out var mesh))
            {
                capi.Tesselator.TesselateItem(item, out mesh);
                meshes[key] = mesh;
            }
            return mesh;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            for (int i = 0; i < inventory.Count; i++)
            {
                var stack = inventory[i].Itemstack;
                if (stack == null) continue;
                var saved = new TreeAttribute();
                saved.SetString("code", stack.Collectible.Code.ToString());
                saved.SetInt("class", (int)stack.Class);
                saved.SetInt("size", stack.StackSize);
                saved.SetAttribute("attributes", stack.Attributes.Clone());
                tree.SetAttribute("slot" + i, saved);
            }
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            for (int i = 0; i < inventory.Count; i++)
            {
                var saved = tree.GetTreeAttribute("slot" + i);
                var code = saved == null ? null : new AssetLocation(saved.GetString("code"));
                CollectibleObject collectible = code == null ? null : saved.GetInt("class") == (int)EnumItemClass.Block
                    ? worldAccessForResolve.GetBlock(code) : worldAccessForResolve.GetItem(code);
                inventory[i].Itemstack = collectible == null ? null : new ItemStack(collectible, saved.GetInt("size"))
                    { Attributes = saved.GetTreeAttribute("attributes").Clone() };
            }
            if (Api?.Side == EnumAppSide.Client) MarkDirty(true);
        }
    }

    /// <summary>Items laid on the ground: four slots, one per quarter of the cell.</summary>
    public class BlockEntityGroundStorage : BlockEntityDisplay
    {
        public BlockEntityGroundStorage() : base(4) { }

        /// <summary>
        /// Offsets are fixed to a two-by-two grid here, so slot i sits at x = (i % 2) * 0.5 and z =
        /// (i / 2) * 0.5. In the game, ground storage places its contents by its storage layout.
        /// </summary>
        protected override float[][] genTransformationMatrices() => Enumerable.Range(0, 4)
            .Select(i => Mat4f.Translate(Mat4f.Create(), Mat4f.Create(), i % 2 * 0.5f, 0, i / 2 * 0.5f)).ToArray();
    }

    /// <summary>A wall plaque holding one head or pelt in front of it.</summary>
    public class BlockEntityAntlerMount : BlockEntityDisplay
    {
        public BlockEntityAntlerMount() : base(1) { }

        protected override float[][] genTransformationMatrices() =>
            new[] { Mat4f.Translate(Mat4f.Create(), Mat4f.Create(), 0, 0.25f, 0.25f) };
    }

    public class BlockGroundStorage : Block
    {
        /// <summary>
        /// Selection and collision boxes fall through to the plain block's boxes in this stub. In
        /// the game, ground storage works them out from what lies in it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => base.GetSelectionBoxes(blockAccessor, pos);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => base.GetCollisionBoxes(blockAccessor, pos);
    }

    public class BlockAntlerMount : Block
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => base.GetSelectionBoxes(blockAccessor, pos);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => base.GetCollisionBoxes(blockAccessor, pos);
    }

    public class BarrelRecipeIngredient : CraftingRecipeIngredient
    {
        public new BarrelRecipeIngredient Clone() => (BarrelRecipeIngredient)base.Clone();
    }

    public class BarrelOutputStack : CraftingRecipeIngredient
    {
        public new BarrelOutputStack Clone() => (BarrelOutputStack)base.Clone();
    }

    public class BarrelRecipe
    {
        public string Code;
        public BarrelRecipeIngredient[] Ingredients;
        public BarrelOutputStack Output;

        public bool Resolve(IWorldAccessor world) =>
            Ingredients.All(i => i.Resolve(world, "barrel recipe " + Code)) && Output.Resolve(world, "barrel recipe " + Code);

        public BarrelRecipe Clone()
        {
            var copy = (BarrelRecipe)MemberwiseClone();
            copy.Ingredients = Ingredients?.Select(i => i.Clone()).ToArray();
            copy.Output = Output?.Clone();
            return copy;
        }
    }

    public static class ApiAdditions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<BarrelRecipe> GetBarrelRecipes(this ICoreAPI api) => ((HostWorld)api.World).BarrelRecipes;
    }

    public class ExtraHandbookSection
    {
        public string Title;
        public string Text;
    }

    /// <summary>Writes a collectible's handbook text: name, extra sections, what makes it, what it makes and what it turns into.</summary>
    public class CollectibleBehaviorHandbookTextAndExtraInfo : CollectibleBehavior
    {
        public ExtraHandbookSection[] ExtraHandBookSections;

        public CollectibleBehaviorHandbookTextAndExtraInfo(CollectibleObject collObj) : base(collObj) { }

        /// <summary>
        /// This stub ignores allStacks and openDetailPageFor. In the game they feed the lists of
        /// related stacks and the clickable links that open those stacks' pages.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual RichTextComponentBase[] GetHandbookInfo(ItemSlot inSlot, ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor)
        {
            var stack = inSlot.Itemstack;
            var components = new List<RichTextComponentBase> { new ItemstackTextComponent(capi, stack), new RichTextComponent(capi, stack.GetName()) };
            addExtraSections(capi, stack, components);
            List<ItemStack> createdBy = new(), ingredientFor = new(), turnsInto = new();
            foreach (var recipe in capi.GetBarrelRecipes())
                addRecipe(capi, stack, recipe.Ingredients, recipe.Output, createdBy, ingredientFor);
            foreach (var recipe in capi.World.GridRecipes)
                addRecipe(capi, stack, recipe.ResolvedIngredients, recipe.Output, createdBy, ingredientFor);
            foreach (var props in collObj.GetTransitionableProperties(capi.World, stack, null) ?? Array.Empty<TransitionableProperties>())
                if (props?.TransitionedStack?.ResolvedItemstack is ItemStack next) addToListUniquely(capi, turnsInto, next);
            foreach (var (title, list) in new[] { ("handbook-createdby", createdBy), ("handbook-ingredientfor", ingredientFor), ("handbook-turnsinto", turnsInto) })
            {
                if (list.Count == 0) continue;
                components.Add(new RichTextComponent(capi, Lang.Get(title)));
                components.AddRange(list.Select(s => new ItemstackTextComponent(capi, s)));
            }
            return components.ToArray();
        }

        void addRecipe(ICoreClientAPI capi, ItemStack stack, CraftingRecipeIngredient[] ingredients, CraftingRecipeIngredient output,
            List<ItemStack> createdBy, List<ItemStack> ingredientFor)
        {
            if (output.SatisfiesAsIngredient(stack, false))
                foreach (var ingredient in ingredients.Where(i => i?.ResolvedItemStack != null)) addToListUniquely(capi, createdBy, ingredient.ResolvedItemStack);
            if (ingredients.Any(i => i?.SatisfiesAsIngredient(stack, false) == true)) addToListUniquely(capi, ingredientFor, output.ResolvedItemStack);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void addExtraSections(ICoreClientAPI capi, ItemStack stack, List<RichTextComponentBase> components)
        {
            foreach (var section in ExtraHandBookSections ?? Array.Empty<ExtraHandbookSection>())
            {
                components.Add(new RichTextComponent(capi, Lang.Get(section.Title)));
                components.Add(new RichTextComponent(capi, Lang.Get(section.Text)));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void addToListUniquely(ICoreClientAPI capi, List<ItemStack> list, ItemStack entry)
        {
            var code = GuiHandbookItemStackPage.PageCodeForStack(entry);
            if (!list.Any(s => GuiHandbookItemStackPage.PageCodeForStack(s) == code)) list.Add(entry);
        }
    }

    public abstract class GuiHandbookPage : IDisposable
    {
        public abstract string PageCode { get; }
        public abstract RichTextComponentBase[] GetPageText(ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor);
        public virtual void Dispose() { }
    }

    public class GuiHandbookItemStackPage : GuiHandbookPage
    {
        public ItemStack Stack;

        public GuiHandbookItemStackPage(ICoreClientAPI capi, ItemStack stack) { Stack = stack; }

        public override string PageCode => PageCodeForStack(Stack);

        public static string PageCodeForStack(ItemStack stack) =>
            (stack.Class == EnumItemClass.Block ? "block-" : "item-") + stack.Collectible.Code +
            (stack.Attributes.Count > 0 ? "-" + stack.Attributes.ToJsonToken() : "");

        public override RichTextComponentBase[] GetPageText(ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor) =>
            Stack.Collectible.CollectibleBehaviors.OfType<CollectibleBehaviorHandbookTextAndExtraInfo>().FirstOrDefault()
                ?.GetHandbookInfo(new DummySlot(Stack), capi, allStacks, openDetailPageFor) ?? Array.Empty<RichTextComponentBase>();
    }

    public class BrowseHistoryElement
    {
        public GuiHandbookPage Page;
    }

    /// <summary>The handbook: a page per listed stack, and a detail view showing one page's text.</summary>
    public class GuiDialogHandbook
    {
        protected ICoreClientAPI capi;
        protected Stack<BrowseHistoryElement> browseHistory = new();
        internal readonly List<GuiHandbookPage> allHandbookPages;
        internal readonly ItemStack[] allStacks;
        /// <summary>What the detail view shows now.</summary>
        internal RichTextComponentBase[] ShownText;

        public GuiDialogHandbook(ICoreClientAPI capi)
        {
            this.capi = capi;
            allStacks = capi.World.Blocks.Cast<CollectibleObject>().Concat(capi.World.Items)
                .SelectMany(c => c.CreativeInventoryStacks ?? Array.Empty<CreativeTabAndStackList>())
                .SelectMany(t => t.Stacks).Select(s => s.ResolvedItemstack).Where(s => s != null).ToArray();
            allHandbookPages = onCreatePagesAsync();
        }

        internal GuiHandbookPage CurrentPage => browseHistory.Count > 0 ? browseHistory.Peek().Page : null;

        /// <summary>
        /// The constructor builds the pages at once, on the calling thread. In the game, handbook
        /// pages are built off the main thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual List<GuiHandbookPage> onCreatePagesAsync() =>
            allStacks.Select(s => (GuiHandbookPage)new GuiHandbookItemStackPage(capi, s)).ToList();

        /// <summary>Opens the page with this code; a page already shown stays as it is.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OpenDetailPageFor(string pageCode)
        {
            var page = allHandbookPages.FirstOrDefault(p => p.PageCode == pageCode);
            if (page == null) return false;
            if (page == CurrentPage) return true;
            browseHistory.Push(new BrowseHistoryElement { Page = page });
            ReloadPage();
            return true;
        }

        public void ReloadPage() => ShownText = CurrentPage?.GetPageText(capi, allStacks, OpenDetailPageFor);
    }
}
