using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using ProtoBuf;
using Vintagestory.API.Client;

namespace BravaNix.Horizons;

/// <summary>Shared channel, messages and packed fixed-rate height sample formats for aegishorizons.</summary>
public static class HorizonProtocol
{
    /// <summary>Protocol and world identity versions.</summary>
    public const int Version = 5, WorldIdentityVersion = 3;
    /// <summary>
    /// Both sides register this channel name, so it must match.
    /// </summary>
    public const string Channel = "aegishorizons";
    /// <summary>Square render quads per tile side.</summary>
    public const int Cells = 32;
    /// <summary>
    /// Cells + 3 gives 35 samples per side.
    /// </summary>
    public const int Samples = Cells + 3;
    /// <summary>
    /// 35 × 35 = 1225 samples per tile.
    /// </summary>
    public const int Count = Samples * Samples;
    /// <summary>
    /// MaxSnapshotLevel stays within MaxLevel.
    /// </summary>
    public const int BaseStep = 1, MaxLevel = 10, MaxSnapshotLevel = 3;
    /// <summary>Largest accepted payload in bytes.</summary>
    public const int MaxPayload = 512 * 1024;
    public const int MaxVegetationLayers = 16;

    public const int MaxLayers = 8, LayerDepth = 48;

    /// <summary>Revision of the data: the first eight bytes of its SHA-256 hash.</summary>
    public static ulong Revision(ReadOnlySpan<byte> data)
    {
        // 32 bytes is the SHA-256 digest size.
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(data, hash);
        // A little-endian read gives the same value on every platform. Two payloads share a
        // revision only if their first eight hash bytes match.
        return BinaryPrimitives.ReadUInt64LittleEndian(hash);
    }

    /// <summary>Register the message types on a channel.</summary>
    public static void Register(INetworkChannel channel) => channel
        .RegisterMessageType<HorizonHello>().RegisterMessageType<HorizonInfo>()
        .RegisterMessageType<HorizonRequest>().RegisterMessageType<HorizonResponse>();
}

/// <summary>Version ping.</summary>
[ProtoContract]
public class HorizonHello { [ProtoMember(1)] public int Version { get; set; } = HorizonProtocol.Version; }

/// <summary>Server world identity and limits.</summary>
[ProtoContract]
public class HorizonInfo
{
    /// <summary>Negotiated protocol version.</summary>
    [ProtoMember(1)] public int Version { get; set; }
    /// <summary>Server world identity; empty by default.</summary>
    [ProtoMember(2)] public string World { get; set; } = "";
    /// <summary>Horizontal render-block dimensions.</summary>
    [ProtoMember(3)] public int SizeX { get; set; }
    /// <summary>Horizontal render-block dimensions.</summary>
    [ProtoMember(4)] public int SizeZ { get; set; }
    /// <summary>Vertical render-block height.</summary>
    [ProtoMember(5)] public int SizeY { get; set; }
    /// <summary>Negotiated sea level.</summary>
    [ProtoMember(6)] public int SeaLevel { get; set; }
    /// <summary>Maximum distance in blocks.</summary>
    [ProtoMember(7)] public int MaxDistance { get; set; }
    /// <summary>Whether the peer accepted cancellation.</summary>
    [ProtoMember(8)] public bool CanCancel { get; set; }
    /// <summary>Whether the peer accepted progressive tiles.</summary>
    [ProtoMember(9)] public bool Progressive { get; set; }
}

/// <summary>Request or cancel one tile.</summary>
[ProtoContract]
public class HorizonRequest
{
    /// <summary>Authoritative column corner.</summary>
    [ProtoMember(1)] public int X { get; set; }
    /// <summary>Authoritative column corner.</summary>
    [ProtoMember(2)] public int Z { get; set; }
    /// <summary>Requested source level.</summary>
    [ProtoMember(3)] public int Level { get; set; }
    /// <summary>Whether this message cancels one.</summary>
    [ProtoMember(4)] public bool Cancel { get; set; }
    /// <summary>Server-side generation without a catalogue slot or response.</summary>
    [ProtoMember(5)] public bool PreviewOnly { get; set; }
    /// <summary>Exact diagnostic revision being fetched; 0 applies any one-tile refresh.</summary>
    [ProtoMember(6)] public ulong Revision { get; set; }
}

/// <summary>Tile response retaining request identity and source level.</summary>
[ProtoContract]
public class HorizonResponse
{
    /// <summary>Column corner in blocks.</summary>
    [ProtoMember(1)] public int X { get; set; }
    /// <summary>Column corner in blocks.</summary>
    [ProtoMember(2)] public int Z { get; set; }
    /// <summary>Source sample level.</summary>
    [ProtoMember(3)] public int Level { get; set; }
    /// <summary>Compressed sample bytes.</summary>
    [ProtoMember(4)] public byte[] Data { get; set; } = Array.Empty<byte>();
    /// <summary>Preview responses are diagnostics only and never alter tile loading state.</summary>
    [ProtoMember(5)] public bool PreviewOnly { get; set; }
    /// <summary>Pre-transport surface identity for native render diagnostics.</summary>
    [ProtoMember(6)] public ulong Revision { get; set; }
}
