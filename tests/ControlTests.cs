/*
 * Drives the mod's controls through TestGame commands and checks what they leave behind: chat
 * replies, the saved settings file, open dialogs, draws recorded per GL stage, tutorial step state
 * and shader programs. Each test owns one game and disposes it. The tutorial test runs two games
 * over the same folder so that saved progress can be read back.
 */
using Vintagestory.Client.NoObf;

namespace AegisHorizons.Tests;

/// <summary>Hotkeys, the settings dialog, debug boxes, the tutorial and reloads, through the mod in the stand-in game.</summary>
public sealed class ControlTests
{
    [Fact]
    public void HotkeysToggleAndOpenOrCloseTheDialog()
    {
        using var game = new TestGame();
        // The first Ctrl+H disables distant terrain and writes Enabled false to the settings file
        // at once.
        Assert.Equal( "Distant terrain disabled.", game.Run( "key ctrl+h" ).Trim() );
        Assert.Contains( "\"Enabled\": false", File.ReadAllText( game.Settings ) );
        game.Run( "key ctrl+shift+h" );
        Assert.Single( game.Session.Api.Gui.OpenedGuis );
        game.Run( "key ctrl+shift+h" );
        Assert.Empty( game.Session.Api.Gui.OpenedGuis );
    }

    [Fact]
    public void DialogControlsWriteAndSaveTheSettings()
    {
        using var game = new TestGame();
        // 40000 is above the range, so the saved distance is clamped to 32768; Quality is a float,
        // so it is saved as 3.0.
        game.Run( "/aegishorizons settings", "set distance 40000", "set quality 3", "set memory 0", "set enabled off" );
        var saved = File.ReadAllText( game.Settings );
        foreach( var value in new[] { "\"Distance\": 32768", "\"Quality\": 3.0", "\"DetailMegabytes\": 0", "\"Enabled\": false" } ) Assert.Contains( value, saved );
    }

    [Fact]
    public void DebugBoxesDrawInAfterOitUntilTurnedOff()
    {
        using var game = new TestGame();
        game.Run( "run 3", "/aegishorizons debug tiles", "run 1.2", "stats", "run 0.2" );
        // Draws are grouped by stage, and debug boxes are expected in the AfterOIT stage.
        Assert.Contains( GlStandIn.Draws, draw => draw.Key.Stage == "AfterOIT" && draw.Value.Calls > 0 );
        game.Run( "/aegishorizons debug off", "stats", "run 0.5" );
        Assert.DoesNotContain( GlStandIn.Draws.Keys, key => key.Stage == "AfterOIT" );
    }

    [Fact]
    public void TutorialStepsCompleteByHotkeyAndLinkAndSurviveARestart()
    {
        var folder = Path.Combine( Path.GetTempPath(), "aegis-tutorial-" + Guid.NewGuid().ToString( "N" ) );
        using( var game = new TestGame( folder: folder ) )
        {
            // Before the server has answered, the tutorial has nothing to show.
            Assert.Contains( "not available yet", game.Run( "tutorial" ) );
            Assert.Contains( "[ ] 3. Done. This server draws terrain up to 16384 blocks away.", game.Run( "run 3", "tutorial" ) );
            // The link skips display-only steps only: the first press step stays open.
            Assert.Contains( "[ ] 1.", game.Run( "link aegishorizonstutorial:skip", "run 0.1", "tutorial" ) );
            // Pressing both hotkeys completes the press steps, and the skip link then closes the
            // rest, so no open box remains.
            Assert.DoesNotContain( "[ ]", game.Run( "key ctrl+h", "key ctrl+shift+h", "link aegishorizonstutorial:skip", "run 0.1", "tutorial" ) );
        }
        using( var again = new TestGame( folder: folder ) )
        {
            again.Run( "run 3", "tutorial" );
            // All three steps were saved in the first game's folder, so the second game reports
            // them complete after loading.
            Assert.Equal( 3, again.Session.Api.ModLoader.GetModSystem<Vintagestory.GameContent.ModSystemTutorial>().Active.Steps.Count( step => step.Complete ) );
        }
        // The folder is deleted only after both games are disposed, because the second game must
        // read the first game's progress.
        Directory.Delete( folder, true );
    }

    [Fact]
    public void ReloadsRebuildTilesAndRecompileThePrograms()
    {
        using var game = new TestGame();
        // The status line reports the tile count, and drawing holds once that count is anything
        // but zero.
        bool drawing() => !game.Run( "/aegishorizons" ).Contains( " 0 tiles" );
        TestGame.RunUntil( game.Session, drawing, 20 );
        Assert.True( drawing() );
        game.Run( "reload textures" );
        // A tick one second later lets the texture reload clear the tiles before the count is
        // checked.
        game.Session.Api.Event.RunTicks( game.Session.Api.ElapsedMilliseconds + 1000 );
        Assert.Contains( " 0 tiles", game.Run( "/aegishorizons" ) );
        TestGame.RunUntil( game.Session, drawing, 20 );
        Assert.True( drawing() );
        var program = game.Session.Api.Shader.Programs["aegishorizons"];
        Assert.Equal( "Shaders reloaded.", game.Run( "reload shaders" ).Trim() );
        Assert.NotSame( program, game.Session.Api.Shader.Programs["aegishorizons"] );
        // Four compiled programs are expected after the reload, one for each shipped program.
        Assert.Equal( 4, game.Session.Api.Shader.Programs.Values.Count( p => ( ( ShaderProgramBase )p ).Compiled ) );
    }
}
