/*
 * Checks the Japanese and English string tables against each other and against the keys the
 * sources use. Table loads a XAML resource dictionary into key and text pairs, and UsedKeys scans
 * the C# and XAML sources under Src for key names. The first test needs identical key sets and
 * every used key present and non-blank. The second checks that format strings hold exactly the
 * placeholders their callers fill.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LanteRa.Core.Dsp;

namespace LanteRa.Tests;

public class StringTableTests
{
    private static readonly string Src = Path.Combine(Helper.RepoRoot, "002_LanteRa", "src");
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    /// <summary>
    /// Keys come from each element's x:Key and values from its text. ToDictionary throws on a
    /// repeated key, so a duplicate fails the test.
    /// </summary>
    private static Dictionary<string, string> Table(string lang) =>
        XDocument.Load(Path.Combine(Src, "Resources", "Strings", $"Strings.{lang}.xaml")).Root!.Elements()
            .ToDictionary(e => (string)e.Attribute(X + "Key")!, e => e.Value);

    /// <summary>
    /// Keys named in the sources: quoted Prefix_Name literals in C# (GetString, SetResourceReference,
    /// Resources[...], key tables and switches), DynamicResource in XAML, and the keys built in
    /// code for every value they can take.
    /// </summary>
    private static HashSet<string> UsedKeys()
    {
        var keys = new HashSet<string>();
        foreach (var file in Directory.EnumerateFiles(Src, "*.*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(Src, file);
            // Build output and the string tables themselves are skipped, so the table keys do not
            // count as uses.
            if (rel.StartsWith("bin") || rel.StartsWith("obj") || rel.StartsWith(Path.Combine("Resources", "Strings"))) continue;
            var text = File.ReadAllText(file);
            if (file.EndsWith(".cs"))
                keys.UnionWith(Regex.Matches(text, "(?<![$@])\"([A-Z][A-Za-z0-9]*_[A-Za-z0-9_]+)\"").Select(m => m.Groups[1].Value));
            else if (file.EndsWith(".xaml"))
                keys.UnionWith(Regex.Matches(text, @"DynamicResource\s+([A-Za-z0-9_]+)").Select(m => m.Groups[1].Value));
        }
        // These keys are built at run time from the category name, so one is added for every enum
        // value.
        keys.UnionWith(Enum.GetNames<IrLibrary.Category>().Select(c => $"Reverb_Cat_{c}"));
        return keys;
    }

    [Fact]
    public void BothTablesHoldEveryUsedKeyAndTheSameKeys()
    {
        var ja = Table("ja");
        var en = Table("en");
        // Both languages must have the same key set, so checking used keys against ja also covers
        // en.
        Assert.Equal(ja.Keys.Order(), en.Keys.Order());
        var used = UsedKeys();
        // A known key must be found, which shows the scan itself still matches something.
        Assert.Contains("Shortcut_ToggleSpectrogram", used);
        // Only missing keys fail. Keys in the tables that no source uses are allowed.
        Assert.Empty(used.Except(ja.Keys));
        Assert.All(ja.Concat(en), kv => Assert.False(string.IsNullOrWhiteSpace(kv.Value), kv.Key));
    }

    [Theory]
    [InlineData("NoiseReduction_TooShort", 1)]
    [InlineData("SaveAs_FilesWritten", 1)]
    [InlineData("SaveAs_OverwriteConfirm", 1)]
    [InlineData("Shortcut_Duplicate_Confirm", 2)]
    [InlineData("Normalize_Error", 1)]
    [InlineData("Dialog_AsioNativeSrUnsupported_Message", 2)]
    [InlineData("Compressor_PresetDeleteConfirm", 1)]
    [InlineData("Eq_PresetDeleteConfirm", 1)]
    [InlineData("Reverb_PresetDeleteConfirm", 1)]
    [InlineData("Reverb_PresetIrMissing", 1)]
    [InlineData("Preset_DeleteConfirm", 1)]
    [InlineData("Preset_OverwriteConfirm", 1)]
    [InlineData("Dialog_SaveChanges", 1)]
    public void FormatStringsHoldThePlaceholdersTheirCallersFill(string key, int args)
    {
        foreach (var lang in new[] { "ja", "en" })
        {
            var text = Table(lang)[key];
            // For Shortcut_Duplicate_Confirm with 2 arguments, {0} and {1} must appear and {2}
            // must not.
            for (int i = 0; i < args; i++) Assert.Contains("{" + i + "}", text);
            Assert.DoesNotContain("{" + args + "}", text);
            // string.Format throws FormatException on stray braces or an index beyond the supplied
            // arguments.
            _ = string.Format(text, Enumerable.Repeat((object)"x", args).ToArray());
        }
    }
}
