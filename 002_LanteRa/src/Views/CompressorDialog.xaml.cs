/*
 * Runs a live compressor preview for an audio document. It creates a CompressorRealtimeEffect,
 * installs it as the audio engine's preview effect, and sends slider changes into it. The transfer
 * curve is redrawn from the same settings. A render-priority timer polls the effect's gain
 * reduction and peak levels to drive three meters. Choosing a preset copies its settings into the
 * sliders and makes them the double-click baseline, while save and delete rewrite the user list
 * and rebuild the combo box. Two suppression flags keep programmatic slider and combo changes out
 * of the handlers, and OnClosed removes the preview effect.
 */
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using LanteRa.Core;
using LanteRa.Core.Dsp;
using LanteRa.Models;

namespace LanteRa.Views;

public partial class CompressorDialog : Window
{
    /// <summary>
    /// MinDb and MaxDb bound both the curve axes and the level meters to a 60 dB window, and levels
    /// outside it are clamped.
    /// </summary>
    private const double MinDb = -60.0;
    private const double MaxDb = 0.0;
    /// <summary>
    /// Curve sample count; 200 points across 60 dB gives a step of 60/199, about 0.30 dB.
    /// </summary>
    private const int CurvePoints = 200;

    private static readonly Brush GridBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x4D));
    private static readonly Brush AxisLabelBrush = new SolidColorBrush(Color.FromRgb(0x77, 0x77, 0x99));
    private static readonly Brush CurveBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00));
    private static readonly Brush UnityBrush = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x66));
    private static readonly Brush ThresholdBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x66, 0x66));
    private static readonly Brush GrBarBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x66, 0x44));
    private static readonly Brush InBarBrush = new SolidColorBrush(Color.FromRgb(0x40, 0xCC, 0x80));
    private static readonly Brush OutBarBrush = new SolidColorBrush(Color.FromRgb(0x40, 0x90, 0xDD));
    private static readonly Brush ClipBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x33, 0x33));

    private readonly AudioEngine _audioEngine;
    private readonly AudioDocument _document;
    private readonly CompressorRealtimeEffect _effect;
    private readonly Polyline _curvePolyline;
    private readonly DispatcherTimer _grTimer;
    private readonly Rectangle _grBar;
    private readonly TextBlock _grLabel;
    private readonly Rectangle _inBar;
    private readonly TextBlock _inLabel;
    private readonly Rectangle _outBar;
    private readonly TextBlock _outLabel;

    /// <summary>
    /// Target of the slider double-click reset. It starts at the defaults and is replaced by preset
    /// selection and by Reset.
    /// </summary>
    private CompressorSettings _presetBaseline = CompressorSettings.Default();
    /// <summary>
    /// Starts true so slider value events raised while InitializeComponent loads the XAML return
    /// early, before _effect exists.
    /// </summary>
    private bool _suppressEvents = true;
    /// <summary>
    /// Keeps preset combo handlers from reacting while the code itself fills, clears or reselects
    /// the combo box.
    /// </summary>
    private bool _suppressPresetSelectionChange;
    private List<CompressorPreset> _userPresets = [];

    public CompressorDialog(AudioEngine audioEngine, AudioDocument document)
    {
        InitializeComponent();
        _audioEngine = audioEngine;
        _document = document;

        var defaults = CompressorSettings.Default();
        // At least two channels are used, so a mono document (Channels = 1) still gets a 2-channel
        // effect.
        _effect = new CompressorRealtimeEffect(Math.Max(2, document.Channels), document.SampleRate, defaults);
        // Installed at once so playback while the dialog is open is processed; OnClosed passes
        // null to remove it.
        _audioEngine.SetPreviewEffect(_effect);

        // Curve polyline
        _curvePolyline = new Polyline
        {
            Stroke = CurveBrush,
            StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round
        };
        // The polyline goes in once and survives redraws, because DrawGrid removes only Line and
        // TextBlock children.
        CurveCanvas.Children.Add(_curvePolyline);

        // Meter bars
        _grBar = new Rectangle { Fill = GrBarBrush };
        _grLabel = new TextBlock { Foreground = Brushes.White, FontSize = 9, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
        GrMeterCanvas.Children.Add(_grBar);
        GrMeterCanvas.Children.Add(_grLabel);

        _inBar = new Rectangle { Fill = InBarBrush };
        _inLabel = new TextBlock { Foreground = Brushes.White, FontSize = 9, TextAlignment = TextAlignment.Center };
        InMeterCanvas.Children.Add(_inBar);
        InMeterCanvas.Children.Add(_inLabel);

        _outBar = new Rectangle { Fill = OutBarBrush };
        _outLabel = new TextBlock { Foreground = Brushes.White, FontSize = 9, TextAlignment = TextAlignment.Center };
        OutMeterCanvas.Children.Add(_outBar);
        OutMeterCanvas.Children.Add(_outLabel);

        // Initialize sliders
        _suppressEvents = true;
        SliderThreshold.Value = defaults.ThresholdDb;
        SliderRatio.Value = defaults.Ratio;
        SliderAttack.Value = defaults.AttackMs;
        SliderRelease.Value = defaults.ReleaseMs;
        SliderMakeup.Value = defaults.MakeupGainDb;
        SliderKnee.Value = defaults.KneeDb;
        _suppressEvents = false;

        UpdateLabels();
        UpdateCurve();
        LoadPresetsIntoComboBox();

        // A 16 ms interval gives about 60 meter refreshes per second.
        _grTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _grTimer.Tick += OnGrTimerTick;
        _grTimer.Start();

        DialogFocusHelper.AttachAutoUnfocus(this);
    }

    /// <summary>
    /// Follows the sliders, since every slider change is pushed into the effect through
    /// UpdateSettings.
    /// </summary>
    public CompressorSettings CurrentSettings => _effect.Settings;

    public event EventHandler? ApplyRequested;

    public event EventHandler? PlayPauseRequested;

    /// <summary>
    /// Reads the sliders directly, so the curve, the effect and saved presets all use what the
    /// sliders currently show.
    /// </summary>
    private CompressorSettings BuildSettings()
    {
        return new CompressorSettings
        {
            ThresholdDb = SliderThreshold.Value,
            Ratio = SliderRatio.Value,
            AttackMs = SliderAttack.Value,
            ReleaseMs = SliderRelease.Value,
            MakeupGainDb = SliderMakeup.Value,
            KneeDb = SliderKnee.Value
        };
    }

    private void ApplySettingsToSliders(CompressorSettings s)
    {
        // Without suppression, each of the six assignments would fire OnParameterChanged with a
        // half-updated mix of old and new values. The effect instead receives the finished set
        // once, below.
        _suppressEvents = true;
        SliderThreshold.Value = s.ThresholdDb;
        SliderRatio.Value = s.Ratio;
        SliderAttack.Value = s.AttackMs;
        SliderRelease.Value = s.ReleaseMs;
        SliderMakeup.Value = s.MakeupGainDb;
        SliderKnee.Value = s.KneeDb;
        _suppressEvents = false;
        _effect.UpdateSettings(s);
        UpdateLabels();
        UpdateCurve();
    }

    // ── Event Handlers ──

    private void OnParameterChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Suppressed during startup and ApplySettingsToSliders; otherwise every slider move
        // rebuilds settings, updates the effect, labels and curve.
        if (_suppressEvents) return;
        var settings = BuildSettings();
        _effect.UpdateSettings(settings);
        UpdateLabels();
        UpdateCurve();
    }

    /// <summary>
    /// One wheel notch moves the slider by its TickFrequency, or by 1 when that is zero or
    /// negative. The new value goes through the normal ValueChanged path, and the event is marked
    /// handled so it does not scroll a parent.
    /// </summary>
    private void OnSliderMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not Slider slider) return;
        var tf = slider.TickFrequency;
        if (tf <= 0) tf = 1.0;
        var delta = e.Delta > 0 ? tf : -tf;
        slider.Value += delta;
        e.Handled = true;
    }

    private void UpdateLabels()
    {
        LblThreshold.Text = $"{SliderThreshold.Value:0} dB";
        // Ratios of 20 or above are shown as infinite; for example 20.0 gives "∞:1" and 4.0 gives
        // "4.0:1".
        LblRatio.Text = SliderRatio.Value >= 20.0 ? "∞:1" : $"{SliderRatio.Value:0.0}:1";
        LblAttack.Text = $"{SliderAttack.Value:0.0} ms";
        LblRelease.Text = $"{SliderRelease.Value:0} ms";
        LblMakeup.Text = $"{SliderMakeup.Value:0.0} dB";
        LblKnee.Text = $"{SliderKnee.Value:0.0} dB";
    }

    // ── Transfer Curve ──

    private void OnCurveSizeChanged(object sender, SizeChangedEventArgs e) => UpdateCurve();

    private void UpdateCurve()
    {
        // The size-changed handler can fire during InitializeComponent, before the polyline is
        // created.
        if (_curvePolyline == null) return;
        var w = CurveCanvas.ActualWidth;
        var h = CurveCanvas.ActualHeight;
        // Before the first layout the canvas has zero size, so there is nothing to draw.
        if (w <= 0 || h <= 0) return;

        DrawGrid(w, h);

        var settings = BuildSettings();
        var points = new PointCollection(CurvePoints);
        for (int i = 0; i < CurvePoints; i++)
        {
            // Spreads input evenly from -60 dB at i = 0 to 0 dB at i = 199.
            var inputDb = MinDb + (MaxDb - MinDb) * i / (CurvePoints - 1.0);
            var gainDb = settings.ComputeGainDb(inputDb);
            // Output is input plus the computed gain. Y is inverted because canvas Y grows
            // downward. With w = h = 300, an input of -30 dB and gain of -10 dB give x = 150 and y
            // = 300 - 20/60 * 300 = 200.
            var outputDb = inputDb + gainDb;
            var x = (inputDb - MinDb) / (MaxDb - MinDb) * w;
            var y = h - (outputDb - MinDb) / (MaxDb - MinDb) * h;
            // Y is clamped to the canvas, so makeup gain that lifts output above 0 dB pins the
            // curve to the top edge.
            points.Add(new Point(x, Math.Max(0, Math.Min(h, y))));
        }
        _curvePolyline.Points = points;
    }

    private void DrawGrid(double w, double h)
    {
        // Runs backward because RemoveAt shifts the indices of later children.
        for (var i = CurveCanvas.Children.Count - 1; i >= 0; i--)
        {
            if (CurveCanvas.Children[i] is Line or TextBlock)
                CurveCanvas.Children.RemoveAt(i);
        }

        // Diagonal from bottom-left to top-right marks output equal to input, the uncompressed
        // reference.
        var unityLine = new Line { X1 = 0, Y1 = h, X2 = w, Y2 = 0, Stroke = UnityBrush, StrokeThickness = 1, StrokeDashArray = [4, 4] };
        CurveCanvas.Children.Add(unityLine);

        var threshX = (SliderThreshold.Value - MinDb) / (MaxDb - MinDb) * w;
        var threshLine = new Line { X1 = threshX, Y1 = 0, X2 = threshX, Y2 = h, Stroke = ThresholdBrush, StrokeThickness = 1, StrokeDashArray = [2, 4], Opacity = 0.6 };
        CurveCanvas.Children.Add(threshLine);

        // For -48 dB, frac = 0.2, so the horizontal line sits at 0.8h and the vertical line at
        // 0.2w. Labels appear only along the bottom, beside each vertical line.
        foreach (var dbVal in new[] { -48.0, -36.0, -24.0, -12.0 })
        {
            var frac = (dbVal - MinDb) / (MaxDb - MinDb);
            var y = h - frac * h;
            CurveCanvas.Children.Add(new Line { X1 = 0, Y1 = y, X2 = w, Y2 = y, Stroke = GridBrush, StrokeThickness = 0.5 });
            var x = frac * w;
            CurveCanvas.Children.Add(new Line { X1 = x, Y1 = 0, X2 = x, Y2 = h, Stroke = GridBrush, StrokeThickness = 0.5 });
            var label = new TextBlock { Text = $"{dbVal}", Foreground = AxisLabelBrush, FontSize = 10 };
            Canvas.SetLeft(label, x + 2);
            Canvas.SetBottom(label, 2);
            CurveCanvas.Children.Add(label);
        }
    }

    // ── Meters ──

    private void OnGrMeterSizeChanged(object sender, SizeChangedEventArgs e) => UpdateGrMeter();

    /// <summary>
    /// The meters poll the effect's current values on the UI thread rather than being pushed
    /// updates.
    /// </summary>
    private void OnGrTimerTick(object? sender, EventArgs e)
    {
        UpdateGrMeter();
        UpdateLevelMeter(InMeterCanvas, _inBar, _inLabel, _effect.CurrentInputPeakDb, InBarBrush);
        UpdateLevelMeter(OutMeterCanvas, _outBar, _outLabel, _effect.CurrentOutputPeakDb, OutBarBrush);
    }

    private void UpdateGrMeter()
    {
        if (_grBar == null || _grLabel == null) return;
        var h = GrMeterCanvas.ActualHeight;
        var w = GrMeterCanvas.ActualWidth;
        if (h <= 0 || w <= 0) return;

        // Gain reduction is scaled against 30 dB of full scale and the bar hangs from the top. -6
        // dB in a 200 px canvas gives 40 px, and anything beyond 30 dB fills the height.
        var grDb = _effect.CurrentGainReductionDb;
        var maxGr = 30.0;
        var barH = Math.Min(h, Math.Abs(grDb) / maxGr * h);

        _grBar.Width = Math.Max(0, w - 4);
        _grBar.Height = barH;
        Canvas.SetLeft(_grBar, 2);
        Canvas.SetTop(_grBar, 0);

        // Reductions smaller than 0.1 dB read as "0" instead of tiny values.
        _grLabel.Text = grDb < -0.1 ? $"{grDb:0.0}" : "0";
        Canvas.SetLeft(_grLabel, 0);
        Canvas.SetTop(_grLabel, barH + 2);
    }

    private void UpdateLevelMeter(Canvas canvas, Rectangle bar, TextBlock label, float peakDb, Brush normalBrush)
    {
        if (bar == null || label == null) return;
        var h = canvas.ActualHeight;
        var w = canvas.ActualWidth;
        if (h <= 0 || w <= 0) return;

        // The peak is clamped to -60..0 dB and the bar rises from the bottom, so -30 dB fills half
        // the height.
        var clampedDb = Math.Max(MinDb, Math.Min(MaxDb, peakDb));
        var barH = (clampedDb - MinDb) / (MaxDb - MinDb) * h;

        bar.Width = Math.Max(0, w - 4);
        bar.Height = barH;
        // Fill is set on every tick, so the clip colour at -0.1 dB or higher falls back to the
        // normal colour once the peak drops.
        bar.Fill = peakDb >= -0.1 ? ClipBrush : normalBrush;
        Canvas.SetLeft(bar, 2);
        Canvas.SetTop(bar, h - barH);

        // Peaks of -100 dB or lower leave the label empty. The label sits 16 px above the bar top,
        // but never above the canvas.
        label.Text = peakDb > -100f ? $"{peakDb:0}" : "";
        Canvas.SetLeft(label, 0);
        Canvas.SetTop(label, Math.Max(0, h - barH - 16));
    }

    // ── Presets ──

    private void LoadPresetsIntoComboBox()
    {
        _suppressPresetSelectionChange = true;
        CmbPreset.Items.Clear();

        foreach (var preset in CompressorPresetService.GetBuiltIns())
            CmbPreset.Items.Add(MakePresetItem(preset));

        // The user list is reloaded from the service on every rebuild, replacing the in-memory
        // copy. A separator is added only when user presets exist.
        _userPresets = CompressorPresetService.LoadUserPresets();
        if (_userPresets.Count > 0)
        {
            CmbPreset.Items.Add(new Separator());
            foreach (var preset in _userPresets)
                CmbPreset.Items.Add(MakePresetItem(preset));
        }

        // Nothing stays selected after a rebuild, so no preset is applied implicitly; callers
        // reselect if needed.
        CmbPreset.SelectedIndex = -1;
        CmbPreset.Text = "";
        _suppressPresetSelectionChange = false;
        UpdatePresetButtons();
    }

    private static ComboBoxItem MakePresetItem(CompressorPreset preset)
    {
        var item = new ComboBoxItem { Tag = preset };
        // MatchesBuiltInName compares against the resolved Content text, so built-in names are
        // matched in the current language.
        if (preset.IsBuiltIn && !string.IsNullOrEmpty(preset.ResourceKey))
        {
            // 内置预设：用资源 Key 绑定，保证语言切换时自动更新
            item.SetResourceReference(ContentProperty, preset.ResourceKey);
        }
        else
        {
            item.Content = preset.Name;
        }

        return item;
    }

    private void OnPresetSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressPresetSelectionChange) return;
        // A separator or cleared selection carries no preset, so only the button states are
        // refreshed.
        if (CmbPreset.SelectedItem is not ComboBoxItem item || item.Tag is not CompressorPreset preset)
        {
            UpdatePresetButtons();
            return;
        }

        // The chosen preset becomes the baseline, so double-clicking a slider returns it to this
        // preset's value.
        _presetBaseline = preset.Settings;
        ApplySettingsToSliders(preset.Settings);
        DialogFocusHelper.ParkFocusDeferred(this);

        // Writing the display name into the editable text is kept out of OnPresetTextChanged.
        _suppressPresetSelectionChange = true;
        CmbPreset.Text = item.Content?.ToString() ?? "";
        _suppressPresetSelectionChange = false;
        UpdatePresetButtons();
    }

    private void OnPresetTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressPresetSelectionChange) return;
        UpdatePresetButtons();
    }

    private void UpdatePresetButtons()
    {
        // Save needs a name that does not match any built-in display name, ignoring case, so a
        // user preset cannot take a built-in's name. Delete needs a name matching an existing user
        // preset.
        var name = (CmbPreset.Text ?? "").Trim();
        var isBuiltIn = !string.IsNullOrEmpty(name) && MatchesBuiltInName(name);
        BtnPresetSave.IsEnabled = !string.IsNullOrEmpty(name) && !isBuiltIn;
        BtnPresetDelete.IsEnabled = !string.IsNullOrEmpty(name) && _userPresets.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private bool MatchesBuiltInName(string name)
    {
        foreach (var item in CmbPreset.Items)
        {
            if (item is ComboBoxItem cbi && cbi.Tag is CompressorPreset p && p.IsBuiltIn)
            {
                if (string.Equals(cbi.Content?.ToString() ?? "", name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }

    private void OnSliderDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Single clicks fall through to the slider. Because suppression is off, the reset value
        // also updates the effect and curve.
        if (e.ClickCount < 2 || sender is not Slider slider) return;
        var baseline = _presetBaseline;
        if (slider == SliderThreshold) slider.Value = baseline.ThresholdDb;
        else if (slider == SliderRatio) slider.Value = baseline.Ratio;
        else if (slider == SliderAttack) slider.Value = baseline.AttackMs;
        else if (slider == SliderRelease) slider.Value = baseline.ReleaseMs;
        else if (slider == SliderMakeup) slider.Value = baseline.MakeupGainDb;
        else if (slider == SliderKnee) slider.Value = baseline.KneeDb;
        e.Handled = true;
    }

    // ── Save / Delete ──

    private void OnPresetSave(object sender, RoutedEventArgs e)
    {
        var name = (CmbPreset.Text ?? "").Trim();
        if (string.IsNullOrEmpty(name))
            return;

        // Names match case-insensitively, so saving "bright" over "Bright" replaces that entry and
        // keeps the new spelling.
        var existing = _userPresets.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        var preset = new CompressorPreset
        {
            Name = name,
            Settings = BuildSettings(),
            IsBuiltIn = false
        };

        if (existing >= 0) _userPresets[existing] = preset;
        else _userPresets.Add(preset);

        CompressorPresetService.SaveUserPresets(_userPresets);
        // The rebuild clears the selection, so the loop below looks the saved preset up again by
        // name and reselects it.
        LoadPresetsIntoComboBox();

        for (var i = 0; i < CmbPreset.Items.Count; i++)
        {
            if (CmbPreset.Items[i] is ComboBoxItem cbi && cbi.Tag is CompressorPreset p && !p.IsBuiltIn && p.Name == preset.Name)
            {
                // The index is set under suppression so the just-saved settings are not reapplied
                // and the baseline stays as it was.
                _suppressPresetSelectionChange = true;
                CmbPreset.SelectedIndex = i;
                _suppressPresetSelectionChange = false;
                CmbPreset.Text = preset.Name;
                UpdatePresetButtons();
                break;
            }
        }
        DialogFocusHelper.ParkFocusDeferred(this);
    }

    private void OnPresetDelete(object sender, RoutedEventArgs e)
    {
        var name = (CmbPreset.Text ?? "").Trim();
        var preset = _userPresets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (preset == null) return;

        // The confirmation text comes from application resources, with an English fallback; {0}
        // receives the preset name.
        var template = Application.Current.Resources["Compressor_PresetDeleteConfirm"] as string ?? "Delete preset \"{0}\"?";
        var msg = string.Format(template, preset.Name);
        if (MessageBox.Show(this, msg, LocalizationService.GetString("App_Title"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        // Removes the exact instance found above, then persists and rebuilds. The sliders keep
        // their current values.
        _userPresets.Remove(preset);
        CompressorPresetService.SaveUserPresets(_userPresets);
        LoadPresetsIntoComboBox();
        DialogFocusHelper.ParkFocusDeferred(this);
    }

    private void OnReset(object sender, RoutedEventArgs e)
    {
        // Restores defaults both to the sliders and effect and as the baseline, and clears the
        // preset selection.
        var def = CompressorSettings.Default();
        _presetBaseline = def;
        ApplySettingsToSliders(def);
        _suppressPresetSelectionChange = true;
        CmbPreset.SelectedIndex = -1;
        CmbPreset.Text = "";
        _suppressPresetSelectionChange = false;
        UpdatePresetButtons();
    }

    private void OnBypassClicked(object sender, RoutedEventArgs e)
    {
        // Only sets the effect's flag; the sliders and curve keep showing the settings.
        _effect.Bypass = ChkBypass.IsChecked == true;
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        // Does not close the dialog or read settings itself; a listener is expected to use
        // CurrentSettings.
        ApplyRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Stops and unhooks the meter timer, then removes the preview effect so later playback
        // runs unprocessed.
        _grTimer.Stop();
        _grTimer.Tick -= OnGrTimerTick;
        _audioEngine.SetPreviewEffect(null);
    }

    private void OnDialogPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled)
            return;

        // Handled in the preview phase, so Space toggles playback before a focused control uses
        // it. A focused TextBox is excluded so typed spaces stay text.
        if (e.Key == Key.Space && Keyboard.FocusedElement is not TextBox)
        {
            PlayPauseRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }
}
