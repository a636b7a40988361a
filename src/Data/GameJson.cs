/*
 * The single set of JSON settings used for all game data: enums are read from snake_case names or
 * plain integers, and JSON fields the classes lack are ignored.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace HeroesHaveJobs.Core.Data
{
    public static class GameJson
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter(new SnakeCaseNamingStrategy(), allowIntegerValues: true) },
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        public static T Parse<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
    }
}
