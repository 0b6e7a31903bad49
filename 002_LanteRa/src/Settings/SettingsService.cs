using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace LanteRa.Settings;

/// <summary>
/// Keeps <see cref="AppSettings"/> as JSON in the user's application-data folder under LanteRa.
/// A missing or unreadable file loads the defaults.
/// </summary>
public static class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>The settings file. Settable so that a test never touches the user's own file.</summary>
    public static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanteRa", "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Settings] load failed, using defaults: {ex.Message}");
        }
        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, JsonOptions));
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[Settings] save failed: {ex.Message}");
        }
    }
}
