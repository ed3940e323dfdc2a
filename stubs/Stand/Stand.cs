// Stand-in for what the launcher can't reach here, in one program on 127.0.0.1: the file servers
// (the signed line, manifests, chunks and launcher files under /files/) and the website's launcher
// API (sign-in, reports, two plain pages); beside them the publisher that turns a game folder into a
// signed release with Miralor.Files' own types, and the maker of the stand-in game's folder.
//   serve [--port N] [--root DIR]
//   game DIR VERSION
//   publish GAME VERSION [--root DIR] [--note-ru T] [--note-en T] [--message-ru T] [--message-en T]
//           [--account off|optional|required] [--mirror URL,URL] [--launcher FILE --launcher-version V]
//           [--key PEM] [--os NAME] [--start FILE] [--channel NAME]
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Miralor.Files;

namespace Miralor.Stand;

public static class Stand
{
    /// The stubs folder, found from this file's own place.
    public static readonly string Stubs = Path.GetDirectoryName(Path.GetDirectoryName(Source())!)!;
    static string Source([CallerFilePath] string file = "") => file;

    /// The launcher's server.json: which port and which channel the launcher asks for.
    static JsonNode Built => JsonNode.Parse(File.ReadAllText(Path.Combine(Stubs, "..", "Miralor.Launcher", "server.json")))!;

    public static int Main(string[] args)
    {
        var o = new Dictionary<string, string>();
        var plain = new List<string>();
        for (int i = 0; i < args.Length; i++)
            if (args[i].StartsWith("--") && i + 1 < args.Length) o[args[i][2..]] = args[++i];
            else plain.Add(args[i]);
        var root = o.GetValueOrDefault("root") ?? Path.Combine(Stubs, "out");
        switch (plain)
        {
            case ["serve"]:
                var app = Serve(root, o.TryGetValue("port", out var p) ? int.Parse(p) : new Uri((string)Built["site"]!).Port);
                Console.WriteLine($"serving {root} at {app.Urls.First()}");
                app.WaitForShutdown();
                return 0;
            case ["game", var dir, var version]:
                Game(dir, version);
                return 0;
            case ["publish", var game, var version]:
                var line = Publish(game, version, root, o);
                Console.WriteLine($"published {version} on the line {line.Name} in {root}");
                return 0;
        }
        Console.Error.WriteLine("usage: serve | game DIR VERSION | publish GAME VERSION [options], see Stand.cs");
        return 2;
    }

    /// Files and site on 127.0.0.1; port 0 takes a free one, which app.Urls then names.
    public static WebApplication Serve(string root, int port)
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = b.Build();
        var files = Path.GetFullPath(Path.Combine(root, "files")) + Path.DirectorySeparatorChar;
        // The query string (the line's time stamp) is not part of the path.
        app.MapGet("/files/{**path}", (string path) =>
            Path.GetFullPath(Path.Combine(files, path)) is var f && f.StartsWith(files) && File.Exists(f)
                ? Results.File(f, "application/octet-stream") : Results.NotFound());
        var site = new Site(Path.Combine(Stubs, "accounts.json"), Path.Combine(root, "reports"));
        app.MapPost("/api/launcher/auth/login", site.Login);
        app.MapPost("/api/launcher/auth/refresh", site.Refresh);
        app.MapPost("/api/launcher/auth/logout", site.Logout);
        app.MapPost("/api/launcher/report", site.Report);
        app.MapGet("/sign-up", () => Results.Content("<html><body><h1>Sign up</h1><p>The stand-in site has fixed accounts.</p></body></html>", "text/html"));
        app.MapGet("/account", () => Results.Content("<html><body><h1>Your account</h1><p>The stand-in site sells nothing.</p></body></html>", "text/html"));
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    /// The stand-in game's folder for a version: its program, a text, and data of which a later
    /// version changes one chunk, drops one file and adds another.
    public static void Game(string dir, string version)
    {
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        var gcc = Process.Start("gcc", ["-O2", "-o", Path.Combine(dir, "game"), Path.Combine(Stubs, "game", "game.c")]);
        gcc.WaitForExit();
        if (gcc.ExitCode != 0) throw new InvalidOperationException("gcc failed");
        File.WriteAllText(Path.Combine(dir, "readme.txt"), $"MIRALOR stand-in game {version}\n" + string.Concat(Enumerable.Repeat("Nothing here but the version above.\n", 300)));
        // 4 MiB that every version shares, then a tail of the version's own.
        File.WriteAllBytes(Path.Combine(dir, "data", "world.pak"), [.. Noise(1, 4 << 20), .. Noise(version.Sum(c => c), 1 << 20)]);
        if (version == "1.0") File.WriteAllBytes(Path.Combine(dir, "data", "music.pak"), Noise(2, 300_000));
        else File.WriteAllBytes(Path.Combine(dir, "data", "extra.pak"), Noise(3, 200_000));
    }

    static byte[] Noise(int seed, int size)
    {
        var b = new byte[size];
        new Random(seed).NextBytes(b);
        return b;
    }

    /// Chunks the game folder, writes its manifest and signs the line that points at it. What is
    /// not given is kept from the line that is already there.
    public static Channel Publish(string game, string version, string root, IReadOnlyDictionary<string, string>? o = null)
    {
        string? Opt(string k) => o?.GetValueOrDefault(k);
        var files = Path.Combine(root, "files");
        var name = Opt("channel") ?? (string)Built["channel"]!;
        var path = Path.Combine(files, "channel", name + ".json");
        var old = File.Exists(path)
            ? JsonSerializer.Deserialize(JsonSerializer.Deserialize(File.ReadAllBytes(path), FilesJson.Default.Signed)!.Payload, FilesJson.Default.Channel)!
            : new Channel();

        var tree = new List<FileEntry>();
        var seen = new HashSet<string>();
        long download = 0;
        foreach (var f in Directory.GetFiles(game, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var data = File.ReadAllBytes(f);
            var e = new FileEntry { Path = Path.GetRelativePath(game, f).Replace('\\', '/'), Hash = Keys.Hash(data), Size = data.Length };
            for (int at = 0; at < data.Length; at += 4 << 20)
            {
                var piece = data.AsSpan(at, Math.Min(4 << 20, data.Length - at));
                // Brotli where it saves anything; else the piece goes as it is.
                var packed = new byte[piece.Length];
                var c = new Chunk(Keys.Hash(piece), piece.Length,
                    BrotliEncoder.TryCompress(piece, packed, out int n, 5, 22) && n < piece.Length ? n : piece.Length);
                e.Chunks.Add(c);
                if (!seen.Add(c.Hash)) continue;
                download += c.Packed;
                var to = Path.Combine(files, c.Url);
                if (!File.Exists(to)) Packer.Write(to, c.Stored ? piece : packed.AsSpan(0, n));
            }
            tree.Add(e);
        }

        var os = Opt("os") ?? (OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux");
        var m = new Manifest { Version = version, Os = os, Start = Opt("start") ?? "game", Files = tree };
        var mb = JsonSerializer.SerializeToUtf8Bytes(m, FilesJson.Default.Manifest);
        var mh = Keys.Hash(mb);
        Packer.Write(Path.Combine(files, "m", mh + ".json"), mb);

        var line = new Channel
        {
            Name = name,
            Time = DateTime.UtcNow.ToString("O"),
            Game = new Release { Version = version, For = { [os] = new Remote { Url = $"m/{mh}.json", Hash = mh, Size = m.Size, Download = download } } },
            Launcher = old.Launcher,
            Mirrors = Opt("mirror") is { } mirror ? [.. mirror.Split(',', StringSplitOptions.RemoveEmptyEntries)] : old.Mirrors,
            Account = Opt("account") ?? old.Account,
            MessageRu = Opt("message-ru") ?? old.MessageRu,
            MessageEn = Opt("message-en") ?? old.MessageEn,
            Notes = old.Notes,
        };
        if (Opt("note-ru") is not null || Opt("note-en") is not null)
        {
            line.Notes.RemoveAll(n => n.Version == version);   // a version published again keeps one note
            line.Notes.Insert(0, new Note { Version = version, Date = DateTime.UtcNow.ToString("yyyy-MM-dd"), Ru = Opt("note-ru") ?? "", En = Opt("note-en") ?? "" });
        }
        if (Opt("launcher") is { } launcher)
        {
            var b = File.ReadAllBytes(launcher);
            var h = Keys.Hash(b);
            Packer.Write(Path.Combine(files, "l", h), b);
            line.Launcher = new Release { Version = Opt("launcher-version") ?? "", For = { [Opt("kind") ?? RuntimeInformation.RuntimeIdentifier] = new Remote { Url = "l/" + h, Hash = h, Size = b.Length, Download = b.Length } } };
        }

        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Opt("key") ?? Path.Combine(Stubs, "signing.pem")));
        var payload = JsonSerializer.Serialize(line, FilesJson.Default.Channel);
        var signature = key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256);
        Packer.Write(path, JsonSerializer.SerializeToUtf8Bytes(new Signed { Payload = payload, Signature = Convert.ToBase64String(signature) }, FilesJson.Default.Signed));
        return line;
    }
}

/// The website's launcher API over the accounts in accounts.json, read at every sign-in so that it
/// can be edited while the server runs. Refresh tokens live as long as the server does.
sealed class Site(string accounts, string reports)
{
    sealed record Account(string Email, string Password, string Username, bool Verified, List<string> Owns);

    readonly Dictionary<string, string> _live = [];   // refresh token -> email
    int _reports;

    Account? Find(Func<Account, bool> which) =>
        JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(accounts), JsonSerializerOptions.Web)!.FirstOrDefault(which);

    static IResult Refused(int status, string error) => Results.Json(new JsonObject { ["error"] = error }, statusCode: status);

    IResult Tokens(Account a)
    {
        var refresh = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        lock (_live) _live[refresh] = a.Email;
        return Results.Json(new JsonObject
        {
            ["access_token"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)),
            ["refresh_token"] = refresh,
            ["user"] = new JsonObject { ["username"] = a.Username, ["owns"] = new JsonArray([.. a.Owns.Select(x => JsonValue.Create(x))]) },
        });
    }

    public IResult Login(JsonObject body)
    {
        var a = Find(x => string.Equals(x.Email, (string?)body["email"], StringComparison.OrdinalIgnoreCase) && x.Password == (string?)body["password"]);
        return a is null ? Refused(401, "bad_credentials") : !a.Verified ? Refused(400, "email_not_verified") : Tokens(a);
    }

    /// A refresh token is good once: the answer carries the next one.
    public IResult Refresh(JsonObject body)
    {
        string? email;
        lock (_live)
            if (!_live.Remove((string?)body["refresh_token"] ?? "", out email)) return Refused(401, "invalid_token");
        return Find(x => x.Email == email) is { } a ? Tokens(a) : Refused(401, "invalid_token");
    }

    public IResult Logout(JsonObject body)
    {
        lock (_live) _live.Remove((string?)body["refresh_token"] ?? "");
        return Results.NoContent();
    }

    public async Task<IResult> Report(HttpRequest request)
    {
        Directory.CreateDirectory(reports);
        var id = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref _reports)}";
        await using (var f = File.Create(Path.Combine(reports, id + ".zip")))
            await request.Body.CopyToAsync(f);
        return Results.Json(new JsonObject { ["id"] = id });
    }
}
