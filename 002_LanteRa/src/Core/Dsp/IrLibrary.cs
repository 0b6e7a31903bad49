using System.IO;

namespace LanteRa.Core.Dsp;

/// <summary>
/// The impulse responses shipped beside the app under Resources/IR, grouped by category. The
/// display names are the ones the built-in reverb presets name (ReverbPreset.IrName).
/// </summary>
public static class IrLibrary
{
    public enum Category { Room, Plate, Ambience, Hall, Church }

    public sealed record Preset(Category Category, string DisplayName, string FilePath);

    private static readonly (Category Category, string DisplayName, string FileName)[] Entries =
    [
        (Category.Room, "Large Room", "LargeRoom.wav"),
        (Category.Plate, "Large Plate", "LargePlate.wav"),
        (Category.Ambience, "Large Ambience", "LargeAmbience.wav"),
        (Category.Hall, "Medium Hall", "MediumHall.wav"),
        (Category.Church, "Large Church", "LargeChurch.wav"),
    ];

    /// <summary>All presets, each category's entries next to each other.</summary>
    public static IReadOnlyList<Preset> GetAll() =>
        Entries.Select(e => new Preset(e.Category, e.DisplayName,
            Path.Combine(AppContext.BaseDirectory, "Resources", "IR", e.FileName))).ToList();
}
