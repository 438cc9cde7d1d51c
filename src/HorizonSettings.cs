/*
 * Holds horizon options with their defaults. Validate clamps each option to a fixed range, so
 * Distance 100 becomes 512, and replaces a non-finite Quality or Haze with its default.
 */
using System;
using Vintagestory.API.Config;

namespace BravaNix.Horizons;

public sealed class HorizonSettings
{
    public bool Enabled=true;
    public int Distance=8192;
    public int TerrainMegabytes=96;
    public int DetailMegabytes=256;
    public int DiskMegabytes=1024;
    public int DetailDistance=1536;
    public float Quality=2f;
    public float Haze=0.00012f;
    public bool EstimatedForests=true;
    public bool Shadows=true;
    public void Validate()
    {
        Distance=Math.Clamp(Distance,512,32768);
        TerrainMegabytes=Math.Clamp(TerrainMegabytes,16,512);
        DetailMegabytes=Math.Clamp(DetailMegabytes,0,1024);
        DiskMegabytes=Math.Clamp(DiskMegabytes,64,8192);
        DetailDistance=Math.Clamp(DetailDistance,128,4096);
        Quality=float.IsFinite(Quality)?Math.Clamp(Quality,1f,4f):2f;
        Haze=float.IsFinite(Haze)?Math.Clamp(Haze,0f,0.003f):0.00012f;
    }
}
