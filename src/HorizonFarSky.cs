/*
 * Estimates cloud properties for distant tiles without running live weather. Each square region of
 * regionTiles tiles draws one weather pattern per 8-hour slot from a hash of its coordinates, the
 * slot and the seed, weighted by the climate weights set through SetClimate. Sample blends the
 * four nearest regions with smootherstep weights, cross-fades into the next slot over the last two
 * hours, and adds per-pattern noise to thickness. SetClimate has to run before Sample, because
 * pattern choice reads those weights.
 */
using System;

using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace BravaNix.Horizons;

public sealed class HorizonFarSky(
    WeatherPatternConfig[] patterns,
    int seed,
    double regionTiles,
    int noiseCenter) {

  /// <summary>
  /// The shares across regions and slots sum to one, so each field is a weighted mean; patterns
  /// without cloud config add nothing and pull the result toward zero.
  /// </summary>
  public readonly record struct Cell(
      double Thickness,
      double Opaqueness,
      double ThinMode,
      double UndulatingMode);

  private const double slotHours = 8;
  private const double noiseScale = 20;

  private readonly WeatherPatternConfig[] patterns = patterns;
  private readonly float[] weights = new float[patterns.Length];
  private readonly SimplexNoise[] noise = createNoise(patterns, seed);
  private readonly int seed = seed;
  private readonly double regionTiles = regionTiles;
  private readonly int noiseCenter = noiseCenter;
  private float totalWeight;

  private static SimplexNoise[] createNoise(WeatherPatternConfig[] patterns, int seed) {

    SimplexNoise[] result = new SimplexNoise[patterns.Length];
    for (int index = 0; index < patterns.Length; ++index) {

      // Patterns without locational thickness keep a null entry and add zero noise in Sample.
      NoiseConfig config = patterns[index].Clouds?.LocationalThickness;
      if (config != null) {
        result[index] = new SimplexNoise(config.Amplitudes, config.Frequencies, seed + index + 1512);
      }
    }
    return result;
  }

  public void SetClimate(float rainfall, float temperature) {

    float total = 0;
    for (int index = 0; index < patterns.Length; ++index) {

      weights[index] = patterns[index].getWeight(rainfall, temperature);
      total += weights[index];
    }
    totalWeight = total;
  }

  public Cell Sample(int tileX, int tileZ, int offsetX, int offsetZ, double totalHours, double noiseTime) {

    double xRegion = tileX / regionTiles;
    double zRegion = tileZ / regionTiles;
    int left = (int)Math.Round(xRegion);
    int bottom = (int)Math.Round(zRegion);
    // Region r is centred at r + 0.5 in region units. With regionTiles 16 and tileX 20, xRegion is
    // 1.25 and left is 1, and Smootherstep(0.75) is about 0.896, so region 1 gets about 0.896 of
    // the weight and region 0 the rest.
    double xBlend = GameMath.Smootherstep(xRegion - left + 0.5);
    double zBlend = GameMath.Smootherstep(zRegion - bottom + 0.5);
    double nx = (tileX + offsetX - noiseCenter) / noiseScale;
    double nz = (tileZ + offsetZ - noiseCenter) / noiseScale;
    double thickness = 0, opaqueness = 0, thin = 0, undulating = 0;

    void add(int rx, int rz, int slot, double share) {

      uint roll = hash(rx, rz, slot);
      int pattern = getPattern(roll);
      WeatherCloudConfig clouds = patterns[pattern].Clouds;
      if (clouds == null) {
        return;
      }

      // Bits 8 to 17 of the roll give a position u in 0..1, shared by all four fields of that
      // region and slot.
      double u = ((roll >> 8) & 1023U) / 1023.0;
      double locationalNoise = noise[pattern] == null
        ? 0
        : GameMath.Clamp(noise[pattern].Noise(nx, nz, noiseTime), 0, 1);
      thickness += share * GameMath.Clamp(getValue(clouds.BaseThickness, u, 0) + locationalNoise, 0, 1) * getValue(clouds.ThicknessMul, u, 1);
      opaqueness += share * getValue(clouds.Opaqueness, u, 0);
      thin += share * getValue(clouds.ThinCloudMode, u, 0);
      undulating += share * getValue(clouds.UndulatingCloudMode, u, 0);
    }

    for (int x = 0; x < 2; ++x) {
      for (int z = 0; z < 2; ++z) {

        double share = (x == 0 ? 1 - xBlend : xBlend) * (z == 0 ? 1 - zBlend : zBlend);
        if (share <= 0) {
          continue;
        }

        int rx = left - 1 + x;
        int rz = bottom - 1 + z;
        // The hashed offset shifts each region's slot boundaries, so neighbouring regions change
        // pattern at different times.
        double phase = totalHours / slotHours + (hash(rx, rz, 0) & 1023U) / 1024.0;
        int slot0 = (int)Math.Floor(phase);
        // Blend stays 0 for the first six hours of a slot, then ramps to 1; at phase 2.875, (0.875
        // - 0.75) / 0.25 gives 0.5, which mixes slots 2 and 3 equally.
        double blend = GameMath.Clamp((phase - slot0 - (slotHours - 2) / slotHours) / (2.0 / slotHours), 0, 1);
        add(rx, rz, slot0, share * (1 - blend));
        if (blend > 0) {
          add(rx, rz, slot0 + 1, share * blend);
        }
      }
    }
    return new Cell(thickness, opaqueness, thin, undulating);
  }

  private int getPattern(uint roll) {

    // The top 16 bits pick a point along the summed weights; if every weight is zero, the loop
    // falls through to the last pattern.
    float ticket = ((roll >> 16) / 65536f) * totalWeight;
    for (int index = 0; index < weights.Length; ++index) {
      ticket -= weights[index];
      if (ticket < 0) {
        return index;
      }
    }
    return weights.Length - 1;
  }

  /// <summary>
  /// Maps u linearly onto avg ± var, so u 0 gives avg - var and u 1 gives avg + var.
  /// </summary>
  private static double getValue(NatFloat value, double u, double fallback)
      => value == null ? fallback : value.avg + value.var * (2 * u - 1);

  private uint hash(int x, int z, int slot) {

    int mixed = x * 73856093 ^ z * 19349663 ^ slot * 83492791 ^ seed;
    mixed = (mixed ^ (int)((uint)mixed >> 13)) * 0x4BF19F61;
    return (uint)(mixed ^ (int)((uint)mixed >> 16));
  }
}
