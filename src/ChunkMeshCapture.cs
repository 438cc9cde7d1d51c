/*
 * Harmony patches hook the client's chunk tesselation. Just before a chunk's center or edge parts
 * go into the render pools, their LOD1 and far LOD2 meshes are cloned, reduced to a compact
 * custom-int layout and queued as DetailCapture records keyed by 32-block cell. A consumer drains
 * the queue with TryTake. The queue is capped by record count and byte size, and cells dropped
 * while it is full are remembered so Retry can mark them dirty again. A static active instance
 * routes the static patch callbacks, and Dispose unpatches and frees any queued meshes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Harmony = HarmonyLib.Harmony;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
namespace BravaNix.Horizons;

/// <summary>Identifies a 32³ detail cell; Edge marks a chunk's edge parts.</summary>
public readonly record struct DetailKey(int X, int Y, int Z, bool Edge);
/// <summary>A captured detail cell with its copied parts, their size in bytes and the map chunk's top cell.</summary>
public sealed record DetailCapture(DetailKey Key, List<HorizonMeshPart> Parts, int Bytes, int Top);
/// <summary>Copies a chunk's LOD1/LOD2 meshes as Vintagestory adds them to its pools, keyed by 32³ detail cell.</summary>
public sealed class ChunkMeshCapture : IDisposable
{
    /// <summary>
    /// UnpatchAll in Dispose removes every patch registered under this id.
    /// </summary>
    const string harmonyId = "aegishorizons.capture";
    /// <summary>
    /// 16 MiB byte cap; capture also refuses once 256 records are queued.
    /// </summary>
    const long maxQueuedBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Harmony callbacks are static, so they reach the live instance through this field; a null
    /// value makes every callback a no-op.
    /// </summary>
    static ChunkMeshCapture? active;
    readonly ConcurrentQueue<DetailCapture> queue = new();
    /// <summary>
    /// Cell coordinates of chunks skipped because the queue was full, consumed by Retry.
    /// </summary>
    readonly HashSet<(int, int, int)> missed = new();
    readonly FieldInfo center;
    readonly FieldInfo edge;
    readonly FieldInfo atlas;
    readonly FieldInfo pass;
    readonly FieldInfo lodEverywhere;
    readonly FieldInfo lodFar;
    readonly FieldInfo centerPools;
    readonly FieldInfo edgePools;
    readonly Harmony harmony = new(harmonyId);
    /// <summary>
    /// Adjusted with Interlocked so the counts stay consistent between the enqueue side in capture
    /// and the dequeue side in TryTake.
    /// </summary>
    long queuedBytes;
    int queuedCount;
    bool disposed;

    public bool Enabled { get; set; } = true;
    public bool HideTerrainFade { get; set; }
    public float TerrainFadeDistance { get; set; }
    public ChunkMeshCapture()
    {
        // Every reflected type and field is resolved up front, so a missing member makes
        // construction throw instead of failing later inside a patch.
        Type type = AccessTools.TypeByName("Vintagestory.Client.NoObf.TesselatedChunk")
            ?? throw new MissingMemberException("TesselatedChunk");
        Type part = AccessTools.TypeByName("Vintagestory.Client.NoObf.TesselatedChunkPart")
            ?? throw new MissingMemberException("TesselatedChunkPart");
        Type clientChunk = AccessTools.TypeByName("Vintagestory.Client.NoObf.ClientChunk")
            ?? throw new MissingMemberException("ClientChunk");
        center = field(type, "centerParts");
        edge = field(type, "edgeParts");
        centerPools = field(clientChunk, "centerModelPoolLocations");
        edgePools = field(clientChunk, "edgeModelPoolLocations");
        atlas = field(part, "atlasNumber");
        pass = field(part, "pass");
        lodEverywhere = field(part, "modelDataLod1");
        lodFar = field(part, "modelDataLod2Far");
        // Set before patching so the callbacks route here at once; on a patch failure Dispose
        // clears it and unpatches before rethrowing.
        active = this;
        try
        {
            harmony.Patch(AccessTools.Method(typeof(ShaderProgramBase), "Use"),
                postfix: new HarmonyMethod(typeof(ChunkMeshCapture), nameof(afterUse)));
            harmony.Patch(AccessTools.PropertySetter(typeof(ShaderProgramChunkliquiddepth), "ViewDistance"),
                prefix: new HarmonyMethod(typeof(ChunkMeshCapture), nameof(beforeLiquidDepth)));
            harmony.Patch(AccessTools.Method(type, "AddCenterToPools"),
                prefix: new HarmonyMethod(typeof(ChunkMeshCapture), nameof(beforeCenter)));
            harmony.Patch(AccessTools.Method(type, "AddEdgeToPools"),
                prefix: new HarmonyMethod(typeof(ChunkMeshCapture), nameof(beforeEdge)));
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>Sets the terrain shaders' view distance to TerrainFadeDistance while HideTerrainFade is on.</summary>
    static void afterUse(ShaderProgramBase __instance)
    {
        // Only the listed terrain passes that expose a viewDistance uniform are overridden.
        if (active?.HideTerrainFade != true ||
            __instance.PassName is not ("chunkopaque" or "chunktopsoil" or "chunkliquid" or "chunkliquiddepth" or "chunktransparent") ||
            !__instance.HasUniform("viewDistance"))
            return;
        __instance.Uniform("viewDistance", active.TerrainFadeDistance);
    }

    static void beforeLiquidDepth(ref float value)
    {
        // Example: incoming 500 with TerrainFadeDistance 800 gives max(1000, 800) = 1000.
        if (active?.HideTerrainFade == true)
            value = Math.Max(value * 2, active.TerrainFadeDistance);
    }

    static FieldInfo field(Type type, string name)
        => AccessTools.Field(type, name) ?? throw new MissingFieldException(type.FullName, name);
    static void beforeCenter(object __instance, Vec3i chunkOrigin, int dimension, object hostChunk)
        => active?.capture(__instance, chunkOrigin, dimension, hostChunk, false);
    static void beforeEdge(object __instance, Vec3i chunkOrigin, int dimension, object hostChunk)
        => active?.capture(__instance, chunkOrigin, dimension, hostChunk, true);

    public bool TryTake(out DetailCapture? capture)
    {
        if (!queue.TryDequeue(out capture))
            return false;
        Interlocked.Add(ref queuedBytes, -capture.Bytes);
        Interlocked.Decrement(ref queuedCount);
        return true;
    }

    /// <summary>A chunk is ready once it is loaded from the server and is either empty or has both pool locations assigned.</summary>
    public bool IsReady(IWorldChunk chunk)
        => chunk is IClientChunk { LoadedFromServer: true }
            && (chunk.Empty || (centerPools.GetValue(chunk) is not null && edgePools.GetValue(chunk) is not null));

    void capture(object owner, Vec3i origin, int dimension, object host, bool edges)
    {
        // Only dimension 0 chunks are captured.
        if (disposed || !Enabled || dimension != 0)
            return;
        // When either cap is hit the cell is remembered instead, e.g. origin (64, 96, -32) records
        // (2, 3, -1).
        if (Volatile.Read(ref queuedCount) >= 256 || Interlocked.Read(ref queuedBytes) >= maxQueuedBytes)
        {
            missed.Add((origin.X / 32, origin.Y / 32, origin.Z / 32));
            return;
        }
        Array? parts = (Array?)(edges ? edge : center).GetValue(owner);
        if (parts is null)
            return;
        var captured = new List<HorizonMeshPart>();
        int bytes = 0;
        foreach (object item in parts)
        {
            int atlasNumber = (int)atlas.GetValue(item)!;
            EnumChunkRenderPass pass = (EnumChunkRenderPass)this.pass.GetValue(item)!;
            // Meta pass parts are skipped entirely.
            if (pass == EnumChunkRenderPass.Meta)
                continue;
            bool water = pass == EnumChunkRenderPass.Liquid;
            // Each non-empty LOD mesh becomes its own HorizonMeshPart, so one part can yield two
            // entries.
            foreach (MeshData? source in new[] { lodEverywhere.GetValue(item) as MeshData, lodFar.GetValue(item) as MeshData })
            {
                if (source is null || source.VerticesCount == 0)
                    continue;
                var mesh = source.Clone();
                // Liquid meshes are read at every second custom int, e.g. vertex 3 reads index 6;
                // other passes read index i.
                int light = water ? 2 : 1;
                // Topsoil keeps its two custom shorts when at least two per vertex exist, widening
                // each vertex to 5 ints: light, the two shorts, then 1 and 0. With 100 vertices
                // that is 500 ints and a 20-byte stride.
                bool retainMaterial = pass == EnumChunkRenderPass.TopSoil && mesh.CustomShorts?.Count >= mesh.VerticesCount * 2;
                int width = retainMaterial ? 5 : 1;
                var custom = new CustomMeshDataPartInt(mesh.VerticesCount * width)
                {
                    InterleaveOffsets = retainMaterial ? new[] { 0, 4 } : new int[1],
                    InterleaveSizes = retainMaterial ? new[] { 1, 4 } : new[] { 1 },
                    InterleaveStride = width * 4,
                };
                for (int i = 0; i < mesh.VerticesCount; i++)
                {
                    // A mesh without CustomInts gets 0 for every vertex.
                    custom.Add(mesh.CustomInts?.Values[i * light] ?? 0);
                    if (retainMaterial)
                    {
                        // Casting to ushort zero-extends, so negative shorts are stored as 32768
                        // to 65535.
                        custom.Add((ushort)mesh.CustomShorts!.Values[i * 2]);
                        custom.Add((ushort)mesh.CustomShorts.Values[i * 2 + 1]);
                        custom.Add(1);
                        custom.Add(0);
                    }
                }
                // The other custom data and XyzFaces are dropped before SizeInBytes, so the byte
                // count reflects only the reduced mesh.
                mesh.CustomInts = custom;
                mesh.CustomFloats = null;
                mesh.CustomShorts = null;
                mesh.CustomBytes = null;
                mesh.XyzFaces = null;
                bytes += mesh.SizeInBytes();
                captured.Add(new HorizonMeshPart(mesh, atlasNumber, water, false));
            }
        }
        // Counters rise before Enqueue so a concurrent TryTake, which subtracts after dequeuing,
        // never drives them below zero.
        Interlocked.Add(ref queuedBytes, bytes);
        Interlocked.Increment(ref queuedCount);
        // Top is the map chunk's highest Y divided into 32-block cells.
        int top = ((IClientChunk)host).MapChunk.YMax / 32;
        queue.Enqueue(new(new(origin.X / 32, origin.Y / 32, origin.Z / 32, edges), captured, bytes, top));
    }

    /// <summary>Marks up to 16 chunks that were skipped while the queue was full dirty, so they are meshed and captured again.</summary>
    public void Retry(ICoreClientAPI api)
    {
        // Retries wait until the queue is below half its caps (128 records, 8 MiB), leaving room
        // for the recaptured chunks.
        if (disposed || !Enabled || missed.Count == 0 || Volatile.Read(ref queuedCount) >= 128 || Interlocked.Read(ref queuedBytes) >= 8 * 1024 * 1024
            || api.World is not ClientMain main)
            return;
        // ToArray copies the batch so entries can be removed from the set inside the loop.
        foreach ((int x, int y, int z) in missed.Take(16).ToArray())
        {
            missed.Remove((x, y, z));
            // Entries are dropped whether or not the chunk is marked, so chunks not currently
            // loaded are forgotten.
            if (api.World.BlockAccessor.GetChunk(x, y, z) is IClientChunk { LoadedFromServer: true })
                main.WorldMap.MarkChunkDirty(x, y, z);
        }
    }

    public void Clear()
    {
        // Draining through TryTake keeps the counters in step while each captured mesh is
        // disposed.
        missed.Clear();
        while (TryTake(out DetailCapture? capture))
            foreach (HorizonMeshPart part in capture!.Parts)
                part.Mesh.Dispose();
    }

    public void Dispose()
    {
        // Set first so any later capture call returns immediately.
        disposed = true;
        if (ReferenceEquals(active, this))
            active = null;
        harmony.UnpatchAll(harmonyId);
        // Dequeues directly without touching the counters, since the instance is no longer used.
        while (queue.TryDequeue(out DetailCapture? capture))
            foreach (HorizonMeshPart part in capture!.Parts)
                part.Mesh.Dispose();
    }
}
