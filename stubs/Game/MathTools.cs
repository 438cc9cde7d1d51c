// Stand-in for the game: its math value types, matrices, colours, noise, climate rules and block faces.
namespace Vintagestory.API.MathTools;

public class Vec3d
{
    public double X, Y, Z;
    public Vec3d() { }
    public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Vec3d Set(Vec3d other) { X = other.X; Y = other.Y; Z = other.Z; return this; }
    public double SquareDistanceTo(Vec3d other)
    {
        double dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
        return dx * dx + dy * dy + dz * dz;
    }
}

public class Vec3f
{
    public float X, Y, Z;
    public Vec3f() { }
    public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    public Vec3f Clone() => new(X, Y, Z);
    public Vec3f Set(Vec3f other) { X = other.X; Y = other.Y; Z = other.Z; return this; }

    /// <summary>Scales this vector to length 1 (a zero vector stays zero) and returns it.</summary>
    public Vec3f Normalize()
    {
        float length = MathF.Sqrt(X * X + Y * Y + Z * Z);
        if (length > 0) { X /= length; Y /= length; Z /= length; }
        return this;
    }
}

public class Vec3i
{
    public int X, Y, Z;
    public Vec3i() { }
    public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
}

public class Vec4f
{
    public float X, Y, Z, W;
    public Vec4f() { }
    public Vec4f(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
}

public class BlockPos
{
    public int X, Y, Z;
    public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
}

/// <summary>4×4 float matrices stored column-major, as OpenGL reads them.</summary>
public static class Mat4f
{
    /// <summary>output = a × b. output may be the same array as a or b.</summary>
    public static float[] Mul(float[] output, float[] a, float[] b)
    {
        Span<float> result = stackalloc float[16];
        for (int column = 0; column < 4; column++)
            for (int row = 0; row < 4; row++)
            {
                float sum = 0;
                for (int k = 0; k < 4; k++) sum += a[k * 4 + row] * b[column * 4 + k];
                result[column * 4 + row] = sum;
            }
        result.CopyTo(output);
        return output;
    }
}

/// <summary>A column-major 4×4 matrix that starts as the identity.</summary>
public class Matrixf
{
    public float[] Values { get; } = new float[16];
    public Matrixf() => Identity();

    public Matrixf Identity()
    {
        Array.Clear(Values);
        Values[0] = Values[5] = Values[10] = Values[15] = 1;
        return this;
    }

    public Matrixf Set(double[] values)
    {
        for (int i = 0; i < 16; i++) Values[i] = (float)values[i];
        return this;
    }

    /// <summary>Multiplies this matrix on the right by a translation.</summary>
    public Matrixf Translate(double x, double y, double z)
    {
        for (int row = 0; row < 4; row++)
            Values[12 + row] += (float)(Values[row] * x + Values[4 + row] * y + Values[8 + row] * z);
        return this;
    }
}

public static class GameMath
{
    /// <summary>6t⁵−15t⁴+10t³ for t clamped to [0,1].</summary>
    public static double Smootherstep(double t)
    {
        t = Clamp(t, 0, 1);
        return t * t * t * (t * (t * 6 - 15) + 10);
    }

    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
}

/// <summary>
/// A colour int holds one byte per channel: R in bits 0–7, G in 8–15, B in 16–23, A in 24–31, so
/// on a little-endian machine its bytes in memory are R, G, B, A.
/// </summary>
public static class ColorUtil
{
    public static readonly Vec4f WhiteArgbVec = new(1, 1, 1, 1);

    public static int ToRgba(int a, int r, int g, int b) => (a & 255) << 24 | (b & 255) << 16 | (g & 255) << 8 | (r & 255);

    /// <summary>Hue, saturation, value and alpha all run 0–255.</summary>
    public static int HsvToRgba(int h, int s, int v, int a)
    {
        if (s <= 0) return ToRgba(a, v, v, v);
        double sector = h % 256 / 256.0 * 6, f = sector - Math.Floor(sector);
        int p = v * (255 - s) / 255, q = (int)(v * (255 - s * f) / 255), t = (int)(v * (255 - s * (1 - f)) / 255);
        return (int)sector switch
        {
            0 => ToRgba(a, v, t, p),
            1 => ToRgba(a, q, v, p),
            2 => ToRgba(a, p, v, t),
            3 => ToRgba(a, p, q, v),
            4 => ToRgba(a, t, p, v),
            _ => ToRgba(a, v, p, q),
        };
    }
}

/// <summary>A value spread evenly over avg ± var.</summary>
public class NatFloat
{
    public float avg, var;
    public NatFloat() { }
    public NatFloat(float avg, float var) { this.avg = avg; this.var = var; }
}

/// <summary>Octaves of 3D simplex noise; each octave adds amplitude × noise(position × frequency), noise in about [−1,1].</summary>
public class SimplexNoise
{
    static readonly int[] gradients = { 1, 1, 0, -1, 1, 0, 1, -1, 0, -1, -1, 0, 1, 0, 1, -1, 0, 1, 1, 0, -1, -1, 0, -1, 0, 1, 1, 0, -1, 1, 0, 1, -1, 0, -1, -1 };
    readonly double[] amplitudes, frequencies;
    readonly byte[][] permutations;

    public SimplexNoise(double[] amplitudes, double[] frequencies, long seed)
    {
        this.amplitudes = amplitudes;
        this.frequencies = frequencies;
        permutations = new byte[amplitudes.Length][];
        for (int octave = 0; octave < amplitudes.Length; octave++)
        {
            // Each octave shuffles 0..255 with its own seed and is stored twice to skip wrapping.
            var random = new Random((int)(seed ^ seed >> 32) * 31 + octave);
            var table = new byte[512];
            for (int i = 0; i < 256; i++) table[i] = (byte)i;
            for (int i = 255; i > 0; i--) { int j = random.Next(i + 1); (table[i], table[j]) = (table[j], table[i]); }
            Array.Copy(table, 0, table, 256, 256);
            permutations[octave] = table;
        }
    }

    public double Noise(double x, double y, double z)
    {
        double sum = 0;
        for (int octave = 0; octave < amplitudes.Length; octave++)
        {
            double frequency = frequencies[octave];
            sum += amplitudes[octave] * simplex(permutations[octave], x * frequency, y * frequency, z * frequency);
        }
        return sum;
    }

    static double simplex(byte[] perm, double x, double y, double z)
    {
        const double skew = 1.0 / 3, unskew = 1.0 / 6;
        double s = (x + y + z) * skew;
        int i = (int)Math.Floor(x + s), j = (int)Math.Floor(y + s), k = (int)Math.Floor(z + s);
        double t = (i + j + k) * unskew;
        double x0 = x - i + t, y0 = y - j + t, z0 = z - k + t;
        // The simplex is found by ordering the offsets; the two middle corners step one axis each.
        int i1, j1, k1, i2, j2, k2;
        if (x0 >= y0)
        {
            if (y0 >= z0) { i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 1; k2 = 0; }
            else if (x0 >= z0) { i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 0; k2 = 1; }
            else { i1 = 0; j1 = 0; k1 = 1; i2 = 1; j2 = 0; k2 = 1; }
        }
        else
        {
            if (y0 < z0) { i1 = 0; j1 = 0; k1 = 1; i2 = 0; j2 = 1; k2 = 1; }
            else if (x0 < z0) { i1 = 0; j1 = 1; k1 = 0; i2 = 0; j2 = 1; k2 = 1; }
            else { i1 = 0; j1 = 1; k1 = 0; i2 = 1; j2 = 1; k2 = 0; }
        }
        int ii = i & 255, jj = j & 255, kk = k & 255;
        double sum = corner(perm[ii + perm[jj + perm[kk]]], x0, y0, z0)
            + corner(perm[ii + i1 + perm[jj + j1 + perm[kk + k1]]], x0 - i1 + unskew, y0 - j1 + unskew, z0 - k1 + unskew)
            + corner(perm[ii + i2 + perm[jj + j2 + perm[kk + k2]]], x0 - i2 + 2 * unskew, y0 - j2 + 2 * unskew, z0 - k2 + 2 * unskew)
            + corner(perm[ii + 1 + perm[jj + 1 + perm[kk + 1]]], x0 - 1 + 3 * unskew, y0 - 1 + 3 * unskew, z0 - 1 + 3 * unskew);
        return 32 * sum;
    }

    static double corner(int hash, double x, double y, double z)
    {
        double falloff = 0.6 - x * x - y * y - z * z;
        if (falloff <= 0) return 0;
        int g = hash % 12 * 3;
        falloff *= falloff;
        return falloff * falloff * (gradients[g] * x + gradients[g + 1] * y + gradients[g + 2] * z);
    }
}

public static class Climate
{
    /// <summary>The height where rainfall starts to drop; the game sets it from its world.</summary>
    public static int SeaLevel = 110;

    /// <summary>Rainfall (0–255) at block height y: it loses 1 for every 2 blocks above sea level.</summary>
    public static int GetRainFall(int rainfall, int y) => Math.Clamp(rainfall - Math.Max(0, y - SeaLevel) / 2, 0, 255);
}

public class BlockFacing
{
    public static readonly BlockFacing NORTH = new(0, "north"), EAST = new(1, "east"), SOUTH = new(2, "south"),
        WEST = new(3, "west"), UP = new(4, "up"), DOWN = new(5, "down");

    /// <summary>Every face, each at the position of its Index.</summary>
    public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };

    public int Index { get; }
    public string Code { get; }
    BlockFacing(int index, string code) { Index = index; Code = code; }
}
