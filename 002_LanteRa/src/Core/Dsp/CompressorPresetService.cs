using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LanteRa.Core.Dsp;

/// <summary>
/// A named set of Compressor settings.
/// Built-in pre-defined presets use ResourceKey (localized resource key string).
/// User-defined presets use Name (raw string) and IsBuiltIn = false.
/// </summary>
public sealed class CompressorPreset
{
    /// <summary>Built-in: localized resource dictionary key.</summary>
    public string ResourceKey { get; set; } = "";

    /// <summary>User-defined: raw display name.</summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// This is a struct, so every preset keeps its own copy of the settings.
    /// </summary>
    public CompressorSettings Settings { get; set; }

    /// <summary>True for the localized shipped presets, false for user presets.</summary>
    public bool IsBuiltIn { get; set; }
}

/// <summary>
/// Provides the factory built-in compressor presets and persists user-created
/// ones to a JSON file in the user's application data directory.
/// </summary>
public static class CompressorPresetService
{
    /// <summary>
    /// The file sits under the per-user roaming AppData folder.
    /// </summary>
    private static readonly string PresetsDir =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LanteRa");

    private static readonly string PresetsPath =
        Path.Combine(PresetsDir, "compressor_presets.json");

    /// <summary>
    /// IncludeFields is required because CompressorSettings exposes public fields, not properties.
    /// Without it, the settings would serialize as an empty object.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        IncludeFields = true,
    };

    /// <summary>
    /// A new list and new objects are built on every call, so callers may change them without
    /// affecting later calls.
    /// </summary>
    public static List<CompressorPreset> GetBuiltIns() =>
    [
        // 軽く整える
        Make("CompPreset_Gentle",      new CompressorSettings { ThresholdDb = -15, Ratio = 2,  AttackMs = 20,  ReleaseMs = 200, MakeupGainDb = 2,  KneeDb = 6 }),
        // ボーカルを均す
        Make("CompPreset_EvenOut",     new CompressorSettings { ThresholdDb = -18, Ratio = 3,  AttackMs = 15,  ReleaseMs = 150, MakeupGainDb = 3,  KneeDb = 6 }),
        // ボーカル用
        Make("CompPreset_Vocal",       new CompressorSettings { ThresholdDb = -20, Ratio = 3,  AttackMs = 10,  ReleaseMs = 100, MakeupGainDb = 4,  KneeDb = 6 }),
        // 伸ばす音を整える
        Make("CompPreset_Sustain",     new CompressorSettings { ThresholdDb = -25, Ratio = 3,  AttackMs = 50,  ReleaseMs = 300, MakeupGainDb = 5,  KneeDb = 6 }),
        // パンチを強調
        Make("CompPreset_Punch",       new CompressorSettings { ThresholdDb = -16, Ratio = 4,  AttackMs = 25,  ReleaseMs = 80,  MakeupGainDb = 5,  KneeDb = 3 }),
        // 低域を締める
        Make("CompPreset_TightenBass", new CompressorSettings { ThresholdDb = -22, Ratio = 4,  AttackMs = 10,  ReleaseMs = 120, MakeupGainDb = 3,  KneeDb = 3 }),
        // 強めに潰す
        Make("CompPreset_Heavy",       new CompressorSettings { ThresholdDb = -30, Ratio = 6,  AttackMs = 5,   ReleaseMs = 60,  MakeupGainDb = 8,  KneeDb = 3 }),
        // ピークを抑える
        Make("CompPreset_PeakLimit",   new CompressorSettings { ThresholdDb = -6,  Ratio = 10, AttackMs = 0.5, ReleaseMs = 100, MakeupGainDb = 0,  KneeDb = 3 }),
        // 強制的に抑える
        Make("CompPreset_BrickWall",   new CompressorSettings { ThresholdDb = -3,  Ratio = 20, AttackMs = 0.1, ReleaseMs = 50,  MakeupGainDb = 0,  KneeDb = 0 }),
    ];

    /// <summary>
    /// Built-in presets leave Name empty, and their display text comes from ResourceKey.
    /// </summary>
    private static CompressorPreset Make(string resourceKey, CompressorSettings s) => new()
    {
        ResourceKey = resourceKey,
        Settings    = s,
        IsBuiltIn   = true
    };

    /// <summary>Load user-defined presets. Returns an empty list if the file does not exist.</summary>
    public static List<CompressorPreset> LoadUserPresets()
    {
        try
        {
            // A missing file is the normal first-run case and means there are no user presets.
            if (!File.Exists(PresetsPath)) return [];
            var json = File.ReadAllText(PresetsPath);
            // The file text "null" deserializes to null, and that is turned into an empty list.
            var list = JsonSerializer.Deserialize<List<CompressorPreset>>(json, JsonOptions) ?? [];
            // All loaded presets are user presets — consistent with SaveUserPresets which filters built-ins out.
            foreach (var p in list) { p.IsBuiltIn = false; p.ResourceKey = ""; }
            return list;
        }
        catch (Exception)
        {
            // A corrupt or unreadable file is treated the same as having no presets, so an error
            // is never shown.
            return [];
        }
    }

    /// <summary>Save user-defined presets to disk (overwrites the file).</summary>
    public static void SaveUserPresets(IEnumerable<CompressorPreset> presets)
    {
        try
        {
            // Directory.CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(PresetsDir);
            // Only save user-defined presets
            var userPresets = new List<CompressorPreset>();
            foreach (var p in presets)
            {
                // Built-ins are left out so they never end up duplicated in the file after the
                // next load.
                if (!p.IsBuiltIn)
                {
                    userPresets.Add(p);
                }
            }
            // The list is serialized in full before writing, so a serialization failure leaves the
            // existing file unchanged.
            string json = JsonSerializer.Serialize(userPresets, JsonOptions);
            // Any I/O failure below is swallowed, and the presets are silently not saved.
            File.WriteAllText(PresetsPath, json);
        }
        catch (Exception)
        {
        }
    }
}
