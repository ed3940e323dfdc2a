/*
 * Runs the published launcher as a separate process to check that --replace waits for the old one
 * and copies itself into its place. It also drives MainWindow headless to check the language
 * switch and the remove card. The publish runs dotnet once per test run, and Run reads a process's
 * output to the end before waiting for it to exit.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Miralor.Launcher;

namespace Miralor.Tests;

/// The launcher's own jobs: replacing itself, and the settings and remove cards of its window.
public class SelfTests
{
    /// The launcher published as one file, version 1.0.1, once a run.
    static readonly Lazy<string> Published = new(() =>
    {
        // Publishes the launcher project next to Stand.Stand.Stubs as one framework-dependent file
        // at version 1.0.1. The path returned is the MIRALOR.Launcher file in the output folder.
        var to = Stands.Temp();
        var project = Path.Combine(Stand.Stand.Stubs, "..", "Miralor.Launcher");
        using var p = Process.Start("dotnet", ["publish", project, "-c", "Release", "--use-current-runtime", "--self-contained", "false",
            "-p:PublishSingleFile=true", "-p:IncludeNativeLibrariesForSelfExtract=true", "-p:Version=1.0.1", "-o", to, "-v", "q", "-nologo"]);
        p.WaitForExit();
        return Path.Combine(to, "MIRALOR.Launcher");
    });

    static string Run(string file, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true })!;
        // Reading all output before WaitForExit keeps a full output pipe from blocking the child.
        var said = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return said.Trim();
    }

    [Fact]
    public void Replace_waits_for_the_old_launcher_and_takes_its_place()
    {
        var place = Path.Combine(Stands.Temp(), "MIRALOR.Launcher");
        File.WriteAllText(place, "the old launcher");
        // A process that lives one second, whose id is given to --replace as the launcher to wait
        // for.
        using var old = Process.Start("sleep", "1");
        Run(Published.Value, "--replace", place, old.Id.ToString(), "--version");
        Assert.True(old.HasExited);
        Assert.Equal(File.ReadAllBytes(Published.Value), File.ReadAllBytes(place));
        // The copied file now runs and reports the published version.
        Assert.Equal("1.0.1", Run(place, "--version"));
    }

    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void Language_switch_turns_every_text_and_is_remembered()
    {
        Localizer.Ru = false;
        new Config().Save();
        var w = new MainWindow();
        Assert.Equal("Settings", w.Settings.Content);
        Click(w.SetLanguage);
        Assert.Equal("Настройки", w.Settings.Content);
        Assert.Equal("Удалить игру", w.SetRemove.Content);
        Assert.Equal("Минуту", w.Head.Text);
        Localizer.Ru = false;
        // Ru was set back to false, yet a new window still shows Russian, so the window takes its
        // language from the saved Config.
        Assert.Equal("Что нового", new MainWindow().NewsCap.Text);
        Click(w.SetLanguage);
        Assert.Equal("Report a problem", w.ReportLink.Content);
        Assert.Equal("en", Config.Load().Language);
    }

    [AvaloniaFact]
    public void Remove_card_refuses_while_the_game_runs_then_removes_game_and_launcher()
    {
        var config = Stands.Fresh();
        // Off the window's thread: the servers' start waits on it otherwise.
        Task.Run(async () =>
        {
            using var s = new Stands();
            s.Publish("1.0");
            await s.Installed(config);
        }).Wait();
        config.Save();
        File.WriteAllText(Path.Combine(config.Game, "mine.txt"), "the player's");

        var w = new MainWindow();
        Click(w.Settings);
        Click(w.SetRemove);
        Assert.True(w.RemoveCard.IsVisible);
        Here.StartGame(config.Game, "game");
        // While the game runs, removal is refused with a message and nothing is deleted.
        Click(w.RemGo);
        Assert.Equal("Close the game first.", w.RemAbout.Text);
        Stands.EndGame(config.Game);

        Click(w.RemGo);
        // The game's log and the player's file stay; the launcher's Here.Data folder is removed.
        Assert.Equal(["game.log", "mine.txt"], Directory.GetFiles(config.Game).Select(Path.GetFileName).Order());
        Assert.False(Directory.Exists(Here.Data));
    }
}
