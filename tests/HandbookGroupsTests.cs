/*
 * Checks that the client handbook merges specimen pages into group pages according to the
 * handbookGroup rule in each item's attributes. Each test starts a host and may overwrite an
 * item's rule through SetRule before OpenHandbook builds the page list. It then opens pages by the
 * code of a single stack, expecting to land on that stack's group with that member shown. The
 * tests cover the default groups, a shared code that merges two items, an unreadable rule and
 * rebuilding a page's text.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Taxidermy.Handbook;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Vintagestory.Host;
using Xunit;

namespace Taxidermy.Tests;

public class HandbookGroupsTests
{
    static string Code(ItemStack stack) => GuiHandbookItemStackPage.PageCodeForStack(stack);

    /// <summary>The member a group page shows: its text is the title, the members, then the shown member's own page.</summary>
    static ItemStack Shown(GuiDialogHandbook handbook) =>
        handbook.ShownText.Skip(1).TakeWhile(c => c is ItemstackTextComponent).Cast<ItemstackTextComponent>().Last().Itemstack;

    /// <summary>
    /// Replaces the item's whole attribute object on the client with one holding only the rule, and
    /// is called before OpenHandbook builds the pages.
    /// </summary>
    static void SetRule(GameHost host, string item, string rule) =>
        host.Client.World.GetItem(new AssetLocation(item)).Attributes = new JsonObject(JObject.Parse("{ \"handbookGroup\": " + rule + " }"));

    [Fact]
    public void SpecimenPagesMergeIntoGroupsThatOpenOnTheMemberAsked()
    {
        using var host = Hosts.Start();
        var world = host.Client.World;
        var handbook = host.OpenHandbook();
        var pages = handbook.allHandbookPages;
        // The rock has no rule; heads, hides and mounts each form a wolf and a bear group.
        Assert.Equal(7, pages.Count);
        Assert.Equal("block-game:rock-granite", pages[0].PageCode);
        Assert.All(pages.Skip(1), p => Assert.IsType<HandbookGroupPage>(p));

        // Opening a member's own page code lands on its group page and shows that member, here the
        // wolf head with textureIndex 1.
        Assert.True(handbook.OpenDetailPageFor(Code(Hosts.Specimen(world, "taxidermy:head", "wolf", 1))));
        Assert.Same(pages[1], handbook.CurrentPage);
        Assert.Equal(1, Shown(handbook).Attributes.GetInt("textureIndex"));
        handbook.OpenDetailPageFor(Code(Hosts.Specimen(world, "taxidermy:head", "wolf")));
        Assert.Same(pages[1], handbook.CurrentPage);
        Assert.Equal(0, Shown(handbook).Attributes.GetInt("textureIndex"));

        handbook.OpenDetailPageFor(Code(Hosts.Specimen(world, "taxidermy:head", "bear")));
        Assert.Same(pages[2], handbook.CurrentPage);
        var extra = Hosts.Specimen(world, "taxidermy:hide", "wolf");
        // A hide with an entity code other than its default still groups with the wolf hides and
        // is the member shown.
        extra.Attributes.SetString("entityCode", "wolf-female");
        handbook.OpenDetailPageFor(Code(extra));
        Assert.Same(pages[3], handbook.CurrentPage);
        Assert.Equal("wolf-female", Shown(handbook).Attributes.GetString("entityCode"));
        // A page outside any group opens as itself.
        handbook.OpenDetailPageFor(pages[0].PageCode);
        Assert.Same(pages[0], handbook.CurrentPage);
    }

    [Fact]
    public void ASharedCodeMergesEqualKeysAcrossCollectibles()
    {
        using var host = Hosts.Start();
        SetRule(host, "taxidermy:head", "{ \"key\": [\"definition\"], \"shared\": \"specimen\" }");
        SetRule(host, "taxidermy:mount", "{ \"key\": [\"definition\"], \"shared\": \"specimen\" }");
        var handbook = host.OpenHandbook();
        // With heads and mounts sharing "specimen", the wolf and bear pairs merge: 1 rock + 2
        // shared groups + 2 hide groups = 5.
        Assert.Equal(5, handbook.allHandbookPages.Count);
        handbook.OpenDetailPageFor(Code(Hosts.Specimen(host.Client.World, "taxidermy:head", "wolf")));
        var group = handbook.CurrentPage;
        handbook.OpenDetailPageFor(Code(Hosts.Specimen(host.Client.World, "taxidermy:mount", "wolf", 1)));
        Assert.Same(group, handbook.CurrentPage);
        handbook.OpenDetailPageFor(Code(Hosts.Specimen(host.Client.World, "taxidermy:hide", "wolf")));
        // Hides keep their own rule, so the wolf hide opens a different group.
        Assert.NotSame(group, handbook.CurrentPage);
    }

    [Fact]
    public void ARuleThatCannotBeReadLeavesThePlainListAndAWarning()
    {
        using var host = Hosts.Start();
        // A key given as a string instead of a list cannot be read.
        SetRule(host, "taxidermy:hide", "{ \"key\": \"definition\" }");
        var pages = host.OpenHandbook().allHandbookPages;
        // One unreadable rule turns grouping off for every item, not only hides: all pages are
        // plain stack pages, and a warning mentioning "not grouped" is logged.
        Assert.Equal(10, pages.Count);
        Assert.All(pages, p => Assert.IsType<GuiHandbookItemStackPage>(p));
        Assert.Contains(host.Logger.Entries, e => e.Level == "Warning" && e.Message.Contains("not grouped"));
    }

    [Fact]
    public void ARulesSectionsAreAddedOnceHoweverOftenTheTextIsBuilt()
    {
        using var host = Hosts.Start();
        var handbook = host.OpenHandbook();
        handbook.OpenDetailPageFor(Code(Hosts.Specimen(host.Client.World, "taxidermy:hide", "bear")));
        // Rebuilding the text twice must not repeat the rule's sections, so "Care" and its text
        // each appear once.
        handbook.ReloadPage();
        handbook.ReloadPage();
        Assert.Single(handbook.ShownText, c => c.DisplayText == "Care");
        Assert.Single(handbook.ShownText, c => c.DisplayText == "Keep prepared hides dry.");
    }
}
