/*
 * Checks distant clouds in two ways. Through TestGame, where WeatherSystemClient's renderer fills
 * per-tile thickness, opaqueness and brightness arrays and flags the tiles that came from the far
 * sky. And directly on HorizonFarSky, built by sky with a fixed climate and sampled by tile,
 * region offset, hours and one more value. The direct tests pin results per seed, the half blend
 * at region borders, the crossfade between 8-hour slots and the fallback when no pattern has
 * weight.
 */
using BravaNix.Horizons;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace AegisHorizons.Tests;

/// <summary>Distant clouds: the mod in the stand-in game's cloud renderer, and the far sky's rules.</summary>
public sealed class CloudTests
{
    [Fact]
    public async Task FarRegionsAnswerFromTheFarSkyUntilToggledOff()
    {
        using var game = new TestGame( "{\"Distance\": 1024}" );
        var weather = game.Session.Api.ModLoader.GetModSystem<WeatherSystemClient>();
        var map = weather.Renderer;
        game.Run( "run 2.5" );
        // Awaiting Refresh after the run makes the arrays reflect the newest update; the view
        // distance is then expected to be double the configured 1024.
        await weather.Refresh;
        Assert.Equal( 2048, map.ViewDistance );
        var far = Enumerable.Range( 0, map.FromDummy.Length ).Where( i => map.FromDummy[i] ).ToArray();
        var near = Enumerable.Range( 0, map.FromDummy.Length ).Where( i => !map.FromDummy[i] ).ToArray();
        Assert.NotEmpty( near );
        // More distinct thicknesses than half the far tiles shows they vary per tile instead of
        // repeating one value.
        Assert.True( far.Select( i => map.Thickness[i] ).Distinct().Count() > far.Length / 2 );
        Assert.Contains( far, i => map.Opaqueness[i] > 0 );
        // The player's tile is answered by its region's own simulation.
        int centre = map.TilesPerSide / 2 * ( map.TilesPerSide + 1 );
        var home = weather.Regions[weather.PlayerRegion];
        Assert.False( map.FromDummy[centre] );
        Assert.Equal( home.GetBlendedCloudOpaqueness(), map.Opaqueness[centre] );

        game.Run( "/aegishorizons toggle", "run 2.2" );
        await weather.Refresh;
        // Once toggled off, every far tile must read zero thickness and zero opaqueness with
        // brightness 1.
        Assert.All( far, i => Assert.Equal( (0.0, 0.0, 1.0), (map.Thickness[i], map.Opaqueness[i], map.Brightness[i]) ) );
    }

    /// <summary>
    /// Opaqueness has no spread, so each pattern yields one fixed value and the tests can tell
    /// patterns apart by it.
    /// </summary>
    static WeatherPatternConfig pattern( float opaqueness, float maxRain = 1 ) => new()
    {
        MaxRain = maxRain,
        Clouds = new WeatherCloudConfig { Opaqueness = new NatFloat( opaqueness, 0 ), BaseThickness = new NatFloat( 0.5f, 0.3f ) },
    };

    static HorizonFarSky sky( int seed, params WeatherPatternConfig[] patterns )
    {
        var sky = new HorizonFarSky( patterns, seed, 10, 0 );
        sky.SetClimate( 0.5f, 10 );
        return sky;
    }

    [Fact]
    public void SameSeedAndSlotGiveTheSameCell()
    {
        WeatherPatternConfig[] patterns = [pattern( 0.1f ), pattern( 0.5f ), pattern( 0.9f )];
        var a = sky( 7, patterns );
        var b = sky( 7, patterns );
        var other = sky( 8, patterns );
        var tiles = Enumerable.Range( 0, 40 ).Select( i => ( i * 7 % 60, i * 11 % 60 ) ).ToArray();
        Assert.All( tiles, t => Assert.Equal( a.Sample( t.Item1, t.Item2, 3, 4, 30, 0.2 ), b.Sample( t.Item1, t.Item2, 3, 4, 30, 0.2 ) ) );
        // Only some tiles must differ, since two seeds can still pick the same pattern for a given
        // tile.
        Assert.Contains( tiles, t => a.Sample( t.Item1, t.Item2, 3, 4, 30, 0.2 ) != other.Sample( t.Item1, t.Item2, 3, 4, 30, 0.2 ) );
    }

    [Fact]
    public void RegionBordersBlendHalfAndSlotsCrossfade()
    {
        var far = sky( 3, pattern( 0 ), pattern( 1 ) );
        // Regions are 10 tiles: tile 20 is the border of regions 1 and 2, tiles 15 and 25 their centres.
        for( double hours = 0; hours < 48; hours += 1.5 )
        {
            double border = far.Sample( 20, 15, 0, 0, hours, 0 ).Opaqueness;
            double mean = ( far.Sample( 15, 15, 0, 0, hours, 0 ).Opaqueness + far.Sample( 25, 15, 0, 0, hours, 0 ).Opaqueness ) / 2;
            Assert.Equal( mean, border, 9 );
        }
        // One region over two days: steady for the first 6 hours of each 8-hour slot, then a gradual change.
        var values = Enumerable.Range( 0, 4800 ).Select( step => far.Sample( 15, 15, 0, 0, step / 100.0, 0 ).Opaqueness ).ToArray();
        var steps = values.Zip( values.Skip( 1 ), ( x, y ) => Math.Abs( y - x ) ).ToArray();
        Assert.True( values.Max() - values.Min() > 0.99 );
        // Samples are 0.01 hours apart, so a full swing of 1 with no step above 0.01 must take at
        // least 100 steps, one hour, instead of a jump.
        Assert.All( steps, step => Assert.True( step <= 0.01 ) );
        // Holding steady for 6 of every 8 hours puts about 75% of the steps at exactly zero; the
        // upper bound still requires some change.
        Assert.InRange( steps.Count( step => step == 0 ) / (double)steps.Length, 0.74, 0.99 );
    }

    [Fact]
    public void AllZeroWeightsFallToTheLastPattern()
    {
        var far = sky( 5, pattern( 0.2f, 0.3f ), pattern( 0.6f, 0.3f ), pattern( 0.9f, 0.3f ) );
        // Climate 0.8 with MaxRain 0.3 on every pattern is expected to leave all weights at zero,
        // so every sample must take the last pattern's 0.9.
        far.SetClimate( 0.8f, 10 );
        for( int tile = 0; tile < 50; tile += 3 )
            Assert.Equal( 0.9, far.Sample( tile, tile * 2, 0, 0, tile * 5, 0 ).Opaqueness, 5 );
    }
}
