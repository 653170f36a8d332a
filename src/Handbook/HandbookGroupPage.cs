/*
 * One handbook page standing for a group of item pages. It shows the group's title, the members to
 * pick from, and the item page of the member picked, which Select changes.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace Taxidermy.Handbook;

public class HandbookGroupPage : GuiHandbookPage
{
    private readonly ICoreClientAPI capi;
    private readonly List<ItemStack> stacks;
    private readonly string title;
    private GuiHandbookItemStackPage shown;

    public HandbookGroupPage(ICoreClientAPI capi, List<ItemStack> stacks, string key, string title)
    {
        this.capi = capi;
        this.stacks = stacks;
        this.title = title;
        // A member belongs to one group only, so its code makes the group's code unique.
        PageCode = "group-" + key + "-" + GuiHandbookItemStackPage.PageCodeForStack(stacks[0]);
        Select(stacks[0]);
    }

    public override string PageCode { get; }

    /// <summary>Shows this member; a stack that is not one leaves the selection as it was.</summary>
    public void Select(ItemStack stack)
    {
        var code = GuiHandbookItemStackPage.PageCodeForStack(stack);
        var member = stacks.FirstOrDefault(s => GuiHandbookItemStackPage.PageCodeForStack(s) == code);
        if (member == null) return;
        shown?.Dispose();
        shown = new GuiHandbookItemStackPage(capi, member);
    }

    public override RichTextComponentBase[] GetPageText(ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor) =>
        new RichTextComponentBase[] { new RichTextComponent(capi, title) }
            .Concat(stacks.Select(s => new ItemstackTextComponent(capi, s)))
            .Concat(shown.GetPageText(capi, allStacks, openDetailPageFor)).ToArray();

    public override void Dispose() => shown?.Dispose();
}
