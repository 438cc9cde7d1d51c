// Stand-in for the game: weather patterns, weather simulation regions and the cloud renderer's
// tile grid, as far as the mod's cloud patches reach.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace Vintagestory.GameContent
{
    public sealed class NoiseConfig { public double[] Amplitudes = [], Frequencies = []; }

    public sealed class WeatherCloudConfig
    {
        public NoiseConfig LocationalThickness;
        public NatFloat BaseThickness, ThicknessMul, Opaqueness, Brightness, ThinCloudMode, UndulatingCloudMode;
    }

    public sealed class WeatherPatternConfig
    {
        public string Code;
        public float Weight = 1, MinRain, MaxRain = 1, MinTemp = -50, MaxTemp = 50;
        public WeatherCloudConfig Clouds;
        /// <summary>The pattern's weight inside its climate range, zero outside.</summary>
        public float getWeight(float rainfall, float temperature)
            => rainfall >= MinRain && rainfall <= MaxRain && temperature >= MinTemp && temperature <= MaxTemp ? Weight : 0;
    }

    public static class WeatherPattern
    {
        public const int NoisePadding = 4;
    }

    /// <summary>
    /// A region's weather. A real region simulates a pattern rolled from the climate at the player,
    /// with its own place in each value's range; a dummy answers flat built-in values.
    /// </summary>
    public sealed class WeatherSimulationRegion
    {
        public readonly bool IsDummy;
        public readonly int RegionX, RegionZ;
        readonly WeatherSystemClient system;
        public WeatherSimulationRegion(WeatherSystemClient system, int regionX, int regionZ, bool dummy)
        {
            this.system = system; RegionX = regionX; RegionZ = regionZ; IsDummy = dummy;
        }
        public Vec3i CachedTilePos;
        /// <summary>The simulated pattern (-1 for none) and the region's roll u in [0,1] within each range.</summary>
        public int Pattern = -1;
        double u;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnsureCloudTileCacheIsFresh(Vec3i tilePos)
        {
            CachedTilePos = tilePos;
            if (!IsDummy) (Pattern, u) = system.Roll(RegionX, RegionZ);
        }

        double value(Func<WeatherCloudConfig, NatFloat> pick, double fallback)
            => Pattern >= 0 && system.WeatherConfigs[Pattern].Clouds is { } clouds && pick(clouds) is { } value ? value.avg + value.var * (2 * u - 1) : fallback;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetBlendedCloudThicknessAt(int cloudTilePosX, int cloudTilePosZ) => IsDummy ? 0
            : Math.Clamp(value(c => c.BaseThickness, 0) + system.LocationalNoise(Pattern, CachedTilePos.X + cloudTilePosX, CachedTilePos.Z + cloudTilePosZ), 0, 1) * value(c => c.ThicknessMul, 1);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetBlendedCloudOpaqueness() => IsDummy ? 0 : value(c => c.Opaqueness, 0);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetBlendedCloudBrightness(float b) => IsDummy ? b : b * value(c => c.Brightness, 1);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetBlendedThinCloudModeness() => IsDummy ? 0 : value(c => c.ThinCloudMode, 0);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetBlendedUndulatingCloudModeness() => IsDummy ? 0 : value(c => c.UndulatingCloudMode, 0);
    }

    public sealed class WeatherSystemClient : ModSystem
    {
        public WeatherPatternConfig[] WeatherConfigs;
        public int CloudTileSize = 50;
        public readonly Dictionary<(int, int), WeatherSimulationRegion> Regions = [];
        /// <summary>The region the player stands in; regions next to it are simulated too, the rest are dummies.</summary>
        public (int X, int Z) PlayerRegion => player == null ? (0, 0) : ((int)Math.Floor(player.X / regionSize), (int)Math.Floor(player.Z / regionSize));
        Vintagestory.API.Common.Entities.EntityPos player;
        public ClimateCondition Climate = new() { Rainfall = 0.5f, Temperature = 10 };
        public FluffyClouds.CloudRendererMap Renderer;
        /// <summary>The running or last tile refresh: the renderer fills its tiles off the main thread, so frames stay fast.</summary>
        public Task Refresh;
        public double RefreshMilliseconds, TotalHours;
        int seed, regionSize = 512;
        SimplexNoise[] noise = [];
        long nextTick;

        /// <summary>Patterns from the game's assets; the cloud renderer is built once the world is loaded.</summary>
        public override void StartClientSide(ICoreClientAPI api)
        {
            WeatherConfigs = api.Assets.TryGet(new AssetLocation("game", "config/weatherpatterns.json"))?.ToObject<WeatherPatternConfig[]>() ?? [];
            api.Event.LevelFinalize += () =>
            {
                seed = api.World.Seed;
                player = api.World.Player.Entity.Pos;
                regionSize = api.World.BlockAccessor.RegionSize;
                noise = WeatherConfigs.Select((p, i) => p.Clouds?.LocationalThickness is { } n ? new SimplexNoise(n.Amplitudes, n.Frequencies, seed + i) : null).ToArray();
                Renderer = new FluffyClouds.CloudRendererMap(this, regionSize);
                // The built-in clouds reach twice the block view distance.
                Renderer.InitCloudTiles(ClientSettings.ViewDistance * 2);
            };
        }

        /// <summary>Each frame of the client; once a second (less often while refreshes are slow, so they take at most a fifth of a core), when the last refresh is done: the climate at the player and a new tile refresh.</summary>
        public void Update(ClientMain game)
        {
            long now = game.Api.ElapsedMilliseconds;
            if (Renderer == null || now < nextTick || Refresh is { IsCompleted: false }) return;
            nextTick = now + Math.Max(1000, (long)(4 * RefreshMilliseconds));
            var pos = game.Player.Entity.Pos;
            Climate = game.BlockAccessor.GetClimateAt(pos.AsBlockPos);
            TotalHours = game.Calendar.TotalHours;
            double x = pos.X, z = pos.Z;
            Refresh = Task.Run(() =>
            {
                var clock = Stopwatch.StartNew();
                Renderer.UpdateTiles(x, z);
                RefreshMilliseconds = clock.Elapsed.TotalMilliseconds;
            });
        }

        public override void Dispose() => Refresh?.Wait();

        public WeatherSimulationRegion getOrCreateWeatherSimForRegion(int regionX, int regionZ)
        {
            bool dummy = Math.Abs(regionX - PlayerRegion.X) > 1 || Math.Abs(regionZ - PlayerRegion.Z) > 1;
            lock (Regions)
            {
                if (Regions.TryGetValue((regionX, regionZ), out var region) && region.IsDummy == dummy) return region;
                return Regions[(regionX, regionZ)] = new WeatherSimulationRegion(this, regionX, regionZ, dummy);
            }
        }

        /// <summary>A region's pattern for the current 8-hour slot, drawn by the climate weights, and its roll.</summary>
        public (int Pattern, double U) Roll(int regionX, int regionZ)
        {
            var random = new Random(seed ^ regionX * 73856093 ^ regionZ * 19349663 ^ (int)(TotalHours / 8) * 83492791);
            double ticket = random.NextDouble() * WeatherConfigs.Sum(p => p.getWeight(Climate.Rainfall, Climate.Temperature)), u = random.NextDouble();
            for (int i = 0; i < WeatherConfigs.Length; i++)
                if ((ticket -= WeatherConfigs[i].getWeight(Climate.Rainfall, Climate.Temperature)) < 0) return (i, u);
            return (WeatherConfigs.Length - 1, u);
        }

        /// <summary>The pattern's locational thickness noise at a world tile, drifting by 0.1 a day.</summary>
        public double LocationalNoise(int pattern, int tileX, int tileZ)
            => pattern >= 0 && noise.Length > pattern && noise[pattern] != null ? noise[pattern].Noise(tileX / 20.0, tileZ / 20.0, TotalHours / 240) : 0;

        /// <summary>The renderer's figures for the host's stats: the grid, far (dummy) and real tiles, the player's tile.</summary>
        public string Describe()
        {
            var map = Renderer;
            if (map == null) return "clouds: no renderer";
            Refresh?.Wait();
            var lines = new List<string> { $"clouds: grid {map.TilesPerSide}x{map.TilesPerSide} tiles of {CloudTileSize} blocks, view distance {map.ViewDistance}, refresh {RefreshMilliseconds:0} ms; climate at the player: rainfall {Climate.Rainfall:0.00}, temperature {Climate.Temperature:0.0}" };
            foreach (bool dummy in new[] { true, false })
            {
                var tiles = Enumerable.Range(0, map.FromDummy.Length).Where(i => map.FromDummy[i] == dummy).ToArray();
                string range(string name, double[] values) => tiles.Length == 0 ? "" :
                    $", {name} {tiles.Min(i => values[i]):0.000}..{tiles.Max(i => values[i]):0.000} ({tiles.Select(i => values[i]).Distinct().Count()} distinct)";
                lines.Add($"clouds {(dummy ? "far (dummy)" : "real")} tiles: {tiles.Length}" + range("thickness", map.Thickness) + range("opaqueness", map.Opaqueness)
                    + range("brightness", map.Brightness) + range("thin", map.Thin) + range("undulating", map.Undulating));
            }
            int c = map.TilesPerSide / 2 * (map.TilesPerSide + 1);
            var home = Regions.GetValueOrDefault(PlayerRegion);
            lines.Add($"clouds player's tile: region {PlayerRegion.X},{PlayerRegion.Z} ({(home?.IsDummy ?? true ? "dummy" : "simulated")}, pattern {(home?.Pattern >= 0 ? WeatherConfigs[home.Pattern].Code : "none")}): thickness {map.Thickness[c]:0.000}, opaqueness {map.Opaqueness[c]:0.000}, brightness {map.Brightness[c]:0.000}, thin {map.Thin[c]:0.000}, undulating {map.Undulating[c]:0.000}");
            return string.Join(Environment.NewLine, lines);
        }
    }

    public class FluffyClouds
    {
        /// <summary>The cloud renderer's tile grid around the player; every tile reads its values from the region covering it.</summary>
        public sealed class CloudRendererMap(WeatherSystemClient weather, int regionSize)
        {
            public int ViewDistance, TilesPerSide;
            public double[] Thickness = [], Opaqueness = [], Brightness = [], Thin = [], Undulating = [];
            public bool[] FromDummy = [];

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void InitCloudTiles(int viewDistance)
            {
                ViewDistance = viewDistance;
                TilesPerSide = 2 * (int)Math.Ceiling(viewDistance / (double)weather.CloudTileSize) + 1;
                int count = TilesPerSide * TilesPerSide;
                Thickness = new double[count]; Opaqueness = new double[count]; Brightness = new double[count];
                Thin = new double[count]; Undulating = new double[count]; FromDummy = new bool[count];
            }

            /// <summary>A tick: each region's cache is refreshed, then each tile asks the region covering its centre.</summary>
            public void UpdateTiles(double playerX, double playerZ)
            {
                int half = TilesPerSide / 2, size = weather.CloudTileSize;
                int originX = (int)Math.Floor(playerX / size) - half, originZ = (int)Math.Floor(playerZ / size) - half;
                var tilePos = new Vec3i(originX, 0, originZ);
                var refreshed = new HashSet<WeatherSimulationRegion>();
                for (int x = 0; x < TilesPerSide; x++)
                    for (int z = 0; z < TilesPerSide; z++)
                    {
                        int tileX = originX + x, tileZ = originZ + z;
                        var region = weather.getOrCreateWeatherSimForRegion((int)Math.Floor((tileX + 0.5) * size / regionSize), (int)Math.Floor((tileZ + 0.5) * size / regionSize));
                        if (refreshed.Add(region)) region.EnsureCloudTileCacheIsFresh(tilePos);
                        int i = x * TilesPerSide + z;
                        Thickness[i] = region.GetBlendedCloudThicknessAt(x, z);
                        Opaqueness[i] = region.GetBlendedCloudOpaqueness();
                        Brightness[i] = region.GetBlendedCloudBrightness(1);
                        Thin[i] = region.GetBlendedThinCloudModeness();
                        Undulating[i] = region.GetBlendedUndulatingCloudModeness();
                        FromDummy[i] = region.IsDummy;
                    }
            }
        }
    }
}
