namespace Miralor.Files {
    using global::System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(global::Miralor.Files.Manifest))]
    [JsonSerializable(typeof(global::Miralor.Files.Channel))]
    [JsonSerializable(typeof(global::Miralor.Files.Signed))]
    public sealed partial class FilesJson : JsonSerializerContext
    {
    }
}
