// Stand-in for the game: the client's world map and chunks (loaded around the player from the
// heightmap, tesselated into chunk parts and added to the render pools).
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Client.NoObf
{
    public sealed class ClientWorldMap
    {
        readonly ClientMain game;
        Dictionary<long, ClientChunk> chunks = [];
        object chunksLock = new();
        public int index3dMulX, index3dMulZ;
        public ClientWorldMap(ClientMain game)
        {
            this.game = game;
            index3dMulX = (game.Heightmap.SizeX + 31) / 32;
            index3dMulZ = (game.Heightmap.SizeZ + 31) / 32;
        }
        public long ChunkIndex3D(int x, int y, int z) => ((long)y * index3dMulZ + z) * index3dMulX + x;
        public ClientChunk GetChunk(int x, int y, int z)
        {
            lock (chunksLock) return chunks.GetValueOrDefault(ChunkIndex3D(x, y, z));
        }
        /// <summary>Each frame: chunks in range of the player load and tesselate, chunks out of range unload.</summary>
        public void Update() { }
        public void MarkChunkDirty(int chunkX, int chunkY, int chunkZ)
        {
            var chunk = GetChunk(chunkX, chunkY, chunkZ);
            if (chunk != null) chunk.Dirty = true;
        }
    }

    public sealed class MapChunk : Vintagestory.API.Common.IMapChunk
    {
        public int YMax { get; set; }
    }

    public sealed class ClientChunk : IClientChunk
    {
        public object centerModelPoolLocations, edgeModelPoolLocations;
        public bool Dirty;
        public bool Empty { get; set; }
        public bool LoadedFromServer { get; set; } = true;
        public MapChunk MapChunk { get; set; }
        Vintagestory.API.Common.IMapChunk IClientChunk.MapChunk => MapChunk;
    }

    public sealed class TesselatedChunkPart
    {
        public int atlasNumber;
        public EnumChunkRenderPass pass;
        public MeshData modelDataLod1, modelDataLod2Far;
    }

    public sealed class TesselatedChunk
    {
        public TesselatedChunkPart[] centerParts = [], edgeParts = [];
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AddCenterToPools(Vec3i chunkOrigin, int dimension, ClientChunk hostChunk) => hostChunk.centerModelPoolLocations = centerParts.Length;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AddEdgeToPools(Vec3i chunkOrigin, int dimension, ClientChunk hostChunk) => hostChunk.edgeModelPoolLocations = edgeParts.Length;
    }
}

namespace Vintagestory.API.Client
{
    public interface IClientChunk : Vintagestory.API.Common.IWorldChunk
    {
        bool LoadedFromServer { get; }
        Vintagestory.API.Common.IMapChunk MapChunk { get; }
    }
}
