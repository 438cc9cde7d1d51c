/*
 * Draws coloured wireframe boxes as one line mesh. Vertices are stored relative to the X/Z origin
 * passed to Update, so float coordinates stay small far from the world origin. Each frame the
 * renderer translates by that origin minus the camera. Each Update discards the old GPU mesh and
 * uploads a new one. Turning the view off or disposing frees the mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace BravaNix.Horizons;

public sealed class HorizonDebugBoxes(ICoreClientAPI api) : IRenderer
{
    public static readonly int Blue = ColorUtil.ToRgba(255, 70, 130, 255);
    public static readonly int Red = ColorUtil.ToRgba(255, 255, 70, 70);
    public static readonly int Orange = ColorUtil.ToRgba(255, 255, 150, 40);
    public static readonly int Yellow = ColorUtil.ToRgba(255, 255, 220, 60);
    public static readonly int Green = ColorUtil.ToRgba(255, 70, 255, 110);

    public HorizonDebugView View { get; private set; }
    public bool Enabled => View != HorizonDebugView.Off;
    public double RenderOrder => 0.5;
    public int RenderRange => int.MaxValue;

    public void Show(HorizonDebugView view)
    {
        View = view;
        // Any view other than Off keeps the current mesh, and switching to Off frees it.
        if (!Enabled) Clear();
    }

    public void Update(double x, double z, IEnumerable<(HorizonBounds Box, int Color)> boxes)
    {
        var data = BuildLines(x, z, boxes.ToArray());
        // Cleared before the null check, so an empty box list removes the previous wireframe.
        Clear();
        if (data == null) return;
        mesh = api.Render.UploadMesh(data);
        originX = x;
        originZ = z;
    }

    public static MeshData BuildLines(double x, double z, (HorizonBounds Box, int Color)[] boxes)
    {
        if (boxes.Length == 0) return null;
        var data = new MeshData(true);
        data.SetMode(EnumDrawMode.Lines);
        // Eight corners per box, with three floats and four colour bytes each, and 24 indices for
        // its twelve edges.
        data.xyz = new float[boxes.Length * 8 * 3];
        data.Rgba = new byte[boxes.Length * 8 * 4];
        data.Indices = new int[boxes.Length * boxEdges.Length];

        foreach (var (box, color) in boxes)
        {
            int first = data.VerticesCount;
            // Corner bits pick max over min: bit 1 for X, bit 2 for Y, bit 4 for Z; corner 5 is
            // (MaxX, MinY, MaxZ). Y stays absolute.
            for (int corner = 0; corner < 8; corner++)
                LineMeshUtil.AddVertex(data,
                    (float)(((corner & 1) == 0 ? box.MinX : box.MaxX) - x),
                    (corner & 2) == 0 ? box.MinY : box.MaxY,
                    (float)(((corner & 4) == 0 ? box.MinZ : box.MaxZ) - z),
                    color);
            // Edge indices are local to a box and are shifted by that box's first vertex.
            foreach (int edge in boxEdges) data.Indices[data.IndicesCount++] = first + edge;
        }
        data.Flags = new int[data.VerticesCount];
        Array.Fill(data.Flags, 256);
        return data;
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (mesh == null) return;
        var camera = api.World.Player.Entity.CameraPos;
        // Y is translated by the camera alone, since the mesh kept absolute heights.
        modelView.Identity().Set(api.Render.CameraMatrixOrigin).Translate(originX - camera.X, -camera.Y, originZ - camera.Z);

        var shader = api.Shader.GetProgram((int)EnumShaderProgram.Fakesolid);
        shader.Use();
        api.Render.LineWidth = 1.6f;
        api.Render.GLEnableDepthTest();
        // Depth is tested but not written, so the lines do not hide what is drawn after them; the
        // mask is restored after drawing.
        api.Render.GLDepthMask(false);
        api.Render.GlToggleBlend(true);
        shader.Uniform("origin", 0f, 0f, 0f);
        shader.UniformMatrix("projectionMatrix", api.Render.CurrentProjectionMatrix);
        shader.UniformMatrix("modelViewMatrix", modelView.Values);
        shader.Uniform("colorIn", ColorUtil.WhiteArgbVec);
        api.Render.RenderMesh(mesh);
        shader.Stop();
        api.Render.GLDepthMask(true);
    }

    void Clear()
    {
        mesh?.Dispose();
        mesh = null;
    }

    public void Dispose() => Clear();

    /// <summary>
    /// Joins each corner to the corner that differs in one unset axis bit, e.g. corner 0 gives 0-1,
    /// 0-2 and 0-4; eight corners yield twelve edges.
    /// </summary>
    static readonly int[] boxEdges = Enumerable.Range(0, 8)
        .SelectMany(corner => new[] { 1, 2, 4 }.Where(axis => (corner & axis) == 0).SelectMany(axis => new[] { corner, corner | axis })).ToArray();
    readonly Matrixf modelView = new();
    ICoreClientAPI api = api;
    MeshRef mesh;
    double originX, originZ;
}
