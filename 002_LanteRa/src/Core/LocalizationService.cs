using System.Windows;

namespace LanteRa.Core;

/// <summary>
/// Holds at most one string table from this service in the application's merged dictionaries at a
/// time.
/// </summary>
public static class LocalizationService
{
    private static ResourceDictionary? _currentDictionary;

    /// <summary>
    /// Swaps the active string table. Falls back to "ja" if the requested
    /// language cannot be loaded.
    /// </summary>
    public static void SetLanguage(string lang)
    {
        var packUri = $"pack://application:,,,/Resources/Strings/Strings.{lang}.xaml";
        ResourceDictionary dict;
        try
        {
            dict = new ResourceDictionary { Source = new Uri(packUri, UriKind.Absolute) };
        }
        catch
        {
            // If "ja" itself cannot load, return without touching the merged dictionaries so the
            // previous strings stay visible. This also ends the fallback recursion.
            if (lang == "ja") return;    // hard failure, leave previous dictionary intact
            SetLanguage("ja");
            return;
        }

        // Set only after the dictionary has loaded, so CurrentLanguage never names a table that
        // failed.
        CurrentLanguage = lang;

        var merged = Application.Current.Resources.MergedDictionaries;
        // Remove the previous table before adding the new one, or keys missing from the new table
        // would still resolve to old strings.
        if (_currentDictionary is not null) merged.Remove(_currentDictionary);
        merged.Add(dict);
        _currentDictionary = dict;
    }

    public static string CurrentLanguage { get; private set; } = "ja";

    /// <summary>
    /// Returns the key itself when the resource is missing or is not a string.
    /// </summary>
    public static string GetString(string key) =>
        Application.Current.TryFindResource(key) as string ?? key;
}
