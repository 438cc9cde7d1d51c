/*
 * Covers detail meshes end to end: captured chunk meshes are written as .mesh files under the
 * cache folder, drawn once the player moves away, and read back from disk by a new session. It
 * also checks that chunks skipped by a full capture queue are meshed again and that the chunk
 * shaders get a raised view distance. Other tests cover DetailStore's record format and its
 * rejection of corrupt bytes, and HorizonSections.Pack's fixed-stride vertex and quad records.
 * Draws are read from the static GlStandIn, so tests call Reset before counting.
 */
using System.Reflection;
using BravaNix.Horizons;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;
using Vintagestory.Server;

namespace AegisHorizons.Tests;

/// <summary>Detail capture and terrain fade through the mod in the stand-in game; the detail record and section packing.</summary>
public sealed class DetailTests
{
    static string[] meshFiles( TestGame game )
    {
        var folder = Path.Combine( game.Folder, "AegisHorizons" );
        // Returns an empty array when nothing has been captured yet, so callers can assert
        // emptiness even if the folder is absent.
        return Directory.Exists( folder ) ? Directory.GetFiles( folder, "*.mesh", SearchOption.AllDirectories ) : [];
    }

    /// <summary>
    /// Finds the mod's client among the registered renderers so its status and live distance can be
    /// read.
    /// </summary>
    static HorizonClient client( GameSession session ) => session.Api.Event.Renderers.Select( r => r.Renderer ).OfType<HorizonClient>().First();

    /// <summary>
    /// Detail draws are recorded under stage names ending in " detail".
    /// </summary>
    static bool detailDrawn() => GlStandIn.Draws.Keys.Any( key => key.Stage.EndsWith( " detail" ) );

    [Fact]
    public void CapturedDetailIsStoredDrawnAfterMovingAwayAndReadBackOnRestart()
    {
        using var game = new TestGame();
        game.Run( "run 6" );
        var files = meshFiles( game );
        Assert.NotEmpty( files );
        // Each mesh file's grandparent folder name must start with detail-.
        Assert.All( files, file => Assert.StartsWith( "detail-", new DirectoryInfo( file ).Parent!.Parent!.Name ) );
        // Clearing the draws here ensures the next check sees only draws made after the move.
        GlStandIn.Reset();
        Assert.False( detailDrawn() );
        game.Run( "move 512 0", "run 3" );
        Assert.True( detailDrawn() );
        game.Session.Dispose();
        GlStandIn.Reset();
        // With no chunks in view every detail mesh must come from disk.
        ClientSettings.ViewDistance = 0;
        try
        {
            // Reopens the same world file and folder with output discarded; with view distance 0,
            // only the cache on disk can supply detail.
            using var again = new GameSession( Path.Combine( game.Folder, "world0.pgm" ), 32, game.Folder, [], TextWriter.Null );
            again.Execute( "run 5" );
            // The pattern [1-9]\d* rules out zero, so at least one detail mesh must be loaded.
            Assert.Matches( @", [1-9]\d* detail meshes", client( again ).Status );
            Assert.True( detailDrawn() );
        }
        finally { ClientSettings.ViewDistance = 128; }
    }

    [Fact]
    public void DetailMegabytesZeroTurnsCaptureOff()
    {
        using var game = new TestGame( "{\"DetailMegabytes\": 0}" );
        Assert.Contains( "), 0 detail meshes", game.Run( "run 5", "/aegishorizons" ) );
        Assert.Empty( meshFiles( game ) );
    }

    [Fact]
    public void RetryRemeshesChunksSkippedWhileTheQueueWasFull()
    {
        using var game = new TestGame();
        game.Run( "run 12" );
        var map = game.Session.Client.WorldMap;
        // The chunk table is a private field, so it is read by reflection.
        var chunks = ( Dictionary<long, ClientChunk> )typeof( ClientWorldMap ).GetField( "chunks", BindingFlags.NonPublic | BindingFlags.Instance )!.GetValue( map )!;
        // Splits each chunk index into x_y_z: x is key % index3dMulX; of key / index3dMulX, z is
        // the remainder and y the quotient by index3dMulZ.
        var solid = chunks.Where( p => !p.Value.Empty ).Select( p => $"{p.Key % map.index3dMulX}_{p.Key / map.index3dMulX / map.index3dMulZ}_{p.Key / map.index3dMulX % map.index3dMulZ}" ).ToArray();
        // More halves than the capture queue holds were meshed before the server answered, so some were skipped and meshed again.
        Assert.True( solid.Length * 2 > 256 );
        // More tesselations than solid chunks means at least one chunk was meshed a second time.
        Assert.True( map.Tesselations > solid.Length );
        var stored = meshFiles( game ).Select( Path.GetFileNameWithoutExtension ).ToHashSet();
        // Every solid chunk must end up with both halves, _0 and _1, on disk; the key is the
        // failure message.
        Assert.All( solid, key => Assert.True( stored.Contains( key + "_0" ) && stored.Contains( key + "_1" ), key ) );
    }

    [Fact]
    public void TerrainFadeRaisesTheChunkShadersViewDistanceWhileTheHorizonShows()
    {
        using var game = new TestGame();
        var stats = game.Run( "run 8", "stats" );
        // The expected fade is double the larger of 128 and the live distance plus 64; for a live
        // distance of 1000 that is 1064 * 2 = 2128.
        var fade = Math.Max( 128, client( game.Session ).LiveDistance + 64 ) * 2;
        Assert.Contains( $"chunkopaque {fade}, chunktopsoil {fade}, chunkliquid {fade}, chunkliquiddepth {fade}, chunktransparent {fade}", stats );
        // Turning the horizon off returns every chunk shader to the base 128.
        Assert.Contains( "chunkopaque 128, chunktopsoil 128, chunkliquid 128, chunkliquiddepth 128, chunktransparent 128", game.Run( "/aegishorizons toggle", "run 1", "stats" ) );
    }

    static MeshData quad( bool lod )
    {
        var mesh = new MeshData( 4, 6, false, true, true, true );
        // Vertex i sits at (i, i/2, -i) with uv (i/4, 0.5), colour 0x11223344 + i and flags 1 <<
        // 13 | i, so every field differs per vertex and a round trip can be compared exactly.
        for( var i = 0; i < 4; i++ ) mesh.AddVertexWithFlags( i, i * 0.5f, -i, i / 4f, 0.5f, 0x11223344 + i, 1 << 13 | i );
        mesh.AddIndices( 0, 1, 2, 0, 2, 3 );
        // A lod quad carries five ints per vertex, a stride of 20 bytes; a plain quad carries one,
        // a stride of 4.
        mesh.CustomInts = new CustomMeshDataPartInt { InterleaveStride = lod ? 20 : 4 };
        for( var i = 0; i < 4; i++ )
            foreach( var value in lod ? new[] { 7 + i, 300, 65535, 1, 0 } : [7 + i] ) mesh.CustomInts.Add( value );
        return mesh;
    }

    [Fact]
    public void DetailRecordsRoundTripAndCorruptOnesAreRejected()
    {
        var key = new DetailKey( 3, 2, 5, true );
        // Two parts: a lod quad on atlas 0 and a plain water quad on atlas 1, with a top of 4.
        var data = DetailStore.Pack( new DetailCapture( key, [new( quad( true ), 0, false ), new( quad( false ), 1, true )], 0, 4 ) );
        var back = DetailStore.Unpack( key, new MemoryStream( data ) );
        Assert.Equal( (key, 4, 2), (back.Key, back.Top, back.Parts.Count) );
        Assert.Equal( (0, false, 1, true), (back.Parts[0].Atlas, back.Parts[0].Water, back.Parts[1].Atlas, back.Parts[1].Water) );
        for( var p = 0; p < 2; p++ )
        {
            MeshData expected = quad( p == 0 ), actual = back.Parts[p].Mesh;
            Assert.Equal( expected.xyz[..12], actual.xyz[..12] );
            Assert.Equal( expected.Uv[..8], actual.Uv[..8] );
            Assert.Equal( expected.Rgba[..16], actual.Rgba[..16] );
            Assert.Equal( expected.Flags[..4], actual.Flags[..4] );
            Assert.Equal( expected.Indices[..6], actual.Indices[..6] );
            // The original CustomInts array can be longer than its count, so only its used values
            // are compared.
            Assert.Equal( expected.CustomInts.Values[..expected.CustomInts.Count], actual.CustomInts.Values );
            Assert.Equal( expected.CustomInts.InterleaveStride, actual.CustomInts.InterleaveStride );
        }
        // Each corruption works on a fresh copy of data, so one bad case never leaks into the
        // next.
        byte[] with( int offset, params byte[] bytes ) { var copy = data.ToArray(); bytes.CopyTo( copy, offset ); return copy; }
        // Version, vertex count, a non-finite position, an index out of range, trailing bytes; and a key above the top.
        foreach( var bad in new[] { with( 0, 3 ), with( 18, 0, 0, 0, 1 ), with( 26, 0, 0, 192, 127 ), with( data.Length - 4, 4 ), [.. data, 0] } )
            Assert.Throws<InvalidDataException>( () => DetailStore.Unpack( key, new MemoryStream( bad ) ) );
        // The record itself is valid, but Y 5 lies above its top of 4, so unpacking under that key
        // must fail.
        Assert.Throws<InvalidDataException>( () => DetailStore.Unpack( key with { Y = 5 }, new MemoryStream( data ) ) );
    }

    [Fact]
    public void SectionsPackACapturedMeshAndTurnTrianglesIntoQuads()
    {
        var (vertices, quads) = HorizonSections.Pack( quad( true ) );
        // Four vertices give four fixed-stride records, and the one quad gives one record of
        // QuadBytes.
        Assert.Equal( (4 * HorizonSections.Stride, HorizonSections.QuadBytes), (vertices.Length, quads.Length) );
        var last = vertices.AsSpan( 3 * HorizonSections.Stride, HorizonSections.Stride );
        var shorts = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, ushort>( last ).ToArray();
        // Position 3, 1.5, -3 in 1/1024 blocks around 16384; the fourth short, uv, rgba, flags, then the two kept shorts.
        Assert.Equal( new ushort[] { 16384 + 3072, 16384 + 1536, 16384 - 3072, 1, 49152, 32768 }, shorts[..6] );
        // Colour and flags follow as ints at byte offsets 12 and 16 of the vertex record.
        Assert.Equal( (0x11223347, 1 << 13 | 3), (BitConverter.ToInt32( last[12..] ), BitConverter.ToInt32( last[16..] )) );
        // Of the five lod ints per vertex, 300 and 65535 are kept as shorts at the end of the
        // record.
        Assert.Equal( new ushort[] { 300, 65535 }, shorts[10..] );
        // The quad record begins with the first vertex's custom int, 7.
        Assert.Equal( 7, BitConverter.ToInt32( quads ) );
        var triangle = quad( false );
        triangle.SetIndicesCount( 3 );
        var (corners, records) = HorizonSections.Pack( triangle );
        // With only three indices, the fourth corner is packed as a copy of the third, so a
        // triangle still becomes a quad.
        Assert.Equal( corners.AsSpan( 2 * HorizonSections.Stride, HorizonSections.Stride ).ToArray(), corners.AsSpan( 3 * HorizonSections.Stride ).ToArray() );
        Assert.Equal( 7, BitConverter.ToInt32( records ) );
    }
}
