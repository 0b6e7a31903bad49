/*
 * Describes a reverb setting (impulse-response name, pre-delay, dry and wet gain in dB, and
 * decay). The user's own settings are kept as an indented JSON list in reverb_presets.json under
 * the LanteRa application-data folder. GetBuiltIns builds five fixed presets on each call, while
 * LoadUserPresets and SaveUserPresets read or replace the whole file. IsBuiltIn is JsonIgnore, so
 * it never reaches the file. Every I/O or parse error is swallowed: loading then returns an empty
 * list and saving does nothing.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteRa.Core.Dsp
{
    /// <summary>
    /// A saved reverb configuration: which IR file to use, pre-delay,
    /// dry/wet mix, and decay (feedback gain). IsBuiltIn presets are
    /// never saved to disk.
    /// </summary>
    public sealed class ReverbPreset
    {
        /// <summary>Display name.</summary>
        public string Name { get; set; } = "";
        /// <summary>IR name.</summary>
        public string IrName { get; set; } = "";
        /// <summary>Pre-delay in milliseconds.</summary>
        public float PreDelayMs { get; set; } = 0;
        /// <summary>Dry path gain in dB.</summary>
        public float DryDb { get; set; } = 0;
        /// <summary>Wet path gain in dB.</summary>
        public float WetDb { get; set; } = 0;
        /// <summary>Feedback gain 0..1.</summary>
        public float Decay { get; set; } = 1.0f;
        /// <summary>True for presets shipped with the application. User
        /// presets are saved as JSON on disk.</summary>
        [JsonIgnore]
        public bool IsBuiltIn { get; set; }
    }

    public static class ReverbPresetService
    {
        private static readonly string PresetsDir = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "LanteRa");
        private static readonly string PresetsPath = Path.Combine(PresetsDir, "reverb_presets.json");

        /// <summary>
        /// No field or enum options are needed, because ReverbPreset exposes only simple public
        /// properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
        };

        /// <summary>The 5 built-in presets shipped with LanteRa.</summary>
        public static List<ReverbPreset> GetBuiltIns()
        {
            // New objects on each call, so callers may edit them. All five keep dry at 0 dB and
            // decay at 1.0, and differ only in IR, pre-delay (8 to 50 ms) and wet level (-28 to
            // -26 dB).
            return new List<ReverbPreset>
            {
                new ReverbPreset
                {
                    Name       = "Room",
                    IrName     = "Large Room",
                    PreDelayMs = 8,
                    DryDb      = 0,
                    WetDb      = -28,
                    Decay      = 1.0f,
                    IsBuiltIn  = true,
                },
                new ReverbPreset
                {
                    Name       = "Plate",
                    IrName     = "Large Plate",
                    PreDelayMs = 15,
                    DryDb      = 0,
                    WetDb      = -28,
                    Decay      = 1.0f,
                    IsBuiltIn  = true,
                },
                new ReverbPreset
                {
                    Name       = "Ambience",
                    IrName     = "Large Ambience",
                    PreDelayMs = 15,
                    DryDb      = 0,
                    WetDb      = -26,
                    Decay      = 1.0f,
                    IsBuiltIn  = true,
                },
                new ReverbPreset
                {
                    Name       = "Hall",
                    IrName     = "Medium Hall",
                    PreDelayMs = 30,
                    DryDb      = 0,
                    WetDb      = -27,
                    Decay      = 1.0f,
                    IsBuiltIn  = true,
                },
                new ReverbPreset
                {
                    Name       = "Church",
                    IrName     = "Large Church",
                    PreDelayMs = 50,
                    DryDb      = 0,
                    WetDb      = -26,
                    Decay      = 1.0f,
                    IsBuiltIn  = true,
                },
            };
        }

        // ── Persistence ────────────────────────────────────────────────

        public static List<ReverbPreset> LoadUserPresets()
        {
            try
            {
                if (!File.Exists(PresetsPath))
                    return new List<ReverbPreset>();

                string json = File.ReadAllText(PresetsPath);
                // A file holding the JSON literal null deserializes to null, which is replaced by
                // an empty list.
                var list = JsonSerializer.Deserialize<List<ReverbPreset>>(json, JsonOptions)
                           ?? new List<ReverbPreset>();
                // IsBuiltIn never comes from the file, but it is cleared anyway so every loaded
                // preset counts as a user preset.
                foreach (var p in list) p.IsBuiltIn = false;
                return list;
            }
            catch (System.Exception) { return new List<ReverbPreset>(); }
        }

        public static void SaveUserPresets(IEnumerable<ReverbPreset> presets)
        {
            try
            {
                Directory.CreateDirectory(PresetsDir);

                // Only persist non-built-in presets
                var list = new List<ReverbPreset>();
                // Built-ins are skipped, so the combined built-in plus user list can be passed
                // directly.
                foreach (var p in presets)
                    if (!p.IsBuiltIn) list.Add(p);

                string json = JsonSerializer.Serialize(list, JsonOptions);
                // Overwrites the whole file; a user preset missing from the argument is lost after
                // this call.
                File.WriteAllText(PresetsPath, json);
            }
            catch (System.Exception) { }
        }
    }
}
