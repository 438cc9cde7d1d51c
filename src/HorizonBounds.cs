/*
 * An axis-aligned float box used as the bounds of geometry. Union grows it, Offset shifts it,
 * ClipXZ cuts its horizontal extent, and Include builds it from packed vertex triplets.
 */
using System;

namespace BravaNix.Horizons;

public readonly record struct HorizonBounds(float MinX, float MinY, float MinZ, float MaxX, float MaxY, float MaxZ)
{
    public HorizonBounds Union(HorizonBounds other)
        => new(Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY), Math.Min(MinZ, other.MinZ),
            Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY), Math.Max(MaxZ, other.MaxZ));

    /// <summary>
    /// The offsets are added in double and only then rounded to float, so a large world offset
    /// loses precision only once per edge.
    /// </summary>
    public HorizonBounds Offset(double x, double y, double z)
        => new((float)(MinX + x), (float)(MinY + y), (float)(MinZ + z),
            (float)(MaxX + x), (float)(MaxY + y), (float)(MaxZ + z));

    // Clamps the horizontal extent to the given rectangle; null when the box lies outside it.
    public HorizonBounds? ClipXZ(float minX, float minZ, float maxX, float maxZ)
    {
        minX = Math.Max(MinX, minX);
        minZ = Math.Max(MinZ, minZ);
        maxX = Math.Min(MaxX, maxX);
        maxZ = Math.Min(MaxZ, maxZ);
        // Only X and Z are clipped and the Y range passes through unchanged; a rectangle that only
        // touches an edge still gives a flat, zero-width box.
        return minX > maxX || minZ > maxZ ? null : new HorizonBounds(minX, MinY, minZ, maxX, MaxY, maxZ);
    }

    /// <summary>
    /// Reads vertices triplets from xyz; with vertices 0 the input comes back as it was, including
    /// null, and a null start becomes the first point's degenerate box, e.g. points (1,2,3) and
    /// (4,0,5) give (1,0,3)-(4,2,5).
    /// </summary>
    public static HorizonBounds? Include(HorizonBounds? bounds, float[] xyz, int vertices)
    {
        for (int v = 0; v < vertices * 3; v += 3)
        {
            var point = new HorizonBounds(xyz[v], xyz[v + 1], xyz[v + 2], xyz[v], xyz[v + 1], xyz[v + 2]);
            bounds = bounds?.Union(point) ?? point;
        }

        return bounds;
    }
}
