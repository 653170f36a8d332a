// Stand-in for the game's API (Vintagestory.API.Common): collectibles, blocks, items, stacks, slots, block
// entities and crafting recipes, with the members the mod calls or overrides. Bodies are plain.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class CompositeShape
    {
        public AssetLocation Base;
    }

    public abstract class CollectibleObject
    {
        public int Id;
        public AssetLocation Code;
        public JsonObject Attributes;
        public CompositeShape Shape;
        public CreativeTabAndStackList[] CreativeInventoryStacks;
        public TransitionableProperties[] TransitionableProps;
        public CollectibleBehavior[] CollectibleBehaviors = Array.Empty<CollectibleBehavior>();

        public abstract EnumItemClass ItemClass { get; }

        public virtual string GetHeldItemName(ItemStack itemStack) =>
            Lang.Get(Code.Domain + ":" + (ItemClass == EnumItemClass.Block ? "block-" : "item-") + Code.Path);

        public virtual TransitionableProperties[] GetTransitionableProperties(IWorldAccessor world, ItemStack itemstack, Entity forEntity) =>
            TransitionableProps;

        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
            EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling) { }
    }

    public abstract class CollectibleBehavior
    {
        public CollectibleObject collObj;
        protected CollectibleBehavior(CollectibleObject collObj) { this.collObj = collObj; }
    }

    public class Item : CollectibleObject
    {
        public override EnumItemClass ItemClass => EnumItemClass.Item;
    }

    public class Block : CollectibleObject
    {
        public string EntityClass;
        public int Replaceable;
        public Cuboidf[] SelectionBoxes = { new Cuboidf(0, 0, 0, 1, 1, 1) };
        public Cuboidf[] CollisionBoxes = { new Cuboidf(0, 0, 0, 1, 1, 1) };

        public override EnumItemClass ItemClass => EnumItemClass.Block;

        /// <summary>
        /// This stub ignores the block argument and checks only this block's Replaceable against
        /// 6000; the game's version also weighs the incoming block's own Replaceable.
        /// </summary>
        public bool IsReplacableBy(Block block) => Replaceable >= 6000;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => SelectionBoxes;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
        public virtual Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool DoPartialSelection(IWorldAccessor world, BlockPos pos) => false;

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
        public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
        public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) { }

        /// <summary>
        /// This stub only sets the cell to air; the game's OnBlockBroken also spawns the stacks
        /// GetDrops returns and removes the block with its effects, so BlockMount's GetDrops is
        /// never reached through breaking here.
        /// </summary>
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f) =>
            world.BlockAccessor.SetBlock(0, pos);

        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f) =>
            new[] { new ItemStack(this) };

        public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) => new ItemStack(this);

        public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) => GetHeldItemName(new ItemStack(this));

        /// <summary>
        /// This stub always gives an empty string; the game's version gathers the text from the
        /// block entity and the block's behaviors.
        /// </summary>
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) => "";

        public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer) =>
            new[] { new WorldInteraction { ActionLangCode = "blockhelp-break" } };
    }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public int StackSize;
        public ITreeAttribute Attributes = new TreeAttribute();

        public ItemStack(CollectibleObject collectible, int stacksize = 1) { Collectible = collectible; StackSize = stacksize; }

        public EnumItemClass Class => Collectible.ItemClass;
        public Item Item => Collectible as Item;

        public ItemStack Clone() => new(Collectible, StackSize) { Attributes = Attributes.Clone() };
        public string GetName() => Collectible.GetHeldItemName(this);
        public override string ToString() => $"{StackSize}x {Collectible.Code} {Attributes.ToJsonToken()}";
    }

    public class ItemSlot
    {
        public ItemStack Itemstack;

        public ItemStack TakeOut(int quantity)
        {
            if (Itemstack == null) return null;
            var taken = Itemstack.Clone();
            taken.StackSize = Math.Min(quantity, Itemstack.StackSize);
            Itemstack.StackSize -= taken.StackSize;
            if (Itemstack.StackSize <= 0) Itemstack = null;
            return taken;
        }

        /// <summary>
        /// This stub's MarkDirty does nothing; the game's tells the slot's inventory that the slot
        /// changed, which is how the change reaches clients.
        /// </summary>
        public virtual void MarkDirty() { }
    }

    public class DummySlot : ItemSlot
    {
        public DummySlot(ItemStack stack = null) { Itemstack = stack; }
    }

    public class InventoryBase
    {
        readonly ItemSlot[] slots;
        public InventoryBase(int quantitySlots) { slots = Enumerable.Range(0, quantitySlots).Select(_ => new ItemSlot()).ToArray(); }
        public int Count => slots.Length;
        public ItemSlot this[int slotId] => slots[slotId];
    }

    public class JsonItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public int StackSize = 1;
        public JsonObject Attributes;
        public ItemStack ResolvedItemstack;

        public bool Resolve(IWorldAccessor resolver, string sourceForErrorLogging, bool printWarningOnError = true)
        {
            CollectibleObject collectible = Type == EnumItemClass.Block ? resolver.GetBlock(Code) : resolver.GetItem(Code);
            if (collectible == null)
            {
                if (printWarningOnError) resolver.Api.Logger.Warning("{0}: cannot resolve {1} {2}", sourceForErrorLogging, Type, Code);
                return false;
            }
            ResolvedItemstack = new ItemStack(collectible, StackSize);
            if (Attributes?.ToAttribute() is ITreeAttribute tree) ResolvedItemstack.Attributes = tree;
            return true;
        }

        public JsonItemStack Clone()
        {
            var copy = (JsonItemStack)MemberwiseClone();
            copy.ResolvedItemstack = ResolvedItemstack?.Clone();
            return copy;
        }
    }

    public class CreativeTabAndStackList
    {
        public string[] Tabs;
        public JsonItemStack[] Stacks;
    }

    public class TransitionableProperties
    {
        public EnumTransitionType Type;
        public JsonItemStack TransitionedStack;

        public TransitionableProperties Clone()
        {
            var copy = (TransitionableProperties)MemberwiseClone();
            copy.TransitionedStack = TransitionedStack?.Clone();
            return copy;
        }
    }

    public class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face;
        public Vec3d HitPosition;
        public int SelectionBoxIndex;

        public BlockSelection Clone() => new()
        {
            Position = Position?.Copy(), Face = Face, SelectionBoxIndex = SelectionBoxIndex,
            HitPosition = HitPosition == null ? null : new Vec3d(HitPosition.X, HitPosition.Y, HitPosition.Z)
        };
    }

    public class EntitySelection { }

    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block { get; set; }
        protected List<long> CallbackHandlers = new();

        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            Block ??= api.World.BlockAccessor.GetBlock(Pos);
        }

        public virtual long RegisterDelayedCallback(Action<float> onDelayedCallbackTick, int millisecondInterval)
        {
            long id = Api.Event.RegisterCallback(onDelayedCallbackTick, millisecondInterval);
            CallbackHandlers.Add(id);
            return id;
        }

        /// <summary>On the server: sends this entity's data to the client; redrawOnClient also redraws the block there.</summary>
        public virtual void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null) =>
            (Api?.World as Host.HostWorld)?.EntityDirty(this, redrawOnClient);

        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("posx", Pos.X);
            tree.SetInt("posy", Pos.Y);
            tree.SetInt("posz", Pos.Z);
            tree.SetString("blockCode", Block?.Code?.ToString());
        }

        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) =>
            Pos = new BlockPos(tree.GetInt("posx"), tree.GetInt("posy"), tree.GetInt("posz"), Pos?.dimension ?? 0);

        public virtual void OnBlockRemoved() => UnregisterAll();
        public virtual void OnBlockUnloaded() => UnregisterAll();

        void UnregisterAll()
        {
            foreach (var id in CallbackHandlers) Api?.Event.UnregisterCallback(id);
            CallbackHandlers.Clear();
        }

        /// <summary>Client side: return true to replace the block's own mesh with what was added to mesher.</summary>
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
    }

    public class CraftingRecipeIngredient
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public int Quantity = 1;
        public JsonObject Attributes;
        public ITreeAttribute ResolvedAttributes;
        private ItemStack resolvedItemStack;

        public ItemStack ResolvedItemStack { get => resolvedItemStack; set => resolvedItemStack = value; }

        public bool Resolve(IWorldAccessor resolver, string sourceForErrorLogging)
        {
            var stack = new JsonItemStack { Type = Type, Code = Code, StackSize = Quantity, Attributes = Attributes };
            if (!stack.Resolve(resolver, sourceForErrorLogging)) return false;
            resolvedItemStack = stack.ResolvedItemstack;
            ResolvedAttributes = Attributes?.ToAttribute() as ITreeAttribute;
            return true;
        }

        /// <summary>Same collectible, and every attribute this ingredient names has the same value on the stack.</summary>
        public bool SatisfiesAsIngredient(ItemStack inputStack, bool checkStacksize = true)
        {
            // This stub matches only when the collectible is the very same object, and it has no
            // wildcard codes; the game's ingredients can also match codes by wildcard. Every
            // attribute the ingredient names must then equal the stack's value for that attribute,
            // and extra attributes on the stack are ignored.
            if (inputStack == null || resolvedItemStack == null || inputStack.Collectible != resolvedItemStack.Collectible) return false;
            if (checkStacksize && inputStack.StackSize < resolvedItemStack.StackSize) return false;
            var wanted = (TreeAttribute)resolvedItemStack.Attributes;
            return ((Dictionary<string, IAttribute>)wanted.GetValue()).All(a =>
                Equals(a.Value.GetValue(), inputStack.Attributes[a.Key]?.GetValue()));
        }

        public CraftingRecipeIngredient Clone()
        {
            var copy = (CraftingRecipeIngredient)MemberwiseClone();
            copy.resolvedItemStack = resolvedItemStack?.Clone();
            copy.ResolvedAttributes = ResolvedAttributes?.Clone();
            return copy;
        }
    }

    public class GridRecipeIngredient : CraftingRecipeIngredient
    {
        public new GridRecipeIngredient Clone() => (GridRecipeIngredient)base.Clone();
    }

    public class GridRecipe
    {
        public string IngredientPattern;
        public Dictionary<string, GridRecipeIngredient> Ingredients;
        public GridRecipeIngredient[] ResolvedIngredients;
        public CraftingRecipeIngredient Output;

        /// <summary>Lays the ingredients out by the pattern (',' starts a row; '_' or ' ' is an empty cell).</summary>
        public bool ResolveIngredients(IWorldAccessor world)
        {
            var cells = IngredientPattern.Replace(",", "");
            ResolvedIngredients = new GridRecipeIngredient[cells.Length];
            for (int i = 0; i < cells.Length; i++)
            {
                if (!Ingredients.TryGetValue(cells[i].ToString(), out var ingredient)) continue;
                ResolvedIngredients[i] = ingredient.Clone();
                if (!ResolvedIngredients[i].Resolve(world, "grid recipe")) return false;
            }
            return Output.Resolve(world, "grid recipe");
        }

        public GridRecipe Clone()
        {
            var copy = (GridRecipe)MemberwiseClone();
            copy.ResolvedIngredients = ResolvedIngredients?.Select(i => i?.Clone()).ToArray();
            copy.Output = Output?.Clone();
            return copy;
        }
    }
}
