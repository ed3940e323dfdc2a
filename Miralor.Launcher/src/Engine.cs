using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Miralor.Files;

namespace Miralor.Launcher;

/// The launcher's whole job, with no screen in it: asks the line what is out,
/// takes the game folder, lays files down and checks them, starts the game
/// and watches it, and puts a newer launcher in place when there is one.
internal sealed class Engine
{
    private readonly Config _config;
    private readonly ServerInfo _server;
    private readonly Source _source;
    private CancellationTokenSource? _stop;
    private Task _job = Task.CompletedTask;   // the install's work off the window's thread, for Uninstall to wait out

    public Engine(Config config, ServerInfo server)
    {
        _config = config;
        _server = server;
        _source = new Source(server.Files);
        Account = new Account(server.Site, config);
        // Game stays null until the player has a folder, so most members check it for null.
        Look();
    }

    public Phase Phase { get; private set; }
    public Channel? Channel { get; private set; }
    public Installer? Game { get; private set; }
    public Account Account { get; }
    public bool Offline { get; private set; }
    public bool Waits { get; private set; }    // the line is out right now, and the launcher waits it out
    public bool Deep { get; private set; }     // the run in hand is a check rather than an install
    public Progress Now { get; private set; }
    public double Speed { get; private set; }  // bytes a second, over the last stretch
    public string Fault { get; private set; } = "";
    public string Site => _server.Site;

    public string Folder => _config.Game.Length > 0 ? _config.Game : Here.UsualGame;
    public string Version => Game?.Installed?.Version ?? "";
    public string Newest => Channel?.Game.Version ?? "";

    /// What this player's system gets: what is left to bring and its size both.
    private Remote? Wanted => Channel?.Game.For.GetValueOrDefault(Here.Os);
    public (long Download, long Size) Needs => (Wanted?.Download ?? 0, Wanted?.Size ?? 0);

    /// False when the line is known and has nothing for this system: the play
    /// button names that, rather than promising an install.
    public bool ForThisSystem => Channel == null || Wanted != null;

    public event Action Changed = delegate { };
    public event Action Done = delegate { };

    private void Set(Phase p)
    {
        Phase = p;
        Changed();
    }

    private void Look()
    {
        // Held lets the installer ask whether the game is running before it touches the files.
        Game = _config.Game.Length > 0 ? new Installer(_config.Game) { Held = Runs } : null;
    }

    private bool Runs()
    {
        var installed = Game?.Installed;
        return installed != null && Here.GameRuns(Game!.Root, installed.Start);
    }

    /// Takes the folder the player picked. A folder that holds other things
    /// and no game gets a MIRALOR folder of its own inside it.
    public void Choose(string folder)
    {
        // A folder that exists, holds entries and has no .miralor marker is not treated as a game
        // folder, so the game gets its own subfolder. An empty or new folder is used as it is.
        if (System.IO.Directory.Exists(folder)
            && System.IO.Directory.EnumerateFileSystemEntries(folder).Any()
            && !System.IO.Directory.Exists(System.IO.Path.Combine(folder, ".miralor")))
            folder = System.IO.Path.Combine(folder, "MIRALOR");
        _config.Game = folder;
        _config.Save();
        Look();
        // A new folder can change the phase, for example to Absent, without asking the line.
        Decide();
    }

    /// Asks the line what is out and says where the player stands.
    public async Task Check(bool quiet = false)
    {
        // Neither an install nor a launcher swap is interrupted by a new read of the line.
        if (Phase is Phase.Work or Phase.Self) return;
        // Whether the account owns the game is known before the phase is, line or no line.
        await Account.Refresh();
        try
        {
            var json = await _source.Channel(_server.Channel, default);
            System.IO.Directory.CreateDirectory(Here.Data);
            // The raw reply is saved only once it reads, so a reply that fails to read keeps the
            // last good line in channel.json.
            Channel = Keys.Read(json, _server.Key);
            await System.IO.File.WriteAllBytesAsync(Kept, json);
            _source.Mirrors(Channel.Mirrors);
        }
        // A reply that does not read or is not signed with the key counts as no line at all.
        catch (Exception fault) when (fault is NoServerException or System.IO.InvalidDataException or JsonException
                                         or FormatException or CryptographicException)
        {
            Log.Write("the line is gone: " + fault.Message);
            // A failure that is not quiet leaves Offline and the phase as they were, but for the
            // first check: then, as on a quiet one, the launcher goes offline on the last line kept.
            if (!quiet && Phase != Phase.Start) return;
            Channel ??= Remembered();
            Offline = true;
            Decide();
            return;
        }
        Offline = false;
        // Reaching this line means Keys.Read returned, so Channel is set.
        if (Channel!.Outdated)
            Log.Write($"the line is for a newer launcher: {Here.Version} here, {Channel.Needs} asked");
        else if (Channel.Question != "")
            Log.Write("the line asks: " + Channel.Question);
        if (await NewLauncher()) return;
        Decide();
        // With "Install updates right away" on, a newer game comes down without a click.
        if (_config.Auto && Phase == Phase.Stale && Version != Newest) await Install(false);
    }

    /// Where the last line read is kept.
    private string Kept => System.IO.Path.Combine(Here.Data, "channel.json");

    /// The last line there was, or null when there is none that reads.
    private Channel? Remembered()
    {
        try { return System.IO.File.Exists(Kept) ? Keys.Read(System.IO.File.ReadAllBytes(Kept), _server.Key) : null; }
        catch (Exception e) when (e is System.IO.InvalidDataException or JsonException or System.IO.IOException
                                     or UnauthorizedAccessException or FormatException or CryptographicException) { return null; }
    }

    /// Says where the player stands, from what is known here and now — no
    /// asking the line, so it cannot fail and can run as often as it likes.
    private void Decide()
    {
        // While work or a launcher swap is in hand, they own the phase. Callers that end that work
        // first set Phase to Start.
        if (Phase is Phase.Work or Phase.Self)
            return;
        var installed = Game?.Installed;
        if (installed == null)
            Set(Phase.Absent);
        else if (Here.GameRuns(Game!.Root, installed.Start))
            Set(Phase.Plays);
        // Any file gone or changed reads as an older game, whatever stands in
        // the slot.
        else if (!Game.Whole() || !Offline && Wanted != null && installed.Version != Newest)
            Set(Phase.Stale);
        else
            Set(Phase.Ready);
    }

    /// True when the line names a newer launcher than this one and it was
    /// brought home and put in place: the launcher restarts from the new copy.
    private async Task<bool> NewLauncher()
    {
        var wanted = Channel!.Launcher;
        // Versions are compared as System.Version, so "1.10" is newer than "1.9". A version that
        // does not parse never triggers a swap.
        if (!Here.CanReplace || !System.Version.TryParse(wanted.Version, out var needed) || needed <= System.Version.Parse(Here.Version))
            return false;
        if (!wanted.For.TryGetValue(Here.Kind, out var part)) return false;

        Set(Phase.Self);
        var to = System.IO.Path.Combine(Here.Data, "launcher.new");
        try
        {
            long got = 0;
            Now = new Progress(Step.Download, 0, part.Size);
            // Interlocked.Add keeps the byte count right if the callback runs on more than one
            // thread.
            await _source.File(part, to, n => Now = new Progress(Step.Download, Interlocked.Add(ref got, n), part.Size), default);
            Log.Write($"launcher {Here.Version} -> {wanted.Version}");
            // Done is raised only after the swap returns. On a failure the launcher keeps running
            // as it is.
            Here.Replace(to);
            Done();
            return true;
        }
        catch (Exception fault) when (fault is NoServerException or System.IO.IOException
                                         or UnauthorizedAccessException or System.ComponentModel.Win32Exception
                                         or InvalidOperationException)
        {
            // Said down the log and left alone: the next look tries again.
            Log.Write("new launcher: " + fault.Message);
            // Set directly, with no Changed event, so the caller's Decide is what shows the new
            // phase.
            Phase = Phase.Start;
            return false;
        }
    }

    /// Lays the game down in its folder, or checks what is there, and says
    /// what went wrong when something did. While the line is out it waits and
    /// tries again.
    public async Task Install(bool deep)
    {
        // Nothing to lay down: work already in hand, a newer launcher going in,
        // or a system the line has nothing for.
        if (Phase is Phase.Work or Phase.Self || Wanted is not { } r) return;
        // With no folder chosen, the usual one is taken. Choose also builds Game, which is why the
        // next line can assume it is there.
        if (_config.Game.Length == 0) Choose(Here.UsualGame);
        var game = Game!;
        var installed = game.Installed;
        if (installed != null && Here.GameRuns(game.Root, installed.Start)) { Set(Phase.Plays); return; }
        Deep = deep;
        Fault = "";
        Now = default;
        Speed = 0;
        // Starting the stall clock now keeps a slow first byte from counting as an old stall.
        _moved = DateTime.UtcNow;
        // _stop is seen by Stop() only while this run is in hand and is cleared in the finally
        // below. The token is disposed at the end of the method.
        using var stop = _stop = new CancellationTokenSource();
        Set(Phase.Work);
        Log.Write($"{(deep ? "check" : "install")} {Newest} over {(Version.Length > 0 ? Version : "nothing")} in {game.Root}");
        // The job below reports every FILE; the bar needs a moment — how fast
        // the bytes are going, and when a file has stopped coming.
        using var ticker = new Timer(_ => Pulse(), null, 500, 500);
        try
        {
            while (true)
            {
                try
                {
                    try
                    {
                        await (_job = Task.Run(async () =>
                        {
                            System.IO.Directory.CreateDirectory(game.Root);
                            await game.Update(await _source.Manifest(r, stop.Token), _source, deep,
                                n => Now = n, stop.Token);
                        }));
                        // Only success leaves the loop. A server failure loops forever until Stop
                        // cancels it.
                        break;
                    }
                    catch (NoServerException slip)
                    {
                        // Not a fault: the line is out, and the launcher waits
                        // and tries again.
                        Log.Write("the line is gone: " + slip.Message);
                        Waits = true;
                        Changed();
                        // Cancelling during the wait throws OperationCanceledException, which ends
                        // the run as "stopped by the player".
                        await Task.Delay(8000, stop.Token);
                    }
                }
                finally { Waits = false; }
            }
            Log.Write(Newest + " is here");
        }
        catch (OperationCanceledException) { Log.Write("stopped by the player"); }
        catch (NoSpaceException full)
        {
            Fault = Localizer.Pick($"Не хватает места: нужно {Localizer.Size(full.Need)}, свободно {Localizer.Size(full.Free)}. Освободите место или выберите другую папку.",
                        $"Not enough room: {Localizer.Size(full.Need)} needed, {Localizer.Size(full.Free)} free. Free some or choose another folder.");
        }
        catch (BusyException busy)
        {
            Log.Write($"{busy}");
            Fault = Localizer.Pick("Файлы игры заняты. Закройте игру и нажмите ещё раз.", "The game's files are in use. Close the game and try again.");
        }
        catch (UnauthorizedAccessException denied)
        {
            Log.Write($"{denied}");
            Fault = Localizer.Pick("Нет права писать в эту папку. Выберите другую.", "This folder can't be written to. Choose another one.");
        }
        catch (System.IO.InvalidDataException fault)
        {
            Log.Write($"{fault}");
            Fault = Localizer.Pick("Файлы на сервере не сходятся с подписью. Попробуйте позже или напишите нам.", "The files on the server don't match their signature. Try later or write to us.");
        }
        catch (System.IO.IOException tangled)
        {
            Log.Write($"{tangled}");
            Fault = Localizer.Pick("Диск не отвечает как надо: ", "The disk has failed: ") + tangled.Message;
        }
        finally { _stop = null; }
        if (Fault.Length > 0) Log.Write(Fault);
        // Work is left before Decide runs, because Decide ignores calls while the phase is Work.
        Phase = Phase.Start;
        Decide();
    }

    /// What the last pulse saw: the bytes down, when, and when they last moved.
    private long _was;
    private DateTime _at;
    private DateTime _moved;

    private void Pulse()
    {
        var now = DateTime.UtcNow;
        var got = Now.Step == Step.Download ? Now.Done : 0;
        var seconds = (now - _at).TotalSeconds;
        // A smaller count means a new file has started. A gap over 3 s means the timer stalled. In
        // both cases the old rate no longer applies.
        if (got < _was || seconds > 3)
            Speed = 0;   // another file, or it came back after a wait: the next ones speak
        else if (seconds > 0.1)
            Speed = Speed <= 0 ? (got - _was) / seconds : Speed * 0.8 + (got - _was) / seconds * 0.2;
        // Outside downloading the clock keeps moving, so checking or unpacking never reads as a
        // stall.
        if (got != _was || Now.Step != Step.Download)
            _moved = now;
        _was = got;
        _at = now;
    }

    /// True when a file has come nowhere this long while people are waiting.
    public bool Stalled => Phase == Phase.Work && Now.Step == Step.Download
                           && Now.Done < Now.All && DateTime.UtcNow - _moved > TimeSpan.FromSeconds(6);

    /// Stops the job in hand.
    public void Stop() => _stop?.Cancel();

    /// True unless the line asks for an account that owns the game and this
    /// player has none.
    public bool MayPlay => Channel?.Account != "required" || Account.In && Account.HasGame;

    /// <summary>
    /// Starts only from Ready and only when the account rule allows it.
    /// </summary>
    public void Play()
    {
        if (Phase != Phase.Ready || !MayPlay || Game?.Installed is not { } installed) return;
        try
        {
            Here.StartGame(Game.Root, installed.Start);
            Log.Write("play " + installed.Version);
            // Watch does not drop back to Ready before this time, even if the process is not found
            // yet.
            _until = DateTime.UtcNow.AddSeconds(20);   // a game slow to show gets this long before it counts as gone
            Fault = "";
            Set(Phase.Plays);
        }
        // A broken bundle must say WHAT broke and LEAVE the button alive.
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or System.IO.IOException)
        {
            Log.Write("play: " + e);
            Fault = Localizer.Pick("Игра не запустилась: ", "The game did not start: ") + e.Message;
            Changed();
        }
    }

    public async Task Watch()
    {
        // _asks stops timer ticks from piling up process lookups while one is still running.
        if (_asks || Phase != Phase.Plays || Game?.Installed is not { } installed) return;
        _asks = true;
        var running = await Task.Run(() => Here.GameRuns(Game.Root, installed.Start));
        _asks = false;
        // Once the game is seen running, the grace time is cleared, so a later exit counts at
        // once.
        if (running) { _until = default; return; }
        // Phase is checked again because it can change during the await.
        if (DateTime.UtcNow < _until || Phase != Phase.Plays) return;
        Phase = Phase.Ready;
        await Check();
    }

    private bool _asks;
    private DateTime _until;

    public async Task Uninstall()
    {
        // Any running job is cancelled, and its end waited for, before its files are removed.
        Stop();
        await Task.WhenAny(_job);
        Game?.Uninstall();
        _config.Game = "";
        _config.Save();
        Look();
        // With no game left the phase is Absent; while an install winds down, its own Decide says so.
        Decide();
    }
}
