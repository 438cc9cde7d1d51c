/*
 * Registers the protocol messages on both client and server, then on the client alone builds every
 * horizon part from one validated settings object and wires them to the game. The single
 * HorizonClient is shared: it receives the tick, level finalize and shader reload events, and
 * renders the Opaque, OIT and ShadowFar stages itself, while HorizonWaterDepth forwards the Before
 * stage to it. Projection, debug boxes, dialog and tutorial read state from that client, and every
 * change made by hotkey, command or dialog goes through save, which validates the settings before
 * writing them. Dispose undoes the same registrations before releasing the parts.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace BravaNix.Horizons;

/// <summary>Client-owned settings, diagnostics, settings window and tutorial for aegishorizons.</summary>
public sealed class HorizonSystem : ModSystem
{
    ICoreClientAPI api;
    HorizonClient client;
    HorizonSettings settings;
    HorizonDialog dialog;
    HorizonProjection projection;
    HorizonWaterDepth waterDepth;
    HorizonDebugBoxes debugBoxes;
    HorizonClouds clouds;
    /// <summary>
    /// Handle returned by RegisterGameTickListener, kept so Dispose can remove the 250 ms tick.
    /// </summary>
    long tickId;

    /// <summary>Load order among mod systems.</summary>
    public override double ExecuteOrder() => .8;

    /// <summary>Register protocol messages identically on both sides without creating host state.</summary>
    public override void Start(ICoreAPI api) =>
        HorizonProtocol.Register(api.Network.RegisterChannel(HorizonProtocol.Channel));

    /// <summary>Create settings, receiver, renderers and diagnostics commands and install hotkeys.</summary>
    public override void StartClientSide(ICoreClientAPI api)
    {
        this.api = api;
        // A missing or unreadable config yields null here, so defaults are used; Validate then
        // clamps the values before any part reads them.
        settings = api.LoadModConfig<HorizonSettings>("aegishorizons.json") ?? new HorizonSettings();
        settings.Validate();
        client = new HorizonClient(api, settings);
        // Horizon clouds are skipped when GhostChunks is installed.
        if (!api.ModLoader.IsModEnabled("ghostchunks"))
            clouds = new HorizonClouds(api, settings);
        projection = new HorizonProjection(api, settings, client);
        waterDepth = new HorizonWaterDepth(client);
        debugBoxes = new HorizonDebugBoxes(api);
        // Set after construction, so the client must not need debug boxes inside its constructor.
        client.DebugBoxes = debugBoxes;
        // Status is passed as a delegate so the dialog shows the client's current status each time
        // it reads it, not a copy.
        dialog = new HorizonDialog(api, settings, save, () => client.Status);
        // The client starts only once the level is finalized, not here during client startup.
        api.Event.LevelFinalize += client.Start;
        api.Event.ReloadShader += client.ReloadShaders;
        api.Event.RegisterRenderer(waterDepth, EnumRenderStage.Before, "aegishorizons-water-depth");
        // The same client instance is registered for three stages, and with the water depth
        // forwarder, a fourth, so its OnRenderFrame must branch on the stage it is given.
        api.Event.RegisterRenderer(client, EnumRenderStage.Opaque, "aegishorizons");
        api.Event.RegisterRenderer(client, EnumRenderStage.OIT, "aegishorizons-water");
        api.Event.RegisterRenderer(client, EnumRenderStage.ShadowFar, "aegishorizons-shadow");
        api.Event.RegisterRenderer(projection, EnumRenderStage.Before, "aegishorizons-projection");
        api.Event.RegisterRenderer(debugBoxes, EnumRenderStage.AfterOIT, "aegishorizons-debug");
        // Fires every 250 ms; the id is needed to unregister it on dispose.
        tickId = api.Event.RegisterGameTickListener(client.Tick, 250);

        // The settings hotkey below uses the same key H and differs only by one extra modifier
        // flag, so the two must keep distinct modifiers.
        api.Input.RegisterHotKey("aegishorizons-toggle", "aegishorizons:toggle", GlKeys.H, HotkeyType.CharacterControls, false, true);
        api.Input.SetHotKeyHandler("aegishorizons-toggle", _ =>
        {
            // The new state is persisted immediately, so it survives a restart.
            settings.Enabled = !settings.Enabled; save();
            api.ShowChatMessage(Lang.Get(settings.Enabled ? "aegishorizons:enabled" : "aegishorizons:disabled"));
            return true;
        });
        api.Input.RegisterHotKey("aegishorizons-settings", "aegishorizons:settings", GlKeys.H, HotkeyType.CharacterControls, false, true, true);
        api.Input.SetHotKeyHandler("aegishorizons-settings", _ =>
        {
            if (dialog.IsOpened()) dialog.TryClose(); else dialog.TryOpen();
            return true;
        });
        var tutorial = new HorizonTutorial(api, client);
        // The tutorial rebuilds its steps whenever server info arrives, because its steps depend
        // on readiness and the maximum distance.
        client.InfoReceived += tutorial.Refresh;
        api.ModLoader.GetModSystem<ModSystemTutorial>(true).Tutorials[HorizonTutorial.Code] = tutorial;
        // The tutorial link only marks the current display-only step as skipped; the step
        // completes on the next inventory check.
        api.RegisterLinkProtocol(HorizonTutorial.LinkProtocol, _ => tutorial.SkipCurrent());

        // Distance and quality are set raw, then validated before the reply, so the echoed value
        // is the clamped one; save validates again, which changes nothing.
        api.ChatCommands.Create("aegishorizons").WithDescription("Aegis Horizons settings and status.")
            .HandleWith(_ => TextCommandResult.Success(client.Status))
            .BeginSubCommand("settings").WithDescription("Open horizon settings.")
                .HandleWith(_ => { dialog.TryOpen(); return TextCommandResult.Success(""); }).EndSubCommand()
            .BeginSubCommand("toggle").WithDescription("Toggle distant terrain.")
                .HandleWith(_ => { settings.Enabled = !settings.Enabled; save(); return TextCommandResult.Success(Lang.Get(settings.Enabled ? "aegishorizons:enabled" : "aegishorizons:disabled")); }).EndSubCommand()
            .BeginSubCommand("distance").WithDescription("Set distant terrain range in blocks.")
                .WithArgs(api.ChatCommands.Parsers.Int("blocks"))
                .HandleWith(args => { settings.Distance = (int)args[0]; settings.Validate(); save(); return TextCommandResult.Success(Lang.Get("aegishorizons:distance", settings.Distance)); }).EndSubCommand()
            .BeginSubCommand("quality").WithDescription("Set terrain detail from 1 to 4.")
                .WithArgs(api.ChatCommands.Parsers.Int("quality"))
                .HandleWith(args => { settings.Quality = (int)args[0]; settings.Validate(); save(); return TextCommandResult.Success(Lang.Get("aegishorizons:quality", settings.Quality)); }).EndSubCommand()
            .BeginSubCommand("shadows").WithDescription("Toggle distant terrain shadows.")
                .HandleWith(_ => { settings.Shadows = !settings.Shadows; save(); return TextCommandResult.Success(Lang.Get(settings.Shadows ? "aegishorizons:shadows-on" : "aegishorizons:shadows-off")); }).EndSubCommand()
            .BeginSubCommand("debug").WithDescription("Show debug boxes for queued work or loaded tiles.")
                .WithArgs(api.ChatCommands.Parsers.WordRange("view", "queue", "tiles", "off"))
                .HandleWith(args => { var view = (string)args[0]; debugBoxes.Show(view is "queue" ? HorizonDebugView.Queue : view is "tiles" ? HorizonDebugView.Tiles : HorizonDebugView.Off); return TextCommandResult.Success(Lang.Get("aegishorizons:debug-" + view)); }).EndSubCommand();
    }

    /// <summary>Persist settings and apply their acceptance ceilings.</summary>
    void save()
    {
        // Validating before storing means the file never holds values outside the accepted limits.
        settings.Validate();
        api.StoreModConfig(settings, "aegishorizons.json");
    }

    /// <summary>Unregister owned callbacks and release resources on reload or exit.</summary>
    public override void Dispose()
    {
        // On the server, or if client startup never ran, nothing was registered, so there is
        // nothing to undo.
        if (api == null || client == null) return;
        api.Event.UnregisterGameTickListener(tickId);
        api.Event.LevelFinalize -= client.Start;
        api.Event.ReloadShader -= client.ReloadShaders;
        // Each registration from StartClientSide is mirrored here, so renderers stop receiving
        // frames before their resources are disposed.
        api.Event.UnregisterRenderer(waterDepth, EnumRenderStage.Before);
        api.Event.UnregisterRenderer(client, EnumRenderStage.Opaque);
        api.Event.UnregisterRenderer(client, EnumRenderStage.OIT);
        api.Event.UnregisterRenderer(client, EnumRenderStage.ShadowFar);
        api.Event.UnregisterRenderer(projection, EnumRenderStage.Before);
        api.Event.UnregisterRenderer(debugBoxes, EnumRenderStage.AfterOIT);
        debugBoxes?.Dispose();
        // Clouds stay null when GhostChunks is enabled, hence the null-conditional call.
        clouds?.Dispose();
        projection?.Dispose();
        dialog?.Dispose();
        client.Dispose();
        // Clearing the client makes a second Dispose call return at the guard.
        client = null;
    }
}
