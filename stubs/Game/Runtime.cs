// Stand-in for the game: the network channels between client and server (protobuf-net bytes, each
// side handling messages on its own main thread), the heightmap world both sides read, and the
// server API types.
using System.Diagnostics;
using System.Security.Cryptography;
using Newtonsoft.Json;
using ProtoBuf;
using ProtoBuf.Meta;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace Vintagestory.API.Server
{
    public interface IServerPlayer { }

    public interface IServerNetworkChannel : INetworkChannel
    {
        IServerNetworkChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }

    public interface ICoreServerAPI : ICoreAPI { }
}

namespace Vintagestory.Common
{
    /// <summary>One side's end of a named channel: messages go to the peer as protobuf-net bytes and are handled on the peer's main thread.</summary>
    public sealed class NetworkChannel(string name, Action<Action> post, Func<bool> connected) : IClientNetworkChannel, IServerNetworkChannel
    {
        public readonly string Name = name;
        readonly List<Type> types = [];
        readonly Dictionary<Type, Action<object>> handlers = [];
        public NetworkChannel Peer;
        public int PacketsSent;
        public bool Connected => Peer != null && connected();

        public INetworkChannel RegisterMessageType<T>() { types.Add(typeof(T)); return this; }
        public IClientNetworkChannel SetMessageHandler<T>(Action<T> handler) { handlers[typeof(T)] = message => handler((T)message); return this; }
        /// <summary>
        /// The handler always receives a null player here; on the game's server it receives the
        /// player who sent the message.
        /// </summary>
        IServerNetworkChannel IServerNetworkChannel.SetMessageHandler<T>(Action<IServerPlayer, T> handler) { handlers[typeof(T)] = message => handler(null, (T)message); return this; }
        /// <summary>
        /// The player list is ignored and the message goes to the one connected peer; the game's
        /// server sends it only to the listed players.
        /// </summary>
        void IServerNetworkChannel.SendPacket<T>(T message, params IServerPlayer[] players) => SendPacket(message);

        public void SendPacket<T>(T message)
        {
            int index = types.IndexOf(typeof(T));
            if (index < 0) throw new InvalidOperationException($"Message type {typeof(T).Name} is not registered on channel {Name}.");
            if (!Connected) throw new InvalidOperationException($"Channel {Name} is not connected.");
            using var stream = new MemoryStream();
            Serializer.Serialize(stream, message);
            PacketsSent++;
            Peer.receive(index, stream.ToArray());
        }

        void receive(int index, byte[] bytes) => post(() =>
        {
            var type = types[index];
            var message = RuntimeTypeModel.Default.Deserialize(new MemoryStream(bytes), null, type);
            if (handlers.TryGetValue(type, out var handler)) handler(message);
        });
    }

    /// <summary>The world's terrain: a PGM heightmap (P2 or P5) whose gray value is the block height, scaled by blocks per pixel.</summary>
    public sealed class Heightmap
    {
        public const int SizeY = 256, SeaLevel = 110;
        public readonly int Width, Height, BlocksPerPixel;
        public readonly byte[] FileBytes;
        readonly int[] values;
        public int SizeX => Width * BlocksPerPixel;
        public int SizeZ => Height * BlocksPerPixel;

        Heightmap(byte[] file, int blocksPerPixel)
        {
            FileBytes = file; BlocksPerPixel = blocksPerPixel;
            int position = 0;
            string token()
            {
                while (position < file.Length && (char.IsWhiteSpace((char)file[position]) || file[position] == '#'))
                    if (file[position] == '#') while (position < file.Length && file[position] != '\n') position++; else position++;
                int start = position;
                while (position < file.Length && !char.IsWhiteSpace((char)file[position])) position++;
                return System.Text.Encoding.ASCII.GetString(file, start, position - start);
            }
            var magic = token();
            if (magic is not ("P2" or "P5")) throw new InvalidDataException("Not a PGM heightmap (P2 or P5).");
            Width = int.Parse(token()); Height = int.Parse(token());
            int max = int.Parse(token());
            values = new int[Width * Height];
            if (magic == "P2") for (int i = 0; i < values.Length; i++) values[i] = int.Parse(token());
            else
            {
                position++;
                int size = max > 255 ? 2 : 1;
                if (file.Length - position < values.Length * size) throw new InvalidDataException("The heightmap is truncated.");
                for (int i = 0; i < values.Length; i++)
                    values[i] = size == 1 ? file[position + i] : file[position + i * 2] << 8 | file[position + i * 2 + 1];
            }
        }

        public static Heightmap Load(string path, int blocksPerPixel) => new(File.ReadAllBytes(path), Math.Max(1, blocksPerPixel));

        /// <summary>The world id: SHA-256 hex of the heightmap file.</summary>
        public string WorldId => Convert.ToHexString(SHA256.HashData(FileBytes)).ToLowerInvariant();

        public bool Inside(double x, double z) => x >= 0 && z >= 0 && x < SizeX && z < SizeZ;

        /// <summary>Ground height at a block position, bilinear between pixel centres; 0 outside the world.</summary>
        public double HeightAt(double x, double z)
        {
            if (!Inside(x, z)) return 0;
            double px = Math.Clamp(x / BlocksPerPixel - 0.5, 0, Width - 1), pz = Math.Clamp(z / BlocksPerPixel - 0.5, 0, Height - 1);
            int x0 = (int)px, z0 = (int)pz, x1 = Math.Min(x0 + 1, Width - 1), z1 = Math.Min(z0 + 1, Height - 1);
            double fx = px - x0, fz = pz - z0;
            double top = values[z0 * Width + x0] * (1 - fx) + values[z0 * Width + x1] * fx;
            double bottom = values[z1 * Width + x0] * (1 - fx) + values[z1 * Width + x1] * fx;
            return top * (1 - fz) + bottom * fz;
        }

        /// <summary>Climate from position and height: colder going north and up, wetter in broad bands.</summary>
        public ClimateCondition ClimateAt(double x, double z)
        {
            double height = HeightAt(x, z);
            return new ClimateCondition
            {
                Rainfall = (float)Math.Clamp(0.5 + 0.4 * Math.Sin(x / 1500.0) * Math.Cos(z / 1300.0), 0, 1),
                Temperature = (float)(25 - z / 400.0 - Math.Max(0, height - SeaLevel) * 0.2),
            };
        }
    }
}
