// Stand-in for the game: weather patterns, weather simulation regions and the cloud renderer's
// tile grid, as far as the mod's cloud patches reach.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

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
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnsureCloudTileCacheIsFresh(Vec3i tilePos) => CachedTilePos = tilePos;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetBlendedCloudThicknessAt(int cloudTilePosX, int cloudTilePosZ) => IsDummy ? 0 : system.PatternValue(this, c => c.BaseThickness);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetBlendedCloudOpaqueness() => IsDummy ? 0 : system.PatternValue(this, c => c.Opaqueness);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetBlendedCloudBrightness(float b) => IsDummy ? b : b * system.PatternValue(this, c => c.Brightness, 1);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetBlendedThinCloudModeness() => IsDummy ? 0 : system.PatternValue(this, c => c.ThinCloudMode);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetBlendedUndulatingCloudModeness() => IsDummy ? 0 : system.PatternValue(this, c => c.UndulatingCloudMode);
    }

    public sealed class WeatherSystemClient : ModSystem
    {
        public WeatherPatternConfig[] WeatherConfigs;
        public int CloudTileSize = 50;
        public readonly Dictionary<(int, int), WeatherSimulationRegion> Regions = [];
        /// <summary>The region the player stands in; regions next to it are simulated too, the rest are dummies.</summary>
        public (int X, int Z) PlayerRegion;
        public ClimateCondition Climate = new() { Rainfall = 0.5f, Temperature = 10 };

        /// <summary>Each frame of the client: the climate at the player and the cloud renderer's tiles.</summary>
        public void Update(Vintagestory.Client.NoObf.ClientMain game) { }

        public WeatherSimulationRegion getOrCreateWeatherSimForRegion(int regionX, int regionZ)
        {
            bool dummy = Math.Abs(regionX - PlayerRegion.X) > 1 || Math.Abs(regionZ - PlayerRegion.Z) > 1;
            if (Regions.TryGetValue((regionX, regionZ), out var region) && region.IsDummy == dummy) return region;
            return Regions[(regionX, regionZ)] = new WeatherSimulationRegion(this, regionX, regionZ, dummy);
        }

        /// <summary>The climate-weighted average of a cloud value over the patterns.</summary>
        public double PatternValue(WeatherSimulationRegion region, Func<WeatherCloudConfig, NatFloat> value, double fallback = 0)
        {
            double total = 0, sum = 0;
            foreach (var pattern in WeatherConfigs ?? [])
            {
                var weight = pattern.getWeight(Climate.Rainfall, Climate.Temperature);
                var natFloat = pattern.Clouds == null ? null : value(pattern.Clouds);
                total += weight;
                sum += weight * (natFloat?.avg ?? fallback);
            }
            return total > 0 ? sum / total : fallback;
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

            /// <summary>A tick: each region's cache is refreshed, then each tile asks its region.</summary>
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
                        var region = weather.getOrCreateWeatherSimForRegion((int)Math.Floor(tileX * (double)size / regionSize), (int)Math.Floor(tileZ * (double)size / regionSize));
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
