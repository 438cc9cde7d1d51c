using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;

namespace BravaNix.Horizons;

/// <summary>Two light-space depth maps for distant terrain, near and far.
/// <remarks>
/// Keeping the previous build until the replacement renders preserves shadows while the new map is drawn.
/// </remarks>
/// </summary>
public sealed class HorizonShadows : IDisposable
{
    /// <summary>One light-space depth map with its view and refresh policy.</summary>
    public sealed class Cascade
    {
        
        /// <summary>Lowest LOD level allowed to cast here.</summary>
        public readonly int MinLevel;
        
        /// <summary>Reuse while the sun moves less than this angle.</summary>
        public readonly double SunTurn;
        
        /// <summary>Fraction of the radius the camera may move before rebuilding.</summary>
        public readonly double MoveShare;
        
        /// <summary>Minimum age before a change of casters triggers a rebuild.</summary>
        public readonly long RefreshMilliseconds;
        
        /// <summary>Depth map the shader samples.</summary>
        public FrameBufferRef Map;
        
        /// <summary>Column-major light transform.</summary>
        public readonly float[] Matrix;
        
        /// <summary>Camera position at the build.</summary>
        public readonly Vec3d Center;
        
        /// <summary>Sun direction at the build.</summary>
        public readonly Vec3f Sun;
        
        /// <summary>Area half-width in blocks.</summary>
        public float Radius;
        
        /// <summary>One-texel normal bias and receiver-depth tolerance in blocks or depth fraction.</summary>
        public float NormalOffset, DepthBias;
        
        /// <summary>Start time of the build.</summary>
        public long BuiltAt;
        
        /// <summary>Casters' change stamp at the build.</summary>
        public int Version;
        
        /// <summary>False until a build has finished.</summary>
        public bool Valid;
        
        /// <summary>Store the refresh policy.</summary>
        public Cascade(int minLevel, double sunTurn, double moveShare, long refreshMilliseconds)
        {
            MinLevel = minLevel;
            SunTurn = sunTurn;
            MoveShare = moveShare;
            RefreshMilliseconds = refreshMilliseconds;
            Matrix = new float[16];
            Center = new Vec3d();
            Sun = new Vec3f();
        }
    }

    /// <summary>
    /// Texel size follows from this: a fitted box 4096 blocks across spreads over 2048 texels,
    /// which is 2 blocks per texel, and both biases below scale with it.
    /// </summary>
    const int mapSize = 2048;
    
    /// <summary>Client API.</summary>
    readonly ICoreClientAPI capi;
    
    /// <summary>Near is finer and high resolution.</summary>
    public readonly Cascade Near = new(2, .005, .15, 3000);
    
    /// <summary>Covers the whole range.</summary>
    public readonly Cascade Far = new(4, .01, .2, 12000);
    
    /// <summary>Casters of the build in progress.</summary>
    public readonly List<TileKey> Casters = [];
    
    /// <summary>Camera position for the build in progress.</summary>
    public readonly Vec3d BuildCenter = new();
    
    /// <summary>Column-major light transform being built.</summary>
    public readonly float[] BuildMatrix = new float[16];
    
    /// <summary>Progress through the casters.</summary>
    public int Next;

    /// <summary>Reserved depth map recycled at each promotion.</summary>
    FrameBufferRef spare;
    
    /// <summary>Sun direction at build start.</summary>
    Vec3f buildSun = new();
    
    /// <summary>Biases of the build in progress.</summary>
    float buildNormalOffset, buildDepthBias;
    
    /// <summary>Build start time.</summary>
    long buildStarted;
    
    /// <summary>Caster stamp used on promotion.</summary>
    int buildVersion;
    
    /// <summary>Clear the target before the first draw of a build.</summary>
    bool fresh;

    /// <summary>Cascade being built, or null.</summary>
    public Cascade Building { get; private set; }

    /// <summary>Client rendering platform.</summary>
    ClientPlatformAbstract platform => ((ClientMain)capi.World).Platform;

    /// <summary>Create the shadow maps' owner.</summary>
    public HorizonShadows(ICoreClientAPI api) { capi = api; }

    /// <summary>Return the first cascade whose map is stale, nearest first, or null when both are still valid.</summary>
    public Cascade GetDue(Vec3f sun, Vec3d camera, int version, long now, float range)
    {
        // Far always spans the full range; Near is capped at 1536 blocks, so at ranges up to 1536
        // both cascades cover the same square.
        Far.Radius = range;
        Near.Radius = Math.Min(1536f, range);
        // Near is tested first, so Far waits while Near is due and only one cascade is built at a
        // time.
        return isDue(Near, sun, camera, version, now) ? Near
            : isDue(Far, sun, camera, version, now) ? Far : null;
    }

    /// <summary>Whether a cascade's map has outlived its sun angle, its trigger distance or its timer.</summary>
    static bool isDue(Cascade cascade, Vec3f sun, Vec3d camera, int version, long now)
    {
        // Rebuild distance in blocks: Near at radius 1536 with share .15 allows 230.4 blocks. The
        // check compares squares to avoid a root.
        double moveLimit = cascade.MoveShare * cascade.Radius;
        // The dot product equals the cosine of the turned angle only for unit sun vectors. &&
        // binds tighter than ||, so a caster change alone waits until the refresh time has passed.
        // An unbuilt cascade is always due.
        return !cascade.Valid || sun.X * cascade.Sun.X + sun.Y * cascade.Sun.Y + sun.Z * cascade.Sun.Z < Math.Cos(cascade.SunTurn)
            || camera.SquareDistanceTo(cascade.Center) > moveLimit * moveLimit
            || cascade.Version != version && now - cascade.BuiltAt > cascade.RefreshMilliseconds;
    }

    /// <summary>
    /// Begin building a cascade: reset the casters and compute an orthographic light matrix fitted
    /// around the camera column.
    /// </summary>
    public void Start(Cascade cascade, Vec3f sun, Vec3d camera, float worldHeight, int version, long now)
    {
        Building = cascade;
        Casters.Clear();
        Next = 0;
        // Makes the next LoadTarget clear the spare map once, since one build may draw its casters
        // over several calls tracked by Next.
        fresh = true;
        // Cloned so later changes to the caller's vector don't alter the sun stored at promotion.
        buildSun = sun.Clone();
        buildVersion = version;
        buildStarted = now;
        BuildCenter.Set(camera);

        // The basis is built from world up, or X when the sun is nearly vertical, so vertical terrain
        // keeps the same footprint toward every horizontal sun direction.
        double seedX = Math.Abs(sun.Y) > .99 ? 1 : 0, seedY = Math.Abs(sun.Y) > .99 ? 0 : 1;
        // The basis is the seed crossed with the light direction (negated sun). The .99 switch
        // keeps that cross product from shrinking to zero length before the division below.
        double basisX = seedY * -sun.Z, basisY = -seedX * -sun.Z, basisZ = seedX * -sun.Y - seedY * -sun.X;
        double basisLength = Math.Sqrt(basisX * basisX + basisY * basisY + basisZ * basisZ);
        basisX /= basisLength; basisY /= basisLength; basisZ /= basisLength;
        // The second axis is the basis crossed with the light direction; both axes are unit length
        // when the sun vector is unit length.
        double upX = basisY * -sun.Z - basisZ * -sun.Y;
        double upY = basisZ * -sun.X - basisX * -sun.Z;
        double upZ = basisX * -sun.Y - basisY * -sun.X;
        double halfU = 0, halfV = 0, minD = double.MaxValue, maxD = double.MinValue;
        // Eight corners of the box around the camera: bit 0 picks X, bit 1 picks world bottom or
        // worldHeight, and bit 2 picks Z, all relative to the camera.
        for (int i = 0; i < 8; i++)
        {
            double x = (i & 1) == 0 ? -cascade.Radius : cascade.Radius;
            double y = (i & 2) == 0 ? -camera.Y : worldHeight - camera.Y, z = (i & 4) == 0 ? -cascade.Radius : cascade.Radius;
            // Half-extents take the largest absolute projection, so the box stays centred on the
            // camera and the matrix needs no X or Y translation.
            halfU = Math.Max(halfU, Math.Abs(x * basisX + y * basisY + z * basisZ));
            halfV = Math.Max(halfV, Math.Abs(x * upX + y * upY + z * upZ));
            // Depth grows along the light direction, away from the sun.
            double depth = -(x * sun.X + y * sun.Y + z * sun.Z);
            minD = Math.Min(minD, depth);
            maxD = Math.Max(maxD, depth);
        }
        // Scales the depth span to 2, so with the offset in element 14, depth minD maps to -1 and
        // maxD maps to +1.
        double wz = 2 / (maxD - minD);
        Array.Clear(BuildMatrix);
        // Column-major: elements 0, 4 and 8 form the first row, so each row dots a camera-relative
        // position with one axis.
        BuildMatrix[0] = (float)(basisX / halfU); BuildMatrix[4] = (float)(basisY / halfU); BuildMatrix[8] = (float)(basisZ / halfU);
        BuildMatrix[1] = (float)(upX / halfV); BuildMatrix[5] = (float)(upY / halfV); BuildMatrix[9] = (float)(upZ / halfV);
        BuildMatrix[2] = (float)(-sun.X * wz); BuildMatrix[6] = (float)(-sun.Y * wz); BuildMatrix[10] = (float)(-sun.Z * wz);
        BuildMatrix[14] = (float)(-minD * wz - 1); BuildMatrix[15] = 1;
        // World size of one texel: a halfU of 2000 gives 4000 / 2048, about 1.95 blocks.
        double texel = Math.Max(halfU, halfV) * 2 / mapSize;
        // The normal offset is two texel widths in blocks.
        buildNormalOffset = (float)(texel * 2);
        // The depth bias is 1.5 texels expressed as a fraction of the depth span, matching the
        // scaled depth axis.
        buildDepthBias = (float)(texel * 1.5 / (maxD - minD));
    }

    /// <summary>Create the spare map on demand, bind it and clear it once per build.</summary>
    public void LoadTarget()
    {
        // Only three maps ever exist. The first promotion of each cascade swaps its null Map into
        // spare, so the next build creates another.
        spare ??= createMap();
        platform.CurrentFrameBuffer = spare;
        if (fresh) platform.ClearFrameBuffer(spare, true);
        fresh = false;
    }

    /// <summary>Promote the finished build into its cascade.</summary>
    public void Finish()
    {
        // Swap rather than copy: the new map serves while fragments that sampled the old one finish.
        Cascade c = Building;
        (c.Map, spare) = (spare, c.Map);
        // BuiltAt takes the start time, so the refresh timer runs from when the build began.
        Array.Copy(BuildMatrix, c.Matrix, 16);
        c.Center.Set(BuildCenter);
        c.Sun.Set(buildSun);
        c.NormalOffset = buildNormalOffset;
        c.DepthBias = buildDepthBias;
        c.BuiltAt = buildStarted;
        c.Version = buildVersion;
        c.Valid = true;
        // Finish must follow a Start, because it reads Building, which is null from here until the
        // next Start.
        Building = null;
    }

    /// <summary>Push the two light matrices and the camera shift into a content shader and bind its two maps.</summary>
    public void Bind(IShaderProgram shader, Vec3d camera, bool enabled)
    {
        // Shadows show only once both cascades are valid.
        bool on = enabled && Near.Valid && Far.Valid;
        shader.Uniform("shadowsOn", on ? 1f : 0f);
        // Both samplers are always bound to units 8 and 9, with texture 0 before a map exists.
        shader.BindTexture2D("shadowMapNear", Near.Map?.DepthTextureId ?? 0, 8);
        shader.BindTexture2D("shadowMapFar", Far.Map?.DepthTextureId ?? 0, 9);
        // Matrices and shifts are not updated while shadows are off, so the shader must not read
        // them when shadowsOn is 0.
        if (!on) return;

        shader.UniformMatrix("shadowMatrixNear", Near.Matrix);
        shader.UniformMatrix("shadowMatrixFar", Far.Matrix);
        // Matrices are relative to the build centre. The shift moves camera-relative positions to
        // that centre, and w carries the normal offset.
        shader.Uniform("shadowShiftNear", (float)(camera.X - Near.Center.X), (float)(camera.Y - Near.Center.Y), (float)(camera.Z - Near.Center.Z), Near.NormalOffset);
        shader.Uniform("shadowShiftFar", (float)(camera.X - Far.Center.X), (float)(camera.Y - Far.Center.Y), (float)(camera.Z - Far.Center.Z), Far.NormalOffset);
        shader.Uniform("shadowBias", Near.DepthBias, Far.DepthBias);
    }

    /// <summary>Create a depth-only shadow map with hardware comparison.</summary>
    FrameBufferRef createMap()
    {
        var attrs = new FramebufferAttrs("aegishorizons-shadow", mapSize, mapSize)
        { Attachments = [new FramebufferAttrsAttachment
        { AttachmentType = EnumFramebufferAttachment.DepthAttachment, Texture = new RawTexture
        { Width = mapSize, Height = mapSize, PixelInternalFormat = EnumTextureInternalFormat.DepthComponent32, PixelFormat = EnumTexturePixelFormat.DepthComponent }}] };
        FrameBufferRef map = platform.CreateFramebuffer(attrs);
        // Enable hardware depth comparison for shadow sampling.
        HorizonGl.SetDepthCompare(map.DepthTextureId);
        return map;
    }

    /// <summary>Release all depth maps.</summary>
    public void Dispose()
    {
        // The spare is included, so every map is released through whichever slot holds it.
        foreach (FrameBufferRef map in new[] { Near.Map, Far.Map, spare })
            if (map != null) platform.DisposeFrameBuffer(map, true);
    }
}
