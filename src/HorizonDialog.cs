/*
 * Builds the settings window afresh on each open, and writes every control change straight into
 * the shared HorizonSettings object before calling the supplied save callback. Controls are
 * composed first and only then looked up by their string keys to load current values and slider
 * ranges, so the keys given when adding and when fetching each control must match. The status text
 * is taken from the status callback at open time and is not refreshed while the window stays open.
 */
using System;

using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Common;

namespace BravaNix.Horizons;

public sealed class HorizonDialog : GuiDialog {

  private readonly HorizonSettings settings;
  private readonly Action save;
  private readonly Func<string> status;

  public override string ToggleKeyCombinationCode => "aegishorizons-settings";

  public HorizonDialog(ICoreClientAPI api, HorizonSettings settings, Action save, Func<string> status)
      : base(api) {

    this.settings = settings;
    this.save = save;
    this.status = status;
  }

  public override void OnGuiOpened() {

    // Disposes the composer from the previous opening so the layout and the status text are
    // rebuilt every time.
    SingleComposer?.Dispose();

    ElementBounds bounds = ElementBounds.Fixed(0, 0, 470, 385).WithFixedPadding(GuiStyle.ElementToDialogPadding);
    SingleComposer = capi.Gui.CreateCompo("aegishorizons-settings", ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle))
        .AddShadedDialogBG(bounds)
        .AddDialogTitleBar(Lang.Get("aegishorizons:title"), () => TryClose())
        .BeginChildElements(bounds)
        .AddStaticText(Lang.Get("aegishorizons:render-label"), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, 38, 340, 25))
        .AddSwitch(value => {

          // A toggle takes effect and is saved at once; there is no apply or cancel step.
          settings.Enabled = value;
          save();
        }, ElementBounds.Fixed(405, 32, 35, 30), "enabled")
        .AddStaticText(Lang.Get("aegishorizons:distance-label"), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, 84, 180, 25))
        .AddSlider(value => {

          // Sliders also save on every value they report, so one drag can call save many times.
          settings.Distance = value;
          save();
          return true;
        }, ElementBounds.Fixed(190, 80, 250, 25), "distance")
        .AddStaticText(Lang.Get("aegishorizons:quality-label"), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, 125, 180, 25))
        .AddSlider(value => {

          settings.Quality = value;
          save();
          return true;
        }, ElementBounds.Fixed(190, 121, 250, 25), "quality")
        .AddStaticText(Lang.Get("aegishorizons:detail-label"), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, 166, 180, 25))
        .AddSlider(value => {

          settings.DetailDistance = value;
          save();
          return true;
        }, ElementBounds.Fixed(190, 162, 250, 25), "detail")
        .AddStaticText(Lang.Get("aegishorizons:memory-label"), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, 207, 180, 25))
        .AddSlider(value => {

          settings.DetailMegabytes = value;
          save();
          return true;
        }, ElementBounds.Fixed(190, 203, 250, 25), "memory")
        .AddStaticText(Lang.Get("aegishorizons:terrain-memory-label"), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, 248, 180, 25))
        .AddSlider(value => {

          settings.TerrainMegabytes = value;
          save();
          return true;
        }, ElementBounds.Fixed(190, 244, 250, 25), "terrainMemory")
        .AddStaticText(status(), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, 290, 440, 70))
        .EndChildElements()
        .Compose();

    // Values are pushed after Compose because the elements only exist once composed. Each range is
    // min, max, step, so distance moves in 512-block steps from 512 to 32768 and quality covers 1
    // to 4.
    SingleComposer.GetSwitch("enabled").SetValue(settings.Enabled);
    SingleComposer.GetSlider("distance").SetValues(settings.Distance, 512, 32768, 512, Lang.Get("aegishorizons:blocks-unit"));
    // Quality is cast to int to fit the slider's integer value.
    SingleComposer.GetSlider("quality").SetValues((int)settings.Quality, 1, 4, 1, "");
    SingleComposer.GetSlider("detail").SetValues(settings.DetailDistance, 128, 4096, 128, Lang.Get("aegishorizons:blocks-unit"));
    // Detail memory can go down to 0, while terrain memory keeps a floor of 16 MB and moves in 16
    // MB steps.
    SingleComposer.GetSlider("memory").SetValues(settings.DetailMegabytes, 0, 1024, 32, Lang.Get("aegishorizons:megabytes-unit"));
    SingleComposer.GetSlider("terrainMemory").SetValues(settings.TerrainMegabytes, 16, 512, 16, Lang.Get("aegishorizons:megabytes-unit"));
  }
}
