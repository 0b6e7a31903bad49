/*
 * Round-trips AppSettings through SettingsService and checks that a missing or unparsable file
 * falls back to defaults. The static file path is pointed at a fresh temp folder per test and
 * restored on dispose, so the tests never touch the real settings file.
 */
using LanteRa.Core;
using LanteRa.Settings;

namespace LanteRa.Tests;

public class SettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lantera_settings_").FullName;
    private readonly string _oldPath = SettingsService.FilePath;

    /// <summary>
    /// The LanteRa subfolder does not exist yet, so Save has to create it and the first Load sees
    /// no file.
    /// </summary>
    public SettingsTests() => SettingsService.FilePath = Path.Combine(_dir, "LanteRa", "settings.json");

    public void Dispose()
    {
        SettingsService.FilePath = _oldPath;
        // Deletes recursively, removing whatever Save wrote under the temp folder.
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var s = new AppSettings { OutputMode = AudioOutputMode.Asio, NativeDacMarginMs = 350, DefaultSaveFolder = "/x" };
        s.AsioOutputChannelOffsets["Drv"] = 2;
        s.Shortcuts.PlayPause = "Ctrl+P";
        s.AddRecentFile("a.wav");
        s.AddRecentFile("b.wav");
        // Re-adding a.wav keeps one copy. The list of a, b, a must load back as a.wav then b.wav.
        s.AddRecentFile("a.wav");
        SettingsService.Save(s);

        var l = SettingsService.Load();
        Assert.Equal(AudioOutputMode.Asio, l.OutputMode);
        Assert.Equal(350, l.NativeDacMarginMs);
        Assert.Equal("/x", l.DefaultSaveFolder);
        Assert.Equal(2, l.AsioOutputChannelOffsets["Drv"]);
        Assert.Equal("Ctrl+P", l.Shortcuts.PlayPause);
        Assert.Equal(new[] { "a.wav", "b.wav" }, l.RecentFiles);
    }

    [Fact]
    public void CorruptOrMissingFileLoadsDefaults()
    {
        // With no file written yet, Load returns 200 for the DAC margin.
        Assert.Equal(200, SettingsService.Load().NativeDacMarginMs);
        // Writes broken JSON to the exact path Load reads, creating its folder first.
        File.WriteAllText(Directory.CreateDirectory(Path.GetDirectoryName(SettingsService.FilePath)!).FullName + "/settings.json", "{ not json");
        var l = SettingsService.Load();
        Assert.Equal(new AppSettings().NativeDacMarginMs, l.NativeDacMarginMs);
        Assert.Equal("Space", l.Shortcuts.PlayPause);
    }
}
