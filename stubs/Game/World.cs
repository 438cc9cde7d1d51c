// Stand-in for the game: the client world (ClientMain), its player, block accessor, world map and
// chunks, the platform's framebuffer calls and the client settings.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

namespace Vintagestory.API.Common.Entities
{
    public sealed class EntityPos
    {
        public int Dimension;
        public double X, Y, Z, Yaw, Pitch;
        public BlockPos AsBlockPos => new((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
    }

    public sealed class EntityPlayer
    {
        public const double EyeHeight = 1.7;
        public readonly EntityPos Pos = new();
        public Vec3d CameraPos => new(Pos.X, Pos.Y + EyeHeight, Pos.Z);
    }
}

namespace Vintagestory.API.Common
{
    /// <summary>Blocks, terrain heights and climate, answered from the world's heightmap and chunk map.</summary>
    public sealed class BlockAccessor(Heightmap heightmap, Func<int, int, int, IWorldChunk> chunk)
    {
        public int RegionSize => 512;
        public int GetTerrainMapheightAt(BlockPos pos) => (int)heightmap.HeightAt(pos.X, pos.Z);
        public IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ) => chunk(chunkX, chunkY, chunkZ);
        public ClimateCondition GetClimateAt(BlockPos pos) => heightmap.ClimateAt(pos.X, pos.Z);
    }
}

namespace Vintagestory.Client.NoObf
{
    public static class ClientSettings
    {
        public static int ViewDistance = 128;
        public static int ShadowMapQuality = 1;
    }

    public sealed class ClientPlayer : IClientPlayer
    {
        public EntityPlayer Entity { get; } = new();
    }

    /// <summary>The platform's framebuffer calls, kept in the GL stand-in.</summary>
    public class ClientPlatformAbstract(RenderApi render)
    {
        public FrameBufferRef currentFrameBuffer;
        public FrameBufferRef CurrentFrameBuffer
        {
            get => currentFrameBuffer;
            set { currentFrameBuffer = value; GlStandIn.BindFramebuffer(value?.FboId ?? 0); if (value != null) render.GlViewport(0, 0, value.Width, value.Height); }
        }
        public int GetUniformLocation(ShaderProgram program, string uniformName) => program.UniformLocation(uniformName);
        public void LoadFrameBuffer(EnumFrameBuffer framebuffer) => CurrentFrameBuffer = render.FrameBuffers[(int)framebuffer];
        public void UnloadFrameBuffer(EnumFrameBuffer framebuffer) => CurrentFrameBuffer = null;
        /// <summary>
        /// Does nothing here; the game's platform clears the framebuffer's colour and, when
        /// clearDepth is true, its depth.
        /// </summary>
        public void ClearFrameBuffer(FrameBufferRef framebuffer, bool clearDepth = true) { }
        public FrameBufferRef CreateFramebuffer(FramebufferAttrs attrs)
        {
            var depth = attrs.Attachments.FirstOrDefault(a => a.AttachmentType == EnumFramebufferAttachment.DepthAttachment);
            int width = depth?.Texture.Width ?? attrs.Width, height = depth?.Texture.Height ?? attrs.Height;
            // Only a depth attachment gets a texture and colour attachments get none, while the
            // game's platform creates a texture for each listed attachment.
            int texture = depth == null ? 0 : GlStandIn.GenTexture(width, height);
            return new FrameBufferRef { FboId = GlStandIn.GenFramebuffer(width, height, texture), Width = width, Height = height, DepthTextureId = texture };
        }
        public void DisposeFrameBuffer(FrameBufferRef framebuffer, bool disposeTextures = true)
        {
            GlStandIn.DeleteFramebuffer(framebuffer.FboId);
            if (disposeTextures && framebuffer.DepthTextureId != 0) GlStandIn.DeleteTexture(framebuffer.DepthTextureId);
        }
    }
}
