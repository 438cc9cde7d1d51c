// Stand-in for the game: one session of the game with this mod, a server and a client on one
// heightmap, taking a player's typed input (chat, keys, dialog controls) and printing what the
// game would show. The example and the tests both drive it.
using BravaNix.Horizons;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace Vintagestory.Server
{
    public sealed class GameSession : IDisposable
    {
        public static string ModFolder => Path.GetDirectoryName(typeof(HorizonSystem).Assembly.Location);
        public readonly ClientMain Client;
        public readonly ServerMain Server;
        public readonly int BlocksPerPixel;
        readonly TextWriter output;
        bool disposed;

        /// <summary>Starts the server and the client with the mod; announced mods (such as ghostchunks) are installed without code.</summary>
        public GameSession(string heightmap, int blocksPerPixel, string dataFolder, IEnumerable<string> announcedMods, TextWriter output)
        {
            this.output = output;
            BlocksPerPixel = blocksPerPixel;
            // The GL figures are process-wide; a new session's stats start from nothing.
            GlStandIn.Reset();
            var world = Heightmap.Load(heightmap, blocksPerPixel);
            Server = new ServerMain(world, [ModFolder]);
            Client = new ClientMain(world, Path.Combine(dataFolder, "ModConfig"), dataFolder);
            Client.Api.ChatMessage += output.WriteLine;
            Client.Api.Logger.Logged += output.WriteLine;
            Client.StartMods([ModFolder], announcedMods);
            Client.Api.Network.Connect(Server.Api.Network);
            Client.Join();
        }

        public ClientCoreApi Api => Client.Api;

        /// <summary>One typed line; false after quit.</summary>
        public bool Execute(string line)
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            if (line.TrimStart().StartsWith('/')) { Api.SendChatLine(line.Trim()); return true; }
            switch (words[0].ToLowerInvariant())
            {
                case "key": key(words.Length > 1 ? words[1] : ""); break;
                case "run": Client.Run(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture)); break;
                case "move": move(double.Parse(words[1]), double.Parse(words[2])); break;
                case "stats": stats(); break;
                case "gui": gui(); break;
                case "set": set(words[1], words[2]); break;
                case "tutorial": tutorial(); break;
                case "link": if (!Api.FollowLink(words[1])) output.WriteLine("No handler for " + words[1]); break;
                case "reload": reload(words[1]); break;
                case "world":
                    var world = Heightmap.Load(words[1], BlocksPerPixel);
                    Server.Enqueue(() => Server.Horizons.World = world);
                    break;
                case "quit": Dispose(); output.WriteLine("after unload: " + projection); return false;
                default: output.WriteLine("Unknown input: " + words[0]); break;
            }
            return true;
        }

        void key(string combination)
        {
            var parts = combination.ToLowerInvariant().Split('+');
            if (!Enum.TryParse<GlKeys>(parts[^1], true, out var keyCode)) { output.WriteLine("Unknown key " + combination); return; }
            Api.Input.Press(new KeyCombination { KeyCode = keyCode, Ctrl = parts.Contains("ctrl"), Shift = parts.Contains("shift"), Alt = parts.Contains("alt") });
        }

        void move(double x, double z)
        {
            var pos = Client.Player.Entity.Pos;
            pos.X = x; pos.Z = z;
            pos.Y = Math.Max(Client.Heightmap.HeightAt(x, z), Heightmap.SeaLevel) + 1;
        }

        /// <summary>Renderer figures per stage since the last stats, GL errors and the projection.</summary>
        void stats()
        {
            foreach (var ((stage, framebuffer), count) in GlStandIn.Draws.OrderBy(d => d.Key.Stage))
                output.WriteLine($"draws {stage} framebuffer {framebuffer} ({label(framebuffer)}, viewport {count.Viewport.Width}x{count.Viewport.Height}): {count.Calls} calls, {count.Triangles} triangles");
            output.WriteLine($"gl errors: {GlStandIn.Errors.Count}" + string.Concat(GlStandIn.Errors.Take(5).Select(e => $" {e.Function}=0x{e.Code:X}")));
            output.WriteLine(projection);
            output.WriteLine($"tile requests at the server: served {Server.Horizons.Served}, unchanged {Server.Horizons.Unchanged}, cancelled {Server.Horizons.Cancelled}, dropped {Server.Horizons.Dropped}");
            output.WriteLine("chunk shaders viewDistance: " + string.Join(", ", (Client.WorldMap.Shaders ?? []).Select(s => $"{s.PassName} {s.Uniforms.GetValueOrDefault("viewDistance")}")));
            output.WriteLine(Api.ModLoader.GetModSystem<WeatherSystemClient>()?.Describe());
            GlStandIn.Reset();
        }

        string projection => $"far plane: {Client.MainCamera.ZFar}; frustum view distance: {Math.Sqrt(Api.Render.DefaultFrustumCuller.ViewDistanceSq):0}";

        /// <summary>The game's framebuffers by name (EnumFrameBuffer), 0 for none; others are the mod's own.</summary>
        string label(int framebuffer) => framebuffer == 0 ? "none" : Api.Render.FrameBuffers.FindIndex(f => f.FboId == framebuffer) is var i and >= 0 ? ((EnumFrameBuffer)i).ToString() : "mod's";

        IEnumerable<GuiComposer> composers => Api.Gui.OpenedGuis.Select(dialog => dialog.SingleComposer).Where(c => c != null);

        void gui()
        {
            if (!composers.Any()) output.WriteLine("No dialog open.");
            foreach (var element in composers.SelectMany(c => c.Elements).Where(e => e.Text != null || e.Key != null))
                output.WriteLine(element switch
                {
                    GuiElementSwitch toggle => $"switch {toggle.Key}: {(toggle.On ? "on" : "off")}",
                    GuiElementSlider slider => $"slider {slider.Key}: {slider.Value}{slider.Unit} ({slider.Min}..{slider.Max} step {slider.Step})",
                    _ => $"{element.Kind}: {element.Text}",
                });
        }

        void set(string control, string value)
        {
            var elements = composers.SelectMany(c => c.Elements).ToArray();
            if (elements.OfType<GuiElementSwitch>().FirstOrDefault(e => e.Key == control) is { } toggle) toggle.Toggle(value is "on" or "true" or "1");
            else if (elements.OfType<GuiElementSlider>().FirstOrDefault(e => e.Key == control) is { } slider) slider.Drag(int.Parse(value));
            else output.WriteLine("No control " + control);
        }

        void tutorial()
        {
            var system = Api.ModLoader.GetModSystem<ModSystemTutorial>();
            var active = system.Active ?? system.StartTutorial(HorizonTutorial.Code);
            foreach (var step in active.Steps)
                output.WriteLine((step.Complete ? "[x] " : "[ ] ") + string.Concat(step.GetText(CairoFont.WhiteSmallText()).Select(c => c.DisplayText)));
        }

        void reload(string what)
        {
            if (what == "textures") Api.BlockTextureAtlas.Reload(Client.Blocks);
            else if (what == "shaders") output.WriteLine(Api.Event.TriggerReloadShader() ? "Shaders reloaded." : "Shader reload failed.");
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Client.Dispose();
            Server.Dispose();
        }
    }
}
