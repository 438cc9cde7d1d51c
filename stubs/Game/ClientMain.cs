// Stand-in for the game: the client program. ClientMain is the world the mod sees and drives the
// frame loop; ClientCoreApi is the ICoreClientAPI handed to mods. Chunks, clouds and the frame's
// render stages run here in their plainest working form.
using System.Diagnostics;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace Vintagestory.Client.NoObf
{
    public sealed class ClientCoreApi : ICoreClientAPI
    {
        readonly ClientMain game;
        readonly Stopwatch clock = Stopwatch.StartNew();
        public readonly Dictionary<string, Action<string>> LinkProtocols = [];
        public readonly List<string> ChatLines = [];
        public event Action<string> ChatMessage;
        public string ConfigFolder, DataFolder;

        public ClientCoreApi(ClientMain game, string configFolder, string dataFolder)
        {
            this.game = game; ConfigFolder = configFolder; DataFolder = dataFolder;
            Network = new ClientNetworkApi(task => Event.EnqueueMainThreadTask(task, "network"), () => game.Joined);
            Render = new RenderApi(() => game.MainCamera);
            Shader = new ShaderApi(Assets);
            Tesselator = new Tesselator(BlockTextureAtlas);
        }

        public IClientWorldAccessor World => game;
        public RenderApi Render { get; }
        public ShaderApi Shader { get; }
        public ClientEventApi Event { get; } = new();
        public InputApi Input { get; } = new();
        public ModLoader ModLoader { get; } = new();
        public Logger Logger { get; } = new();
        public ClientNetworkApi Network { get; }
        NetworkApi ICoreAPI.Network => Network;
        public AssetManager Assets { get; } = new();
        public TextureAtlas BlockTextureAtlas { get; } = new();
        public Tesselator Tesselator { get; }
        public AmbientManager Ambient { get; } = new();
        public ChatCommandApi ChatCommands { get; } = new();
        public GuiApi Gui { get; } = new();
        /// <summary>Counted from the game's launch: the menus and the world's loading have taken some seconds before a session joins.</summary>
        public long ElapsedMilliseconds => 5000 + clock.ElapsedMilliseconds;

        public T LoadModConfig<T>(string filename)
        {
            var path = Path.Combine(ConfigFolder, filename);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
        }

        public void StoreModConfig<T>(T config, string filename)
        {
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(Path.Combine(ConfigFolder, filename), JsonConvert.SerializeObject(config, Formatting.Indented));
        }

        /// <summary>
        /// The message is only added to ChatLines and passed to ChatMessage listeners in this stub,
        /// while the game's client shows it in the chat window.
        /// </summary>
        public void ShowChatMessage(string message)
        {
            ChatLines.Add(message);
            ChatMessage?.Invoke(message);
        }

        public void RegisterLinkProtocol(string protocolname, Action<string> onLinkClicked) => LinkProtocols[protocolname] = onLinkClicked;

        public string GetOrCreateDataPath(string foldername) => Directory.CreateDirectory(Path.Combine(DataFolder, foldername)).FullName;

        /// <summary>A line typed into chat: commands run and their reply is shown, as the game's chat does.</summary>
        public void SendChatLine(string line)
        {
            if (!line.StartsWith('/')) { ShowChatMessage(line); return; }
            var result = ChatCommands.Execute(line);
            if (!string.IsNullOrEmpty(result.StatusMessage)) ShowChatMessage(result.StatusMessage);
        }

        /// <summary>A clicked link: the handler registered for its protocol gets it.</summary>
        public bool FollowLink(string url)
        {
            if (!LinkProtocols.TryGetValue(url.Split(':')[0], out var handler)) return false;
            handler(url);
            return true;
        }
    }

    public sealed class ClientMain : IClientWorldAccessor
    {
        static readonly string[] faces = ["north", "east", "south", "west", "up", "down"];
        public readonly ClientCoreApi Api;
        public readonly Heightmap Heightmap;
        public readonly ClientWorldMap WorldMap;
        public readonly ClientPlatformAbstract Platform;
        public readonly Camera MainCamera = new();
        public int textureSize = TextureAtlas.TextureSize;
        public bool Joined;
        readonly ClientPlayer player = new();
        readonly List<Block> blocks = [];
        long lastFrame;

        public ClientMain(Heightmap heightmap, string configFolder, string dataFolder)
        {
            Heightmap = heightmap;
            Api = new ClientCoreApi(this, configFolder, dataFolder);
            WorldMap = new ClientWorldMap(this);
            Platform = new ClientPlatformAbstract(Api.Render);
            BlockAccessor = new BlockAccessor(heightmap, WorldMap.GetChunk);
            Calendar = new GameCalendar(() => Api.ElapsedMilliseconds);
            Seed = BitConverter.ToInt32(Convert.FromHexString(heightmap.WorldId[..8]));
            createBlocks();
            // Primary, LiquidDepth (half size) and the far shadow map, in EnumFrameBuffer order.
            foreach (var size in new[] { (1920, 1080), (960, 540), (1024, 1024) })
                Api.Render.FrameBuffers.Add(Platform.CreateFramebuffer(new FramebufferAttrs("frame", size.Item1, size.Item2)
                { Attachments = [new() { AttachmentType = EnumFramebufferAttachment.DepthAttachment, Texture = new() { Width = size.Item1, Height = size.Item2 } }] }));
            Api.Render.DefaultFrustumCuller.ViewDistanceSq = ClientSettings.ViewDistance * ClientSettings.ViewDistance;
            var fakesolid = new ShaderProgram(
                "#version 330 core\nlayout(location=0) in vec3 vertexPosition;\nlayout(location=1) in vec4 vertexColor;\nuniform vec3 origin;\nuniform mat4 projectionMatrix;\nuniform mat4 modelViewMatrix;\nout vec4 color;\n" +
                "void main() { color = vertexColor; gl_Position = projectionMatrix * modelViewMatrix * vec4(vertexPosition + origin, 1.0); }\n",
                "#version 330 core\nin vec4 color;\nuniform vec4 colorIn;\nout vec4 outColor;\nvoid main() { outColor = color * colorIn; }\n") { PassName = "fakesolid" };
            fakesolid.Compile();
            Api.Shader.SetProgram(EnumShaderProgram.Fakesolid, fakesolid);
            player.Entity.Pos.X = heightmap.SizeX / 2.0;
            player.Entity.Pos.Z = heightmap.SizeZ / 2.0;
            player.Entity.Pos.Y = Math.Max(heightmap.HeightAt(player.Entity.Pos.X, player.Entity.Pos.Z), Heightmap.SeaLevel) + 1;
        }

        public IClientPlayer Player => player;
        public BlockAccessor BlockAccessor { get; }
        public GameCalendar Calendar { get; }
        public int Seed { get; }
        public IList<Block> Blocks => blocks;
        public Block GetBlock(AssetLocation code) => blocks.FirstOrDefault(block => block.Code.Equals(code));
        public float[] BlockLightLevels { get; } = Enumerable.Range(0, 33).Select(level => level / 32f).ToArray();
        public float[] SunLightLevels { get; } = Enumerable.Range(0, 33).Select(level => level / 32f).ToArray();
        /// <summary>Sun brightness 0..32 by the hour: full at noon, dark at night.</summary>
        public int SunBrightness => (int)Math.Round(32 * Math.Clamp(Math.Sin((Calendar.HourOfDay - 6) / 12 * Math.PI) + 0.2, 0, 1));

        /// <summary>The game's few blocks, each with six face textures in the atlas.</summary>
        void createBlocks()
        {
            var atlas = Api.BlockTextureAtlas;
            atlas.UnknownTexturePosition = atlas.Get("unknown");
            (string code, EnumDrawType draw, EnumBlockMaterial material, int season)[] definitions =
            [
                ("air", EnumDrawType.Cube, EnumBlockMaterial.Plant, 0), ("soil", EnumDrawType.TopSoil, EnumBlockMaterial.Soil, 1),
                ("rock", EnumDrawType.Cube, EnumBlockMaterial.Stone, 0), ("sand", EnumDrawType.Cube, EnumBlockMaterial.Sand, 0),
                ("gravel", EnumDrawType.Cube, EnumBlockMaterial.Gravel, 0), ("snow", EnumDrawType.Cube, EnumBlockMaterial.Snow, 0),
                ("ice", EnumDrawType.Cube, EnumBlockMaterial.Ice, 0), ("water", EnumDrawType.Liquid, EnumBlockMaterial.Liquid, 0),
                ("leaves", EnumDrawType.Leaves, EnumBlockMaterial.Leaves, 2), ("log", EnumDrawType.Cube, EnumBlockMaterial.Wood, 0),
            ];
            foreach (var (code, draw, material, season) in definitions)
            {
                var block = new Block { Id = blocks.Count, Code = new AssetLocation("game", code), DrawType = draw, BlockMaterial = material, Frostable = material == EnumBlockMaterial.Leaves };
                if (season > 0) block.SeasonColorMapResolved = new ColorMapData { RectIndex = season - 1 };
                if (code != "air")
                    foreach (var face in draw == EnumDrawType.TopSoil ? faces.Append("specialSecondTexture") : faces)
                        block.Textures[face] = atlas.Get(code + "/" + face);
                blocks.Add(block);
            }
            atlas.AtlasTextures.Add(new LoadedTexture(Api, GlStandIn.GenTexture(atlas.Size.Width, atlas.Size.Height), atlas.Size.Width, atlas.Size.Height));
        }

        /// <summary>Loads the mod folders (and announced mods without code) and starts their systems on the client side.</summary>
        public void StartMods(IEnumerable<string> modFolders, IEnumerable<string> announced)
        {
            Api.Assets.AddDomain("game", Path.Combine(AppContext.BaseDirectory, "assets", "game"));
            foreach (var folder in modFolders)
            {
                var mod = Api.ModLoader.LoadMod(folder);
                Api.Assets.AddDomain(mod.Info.ModID, Path.Combine(folder, "assets", mod.Info.ModID));
            }
            foreach (var modid in announced) Api.ModLoader.AddInfoOnly(modid);
            var tutorials = new ModSystemTutorial();
            Api.ModLoader.Systems.Add(tutorials);
            Api.Input.HotKeyPressed += code => tutorials.Active?.OnHotkeyPressed(code);
            Api.ModLoader.Systems.Add(new WeatherSystemClient());
            Lang.Load(Api.Assets);
            // Only Start and then StartClientSide run here, each over every system in ExecuteOrder
            // order; the game's client also has other start stages, such as StartPre and
            // AssetsLoaded, which this stub never calls.
            foreach (var system in Api.ModLoader.Ordered) system.Start(Api);
            foreach (var system in Api.ModLoader.Ordered) system.StartClientSide(Api);
        }

        /// <summary>The player joins: channels connect, and LevelFinalize fires once the world is loaded.</summary>
        public void Join()
        {
            Joined = true;
            Api.Event.TriggerLevelFinalize();
        }

        /// <summary>One frame: main-thread tasks, due ticks, then the renderers by stage.</summary>
        public void Frame()
        {
            long now = Api.ElapsedMilliseconds;
            float deltaTime = Math.Max(0, now - lastFrame) / 1000f;
            lastFrame = now;
            Api.Event.RunTasks();
            Api.Event.RunTicks(now);
            Api.ModLoader.GetModSystem<ModSystemTutorial>()?.Active?.OnStateUpdate();
            WorldMap.Update();
            Api.ModLoader.GetModSystem<WeatherSystemClient>()?.Update(this);
            var pos = player.Entity.Pos;
            Api.Render.SetCamera(pos.Yaw, pos.Pitch);
            Api.Render.Reset3DProjection();
            updateSun();
            // Stages draw into Primary, as left by the stage before; the shadow stage draws into the
            // far shadow map from the sun and then gives back Primary and the camera's matrices.
            Platform.CurrentFrameBuffer = Api.Render.FrameBuffers[(int)EnumFrameBuffer.Primary];
            foreach (var stage in Enum.GetValues<EnumRenderStage>())
            {
                GlStandIn.Stage = stage.ToString();
                if (stage == EnumRenderStage.ShadowFar)
                {
                    if (ClientSettings.ShadowMapQuality == 0) continue;
                    Platform.CurrentFrameBuffer = Api.Render.FrameBuffers[(int)EnumFrameBuffer.ShadowmapFar];
                    Api.Render.SetShadowView(Api.Render.ShaderUniforms.LightPosition3D, Api.Render.ShaderUniforms.ShadowRangeFar);
                }
                Api.Event.Render(stage, deltaTime);
                if (stage != EnumRenderStage.ShadowFar) continue;
                Platform.CurrentFrameBuffer = Api.Render.FrameBuffers[(int)EnumFrameBuffer.Primary];
                Api.Render.Reset3DProjection();
                Api.Render.SetCamera(pos.Yaw, pos.Pitch);
            }
        }

        /// <summary>The sun goes round once a day; shadows fade with it below the horizon.</summary>
        void updateSun()
        {
            double angle = (Calendar.HourOfDay - 6) / 24 * 2 * Math.PI;
            var uniforms = Api.Render.ShaderUniforms;
            uniforms.LightPosition3D = new Vec3f((float)Math.Cos(angle), (float)Math.Sin(angle), 0.2f).Normalize();
            uniforms.DropShadowIntensity = (float)Math.Clamp(Math.Sin(angle) * 2, 0, 0.8);
            uniforms.SeaLevel = Heightmap.SeaLevel;
        }

        /// <summary>Runs frames for the given real time.</summary>
        public void Run(double seconds)
        {
            var until = Api.ElapsedMilliseconds + (long)(seconds * 1000);
            do { Frame(); Thread.Sleep(1); } while (Api.ElapsedMilliseconds < until);
        }

        public void Dispose()
        {
            foreach (var system in Api.ModLoader.Ordered) system.Dispose();
        }
    }
}
