/*
 * Widens the default frustum culler's view distance and the main camera's far plane each frame
 * while horizons are enabled and ready and the player is in dimension 0. Otherwise, and on
 * Dispose, it puts back the earlier values. An earlier value is re-captured whenever the current
 * one differs from what this renderer last applied.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;

namespace BravaNix.Horizons;

public sealed class HorizonProjection:IRenderer,IDisposable
{
    readonly ICoreClientAPI api;
    readonly HorizonSettings settings;
    readonly HorizonClient client;
    float original,applied;
    int originalRange,appliedRange;
    public HorizonProjection(ICoreClientAPI api,HorizonSettings settings,HorizonClient client)
    {
        this.api=api;
        this.settings=settings;
        this.client=client;
    }
    public double RenderOrder=>0;
    public int RenderRange=>settings.Distance;
    public void OnRenderFrame(float deltaTime,EnumRenderStage stage)
    {
        if(api.World is not ClientMain clientMain) return;
        var culler=api.Render.DefaultFrustumCuller;
        if(originalRange==0||culler.ViewDistanceSq!=appliedRange) originalRange=culler.ViewDistanceSq;
        // With LiveDistance 1000 and Distance 8192, distance is 1064, and the squared range is
        // 1064²+400=1,132,496, never below the original.
        var distance=(int)Math.Ceiling(Math.Min(client.LiveDistance+64,settings.Distance+64));
        var needed=settings.Enabled&&client.IsReady&&api.World.Player?.Entity?.Pos.Dimension==0;
        appliedRange=needed?Math.Max(originalRange,distance*distance+400):originalRange;
        culler.ViewDistanceSq=appliedRange;
        var camera=clientMain.MainCamera;
        if(original==0||camera.ZFar!=applied) original=camera.ZFar;
        applied=needed
            ?Math.Max(original,settings.Distance*1.25f)
            :original;
        // The projection is rebuilt only when the far plane actually changes.
        if(camera.ZFar==applied) return;
        camera.ZFar=applied;
        api.Render.Reset3DProjection();
    }
    public void Dispose()
    {
        if(api.World is not ClientMain clientMain) return;
        var culler=api.Render.DefaultFrustumCuller;
        if(originalRange!=0&&culler.ViewDistanceSq==appliedRange) culler.ViewDistanceSq=originalRange;
        if(original==0||clientMain.MainCamera.ZFar!=applied) return;
        clientMain.MainCamera.ZFar=original;
        api.Render.Reset3DProjection();
    }
}
