/*
 * Runs a convolution reverb dialog. It builds a ConvolutionReverbProcessor for the document's
 * sample rate with at least two channels, and installs it as the audio engine's preview effect, so
 * slider, impulse-response (IR) and bypass changes are heard live during playback. The IR combo
 * box is filled from IrLibrary, with disabled category headers between groups. Picking an IR loads
 * it into the processor and draws a peak envelope of the file's first channel. Presets from
 * ReverbPresetService pick an IR by display name and set the sliders, and user presets are saved
 * or deleted under the name typed in the preset box. Apply only records a ReverbSettings and
 * raises ApplyRequested, while closing detaches and disposes the processor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using LanteRa.Core;
using LanteRa.Core.Dsp;
using LanteRa.Models;
using NAudio.Wave;

namespace LanteRa.Views;

/// <summary>
/// Convolution Reverb plugin dialog — Apply effect.
/// Supports live preview via AudioEngine preview-effect chain.
/// </summary>
public partial class ReverbDialog : Window
{
    // ── Reset defaults ──
    private const double DefaultPreDelayMs = 25.0;
    private const double DefaultDryDb = 0.0;
    /// <summary>
    /// At or below -39.5 dB the dry and wet sliders count as silence, so this -25 dB default keeps
    /// the wet path enabled.
    /// </summary>
    private const double DefaultWetDb = -25.0;
    /// <summary>
    /// Decay is shown as a percentage, so 1.0 appears as "100 %".
    /// </summary>
    private const double DefaultDecay = 1.0;

    /// <summary>
    /// Starts true so slider ValueChanged events raised while the window is built are ignored;
    /// OnContentRendered clears it, and OnReset and ApplyPreset set it briefly around programmatic
    /// slider writes.
    /// </summary>
    private bool _suppressEvents = true;
    private readonly AudioEngine _audioEngine;
    private readonly AudioDocument _document;
    private readonly ConvolutionReverbProcessor _effect;
    /// <summary>
    /// Set around programmatic changes to CmbIr so OnIrChanged does not load an IR a second time or
    /// clear one.
    /// </summary>
    private bool _suppressIrChange;
    /// <summary>
    /// Assigned only after LoadIR succeeds and cleared by OnReset; OnApply and the Save button both
    /// require it to be non-null.
    /// </summary>
    private string? _currentIrPath;
    /// <summary>
    /// One absolute peak per downsampled block of the IR's first channel; null makes DrawIrPreview
    /// draw only the centre axis.
    /// </summary>
    private float[]? _currentIrPeaks;

    // ────────────────────────────────────────────────────
    // Preview brushes.
    // ────────────────────────────────────────────────────
    private static readonly Brush WaveformBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00));
    private static readonly Brush GridBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x4D));
    private static readonly Brush AxisBrush = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x66));

    /// <summary>
    /// Delays pushing decay into the processor until the decay slider has been still for 120 ms.
    /// </summary>
    private readonly DispatcherTimer _decayDebounceTimer;

    /// <summary>Fires when user clicks Apply — carries chosen IR + params.</summary>
    public event EventHandler? ApplyRequested;

    /// <summary>
    /// Assigned only in OnApply, just before ApplyRequested is raised, so handlers of that event
    /// read the values chosen at that click.
    /// </summary>
    public ReverbSettings CurrentSettings { get; private set; }

    // ── Preset management ──
    private List<ReverbPreset> _userPresets = new();
    /// <summary>
    /// Guards OnPresetTextChanged and OnPresetSelectionChanged while the preset box is rebuilt or
    /// its text and selection are set in code.
    /// </summary>
    private bool _suppressPresetChange;

    public ReverbDialog(AudioEngine audioEngine, AudioDocument document)
    {
        InitializeComponent();
        _audioEngine = audioEngine;
        _document = document;
        // Math.Max(2, ...) gives a mono document a two-channel processor; the initial parameters
        // match the Default constants, with dry at unity gain.
        _effect = new ConvolutionReverbProcessor(Math.Max(2, document.Channels), document.SampleRate)
        {
            PreDelayMs = (float)DefaultPreDelayMs,
            DryGain = 1.0f,                             // 0 dB
            WetGain = DbToLinear((float)DefaultWetDb),   // -25 dB
            WetEnabled = true,
            Decay = (float)DefaultDecay,
        };
        // The processor stays attached from construction until OnClosed passes null to the engine.
        _audioEngine.SetPreviewEffect(_effect);
        _decayDebounceTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(120),
        };
        _decayDebounceTimer.Tick += OnDecayDebounceTick;
        // The IR list is filled first because ApplyPreset looks up presets' IRs among CmbIr's
        // items.
        PopulateIrList();
        LoadPresetsIntoComboBox();
        UpdateLabels();
        DialogFocusHelper.AttachAutoUnfocus(this);
    }

    // ────────────────────────────────────────────────────
    //  IR selection
    // ────────────────────────────────────────────────────

    private static float DbToLinear(float db) => (float)Math.Pow(10.0, (double)db / 20.0);

    /// <summary>
    /// Inserts a header whenever a preset's category differs from the one before it, so the headers
    /// group correctly only when GetAll returns presets ordered by category.
    /// </summary>
    private void PopulateIrList()
    {
        _suppressIrChange = true;
        CmbIr.Items.Clear();
        IrLibrary.Category? currentCategory = null;
        foreach (var preset in IrLibrary.GetAll())
        {
            if (preset.Category != currentCategory)
            {
                // Group header as a disabled item with a distinct visual style
                var header = new ComboBoxItem
                {
                    IsEnabled = false,
                    FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.LightGray,
                };
                // Resolve category label via the dialog's DynamicResource
                header.SetResourceReference(ComboBoxItem.ContentProperty, $"Reverb_Cat_{preset.Category}");
                CmbIr.Items.Add(header);
                currentCategory = preset.Category;
            }

            var item = new ComboBoxItem
            {
                Content = "  " + preset.DisplayName,  // indent under header
                Tag = preset,
            };
            CmbIr.Items.Add(item);
        }
        // Starts with nothing selected: no IR is loaded and the placeholder stays visible.
        CmbIr.SelectedIndex = -1;
        _suppressIrChange = false;
        UpdatePlaceholder();
    }

    /// <summary>
    /// Moves the selection one selectable IR per wheel notch, wrapping at both ends and skipping
    /// headers; for example, wheel-up at index 1 with a header at index 0 wraps to the last item.
    /// At most count steps are tried, so a list without selectable items leaves the selection
    /// unchanged.
    /// </summary>
    private void OnIrMouseWheel(object sender, MouseWheelEventArgs e)
    {
        int count = CmbIr.Items.Count;
        if (count == 0) return;
        // A positive Delta (wheel up) moves toward the top of the list.
        int direction = e.Delta > 0 ? -1 : 1;
        int idx = CmbIr.SelectedIndex;
        for (int step = 0; step < count; step++)
        {
            idx = (idx + direction + count) % count;
            if (CmbIr.Items[idx] is ComboBoxItem cbi && cbi.IsEnabled && cbi.Tag is IrLibrary.Preset)
            {
                CmbIr.SelectedIndex = idx;
                break;
            }
        }
        // Marked handled so the combo box's own wheel behaviour does not change the selection a
        // second time.
        e.Handled = true;
    }

    private void UpdatePlaceholder()
    {
        IrPlaceholder.Visibility = (CmbIr.SelectedItem is ComboBoxItem cbi && cbi.Tag is IrLibrary.Preset)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// A header or an empty selection only updates the placeholder. If LoadIR throws, the error is
    /// shown and _currentIrPath keeps its previous value.
    /// </summary>
    private void OnIrChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressIrChange) return;
        UpdatePlaceholder();
        if (CmbIr.SelectedItem is not ComboBoxItem cbi || cbi.Tag is not IrLibrary.Preset preset) return;

        try
        {
            _effect.LoadIR(preset.FilePath);
            _currentIrPath = preset.FilePath;
            LoadIrPreview(preset.FilePath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, LocalizationService.GetString("App_Title"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        UpdatePresetButtons();
    }

    /// <summary>
    /// Reads the IR file on its own reader, separate from the processor, to build the preview peaks
    /// and the info line.
    /// </summary>
    private void LoadIrPreview(string path)
    {
        try
        {
            using var reader = new AudioFileReader(path);
            int channels = reader.WaveFormat.Channels;
            int sampleRate = reader.WaveFormat.SampleRate;
            // Length is in bytes, so dividing by bytes per sample and by channels gives frames; a
            // 2 s stereo file at 48 kHz gives 96000 frames.
            long totalFrames = reader.Length / (reader.WaveFormat.BitsPerSample / 8) / channels;

            // Downsample: ~800 samples per channel
            int step = Math.Max(1, (int)(totalFrames / 800));
            int points = (int)(totalFrames / step);
            float[] peaks = new float[points];
            // Holds exactly one step of interleaved samples, so each Read fills one point.
            float[] buf = new float[step * channels];
            for (int p = 0; p < points; p++)
            {
                int read = reader.Read(buf, 0, buf.Length);
                // If the reader runs dry early, the remaining points stay 0.
                if (read <= 0) break;
                float level = 0;
                for (int i = 0; i < read; i += channels)
                {
                    // i advances by the channel count, so buf[i] is always the first channel of a
                    // frame.
                    float abs = buf[i];                    // first channel only
                    if (abs < 0) abs = -abs;
                    if (abs > level) level = abs;
                }
                peaks[p] = level;
            }
            _currentIrPeaks = peaks;

            // Duration in milliseconds: 96000 frames at 48000 Hz gives 2000 ms.
            double dtMs = 1000.0 * totalFrames / sampleRate;
            IrInfoText.Text = $"{channels}ch  {sampleRate / 1000.0:0.#}kHz  {dtMs:0} ms";
            DrawIrPreview();
        }
        catch (Exception ex)
        {
            // On a read error the message replaces the info line and the envelope is cleared,
            // while the IR already loaded into the processor stays in use.
            IrInfoText.Text = ex.Message;
            _currentIrPeaks = null;
            DrawIrPreview();
        }
    }

    private void OnIrPreviewSizeChanged(object sender, SizeChangedEventArgs e)
    {
        DrawIrPreview();
    }

    /// <summary>
    /// Rebuilds the canvas from scratch on every call; before layout the size is zero, so nothing,
    /// not even the axis, is drawn.
    /// </summary>
    private void DrawIrPreview()
    {
        IrPreviewCanvas.Children.Clear();
        double w = IrPreviewCanvas.ActualWidth;
        double h = IrPreviewCanvas.ActualHeight;
        if (w <= 0 || h <= 0) return;

        // Center axis
        double cy = h / 2;
        var axis = new Line { X1 = 0, Y1 = cy, X2 = w, Y2 = cy };
        axis.Stroke = AxisBrush;
        axis.StrokeThickness = 1;
        IrPreviewCanvas.Children.Add(axis);

        float[]? peaks = _currentIrPeaks;
        if (peaks == null || peaks.Length == 0) return;

        // Filled envelope: upper contour followed by the mirrored lower contour.
        var pts = new PointCollection(peaks.Length * 2);

        // Upper contour
        for (int i = 0; i < peaks.Length; i++)
        {
            // x runs from 0 at the first peak to w at the last.
            double x = (double)i / (peaks.Length - 1) * w;
            // Scaled to cy - 2, so a peak of 1.0 reaches 2 px from the top edge.
            double y = cy - (peaks[i] * (cy - 2));
            pts.Add(new Point(x, y));
        }
        // Lower contour (mirrored)
        for (int i = peaks.Length - 1; i >= 0; i--)
        {
            double x = (double)i / (peaks.Length - 1) * w;
            double y = cy + (peaks[i] * (cy - 2));
            pts.Add(new Point(x, y));
        }

        var wave = new Polygon { Points = pts };
        wave.Fill = WaveformBrush;
        wave.Stroke = WaveformBrush;
        wave.StrokeThickness = 1;
        IrPreviewCanvas.Children.Add(wave);
    }

    // ────────────────────────────────────────────────────
    //  Parameter changes (live preview)
    // ────────────────────────────────────────────────────

    private void OnParameterChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Reads all three sliders whichever one fired, so the processor always gets a consistent
        // set of pre-delay, dry and wet values.
        if (_suppressEvents) return;
        _effect.PreDelayMs = (float)SliderPreDelay.Value;
        // At or below -39.5 dB the dry gain is exactly 0 rather than the 0.01 that -40 dB would
        // give.
        _effect.DryGain = SliderDry.Value > -39.5 ? DbToLinear((float)SliderDry.Value) : 0f;
        _effect.WetGain = DbToLinear((float)SliderWet.Value);
        // -40 dB is the slider minimum. Anything at or below -39.5 is treated as silence and shown
        // as -∞, so the wet path is switched off and dry is muted.
        _effect.WetEnabled = SliderWet.Value > -39.5;
        UpdateLabels();
    }

    /// <summary>
    /// Labels update at once, but each change restarts the timer, so a drag reaches the processor
    /// once, after the slider rests for 120 ms.
    /// </summary>
    private void OnDecayChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressEvents) return;
        UpdateLabels();
        _decayDebounceTimer.Stop();
        _decayDebounceTimer.Start();
    }

    private void OnDecayDebounceTick(object? sender, EventArgs e)
    {
        // Stopped first so the tick fires only once per pause.
        _decayDebounceTimer.Stop();
        _effect.Decay = (float)SliderDecay.Value;
    }

    private void OnSliderMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not Slider slider) return;
        // Uses the slider's TickFrequency as the wheel step, or 1 when none is set; the Slider
        // itself keeps the result within Minimum and Maximum.
        double step = slider.TickFrequency > 0 ? slider.TickFrequency : 1.0;
        slider.Value += (e.Delta > 0 ? step : -step);
        e.Handled = true;
    }

    private void OnSliderDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Single clicks are ignored, so an ordinary click or drag on the slider is not turned into
        // a reset.
        if (e.ClickCount < 2) return;
        if (sender is not Slider slider) return;
        if (slider == SliderPreDelay) slider.Value = DefaultPreDelayMs;
        else if (slider == SliderDry) slider.Value = DefaultDryDb;
        else if (slider == SliderWet) slider.Value = DefaultWetDb;
        else if (slider == SliderDecay) slider.Value = DefaultDecay;
        e.Handled = true;
    }

    /// <summary>
    /// Uses the same -39.5 dB threshold as the gain logic, so a muted slider reads "-∞ dB".
    /// </summary>
    private void UpdateLabels()
    {
        LblPreDelay.Text = $"{SliderPreDelay.Value:0} ms";
        LblDecay.Text = $"{SliderDecay.Value * 100:0} %";
        LblDry.Text = SliderDry.Value <= -39.5 ? "-∞ dB" : $"{SliderDry.Value:0.0} dB";
        LblWet.Text = SliderWet.Value <= -39.5 ? "-∞ dB" : $"{SliderWet.Value:0.0} dB";
    }

    /// <summary>
    /// Events are released only after the first render, once the XAML initial values have settled.
    /// </summary>
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        _suppressEvents = false;
    }

    // ────────────────────────────────────────────────────
    //  Buttons
    // ────────────────────────────────────────────────────

    private void OnReset(object sender, RoutedEventArgs e)
    {
        // The sliders are set while events are suppressed, then the processor is synced directly.
        // The debounce timer is stopped so a pending tick cannot overwrite the default decay.
        _suppressEvents = true;
        SliderPreDelay.Value = DefaultPreDelayMs;
        SliderDecay.Value = DefaultDecay;
        SliderDry.Value = DefaultDryDb;
        SliderWet.Value = DefaultWetDb;
        _suppressEvents = false;

        // Explicitly sync effect params (suppressEvents prevented the event handlers)
        _effect.PreDelayMs = (float)DefaultPreDelayMs;
        _effect.DryGain = DbToLinear((float)DefaultDryDb);
        _effect.WetGain = DbToLinear((float)DefaultWetDb);
        _effect.WetEnabled = DefaultWetDb > -39.5;
        _decayDebounceTimer.Stop();
        _effect.Decay = (float)DefaultDecay;

        // Clear IR selection
        _suppressIrChange = true;
        // Cleared while suppressed, so OnIrChanged does not run; ClearIR below empties the
        // processor instead.
        CmbIr.SelectedIndex = -1;
        _suppressIrChange = false;
        UpdatePlaceholder();
        _effect.ClearIR();
        _currentIrPath = null;
        _currentIrPeaks = null;

        // Clear preview
        IrInfoText.Text = "";
        DrawIrPreview();

        // Reset preset combo box (text + selection)
        _suppressPresetChange = true;
        // Text is cleared as well, because an editable combo box keeps typed text after its
        // selection is removed.
        CmbPreset.SelectedIndex = -1;
        CmbPreset.Text = "";
        _suppressPresetChange = false;
        UpdatePresetButtons();

        UpdateLabels();
    }

    private void OnBypassClicked(object sender, RoutedEventArgs e)
    {
        // A null IsChecked counts as not bypassed.
        _effect.Bypass = ChkBypass.IsChecked ?? false;
    }

    /// <summary>
    /// Refuses to apply without a loaded IR. It does not close the dialog; whoever handles
    /// ApplyRequested decides what follows.
    /// </summary>
    private void OnApply(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_currentIrPath))
        {
            MessageBox.Show(this, LocalizationService.GetString("Reverb_NoIrSelected"),
                LocalizationService.GetString("App_Title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Dry and wet are stored as the raw slider dB values, not the linear gains sent to the
        // preview processor.
        CurrentSettings = new ReverbSettings(
            _currentIrPath,
            (float)SliderPreDelay.Value,
            (float)SliderDry.Value,
            (float)SliderWet.Value,
            (float)SliderDecay.Value);
        ApplyRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// The timer is stopped and unhooked, and the engine's preview effect cleared, before Dispose,
    /// so neither a late tick nor the engine reaches a disposed processor.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        _decayDebounceTimer.Stop();
        _decayDebounceTimer.Tick -= OnDecayDebounceTick;
        _audioEngine.SetPreviewEffect(null);
        _effect.Dispose();
    }

    /// <summary>
    /// Fires when the user presses Space on the dialog (outside text-entry controls).
    /// MainWindow toggles playback — keeps Space as the single global play/pause shortcut.
    /// </summary>
    public event EventHandler? PlayPauseRequested;

    // ── Preset ComboBox helpers ──

    /// <summary>
    /// Rebuilds CmbPreset items with built-in + user presets, selecting none.
    /// </summary>
    private void LoadPresetsIntoComboBox()
    {
        // Built-ins come first, then a separator and the user presets, which is added only when
        // user presets exist.
        _suppressPresetChange = true;
        CmbPreset.Items.Clear();

        foreach (var preset in ReverbPresetService.GetBuiltIns())
        {
            CmbPreset.Items.Add(new ComboBoxItem { Content = preset.Name, Tag = preset });
        }

        _userPresets = ReverbPresetService.LoadUserPresets();
        if (_userPresets.Count > 0)
        {
            CmbPreset.Items.Add(new Separator());
            foreach (var preset in _userPresets)
            {
                CmbPreset.Items.Add(new ComboBoxItem { Content = preset.Name, Tag = preset });
            }
        }

        CmbPreset.SelectedIndex = -1;
        CmbPreset.Text = "";
        _suppressPresetChange = false;
        UpdatePresetButtons();
    }

    /// <summary>
    /// Checks built-in entries only, ignoring case, so a user may not save under a built-in's name.
    /// </summary>
    private bool MatchesBuiltInName(string name)
    {
        foreach (var obj in CmbPreset.Items)
        {
            if (obj is ComboBoxItem cbi && cbi.Tag is ReverbPreset p && p.IsBuiltIn &&
                string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Save needs a non-empty trimmed name, a loaded IR and no clash with a built-in; typing "hall"
    /// while a built-in "Hall" exists disables it. Delete needs the name to match a user preset.
    /// </summary>
    private void UpdatePresetButtons()
    {
        string name = (CmbPreset.Text ?? "").Trim();
        bool hasBuiltInMatch = !string.IsNullOrEmpty(name) && MatchesBuiltInName(name);
        BtnPresetSave.IsEnabled = !string.IsNullOrEmpty(name) && _currentIrPath != null && !hasBuiltInMatch;
        BtnPresetDelete.IsEnabled = !string.IsNullOrEmpty(name) &&
                                     _userPresets.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private void OnPresetTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_suppressPresetChange) return;
        UpdatePresetButtons();
    }

    /// <summary>
    /// A separator or cleared selection has no ReverbPreset tag and only refreshes the buttons.
    /// </summary>
    private void OnPresetSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressPresetChange) return;

        // Get the selected preset (if any)
        ComboBoxItem? selectedItem = CmbPreset.SelectedItem as ComboBoxItem;
        ReverbPreset? preset = selectedItem?.Tag as ReverbPreset;

        if (preset == null)
        {
            UpdatePresetButtons();
            return;
        }

        ApplyPreset(preset);
        DialogFocusHelper.ParkFocusDeferred(this);

        // Sync text with the selected preset name
        _suppressPresetChange = true;
        // selectedItem is non-null here because preset came from its Tag; setting the text under
        // suppression keeps OnPresetTextChanged quiet.
        CmbPreset.Text = selectedItem!.Content?.ToString() ?? "";
        _suppressPresetChange = false;
        UpdatePresetButtons();
    }

    /// <summary>
    /// Finds the preset's IR by display name, ignoring case. If none matches, it warns and returns
    /// with the IR and sliders unchanged. If LoadIR throws, the sliders are still applied.
    /// </summary>
    private void ApplyPreset(ReverbPreset preset)
    {
        int foundIdx = -1;
        IrLibrary.Preset? matchedIr = null;
        for (int i = 0; i < CmbIr.Items.Count; i++)
        {
            if (CmbIr.Items[i] is ComboBoxItem cbi && cbi.Tag is IrLibrary.Preset p &&
                string.Equals(p.DisplayName, preset.IrName, StringComparison.OrdinalIgnoreCase))
            {
                foundIdx = i; matchedIr = p; break;
            }
        }
        if (matchedIr == null)
        {
            string msg = LocalizationService.GetString("Reverb_PresetIrMissing");
            MessageBox.Show(this, string.Format(msg, preset.IrName),
                LocalizationService.GetString("App_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 1) Select IR
        _suppressIrChange = true;
        CmbIr.SelectedIndex = foundIdx;
        _suppressIrChange = false;
        UpdatePlaceholder();

        try
        {
            _effect.LoadIR(matchedIr.FilePath);
            _currentIrPath = matchedIr.FilePath;
            LoadIrPreview(matchedIr.FilePath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, LocalizationService.GetString("App_Title"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // 2) Set sliders without firing event handlers
        _suppressEvents = true;
        // Clamping keeps stored values inside each slider's range, so an out-of-range preset value
        // lands on the nearest limit.
        SliderPreDelay.Value = Math.Clamp(preset.PreDelayMs, (float)SliderPreDelay.Minimum, (float)SliderPreDelay.Maximum);
        SliderDecay.Value = Math.Clamp(preset.Decay, (float)SliderDecay.Minimum, (float)SliderDecay.Maximum);
        SliderDry.Value = Math.Clamp(preset.DryDb, (float)SliderDry.Minimum, (float)SliderDry.Maximum);
        SliderWet.Value = Math.Clamp(preset.WetDb, (float)SliderWet.Minimum, (float)SliderWet.Maximum);
        _suppressEvents = false;
        _effect.PreDelayMs = (float)SliderPreDelay.Value;
        _effect.DryGain = SliderDry.Value > -39.5 ? DbToLinear((float)SliderDry.Value) : 0f;
        _effect.WetGain = DbToLinear((float)SliderWet.Value);
        _effect.WetEnabled = SliderWet.Value > -39.5;
        // A pending decay tick is dropped so it cannot replace the preset's decay.
        _decayDebounceTimer.Stop();
        _effect.Decay = (float)SliderDecay.Value;

        UpdateLabels();
    }

    /// <summary>
    /// Needs a typed name and a selected IR. A user preset with the same name, ignoring case, is
    /// replaced, taking on the new spelling; otherwise the preset is appended.
    /// </summary>
    private void OnPresetSave(object sender, RoutedEventArgs e)
    {
        string name = (CmbPreset.Text ?? "").Trim();
        if (string.IsNullOrEmpty(name)) return;
        if (CmbIr.SelectedItem is not ComboBoxItem cbi || cbi.Tag is not IrLibrary.Preset irPreset) return;

        int existingIdx = _userPresets.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        var preset = new ReverbPreset
        {
            Name = name,
            IrName = irPreset.DisplayName,
            PreDelayMs = (float)SliderPreDelay.Value,
            DryDb = (float)SliderDry.Value,
            WetDb = (float)SliderWet.Value,
            Decay = (float)SliderDecay.Value,
        };

        if (existingIdx >= 0)
            _userPresets[existingIdx] = preset;
        else
            _userPresets.Add(preset);

        ReverbPresetService.SaveUserPresets(_userPresets);
        // Saved to storage first, then the box is reloaded from it and the new preset reselected.
        RebuildComboBoxAndSelect(preset);
        DialogFocusHelper.ParkFocusDeferred(this);
    }

    private void OnPresetDelete(object sender, RoutedEventArgs e)
    {
        string name = (CmbPreset.Text ?? "").Trim();
        // Name lookup ignores case, like the Delete button's enabled check.
        var preset = _userPresets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (preset == null) return;

        string template = LocalizationService.GetString("Reverb_PresetDeleteConfirm");
        string msg = string.Format(template, preset.Name);
        var result = MessageBox.Show(this, msg,
            LocalizationService.GetString("App_Title"), MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (result != MessageBoxResult.OK) return;

        // Removes every user preset matching the name, so duplicates differing only in case go
        // together.
        _userPresets.RemoveAll(p => string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
        ReverbPresetService.SaveUserPresets(_userPresets);
        // Rebuilding leaves no selection and empty text, which disables both preset buttons.
        LoadPresetsIntoComboBox();
        DialogFocusHelper.ParkFocusDeferred(this);
    }

    /// <summary>
    /// Selects under suppression so ApplyPreset does not run again for settings already in place;
    /// the text is set afterwards without suppression, so the text handler also refreshes the
    /// buttons.
    /// </summary>
    private void RebuildComboBoxAndSelect(ReverbPreset toSelect)
    {
        LoadPresetsIntoComboBox();
        for (int i = 0; i < CmbPreset.Items.Count; i++)
        {
            if (CmbPreset.Items[i] is ComboBoxItem cbi && cbi.Tag is ReverbPreset p &&
                string.Equals(p.Name, toSelect.Name, StringComparison.OrdinalIgnoreCase))
            {
                _suppressPresetChange = true;
                CmbPreset.SelectedIndex = i;
                _suppressPresetChange = false;
                CmbPreset.Text = toSelect.Name;
                UpdatePresetButtons();
                break;
            }
        }
    }

    /// <summary>
    /// Space outside a TextBox, which includes the editable preset box's text area, raises
    /// PlayPauseRequested and is consumed, so it does not also press a focused button or toggle the
    /// bypass check box.
    /// </summary>
    private void OnDialogPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Events already handled by an earlier preview handler are left alone.
        if (e.Handled) return;
        if (e.Key == Key.Space && !(Keyboard.FocusedElement is System.Windows.Controls.TextBox))
        {
            PlayPauseRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }
}
