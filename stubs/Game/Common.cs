// Stand-in for the game: the common API the mod calls (mod systems, mod loader, assets, config,
// language, logging, blocks and world interfaces). Not the game; a plain working replacement.
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract class ModSystem
    {
        public virtual double ExecuteOrder() => 0.1;
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public interface ICoreAPI
    {
        NetworkApi Network { get; }
    }

    public sealed class ModInfo
    {
        [JsonProperty("modid")] public string ModID;
        [JsonProperty("version")] public string Version;
    }

    public sealed class Mod
    {
        public ModInfo Info;
        public List<ModSystem> Systems = [];
    }

    /// <summary>Loads mod folders (modinfo.json, assets/, dll) and the game's own systems.</summary>
    public sealed class ModLoader
    {
        public readonly List<Mod> ModList = [];
        public readonly List<ModSystem> Systems = [];
        public IEnumerable<Mod> Mods => ModList;
        public bool IsModEnabled(string modid) => ModList.Any(m => m.Info.ModID == modid);
        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem
            => Systems.OfType<T>().FirstOrDefault(s => withInheritance || s.GetType() == typeof(T));

        /// <summary>Reads a mod folder; code mods get their ModSystems created from the dll named after the folder's assembly.</summary>
        public Mod LoadMod(string folder)
        {
            var info = JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(Path.Combine(folder, "modinfo.json")));
            var mod = new Mod { Info = info };
            foreach (var dll in Directory.GetFiles(folder, info.ModID + ".dll"))
            {
                // A host that already references the mod gets the same assembly, not a second copy.
                Assembly assembly;
                try { assembly = Assembly.Load(new AssemblyName(info.ModID)); }
                catch (FileNotFoundException) { assembly = Assembly.LoadFrom(dll); }
                foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract))
                    mod.Systems.Add((ModSystem)Activator.CreateInstance(type));
            }
            ModList.Add(mod);
            Systems.AddRange(mod.Systems);
            return mod;
        }

        /// <summary>Adds a mod that only announces itself (no code), as another installed mod would.</summary>
        public void AddInfoOnly(string modid) => ModList.Add(new Mod { Info = new ModInfo { ModID = modid, Version = "1.0.0" } });

        public IEnumerable<ModSystem> Ordered => Systems.OrderBy(s => s.ExecuteOrder()).ToArray();
    }

    public sealed class Logger
    {
        public event Action<string> Logged;
        public void Warning(string format, params object[] args) => Logged?.Invoke("[Warning] " + string.Format(format, args));
    }

    public sealed class Asset
    {
        public string Path;
        public string ToText() => File.ReadAllText(Path);
        public T ToObject<T>() => JsonConvert.DeserializeObject<T>(ToText());
    }

    /// <summary>Assets by domain: each domain is a folder (a mod's assets/DOMAIN, the game's own assets).</summary>
    public sealed class AssetManager
    {
        readonly Dictionary<string, string> roots = [];
        public void AddDomain(string domain, string folder) => roots[domain] = folder;
        public IEnumerable<string> Domains => roots.Keys;
        public Asset TryGet(AssetLocation location)
        {
            if (!roots.TryGetValue(location.Domain, out var root)) return null;
            var path = System.IO.Path.Combine(root, location.Path);
            return File.Exists(path) ? new Asset { Path = path } : null;
        }
        public Asset Get(AssetLocation location) => TryGet(location) ?? throw new FileNotFoundException("Asset not found: " + location);
    }

    public sealed class TextCommandResult
    {
        public string StatusMessage;
        public static TextCommandResult Success(string message = "") => new() { StatusMessage = message };
        public static TextCommandResult Error(string message) => new() { StatusMessage = message };
    }

    public enum EnumBlockMaterial { Soil, Gravel, Sand, Stone, Snow, Ice, Liquid, Leaves, Wood, Plant }
    public enum EnumDrawType { Cube, TopSoil, Liquid, Leaves }
    public enum EnumChunkRenderPass { Opaque, OpaqueNoCull, BlendNoCull, Transparent, Liquid, TopSoil, Meta }

    public sealed class ColorMapData { public int RectIndex; }

    public sealed class Block
    {
        public int Id;
        public AssetLocation Code;
        /// <summary>Texture name ("all", "up", "down", "side", a face code) to its atlas position.</summary>
        public Dictionary<string, TextureAtlasPosition> Textures = [];
        public EnumDrawType DrawType;
        public EnumBlockMaterial BlockMaterial;
        public ColorMapData SeasonColorMapResolved, ClimateColorMapResolved;
        public bool Frostable;
    }

    public interface IWorldAccessor
    {
        BlockAccessor BlockAccessor { get; }
    }

    public interface IWorldChunk
    {
        bool Empty { get; }
    }

    public interface IMapChunk
    {
        int YMax { get; }
    }

    public sealed class ClimateCondition { public float Rainfall, Temperature; }

    public sealed class GameCalendar
    {
        readonly Func<long> milliseconds;
        /// <summary>One in-game day passes in this many real seconds.</summary>
        public double SecondsPerDay = 2400;
        public double StartHours = 10;
        public GameCalendar(Func<long> milliseconds) => this.milliseconds = milliseconds;
        public double TotalHours => StartHours + milliseconds() / 1000.0 / SecondsPerDay * 24;
        public double TotalDays => TotalHours / 24;
        public double HourOfDay => TotalHours % 24;
    }
}

namespace Vintagestory.API.Config
{
    /// <summary>Language strings from every domain's lang/en.json; "domain:key", or the bare key for the game domain.</summary>
    public static class Lang
    {
        static readonly Dictionary<string, string> strings = [];
        public static void Load(Vintagestory.API.Common.AssetManager assets)
        {
            strings.Clear();
            foreach (var domain in assets.Domains)
            {
                var asset = assets.TryGet(new Vintagestory.API.Common.AssetLocation(domain, "lang/en.json"));
                if (asset == null) continue;
                foreach (var pair in JObject.Parse(asset.ToText()))
                    strings[domain == "game" ? pair.Key : domain + ":" + pair.Key] = (string)pair.Value;
            }
        }
        public static string Get(string key, params object[] args)
            => strings.TryGetValue(key, out var value) ? string.Format(value, args) : key;
    }
}
