using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Microsoft.AspNetCore.Builder;
using Miralor.Files;
using Miralor.Launcher;
using Miralor.Stand;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Miralor.Tests.Stands))]

namespace Miralor.Tests;

/// The stand-in servers on a free port of their own, over a folder of their own, and the launcher's
/// home (HOME, so Data and the usual game folder) in a folder of the run's own.
sealed class Stands : IDisposable
{
    [ModuleInitializer]
    internal static void Home()
    {
        var home = Temp();
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));   // where a report that was not sent is kept
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static string Temp() => Directory.CreateTempSubdirectory("miralor-").FullName;

    public readonly string Root;
    readonly WebApplication _app;
    public string Url => _app.Urls.First();

    public Stands(string? root = null)
    {
        Root = root ?? Temp();
        _app = Stand.Stand.Serve(Root, 0);
    }

    public ServerInfo Server => new() { Site = Url, Files = [Url + "/files/"], Channel = "test", Key = ServerInfo.Built().Key };

    /// Publishes the stand-in game of that version, made once.
    public Channel Publish(string version, Dictionary<string, string>? o = null)
    {
        var game = Path.Combine(Root, "game-" + version);
        if (!Directory.Exists(game)) Stand.Stand.Game(game, version);
        return Stand.Stand.Publish(game, version, Root, o);
    }

    public string Game(string version) => Path.Combine(Root, "game-" + version);

    /// Removes every chunk from the servers but those of the files named: what is then brought
    /// can only be those.
    public void Keep(string version, params string[] paths)
    {
        var keep = Manifest(version).Files.Where(f => paths.Contains(f.Path)).SelectMany(f => f.Chunks).Select(c => c.Hash).ToHashSet();
        foreach (var c in Directory.GetFiles(Path.Combine(Root, "files", "c"), "*", SearchOption.AllDirectories))
            if (!keep.Contains(Path.GetFileName(c))) File.Delete(c);
    }

    public Manifest Manifest(string version) =>
        System.Text.Json.JsonSerializer.Deserialize(File.ReadAllBytes(Directory.GetFiles(Path.Combine(Root, "files", "m"))
            .Single(m => File.ReadAllText(m).Contains($"\"version\":\"{version}\""))), FilesJson.Default.Manifest)!;

    /// A player with no game yet, who presses Update himself.
    public static Config Fresh() => new() { Game = Path.Combine(Temp(), "game"), Auto = false };

    public Engine Engine(Config? config = null) => new(config ?? Fresh(), Server);

    /// An engine that has read the line and installed what it names.
    public async Task<Engine> Installed(Config? config = null)
    {
        var e = Engine(config);
        await e.Check();
        await e.Install(false);
        return e;
    }

    public void Dispose() => _app.StopAsync().Wait();

    /// Ends the stand-in game that the folder's log names, once the game has written it.
    public static void EndGame(string folder)
    {
        for (int i = 0; i < 50 && !File.Exists(Path.Combine(folder, "game.log")); i++) Thread.Sleep(100);
        var pid = int.Parse(File.ReadAllLines(Path.Combine(folder, "game.log"))[^1].Split(' ')[^1]);
        using var p = System.Diagnostics.Process.GetProcessById(pid);
        p.Kill();
        p.WaitForExit();
    }
}
