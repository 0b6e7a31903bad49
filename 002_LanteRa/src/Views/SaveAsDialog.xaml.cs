/*
 * Builds a save-as path from a default path, a chosen container format and a bit depth, and hands
 * the result back through SelectedFilePath, SelectedBitDepth and SelectedDither once the user
 * confirms. The constructor strips a trailing bit-depth suffix into _baseName and _baseDir. After
 * that, each combo change runs ApplyFormatConstraints, UpdateDitherVisibility and UpdateFilePath
 * in that order, so the bit-depth list is trimmed before the path and the dither box are derived
 * from it. The _initialized flag keeps these methods idle until the constructor has set both
 * combos. An optional callback turns the chosen path into the list of files that will be written,
 * and that list drives both the preview label and the overwrite check.
 */
using System.Collections.Generic;
using System.IO;

namespace LanteRa.Views
{
    using Core;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System;
    using AudioFormat = Core.AudioFormat;
    using WpfMessageBox = System.Windows.MessageBox;

    /// <summary>
    /// 指定したファイル形式・ビット深度で保存するSave Asダイアログ
    /// </summary>
    public partial class SaveAsDialog : Window
    {
        private const string BitDepthSuffixUnit = "bit";
        /// <summary>
        /// Matches only at the end of the name, so "song_24bit" and "song_2_16bit" both reduce to
        /// "song", while "song_24bit_16bit" loses only its last "_16bit".
        /// </summary>
        private const string SavedSuffixPattern = @"(_\d+)?_\d+bit$";

        /// <summary>
        /// Stays false while InitializeComponent and the constructor set SelectedIndex, so the
        /// selection-changed handlers do nothing during that setup.
        /// </summary>
        private bool _initialized;
        private readonly int _sourceBitDepth;
        /// <summary>
        /// Given the path in the text box, returns every full path the save will produce; null
        /// means only that path itself is checked.
        /// </summary>
        private readonly System.Func<string, IReadOnlyList<string>>? _filesWritten;

        /// <summary>
        /// ユーザーが選択した保存先フルパスを取得する
        /// </summary>
        public string SelectedFilePath { get; private set; } = "";

        /// <summary>
        /// ユーザーが選択したビット深度を取得する
        /// </summary>
        public int SelectedBitDepth { get; private set; } = 16;

        /// <summary>
        /// ユーザーがDither ONを選択したか
        /// </summary>
        public bool SelectedDither { get; private set; }

        /// <summary>
        /// The displayed path is rebuilt from these two fields on every format or depth change, so
        /// text typed straight into the box is replaced by the next combo change.
        /// </summary>
        private string _baseName = "";
        private string _baseDir = "";

        public SaveAsDialog(string defaultPath, int currentBitDepth, AudioFormat currentFormat, Func<string, IReadOnlyList<string>>? filesWritten = null, string titleKey = "SaveAs_Title")
        {
            InitializeComponent();
            // タイトルを初期化（言語切り替え対応）
            SetResourceReference(TitleProperty, titleKey);
            _filesWritten = filesWritten;
            _sourceBitDepth = currentBitDepth;

            // A root path yields null here, and the empty string then makes Path.Combine produce a
            // bare file name.
            _baseDir = Path.GetDirectoryName(defaultPath) ?? "";
            var defaultFileName = Path.GetFileNameWithoutExtension(defaultPath);
            // 原作末尾の "_<数字>bit" と保存済みの "_<bit>bit" suffix を除去。
            _baseName = Regex.Replace(defaultFileName, SavedSuffixPattern, "");

            // 現在のフォーマットを選択
            CmbFormat.SelectedIndex = currentFormat switch
            {
                AudioFormat.Flac => 1,
                AudioFormat.Alac => 2,
                _ => 0
            };

            // 現在のビット深度を選択
            SelectComboByTag(CmbBitDepth, currentBitDepth.ToString());

            // Set only after both combos are selected; the three updates then run once explicitly
            // because the earlier selection events returned early.
            _initialized = true;
            ApplyFormatConstraints();
            UpdateDitherVisibility();
            UpdateFilePath();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:未使用のパラメーターを削除", Justification = "<保留中>")]
        /// <summary>
        /// 16bit選択 かつ 元ファイルが16bit以外のときDitherチェックを表示する
        /// </summary>
        private void UpdateDitherVisibility()
        {
            if (!_initialized) return;
            int bitDepth = 16;
            if (CmbBitDepth.SelectedItem is ComboBoxItem bi &&
                int.TryParse(bi.Tag?.ToString(), out var bv)) bitDepth = bv;
            // Example: a 24-bit source with 16 chosen shows the checkbox, while a 16-bit source,
            // or a 24 or 32 choice, hides it; a missing or non-numeric tag counts as 16.
            ChkDither.Visibility = (bitDepth == 16 && _sourceBitDepth != 16)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Picks the first item whose Tag string equals tag; with no match it falls back to index
        /// 0, so an unlisted source depth selects the first bit-depth entry.
        /// </summary>
        private static void SelectComboByTag(ComboBox combo, string tag)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboBoxItem item && item.Tag?.ToString() == tag)
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            combo.SelectedIndex = 0;
        }

        private void UpdateFilePath()
        {
            if(!_initialized) return;
            var format = "wav";
            if (CmbFormat.SelectedItem is ComboBoxItem fi)
                format = fi.Tag?.ToString() ?? "wav";

            int bitDepth = 16;
            if (CmbBitDepth.SelectedItem is ComboBoxItem bi &&
                int.TryParse(bi.Tag?.ToString(), out var bv))
                bitDepth = bv;

            // ビット深度が元ファイルと異なる場合はサフィックスを付ける
            var suffix = "";
            // Example: a 24-bit source with 16 chosen, base "song" and tag "flac" gives
            // "<dir>/song_16bit.flac"; choosing 24 again removes the suffix.
            if (bitDepth != _sourceBitDepth)
                suffix = $"_{bitDepth}{BitDepthSuffixUnit}";

            TxtFilePath.Text = Path.Combine(_baseDir,$"{_baseName}{suffix}.{format}");
        }

        /// <summary>
        /// フォーマットに応じてビット深度の選択肢を制限する
        /// ALAC/FLACは16bit/24bitのみ、WAVは全オプション
        /// </summary>
        private void ApplyFormatConstraints()
        {
            var format = (CmbFormat.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "wav";
            var item32 = CmbBitDepth.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(i => i.Tag?.ToString() == "32");
            // With no item tagged "32" there is nothing to hide, so the method returns.
            if (item32 == null) return;

            bool isWav = format == "wav";
            // The selection moves to 24 before the 32 item is hidden, so a hidden item never stays
            // selected.
            if (!isWav && CmbBitDepth.SelectedItem == item32)
                SelectComboByTag(CmbBitDepth, "24");
            item32.Visibility = isWav ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnFilePathChanged(object sender, TextChangedEventArgs e)
        {
            // Without a callback the label keeps its XAML state; with one, it also runs for
            // changes made by UpdateFilePath and lists only file names.
            if (_filesWritten is null) return;

            var names = _filesWritten(TxtFilePath.Text).Select(Path.GetFileName);
            TxtFilesWritten.Text = string.Format(LocalizationService.GetString("SaveAs_FilesWritten"), string.Join(", ", names));
            TxtFilesWritten.Visibility = Visibility.Visible;
        }

        private void OnFormatChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_initialized) return;
            ApplyFormatConstraints();
            UpdateDitherVisibility();
            UpdateFilePath();
        }

        /// <summary>
        /// Has no guard of its own; both called methods check _initialized.
        /// </summary>
        private void OnBitDepthChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateDitherVisibility();
            UpdateFilePath();
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            var format = "wav";
            if (CmbFormat.SelectedItem is ComboBoxItem fi)
                format = fi.Tag?.ToString() ?? "wav";

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = format switch
                {
                    "flac" => "FLAC File|*.flac",
                    "m4a" => "ALAC File|*.m4a",
                    _ => "WAV File|*.wav"
                },
                Title = Title,
                FileName = Path.GetFileName(TxtFilePath.Text),
                OverwritePrompt = false
            };

            var initDir = Path.GetDirectoryName(TxtFilePath.Text);
            if (!string.IsNullOrEmpty(initDir) && Directory.Exists(initDir))
                dlg.InitialDirectory = initDir;

            if (dlg.ShowDialog() == true)
            {
                // The picked name goes through the same suffix strip, and UpdateFilePath then
                // reapplies the current depth suffix and the combo's format as extension,
                // replacing whatever extension was typed.
                _baseDir = Path.GetDirectoryName(dlg.FileName) ?? "";
                _baseName = Regex.Replace(Path.GetFileNameWithoutExtension(dlg.FileName), SavedSuffixPattern, "");
                UpdateFilePath();
            }
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtFilePath.Text))
            {
                WpfMessageBox.Show(this,LocalizationService.GetString("SaveAs_NoPath"), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Uses the callback's full list when given, so existing companion files also trigger
            // the prompt.
            var toWrite = _filesWritten?.Invoke(TxtFilePath.Text) ?? new[] { TxtFilePath.Text };
            var existing = toWrite.Where(File.Exists).ToList();
            if (existing.Count > 0)
            {
                var names = string.Join(Environment.NewLine, existing);
                // No is the default button; anything other than Yes aborts without closing the
                // dialog.
                var overwrite = WpfMessageBox.Show(
                    this,
                    string.Format(LocalizationService.GetString("SaveAs_OverwriteConfirm"), names),
                    Title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);
                if (overwrite != MessageBoxResult.Yes)
                    return;
            }

            // Returns the text box as it stands, so a path edited by hand is used even if it lacks
            // the suffix.
            SelectedFilePath = TxtFilePath.Text;

            if (CmbBitDepth.SelectedItem is ComboBoxItem bi)
                SelectedBitDepth = int.Parse(bi.Tag?.ToString() ?? "16");

            // A box that was checked and then hidden by switching away from 16 bit reports false.
            SelectedDither = ChkDither.Visibility == Visibility.Visible && ChkDither.IsChecked == true;

            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
