/*
 * Provides the equalizer presets: eleven built in code, and user presets kept as one JSON list
 * under a LanteRa folder in the user's application-data directory. Each built-in starts from
 * EqBandSettings.DefaultBands, has a lambda enable and retune a few bands, and carries a resource
 * key for its title instead of a Name. LoadUserPresets and SaveUserPresets read or replace the
 * whole file and swallow every exception. A missing, unreadable or malformed file therefore gives
 * an empty list, and a failed write is lost without notice.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteRa.Core.Dsp
{
    /// <summary>
    /// EQ preset definition. Built-in presets (11 instrument presets) ship
    /// with the application; user presets are saved as JSON under
    /// %APPDATA%\LanteRa\eq_presets.json.
    /// </summary>
    public sealed class EqPreset
    {
        /// <summary>Display name.</summary>
        public string Name { get; set; } = "";
        /// <summary>True for built-in presets shipped with the app.</summary>
        public bool IsBuiltIn { get; set; }
        /// <summary>Resource key for built-in preset name localization.</summary>
        public string ResourceKey { get; set; } = "";
        /// <summary>EQ band settings to load when the preset is selected.</summary>
        public EqBandSettings[] Bands { get; set; } = System.Array.Empty<EqBandSettings>();
    }

    public static class EqPresetService
    {
        private static readonly string PresetsDir = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "LanteRa");
        private static readonly string PresetsPath = Path.Combine(PresetsDir, "eq_presets.json");

        /// <summary>
        /// IncludeFields is required because EqBandSettings has public fields, which
        /// System.Text.Json skips by default. The enum converter writes EqBandType as names instead
        /// of numbers.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            IncludeFields = true,
            Converters = { new JsonStringEnumConverter() },
        };

        /// <summary>Built-in instrument presets in display order.</summary>
        public static List<EqPreset> GetBuiltIns()
        {
            // List order is display order, and each key supplies the preset's localized title.
            return new List<EqPreset>
            {
                Make("EqPreset_VocalMale", VocalMale()),
                Make("EqPreset_VocalFemale", VocalFemale()),
                Make("EqPreset_AcousticGuitar", AcousticGuitar()),
                Make("EqPreset_Piano", Piano()),
                Make("EqPreset_Bass", Bass()),
                Make("EqPreset_Brighten", Brighten()),
                Make("EqPreset_Warm", Warm()),
                Make("EqPreset_Presence", Presence()),
                Make("EqPreset_DeMud", DeMud()),
                Make("EqPreset_LowCut", LowCut()),
                Make("EqPreset_Telephone", Telephone()),
            };
        }

        private static EqPreset Make(string resourceKey, EqBandSettings[] bands) => new()
        {
            ResourceKey = resourceKey,
            Bands = bands,
            IsBuiltIn = true,
        };

        // ── Instrument preset definitions ──────────────────────────────
        // Each starts with DefaultBands() (all bands off), then tweaks.
        // Band order: [0]HPF [1]LowShelf [2]Low-Mid Bell [3]Hi-Mid Bell
        //             [4]Hi-Mid Bell [5]Hi-Mid Bell [6]HighShelf [7]LPF

        private static EqBandSettings[] FromDefault(System.Action<EqBandSettings[]> tweak)
        {
            // DefaultBands returns a fresh array, so each preset edits only its own copy.
            var b = EqBandSettings.DefaultBands();
            // The elements are structs, so b[i].Field assignments inside the lambda write straight
            // into the array slots.
            tweak(b);
            return b;
        }

        /// <summary>
        /// HPF at 80 Hz, 2 dB cut at the default 200 Hz bell, +2 dB at 3 kHz, +1.5 dB shelf at the
        /// default 10 kHz.
        /// </summary>
        private static EqBandSettings[] AcousticGuitar() => FromDefault(b =>
        {
            b[0].Enabled = true; b[0].Frequency = 80;
            b[2].Enabled = true; b[2].GainDb = -2;
            b[4].Enabled = true; b[4].Frequency = 3000; b[4].GainDb = 2;
            b[6].Enabled = true; b[6].GainDb = 1.5;
        });

        /// <summary>
        /// HPF at 80 Hz, 2 dB cut at 250 Hz, and 2 dB lifts at 3 kHz and 8 kHz.
        /// </summary>
        private static EqBandSettings[] VocalMale() => FromDefault(b =>
        {
            b[0].Enabled = true; b[0].Frequency = 80;
            b[2].Enabled = true; b[2].Frequency = 250; b[2].GainDb = -2;
            b[4].Enabled = true; b[4].Frequency = 3000; b[4].GainDb = 2;
            b[5].Enabled = true; b[5].Frequency = 8000; b[5].GainDb = 2;
        });

        /// <summary>
        /// HPF at 100 Hz, 2 dB cut at 400 Hz, +2 dB at 5 kHz, and +2 dB high shelf at 10 kHz.
        /// </summary>
        private static EqBandSettings[] VocalFemale() => FromDefault(b =>
        {
            b[0].Enabled = true; b[0].Frequency = 100;
            b[2].Enabled = true; b[2].Frequency = 400; b[2].GainDb = -2;
            b[4].Enabled = true; b[4].Frequency = 5000; b[4].GainDb = 2;
            b[6].Enabled = true; b[6].GainDb = 2;
        });

        /// <summary>
        /// HPF at 50 Hz, 1 dB cut at 500 Hz, and +1.5 dB at the default 6 kHz bell.
        /// </summary>
        private static EqBandSettings[] Piano() => FromDefault(b =>
        {
            b[0].Enabled = true; b[0].Frequency = 50;
            b[3].Enabled = true; b[3].Frequency = 500; b[3].GainDb = -1;
            b[5].Enabled = true; b[5].GainDb = 1.5;
        });

        /// <summary>
        /// HPF enabled at its default 30 Hz, +2 dB low shelf at 80 Hz, and +1 dB at 800 Hz.
        /// </summary>
        private static EqBandSettings[] Bass() => FromDefault(b =>
        {
            b[0].Enabled = true; b[0].Frequency = 30;
            b[1].Enabled = true; b[1].GainDb = 2;
            b[3].Enabled = true; b[3].GainDb = 1;
        });

        private static EqBandSettings[] LowCut() => FromDefault(b =>
        {
            b[0].Enabled = true; b[0].Frequency = 80;
        });

        private static EqBandSettings[] Brighten() => FromDefault(b =>
        {
            b[6].Enabled = true; b[6].Frequency = 8000; b[6].GainDb = 3;
        });

        private static EqBandSettings[] Warm() => FromDefault(b =>
        {
            b[2].Enabled = true; b[2].GainDb = 2;
        });

        private static EqBandSettings[] Presence() => FromDefault(b =>
        {
            b[4].Enabled = true; b[4].Frequency = 3000; b[4].GainDb = 2.5;
        });

        private static EqBandSettings[] DeMud() => FromDefault(b =>
        {
            b[2].Enabled = true; b[2].Frequency = 250; b[2].GainDb = -3;
        });

        /// <summary>
        /// Only the HPF at 300 Hz and the LPF at 3 kHz are on, both at Q 0.707, which keeps roughly
        /// the 300 Hz to 3 kHz band.
        /// </summary>
        private static EqBandSettings[] Telephone() => FromDefault(b =>
        {
            b[0].Enabled = true; b[0].Frequency = 300;
            b[7].Enabled = true; b[7].Frequency = 3000;
        });

        // ── Persistence ────────────────────────────────────────────────

        public static List<EqPreset> LoadUserPresets()
        {
            try
            {
                if (!File.Exists(PresetsPath))
                    return new List<EqPreset>();
                string json = File.ReadAllText(PresetsPath);
                var list = JsonSerializer.Deserialize<List<EqPreset>>(json, JsonOptions)
                           ?? new List<EqPreset>();
                // Whatever the file holds, loaded presets become user presets with no resource
                // key, so they are saved back later and shown by Name.
                foreach (var p in list) { p.IsBuiltIn = false; p.ResourceKey = ""; }
                return list;
            }
            catch (System.Exception) { return new List<EqPreset>(); }
        }

        public static void SaveUserPresets(IEnumerable<EqPreset> presets)
        {
            try
            {
                Directory.CreateDirectory(PresetsDir);
                var list = new List<EqPreset>();
                // Built-ins are filtered out here, so callers may pass the full combined list.
                foreach (var p in presets)
                    if (!p.IsBuiltIn) list.Add(p);
                string json = JsonSerializer.Serialize(list, JsonOptions);
                // Replaces the whole file, so any user preset left out of the argument is gone
                // from disk.
                File.WriteAllText(PresetsPath, json);
            }
            catch (System.Exception) { }
        }
    }
}
