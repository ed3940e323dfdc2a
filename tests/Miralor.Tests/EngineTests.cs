/*
 * Drives Engine through its jobs (Check, Install, Play, Watch, Uninstall, Choose and Account)
 * against the local servers and game folders that Stands publishes. Each test follows the Phase an
 * engine reaches after each call: Absent, Stale, Ready or Plays. Where a test builds a second
 * engine to act as a restart, it passes the same Config object, so the stored session, Auto and
 * Owned carry over and can be changed between calls.
 */
using System.Security.Cryptography;
using Miralor.Files;
using Miralor.Launcher;

namespace Miralor.Tests;

/// The jobs, through Engine as MainWindow joins it, against the stand-ins.
public class EngineTests
{
    /// <summary>
    /// Walks only the files of the published game and compares each one byte for byte with the same
    /// relative path under folder. Extra files in folder, such as a player's saves, never fail it.
    /// </summary>
    internal static void SameFiles(string game, string folder)
    {
        foreach (var f in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(folder, Path.GetRelativePath(game, f))));
    }

    [Fact]
    public async Task Check_reads_the_signed_line_and_refuses_another_key()
    {
        using var s = new Stands();
        // The dictionary passes options to Publish by name; "message-en" comes back to the engine
        // as Channel.MessageEn.
        s.Publish("1.0", new() { ["message-en"] = "Hello" });
        var e = s.Engine();
        await e.Check();
        Assert.Equal(Phase.Absent, e.Phase);
        Assert.Equal("1.0", e.Newest);
        Assert.Equal("Hello", e.Channel!.MessageEn);
        // 5 << 20 is 5242880 bytes, so the published 1.0 must need more than 5 MB on disk and
        // something to download.
        Assert.True(e.Needs.Download > 0 && e.Needs.Size > 5 << 20);

        var other = Path.Combine(Stands.Temp(), "other.pem");
        // A freshly made P-256 key in PKCS#8 PEM, given as "key" so that 1.1 is signed by a key
        // the engine does not accept.
        File.WriteAllText(other, ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportPkcs8PrivateKeyPem());
        s.Publish("1.1", new() { ["key"] = other });
        // A new engine, so the result comes from what Check reads now and what is stored on disk,
        // not from state held by e.
        var fresh = s.Engine();
        await fresh.Check();
        Assert.True(fresh.Offline);   // on the last good line kept, not the one that failed
        Assert.Equal("1.0", fresh.Newest);
    }

    [Fact]
    public async Task Install_then_update_brings_only_the_changed_chunks()
    {
        using var s = new Stands();
        s.Publish("1.0");
        var e = await s.Installed();
        Assert.Equal(Phase.Ready, e.Phase);
        Assert.Equal("", e.Fault);
        SameFiles(s.Game("1.0"), e.Folder);

        s.Publish("1.1");
        // Only what 1.1 has and 1.0 had not stays on the servers.
        var had = s.Manifest("1.0").Files.SelectMany(f => f.Chunks).Select(c => c.Hash).ToHashSet();
        // The servers keep only the 1.1 files with at least one new chunk, and the old chunks'
        // files under files/c/<first two characters>/<hash> are deleted. The update can then
        // succeed only if the unchanged chunks are taken from the installed copy.
        s.Keep("1.1", [.. s.Manifest("1.1").Files.Where(f => f.Chunks.Any(c => !had.Contains(c.Hash))).Select(f => f.Path)]);
        foreach (var c in had) File.Delete(Path.Combine(s.Root, "files", "c", c[..2], c));
        await e.Check();
        Assert.Equal(Phase.Stale, e.Phase);
        await e.Install(false);
        Assert.Equal("", e.Fault);
        Assert.Equal(Phase.Ready, e.Phase);
        Assert.Equal("1.1", e.Version);
        SameFiles(s.Game("1.1"), e.Folder);
        // SameFiles walks only the files that 1.1 has, so a file left behind would pass it. This
        // path is checked directly instead.
        Assert.False(File.Exists(Path.Combine(e.Folder, "data", "music.pak")));
    }

    [Fact]
    public async Task Play_starts_the_game_and_watch_sees_it_end()
    {
        using var s = new Stands();
        s.Publish("1.0");
        var e = await s.Installed();
        e.Play();
        Assert.Equal(Phase.Plays, e.Phase);
        // Each Watch call looks once. While the game runs the phase stays Plays; after EndGame the
        // next call returns it to Ready.
        await e.Watch();
        Assert.Equal(Phase.Plays, e.Phase);
        Stands.EndGame(e.Folder);
        await e.Watch();
        Assert.Equal(Phase.Ready, e.Phase);
    }

    [Fact]
    public async Task Install_goes_on_from_a_mirror()
    {
        using var s = new Stands();
        // A second server over the same Root, serving the same files under its own Url.
        using var mirror = new Stands(s.Root);
        s.Publish("1.0", new() { ["mirror"] = mirror.Url + "/files/" });
        var e = s.Engine();
        await e.Check();
        // With the main server gone, the install can only finish through the mirror named in the
        // channel.
        s.Dispose();
        // With no server that answers, Install waits for one without end.
        var run = e.Install(false);
        // The 30 s cap only guards against the endless wait. Stop then lets run complete, and
        // Ready shows the mirror had finished the install.
        await Task.WhenAny(run, Task.Delay(30000));
        e.Stop();
        await run;
        Assert.Equal(Phase.Ready, e.Phase);
    }

    [Fact]
    public async Task Account_rule_with_refresh_and_grace()
    {
        // No using here, because s is disposed partway through to take the site down.
        var s = new Stands();
        s.Publish("1.0", new() { ["account"] = "required" });
        // This one Config object is shared with the later engine, so it holds the stored session
        // and the Owned time.
        var config = Stands.Fresh();
        var e = await s.Installed(config);
        Assert.False(e.MayPlay);
        e.Play();
        Assert.Equal(Phase.Ready, e.Phase);

        Assert.Equal("Wrong email or password.", await e.Account.Enter("player@example.com", "wrong"));
        // Signing in without an error (null) is not enough: with account "required", MayPlay stays
        // false for this account.
        Assert.Null(await e.Account.Enter("nogame@example.com", "miralor"));
        Assert.False(e.MayPlay);
        Assert.Null(await e.Account.Enter("player@example.com", "miralor"));
        Assert.True(e.MayPlay);

        // A restart: the account is known again from the stored session alone.
        var again = s.Engine(config);
        await again.Check();
        Assert.True(again.MayPlay);
        Assert.Equal("Player", again.Account.Player);

        // The site gone: the last answer holds for a week.
        s.Dispose();
        await again.Check();
        Assert.True(again.MayPlay);
        // Eight days back is past the week that the last answer holds for, so the next Check, with
        // the site gone, takes play away.
        config.Owned = DateTime.UtcNow.AddDays(-8);
        await again.Check();
        Assert.False(again.MayPlay);

        await again.Account.Leave();
        Assert.False(again.Account.In);
    }

    [Fact]
    public async Task Auto_updates_a_newer_game_only_when_on()
    {
        using var s = new Stands();
        s.Publish("1.0");
        var config = Stands.Fresh();
        var e = await s.Installed(config);
        s.Publish("1.1");
        await e.Check();
        Assert.Equal(Phase.Stale, e.Phase);
        Assert.Equal("1.0", e.Version);
        // Auto is read from the shared config on each Check, so turning it on makes the next Check
        // install 1.1 at once.
        config.Auto = true;
        await e.Check();
        Assert.Equal(Phase.Ready, e.Phase);
        Assert.Equal("1.1", e.Version);
    }

    [Fact]
    public async Task Start_with_the_line_out_goes_on_the_kept_line()
    {
        var s = new Stands();
        s.Publish("1.0", new() { ["account"] = "optional" });
        var config = Stands.Fresh();
        var e = await s.Installed(config);
        // The same config keeps the installed folder and version, so the next engine can play with
        // no server answering.
        s.Dispose();

        var offline = s.Engine(config);
        await offline.Check();
        Assert.True(offline.Offline);
        Assert.Equal(Phase.Ready, offline.Phase);
        offline.Play();
        Assert.Equal(Phase.Plays, offline.Phase);
        Stands.EndGame(offline.Folder);

        // Without the config this engine sees no install, yet it still learns 1.0 from
        // channel.json kept in Here.Data. Once that file is deleted, Channel stays null.
        var none = s.Engine();
        await none.Check();
        Assert.Equal(Phase.Absent, none.Phase);
        Assert.Equal("1.0", none.Newest);
        File.Delete(Path.Combine(Here.Data, "channel.json"));
        var never = s.Engine();
        await never.Check();
        Assert.Equal(Phase.Absent, never.Phase);
        Assert.Null(never.Channel);
    }

    [Fact]
    public async Task Report_carries_the_words_and_logs_and_is_kept_when_not_sent()
    {
        using var s = new Stands();
        var game = Stands.Temp();
        File.WriteAllText(Path.Combine(game, "game.log"), "the game's own line");
        // Saving the folder as Game is how Report.Make finds the game's own game.log.
        new Config { Game = game }.Save();
        Log.Write("a launcher line");
        var zip = Report.Make("Tester", "it broke at noon", "1.0");
        using (var a = new System.IO.Compression.ZipArchive(new MemoryStream(zip)))
        {
            string Text(string n) => new StreamReader(a.GetEntry(n)!.Open()).ReadToEnd();
            Assert.Contains("it broke at noon", Text("report.txt"));
            Assert.Contains("a launcher line", Text("launcher.log"));
            Assert.Contains("the game's own line", Text("game.log"));
        }
        // Send returns the id the server stored the zip under, as reports/<id>.zip.
        var id = await Report.Send(s.Url, zip);
        Assert.Equal(zip, File.ReadAllBytes(Path.Combine(s.Root, "reports", id + ".zip")));
        s.Dispose();
        // Once the server is gone, Send returns null rather than throwing, and Keep writes the
        // same bytes to the desktop.
        Assert.Null(await Report.Send(s.Url, zip));
        var kept = Report.Keep(zip);
        Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), kept);
        Assert.Equal(zip, File.ReadAllBytes(kept));
    }

    [Fact]
    public async Task Deep_check_brings_back_only_the_damaged_and_missing_files()
    {
        using var s = new Stands();
        s.Publish("1.0");
        var e = await s.Installed();
        var world = Path.Combine(e.Folder, "data", "world.pak");
        var b = File.ReadAllBytes(world);
        // Flipping one bit keeps the size and changes the content.
        b[10] ^= 1;
        File.WriteAllBytes(world, b);
        File.Delete(Path.Combine(e.Folder, "readme.txt"));
        // The servers now hold only these two files, so only they can be brought back.
        s.Keep("1.0", "data/world.pak", "readme.txt");

        // Repair brings what is missing; a file of the right size is taken as it is.
        await e.Check();
        Assert.Equal(Phase.Stale, e.Phase);
        // A plain install restores the missing readme but keeps the changed world.pak, because its
        // size is right. Only Install(true) compares contents and restores it.
        await e.Install(false);
        Assert.True(File.Exists(Path.Combine(e.Folder, "readme.txt")));
        Assert.Equal(b, File.ReadAllBytes(world));
        await e.Install(true);
        Assert.Equal(Phase.Ready, e.Phase);
        SameFiles(s.Game("1.0"), e.Folder);
    }

    [Fact]
    public void Choose_takes_an_empty_folder_and_nests_in_a_full_one()
    {
        using var s = new Stands();
        var e = s.Engine();
        var empty = Stands.Temp();
        // An empty folder is taken as it is. A folder with files in it gets a MIRALOR subfolder,
        // and the choice is saved to Config.
        e.Choose(empty);
        Assert.Equal(empty, e.Folder);
        var full = Stands.Temp();
        File.WriteAllText(Path.Combine(full, "notes.txt"), "the player's");
        e.Choose(full);
        Assert.Equal(Path.Combine(full, "MIRALOR"), e.Folder);
        Assert.Equal(e.Folder, Config.Load().Game);
    }

    [Fact]
    public async Task Uninstall_leaves_the_players_files()
    {
        using var s = new Stands();
        s.Publish("1.0");
        var e = await s.Installed();
        var game = e.Folder;
        Directory.CreateDirectory(Path.Combine(game, "saves"));
        File.WriteAllText(Path.Combine(game, "saves", "me.sav"), "the player's");
        await e.Uninstall();
        // Everything the install put there is gone; only the player's save remains.
        Assert.Equal(["me.sav"], Directory.GetFiles(game, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        Assert.Null(e.Game);
        Assert.Equal(Phase.Absent, e.Phase);

        // Removed while an install puts its files in place: the install ends first, and nothing is left.
        var busy = s.Engine();
        await busy.Check();
        var job = busy.Install(false);
        // Waits up to 30 s for the Finish step, when files are being put in place. Uninstall must
        // then wait for the job before removing the folder.
        SpinWait.SpinUntil(() => busy.Now.Step == Step.Finish, 30000);
        await busy.Uninstall();
        await job;
        Assert.Equal("", busy.Fault);
        Assert.False(Directory.Exists(busy.Folder));
        Assert.Equal(Phase.Absent, busy.Phase);
    }
}
