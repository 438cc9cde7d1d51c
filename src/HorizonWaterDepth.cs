using Vintagestory.API.Client;

namespace BravaNix.Horizons;

/// <summary>Renderer that forwards its stage to the horizon client.</summary>
public sealed class HorizonWaterDepth(HorizonClient client) : IRenderer
{
    HorizonClient client = client;
    /// <summary>
    /// Order within the Before stage.
    /// </summary>
    public double RenderOrder => 1;
    public int RenderRange => client.RenderRange;
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage) => client.OnRenderFrame(deltaTime, stage);
    /// <summary>
    /// The client is disposed by HorizonSystem, not here.
    /// </summary>
    public void Dispose() { }
}
