using System;
using System.IO;
using System.Linq;
using LanteRa.Core;
using LanteRa.Settings;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LanteRa.Views;

public partial class SettingsDialog : Window
{
    /// <summary>
    /// Only these rates can be chosen; a stored rate outside the list is shown as 48000.
    /// </summary>
    private static readonly int[] ResampleRateItems = { 44100, 48000, 88200, 96000, 176400, 192000 };

    public int ResultInitialViewSeconds { get; private set; }
    public PlaybackMode ResultPlaybackMode { get; private set; }
    public int ResultResampleOutputSampleRate { get; private set; }
    public int ResultNativeDacMarginMs { get; private set; }
    public string ResultDefaultSaveFolder { get; private set; } = "";

    public SettingsDialog(AppSettings settings)
    {
        InitializeComponent();
        InitialViewSlider.Value = settings.InitialViewSeconds;
        UpdateInitialViewLabel();

        ResampleRateCombo.ItemsSource = ResampleRateItems.Select(r => $"{r} Hz").ToArray();
        int idx = Array.IndexOf(ResampleRateItems, settings.ResampleOutputSampleRate);
        // 48000 is in ResampleRateItems, so the fallback index is always valid.
        ResampleRateCombo.SelectedIndex = idx >= 0 ? idx : Array.IndexOf(ResampleRateItems, 48000);
        WarmupSlider.Value = settings.NativeDacMarginMs;
        // The Checked handlers fire here before the window is loaded and return on !IsLoaded, so
        // the explicit UpdateModeDependentEnabled call that follows is what sets the initial
        // enabled state.
        NativeRadio.IsChecked = settings.PlaybackMode == PlaybackMode.Native;
        ResampleRadio.IsChecked = settings.PlaybackMode == PlaybackMode.Resample;
        UpdateModeDependentEnabled();

        ResultDefaultSaveFolder = settings.DefaultSaveFolder;
        UpdateSaveFolderDisplay();
    }

    private void OnPlaybackModeChanged(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        UpdateModeDependentEnabled();
    }

    private void UpdateModeDependentEnabled()
    {
        // The null checks cover handlers that fire during InitializeComponent, before later-named
        // elements are assigned.
        if (ResampleRateCombo == null || WarmupSlider == null) return;
        bool resampleMode = ResampleRadio?.IsChecked == true;
        ResampleRateCombo.IsEnabled = resampleMode;
        WarmupSlider.IsEnabled = !resampleMode;
        if (ResampleRateLabel != null) ResampleRateLabel.Opacity = resampleMode ? 1.0 : 0.4;
        ResampleRateCombo.Opacity = resampleMode ? 1.0 : 0.4;
        if (WarmupLabel != null) WarmupLabel.Opacity = resampleMode ? 0.4 : 1.0;
        WarmupSlider.Opacity = resampleMode ? 0.4 : 1.0;
        if (WarmupValue != null) WarmupValue.Opacity = resampleMode ? 0.4 : 1.0;
    }

    private void OnWarmupChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (WarmupValue != null)
            WarmupValue.Text = $"{(int)WarmupSlider.Value} ms";
    }

    private void OnWarmupSliderDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A fresh AppSettings gives the built-in default, so a double-click resets only the
        // warm-up value and nothing else.
        WarmupSlider.Value = new AppSettings().NativeDacMarginMs;
        e.Handled = true;
    }

    private void OnReset(object sender, RoutedEventArgs e)
    {
        var defaults = new AppSettings();
        InitialViewSlider.Value = defaults.InitialViewSeconds;
        UpdateInitialViewLabel();
        // An empty folder means saving next to the input file; the display shows that label
        // instead of a path.
        ResultDefaultSaveFolder = defaults.DefaultSaveFolder;
        UpdateSaveFolderDisplay();
        NativeRadio.IsChecked = defaults.PlaybackMode == PlaybackMode.Native;
        ResampleRadio.IsChecked = defaults.PlaybackMode == PlaybackMode.Resample;
        int defaultIdx = Array.IndexOf(ResampleRateItems, defaults.ResampleOutputSampleRate);
        ResampleRateCombo.SelectedIndex = defaultIdx >= 0 ? defaultIdx : Array.IndexOf(ResampleRateItems, 48000);
        WarmupSlider.Value = defaults.NativeDacMarginMs;
        UpdateModeDependentEnabled();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        ResultInitialViewSeconds = (int)InitialViewSlider.Value;
        ResultPlaybackMode = ResampleRadio.IsChecked == true ? PlaybackMode.Resample : PlaybackMode.Native;
        // SelectedIndex is -1 when nothing is selected; it is clamped to the first rate so the
        // array index stays in range.
        int index = Math.Max(0, ResampleRateCombo.SelectedIndex);
        ResultResampleOutputSampleRate = ResampleRateItems[index];
        ResultNativeDacMarginMs = (int)WarmupSlider.Value;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnInitialViewChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateInitialViewLabel();
    }

    private void UpdateInitialViewLabel()
    {
        if (InitialViewValue == null) return;
        int val = (int)InitialViewSlider.Value;
        // A value of 0 means the whole file is shown, not a length of zero seconds.
        InitialViewValue.Text = val == 0 ? LocalizationService.GetString("Settings_InitialViewAll") : $"{val} {LocalizationService.GetString("Unit_Second")}";
    }

    private void OnSliderWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not Slider slider) return;
        // The wheel moves the slider by one tick per notch: 5 s for the initial view, 10 ms for
        // warm-up. The Minimum and Maximum limits of the slider keep the value in range.
        slider.Value += e.Delta > 0 ? slider.TickFrequency : -slider.TickFrequency;
        e.Handled = true;
    }

    private void OnBrowseFolder(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = LocalizationService.GetString("Settings_DefaultSaveFolder")
        };
        if (!string.IsNullOrEmpty(ResultDefaultSaveFolder) && Directory.Exists(ResultDefaultSaveFolder))
        {
            dlg.InitialDirectory = ResultDefaultSaveFolder;
        }
        if (dlg.ShowDialog() == true)
        {
            ResultDefaultSaveFolder = dlg.FolderName;
            UpdateSaveFolderDisplay();
        }
    }

    private void UpdateSaveFolderDisplay()
    {
        SaveFolderDisplay.Text = string.IsNullOrEmpty(ResultDefaultSaveFolder)
            ? LocalizationService.GetString("Settings_InputFileFolder")
            : ResultDefaultSaveFolder;
    }
}
