using LanteRa.Core;

namespace LanteRa.Settings;

/// <summary>
/// User settings kept between sessions by <see cref="SettingsService"/>. Defaults are values that
/// the settings dialog's sliders and combos offer, so Reset lands on a selectable item.
/// </summary>
public class AppSettings
{
    /// <summary>Most recent files kept in <see cref="RecentFiles"/>.</summary>
    private const int MaxRecentFiles = 10;

    public AudioOutputMode OutputMode { get; set; } = AudioOutputMode.WasapiShared;
    public PlaybackMode PlaybackMode { get; set; } = PlaybackMode.Resample;
    public int ResampleOutputSampleRate { get; set; } = 48000;
    public int NativeDacMarginMs { get; set; } = 200;
    public string? AsioDriverName { get; set; }
    /// <summary>Output channel offset per ASIO driver name.</summary>
    public Dictionary<string, int> AsioOutputChannelOffsets { get; set; } = new();
    public string? WasapiOutputDeviceId { get; set; }
    public FadeCurveType FadeCurve { get; set; } = FadeCurveType.Linear;
    /// <summary>Seconds shown when a file opens; 0 shows the whole file.</summary>
    public int InitialViewSeconds { get; set; } = 10;
    /// <summary>Empty means the folder of the input file.</summary>
    public string DefaultSaveFolder { get; set; } = "";
    public bool UseWarmPreflightPool { get; set; } = true;
    /// <summary>Newest first, no repeats.</summary>
    public List<string> RecentFiles { get; set; } = new();
    public ShortcutSettings Shortcuts { get; set; } = new();

    public void AddRecentFile(string path)
    {
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        if (RecentFiles.Count > MaxRecentFiles)
            RecentFiles.RemoveRange(MaxRecentFiles, RecentFiles.Count - MaxRecentFiles);
    }
}
