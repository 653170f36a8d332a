/*
 * The mod's start. Start registers the block, block entity and item classes and the "taxidermy"
 * channel with its four packets, hooks the head and pelt boxes into AutoBoxes, patches the holders
 * once per process and loads the animal definitions. The server then takes measured boxes, and the
 * client measures them and patches the handbook. Dispose undoes all of it.
 */
using System;
using HarmonyLib;
using Taxidermy.Handbook;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Taxidermy;

public class TaxidermyModSystem : ModSystem
{
    /// <summary>
    /// Shared by both sides of one process, so the holders are patched once even though Start runs on
    /// each side.
    /// </summary>
    private static Harmony harmony;
    private EnumAppSide side;

    /// <summary>The animal definitions from taxidermy:config/animals.json.</summary>
    public AnimalDefinition[] Definitions { get; private set; } = Array.Empty<AnimalDefinition>();

    public override void Start(ICoreAPI api)
    {
        side = api.Side;
        api.RegisterBlockClass(nameof(BlockAutoBoxesFiller), typeof(BlockAutoBoxesFiller));
        api.RegisterBlockEntityClass("AutoBoxesFiller", typeof(BEAutoBoxesFiller));
        api.RegisterBlockClass(nameof(BlockMount), typeof(BlockMount));
        api.RegisterBlockEntityClass("Mount", typeof(BEMount));
        api.RegisterItemClass(nameof(ItemHead), typeof(ItemHead));
        api.RegisterItemClass(nameof(ItemTaxidermyHide), typeof(ItemTaxidermyHide));
        api.RegisterItemClass(nameof(ItemMount), typeof(ItemMount));
        api.Network.RegisterChannel("taxidermy")
            .RegisterMessageType<MountAdjustPacket>()
            .RegisterMessageType<HeadAdjustPacket>()
            .RegisterMessageType<OpenAdjustPacket>()
            .RegisterMessageType<DisplayBoxPacket>();
        HeadPeltBoxes.Start();
        if (harmony == null)
        {
            harmony = new Harmony(Mod.Info.ModID);
            HeadPeltBoxes.Patch(harmony, api);
        }
        Definitions = api.Assets.Get(new AssetLocation("taxidermy:config/animals.json")).ToObject<AnimalDefinition[]>();
    }

    public override void StartServerSide(ICoreServerAPI api) => HeadPeltBoxes.StartServer(api);

    public override void StartClientSide(ICoreClientAPI api)
    {
        HeadPeltBoxes.StartClient(api);
        HandbookGroups.Api = api;
        // The client starts once per process, after Start made the Harmony instance.
        harmony.Patch(AccessTools.Method(typeof(GuiDialogHandbook), "onCreatePagesAsync"),
            postfix: new HarmonyMethod(typeof(HandbookGroupsCreatePatch), nameof(HandbookGroupsCreatePatch.Postfix)));
        harmony.Patch(AccessTools.Method(typeof(GuiDialogHandbook), nameof(GuiDialogHandbook.OpenDetailPageFor)),
            prefix: new HarmonyMethod(typeof(HandbookGroupsOpenPatch), nameof(HandbookGroupsOpenPatch.Prefix)));
        harmony.Patch(AccessTools.Method(typeof(CollectibleBehaviorHandbookTextAndExtraInfo), "addExtraSections"),
            prefix: new HarmonyMethod(typeof(HandbookSectionsPatch), nameof(HandbookSectionsPatch.Prefix)));
        HandbookVariants.Apply(api);
    }

    public override void Dispose()
    {
        harmony?.UnpatchAll(harmony.Id);
        harmony = null;
        HeadPeltBoxes.Dispose(side);
        HandbookVariants.Remove();
        base.Dispose();
    }
}
