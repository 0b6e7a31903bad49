using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LanteRa.Core;

namespace LanteRa.Views;

public partial class SaveAsDialog : Window
{
    /// <summary>
    /// Matches a trailing "_&lt;n&gt;bit" that may be preceded by one more "_&lt;n&gt;" group, so
    /// re-saving "take_24bit" or "take_2_24bit" starts again from "take" instead of stacking
    /// suffixes.
    /// </summary>
    private const string SavedSuffixPattern = @"(_\d+)?_\d+bit$";

    public string SelectedFilePath { get; private set; } = "";
    public bool SelectedDither { get; private set; }
    public int SelectedBitDepth { get; private set; } = 16;

    private string _baseName = "";
    private string _baseDir = "";
    private bool _initialized;
    private readonly int _sourceBitDepth;

    /// <summary>
    /// Setting SelectedIndex below fires the SelectionChanged handlers while _initialized is still
    /// false, so they return early; the constraint, dither and path updates then run once, in
    /// order, after the flag is set.
    /// </summary>
    public SaveAsDialog(string defaultPath, int currentBitDepth, AudioFormat currentFormat)
    {
        InitializeComponent();

        _sourceBitDepth = currentBitDepth;
        _baseDir = Path.GetDirectoryName(defaultPath) ?? "";
        string originalName = Path.GetFileNameWithoutExtension(defaultPath);
        _baseName = System.Text.RegularExpressions.Regex.Replace(originalName, SavedSuffixPattern, "");

        CmbFormat.SelectedIndex = currentFormat switch
        {
            AudioFormat.Flac => 1,
            AudioFormat.Alac => 2,
            _ => 0
        };

        // An unlisted source depth such as 8 falls back to the first item, 16-bit.
        SelectComboByTag(CmbBitDepth, currentBitDepth.ToString());
        _initialized = true;
        ApplyFormatConstraints();
        UpdateDitherVisibility();
        UpdateFilePath();
    }

    private void UpdateDitherVisibility()
    {
        if (!_initialized) return;
        int targetBits = 16;
        if (CmbBitDepth.SelectedItem is ComboBoxItem comboItem)
            if (int.TryParse(comboItem.Tag?.ToString(), out int b)) targetBits = b;
        // Dither is offered only when going down to 16 bits from some other depth; a 16-bit source
        // saved at 16 bits shows no checkbox.
        ChkDither.Visibility = (targetBits == 16 && _sourceBitDepth != 16)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void SelectComboByTag(ComboBox combo, string tag)
    {
        for (int i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem cbi && (cbi.Tag?.ToString() == tag))
            {
                combo.SelectedIndex = i;
                return;
            }
        }
        combo.SelectedIndex = 0;
    }

    private void UpdateFilePath()
    {
        if (!_initialized) return;

        string ext = "wav";
        if (CmbFormat.SelectedItem is ComboBoxItem formatItem)
            ext = formatItem.Tag?.ToString() ?? "wav";

        int targetBits = 16;
        if (CmbBitDepth.SelectedItem is ComboBoxItem comboItem)
            if (int.TryParse(comboItem.Tag?.ToString(), out int b)) targetBits = b;

        string suffix = "";
        // The depth suffix is added only when the depth changes: a 24-bit "take" saved at 16 bits
        // becomes "take_16bit.flac", and saved at 24 bits stays "take.flac".
        if (targetBits != _sourceBitDepth)
            suffix += $"_{targetBits}bit";

        string fileName = _baseName + suffix + "." + ext;
        TxtFilePath.Text = Path.Combine(_baseDir, fileName);
    }

    /// <summary>
    /// Only WAV offers 32-bit float. When switching to FLAC or ALAC while 32 is selected, the
    /// selection moves to 24 before the item is hidden, so a hidden choice can never stay selected.
    /// </summary>
    private void ApplyFormatConstraints()
    {
        string ext = (CmbFormat.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "wav";
        var float32Item = CmbBitDepth.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == "32");
        if (float32Item != null)
        {
            bool isWav = ext == "wav";
            if (!isWav && CmbBitDepth.SelectedItem == float32Item)
                SelectComboByTag(CmbBitDepth, "24");
            float32Item.Visibility = isWav ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void OnFormatChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized) return;
        ApplyFormatConstraints();
        UpdateDitherVisibility();
        UpdateFilePath();
    }

    /// <summary>
    /// No _initialized guard is needed here, because both callees check the flag themselves.
    /// </summary>
    private void OnBitDepthChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateDitherVisibility();
        UpdateFilePath();
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        string ext = "wav";
        if (CmbFormat.SelectedItem is ComboBoxItem formatItem)
            ext = formatItem.Tag?.ToString() ?? "wav";

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = ext switch { "flac" => "FLAC File|*.flac", "m4a" => "ALAC File|*.m4a", _ => "WAV File|*.wav" },
            Title = LocalizationService.GetString("SaveAs_Title"),
            FileName = Path.GetFileName(TxtFilePath.Text)
        };

        string? dlgDir = Path.GetDirectoryName(TxtFilePath.Text);
        if (!string.IsNullOrEmpty(dlgDir) && Directory.Exists(dlgDir))
            dlg.InitialDirectory = dlgDir;

        if (dlg.ShowDialog() == true)
        {
            // The chosen name is stripped of its depth suffix the same way as the default path,
            // and then rebuilt from the current combo selections, so the extension always follows
            // the Format combo.
            _baseDir = Path.GetDirectoryName(dlg.FileName) ?? "";
            _baseName = System.Text.RegularExpressions.Regex.Replace(
                Path.GetFileNameWithoutExtension(dlg.FileName), SavedSuffixPattern, "");
            UpdateFilePath();
        }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtFilePath.Text))
        {
            MessageBox.Show(LocalizationService.GetString("SaveAs_NoPath"), LocalizationService.GetString("SaveAs_Title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SelectedFilePath = TxtFilePath.Text;
        // If nothing is selected, SelectedBitDepth keeps its default of 16.
        if (CmbBitDepth.SelectedItem is ComboBoxItem comboItem)
            SelectedBitDepth = int.Parse(comboItem.Tag?.ToString() ?? "16");
        // A checked but hidden box does not count, so SelectedDither is true only when dither was
        // actually offered.
        SelectedDither = ChkDither.Visibility == Visibility.Visible && ChkDither.IsChecked == true;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
