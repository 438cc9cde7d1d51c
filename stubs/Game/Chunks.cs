// Stand-in for the game: the client's world map and chunks (loaded around the player from the
// heightmap, tesselated into chunk parts and added to the render pools) and the chunk shaders.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

namespace Vintagestory.Client.NoObf
{
    public sealed class ClientWorldMap
    {
        const int perFrame = 4;
        const string vertexSource = "#version 330 core\nuniform float viewDistance;\nlayout(location = 0) in vec3 position;\nout float fade;\n"
            + "void main() { fade = clamp(1.0 - length(position) / viewDistance, 0.0, 1.0); gl_Position = vec4(position, 1.0); }\n";
        const string fragmentSource = "#version 330 core\nin float fade;\nout vec4 color;\nvoid main() { color = vec4(fade); }\n";
        // Cube faces (north, east, south, west, up, as BlockFacing) as four corners of x, y, z offsets, and their normals.
        static readonly int[][] corners = [[1, 0, 0, 0, 0, 0, 0, 1, 0, 1, 1, 0], [1, 0, 1, 1, 0, 0, 1, 1, 0, 1, 1, 1],
            [0, 0, 1, 1, 0, 1, 1, 1, 1, 0, 1, 1], [0, 0, 0, 0, 0, 1, 0, 1, 1, 0, 1, 0], [0, 1, 0, 0, 1, 1, 1, 1, 1, 1, 1, 0]];
        static readonly int[][] normals = [[0, 0, -1], [1, 0, 0], [0, 0, 1], [-1, 0, 0], [0, 1, 0]];
        readonly ClientMain game;
        Dictionary<long, ClientChunk> chunks = [];
        object chunksLock = new();
        public int index3dMulX, index3dMulZ;
        /// <summary>The chunk shaders (chunkopaque … chunktransparent), used each frame.</summary>
        public ShaderProgram[] Shaders;
        /// <summary>Chunks tesselated so far, re-meshes included.</summary>
        public int Tesselations;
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
        public void Update()
        {
            var pos = game.Player.Entity.Pos;
            double range = ClientSettings.ViewDistance;
            bool inRange(long x, long z) => Math.Pow(x * 32 + 16 - pos.X, 2) + Math.Pow(z * 32 + 16 - pos.Z, 2) <= range * range;
            lock (chunksLock)
                foreach (var (index, chunk) in chunks.ToArray())
                    if (!inRange(index % index3dMulX, index / index3dMulX % index3dMulZ))
                    {
                        chunks.Remove(index);
                        chunk.centerModelPoolLocations = chunk.edgeModelPoolLocations = null;
                    }
            int radius = (int)range / 32 + 1, px = (int)Math.Floor(pos.X / 32), pz = (int)Math.Floor(pos.Z / 32), budget = perFrame;
            var columns = from x in Enumerable.Range(px - radius, radius * 2 + 1) from z in Enumerable.Range(pz - radius, radius * 2 + 1)
                          where x >= 0 && z >= 0 && x < index3dMulX && z < index3dMulZ && inRange(x, z)
                          orderby Math.Abs(x - px) + Math.Abs(z - pz) select (x, z);
            foreach (var (x, z) in columns)
                for (int y = 0; y < Heightmap.SizeY / 32 && budget > 0; y++)
                {
                    var chunk = GetChunk(x, y, z);
                    if (chunk != null && !chunk.Dirty) continue;
                    chunk ??= load(x, y, z);
                    chunk.Dirty = false;
                    // Only tesselation counts against the budget: an empty chunk costs next to nothing.
                    if (chunk.Empty) continue;
                    budget--;
                    tesselate(x, y, z, chunk);
                }
            if (Shaders == null)
            {
                // The game compiles each chunk pass from its own shader asset files, while this
                // stub gives all five passes one small inline shader that only fades with distance
                // from the view.
                Shaders = [new(vertexSource, fragmentSource) { PassName = "chunkopaque" }, new(vertexSource, fragmentSource) { PassName = "chunktopsoil" },
                    new(vertexSource, fragmentSource) { PassName = "chunkliquid" }, new ShaderProgramChunkliquiddepth(vertexSource, fragmentSource) { PassName = "chunkliquiddepth" },
                    new(vertexSource, fragmentSource) { PassName = "chunktransparent" }];
                foreach (var shader in Shaders) shader.Compile();
            }
            foreach (var shader in Shaders)
            {
                if (shader is ShaderProgramChunkliquiddepth depth) depth.ViewDistance = ClientSettings.ViewDistance;
                else shader.Uniform("viewDistance", (float)ClientSettings.ViewDistance);
                shader.Use();
                shader.Stop();
            }
        }
        public void MarkChunkDirty(int chunkX, int chunkY, int chunkZ)
        {
            var chunk = GetChunk(chunkX, chunkY, chunkZ);
            if (chunk != null) chunk.Dirty = true;
        }

        /// <summary>Ground height (blocks 0 … height-1 are solid) at a block column; 0 outside the world.</summary>
        int ground(int x, int z) => game.Heightmap.Inside(x, z) ? (int)Math.Clamp(Math.Round(game.Heightmap.HeightAt(x, z)), 1, Heightmap.SizeY) : 0;

        ClientChunk load(int cx, int cy, int cz)
        {
            int top = 0;
            for (int x = cx * 32; x < cx * 32 + 32; x++)
                for (int z = cz * 32; z < cz * 32 + 32; z++)
                    top = Math.Max(top, Math.Max(ground(x, z), game.Heightmap.Inside(x, z) ? Heightmap.SeaLevel : 0) - 1);
            var chunk = new ClientChunk { MapChunk = new MapChunk { YMax = top }, Empty = cy * 32 > top };
            lock (chunksLock) chunks[ChunkIndex3D(cx, cy, cz)] = chunk;
            return chunk;
        }

        /// <summary>Top faces (LOD1) and exposed sides (LOD2 far) of each block column; blocks on the chunk's rim go to the edge parts.</summary>
        void tesselate(int cx, int cy, int cz, ClientChunk chunk)
        {
            var parts = new Dictionary<(bool Edge, EnumChunkRenderPass Pass), TesselatedChunkPart>();
            void quad(bool edge, Block block, int face, int x, int y, int z, bool far)
            {
                var pass = block.DrawType switch { EnumDrawType.TopSoil => EnumChunkRenderPass.TopSoil, EnumDrawType.Liquid => EnumChunkRenderPass.Liquid, _ => EnumChunkRenderPass.Opaque };
                if (!parts.TryGetValue((edge, pass), out var part))
                    parts[(edge, pass)] = part = new TesselatedChunkPart { pass = pass, modelDataLod1 = new MeshData(true), modelDataLod2Far = new MeshData(true) };
                var mesh = far ? part.modelDataLod2Far : part.modelDataLod1;
                var texture = block.Textures[BlockFacing.ALLFACES[face].Code];
                var second = block.Textures.GetValueOrDefault("specialSecondTexture");
                int first = mesh.VerticesCount, flags = VertexFlags.PackNormal(normals[face][0], normals[face][1], normals[face][2]);
                int tint = (block.SeasonColorMapResolved?.RectIndex ?? -1) + 1 | (block.Frostable ? 1 << 12 : 0);
                for (int i = 0; i < 4; i++)
                {
                    var c = corners[face];
                    mesh.AddVertexWithFlags(x + c[i * 3], y + c[i * 3 + 1], z + c[i * 3 + 2], i >= 2 ? texture.x2 : texture.x1, i is 1 or 2 ? texture.y1 : texture.y2, -1, flags);
                    (mesh.CustomInts ??= new CustomMeshDataPartInt()).Add(tint);
                    if (pass == EnumChunkRenderPass.Liquid) mesh.CustomInts.Add(0);
                    if (second == null) continue;
                    (mesh.CustomShorts ??= new CustomMeshDataPartShort()).Add((short)(second.x1 * short.MaxValue));
                    mesh.CustomShorts.Add((short)(second.y1 * short.MaxValue));
                }
                mesh.AddIndices(first, first + 1, first + 2, first, first + 2, first + 3);
            }
            int y0 = cy * 32;
            var grid = new int[34, 34];
            for (int gx = 0; gx < 34; gx++)
                for (int gz = 0; gz < 34; gz++) grid[gx, gz] = ground(cx * 32 + gx - 1, cz * 32 + gz - 1);
            for (int lx = 0; lx < 32; lx++)
                for (int lz = 0; lz < 32; lz++)
                {
                    int height = grid[lx + 1, lz + 1];
                    if (!game.Heightmap.Inside(cx * 32 + lx, cz * 32 + lz)) continue;
                    bool edge = lx is 0 or 31 || lz is 0 or 31, wet = height < Heightmap.SeaLevel;
                    int[] around = [grid[lx + 1, lz], grid[lx + 2, lz + 1], grid[lx + 1, lz + 2], grid[lx, lz + 1]];
                    int surface = wet ? height >= Heightmap.SeaLevel - 4 ? 3 : 4 : around.Any(h => Math.Abs(h - height) >= 3) ? 2
                        : height <= Heightmap.SeaLevel + 2 ? 3 : height > 200 ? 5 : 1;
                    if (height - 1 >= y0 && height - 1 < y0 + 32) quad(edge, game.Blocks[surface], 4, lx, height - 1 - y0, lz, false);
                    if (wet && Heightmap.SeaLevel - 1 >= y0 && Heightmap.SeaLevel - 1 < y0 + 32) quad(edge, game.Blocks[7], 4, lx, Heightmap.SeaLevel - 1 - y0, lz, false);
                    for (int face = 0; face < 4; face++)
                        for (int y = Math.Max(around[face], y0); y < Math.Min(height, y0 + 32); y++)
                            quad(edge, game.Blocks[y == height - 1 ? surface : 2], face, lx, y - y0, lz, true);
                }
            Tesselations++;
            var tesselated = new TesselatedChunk
            {
                centerParts = parts.Where(p => !p.Key.Edge).Select(p => p.Value).ToArray(),
                edgeParts = parts.Where(p => p.Key.Edge).Select(p => p.Value).ToArray(),
            };
            var origin = new Vec3i(cx * 32, cy * 32, cz * 32);
            tesselated.AddCenterToPools(origin, 0, chunk);
            tesselated.AddEdgeToPools(origin, 0, chunk);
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
        /// <summary>
        /// The game adds each part's meshes to the chunk render pools and keeps their pool
        /// locations on the chunk; this stub and the edge one below only store the number of parts
        /// on the host chunk and ignore the origin and dimension.
        /// </summary>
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
