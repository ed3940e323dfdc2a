using System;
using System.IO;
using System.Text.Json;
using Miralor.Files;

namespace Miralor.Launcher;

// The launcher's own memory: which game it last had, whether to check for
// updates, and who the player is.
public sealed class Config
{
    /// <summary>
    /// A missing, unreadable or malformed file, or a JSON null, all yield fresh defaults, so
    /// callers always get a Config.
    /// </summary>
    public static Config Load()
    {
        try
        {
            if (System.IO.File.Exists(File))
                return JsonSerializer.Deserialize(System.IO.File.ReadAllBytes(File), AppJson.Default.Config) ?? new();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Write("config: " + e.Message);   // a damaged config is just forgotten
        }
        return new();
    }

    public void Save()
    {
        // Exceptions other than IO and access errors still propagate to the caller.
        try { Packer.Write(File, JsonSerializer.SerializeToUtf8Bytes(this, AppJson.Default.Config), false); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Write("config: " + e.Message);
        }
    }
    static string File => Path.Combine(Here.Data, "config.json");

    public string Game { get; set; } = "";
    public bool Auto { get; set; } = true;
    public string Language { get; set; } = "";
    public string Session { get; set; } = "";    // last server session
    public string Player { get; set; } = "";     // last nickname used
    /// <summary>
    /// Stays default until set; Load gives no fallback for it.
    /// </summary>
    public DateTime Owned { get; set; }
}
