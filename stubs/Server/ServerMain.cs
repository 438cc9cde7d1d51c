// Stand-in for the game server: loads the mod's server side (Start with the server API) on its own
// main thread, which handles network messages and ticks the mod's server half (HorizonServer).
using System.Collections.Concurrent;
using BravaNix.Horizons;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace Vintagestory.Server
{
    /// <summary>
    /// Exposes only a network API in this stub, unlike the game's server API, which also gives the
    /// world, events, the server and more to server-side mods.
    /// </summary>
    public sealed class ServerCoreApi(NetworkApi network) : ICoreServerAPI
    {
        public NetworkApi Network { get; } = network;
    }

    public sealed class ServerMain : IDisposable
    {
        readonly ConcurrentQueue<Action> tasks = new();
        readonly Thread thread;
        volatile bool running = true;
        public readonly ServerCoreApi Api;
        public readonly ModLoader ModLoader = new();
        public readonly HorizonServer Horizons;

        public ServerMain(Heightmap world, IEnumerable<string> modFolders)
        {
            Api = new ServerCoreApi(new NetworkApi(tasks.Enqueue, () => true));
            foreach (var folder in modFolders) ModLoader.LoadMod(folder);
            foreach (var system in ModLoader.Ordered) system.Start(Api);
            Horizons = new HorizonServer((IServerNetworkChannel)Api.Network.GetChannel(HorizonProtocol.Channel), world);
            thread = new Thread(loop) { IsBackground = true, Name = "server" };
            thread.Start();
        }

        /// <summary>Runs an action on the server's main thread.</summary>
        public void Enqueue(Action action) => tasks.Enqueue(action);

        void loop()
        {
            long nextTick = 0;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (running)
            {
                while (tasks.TryDequeue(out var task)) task();
                if (clock.ElapsedMilliseconds >= nextTick)
                {
                    Horizons.Tick();
                    nextTick = clock.ElapsedMilliseconds + 50;
                }
                Thread.Sleep(2);
            }
        }

        public void Dispose()
        {
            running = false;
            thread.Join();
            foreach (var system in ModLoader.Ordered) system.Dispose();
        }
    }
}
