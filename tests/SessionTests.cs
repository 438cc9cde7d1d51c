/*
 * Runs the mod through TestGame's load, network handshake, chat command, mod conflict check and
 * unload. The tests check registered renderers and hotkeys, packets sent, cache folders, replies
 * and saved settings, and the camera and GL state left after quitting. Each test creates and
 * disposes its own game.
 */
using BravaNix.Horizons;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;

namespace AegisHorizons.Tests;

/// <summary>Load, handshake, chat command, conflict and unload, through the mod as the stand-in game loads it.</summary>
public sealed class SessionTests
{
    [Fact]
    public void LoadReadsAndClampsTheSettingsAndRegistersTheMod()
    {
        // Distance 100 and DetailDistance 99999 are out of range, so the dialog must show them
        // clamped to 512 and 4096.
        using var game = new TestGame( "{\"Distance\": 100, \"DetailDistance\": 99999, \"Quality\": 2}" );
        // Six renderers are expected to be registered at load.
        Assert.Equal( 6, game.Session.Api.Event.Renderers.Count );
        Assert.Equal( ["aegishorizons-settings", "aegishorizons-toggle"], game.Session.Api.Input.HotKeys.Keys.Order() );
        var dialog = game.Run( "/aegishorizons settings", "gui" );
        Assert.Contains( "slider distance: 512 blocks", dialog );
        Assert.Contains( "slider detail: 4096 blocks", dialog );
    }

    [Fact]
    public void HandshakeIgnoresInvalidInfoThenOpensTheCacheUnderTheWorldId()
    {
        using var game = new TestGame();
        var server = game.Session.Server.Api.Network.GetChannel( HorizonProtocol.Channel );
        var client = game.Session.Api.Network.GetChannel( HorizonProtocol.Channel );
        // Sent before the server's answer: a well-formed id with an impossible height must not open a cache.
        server.SendPacket( new HorizonInfo { Version = 5, World = new string( 'a', 64 ), SizeX = 1024, SizeZ = 1024, SizeY = 16, MaxDistance = 4096 } );
        game.Run( "run 3" );
        Assert.Contains( "ready", game.Run( "/aegishorizons" ) );
        Assert.False( Directory.Exists( Path.Combine( game.Folder, "AegisHorizons", new string( 'a', 64 ) ) ) );
        // The client must have sent at least one packet and no more than 400 during the run.
        Assert.InRange( ( ( NetworkChannel )client ).PacketsSent, 1, 400 );
        // The cache opens under the world id of the heightmap the server actually serves.
        Assert.True( Directory.Exists( Path.Combine( game.Folder, "AegisHorizons", game.Session.Client.Heightmap.WorldId ) ) );
    }

    [Fact]
    public void ChatCommandRepliesAndSavesEveryChange()
    {
        using var game = new TestGame();
        // Before the handshake the status line shows no tiles.
        Assert.Contains( "Horizons: waiting for the server; 0 tiles", game.Run( "/aegishorizons" ) );
        Assert.Equal( "Distant terrain range set to 512 blocks.", game.Run( "/aegishorizons distance 100" ).Trim() );
        // A non-integer argument is refused by the argument parser, and the saved distance stays
        // 512.
        Assert.Equal( "Argument blocks: 'x' is not an integer number", game.Run( "/aegishorizons distance x" ).Trim() );
        Assert.Equal( "Terrain detail set to 4.", game.Run( "/aegishorizons quality 9" ).Trim() );
        Assert.Equal( "Distant terrain shadows off.", game.Run( "/aegishorizons shadows" ).Trim() );
        Assert.Equal( "Distant terrain disabled.", game.Run( "/aegishorizons toggle" ).Trim() );
        Assert.Equal( "Showing queued tile requests.", game.Run( "/aegishorizons debug queue" ).Trim() );
        Assert.Contains( "must be one of queue, tiles, off", game.Run( "/aegishorizons debug all" ) );
        game.Run( "/aegishorizons settings" );
        Assert.Single( game.Session.Api.Gui.OpenedGuis );
        var saved = File.ReadAllText( game.Settings );
        // Every valid command saves at once, so the file holds the last value of each setting.
        foreach( var value in new[] { "\"Distance\": 512", "\"Quality\": 4.0", "\"Shadows\": false", "\"Enabled\": false" } ) Assert.Contains( value, saved );
    }

    [Fact]
    public void GhostchunksKeepsTheClientInactive()
    {
        using var game = new TestGame( mods: ["ghostchunks"] );
        // With ghostchunks loaded, the client reports that it stays inactive and then sends
        // nothing on the channel.
        Assert.Contains( "stays inactive because GhostChunks is installed", game.Output.ToString() );
        game.Run( "run 2.5" );
        Assert.Equal( 0, ( ( NetworkChannel )game.Session.Api.Network.GetChannel( HorizonProtocol.Channel ) ).PacketsSent );
        Assert.Contains( "waiting", game.Run( "/aegishorizons" ) );
    }

    [Fact]
    public void UnloadUnregistersEverythingAndRestoresTheProjection()
    {
        using var game = new TestGame();
        var objects = GlStandIn.ObjectCount;
        game.Run( "run 4", "/aegishorizons debug tiles", "run 1" );
        // Drawing tiles pushes the camera's far plane past 1500 and creates GL objects.
        Assert.True( game.Session.Client.MainCamera.ZFar > 1500 );
        Assert.True( GlStandIn.ObjectCount > objects );
        game.Run( "quit" );
        Assert.Empty( game.Session.Api.Event.Renderers );
        Assert.Equal( 0, game.Session.Api.Event.TickListenerCount );
        // Quitting restores the far plane to 1500 and the culler's view distance to 128 squared,
        // and returns the GL object count to its level before the run.
        Assert.Equal( 1500, game.Session.Client.MainCamera.ZFar );
        Assert.Equal( 128 * 128, game.Session.Api.Render.DefaultFrustumCuller.ViewDistanceSq );
        Assert.Equal( objects, GlStandIn.ObjectCount );
    }
}
