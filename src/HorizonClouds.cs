/*
 * Harmony prefixes on the game's cloud map and weather regions reach this instance through one
 * static field. A one-second tick refreshes the home region, calendar times, climate and the
 * lazily built far-sky model. The prefixes then either run the original method (by returning true)
 * or supply their own result. Thickness is sampled first for each tile and cached per thread.
 * Opaqueness, thin mode and undulation reuse that sample, and brightness is passed on to the home
 * region.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace BravaNix.Horizons;

// Feeds the built-in cloud renderer from the far-sky model: the cloud tile cache
// is widened to the distant ring, and the dummy regions beyond the player's own
// answer from the far sky instead.
public sealed class HorizonClouds : IDisposable
{
    const string harmonyId = "aegishorizons.clouds";

    /// <summary>
    /// Static because the Harmony prefixes are static methods; each one reads it once into a local
    /// so that a Dispose in between does not leave it null mid-call.
    /// </summary>
    static HorizonClouds active;

    readonly ICoreClientAPI api;
    readonly HorizonSettings settings;
    readonly WeatherSystemClient weather;
    readonly HarmonyLib.Harmony harmony = new(harmonyId);
    readonly long tickId;

    /// <summary>
    /// Volatile so the patched methods see the tick's latest reference; null makes every region
    /// prefix fall back to the original.
    /// </summary>
    volatile WeatherSimulationRegion home;
    /// <summary>
    /// Last tile position passed to the cloud cache refresh, used as the wind shift when sampling
    /// the far sky.
    /// </summary>
    volatile Vec3i tileOffset;
    HorizonFarSky sky;
    double noiseTime;
    double totalHours;

    public HorizonClouds(ICoreClientAPI api, HorizonSettings settings)
    {
        this.api = api;
        this.settings = settings;
        weather = api.ModLoader.GetModSystem<WeatherSystemClient>(true);
        // Set before patching, because a prefix can fire as soon as its patch is in place.
        active = this;

        try
        {
            Type region = typeof(WeatherSimulationRegion);
            harmony.Patch(AccessTools.Method(typeof(FluffyClouds.CloudRendererMap), nameof(FluffyClouds.CloudRendererMap.InitCloudTiles)),
                prefix: new HarmonyMethod(typeof(HorizonClouds), nameof(widen)));
            harmony.Patch(AccessTools.Method(region, nameof(WeatherSimulationRegion.EnsureCloudTileCacheIsFresh)),
                prefix: new HarmonyMethod(typeof(HorizonClouds), nameof(trackWind)));
            harmony.Patch(AccessTools.Method(region, nameof(WeatherSimulationRegion.GetBlendedCloudThicknessAt)),
                prefix: new HarmonyMethod(typeof(HorizonClouds), nameof(thickness)));
            harmony.Patch(AccessTools.Method(region, nameof(WeatherSimulationRegion.GetBlendedCloudOpaqueness)),
                prefix: new HarmonyMethod(typeof(HorizonClouds), nameof(opaqueness)));
            harmony.Patch(AccessTools.Method(region, nameof(WeatherSimulationRegion.GetBlendedCloudBrightness)),
                prefix: new HarmonyMethod(typeof(HorizonClouds), nameof(brightness)));
            harmony.Patch(AccessTools.Method(region, nameof(WeatherSimulationRegion.GetBlendedThinCloudModeness)),
                prefix: new HarmonyMethod(typeof(HorizonClouds), nameof(thinness)));
            harmony.Patch(AccessTools.Method(region, nameof(WeatherSimulationRegion.GetBlendedUndulatingCloudModeness)),
                prefix: new HarmonyMethod(typeof(HorizonClouds), nameof(undulation)));
        }
        catch (Exception exception)
        {
            api.Logger.Warning("[Aegis Horizons] Distant clouds are unavailable: {0}", exception.Message);
            // Removes whatever patches were applied before the failure, so clouds never run with
            // only part of the replacement active.
            harmony.UnpatchAll(harmonyId);
        }

        tickId = api.Event.RegisterGameTickListener(tick, 1000);
    }

    void tick(float dt)
    {
        var player = api.World.Player?.Entity?.Pos;
        if (player == null) return;

        var size = api.World.BlockAccessor.RegionSize;
        // Only the overworld dimension with the feature enabled gets a home region; otherwise the
        // dummy regions keep their own answers.
        home = settings.Enabled && player.Dimension == 0
            ? weather.getOrCreateWeatherSimForRegion((int)player.X / size, (int)player.Z / size)
            : null;
        noiseTime = api.World.Calendar.TotalDays / 10.0;
        totalHours = api.World.Calendar.TotalHours;

        if (weather.WeatherConfigs == null) return;
        int pad = WeatherPattern.NoisePadding;
        // Cloud tiles across one region plus noise padding on both sides; for example a region of
        // 512 blocks, 50-block tiles and padding 2 give ceil(10.24) = 11 + 4 = 15 tiles and centre
        // 7.
        int tiles = (int)Math.Ceiling((float)size / weather.CloudTileSize) + 2 * pad;
        int centre = tiles / 2;

        // Built once, after weather configs exist; the tile scale and centre are fixed at that
        // moment.
        sky ??= new HorizonFarSky(weather.WeatherConfigs, api.World.Seed,
            size / (double)weather.CloudTileSize, centre);

        var climate = api.World.BlockAccessor.GetClimateAt(player.AsBlockPos);
        if (climate != null) sky.SetClimate(climate.Rainfall, climate.Temperature);
    }

    static void widen(ref int viewDistance)
    {
        var clouds = active;
        // A void prefix with a ref argument, so the original still runs but with at least twice
        // the configured distance, e.g. 8 becomes 16.
        if (clouds is { settings.Enabled: true })
            viewDistance = Math.Max(viewDistance, clouds.settings.Distance * 2);
    }

    static void trackWind(Vec3i tilePos)
    {
        // The original refresh still runs; this only records its tile position.
        if (active is { } clouds) clouds.tileOffset = tilePos;
    }

    // Only dummy regions answer from the far sky; real simulations get null.
    static WeatherSimulationRegion getHome(WeatherSimulationRegion region)
        => region.IsDummy ? active?.home : null;

    // Thickness is asked first for each cloud tile; its sample is kept per thread
    // and feeds the lookups that follow for the same tile.
    [ThreadStatic] static (int X, int Z)? sampledTile;
    [ThreadStatic] static HorizonFarSky.Cell sampled;

    static bool thickness(WeatherSimulationRegion __instance, int cloudTilePosX, int cloudTilePosZ, ref double __result)
    {
        var clouds = active;
        var tile = clouds?.tileOffset;
        if (clouds?.sky == null || getHome(__instance) == null || tile == null)
            return true;

        // A repeated tile on the same thread reuses the sample; a new tile, or a thread with no
        // sample yet, calls Sample once.
        if (sampledTile != (cloudTilePosX, cloudTilePosZ))
        {
            sampled = clouds.sky.Sample(cloudTilePosX, cloudTilePosZ, tile.X, tile.Z,
                clouds.totalHours, clouds.noiseTime);
            sampledTile = (cloudTilePosX, cloudTilePosZ);
        }
        __result = sampled.Thickness;
        return false;
    }

    static bool opaqueness(WeatherSimulationRegion __instance, ref double __result)
    {
        // Takes the sample from the last thickness call on this thread without checking its tile,
        // so it relies on thickness being asked first.
        if (getHome(__instance) == null || sampledTile == null) return true;
        __result = sampled.Opaqueness;
        return false;
    }

    static bool brightness(WeatherSimulationRegion __instance, float b, ref double __result)
    {
        var home = getHome(__instance);
        if (home == null) return true;
        // The home region is a real simulation, so getHome returns null for it and this call runs
        // the original method rather than recursing.
        __result = home.GetBlendedCloudBrightness(b);
        return false;
    }

    static bool thinness(WeatherSimulationRegion __instance, ref double __result)
    {
        if (getHome(__instance) == null || sampledTile == null) return true;
        __result = sampled.ThinMode;
        return false;
    }

    static bool undulation(WeatherSimulationRegion __instance, ref double __result)
    {
        if (getHome(__instance) == null || sampledTile == null) return true;
        __result = sampled.UndulatingMode;
        return false;
    }

    public void Dispose()
    {
        // Stopping the tick, removing the patches and clearing active restore the unpatched
        // behaviour for any later calls.
        api.Event.UnregisterGameTickListener(tickId);
        harmony.UnpatchAll(harmonyId);
        active = null;
    }
}
