using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Miralor.Files;

namespace Miralor.Launcher;

/// The application: its theme and styles come from App.axaml, and its one window is MainWindow.
public sealed partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}

/// The player's language: Russian where the system speaks Russian, Ukrainian,
/// Belarusian or Kazakh, English everywhere else.
internal static class Localizer
{
    /// <summary>
    /// Read once, when the type is first touched; changing it later changes every string picked
    /// after that.
    /// </summary>
    public static bool Ru = SpeaksRussian(CultureName());

    /// <summary>
    /// Only the first two letters count, so "ru-RU" and "uk-UA" both pick Russian, and a name
    /// shorter than two letters picks English.
    /// </summary>
    private static bool SpeaksRussian(string name) =>
        name.Length >= 2 && name[..2] is "ru" or "uk" or "be" or "kk";

    private static string CultureName() => Here.SystemLanguage();

    public static string Pick(string ru, string en) => Ru ? ru : en;

    public static string Size(long bytes)
    {
        // A megabyte here is 1,048,576 bytes.
        var mb = bytes / 1_048_576.0;
        // From 1000 MB up the size is shown in gigabytes: 1500 MB reads "1.5 GB". From 10 to 999
        // MB it is a whole number, and below 10 MB it has one decimal.
        var number = mb >= 1000 ? (mb / 1024).ToString("0.0", CultureInfo.InvariantCulture)
            : mb >= 10 ? mb.ToString("0", CultureInfo.InvariantCulture)
            : mb.ToString("0.0", CultureInfo.InvariantCulture);
        // Russian writes the decimal point as a comma: "1,5 ГБ".
        return (Ru ? number.Replace('.', ',') : number) + " " + (mb >= 1000 ? Pick("ГБ", "GB") : Pick("МБ", "MB"));
    }

    public static string Time(double seconds)
    {
        // Rounded up, so 0.2 s shows as "1 s" and a wait never shows as zero.
        var s = (int)Math.Ceiling(seconds);
        // From an hour up, minutes round down: 3700 s reads "1 h 1 min". Under an hour they round
        // up: 90 s reads "2 min".
        if (s >= 60) return s >= 3600 ? s / 3600 + Pick(" ч ", " h ") + s % 3600 / 60 + Pick(" мин", " min")
            : (s + 59) / 60 + Pick(" мин", " min");
        return s + Pick(" с", " s");
    }
}

/// What the launcher thinks, kept where a crash leaves it: a player who
/// writes in can say what he saw.
internal static class Log
{
    private static readonly object Lock = new();

    public static string File => System.IO.Path.Combine(Here.Data, "launcher.log");

    public static void Write(string what)
    {
        // Writes come from the UI and from pulse timer threads, so the lock stops the rotation and
        // the appends from mixing.
        lock (Lock)
        {
            try
            {
                var file = new System.IO.FileInfo(File);
                // Past 512 KB the log moves to launcher.log.old and replaces any older copy there.
                // That keeps at most two files on disk.
                if (file.Exists && file.Length > 512 * 1024) file.MoveTo(File + ".old", true);
                System.IO.File.AppendAllText(File, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {what}\n");
            }
            // A log that cannot be written is no reason to stop.
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { }
        }
    }
}
