/*
 * Pins how Localizer writes sizes and durations in English and Russian, and checks that a damaged
 * config file loads as defaults.
 */
using Miralor.Launcher;

namespace Miralor.Tests;

/// The launcher's own rules: sizes and times as the player reads them, and its memory.
public class LauncherTests
{
    [Fact]
    public void Localizer_writes_sizes_and_times()
    {
        // Ru is static and shared by other tests, so it is restored in finally.
        var was = Localizer.Ru;
        try
        {
            Localizer.Ru = false;
            Assert.Equal("5.0 MB", Localizer.Size(5 << 20));
            Assert.Equal("50 MB", Localizer.Size(50L << 20));
            Assert.Equal("1.5 GB", Localizer.Size(1536L << 20));
            // Durations as expected here: 0.2 s shows as 1 s, 90 s as 2 min, and 3700 s as 1 h 1
            // min.
            Assert.Equal("1 s", Localizer.Time(0.2));
            Assert.Equal("2 min", Localizer.Time(90));
            Assert.Equal("1 h 1 min", Localizer.Time(3700));
            Localizer.Ru = true;
            Assert.Equal("1,5 ГБ", Localizer.Size(1536L << 20));
            Assert.Equal("2 мин", Localizer.Time(90));
        }
        finally { Localizer.Ru = was; }
    }

    [Fact]
    public void Config_forgets_a_damaged_file()
    {
        new Config { Game = "/somewhere", Auto = false }.Save();
        Assert.Equal("/somewhere", Config.Load().Game);
        // Cut-off JSON: Load must give defaults instead of throwing, with an empty Game and Auto
        // on.
        File.WriteAllText(Path.Combine(Here.Data, "config.json"), "{\"game\": \"/somewh");
        var c = Config.Load();
        Assert.Equal("", c.Game);
        Assert.True(c.Auto);
    }
}
