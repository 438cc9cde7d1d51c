using Vintagestory.Server;

namespace AegisHorizons.Tests;

/// <summary>A game session with the mod on a small heightmap in a temporary data folder.</summary>
public sealed class TestGame : IDisposable
{
    public readonly string Folder;
    readonly bool owned;
    public readonly StringWriter Output = new();
    public readonly GameSession Session;
    public string Settings => Path.Combine( Folder, "ModConfig", "aegishorizons.json" );

    /// <summary>A 32×32 heightmap at 32 blocks per pixel: a hill in the middle, sea in one corner.</summary>
    public static string WriteWorld( string folder, int raise = 0 )
    {
        var values = Enumerable.Range( 0, 32 * 32 ).Select( i =>
        {
            int x = i % 32, z = i / 32;
            return Math.Clamp( 120 + raise + ( int )( 60 * Math.Exp( -( ( x - 16 ) * ( x - 16 ) + ( z - 16 ) * ( z - 16 ) ) / 40.0 ) ) - ( x + z < 12 ? 30 : 0 ), 1, 255 );
        } );
        var path = Path.Combine( folder, $"world{raise}.pgm" );
        File.WriteAllText( path, "P2\n32 32\n255\n" + string.Join( ' ', values ) + "\n" );
        return path;
    }

    /// <summary>A folder given by the caller is kept, so a second game can start on the same data.</summary>
    public TestGame( string settings = null, string[] mods = null, string folder = null )
    {
        owned = folder == null;
        Folder = folder ?? Path.Combine( Path.GetTempPath(), "aegis-game-" + Guid.NewGuid().ToString( "N" ) );
        Directory.CreateDirectory( Path.Combine( Folder, "ModConfig" ) );
        if( settings != null ) File.WriteAllText( Settings, settings );
        Session = new GameSession( WriteWorld( Folder ), 32, Folder, mods ?? [], Output );
    }

    /// <summary>Runs typed lines and returns what the game printed meanwhile.</summary>
    public string Run( params string[] lines )
    {
        var start = Output.ToString().Length;
        foreach( var line in lines ) Session.Execute( line );
        return Output.ToString()[start..];
    }

    /// <summary>Runs a session in short steps until done holds or the seconds have passed.</summary>
    public static void RunUntil( GameSession session, Func<bool> done, double seconds )
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while( !done() && watch.Elapsed.TotalSeconds < seconds ) session.Execute( "run 0.2" );
    }

    public void Dispose()
    {
        Session.Dispose();
        if( owned ) Directory.Delete( Folder, true );
    }
}
