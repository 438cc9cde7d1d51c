// Stand-in for the game: its CPU-side mesh (vertex arrays plus custom per-vertex parts) and vertex flag packing.
namespace Vintagestory.API.Client
{
    public enum EnumDrawMode { Triangles, Lines }

    /// <summary>A growable array of per-vertex values with the layout the shader reads them in.</summary>
    public abstract class CustomMeshDataPart<T>
    {
        public T[] Values;
        public int Count { get; set; }
        public int[] InterleaveSizes { get; set; }
        public int[] InterleaveOffsets { get; set; }
        public int InterleaveStride { get; set; }

        protected CustomMeshDataPart(int capacity) => Values = new T[capacity];

        public void Add(T value)
        {
            MeshData.Fit(ref Values, Count + 1);
            Values[Count++] = value;
        }

        public CustomMeshDataPart<T> Clone()
        {
            var copy = (CustomMeshDataPart<T>)MemberwiseClone();
            copy.Values = (T[])Values?.Clone();
            copy.InterleaveSizes = (int[])InterleaveSizes?.Clone();
            copy.InterleaveOffsets = (int[])InterleaveOffsets?.Clone();
            return copy;
        }
    }

    public class CustomMeshDataPartInt : CustomMeshDataPart<int> { public CustomMeshDataPartInt(int capacity = 16) : base(capacity) { } }
    public class CustomMeshDataPartFloat : CustomMeshDataPart<float> { public CustomMeshDataPartFloat(int capacity = 16) : base(capacity) { } }
    public class CustomMeshDataPartShort : CustomMeshDataPart<short> { public CustomMeshDataPartShort(int capacity = 16) : base(capacity) { } }

    /// <summary>
    /// Per vertex: xyz (3 floats), Uv (2 floats), Rgba (4 bytes), Flags (1 int), Normals (1 int);
    /// Indices hold IndicesCount vertex numbers. Arrays may be longer than the counts.
    /// </summary>
    public class MeshData
    {
        public float[] xyz, Uv;
        public byte[] Rgba;
        public int[] Flags, Normals, Indices;
        public byte[] CustomBytes, XyzFaces;
        public int VerticesCount { get; set; }
        public int IndicesCount { get; set; }
        public int IndicesMax { get; set; }
        public EnumDrawMode Mode { get; private set; }
        public CustomMeshDataPartInt CustomInts { get; set; }
        public CustomMeshDataPartFloat CustomFloats { get; set; }
        public CustomMeshDataPartShort CustomShorts { get; set; }

        /// <summary>With true, room for 16 vertices and 16 indices (xyz, Uv, Rgba, Flags); with false only empty xyz and Indices.</summary>
        public MeshData(bool initialise) : this(initialise ? 16 : 0, initialise ? 16 : 0, false, initialise, initialise, initialise) { }

        public MeshData(int vertexCap, int indexCap, bool withNormals, bool withUv, bool withRgba, bool withFlags)
        {
            xyz = new float[vertexCap * 3];
            if (withUv) Uv = new float[vertexCap * 2];
            if (withRgba) Rgba = new byte[vertexCap * 4];
            if (withFlags) Flags = new int[vertexCap];
            if (withNormals) Normals = new int[vertexCap];
            Indices = new int[indexCap];
            IndicesMax = indexCap;
        }

        /// <summary>Makes array at least `length` long, doubling when it grows.</summary>
        internal static void Fit<T>(ref T[] array, int length)
        {
            if (array == null || array.Length < length) Array.Resize(ref array, Math.Max(16, Math.Max(length, (array?.Length ?? 0) * 2)));
        }

        /// <summary>Appends one vertex; color is written to Rgba as 4 bytes (see ColorUtil).</summary>
        public void AddVertexWithFlags(float x, float y, float z, float u, float v, int color, int flags)
        {
            int i = VerticesCount;
            Fit(ref xyz, i * 3 + 3);
            Fit(ref Uv, i * 2 + 2);
            Fit(ref Rgba, i * 4 + 4);
            Fit(ref Flags, i + 1);
            xyz[i * 3] = x; xyz[i * 3 + 1] = y; xyz[i * 3 + 2] = z;
            Uv[i * 2] = u; Uv[i * 2 + 1] = v;
            BitConverter.TryWriteBytes(Rgba.AsSpan(i * 4), color);
            Flags[i] = flags;
            VerticesCount++;
        }

        public void AddIndices(params int[] indices)
        {
            Fit(ref Indices, IndicesCount + indices.Length);
            indices.CopyTo(Indices, IndicesCount);
            IndicesCount += indices.Length;
            IndicesMax = Indices.Length;
        }

        public void SetVerticesCount(int count) => VerticesCount = count;
        public void SetIndicesCount(int count) => IndicesCount = count;
        public void SetMode(EnumDrawMode mode) => Mode = mode;

        /// <summary>Shrinks every array to what the counts use.</summary>
        public void CompactBuffers()
        {
            int n = VerticesCount;
            shrink(ref xyz, n * 3); shrink(ref Uv, n * 2); shrink(ref Rgba, n * 4); shrink(ref Flags, n); shrink(ref Normals, n);
            shrink(ref Indices, IndicesCount);
            IndicesMax = IndicesCount;
            if (CustomInts != null) shrink(ref CustomInts.Values, CustomInts.Count);
            if (CustomFloats != null) shrink(ref CustomFloats.Values, CustomFloats.Count);
            if (CustomShorts != null) shrink(ref CustomShorts.Values, CustomShorts.Count);
        }

        static void shrink<T>(ref T[] array, int length)
        {
            if (array != null && array.Length > length) Array.Resize(ref array, length);
        }

        /// <summary>A deep copy: no array or custom part is shared with this mesh.</summary>
        public MeshData Clone()
        {
            var copy = (MeshData)MemberwiseClone();
            copy.xyz = (float[])xyz?.Clone(); copy.Uv = (float[])Uv?.Clone(); copy.Rgba = (byte[])Rgba?.Clone();
            copy.Flags = (int[])Flags?.Clone(); copy.Normals = (int[])Normals?.Clone(); copy.Indices = (int[])Indices?.Clone();
            copy.CustomBytes = (byte[])CustomBytes?.Clone(); copy.XyzFaces = (byte[])XyzFaces?.Clone();
            copy.CustomInts = (CustomMeshDataPartInt)CustomInts?.Clone();
            copy.CustomFloats = (CustomMeshDataPartFloat)CustomFloats?.Clone();
            copy.CustomShorts = (CustomMeshDataPartShort)CustomShorts?.Clone();
            return copy;
        }

        /// <summary>Bytes held by all arrays, custom parts included.</summary>
        public int SizeInBytes()
        {
            static int bytes(Array array) => array == null ? 0 : Buffer.ByteLength(array);
            return bytes(xyz) + bytes(Uv) + bytes(Rgba) + bytes(Flags) + bytes(Normals) + bytes(Indices) + bytes(CustomBytes) + bytes(XyzFaces)
                + bytes(CustomInts?.Values) + bytes(CustomFloats?.Values) + bytes(CustomShorts?.Values);
        }

        /// <summary>Releases all arrays; the mesh is empty afterwards.</summary>
        public void Dispose()
        {
            xyz = Uv = null; Rgba = CustomBytes = XyzFaces = null; Flags = Normals = Indices = null;
            CustomInts = null; CustomFloats = null; CustomShorts = null;
            VerticesCount = IndicesCount = IndicesMax = 0;
        }
    }

    public static class LineMeshUtil
    {
        /// <summary>Writes xyz and the 4 colour bytes at VerticesCount, then counts the vertex.</summary>
        public static void AddVertex(MeshData mesh, float x, float y, float z, int color)
        {
            int i = mesh.VerticesCount;
            MeshData.Fit(ref mesh.xyz, i * 3 + 3);
            MeshData.Fit(ref mesh.Rgba, i * 4 + 4);
            mesh.xyz[i * 3] = x; mesh.xyz[i * 3 + 1] = y; mesh.xyz[i * 3 + 2] = z;
            BitConverter.TryWriteBytes(mesh.Rgba.AsSpan(i * 4), color);
            mesh.VerticesCount++;
        }
    }
}

namespace Vintagestory.API.Common
{
    public static class VertexFlags
    {
        /// <summary>
        /// Packs a normal into bits 13–24 of a flags int: x in bits 13–16, y in 17–20, z in 21–24.
        /// Each axis of the normalised vector becomes round(c·7), stored as a sign bit (the highest
        /// of its 4) and a 3-bit magnitude. Bits 0–12 and 25–31 stay 0.
        /// </summary>
        public static int PackNormal(double x, double y, double z)
        {
            double length = Math.Sqrt(x * x + y * y + z * z);
            if (length == 0) return 0;
            static int axis(double c) { int q = (int)Math.Round(c * 7); return q < 0 ? 8 | -q : q; }
            return axis(x / length) << 13 | axis(y / length) << 17 | axis(z / length) << 21;
        }
    }
}
