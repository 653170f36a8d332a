/*
 * Keeps a server-decided season flag and a local setting, and turns separate head drawing on only
 * when both hold. The server checks the date every minute and pushes a packet to every player when
 * it changes and to each player on joining. On the client, Apply combines the two flags and asks
 * every known mount to redraw, and mount head events then create or remove one renderer per mount.
 * A debounced listener re-reads the setting after config save events, and Clear undoes the static
 * hooks when leaving the world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace Taxidermy;

[ProtoContract]
public class SeasonalPacket
{
    /// <summary>
    /// IsRequired makes protobuf-net write the field even when it is false, so an off state is
    /// still carried explicitly.
    /// </summary>
    [ProtoMember(1, IsRequired = true)] public bool Active;
}

/// <summary>
/// The Halloween-to-All-Saints-Day window for the live effects.
///
/// The server tells each player whether the date is in season; the client only draws the
/// effect when its own setting allows it as well.
/// </summary>
public sealed class SeasonalSystem : ModSystem
{
    private const bool EveryDayForTesting = false;

    private const string Channel = "taxidermyseasonal";
    private ICoreServerAPI sapi;
    /// <summary>
    /// Last state sent; the tick compares against it so packets go out only on a change.
    /// </summary>
    private bool serverActive;

    private ICoreClientAPI capi;
    private bool seasonOn;                           // the server's word
    private bool settingOn = true;                   // the local SeasonalEffects setting
    /// <summary>
    /// Combined state last applied, which is what DrawHeadSeparately reports.
    /// </summary>
    private bool drawing;

    /// <summary>
    /// Every live mount that has reported a head, with or without a renderer, so Apply can ask all
    /// of them to redraw.
    /// </summary>
    private readonly HashSet<BEMount> known = new();
    private readonly Dictionary<BEMount, MountHeadRenderer> renderers = new();

    /// <summary>
    /// Inclusive window: October 24 gives false, October 25 through November 1 give true, November
    /// 2 gives false.
    /// </summary>
    public static bool InSeason(DateTime now) =>
        (now.Month == 10 && now.Day >= 25) || (now.Month == 11 && now.Day <= 1);

    private static bool ActiveNow() => InSeason(DateTime.Now);

    public override void Start(ICoreAPI api)
    {
        // Start runs on both sides, so the channel and message type are registered identically for
        // server and client.
        api.Network.RegisterChannel(Channel).RegisterMessageType<SeasonalPacket>();
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        serverActive = ActiveNow();
        api.Event.PlayerNowPlaying += Send;

        // Runs every 60000 ms, so clients learn of a date change within about a minute.
        api.Event.RegisterGameTickListener(_ =>
        {
            bool now = ActiveNow();
            if (now == serverActive) return;
            serverActive = now;
            foreach (var player in sapi.World.AllOnlinePlayers) Send(player);
        }, 60000);
    }

    private void Send(IServerPlayer player)
    {
        // A failed send is logged and swallowed, so the broadcast loop still reaches the remaining
        // players.
        try
        {
            sapi.Network.GetChannel(Channel)
                .SendPacket(new SeasonalPacket { Active = serverActive }, player);
        }
        catch (Exception e)
        {
            sapi.Logger.Warning("[Taxidermy] Could not send the seasonal state to {0}: {1}",
                player?.PlayerName, e.Message);
        }
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        // seasonOn stays false until the server's packet arrives, so nothing is drawn separately
        // before then.
        settingOn = TaxidermyConfig.Load(api).SeasonalEffects;

        api.Network.GetChannel(Channel).SetMessageHandler<SeasonalPacket>(p =>
        {
            seasonOn = p.Active;
            Apply();
        });

        BEMount.DrawHeadSeparately = _ => drawing;
        BEMount.HeadChanged += OnHeadChanged;
        BEMount.MountGone += Drop;
        ListenForSettingChanges(api);
        api.Event.LeaveWorld += Clear;
    }

    /// <summary>
    /// An in-game editor saves straight to the file rather than going through Mod Config Lib's
    /// panel, and configlib's own save event does not reach a client-only system. Every save
    /// event is a candidate, and re-reading on all of them just means an unrelated config save
    /// costs one cheap reload.
    /// </summary>
    private void ListenForSettingChanges(ICoreClientAPI api)
    {
        long pending = 0;
        var handler = new EventBusListenerDelegate((string eventName, ref EnumHandling handling, IAttribute data) =>
        {
            // Each new event cancels the pending reload, so a burst of saves leads to a single
            // read 50 ms after the last one.
            if (pending != 0) api.Event.UnregisterCallback(pending);

            // Let Mod Config Lib finish its save and hot reload before reading the file.
            pending = api.Event.RegisterCallback(_ =>
            {
                pending = 0;
                settingOn = TaxidermyConfig.Load(api).SeasonalEffects;
                Apply();
            }, 50);
        });

        string modid = Mod.Info.ModID;
        api.Event.RegisterEventBusListener(handler, 0.5, "imm." + modid);
        api.Event.RegisterEventBusListener(handler, 0.5, "configkit:" + modid + ":config-saved");
        api.Event.RegisterEventBusListener(handler, 0.5, "configlib:" + modid + ":config-saved");
    }

    private void Apply()
    {
        bool want = seasonOn && settingOn;
        // An unchanged result skips the redraw.
        if (want == drawing) return;
        drawing = want;
        // Iterates a copy, because a redraw that reports back at once would add to known through
        // OnHeadChanged.
        foreach (var be in known.ToArray()) be.RedrawHead();
    }

    private void OnHeadChanged(BEMount be)
    {
        if (be.IsGone) return;
        known.Add(be);
        // Any previous renderer is disposed first, so a mount never has more than one.
        RemoveRenderer(be);

        // A mount without a separate head stays in known but gets no renderer.
        if (be.SeparateHead == null || be.HeadPivot == null) return;
        var meshRef = capi.Render.UploadMultiTextureMesh(be.SeparateHead);
        if (meshRef == null) return;

        var renderer = new MountHeadRenderer(capi, be, meshRef);
        renderers[be] = renderer;
        capi.Event.RegisterRenderer(renderer, EnumRenderStage.Opaque, "taxidermy-seasonal");
    }

    private void Drop(BEMount be)
    {
        known.Remove(be);
        RemoveRenderer(be);
    }

    private void RemoveRenderer(BEMount be)
    {
        if (!renderers.Remove(be, out var renderer)) return;
        capi.Event.UnregisterRenderer(renderer, EnumRenderStage.Opaque);
        renderer.Dispose();
    }

    private void Clear()
    {
        // A copy of the keys, since RemoveRenderer removes entries from the dictionary.
        foreach (var be in renderers.Keys.ToArray()) RemoveRenderer(be);
        known.Clear();
        // The hooks are static and would otherwise keep calling into this instance after leaving
        // the world.
        BEMount.HeadChanged -= OnHeadChanged;
        BEMount.MountGone -= Drop;
        BEMount.DrawHeadSeparately = null;
        drawing = seasonOn = false;
    }

    public override void Dispose()
    {
        // capi is only set on the client, so the server side never touches the client hooks.
        if (capi != null) Clear();
        base.Dispose();
    }
}
