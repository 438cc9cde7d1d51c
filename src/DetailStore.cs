/*
 * Stores mesh captures per section as compressed files on disk and streams them back near a
 * position. Write packs a capture on the caller's thread and queues it for one background writer,
 * which files each record under a region folder, tracks total size and deletes whole columns once
 * the budget is exceeded. ReadNear starts at most one background read at a time, for the nearest
 * region not yet scanned, and readRegion decodes its files into a queue that the caller drains
 * with TryTake. The loadedBytes and loadedCount counters are shared by that reader and TryTake,
 * and they throttle both the reader and new ReadNear calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Vintagestory.API.Client;

namespace BravaNix.Horizons;

/// <summary>Section-snapshot meshes recorded while the terrain is resident. Regions are bounded by
/// the configured budget.</summary>
public sealed class DetailStore: IDisposable {
    /// <summary>
    /// format is the version word at the start of every record; maxRecordBytes caps both a packed
    /// record in Write and the summed array bytes Unpack accepts.
    /// </summary>
    const int format = 2, maxVertices = 262144, maxRecordBytes = 16777216;
    /// <summary>
    /// Holds at most 64 pending records, which is the limit CanWrite compares against; the writer
    /// task is its only consumer.
    /// </summary>
    readonly BlockingCollection<(DetailKey Key, byte[] Data)> writes = new(64);
    readonly string directory;
    readonly long maxBytes;
    readonly Task writer;
    readonly Action<string> warn;
    readonly HashSet<(int X, int Z)> visited = new();
    readonly ConcurrentQueue<DetailCapture> loaded = new();
    readonly CancellationTokenSource cancellation = new();
    (int X, int Z)? center;
    Task? reader;
    /// <summary>
    /// Bytes and count of decoded captures still waiting in loaded; the reader raises them and
    /// TryTake lowers them, both through Interlocked.
    /// </summary>
    long loadedBytes;
    int loadedCount;
    bool disposed;

    public DetailStore(string directory, long maxBytes, Action<string> warn) {
        this.directory = directory;
        this.maxBytes = maxBytes;
        this.warn = warn;
        Directory.CreateDirectory(directory);
        writer = Task.Run(writeLoop);
    }

    /// <summary>
    /// Only the used prefix of each array is written. A part counts as lod when its custom ints
    /// interleave with a 20-byte stride, which means five ints per vertex instead of one.
    /// </summary>
    public static byte[] Pack(DetailCapture capture) {
        using MemoryStream stream = new();
        using (BinaryWriter writer = new(stream)) {
            writer.Write(format);
            writer.Write(capture.Top);
            writer.Write(capture.Parts.Count);
            foreach (HorizonMeshPart entry in capture.Parts) {
                MeshData mesh = entry.Mesh;
                writer.Write(entry.Atlas);
                writer.Write(entry.Water);
                bool lod = mesh.CustomInts.InterleaveStride == 20;
                writer.Write(lod);
                writer.Write(mesh.VerticesCount);
                writer.Write(mesh.IndicesCount);
                writer.Write(MemoryMarshal.AsBytes(mesh.xyz.AsSpan(..(mesh.VerticesCount * 3))));
                writer.Write(MemoryMarshal.AsBytes(mesh.Uv.AsSpan(..(mesh.VerticesCount * 2))));
                writer.Write(mesh.Rgba.AsSpan(..(mesh.VerticesCount * 4)));
                writer.Write(MemoryMarshal.AsBytes(mesh.Flags.AsSpan(..mesh.VerticesCount)));
                writer.Write(MemoryMarshal.AsBytes(mesh.CustomInts.Values.AsSpan(..(mesh.VerticesCount * (lod ? 5 : 1)))));
                writer.Write(MemoryMarshal.AsBytes(mesh.Indices.AsSpan(..mesh.IndicesCount)));
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Every header field is checked before the arrays are allocated, so a damaged file cannot ask
    /// for huge buffers.
    /// </summary>
    public static DetailCapture Unpack(DetailKey key, Stream input) {
        using BinaryReader reader = new(input);
        if (reader.ReadInt32() != format) throw new InvalidDataException("Unknown detail version.");
        int top = reader.ReadInt32(), parts = reader.ReadInt32(), total = 0;
        if (top is < 0 or > 255 || parts is < 0 or > 64 || key.Y < 0 || key.Y > top) throw new InvalidDataException("Invalid detail bounds.");
        List<HorizonMeshPart> meshes = new(parts);
        try {
            for (int i = 0; i < parts; i++) {
                int atlas = reader.ReadInt32();
                bool water = reader.ReadBoolean(), lod = reader.ReadBoolean();
                int stride = lod ? 5 : 1, vertices = reader.ReadInt32(), indices = reader.ReadInt32();
                // Per vertex this is 12 bytes xyz, 8 uv, 4 rgba and 4 flags, plus 4 per custom
                // int. A lod part with 1000 vertices and 1500 indices needs 1000 * 48 + 1500 * 4 =
                // 54000 bytes.
                long dataBytes = (long)vertices * (28 + stride * 4) + indices * 4L;
                if (atlas is < 0 or > 255 || vertices is < 0 or > maxVertices || indices is < 0 || indices > vertices * 6 || dataBytes + total > maxRecordBytes) throw new InvalidDataException("Invalid detail mesh.");
                total += (int)dataBytes;
                MeshData mesh = new(vertices, indices, false, true, true, true) { CustomInts = new CustomMeshDataPartInt(vertices * stride) {
                    InterleaveOffsets = lod ? new[] { 0, 4 } : new[] { 0 }, InterleaveSizes = lod ? new[] { 1, 4 } : new[] { 1 }, InterleaveStride = stride * 4
                } };
                // The mesh is added to the list before its arrays are filled, so the catch below
                // also disposes a mesh whose read fails.
                meshes.Add(new(mesh, atlas, water, false));
                input.ReadExactly(MemoryMarshal.AsBytes(mesh.xyz.AsSpan(..(vertices * 3))));
                input.ReadExactly(MemoryMarshal.AsBytes(mesh.Uv.AsSpan(..(vertices * 2))));
                input.ReadExactly(mesh.Rgba.AsSpan(..(vertices * 4)));
                input.ReadExactly(MemoryMarshal.AsBytes(mesh.Flags.AsSpan(..vertices)));
                input.ReadExactly(MemoryMarshal.AsBytes(mesh.CustomInts.Values.AsSpan(..(vertices * stride))));
                input.ReadExactly(MemoryMarshal.AsBytes(mesh.Indices.AsSpan(..indices)));
                mesh.SetVerticesCount(vertices);
                mesh.SetIndicesCount(indices);
                mesh.CustomInts.Count = vertices * stride;
                // Rejects positions that are not finite and any index outside 0..vertices-1; the
                // uint cast turns a negative index into a large value that fails the same test.
                if (mesh.xyz.Take(vertices * 3).Any(v => !float.IsFinite(v)) || mesh.Indices.Take(indices).Any(index => (uint)index >= vertices)) throw new InvalidDataException("Invalid detail geometry.");
            }
            // Any byte after the last part means the header and payload disagree, so the record is
            // refused.
            if (input.ReadByte() != -1) throw new InvalidDataException("Trailing detail data.");
            return new(key, meshes, total, top);
        } catch {
            foreach (HorizonMeshPart mesh in meshes) mesh.Mesh.Dispose();
            throw;
        }
    }

    public bool CanWrite => !disposed && writes.Count < writes.BoundedCapacity;

    /// <summary>
    /// Returns false without queuing when the store is disposed, the queue is full or the packed
    /// record is over the limit.
    /// </summary>
    public bool Write(DetailCapture capture) {
        if (!CanWrite) return false;
        byte[] bytes = Pack(capture);
        if (bytes.Length > maxRecordBytes) {
            warn($"Section {capture.Key} exceeds the detail record limit.");
            return false;
        }
        return writes.TryAdd((capture.Key, bytes));
    }

    string region(int x, int z) => Path.Combine(directory, $"{x}_{z}");

    /// <summary>
    /// Starts from the size of all existing .mesh files, then adds the size change of each
    /// rewritten file instead of rescanning on every write.
    /// </summary>
    void writeLoop() {
        long used = 0;
        try { used = new DirectoryInfo(directory).EnumerateFiles("*.mesh", SearchOption.AllDirectories).Sum(static f => f.Length); }
        catch (IOException error) { warn(error.Message); }
        foreach ((DetailKey key, byte[] data) in writes.GetConsumingEnumerable()) try {
            // Eight sections per axis share a folder, and the arithmetic shift rounds down, so X =
            // -1 lands in region -1.
            string folder = region(key.X >> 3, key.Z >> 3);
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, $"{key.X}_{key.Y}_{key.Z}_{(key.Edge ? 1 : 0)}.mesh");
            FileInfo info = new(file);
            long previous = info.Exists ? info.Length : 0;
            // The record goes to a .tmp file first and is then moved over the target, so a reader
            // never opens a half-written record.
            using (FileStream stream = File.Create(file + ".tmp"))
            using (DeflateStream compressed = new(stream, CompressionLevel.Fastest)) compressed.Write(data);
            File.Move(file + ".tmp", file, true);
            used += new FileInfo(file).Length - previous;
            if (used <= maxBytes) continue;
            FileInfo[] files = new DirectoryInfo(directory).EnumerateFiles("*.mesh", SearchOption.AllDirectories).OrderBy(static f => f.LastWriteTimeUtc).ToArray();
            used = files.Sum(static f => f.Length);
            // Eviction stops at seven eighths of the budget, for example 700 MB for an 800 MB
            // limit.
            long target = maxBytes / 8 * 7;
            // Files are grouped by folder plus the X and Z parts of their name, so all heights of
            // a column are deleted together. Columns whose newest file is oldest go first, and
            // names that do not split into four parts each form a group of their own.
            foreach (IGrouping<(string Directory, string X, string Z), FileInfo> column in files.GroupBy(static file => {
                string[] parts = file.Name.Split('_');
                return parts.Length == 4 ? (file.DirectoryName!, parts[0], parts[2]) : (file.DirectoryName!, file.Name, "");
            }).OrderBy(static column => column.Max(static file => file.LastWriteTimeUtc))) {
                if (used <= target) break;
                foreach (FileInfo entry in column) {
                    used -= entry.Length;
                    entry.Delete();
                }
            }
        } catch (IOException error) { warn(error.Message); } catch (UnauthorizedAccessException error) { warn(error.Message); }
    }

    public void ReadNear(int x, int z, int range) => ReadNear(x, z, range, Array.Empty<DetailKey>());

    /// <summary>
    /// Does nothing while a read is running or while more than 8 MiB of captures wait in the queue.
    /// </summary>
    public void ReadNear(int x, int z, int range, IEnumerable<DetailKey> resident) {
        if (disposed || reader?.IsCompleted == false || Interlocked.Read(ref loadedBytes) > 8388608) return;
        (int X, int Z) center = (x / 32, z / 32);
        // Moving to another 32-unit cell clears all visited regions, so they are scanned again
        // against the new resident set.
        if (this.center != center) {
            this.center = center;
            visited.Clear();
        }
        // Region radius, rounded up: a range of 600 gives (600 + 255) / 256 = 3.
        int radius = (range + 255) / 256;
        visited.RemoveWhere(p => Math.Abs(p.X - x / 256) > radius + 1 || Math.Abs(p.Z - z / 256) > radius + 1);
        // Walks square rings outward from the current region so nearer regions come first. The
        // first region not yet visited gets a reader task, and the method returns.
        for (int ring = 0; ring <= radius; ring++)
            for (int dz = -ring; dz <= ring; dz++)
                for (int dx = -ring; dx <= ring; dx++)
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) == ring) {
                        // 256 is 8 * 32, the same grouping as key.X >> 3; for x = 700 and z = 300
                        // the center region is (2, 1).
                        int rx = x / 256 + dx, rz = z / 256 + dz;
                        if (rx < 0 || rz < 0 || !visited.Add((rx, rz))) continue;
                        string folder = region(rx, rz);
                        // Sections the caller already holds are passed along, so readRegion skips
                        // decoding them.
                        HashSet<DetailKey> known = resident.Where(key => key.X >> 3 == rx && key.Z >> 3 == rz).ToHashSet();
                        reader = Task.Run(async () => { try { await readRegion(folder, known); } catch (OperationCanceledException) { } catch (IOException error) { warn(error.Message); } catch (UnauthorizedAccessException error) { warn(error.Message); } });
                        return;
                    }
    }

    async Task readRegion(string folder, HashSet<DetailKey> known) {
        if (!Directory.Exists(folder)) return;
        // Sorting names as X_Z_Y keeps the files of one column next to each other.
        foreach (string file in Directory.EnumerateFiles(folder, "*.mesh").OrderBy(static path => {
            string[] parts = Path.GetFileNameWithoutExtension(path).Split('_');
            return parts.Length == 4 ? $"{parts[0]}_{parts[2]}_{parts[1]}" : path;
        })) {
            cancellation.Token.ThrowIfCancellationRequested();
            while (Volatile.Read(ref loadedCount) >= 256 || Interlocked.Read(ref loadedBytes) > 8388608) await Task.Delay(50, cancellation.Token);
            string[] parts = Path.GetFileNameWithoutExtension(file).Split('_');
            if (parts.Length != 4 || !int.TryParse(parts[0], out int x) || !int.TryParse(parts[1], out int y) || !int.TryParse(parts[2], out int z) || !int.TryParse(parts[3], out int edge) || edge is < 0 or > 1) continue;
            DetailKey key = new(x, y, z, edge == 1);
            if (known.Contains(key)) continue;
            try {
                using FileStream stream = File.OpenRead(file);
                using DeflateStream decompressed = new(stream, CompressionMode.Decompress);
                DetailCapture capture = Unpack(key, decompressed);
                // The counters rise before the enqueue, so TryTake never subtracts a capture that
                // was not yet counted.
                Interlocked.Add(ref loadedBytes, capture.Bytes);
                Interlocked.Increment(ref loadedCount);
                loaded.Enqueue(capture);
            } catch (IOException) { } catch (InvalidDataException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// After a successful take the caller owns the capture's meshes, and its bytes no longer count
    /// toward the reader's limits.
    /// </summary>
    public bool TryTake(out DetailCapture capture) {
        if (!loaded.TryDequeue(out capture)) return false;
        Interlocked.Add(ref loadedBytes, -capture.Bytes);
        Interlocked.Decrement(ref loadedCount);
        return true;
    }

    /// <summary>
    /// Cancelling first frees a reader that is waiting in its delay. Completing adding lets the
    /// writer drain the queue and finish. Both tasks are awaited before captures nobody took are
    /// freed and the collection and token source they use are disposed.
    /// </summary>
    public void Dispose() {
        disposed = true;
        cancellation.Cancel();
        writes.CompleteAdding();
        writer.GetAwaiter().GetResult();
        reader?.GetAwaiter().GetResult();
        while (loaded.TryDequeue(out DetailCapture capture)) foreach (HorizonMeshPart part in capture.Parts) part.Mesh.Dispose();
        writes.Dispose();
        cancellation.Dispose();
    }
}
