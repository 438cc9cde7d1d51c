// Stand-in for the mod's server half, which this code does not hold: it answers the tile protocol
// from the heightmap world (info on hello; queued tile requests served a few per tick).
using BravaNix.Horizons;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace Vintagestory.Server;

public sealed class HorizonServer
{
    public const int MaxDistance = 16384, RequestsPerTick = 4;
    // Block ids of the game's registry (soil, rock, sand, gravel, snow, ice, water, leaves, log).
    const int Water = 7, Ice = 6;
    readonly IServerNetworkChannel channel;
    readonly List<(IServerPlayer player, HorizonRequest request)> queue = [];
    public Heightmap World { get; set; }
    public int Served, Cancelled, Unchanged, Dropped;

    public HorizonServer(IServerNetworkChannel channel, Heightmap world)
    {
        this.channel = channel; World = world;
        channel.SetMessageHandler<HorizonHello>((player, _) => channel.SendPacket(new HorizonInfo
        {
            Version = HorizonProtocol.Version, World = World.WorldId, SizeX = World.SizeX, SizeZ = World.SizeZ,
            SizeY = Heightmap.SizeY, SeaLevel = Heightmap.SeaLevel, MaxDistance = MaxDistance, CanCancel = true, Progressive = true,
        }, player));
        channel.SetMessageHandler<HorizonRequest>((player, request) =>
        {
            if (!request.Cancel) queue.Add((player, request));
            else if (queue.RemoveAll(item => item.request.X == request.X && item.request.Z == request.Z && item.request.Level == request.Level) > 0) Cancelled++;
        });
    }

    /// <summary>Serves up to RequestsPerTick queued requests, oldest first; invalid keys are dropped.</summary>
    public void Tick()
    {
        for (int served = 0; served < RequestsPerTick && queue.Count > 0;)
        {
            var (player, request) = queue[0];
            queue.RemoveAt(0);
            var key = new TileKey(request.X, request.Z, request.Level);
            if (!key.Valid(World.SizeX, World.SizeZ)) { Dropped++; continue; }
            var data = Build(key).Pack();
            var revision = HorizonProtocol.Revision(data);
            if (request.Revision == revision) { data = []; Unchanged++; } else Served++;
            channel.SendPacket(new HorizonResponse { X = key.X, Z = key.Z, Level = key.Level, Data = data, PreviewOnly = request.PreviewOnly, Revision = revision }, player);
            served++;
        }
    }

    /// <summary>
    /// The tile's 35×35 samples: sample (i, j) lies at origin + (i - 1, j - 1) steps, so cells 1..32
    /// cover the tile and the outer ring gives neighbours. Samples outside the world stay 0.
    /// </summary>
    public HorizonTile Build(TileKey key)
    {
        var world = World; var tile = new HorizonTile(key); int step = key.Step;
        double height(double x, double z) => world.HeightAt(Math.Clamp(x, 0, world.SizeX - 1), Math.Clamp(z, 0, world.SizeZ - 1));
        for (int i = 0; i < HorizonProtocol.Count; i++)
        {
            double x = key.OriginX + (i % 35 - 1) * step, z = key.OriginZ + (i / 35 - 1) * step;
            if (!world.Inside(x, z)) continue;
            int ground = (int)Math.Clamp(Math.Round(world.HeightAt(x, z)), 1, Heightmap.SizeY);
            double slope = Math.Max(Math.Abs(height(x + step, z) - height(x - step, z)), Math.Abs(height(x, z + step) - height(x, z - step))) / (2 * step);
            var climate = world.ClimateAt(x, z);
            bool wet = ground < Heightmap.SeaLevel, cold = climate.Temperature < 0;
            // Materials: 0 soil, 1 rock, 2 sand, 3 gravel, 4 snow, 5 ice.
            int material = wet ? ground >= Heightmap.SeaLevel - 4 ? 2 : 3
                : slope >= 1 ? 1 : ground <= Heightmap.SeaLevel + 2 ? 2 : climate.Temperature < -10 ? 5 : cold ? 4 : slope >= 0.6 ? 3 : 0;
            // Forest on dry soil where it is wet and warm enough; its surface is left to the client's estimate (block 0).
            int cover = material == 0 ? (int)(255 * Math.Clamp((climate.Rainfall - 0.3) / 0.4, 0, 1) * Math.Clamp((climate.Temperature + 5) / 10, 0, 1)) : 0;
            tile.Ground[i] = (ushort)ground;
            tile.Material[i] = (byte)material;
            tile.SurfaceBlock[i] = cover > 0 ? 0 : material + 1;
            tile.Cover[i] = (byte)cover;
            // Water in eighths of a block, its surface at sea level.
            if (wet) { tile.Water[i] = Heightmap.SeaLevel * 8; tile.WaterBlock[i] = climate.Temperature < -5 ? Ice : Water; }
            // Climate bytes: 0 forest (1 conifer when cool), 1 rainfall, 2 temperature (-20..40 °C).
            int temperature = (int)Math.Clamp(Math.Round((climate.Temperature + 20) * 255 / 60), 0, 255);
            tile.Climate[i] = temperature << 16 | (int)Math.Round(climate.Rainfall * 255) << 8 | (climate.Temperature < 8 ? 1 : 0);
        }
        return tile;
    }
}
