/*
 * The head and hide items. While the handbook builds a specimen's page, the hide each one turns into
 * is shown as that specimen's own hide.
 */
using Taxidermy.Handbook;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Taxidermy;

public class ItemHead : Item
{
    public override TransitionableProperties[] GetTransitionableProperties(IWorldAccessor world, ItemStack itemstack, Entity forEntity) =>
        HandbookVariants.ExactTransitions(world.Api, itemstack, base.GetTransitionableProperties(world, itemstack, forEntity));
}

public class ItemTaxidermyHide : Item
{
    public override TransitionableProperties[] GetTransitionableProperties(IWorldAccessor world, ItemStack itemstack, Entity forEntity) =>
        HandbookVariants.ExactTransitions(world.Api, itemstack, base.GetTransitionableProperties(world, itemstack, forEntity));
}
