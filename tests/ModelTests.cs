/*
 * Tests the tile model and its storage without a game. HorizonTile packs every per-cell field into
 * deflated bytes, and Unpack restores them or rejects bad input with a reason. TileStore keeps
 * packed tiles as files under a byte budget, HorizonSettings.Validate clamps each field, and
 * TileKey gives children, parents and bounds checks. Each test instance gets its own temporary
 * folder, which Dispose removes.
 */
using System.IO.Compression;
using BravaNix.Horizons;

namespace AegisHorizons.Tests;

public sealed class ModelTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own folder.
    /// </summary>
    private readonly string dir = Path.Combine( Path.GetTempPath(), "aegis-model-" + Guid.NewGuid() );

    public void Dispose() { if( Directory.Exists( dir ) ) Directory.Delete( dir, true ); }

    // Heights rise and fall (deltas wrap), every field is set, every third cell has layers.
    private static HorizonTile Sample()
    {
        var t = new HorizonTile( new TileKey( 3, 1, 2 ) );
        var r = new Random( 5 );
        // Every one of the tile's 1225 cells gets a value.
        for( var i = 0; i < 1225; i++ )
        {
            var g = ( ushort )r.Next( 200 );
            t.Ground[i] = g;
            t.Water[i] = ( ushort )r.Next( 2048 );
            // The canopy bottom equals the ground and the top adds up to 49 above it, so the
            // canopy never lies below the ground.
            t.CanopyBottom[i] = g;
            t.CanopyTop[i] = ( ushort )( g + r.Next( 50 ) );
            t.Material[i] = ( byte )r.Next( 8 );
            t.Cover[i] = ( byte )r.Next( 256 );
            foreach( var f in new[] { t.SurfaceBlock, t.WaterBlock, t.CanopyBlock, t.TrunkBlock } ) f[i] = r.Next( 1 << 20 );
            foreach( var f in new[] { t.Climate, t.Light, t.WaterLight, t.CanopyLight } ) f[i] = r.Next( int.MinValue, int.MaxValue );
            if( i % 3 == 0 )
            {
                // Only every third cell gets layers and vegetation, so cells with and without them
                // are both round-tripped.
                t.Layers[i] = [new( 50, 60, 7, -1 ), new( 10, 50, 1 << 19, 0 )];
                t.Vegetation[i] = [new( g, ( ushort )( g + 5 ), 9, r.Next() )];
            }
        }
        return t;
    }

    private static byte[] Inflate( byte[] data )
    {
        using var output = new MemoryStream();
        new DeflateStream( new MemoryStream( data ), CompressionMode.Decompress ).CopyTo( output );
        return output.ToArray();
    }

    private static byte[] Deflate( byte[] raw )
    {
        using var output = new MemoryStream();
        using( var d = new DeflateStream( output, CompressionLevel.Fastest, true ) ) d.Write( raw );
        return output.ToArray();
    }

    [Fact]
    public void PackUnpackRoundTripsEveryField()
    {
        var a = Sample();
        // Unpack receives a world height of 256, and every ground here is below 200.
        var b = HorizonTile.Unpack( a.Key, a.Pack(), 256 );
        Assert.Equal( Fields( a ), Fields( b ) );
    }

    private static object[] Fields( HorizonTile t ) =>
        [t.Ground, t.Water, t.CanopyTop, t.CanopyBottom, t.Material, t.Cover, t.Climate, t.SurfaceBlock, t.WaterBlock,
         t.CanopyBlock, t.TrunkBlock, t.Light, t.WaterLight, t.CanopyLight, t.Layers, t.Vegetation];

    // The reason is checked too: all but truncation throw InvalidDataException.
    [Theory]
    [InlineData( "empty", "tile size" )]
    [InlineData( "oversize", "tile size" )]
    [InlineData( "expands", "expands" )]
    [InlineData( "version", "version" )]
    [InlineData( "truncated", null )]
    [InlineData( "trailing", "Trailing" )]
    [InlineData( "sizeY", "sample" )]
    public void UnpackRejects( string fault, string reason )
    {
        var packed = Sample().Pack();
        // raw is the inflated form, so faults can be placed in the uncompressed bytes and then
        // compressed again.
        var raw = Inflate( packed );
        var sizeY = 256;
        var data = fault switch
        {
            "empty" => [],
            "oversize" => new byte[512 * 1024 + 1],
            "expands" => Deflate( [.. raw, .. new byte[4 * 1024 * 1024]] ),
            "version" => Deflate( [4, .. raw[1..]] ),
            "truncated" => Deflate( raw[..^1] ),
            "trailing" => Deflate( [.. raw, 0] ),
            _ => packed,
        };
        if( fault == "sizeY" ) sizeY = 150; // grounds reach 199
        var e = Record.Exception( () => HorizonTile.Unpack( new TileKey( 3, 1, 2 ), data, sizeY ) );
        if( reason == null ) Assert.IsType<EndOfStreamException>( e );
        else Assert.Contains( reason, Assert.IsType<InvalidDataException>( e ).Message );
    }

    [Fact]
    public void TileStoreWritesReadsRemovesAndDropsOversizeFiles()
    {
        var store = new TileStore( dir, 1 << 30 );
        var key = new TileKey( 1, 2, 0 );
        store.Write( key, [1, 2, 3] );
        store.Write( key, [4, 5] );
        // The second write replaces the first, leaving a single file named by key.FileName.
        Assert.Equal( new byte[] { 4, 5 }, store.Read( key ) );
        Assert.Equal( [Path.Combine( dir, key.FileName )], Directory.GetFiles( dir ) );
        store.Remove( key );
        Assert.Null( store.Read( key ) );

        // A write above 512 KiB is not kept, so Read returns null and Contains is false.
        store.Write( key, new byte[512 * 1024 + 1] );
        Assert.Null( store.Read( key ) );
        Assert.False( store.Contains( key ) );
    }

    [Fact]
    public void TileStoreTrimsOldestFilesToBudgetAfter8MiB()
    {
        // The budget is 1 MiB and each write is 512 KiB, so two files fit.
        var store = new TileStore( dir, 1024 * 1024 );
        var chunk = new byte[512 * 1024];
        var past = DateTime.UtcNow.AddHours( -1 );
        for( var i = 0; i < 15; i++ )
        {
            store.Write( new( i, 0, 0 ), chunk );
            // A lower i gets an older time, so the oldest files are the lowest keys.
            File.SetLastWriteTimeUtc( Path.Combine( dir, $"0_{i}_0.bin" ), past.AddSeconds( i ) );
        }
        Assert.Equal( 15, Directory.GetFiles( dir, "*.bin" ).Length ); // 7.5 MiB written: no trim yet

        store.Write( new( 15, 0, 0 ), chunk );
        var kept = Enumerable.Range( 0, 16 ).Where( i => store.Contains( new TileKey( i, 0, 0 ) ) );
        // The 16th write brings the total to 8 MiB, so the store trims to its 1 MiB budget and
        // keeps only the two newest, keys 14 and 15.
        Assert.Equal( [14, 15], kept );
    }

    private static object Of( HorizonSettings s ) =>
        (s.Distance, s.TerrainMegabytes, s.DetailMegabytes, s.DiskMegabytes, s.DetailDistance, s.Quality, s.Haze);

    [Fact]
    public void ValidateClampsEveryFieldAndResetsNonFiniteFloats()
    {
        var low = new HorizonSettings { Distance = 0, TerrainMegabytes = 0, DetailMegabytes = -1, DiskMegabytes = 0, DetailDistance = 0, Quality = 0f, Haze = -1f };
        var high = new HorizonSettings { Distance = 99999, TerrainMegabytes = 999, DetailMegabytes = 9999, DiskMegabytes = 99999, DetailDistance = 9999, Quality = 9f, Haze = 1f };
        var bad = new HorizonSettings { Quality = float.NaN, Haze = float.PositiveInfinity };
        foreach( var s in new[] { low, high, bad } ) s.Validate();

        Assert.Equal( (512, 16, 0, 64, 128, 1f, 0f), Of( low ) );
        Assert.Equal( (32768, 512, 1024, 8192, 4096, 4f, 0.003f), Of( high ) );
        // bad sets only Quality and Haze, so the other fields show their defaults, and the
        // non-finite floats fall back to 2 and 0.00012.
        Assert.Equal( (8192, 96, 256, 1024, 1536, 2f, 0.00012f), Of( bad ) );
    }

    [Fact]
    public void ChildrenAreDistinctAndShareTheirParent()
    {
        var key = new TileKey( 1, 1, 2 );
        // Child i doubles x and z, then adds i & 1 to x and i >> 1 to z, one level down: child 3
        // of (1,1,2) is (3,3,1).
        var children = Enumerable.Range( 0, 4 ).Select( key.Child ).ToArray();
        Assert.Equal( [new( 2, 2, 1 ), new( 3, 2, 1 ), new( 2, 3, 1 ), new( 3, 3, 1 )], children );
        Assert.All( children, c => Assert.Equal( key, c.Parent ) );
    }

    [Theory]
    [InlineData( 3, 0, 0, true )] // origin 96 inside 100, far edge outside
    [InlineData( 4, 0, 0, false, 128 )] // origin on the edge
    [InlineData( 0, 4, 0, false )]
    [InlineData( -1, 0, 0, false )]
    [InlineData( 0, -1, 0, false )]
    [InlineData( 0, 0, -1, false )]
    [InlineData( 0, 0, 10, true )]
    [InlineData( 0, 0, 11, false )]
    [InlineData( 70000, 0, 10, false, int.MaxValue )] // 70000 * 32768 overflows int
    public void Valid( int x, int z, int level, bool expected, int size = 100 )
    {
        // A tile's edge is 32 << level, so x 3 at level 0 starts at 96, and level 10 spans 32768.
        Assert.Equal( expected, new TileKey( x, z, level ).Valid( size, size ) );
    }
}
