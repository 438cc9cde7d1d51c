/*
 * Adds meshes into shared pools, queues their ranges and draws them, then reads back the recorded
 * calls, triangles, uniforms and GL errors. Freed space returns only after three NextFrame calls,
 * and emptied pools lose their GL objects. The shader tests load programs from the shipped asset
 * folder or from a temporary copy and check that they compile or fail.
 */
using BravaNix.Horizons;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Vintagestory.Server;

namespace AegisHorizons.Tests;

// HorizonPools, HorizonMesh and the shipped shaders through the GL and shader stand-ins.
public sealed class RendererTests
{
    /// <summary>
    /// One program serves every test; it only collects the uniforms set during Draw.
    /// </summary>
    private static readonly ShaderProgram shader = new( "", "" );
    private static readonly string shipped = Path.Combine( AppContext.BaseDirectory, "assets", "aegishorizons" );

    public RendererTests()
    {
        // GL state is static, so each test first stops any running program, rebinds framebuffer 0
        // and clears the counters.
        ShaderProgramBase.Current?.Stop();
        GlStandIn.BindFramebuffer( 0 );
        GlStandIn.Stage = "Renderer";
        GlStandIn.Reset();
    }

    // Detail quads in the 0,1,2,0,2,3 order, one rectangle int per vertex.
    private static MeshData Quads( int count )
    {
        var mesh = new MeshData( true ) { CustomInts = new CustomMeshDataPartInt { InterleaveStride = 4 } };
        for( var s = 0; s < count * 4; s += 4 )
        {
            // Corner c gets x = c & 1 and z = c >> 1 at height s, and every vertex carries s as
            // its custom int.
            for( var c = 0; c < 4; c++ ) { mesh.AddVertexWithFlags( c & 1, s, c >> 1, 0, 0, -1, 0 ); mesh.CustomInts.Add( s ); }
            mesh.AddIndices( s, s + 1, s + 2, s, s + 2, s + 3 );
        }
        return mesh;
    }

    private static HorizonPoolMesh Add( HorizonPools pools, int quads, int x = 0 ) => pools.Add( Quads( quads ), x, 0, 0 );

    // Calls and triangles since Reset, all in this stage and framebuffer 0, with no GL error.
    private static (int, long) Draw( HorizonPools pools, Vec3d camera, params HorizonPoolMesh[] ms )
    {
        foreach( var m in ms ) m.Pool.Queue( m.Range );
        pools.Draw( shader, camera );
        Assert.Empty( GlStandIn.Errors );
        // Exactly one stage and framebuffer must be recorded, and its counts are returned.
        var (key, count) = Assert.Single( GlStandIn.Draws );
        Assert.Equal( ("Renderer", 0), key );
        return (count.Calls, count.Triangles);
    }

    [Fact]
    public void QueuedMeshesDrawInOneCallPerPool()
    {
        using var pools = new HorizonPools( 8, 256, 64 );
        var (a, b) = (Add( pools, 2, 100 ), Add( pools, 3, 110 ));
        Assert.Same( a.Pool, b.Pool );
        // Five quads give ten triangles in one call, because both meshes share one pool.
        Assert.Equal( (1, 10L), Draw( pools, new Vec3d( 90, 0, 0 ), a, b ) );
        // The origin is 10: the first mesh's x of 100 less the camera's x of 90.
        Assert.Equal( new[] { 10f, 0f, 0f }, shader.Uniforms["origin"] );
    }

    [Fact]
    public void ReleasedSpaceIsReusedOnlyAfterThreeFrames()
    {
        using var pools = new HorizonPools( 8, 128, 64 );
        var (released, kept) = (Add( pools, 16 ), Add( pools, 16 ));
        pools.Release( released );
        pools.NextFrame(); pools.NextFrame();
        // After only two frames the freed range is still held, so this mesh opens another pool.
        var early = Add( pools, 16 );
        Assert.NotSame( released.Pool, early.Pool );
        pools.NextFrame();
        var reused = Add( pools, 16 );
        Assert.Same( released.Pool, reused.Pool );
        // After the third frame the freed range is handed out again from the same start.
        Assert.Equal( released.Range.VertexStart, reused.Range.VertexStart );
        // kept and reused hold 32 quads, so 64 triangles in one call.
        Assert.Equal( (1, 64L), Draw( pools, new Vec3d(), kept, reused ) );
        // Emptied pools are deleted with their GL objects.
        foreach( var m in new[] { kept, reused, early } ) pools.Release( m );
        for( var i = 0; i < 3; i++ ) pools.NextFrame();
        Assert.False( GlStandIn.Exists( kept.Pool.VertexArray ) || GlStandIn.Exists( early.Pool.VertexArray ) );
        Assert.Empty( GlStandIn.Errors );
    }

    [Fact]
    public void FullPoolsGetANewPoolAndOlderPoolsStillDraw()
    {
        using var pools = new HorizonPools( 2, 256, 64 );
        // c: maxParts reached; d: beyond the capacity, so the shared index buffer grows.
        var (a, b, c, d) = (Add( pools, 2 ), Add( pools, 2 ), Add( pools, 2 ), Add( pools, 80 ));
        Assert.Same( a.Pool, b.Pool );
        // a and b fill the first pool, and c and d each need a pool of their own.
        Assert.Equal( 3, new[] { a.Pool, c.Pool, d.Pool }.Distinct().Count() );
        // Three pools draw in three calls; 2 + 2 + 2 + 80 = 86 quads, so 172 triangles.
        Assert.Equal( (3, 172L), Draw( pools, new Vec3d(), a, b, c, d ) );
    }

    [Fact]
    public void MeshesBuiltFromAServerTileUploadAndDraw()
    {
        var pgm = Path.GetTempFileName();
        // Sea along x < 4, a slope along z and a cliff at x = 20.
        File.WriteAllText( pgm, "P2\n32 32\n255\n" + string.Join( ' ', Enumerable.Range( 0, 1024 ).Select( i =>
            i % 32 < 4 ? 100 : 120 + i / 32 * 2 + ( i % 32 > 20 ? 30 : 0 ) ) ) );
        var server = new HorizonServer( new NetworkChannel( "x", a => a(), () => true ), Heightmap.Load( pgm, 32 ) );
        File.Delete( pgm );
        var key = new TileKey( 0, 0, 5 );
        // Eight materials each cover one eighth of the atlas width, and only index 7 is marked as
        // leaves.
        var materials = Enumerable.Range( 0, 8 ).Select( i => new HorizonMaterial(
            new TextureAtlasPosition { x1 = i / 8f, x2 = ( i + 1 ) / 8f, y2 = 1 / 8f }, 0, Leaves: i == 7 ) ).ToArray();
        var parts = HorizonMesh.Build( server.Build( key ), materials, true );
        Assert.Contains( parts, p => p.Water );
        // Capacity 1: each part gets a pool of its own size, so any overrun is a GL error.
        using var pools = new HorizonPools( 512, 1, 16384, new HorizonRects() );
        // Every part is made of quads, so its triangles are its vertices / 4 * 2.
        var triangles = parts.Sum( p => p.Mesh.VerticesCount / 4 * 2L );
        var meshes = parts.Select( p => pools.Add( p.Mesh, key.OriginX, 0, key.OriginZ, key.Size ) ).ToArray();
        Assert.True( triangles > 0 );
        // One call per part is expected, since each part sits in its own pool.
        Assert.Equal( (parts.Count, triangles), Draw( pools, new Vec3d( 512, 150, 512 ), meshes ) );
    }

    private static ShaderProgram Program( string folder, string name )
    {
        var assets = new AssetManager();
        assets.AddDomain( "aegishorizons", folder );
        return new ShaderProgram( assets ) { PassName = name, AssetDomain = "aegishorizons" };
    }

    [Theory]
    [InlineData( "aegishorizons" ), InlineData( "aegishorizonswater" ), InlineData( "aegishorizonswaterdepth" ), InlineData( "aegishorizonsshadow" )]
    public void ShippedProgramCompiles( string name )
    {
        var p = Program( shipped, name );
        // The compile log is the failure message.
        Assert.True( p.Compile(), p.Log );
    }

    [Fact]
    public void BrokenVertexShaderIsRejected()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        string From( string f ) => File.ReadAllText( Path.Combine( shipped, "shaders", f ) );
        Directory.CreateDirectory( Path.Combine( folder, "shaders" ) );
        File.WriteAllText( Path.Combine( folder, "shaders/broken.fsh" ), From( "aegishorizons.fsh" ) );
        // Appends a function that writes an undeclared variable, so only the vertex shader breaks.
        File.WriteAllText( Path.Combine( folder, "shaders/broken.vsh" ), From( "aegishorizons.vsh" ) + "\nvoid f() { undeclared = 1.0; }\n" );
        try { Assert.False( Program( folder, "broken" ).Compile() ); }
        finally { Directory.Delete( folder, true ); }
    }
}
