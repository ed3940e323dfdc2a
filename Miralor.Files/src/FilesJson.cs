namespace Miralor.Files {
    using System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(Manifest))]
    [JsonSerializable(typeof(Channel))]
    [JsonSerializable(typeof(Signed))]
    public sealed partial class FilesJson : JsonSerializerContext
    {
    }
}
