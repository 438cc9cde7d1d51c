// Stand-in for the game: its JSON wrapper and its domain:path asset names.
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures
{
    /// <summary>A read view of a JSON token; missing members give a JsonObject whose Token is null.</summary>
    public class JsonObject
    {
        public JToken Token { get; }
        public JsonObject(JToken token) => Token = token;

        public static JsonObject FromJson(string json) => new(JToken.Parse(json));

        public JsonObject this[string key] => new((Token as JObject)?[key]);

        public JsonObject[] AsArray() => Token is JArray array ? array.Select(item => new JsonObject(item)).ToArray() : null;

        public string AsString(string defaultValue = null) => Token is JValue { Value: not null } value ? value.ToString() : defaultValue;

        public int AsInt(int defaultValue = 0) => Token?.Type is JTokenType.Integer or JTokenType.Float ? (int)(double)Token : defaultValue;

        public bool AsBool(bool defaultValue = false) => Token?.Type == JTokenType.Boolean ? (bool)Token : defaultValue;
    }
}

namespace Vintagestory.API.Common
{
    /// <summary>An asset name "domain:path"; two names are equal when they match ignoring case.</summary>
    public class AssetLocation
    {
        public string Domain { get; }
        public string Path { get; }

        /// <summary>"domain:path", or just "path" in the domain "game".</summary>
        public AssetLocation(string location)
        {
            int colon = location.IndexOf(':');
            Domain = colon < 0 ? "game" : location[..colon];
            Path = location[(colon + 1)..];
        }

        public AssetLocation(string domain, string path) { Domain = domain; Path = path; }

        /// <summary>Like the one-string constructor but with defaultDomain when there is no ':'; null for a null or empty string.</summary>
        public static AssetLocation Create(string location, string defaultDomain)
            => string.IsNullOrEmpty(location) ? null : location.Contains(':') ? new(location) : new(defaultDomain, location);

        public override string ToString() => Domain + ":" + Path;
        public override bool Equals(object obj) => obj is AssetLocation other && string.Equals(ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(ToString());
    }
}
