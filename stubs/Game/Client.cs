// Stand-in for the game: the client API surface the mod calls (ICoreClientAPI, renderers, events,
// input, network channels, render state, atlas, tesselator). Not the game; a plain working
// replacement that the stand-in client (ClientMain) drives frame by frame.
using System.Collections.Concurrent;
using System.Numerics;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace Vintagestory.API.Client
{
    public enum EnumRenderStage { Before, Opaque, OIT, ShadowFar, AfterOIT }
    public enum EnumFrameBuffer { Primary, LiquidDepth, ShadowmapFar }
    public enum EnumShaderProgram { Standard, Fakesolid }
    public enum GlKeys { A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }
    public enum HotkeyType { CharacterControls, GUIOrOtherControls }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public interface ICoreClientAPI : ICoreAPI
    {
        IClientWorldAccessor World { get; }
        RenderApi Render { get; }
        ShaderApi Shader { get; }
        ClientEventApi Event { get; }
        InputApi Input { get; }
        ModLoader ModLoader { get; }
        Logger Logger { get; }
        new ClientNetworkApi Network { get; }
        AssetManager Assets { get; }
        TextureAtlas BlockTextureAtlas { get; }
        Tesselator Tesselator { get; }
        AmbientManager Ambient { get; }
        ChatCommandApi ChatCommands { get; }
        GuiApi Gui { get; }
        long ElapsedMilliseconds { get; }
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T config, string filename);
        void ShowChatMessage(string message);
        void RegisterLinkProtocol(string protocolname, Action<string> onLinkClicked);
        string GetOrCreateDataPath(string foldername);
    }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
        GameCalendar Calendar { get; }
        int Seed { get; }
        Block GetBlock(AssetLocation code);
        IList<Block> Blocks { get; }
        float[] BlockLightLevels { get; }
        float[] SunLightLevels { get; }
        int SunBrightness { get; }
    }

    public interface IClientPlayer
    {
        EntityPlayer Entity { get; }
    }

    public interface INetworkChannel
    {
        INetworkChannel RegisterMessageType<T>();
    }

    public interface IClientNetworkChannel : INetworkChannel
    {
        bool Connected { get; }
        IClientNetworkChannel SetMessageHandler<T>(Action<T> handler);
        void SendPacket<T>(T message);
    }

    /// <summary>Channels by name; a channel carries protobuf-net bytes to its peer, which handles them on its own main thread.</summary>
    public class NetworkApi
    {
        readonly Dictionary<string, Vintagestory.Common.NetworkChannel> channels = [];
        readonly Action<Action> post;
        readonly Func<bool> connected;
        public NetworkApi(Action<Action> post, Func<bool> connected) { this.post = post; this.connected = connected; }
        public INetworkChannel RegisterChannel(string name)
            => channels.TryGetValue(name, out var channel) ? channel : channels[name] = new Vintagestory.Common.NetworkChannel(name, post, connected);
        public Vintagestory.Common.NetworkChannel GetChannel(string name) => channels.GetValueOrDefault(name);
        /// <summary>Joins every channel of this side to the same-named channel of the other side.</summary>
        public void Connect(NetworkApi other)
        {
            foreach (var (name, channel) in channels)
                if (other.channels.TryGetValue(name, out var peer)) { channel.Peer = peer; peer.Peer = channel; }
        }
    }

    public sealed class ClientNetworkApi(Action<Action> post, Func<bool> connected) : NetworkApi(post, connected)
    {
        public new IClientNetworkChannel GetChannel(string name) => base.GetChannel(name);
    }

    public sealed class ClientEventApi
    {
        sealed class Listener { public long Id; public Action<float> Handler; public int Interval; public long Next; }
        readonly List<(IRenderer Renderer, EnumRenderStage Stage, string Name)> renderers = [];
        readonly List<Listener> listeners = [];
        readonly ConcurrentQueue<Action> tasks = new();
        long nextId;
        public event Action LevelFinalize;
        public event Func<bool> ReloadShader;
        public IReadOnlyList<(IRenderer Renderer, EnumRenderStage Stage, string Name)> Renderers => renderers;
        public int TickListenerCount => listeners.Count;

        public void RegisterRenderer(IRenderer renderer, EnumRenderStage stage, string profilingName = null) => renderers.Add((renderer, stage, profilingName));
        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage stage) => renderers.RemoveAll(r => r.Renderer == renderer && r.Stage == stage);
        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
        {
            listeners.Add(new Listener { Id = ++nextId, Handler = onGameTick, Interval = millisecondInterval, Next = -1 });
            return nextId;
        }
        public void UnregisterGameTickListener(long listenerId) => listeners.RemoveAll(l => l.Id == listenerId);
        public void EnqueueMainThreadTask(Action action, string code) => tasks.Enqueue(action);

        public void TriggerLevelFinalize() => LevelFinalize?.Invoke();
        public bool TriggerReloadShader() => ReloadShader?.GetInvocationList().Cast<Func<bool>>().Aggregate(true, (ok, handler) => handler() && ok) ?? true;
        public void RunTasks() { while (tasks.TryDequeue(out var task)) task(); }
        public void RunTicks(long now)
        {
            foreach (var listener in listeners.ToArray())
            {
                if (listener.Next < 0) listener.Next = now + listener.Interval;
                if (now < listener.Next || !listeners.Contains(listener)) continue;
                listener.Handler((now - listener.Next + listener.Interval) / 1000f);
                listener.Next = now + listener.Interval;
            }
        }
        public void Render(EnumRenderStage stage, float deltaTime)
        {
            foreach (var entry in renderers.Where(r => r.Stage == stage).OrderBy(r => r.Renderer.RenderOrder).ToArray())
                entry.Renderer.OnRenderFrame(deltaTime, stage);
        }
    }

    public sealed class KeyCombination
    {
        public GlKeys KeyCode;
        public bool Ctrl, Shift, Alt;
        public override string ToString() => (Ctrl ? "Ctrl+" : "") + (Shift ? "Shift+" : "") + (Alt ? "Alt+" : "") + KeyCode;
    }

    public sealed class HotKey
    {
        public string Code, Name;
        public KeyCombination CurrentMapping;
        public HotkeyType Type;
        public Func<KeyCombination, bool> Handler;
    }

    public sealed class InputApi
    {
        public readonly Dictionary<string, HotKey> HotKeys = [];
        /// <summary>Raised with the hotkey's code after its handler ran.</summary>
        public event Action<string> HotKeyPressed;
        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false)
            => HotKeys[hotkeyCode] = new HotKey { Code = hotkeyCode, Name = name, Type = type, CurrentMapping = new KeyCombination { KeyCode = key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed } };
        public void SetHotKeyHandler(string hotkeyCode, Func<KeyCombination, bool> handler) => HotKeys[hotkeyCode].Handler = handler;
        /// <summary>A key press: runs the hotkey whose mapping is exactly this combination.</summary>
        public bool Press(KeyCombination keys)
        {
            var hotkey = HotKeys.Values.FirstOrDefault(h => h.CurrentMapping.ToString() == keys.ToString());
            if (hotkey?.Handler == null) return false;
            var handled = hotkey.Handler(keys);
            HotKeyPressed?.Invoke(hotkey.Code);
            return handled;
        }
    }

    public class TextureAtlasPosition
    {
        public int atlasNumber;
        public float x1, y1, x2, y2;
        public short reloadIteration;
        public TextureAtlasPosition Clone() => (TextureAtlasPosition)MemberwiseClone();
    }

    /// <summary>The block texture atlas: one square slot per texture name, laid out in rows on one atlas texture.</summary>
    public sealed class TextureAtlas
    {
        public const int TextureSize = 32;
        public TextureAtlasPosition UnknownTexturePosition;
        public List<TextureAtlasPosition> Positions = [];
        public System.Drawing.Size Size = new(1024, 1024);
        public float SubPixelPaddingX, SubPixelPaddingY;
        public List<LoadedTexture> AtlasTextures = [];
        readonly Dictionary<string, TextureAtlasPosition> byName = [];

        /// <summary>The position of a named texture, allocating a slot the first time.</summary>
        public TextureAtlasPosition Get(string name)
        {
            if (byName.TryGetValue(name, out var known)) return known;
            int slot = byName.Count, perRow = Size.Width / TextureSize;
            float x = slot % perRow * TextureSize, y = slot / perRow * TextureSize;
            var position = new TextureAtlasPosition
            {
                x1 = x / Size.Width, y1 = y / Size.Height, x2 = (x + TextureSize) / Size.Width, y2 = (y + TextureSize) / Size.Height,
                reloadIteration = UnknownTexturePosition?.reloadIteration ?? 0,
            };
            Positions.Add(position);
            return byName[name] = position;
        }

        /// <summary>What the game does when textures change: every position is rebuilt under a new reload iteration.</summary>
        public void Reload(IEnumerable<Block> blocks)
        {
            short iteration = (short)(UnknownTexturePosition.reloadIteration + 1);
            Positions.Clear();
            foreach (var name in byName.Keys.ToArray())
            {
                var position = byName[name].Clone();
                position.reloadIteration = iteration;
                Positions.Add(byName[name] = position);
            }
            UnknownTexturePosition = byName["unknown"];
            foreach (var block in blocks)
                foreach (var face in block.Textures.Keys.ToArray())
                    block.Textures[face] = byName[block.Code.Path + "/" + face];
        }
    }

    public sealed class TextureSource(Block block, TextureAtlas atlas, bool returnNullWhenMissing)
    {
        public TextureAtlasPosition this[string textureName]
            => block.Textures.TryGetValue(textureName, out var position) ? position : returnNullWhenMissing ? null : atlas.UnknownTexturePosition;
    }

    public sealed class Tesselator(TextureAtlas atlas)
    {
        /// <summary>
        /// The game uses altTextureNumber to pick one of a block's alternate texture variants; this
        /// stub ignores it and always gives the block's one set of face textures.
        /// </summary>
        public TextureSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false)
            => new(block, atlas, returnNullWhenMissing);
    }

    public sealed class AmbientManager
    {
        public Vec3f BlendedAmbientColor = new(1, 1, 1);
        public Vec4f BlendedFogColor = new(0.7f, 0.8f, 0.9f, 1);
        public float BlendedFogDensity = 0.00125f;
        public float BlendedFogMin;
    }

    public sealed class LoadedTexture(ICoreClientAPI capi, int textureId, int width, int height) : IDisposable
    {
        public int TextureId = textureId;
        public int Width = width, Height = height;
        public void Dispose()
        {
            if (TextureId != 0) GlStandIn.DeleteTexture(TextureId);
            TextureId = 0;
        }
    }

    public sealed class MeshRef(int id, int indices) : IDisposable
    {
        public int Id = id;
        public readonly int IndicesCount = indices;
        public bool Disposed;
        public void Dispose()
        {
            if (!Disposed) GlStandIn.DeleteMesh(Id);
            Disposed = true;
        }
    }

    public sealed class FrameBufferRef
    {
        public int FboId, Width, Height, DepthTextureId;
    }

    public enum EnumFramebufferAttachment { ColorAttachment0, DepthAttachment }
    public enum EnumTextureInternalFormat { Rgba8, DepthComponent32 }
    public enum EnumTexturePixelFormat { Rgba, DepthComponent }

    public sealed class RawTexture
    {
        public int Width, Height;
        public EnumTextureInternalFormat PixelInternalFormat;
        public EnumTexturePixelFormat PixelFormat;
    }

    public sealed class FramebufferAttrsAttachment
    {
        public EnumFramebufferAttachment AttachmentType;
        public RawTexture Texture;
    }

    public sealed class FramebufferAttrs(string name, int width, int height)
    {
        public string Name = name;
        public int Width = width, Height = height;
        public FramebufferAttrsAttachment[] Attachments = [];
    }

    public sealed class FrustumCulling { public int ViewDistanceSq; }

    public sealed class Camera
    {
        public float ZNear = 0.1f, ZFar = 1500, Fov = 70 * MathF.PI / 180, Aspect = 16 / 9f;
    }

    public sealed class DefaultShaderUniforms
    {
        public Vec3f LightPosition3D = new(0, 1, 0);
        public float DropShadowIntensity, FlagFogDensity, FlatFogStartYPos, WaterFlowCounter, CameraUnderwater, ZNear = 0.1f, ZFar = 1500;
        public Vec4f WaterMurkColor = new(0.2f, 0.3f, 0.4f, 1);
        public float SeasonRel = 0.5f, SeaLevel = 110, BlockAtlasHeight = 1024, SeasonTemperature;
        public float[] ColorMapRects4 = new float[40];
        public float ShadowRangeFar = 400;
    }

    /// <summary>Render state and calls: matrices from the player's camera, framebuffers, meshes and textures in the GL stand-in.</summary>
    public sealed class RenderApi
    {
        readonly Func<Camera> camera;
        public FrustumCulling DefaultFrustumCuller = new();
        public DefaultShaderUniforms ShaderUniforms = new();
        public float[] CurrentProjectionMatrix = toArray(Matrix4x4.Identity), CurrentModelviewMatrix = toArray(Matrix4x4.Identity), CameraMatrixOriginf = toArray(Matrix4x4.Identity);
        public double[] CameraMatrixOrigin = new double[16];
        public float LineWidth = 1;
        public bool DepthMask = true;
        public int[] Viewport = new int[4];
        public List<FrameBufferRef> FrameBuffers = [];
        public RenderApi(Func<Camera> camera) => this.camera = camera;
        public IShaderProgram CurrentActiveShader => ShaderProgramBase.Current;

        public void Reset3DProjection()
        {
            var view = camera();
            var projection = Matrix4x4.CreatePerspectiveFieldOfView(view.Fov, view.Aspect, view.ZNear, view.ZFar);
            CurrentProjectionMatrix = toArray(projection);
            ShaderUniforms.ZNear = view.ZNear;
            ShaderUniforms.ZFar = view.ZFar;
        }

        /// <summary>The shadow pass's matrices: an orthographic box of ±range around the camera, seen from the sun.</summary>
        public void SetShadowView(Vec3f sun, float range)
        {
            CurrentProjectionMatrix = toArray(Matrix4x4.CreateOrthographic(2 * range, 2 * range, 0, 4 * range));
            var up = Math.Abs(sun.Y) > 0.99f ? Vector3.UnitX : Vector3.UnitY;
            CurrentModelviewMatrix = toArray(Matrix4x4.CreateLookAt(new Vector3(sun.X, sun.Y, sun.Z) * 2 * range, Vector3.Zero, up));
        }

        /// <summary>The camera sits at the origin looking along yaw and pitch; the model-view is that rotation.</summary>
        public void SetCamera(double yaw, double pitch)
        {
            var forward = new Vector3((float)(Math.Cos(pitch) * Math.Sin(yaw)), (float)Math.Sin(pitch), (float)(Math.Cos(pitch) * Math.Cos(yaw)));
            var view = Matrix4x4.CreateLookAt(Vector3.Zero, forward, Vector3.UnitY);
            CameraMatrixOriginf = toArray(view);
            CurrentModelviewMatrix = (float[])CameraMatrixOriginf.Clone();
            for (int i = 0; i < 16; i++) CameraMatrixOrigin[i] = CameraMatrixOriginf[i];
        }

        /// <summary>System.Numerics keeps row vectors, so its row-major memory is OpenGL's column-major order.</summary>
        static float[] toArray(Matrix4x4 m) => [m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44];

        public MeshRef UploadMesh(MeshData data) => new(GlStandIn.UploadMesh(data.VerticesCount, data.IndicesCount), data.IndicesCount);
        public void RenderMesh(MeshRef mesh) => GlStandIn.DrawMesh(mesh.Id);
        /// <summary>Capabilities live in the GL stand-in, where the mod's own GL calls see them too.</summary>
        static void capability(int cap, bool on) { if (on) GlStandIn.Capabilities.Add(cap); else GlStandIn.Capabilities.Remove(cap); }
        public void GLEnableDepthTest() => capability(0x0B71, true);
        /// <summary>
        /// The game's GLDepthMask sets OpenGL's depth write mask; this stub only records the flag
        /// and makes no GL call.
        /// </summary>
        public void GLDepthMask(bool on) => DepthMask = on;
        public void GlToggleBlend(bool on) => capability(0x0BE2, on);
        public void GlEnableCullFace() => capability(0x0B44, true);
        public void GlDisableCullFace() => capability(0x0B44, false);
        public void GlViewport(int x, int y, int width, int height) { Viewport = [x, y, width, height]; GlStandIn.Viewport = (width, height); }

        /// <summary>
        /// The game applies linearMag and clampMode as the texture's magnification filter and wrap
        /// mode; this stub ignores both and only allocates or resizes the texture.
        /// </summary>
        public void LoadOrUpdateTextureFromRgba(int[] rgba, bool linearMag, int clampMode, ref LoadedTexture intoTexture)
        {
            int height = rgba.Length / intoTexture.Width;
            if (intoTexture.TextureId == 0) intoTexture.TextureId = GlStandIn.GenTexture(intoTexture.Width, height);
            else GlStandIn.TexImage(intoTexture.TextureId, intoTexture.Width, height);
            intoTexture.Height = height;
        }
    }

    /// <summary>Shader programs by name; file programs compile from their asset domain.</summary>
    public sealed class ShaderApi(AssetManager assets)
    {
        public readonly Dictionary<string, IShaderProgram> Programs = [];
        readonly Dictionary<int, IShaderProgram> builtIn = [];
        public IShaderProgram GetProgram(int program) => builtIn[program];
        public void SetProgram(EnumShaderProgram program, IShaderProgram shader) => builtIn[(int)program] = shader;
        public IShaderProgram NewShaderProgram() => new ShaderProgram(assets);
        public int RegisterFileShaderProgram(string name, IShaderProgram program)
        {
            ((ShaderProgramBase)program).PassName = name;
            Programs[name] = program;
            return Programs.Count;
        }
        /// <summary>What the game does on a shader reload: every registered file program compiles again.</summary>
        public bool ReloadAll() => Programs.Values.Aggregate(true, (ok, program) => program.Compile() && ok);
    }
}
