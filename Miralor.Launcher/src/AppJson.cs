using System.Text.Json.Serialization;
using static Miralor.Launcher.Account;

namespace Miralor.Launcher;

[JsonSerializable(typeof(ServerInfo))]
[JsonSerializable(typeof(Config))]
[JsonSerializable(typeof(SignIn))]
[JsonSerializable(typeof(Renew))]
[JsonSerializable(typeof(Tokens))]
[JsonSerializable(typeof(Me))]
[JsonSerializable(typeof(Error))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
internal sealed partial class AppJson : JsonSerializerContext
{
}
