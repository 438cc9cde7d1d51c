using System.Numerics;
using System.Text.RegularExpressions;
using BravaNix.Horizons;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Server;

namespace AegisHorizons.Tests;

/// <summary>Distant terrain, tile cache, water depth, shadows and projection through the mod in the stand-in game, then the rules they rest on.</summary>
public sealed class TerrainTests
{
    // Sum of the triangles that stats printed for a stage into the labelled framebuffer.
    static long Triangles( string stats, string stage, string label ) =>
        Regex.Matches( stats, $@"draws {stage} framebuffer \d+ \({Regex.Escape( label )}\): \d+ calls, (\d+) triangles" ).Sum( m => long.Parse( m.Groups[1].Value ) );

    const string Primary = "Primary, viewport 1920x1080";

    [Fact]
    public void TerrainDrawsAndCancelsRequestsAMoveLeavesUnwanted()
    {
        using var game = new TestGame();
        var server = game.Session.Server;
        // Standing on the shore looking north, over the sea.
        var stats = game.Run( "move 150 40", "run 3", "/aegishorizons", "stats" );
        Assert.Matches( @"ready; [1-9]\d* tiles \(\d+ MiB\)", stats );
        Assert.True( Triangles( stats, "Opaque", Primary ) > 0 );
        Assert.True( Triangles( stats, "OIT", Primary ) > 0 );
        Assert.Contains( "gl errors: 0", stats );
        // While the server is busy, requests pile up; far away only the coarse tiles are wanted.
        server.Enqueue( () => Thread.Sleep( 2000 ) );
        game.Run( "run 0.8", "move 6000 6000", "run 0.6" );
        Assert.Equal( 0, server.Horizons.Cancelled );
        game.Run( "run 1.2" );
        Assert.True( server.Horizons.Cancelled > 0 );
    }

    [Fact]
    public void TileCacheServesASecondStartFromDiskAndRefreshesChangedTiles()
    {
        using var first = new TestGame();
        var folder = Path.Combine( first.Folder, "AegisHorizons", first.Session.Client.Heightmap.WorldId );
        Dictionary<string, byte[]> levels0To3( string path ) => !Directory.Exists( path ) ? [] : Directory.GetFiles( path, "*.bin" ).Where( f => Regex.IsMatch( Path.GetFileName( f ), "^[0-3]_" ) ).ToDictionary( Path.GetFileName, File.ReadAllBytes );
        TestGame.RunUntil( first.Session, () => levels0To3( folder ).Count > 0, 30 );
        // Levels 0-3 come as previews; in the main cache they were promoted once the server confirmed them unchanged.
        Assert.True( first.Session.Server.Horizons.Unchanged > 0 );
        // Unloading waits for the promotions under way.
        first.Session.Dispose();
        var previews = levels0To3( Path.Combine( folder, "preview" ) );
        var promoted = levels0To3( folder );
        Assert.NotEmpty( promoted );
        Assert.Empty( promoted.Keys.Intersect( previews.Keys ) );

        var output = new StringWriter();
        using var second = new GameSession( Path.Combine( first.Folder, "world0.pgm" ), 32, first.Folder, [], output );
        for( int i = 0; i < 60 && !output.ToString().Contains( "ready" ); i++ ) foreach( var line in new[] { "run 0.1", "/aegishorizons" } ) second.Execute( line );
        // The server is held up, and changes its heightmap before it answers again.
        second.Server.Enqueue( () => Thread.Sleep( 6000 ) );
        second.Execute( "world " + TestGame.WriteWorld( first.Folder, 20 ) );
        GlStandIn.Reset();
        TestGame.RunUntil( second, () => GlStandIn.Draws.Any( d => d.Key.Stage == "Opaque" && d.Value.Triangles > 0 ), 4 );
        second.Execute( "/aegishorizons" );
        Assert.Matches( @"ready; [1-9]\d* tiles", output.ToString().Split( '\n' ).Last( l => l.Contains( "ready" ) ) );
        Assert.Equal( 0, second.Server.Horizons.Served + second.Server.Horizons.Unchanged );
        Assert.Contains( GlStandIn.Draws, d => d.Key.Stage == "Opaque" && d.Value.Triangles > 0 );
        // Cached tiles ask again with their revision, previews for their upgrade and the rest as stale; the changed world answers with new data, kept in the main cache.
        var cached = previews.Concat( promoted ).ToDictionary();
        bool changed() => levels0To3( folder ).Any( p => cached.TryGetValue( p.Key, out var old ) && !old.SequenceEqual( p.Value ) );
        TestGame.RunUntil( second, changed, 30 );
        Assert.True( second.Server.Horizons.Served > 0 );
        Assert.True( changed() );
    }

    [Fact]
    public void WaterDepthDrawsIntoLiquidDepthAtItsSizeThenGivesBackPrimary()
    {
        using var game = new TestGame();
        var stats = game.Run( "move 150 40", "run 3.5", "stats" );
        long depth = Triangles( stats, "Before", "LiquidDepth, viewport 960x540" );
        Assert.True( depth > 0 );
        Assert.Equal( Triangles( stats, "OIT", Primary ), depth );
        Assert.True( Triangles( stats, "Opaque", Primary ) > 0 );
        Assert.DoesNotMatch( @"(Opaque|OIT)[a-z ]* framebuffer \d+ \((?!Primary, viewport 1920x1080)", stats );
    }

    [Fact]
    public void ShadowsBuildTheSunMapsAndCastFarTilesUntilTurnedOff()
    {
        using var game = new TestGame();
        // Moving 250 blocks makes the near cascade due again, now with tiles to cast.
        var stats = game.Run( "run 4", "move 762 512", "run 0.8", "stats" );
        Assert.Matches( @"draws Before framebuffer \d+ \(mod's, viewport 2048x2048\): \d+ calls, [1-9]", stats );
        Assert.True( Triangles( stats, "ShadowFar", "ShadowmapFar, viewport 1024x1024" ) > 0 );
        game.Run( "/aegishorizons shadows", "run 0.5", "stats" );
        stats = game.Run( "run 1", "stats" );
        Assert.DoesNotContain( "mod's", stats );
        Assert.DoesNotContain( "ShadowFar", stats );
    }

    [Fact]
    public void ProjectionWidensWhileDrawingAndToggleRestoresIt()
    {
        using var game = new TestGame();
        var camera = game.Session.Client.MainCamera;
        var culler = game.Session.Api.Render.DefaultFrustumCuller;
        var client = game.Session.Api.Event.Renderers.Select( r => r.Renderer ).OfType<HorizonClient>().First();
        var stats = game.Run( "run 3", "stats" );
        int reach = ( int )Math.Ceiling( Math.Min( client.LiveDistance + 64, 8192 + 64 ) );
        Assert.True( client.LiveDistance > 0 );
        Assert.Equal( ( 10240f, reach * reach + 400 ), ( camera.ZFar, culler.ViewDistanceSq ) );
        Assert.Contains( $"far plane: 10240; frustum view distance: {Math.Sqrt( reach * reach + 400 ):0}", stats );
        game.Run( "/aegishorizons toggle", "run 0.3" );
        Assert.Equal( ( 1500f, 128 * 128 ), ( camera.ZFar, culler.ViewDistanceSq ) );
        game.Run( "/aegishorizons toggle", "run 0.3" );
        Assert.Equal( 10240f, camera.ZFar );
    }

    static readonly HorizonMaterial[] Materials = Enumerable.Range( 0, 8 ).Select( i => new HorizonMaterial( new TextureAtlasPosition { x1 = i / 8f, x2 = ( i + 1 ) / 8f, y2 = 1 }, 0 ) ).ToArray();

    static IEnumerable<Vector3[]> Quads( MeshData mesh ) =>
        Enumerable.Range( 0, mesh.VerticesCount / 4 ).Select( q => Enumerable.Range( q * 4, 4 ).Select( v => new Vector3( mesh.xyz[v * 3], mesh.xyz[v * 3 + 1], mesh.xyz[v * 3 + 2] ) ).ToArray() );

    [Fact]
    public void MeshOfAKnownTileHasMergedTopsWallsAndWater()
    {
        // Level 0 (one block per cell): ground 100, one cell raised to 104, a lake on columns 30-32 up to 110.
        var tile = new HorizonTile( new TileKey( 0, 0, 0 ) );
        for( int i = 0; i < 35 * 35; i++ )
        {
            tile.Ground[i] = 100;
            if( i % 35 >= 30 ) tile.Water[i] = 110 * 8;
        }
        tile.Ground[5 * 35 + 5] = 104;
        var parts = HorizonMesh.Build( tile, Materials, false );
        var ground = Quads( Assert.Single( parts, p => !p.Water ).Mesh ).ToArray();
        var water = Assert.Single( Quads( Assert.Single( parts, p => p.Water ).Mesh ) );

        float Area( Vector3[] q ) => ( q.Max( v => v.X ) - q.Min( v => v.X ) ) * ( q.Max( v => v.Z ) - q.Min( v => v.Z ) );
        var tops = ground.Where( q => q.All( v => v.Y == q[0].Y ) ).ToArray();
        var walls = ground.Except( tops ).ToArray();
        // Six merged rectangles cover the 32x32 cells: the lake columns, and the rest around the raised cell.
        Assert.Equal( 6, tops.Length );
        Assert.Equal( 32 * 32, tops.Sum( Area ) );
        Assert.Equal( 1, Area( Assert.Single( tops, q => q[0].Y == 104 ) ) );
        Assert.Equal( 3 * 32, Area( tops.Single( q => q.Min( v => v.X ) == 29 ) ) );
        // Four walls drop from the raised cell to its neighbours; level ground has none.
        Assert.Equal( 4, walls.Length );
        Assert.All( walls, q => Assert.Equal( (100f, 104f), (q.Min( v => v.Y ), q.Max( v => v.Y )) ) );
        Assert.All( water, v => Assert.Equal( 110, v.Y ) );
        Assert.Equal( (29f, 32f, 0f, 32f), (water.Min( v => v.X ), water.Max( v => v.X ), water.Min( v => v.Z ), water.Max( v => v.Z )) );
    }

    [Fact]
    public void FrustumClassifiesBoxesAgainstTheCamera()
    {
        // The stand-in game's camera: looking along +z, 70° field of view, far plane 1000.
        float[] array( Matrix4x4 m ) => [m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44];
        var frustum = new HorizonFrustum();
        frustum.Update( array( Matrix4x4.CreatePerspectiveFieldOfView( 70 * MathF.PI / 180, 16 / 9f, 0.1f, 1000 ) ), array( Matrix4x4.CreateLookAt( Vector3.Zero, Vector3.UnitZ, Vector3.UnitY ) ) );
        Assert.Equal( HorizonVisibility.Inside, frustum.Classify( new( -10, -10, 100, 10, 10, 120 ) ) );
        Assert.Equal( HorizonVisibility.Outside, frustum.Classify( new( -10, -10, -120, 10, 10, -100 ) ) ); // behind
        Assert.Equal( HorizonVisibility.Outside, frustum.Classify( new( -10, -10, 1100, 10, 10, 1200 ) ) ); // past the far plane
        Assert.Equal( HorizonVisibility.Partial, frustum.Classify( new( -10, -10, -10, 10, 10, 10 ) ) ); // around the camera
        Assert.Equal( HorizonVisibility.Partial, frustum.Classify( new( -10, -10, 900, 10, 10, 1100 ) ) ); // across the far plane
    }

    [Fact]
    public void OcclusionHidesBoxesBelowNearerFloorsInOrder()
    {
        var occlusion = new HorizonOcclusion();
        occlusion.Reset();
        // A ridge 50 above the eye, 40-60 ahead.
        var ridge = new HorizonBounds( -20, 0, 40, 20, 60, 60 );
        Assert.False( occlusion.IsHidden( ridge ) ); // nothing nearer
        occlusion.AddOccluder( ridge, 50 );
        Assert.False( occlusion.IsHidden( new( -5, -20, 50, 5, 10, 55 ) ) ); // not wholly beyond the ridge
        Assert.False( occlusion.IsHidden( new( -5, -20, 10, 5, -10, 20 ) ) ); // nearer than 32: never judged
        Assert.True( occlusion.IsHidden( new( -5, -20, 200, 5, 10, 220 ) ) );
        Assert.False( occlusion.IsHidden( new( -5, -20, 200, 5, 500, 220 ) ) ); // tall enough to show over it
        Assert.False( occlusion.IsHidden( new( 100, -20, -220, 110, 10, -200 ) ) ); // another bearing
        occlusion.Reset();
        Assert.False( occlusion.IsHidden( new( -5, -20, 200, 5, 10, 220 ) ) );

        // The floor is the lowest ground, or a cell's lowest stratum; any missing sample makes it 0.
        var tile = new HorizonTile( new TileKey( 0, 0, 0 ) );
        Array.Fill( tile.Ground, ( ushort )90 );
        tile.Ground[3 * 35 + 3] = 80;
        Assert.Equal( 80, HorizonOcclusion.Floor( tile ) );
        tile.Layers[4 * 35 + 4] = [new( 90, 100, 2, 0 ), new( 60, 70, 2, 0 )];
        Assert.Equal( 60, HorizonOcclusion.Floor( tile ) );
        tile.Ground[34] = 0; // the border ring is not part of the tile
        Assert.Equal( 60, HorizonOcclusion.Floor( tile ) );
        tile.Ground[7 * 35 + 9] = 0;
        Assert.Equal( 0, HorizonOcclusion.Floor( tile ) );
    }

    [Theory]
    [InlineData( 0f, 1f, 35, 0.1f )]
    [InlineData( 1f, 0f, 175, 0.5f )]
    [InlineData( 0.95f, 1f, 350, 1f )] // never overshoots
    [InlineData( 0f, 1f, 1000, 1f )]
    [InlineData( 0.3f, 1f, -50, 0.3f )] // time running back moves nothing
    public void MorphAdvancesAtMostElapsedOver350ms( float current, float target, long elapsed, float expected )
    {
        Assert.Equal( expected, HorizonMorph.Advance( current, target, elapsed ), 5 );
    }

    [Fact]
    public void ShadowCascadesFallDueNearFirstOnSunCameraAndCasterChanges()
    {
        var shadows = new HorizonShadows( null );
        var sun = new Vec3f( 0.6f, 0.8f, 0 );
        var camera = new Vec3d( 1000, 120, 1000 );
        void build( HorizonShadows.Cascade c, Vec3f s, Vec3d at, int version, long now ) { shadows.Start( c, s, at, 256, version, now ); shadows.Finish(); }

        Assert.Same( shadows.Near, shadows.GetDue( sun, camera, 0, 0, 4000 ) ); // unbuilt: near first
        build( shadows.Near, sun, camera, 0, 0 );
        Assert.Same( shadows.Far, shadows.GetDue( sun, camera, 0, 0, 4000 ) );
        build( shadows.Far, sun, camera, 0, 0 );
        Assert.Null( shadows.GetDue( sun, camera, 0, 0, 4000 ) );
        // Near moves at 15% of 1536 blocks (230), Far at 20% of 4000.
        Assert.Null( shadows.GetDue( sun, new Vec3d( 1220, 120, 1000 ), 0, 0, 4000 ) );
        Assert.Same( shadows.Near, shadows.GetDue( sun, new Vec3d( 1240, 120, 1000 ), 0, 0, 4000 ) );
        // The sun may turn 0.005 radians for Near.
        float turn( float a ) => MathF.Atan2( 0.8f, 0.6f ) + a;
        Assert.Null( shadows.GetDue( new Vec3f( MathF.Cos( turn( 0.004f ) ), MathF.Sin( turn( 0.004f ) ), 0 ), camera, 0, 0, 4000 ) );
        Assert.Same( shadows.Near, shadows.GetDue( new Vec3f( MathF.Cos( turn( 0.006f ) ), MathF.Sin( turn( 0.006f ) ), 0 ), camera, 0, 0, 4000 ) );
        // Changed casters wait for 3 s (Near) and 12 s (Far) after the build started.
        Assert.Null( shadows.GetDue( sun, camera, 1, 3000, 4000 ) );
        Assert.Same( shadows.Near, shadows.GetDue( sun, camera, 1, 3001, 4000 ) );
        build( shadows.Near, sun, camera, 1, 3001 );
        Assert.Null( shadows.GetDue( sun, camera, 1, 12000, 4000 ) );
        Assert.Same( shadows.Far, shadows.GetDue( sun, camera, 1, 12001, 4000 ) );
    }

    [Fact]
    public void TileStoreErrorPathsDropBadFilesAndLeaveNoTemporaryFile()
    {
        var dir = Path.Combine( Path.GetTempPath(), "aegis-store-" + Guid.NewGuid() );
        try
        {
            var store = new TileStore( dir, 1 << 20 );
            var key = new TileKey( 1, 2, 3 );
            // A missing folder reads as a miss.
            Assert.Null( store.Read( key ) );
            // An empty file is deleted when read.
            Directory.CreateDirectory( dir );
            File.WriteAllBytes( Path.Combine( dir, key.FileName ), [] );
            Assert.Null( store.Read( key ) );
            Assert.False( store.Contains( key ) );
            // A folder in the tile's place: the write fails to the caller and cleans up; read and remove pass over it.
            Directory.CreateDirectory( Path.Combine( dir, key.FileName ) );
            Assert.ThrowsAny<IOException>( () => store.Write( key, [1, 2, 3] ) );
            Assert.Equal( [key.FileName], Directory.GetFileSystemEntries( dir ).Select( Path.GetFileName ) );
            Assert.Null( store.Read( key ) );
            store.Remove( key );
            // A file in the folder's place: writes fail, reads miss.
            var blocked = new TileStore( Path.Combine( dir, key.FileName, "x" ), 1 << 20 );
            File.WriteAllBytes( Path.Combine( dir, key.FileName, "x" ), [1] );
            Assert.ThrowsAny<IOException>( () => blocked.Write( key, [1] ) );
            Assert.Null( blocked.Read( key ) );
        }
        finally { Directory.Delete( dir, true ); }
    }
}
