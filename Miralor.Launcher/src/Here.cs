using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Miralor.Files;

namespace Miralor.Launcher;

/// Where the launcher stands on this machine: its folders and command line, the system, the game's
/// process, and the launcher's own file, which a newer one replaces.
static class Here
{
    /// The launcher's own folder; made at the first read, since the lock lives in it.
    public static string Data { get; } = Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "MIRALOR")).FullName;

    /// Arguments behind --replace are the order for the next start, not this one's.
    public static bool Has(string flag) => Environment.GetCommandLineArgs().Skip(1).TakeWhile(a => a != "--replace").Contains(flag);

    public static string Version { get; } = typeof(Here).Assembly.GetName().Version!.ToString(3);

    /// Which build this is, as the line names launchers: "linux-x64", "win-x64".
    public static string Kind => RuntimeInformation.RuntimeIdentifier;

    /// Which game build this system takes.
    public static string Os => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

    public static string SystemLanguage() => CultureInfo.CurrentUICulture.Name;

    /// Outside Data, which removing the launcher deletes.
    public static string UsualGame => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games", "MIRALOR");

    public static bool GameRuns(string root, string start)
    {
        var file = Path.GetFullPath(Path.Combine(root, start));
        foreach (var p in Process.GetProcesses())
            using (p)
                try { if (string.Equals(p.MainModule?.FileName, file, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return true; }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { }   // another user's, or gone
        return false;
    }

    public static void StartGame(string root, string start)
    {
        var file = Path.Combine(root, start);
        Runnable(file);   // the installer writes no run bit
        Process.Start(new ProcessStartInfo(file) { WorkingDirectory = root, UseShellExecute = false })!.Dispose();
    }

    public static void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) { Log.Write("open " + target + ": " + e.Message); }
    }

    /// The game's own logs, from the folder config.json names.
    public static IEnumerable<string> GameLogs()
    {
        var game = Config.Load().Game;
        return game.Length > 0 && Directory.Exists(game) ? Directory.GetFiles(game, "*.log") : [];
    }

    /// Only a launcher published as one file can be swapped; under dotnet run it is a library.
    public static bool CanReplace => string.IsNullOrEmpty(typeof(Here).Assembly.Location) && Environment.ProcessPath is not null;

    /// Where the launcher lives once settled.
    static string Place => Path.Combine(Data, OperatingSystem.IsWindows() ? "MIRALOR.Launcher.exe" : "MIRALOR.Launcher");

    static string[] Args => Environment.GetCommandLineArgs()[1..];

    /// Starts the new file, which waits for this process to end and takes its place.
    public static void Replace(string file)
    {
        Runnable(file);
        Process.Start(file, ["--replace", Environment.ProcessPath!, Environment.ProcessId.ToString(), .. Args]).Dispose();
    }

    public static void TakePlace(string place, int pid, string[] order)
    {
        try { using var old = Process.GetProcessById(pid); old.WaitForExit(); }
        catch (ArgumentException) { }   // already gone
        // The old file may stay held for a moment after its process ends.
        for (int tries = 0; ; tries++)
            try { File.Copy(Environment.ProcessPath!, place, true); break; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException && tries < 20) { Thread.Sleep(250); }
        Runnable(place);
        Process.Start(place, order).Dispose();
    }

    /// A launcher started from anywhere but its place moves in there and hands over.
    public static bool Settle()
    {
        if (!CanReplace || Path.GetFullPath(Environment.ProcessPath!) == Place) return false;
        if (!File.Exists(Place))
        {
            File.Copy(Environment.ProcessPath!, Place);
            Runnable(Place);
        }
        Process.Start(Place, Args).Dispose();
        return true;
    }

    public static void Tidy()
    {
        try { File.Delete(Path.Combine(Data, "launcher.new")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }   // still running: the next start takes it
    }

    /// The launcher's copy lives in Data, so removing Data removes both.
    public static void Remove()
    {
        if (OperatingSystem.IsWindows())   // a running file and the held lock can't go while this process lives
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 3 /nobreak >nul & rmdir /s /q \"{Data}\"") { CreateNoWindow = true })!.Dispose();
        else Directory.Delete(Data, true);
    }

    static void Runnable(string file)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(file, File.GetUnixFileMode(file) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }

    extension(Channel c)
    {
        /// The line names a newer launcher than this one.
        public bool Outdated => System.Version.TryParse(c.Needs, out var n) && n > System.Version.Parse(Here.Version);
    }
}
