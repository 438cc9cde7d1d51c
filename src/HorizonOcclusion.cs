using System;
using System.Collections.Generic;

namespace BravaNix.Horizons;

// Conservative visibility along a near-flat horizon: a box is hidden when the floors
// of nearer occluders rise above its top on every bearing bin it covers. Occluders
// are committed once queries have moved beyond their far distance, so boxes are
// expected nearest-first.
public sealed class HorizonOcclusion
{
    /// <summary>
    /// Must be called before each pass, because committed floors and pending occluders persist.
    /// </summary>
    public void Reset()
    {
        Array.Fill(horizon, float.NegativeInfinity);
        pending.Clear();
    }

    public bool IsHidden(HorizonBounds box)
    {
        if (!span(box, out float near, out float far, out float low, out float high)) return false;

        // Commit the occluders that lie wholly nearer than this box.
        while (pending.TryPeek(out var entry, out float distance) && distance <= near)
        {
            // The queue is keyed by far distance. An occluder is committed only once a query's
            // near distance reaches it, so querying out of order leaves nearer occluders unused.
            pending.Dequeue();
            for (int bin = entry.First; bin <= entry.Last; bin++)
                horizon[bin & (bins - 1)] = Math.Max(horizon[bin & (bins - 1)], entry.Floor);
        }

        // Steepest slope of the box's top: nearest distance above the eye, farthest below.
        float noticeable = box.MaxY / (box.MaxY > 0 ? near : far);
        for (int bin = (int)MathF.Floor(low); bin <= (int)MathF.Floor(high); bin++)
            if (horizon[bin & (bins - 1)] <= noticeable) return false;
        return true;
    }

    public void AddOccluder(HorizonBounds box, float floorY)
    {
        if (!span(box, out float near, out float far, out float low, out float high)) return;

        // Only bins wholly covered count. Example: low 3.2 and high 7.9 give bins 4 to 6.
        int first = (int)MathF.Ceiling(low), last = (int)MathF.Floor(high) - 1;
        if (first > last) return;
        // The stored slope is the lowest the floor shows: far distance for a floor above the eye,
        // near distance for one below.
        pending.Enqueue((first, last, floorY / (floorY > 0 ? far : near)), far);
    }

    static bool span(HorizonBounds box, out float near, out float far, out float low, out float high)
    {
        // Horizontal distance to the nearest and farthest points of the box.
        float nx = Math.Max(0, Math.Max(box.MinX, -box.MaxX)), nz = Math.Max(0, Math.Max(box.MinZ, -box.MaxZ));
        float fx = Math.Max(-box.MinX, box.MaxX), fz = Math.Max(-box.MinZ, box.MaxZ);
        near = MathF.Sqrt(nx * nx + nz * nz);
        far = MathF.Sqrt(fx * fx + fz * fz);
        low = high = 0;
        // Boxes nearer than this are never hidden and never occlude.
        if (near < minimumDistance) return false;

        // Corner bearings are taken relative to the centre bearing so the span has no
        // wrap seam; very wide spans are not judged.
        float centre = MathF.Atan2((box.MinZ + box.MaxZ) * 0.5f, (box.MinX + box.MaxX) * 0.5f);
        low = float.MaxValue;
        high = float.MinValue;
        for (int corner = 0; corner < 4; corner++)
        {
            float bearing = MathF.Atan2((corner & 2) == 0 ? box.MinZ : box.MaxZ,
                (corner & 1) == 0 ? box.MinX : box.MaxX) - centre;
            if (bearing > float.Pi) bearing -= 2 * float.Pi;
            else if (bearing < -float.Pi) bearing += 2 * float.Pi;
            low = Math.Min(low, bearing);
            high = Math.Max(high, bearing);
        }
        if (high - low > 2.8274333f) return false;

        // Bearings map onto the bin table.
        const float binsPerRadian = bins / (2 * float.Pi);
        // Each radian covers 1024/2π ≈ 163 bins. A bearing of -π maps to bin 0.
        low = (centre + low + float.Pi) * binsPerRadian;
        high = (centre + high + float.Pi) * binsPerRadian;
        return true;
    }

    // Lowest surface a tile shows; zero where any cell has no ground.
    public static float Floor(HorizonTile tile)
    {
        // The grid carries a one-cell border, so with stride 35 only cells 1 to 33 on each axis
        // are read.
        int stride = segments + 2;
        float floor = float.MaxValue;
        for (int z = 1; z <= segments; z++)
            for (int x = 1; x <= segments; x++)
            {
                int cell = z * stride + x;
                if (tile.Ground[cell] == 0) return 0;
                var layers = tile.Layers[cell];
                // Where a cell has more than one layer, the bottom of the last layer counts
                // instead of the ground height.
                floor = Math.Min(floor, layers != null && layers.Length > 1 ? layers[^1].Bottom : tile.Ground[cell]);
            }
        return floor;
    }

    const int segments = 33;
    const int bins = 1024;
    const float minimumDistance = 32f;
    readonly float[] horizon = new float[bins];
    readonly PriorityQueue<(int First, int Last, float Floor), float> pending = new();
}
