/*
 * Loads an AppSettings snapshot into sliders, a sample-rate combo, playback-mode radios and a
 * save-folder picker, and on OK copies the control values into the Result properties for the
 * caller to read. The passed settings object is only read, never changed. Choosing Resample
 * enables the rate combo and dims the NativeDac margin slider, and Native does the reverse. Reset
 * fills the controls from a fresh AppSettings, not from the values the dialog opened with.
 * ResultDefaultSaveFolder is set right away by the constructor, Browse and Reset, while the other
 * Result properties keep their defaults until OK.
 */
using System.IO;
using Microsoft.Win32;

namespace LanteRa.Views
{
    using Core;
    using Settings;
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// 設定ダイアログ
    /// </summary>
    public partial class SettingsDialog : Window
    {
        /// <summary>
        /// The combo shows these as "&lt;n&gt; Hz" strings, so combo and array indices match and
        /// OnOk reads the rate back by index.
        /// </summary>
        private static readonly int[] ResampleRateItems = { 44100, 48000, 88200, 96000, 176400, 192000 };

        public int ResultInitialViewSeconds { get; private set; }
        public PlaybackMode ResultPlaybackMode { get; private set; }
        public int ResultResampleOutputSampleRate { get; private set; }
        public int ResultNativeDacMarginMs { get; private set; }  // NativeDac先読み量

        /// <summary>
        /// デフォルト保存フォルダ設定（空文字列 = 入力ファイルのフォルダ）
        /// </summary>
        public string ResultDefaultSaveFolder { get; private set; } = "";

        public SettingsDialog(AppSettings settings)
        {
            InitializeComponent();

            InitialViewSlider.Value = settings.InitialViewSeconds;
            UpdateInitialViewLabel();

            ResampleRateCombo.ItemsSource = ResampleRateItems.Select(r => $"{r} Hz").ToArray();
            var rateIdx = Array.IndexOf(ResampleRateItems, settings.ResampleOutputSampleRate);
            // A stored rate not in the list, such as 32000, falls back to the 48000 entry, index
            // 1.
            ResampleRateCombo.SelectedIndex = rateIdx >= 0 ? rateIdx : Array.IndexOf(ResampleRateItems, 48000);

            WarmupSlider.Value = settings.NativeDacMarginMs;

            NativeRadio.IsChecked = settings.PlaybackMode == PlaybackMode.Native;
            ResampleRadio.IsChecked = settings.PlaybackMode == PlaybackMode.Resample;
            // Called directly because OnPlaybackModeChanged ignores events before the window is
            // loaded.
            UpdateModeDependentEnabled();

            ResultDefaultSaveFolder = settings.DefaultSaveFolder;
            UpdateSaveFolderDisplay();
        }

        /// <summary>
        /// 再生モードラジオが切り替わったとき、不要な方の設定を無効化する.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:未使用のパラメーターを削除", Justification = "<保留中>")]
        private void OnPlaybackModeChanged(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            UpdateModeDependentEnabled();
        }

        private void UpdateModeDependentEnabled()
        {
            // Radio Checked events can be raised during InitializeComponent before later controls
            // exist, hence the null checks.
            if (ResampleRateCombo is null || WarmupSlider is null) return;
            var resample = ResampleRadio?.IsChecked == true;
            ResampleRateCombo.IsEnabled = resample;
            WarmupSlider.IsEnabled = !resample;
            // Disabled controls are dimmed to 0.4 opacity; enabled ones show at 1.0.
            if (ResampleRateLabel is not null) ResampleRateLabel.Opacity = resample ? 1.0 : 0.4;
            ResampleRateCombo.Opacity = resample ? 1.0 : 0.4;
            if (WarmupLabel is not null) WarmupLabel.Opacity = resample ? 0.4 : 1.0;
            WarmupSlider.Opacity = resample ? 0.4 : 1.0;
            if (WarmupValue is not null) WarmupValue.Opacity = resample ? 0.4 : 1.0;
        }

        private void OnWarmupChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (WarmupValue is not null)
                WarmupValue.Text = $"{(int)WarmupSlider.Value} ms";
        }

        /// <summary>
        /// NativeDac先読み量スライダーのダブルクリックでデフォルト値にリセット
        /// </summary>
        private void OnWarmupSliderDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A fresh AppSettings supplies the default margin.
            WarmupSlider.Value = new AppSettings().NativeDacMarginMs;
            e.Handled = true;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:未使用のパラメーターを削除", Justification = "<保留中>")]
        private void OnReset(object sender, RoutedEventArgs e)
        {
            var defaults = new AppSettings();
            InitialViewSlider.Value = defaults.InitialViewSeconds;
            // Setting the slider value in code may not raise the change handler when the value is
            // unchanged, so the label is refreshed explicitly.
            UpdateInitialViewLabel();
            ResultDefaultSaveFolder = defaults.DefaultSaveFolder;
            UpdateSaveFolderDisplay();
            NativeRadio.IsChecked = defaults.PlaybackMode == PlaybackMode.Native;
            ResampleRadio.IsChecked = defaults.PlaybackMode == PlaybackMode.Resample;
            var rateIdx = Array.IndexOf(ResampleRateItems, defaults.ResampleOutputSampleRate);
            ResampleRateCombo.SelectedIndex = rateIdx >= 0 ? rateIdx : Array.IndexOf(ResampleRateItems, 48000);
            WarmupSlider.Value = defaults.NativeDacMarginMs;
            // Called explicitly because setting the radios here may not raise a change when the
            // mode is already the default.
            UpdateModeDependentEnabled();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:未使用のパラメーターを削除", Justification = "<保留中>")]
        private void OnOk(object sender, RoutedEventArgs e)
        {
            // The casts truncate slider values toward zero, e.g. 12.7 becomes 12.
            ResultInitialViewSeconds = (int)InitialViewSlider.Value;
            ResultPlaybackMode = ResampleRadio.IsChecked == true ? PlaybackMode.Resample : PlaybackMode.Native;
            // SelectedIndex is -1 when nothing is selected; clamping to 0 then yields 44100.
            var rateIdx = Math.Max(0, ResampleRateCombo.SelectedIndex);
            ResultResampleOutputSampleRate = ResampleRateItems[rateIdx];
            ResultNativeDacMarginMs = (int)WarmupSlider.Value;
            DialogResult = true;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:未使用のパラメーターを削除", Justification = "<保留中>")]
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:未使用のパラメーターを削除", Justification = "<保留中>")]
        private void OnInitialViewChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateInitialViewLabel();
        }

        private void UpdateInitialViewLabel()
        {
            if (InitialViewValue is null) return;
            var v = (int)InitialViewSlider.Value;
            // A value of 0 shows the localized "all" text instead of "0" seconds.
            InitialViewValue.Text = v == 0 ? LocalizationService.GetString("Settings_InitialViewAll") : $"{v} {LocalizationService.GetString("Unit_Second")}";
        }

        /// <summary>
        /// ホイールでスライダーの値をTickFrequency単位で増減する。
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:未使用のパラメーターを削除", Justification = "<保留中>")]
        private void OnSliderWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is Slider slider)
            {
                // Moves one tick per wheel event whatever the Delta size; the slider keeps the
                // value within its Minimum and Maximum.
                slider.Value += e.Delta > 0 ? slider.TickFrequency : -slider.TickFrequency;
                e.Handled = true;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:未使用のパラメーターを削除", Justification = "<保留中>")]
        private void OnBrowseFolder(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog
            {
                Title = LocalizationService.GetString("Settings_DefaultSaveFolder")
            };

            // Starts in the stored folder only if it still exists; otherwise the dialog uses its
            // own default.
            if (!string.IsNullOrEmpty(ResultDefaultSaveFolder) && Directory.Exists(ResultDefaultSaveFolder))
                dlg.InitialDirectory = ResultDefaultSaveFolder;

            if (dlg.ShowDialog() == true)
            {
                ResultDefaultSaveFolder = dlg.FolderName;
                UpdateSaveFolderDisplay();
            }
        }

        private void UpdateSaveFolderDisplay()
        {
            // An empty setting means saving next to the input file, shown with a localized label.
            SaveFolderDisplay.Text = string.IsNullOrEmpty(ResultDefaultSaveFolder)
                ? LocalizationService.GetString("Settings_InputFileFolder")
                : ResultDefaultSaveFolder;
        }
    }
}
