/*
 * Derives six clip planes from the projection and model-view matrices. Classify then tests a box
 * against them as fully inside, partly inside or outside. Update must run before Classify, which
 * otherwise sees all-zero planes.
 */
using System;

namespace BravaNix.Horizons;

public sealed class HorizonFrustum
{
    public void Update(float[] projection, float[] modelView)
    {
        Span<float> view = stackalloc float[16];
        for (int row = 0; row < 4; row++)
            for (int column = 0; column < 4; column++)
            {
                float sum = 0;
                // Column-major product: the combined matrix is projection times model-view.
                for (int i = 0; i < 4; i++) sum += projection[i * 4 + column] * modelView[row * 4 + i];
                view[row * 4 + column] = sum;
            }

        // Each plane is the fourth row plus or minus one axis row: even indices add and odd ones
        // subtract, giving X, Y and Z pairs. Planes are not normalised, which is enough for sign
        // tests.
        for (int plane = 0; plane < 6; plane++)
        {
            int axis = plane >> 1;
            float sign = (plane & 1) == 0 ? 1f : -1f;
            for (int i = 0; i < 4; i++)
                planes[plane * 4 + i] = view[i * 4 + 3] + sign * view[i * 4 + axis];
        }
    }

    public HorizonVisibility Classify(HorizonBounds box)
    {
        var result = HorizonVisibility.Inside;
        for (int p = 0; p < 6 * 4; p += 4)
        {
            float a = planes[p], b = planes[p + 1], c = planes[p + 2], d = planes[p + 3];
            // The corner farthest along the plane normal is behind the plane, so the whole box is;
            // for example, with a = 1, MaxX is used.
            if (a * (a > 0 ? box.MaxX : box.MinX) + b * (b > 0 ? box.MaxY : box.MinY) + c * (c > 0 ? box.MaxZ : box.MinZ) + d < 0)
                return HorizonVisibility.Outside;
            // The nearest corner behind this plane makes the box straddle it, but another plane
            // can still reject it.
            if (a * (a > 0 ? box.MinX : box.MaxX) + b * (b > 0 ? box.MinY : box.MaxY) + c * (c > 0 ? box.MinZ : box.MaxZ) + d < 0)
                result = HorizonVisibility.Partial;
        }
        return result;
    }

    readonly float[] planes = new float[6 * 4];
}
