using System.Text.Json.Serialization;

namespace Updater;

[JsonSerializable(typeof(ConfigFile))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
internal partial class ConfigFileContext : JsonSerializerContext {
}
