using System.Collections.Generic;
using System.Text.Json;

namespace Miralor.Launcher;

// The tiny document compiled into this program at build time — where the game
// lives, and what to call it on the way in.
public sealed class ServerInfo
{
    public string Site { get; set; } = "";
    public List<string> Files { get; set; } = new();
    public string Channel { get; set; } = "test";
    public string Key { get; set; } = "";

    /// <summary>
    /// Reads the embedded "server.json" resource; the null-forgiving operators mean a missing
    /// resource or a null JSON document fails at the first use, not here.
    /// </summary>
    public static ServerInfo Built()
    {
        using var stream = typeof(ServerInfo).Assembly.GetManifestResourceStream("server.json")!;
        return JsonSerializer.Deserialize(stream, AppJson.Default.ServerInfo)!;
    }
}
