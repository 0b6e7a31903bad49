/*
 * Runs a parametric equalizer dialog: it edits an array of band settings, sends each change to a
 * live preview effect, and draws the combined response curve with a live spectrum behind it.
 * Frequency, gain and Q edits come from text boxes, the mouse wheel, double-clicks and dragged
 * curve points, and all of them go through SetBandFreq, SetBandGain or SetBandQ. Those methods
 * clamp the value, rewrite the box, pass the band to the EQ through UpdateBand and redraw the
 * curve. While the code rewrites its own controls, _suppressUpdate is raised, and
 * _suppressPresetSelectionChange does the same for the preset combo box. The constructor installs
 * the EQ and spectrum tap as the engine's preview effect, and closing the window stops the
 * analyzer timer and removes that effect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
using NAudio.Dsp;

namespace LanteRa.Views;

public partial class EqDialog : Window
{
    /// <summary>
    /// The plot spans 20 Hz to 20 kHz on a log axis and -15 to +15 dB vertically, so 0 dB lies at
    /// half the canvas height.
    /// </summary>
    private const double MinFreqHz = 20.0;
    private const double MaxFreqHz = 20000.0;
    private const double MinDb = -15.0;
    private const double MaxDb = 15.0;
    private const int CurvePoints = 400;
    /// <summary>
    /// Band edits are clamped to ±12 dB and Q to 0.1–30, so the ±15 dB plot always has room above
    /// and below the largest band gain.
    /// </summary>
    private const double GainMinDb = -12.0, GainMaxDb = 12.0;
    private const double QMin = 0.1, QMax = 30.0;

    // Frequency response analyzer (FFT spectrum drawn behind EQ curve).

    private const int AnalyzerFftSize = 4096;
    /// <summary>
    /// Spectrum levels are clamped to -90..0 dB, and that range fills the full canvas height.
    /// </summary>
    private const double AnalyzerMinDb = -90;
    private const double AnalyzerMaxDb = 0;
    /// <summary>
    /// Weight of a new reading when a level falls; rising levels are taken at once.
    /// </summary>
    private const double AnalyzerSmoothing = 0.3;
    /// <summary>
    /// 30 ticks per second gives a timer interval of about 33.3 ms.
    /// </summary>
    private const int AnalyzerFps = 30;

    private readonly AudioEngine _audioEngine;
    private readonly AudioDocument _document;
    /// <summary>
    /// Live band settings, indexed the same way as _bandControls, _pointEllipses, _pointLabels and
    /// the EQ's bands.
    /// </summary>
    private readonly EqBandSettings[] _bands;
    /// <summary>
    /// Default bands, restored by Reset.
    /// </summary>
    private readonly EqBandSettings[] _defaults;
    /// <summary>
    /// _eq does the filtering, and _effect wraps it together with the spectrum tap; _effect is what
    /// the audio engine receives as its preview effect.
    /// </summary>
    private readonly ParametricEqRealtimeEffect _eq;
    private readonly EqWithAnalyzerEffect _effect;
    /// <summary>
    /// One entry of controls per band column, built in BuildBandColumns.
    /// </summary>
    private readonly BandControls[] _bandControls;

    /// <summary>
    /// Values that double-clicks restore: the defaults at first and after Reset, then the bands of
    /// the last applied preset.
    /// </summary>
    private EqBandSettings[] _presetBaseline = Array.Empty<EqBandSettings>();
    /// <summary>
    /// User presets as last loaded or saved; UpdatePresetButtons and the save and delete handlers
    /// look names up here.
    /// </summary>
    private List<EqPreset> _userPresets = new();
    /// <summary>
    /// While set, OnPresetSelectionChanged and OnPresetTextChanged return at once, so code-driven
    /// combo box changes don't apply a preset or recompute the buttons mid-update.
    /// </summary>
    private bool _suppressPresetSelectionChange;

    /// <summary>
    /// Reusable analyzer buffers: a Hann window and a time-domain snapshot of AnalyzerFftSize
    /// samples, the FFT input/output, and one smoothed dB value per curve point.
    /// </summary>
    private readonly float[] _analyzerWindow;
    private readonly float[] _analyzerSnapshot;
    private readonly Complex[] _analyzerFftBuf;
    private readonly float[] _analyzerSmoothedDb;
    /// <summary>
    /// Null whenever the analyzer is off, which lets StartAnalyzerTimer and StopAnalyzerTimer be
    /// called repeatedly.
    /// </summary>
    private DispatcherTimer? _analyzerTimer;
    private Polygon? _analyzerPolygon;

    // Curve view elements (added once, updated on change).
    private Polyline? _curvePolyline;
    /// <summary>
    /// Draggable dot and number label per band, created once in InitCurveCanvas and only moved
    /// afterwards.
    /// </summary>
    private readonly Ellipse[] _pointEllipses;
    private readonly TextBlock[] _pointLabels;

    /// <summary>
    /// Index of the band whose dot is being dragged, or -1 when no drag is in progress; each dot's
    /// handlers compare against it.
    /// </summary>
    private int _draggingBand = -1;
    private Point _dragStartPos;       // canvas-space mouse position at drag start
    private bool _dragMoved;           // true once the mouse travels past the threshold
    private bool _dragBandWasEnabled;  // state to restore if the drag is cancelled
    private const double DragThresholdSq = 16.0; // 4px² — below this, treated as a click

    /// <summary>
    /// Raised while code writes into the text boxes or checkboxes, so the band change handlers
    /// return early and don't reapply values.
    /// </summary>
    private bool _suppressUpdate;

    /// <summary>
    /// Opacity of points for disabled bands, so they stay visible and can still be clicked.
    /// </summary>
    private const double GhostOpacity = 0.3;

    private static readonly Brush LabelBrush = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xDD));
    private static readonly Brush ValueBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
    private static readonly Brush BgBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x40));
    private static readonly Brush GridBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x4D));
    private static readonly Brush ZeroBrush = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x77));
    private static readonly Brush AxisLabelBrush = new SolidColorBrush(Color.FromRgb(0x77, 0x77, 0x99));
    private static readonly Brush CurveBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x00));
    private static readonly Brush AnalyzerFillBrush = new SolidColorBrush(Color.FromArgb(0x55, 0x60, 0xC0, 0xFF));
    private static readonly Brush AnalyzerStrokeBrush = new SolidColorBrush(Color.FromArgb(0xAA, 0x80, 0xD0, 0xFF));
    /// <summary>
    /// Dot colors, indexed by band number.
    /// </summary>
    private static readonly Color[] BandColors = new[]
    {
        Color.FromRgb(255, 100, 100), Color.FromRgb(255, 160, 64),
        Color.FromRgb(255, 220, 64), Color.FromRgb(96, 208, 96),
        Color.FromRgb(64, 200, 216), Color.FromRgb(112, 144, 255),
        Color.FromRgb(176, 112, 224), Color.FromRgb(224, 112, 176)
    };

    /// <summary>
    /// The order matters: the columns and canvas elements must exist before UpdateCurve runs,
    /// because UpdateCurve returns early while _curvePolyline is null, and the constructor
    /// dereferences _analyzerPolygon after InitCurveCanvas has created it.
    /// </summary>
    public EqDialog(AudioEngine audioEngine, AudioDocument document)
    {
        InitializeComponent();
        _audioEngine = audioEngine;
        _document = document;
        _bands = EqBandSettings.DefaultBands();
        _defaults = EqBandSettings.DefaultBands();
        _presetBaseline = (EqBandSettings[])_defaults.Clone();

        // The EQ gets at least two channels, even for a one-channel document.
        int channels = Math.Max(2, document.Channels);
        _eq = new ParametricEqRealtimeEffect(channels, document.SampleRate, _bands);
        var tap = new SpectrumAnalyzerTap(AnalyzerFftSize);
        _effect = new EqWithAnalyzerEffect(_eq, tap);

        _analyzerWindow = Stft.CreateHannWindow(AnalyzerFftSize);
        _analyzerSnapshot = new float[AnalyzerFftSize];
        _analyzerFftBuf = new Complex[AnalyzerFftSize];
        _analyzerSmoothedDb = new float[CurvePoints];
        // Smoothed levels start at the -90 dB floor, so the spectrum rises from the bottom edge.
        for (int i = 0; i < _analyzerSmoothedDb.Length; i++) _analyzerSmoothedDb[i] = (float)AnalyzerMinDb;

        _bandControls = new BandControls[_bands.Length];
        _pointEllipses = new Ellipse[_bands.Length];
        _pointLabels = new TextBlock[_bands.Length];
        BuildBandColumns();
        InitCurveCanvas();
        UpdateCurve();

        // From here on the engine runs preview audio through the EQ and tap; OnClosed undoes this.
        _audioEngine.SetPreviewEffect(_effect);
        _effect.Tap.Active = true;
        StartAnalyzerTimer();
        // The analyzer starts switched on, so its polygon is shown immediately.
        _analyzerPolygon!.Visibility = Visibility.Visible;
        LoadPresetsIntoComboBox();
        DialogFocusHelper.AttachAutoUnfocus(this);
    }

    /// <summary>
    /// Returns the live array the dialog edits, not a copy.
    /// </summary>
    public EqBandSettings[] CurrentBands => _bands;

    private void BuildBandColumns()
    {
        for (int i = 0; i < _bands.Length; i++)
        {
            // Column i of BandsGrid holds band i.
            var bc = CreateBandColumn(i);
            Grid.SetColumn(bc.Root, i);
            BandsGrid.Children.Add(bc.Root);
            _bandControls[i] = bc;
        }
    }

    /// <summary>
    /// Builds one band column: title, on checkbox, type label, then frequency, gain (only for shelf
    /// and bell types) and Q fields. Each field commits on Enter or on losing focus, steps with the
    /// mouse wheel and resets to _presetBaseline on double-click.
    /// </summary>
    private BandControls CreateBandColumn(int index)
    {
        var band = _bands[index];
        var sp = new StackPanel { Margin = new Thickness(2) };
        sp.Background = BgBrush;

        // Band numbers are shown from 1, matching the labels on the curve dots.
        sp.Children.Add(new TextBlock { Text = $"{L("Eq_Band")} {index + 1}", Foreground = LabelBrush, HorizontalAlignment = HorizontalAlignment.Center, FontSize = 11, Margin = new Thickness(0, 4, 0, 2) });

        var chkOn = new CheckBox { Content = L("Eq_On"), Foreground = LabelBrush, HorizontalAlignment = HorizontalAlignment.Center, IsChecked = band.Enabled, Margin = new Thickness(0, 0, 0, 4) };
        // Click fires only on user clicks, so code that sets IsChecked doesn't re-enter this
        // handler.
        chkOn.Click += (_, _) => OnBandEnabledChanged(index, chkOn.IsChecked == true);
        sp.Children.Add(chkOn);

        sp.Children.Add(new TextBlock { Text = TypeLabel(band.Type), Foreground = ValueBrush, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, FontSize = 11, Margin = new Thickness(0, 0, 0, 6) });

        sp.Children.Add(MakeParamLabel(L("Eq_Freq")));
        var txtFreq = MakeParamTextBox(band.Frequency.ToString("0", CultureInfo.InvariantCulture));
        // Text is parsed only when the user commits it; text that fails to parse is ignored and
        // the box keeps it.
        txtFreq.LostFocus += (_, _) => OnFreqChanged(index, txtFreq.Text);
        txtFreq.KeyDown += (_, e) => { if (e.Key == Key.Enter) { OnFreqChanged(index, txtFreq.Text); e.Handled = true; } };
        // The wheel scales frequency by a percentage per notch: from 1000 Hz, ±5% gives 1050 or
        // 950, and with Shift ±20% gives 1200 or 800. Up then down doesn't return exactly: 1000 ×
        // 1.05 × 0.95 = 997.5.
        txtFreq.PreviewMouseWheel += (_, e) =>
        {
            int step = e.Delta > 0 ? 1 : -1;
            double factor = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 0.2 : 0.05;
            double newFreq = _bands[index].Frequency * (step > 0 ? 1 + factor : 1 - factor);
            SetBandFreq(index, newFreq);
            e.Handled = true;
        };
        txtFreq.MouseDoubleClick += (_, e) =>
        {
            // Double-click restores the baseline frequency, which is the default or the last
            // applied preset.
            SetBandFreq(index, _presetBaseline[index].Frequency);
            e.Handled = true;
        };
        sp.Children.Add(txtFreq);
        sp.Children.Add(MakeUnitLabel(L("Eq_Hz")));

        // Only low shelf, high shelf and bell bands have a gain field; for other types TxtGain
        // stays null.
        bool hasGain = band.Type is EqBandType.LowShelf or EqBandType.HighShelf or EqBandType.Bell;
        TextBox? txtGain = null;
        if (hasGain)
        {
            sp.Children.Add(MakeParamLabel(L("Eq_Gain")));
            txtGain = MakeParamTextBox(band.GainDb.ToString("0.0", CultureInfo.InvariantCulture));
            // Copied to a non-nullable local so the handlers don't need null checks on txtGain.
            var captured = txtGain;
            txtGain.LostFocus += (_, _) => OnGainChanged(index, captured.Text);
            txtGain.KeyDown += (_, e) => { if (e.Key == Key.Enter) { OnGainChanged(index, captured.Text); e.Handled = true; } };
            txtGain.PreviewMouseWheel += (_, e) =>
            {
                // Each wheel notch moves gain 0.5 dB, or 1 dB with Shift; SetBandGain clamps the
                // result to ±12 dB.
                int step = e.Delta > 0 ? 1 : -1;
                double amount = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 1.0 : 0.5;
                SetBandGain(index, _bands[index].GainDb + step * amount);
                e.Handled = true;
            };
            txtGain.MouseDoubleClick += (_, e) =>
            {
                SetBandGain(index, _presetBaseline[index].GainDb);
                e.Handled = true;
            };
            sp.Children.Add(txtGain);
            sp.Children.Add(MakeUnitLabel(L("Eq_dB")));
        }
        else
        {
            // Spacers with the heights of the gain label, box and unit rows, so the Q rows line up
            // across all columns.
            sp.Children.Add(new Border { Height = 14 });
            sp.Children.Add(new Border { Height = 22 });
            sp.Children.Add(new Border { Height = 14 });
        }

        sp.Children.Add(MakeParamLabel(L("Eq_Q")));
        var txtQ = MakeParamTextBox(band.Q.ToString("0.000", CultureInfo.InvariantCulture));
        txtQ.LostFocus += (_, _) => OnQChanged(index, txtQ.Text);
        txtQ.KeyDown += (_, e) => { if (e.Key == Key.Enter) { OnQChanged(index, txtQ.Text); e.Handled = true; } };
        txtQ.PreviewMouseWheel += (_, e) =>
        {
            // Each wheel notch moves Q by 0.1, or 0.5 with Shift, clamped to 0.1–30.
            int step = e.Delta > 0 ? 1 : -1;
            double amount = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 0.5 : 0.1;
            SetBandQ(index, _bands[index].Q + step * amount);
            e.Handled = true;
        };
        txtQ.MouseDoubleClick += (_, e) =>
        {
            SetBandQ(index, _presetBaseline[index].Q);
            e.Handled = true;
        };
        sp.Children.Add(txtQ);

        sp.Children.Add(new Border { Height = 6 });

        // TxtGain is null for bands without a gain field.
        return new BandControls { Root = sp, ChkOn = chkOn, TxtFreq = txtFreq, TxtGain = txtGain, TxtQ = txtQ };
    }

    private static TextBlock MakeParamLabel(string text) =>
        new TextBlock
        {
            Text = text,
            Foreground = LabelBrush,
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        };

    private static TextBlock MakeUnitLabel(string text) =>
        new TextBlock
        {
            Text = text,
            Foreground = LabelBrush,
            FontSize = 9,
            HorizontalAlignment = HorizontalAlignment.Center
        };

    /// <summary>
    /// Every parameter box gets its own brushes and the same fixed width.
    /// </summary>
    private static TextBox MakeParamTextBox(string initial) =>
        new TextBox
        {
            Text = initial,
            Width = 70,
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x2E)),
            Foreground = ValueBrush,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x4A, 0x4A, 0x65)),
            FontSize = 11,
            Padding = new Thickness(2),
        };

    /// <summary>
    /// Shorthand for looking up a localized string by key.
    /// </summary>
    private static string L(string key) => LocalizationService.GetString(key);

    /// <summary>
    /// Falls back to the enum name for any type without a localized label.
    /// </summary>
    private static string TypeLabel(EqBandType type) => type switch
    {
        EqBandType.Highpass => L("Eq_TypeHighpass"),
        EqBandType.LowShelf => L("Eq_TypeLowShelf"),
        EqBandType.Bell => L("Eq_TypeBell"),
        EqBandType.HighShelf => L("Eq_TypeHighShelf"),
        EqBandType.Lowpass => L("Eq_TypeLowpass"),
        _ => type.ToString()
    };

    // -- Parameter change handlers -----------------------------------------

    private void OnBandEnabledChanged(int index, bool enabled)
    {
        // Writes the enable flag straight to the live band and the EQ; unlike the setters below,
        // it doesn't rewrite any control.
        if (_suppressUpdate) return;
        _bands[index].Enabled = enabled;
        _eq.UpdateBand(index, _bands[index]);
        UpdateCurve();
    }

    private void OnFreqChanged(int index, string text)
    {
        if (_suppressUpdate) return;
        // Input is parsed with the invariant culture, so "1.5" is accepted and "1,5" is rejected
        // on every system locale.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return;
        SetBandFreq(index, v);
    }

    private void OnGainChanged(int index, string text)
    {
        if (_suppressUpdate) return;
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return;
        SetBandGain(index, v);
    }

    private void OnQChanged(int index, string text)
    {
        if (_suppressUpdate) return;
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return;
        SetBandQ(index, v);
    }

    /// <summary>
    /// Shared frequency setter for text, wheel, double-click and drag: it clamps to 20–20000 Hz,
    /// stores the value, shows it rounded to whole Hz, then updates the EQ and redraws.
    /// </summary>
    private void SetBandFreq(int index, double value)
    {
        value = Math.Clamp(value, MinFreqHz, MaxFreqHz);
        _bands[index].Frequency = value;
        // The flag is held only while the box text is rewritten, so handlers that fire during the
        // rewrite don't apply the value again.
        _suppressUpdate = true;
        _bandControls[index].TxtFreq.Text = value.ToString("0", CultureInfo.InvariantCulture);
        _suppressUpdate = false;
        _eq.UpdateBand(index, _bands[index]);
        UpdateCurve();
    }

    /// <summary>
    /// Stores the clamped gain even for band types without a gain box; only the box rewrite depends
    /// on TxtGain existing.
    /// </summary>
    private void SetBandGain(int index, double value)
    {
        value = Math.Clamp(value, GainMinDb, GainMaxDb);
        _bands[index].GainDb = value;
        if (_bandControls[index].TxtGain != null)
        {
            _suppressUpdate = true;
            _bandControls[index].TxtGain!.Text = value.ToString("0.0", CultureInfo.InvariantCulture);
            _suppressUpdate = false;
        }
        _eq.UpdateBand(index, _bands[index]);
        UpdateCurve();
    }

    /// <summary>
    /// Q is shown with three decimals, so for example 0.7071 appears as 0.707.
    /// </summary>
    private void SetBandQ(int index, double value)
    {
        value = Math.Clamp(value, QMin, QMax);
        _bands[index].Q = value;
        _suppressUpdate = true;
        _bandControls[index].TxtQ.Text = value.ToString("0.000", CultureInfo.InvariantCulture);
        _suppressUpdate = false;
        _eq.UpdateBand(index, _bands[index]);
        UpdateCurve();
    }

    // -- Curve canvas ------------------------------------------------------

    private void InitCurveCanvas()
    {
        // The spectrum polygon sits below the curve (z 50 against 100) and ignores hit tests, so
        // clicks reach the dots; it starts collapsed.
        _analyzerPolygon = new Polygon
        {
            Fill = AnalyzerFillBrush,
            Stroke = AnalyzerStrokeBrush,
            StrokeThickness = 1,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };
        Panel.SetZIndex(_analyzerPolygon, 50);
        CurveCanvas.Children.Add(_analyzerPolygon);

        _curvePolyline = new Polyline
        {
            Stroke = CurveBrush,
            StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round,
        };
        Panel.SetZIndex(_curvePolyline, 100);
        CurveCanvas.Children.Add(_curvePolyline);

        for (int i = 0; i < _bands.Length; i++)
        {
            // The for loop variable is shared across iterations, so each handler captures its own
            // copy of the index.
            int bandIndex = i;
            var dot = new Ellipse
            {
                Width = 18, Height = 18,
                Fill = new SolidColorBrush(BandColors[i]),
                Stroke = Brushes.White,
                StrokeThickness = 2,
                Cursor = Cursors.Hand,
                Visibility = Visibility.Collapsed
            };
            Panel.SetZIndex(dot, 200);
            // A press starts a possible drag, movement drags, and release ends it, which also
            // turns a click without movement into an on/off toggle.
            dot.MouseLeftButtonDown += (_, e) => StartDrag(bandIndex, e);
            dot.MouseMove += (_, e) => DoDrag(bandIndex, e);
            dot.MouseLeftButtonUp += (_, e) => EndDrag(bandIndex);
            // If mouse capture is lost during a drag, the drag is abandoned without the toggle
            // that EndDrag would apply.
            dot.LostMouseCapture += (_, _) => { if (_draggingBand == bandIndex) _draggingBand = -1; };
            var label = new TextBlock
            {
                Text = (i + 1).ToString(),
                Foreground = Brushes.Black,
                FontWeight = FontWeights.Bold,
                FontSize = 11,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };
            Panel.SetZIndex(label, 201);

            CurveCanvas.Children.Add(dot);
            CurveCanvas.Children.Add(label);
            _pointEllipses[i] = dot;
            _pointLabels[i] = label;
        }
    }

    /// <summary>
    /// Only these band types get a vertical position from their gain; all other points stay on the
    /// 0 dB line.
    /// </summary>
    private static bool HasGain(EqBandType type) =>
        type is EqBandType.Bell or EqBandType.LowShelf or EqBandType.HighShelf;

    /// <summary>
    /// Places each band's dot at its frequency and gain using the same mapping as the curve.
    /// </summary>
    private void UpdatePoints(double w, double h)
    {
        double logMin = Math.Log10(MinFreqHz);
        double logMax = Math.Log10(MaxFreqHz);

        for (int i = 0; i < _bands.Length; i++)
        {
            var ellipse = _pointEllipses[i];
            var label = _pointLabels[i];

            // Clamping keeps the dot inside the canvas even if a band's frequency lies outside the
            // plot range.
            double f = Math.Clamp(_bands[i].Frequency, MinFreqHz, MaxFreqHz);
            double g = HasGain(_bands[i].Type) ? _bands[i].GainDb : 0.0;

            // Log mapping: 1000 Hz gives (3 − 1.301) / 3 ≈ 0.566 of the width.
            double x = (Math.Log10(f) - logMin) / (logMax - logMin) * w;
            // Gain +12 dB gives y = h − 27/30·h = 0.1h, and 0 dB gives h/2.
            double y = h - (g - MinDb) / (MaxDb - MinDb) * h;

            double opacity = _bands[i].Enabled ? 1.0 : GhostOpacity;
            ellipse.Opacity = opacity;
            label.Opacity = opacity;

            // The ellipse's top-left is offset by half its 18 px size so that its centre sits on
            // the point.
            Canvas.SetLeft(ellipse, x - ellipse.Width / 2);
            Canvas.SetTop(ellipse, y - ellipse.Height / 2);
            ellipse.Visibility = Visibility.Visible;

            // Fixed offsets roughly centre the number inside the dot.
            Canvas.SetLeft(label, x - 4);
            Canvas.SetTop(label, y - 9);
            label.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Handles a press on a band dot. A double-click resets the band to its baseline; any other
    /// press records the start position and the band's prior enabled state, enables the band if it
    /// was off, and captures the mouse.
    /// </summary>
    private void StartDrag(int index, MouseButtonEventArgs e)
    {
        // The first click of the double-click has already run StartDrag and EndDrag, and EndDrag
        // may have switched the band off. Restoring _dragBandWasEnabled, saved by that first
        // click, undoes that toggle.
        if (e.ClickCount >= 2)
        {
            _bands[index].Enabled = _dragBandWasEnabled;
            _suppressUpdate = true;
            _bandControls[index].ChkOn.IsChecked = _dragBandWasEnabled;
            _suppressUpdate = false;
            // The enable flag set above reaches the EQ through the UpdateBand call inside
            // SetBandFreq.
            SetBandFreq(index, _presetBaseline[index].Frequency);
            if (HasGain(_bands[index].Type))
                SetBandGain(index, _presetBaseline[index].GainDb);
            SetBandQ(index, _presetBaseline[index].Q);
            _draggingBand = -1;
            e.Handled = true;
            return;
        }
        _draggingBand = index;
        _dragStartPos = e.GetPosition(CurveCanvas);
        _dragMoved = false;
        // Saved so EndDrag can tell whether a click without movement should switch the band off.
        _dragBandWasEnabled = _bands[index].Enabled;
        // Pressing a disabled point enables it at once, so dragging it is heard and drawn. A click
        // on a disabled point therefore leaves it on.
        if (!_bands[index].Enabled)
        {
            _bands[index].Enabled = true;
            _suppressUpdate = true;
            _bandControls[index].ChkOn.IsChecked = true;
            _suppressUpdate = false;
            _eq.UpdateBand(index, _bands[index]);
            UpdateCurve();
        }
        // Capture keeps MouseMove and MouseLeftButtonUp coming to this dot even when the pointer
        // leaves it.
        _pointEllipses[index].CaptureMouse();
        e.Handled = true;
    }

    private void DoDrag(int index, MouseEventArgs e)
    {
        if (_draggingBand != index) return;
        // If the button was released without an up event reaching the dot, the drag is ended here
        // instead.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndDrag(index);
            return;
        }
        var pos = e.GetPosition(CurveCanvas);

        // Movement under 4 px from the press point is ignored: 3 px right and 2 px down is 9 + 4 =
        // 13 < 16, so no drag starts.
        if (!_dragMoved)
        {
            double dx = pos.X - _dragStartPos.X;
            double dy = pos.Y - _dragStartPos.Y;
            if (dx * dx + dy * dy < DragThresholdSq) return;
            _dragMoved = true;
        }

        double w = CurveCanvas.ActualWidth;
        double h = CurveCanvas.ActualHeight;
        // A canvas with no size yet can't be mapped back to values.
        if (w <= 0 || h <= 0) return;

        double logMin = Math.Log10(MinFreqHz);
        double logMax = Math.Log10(MaxFreqHz);
        // Dragging past the canvas edges pins the frequency at 20 Hz or 20 kHz.
        double rawX = Math.Clamp(pos.X / w, 0, 1);
        // Inverse of the log mapping: the middle of the width gives 10^(1.301 + 1.5) ≈ 632 Hz.
        double freq = Math.Pow(10, logMin + rawX * (logMax - logMin));
        SetBandFreq(index, freq);

        // Only gain-type bands move vertically; other bands can only change frequency.
        if (HasGain(_bands[index].Type))
        {
            double rawY = Math.Clamp(pos.Y / h, 0, 1);
            // Top edge maps to +15 dB, bottom edge to -15 dB and the middle to 0; SetBandGain then
            // clamps to ±12.
            double g = MaxDb - rawY * (MaxDb - MinDb);
            SetBandGain(index, g);
        }
    }

    /// <summary>
    /// Ends a drag. If the pointer never passed the threshold and the band was enabled at press,
    /// the band is switched off, so a plain click toggles an enabled point off.
    /// </summary>
    private void EndDrag(int index)
    {
        if (_draggingBand != index) return;
        if (!_dragMoved && _dragBandWasEnabled)
        {
            _bands[index].Enabled = false;
            _suppressUpdate = true;
            _bandControls[index].ChkOn.IsChecked = false;
            _suppressUpdate = false;
            _eq.UpdateBand(index, _bands[index]);
            UpdateCurve();
        }
        // Releasing capture raises LostMouseCapture, whose handler clears _draggingBand as well.
        _pointEllipses[index].ReleaseMouseCapture();
        _draggingBand = -1;
    }

    /// <summary>
    /// Redraws the grid, curve and points to the new canvas size.
    /// </summary>
    private void OnCurveSizeChanged(object sender, SizeChangedEventArgs e) => UpdateCurve();

    /// <summary>
    /// Redraws the grid and the summed response of all enabled bands at 400 log-spaced frequencies,
    /// then repositions the dots.
    /// </summary>
    private void UpdateCurve()
    {
        // This can run before InitCurveCanvas or layout, and then it does nothing.
        if (_curvePolyline == null) return;
        double w = CurveCanvas.ActualWidth, h = CurveCanvas.ActualHeight;
        if (w <= 0 || h <= 0) return;

        DrawGrid(w, h);

        var pc = new PointCollection(CurvePoints);
        double sr = _document.SampleRate;
        double logMin = Math.Log10(MinFreqHz), logMax = Math.Log10(MaxFreqHz);

        // Coefficients are computed once per redraw, not once per plotted point.
        var coeffs = new BiquadCoeffs[_bands.Length];
        for (int b = 0; b < _bands.Length; b++)
            coeffs[b] = _bands[b].ComputeCoeffs(sr);

        for (int p = 0; p < CurvePoints; p++)
        {
            double rawX = (double)p / (CurvePoints - 1);
            // Point 0 is 20 Hz and point 399 is 20 kHz, log-spaced; the analyzer uses the same
            // frequencies so the two plots line up.
            double f = Math.Pow(10, logMin + rawX * (logMax - logMin));

            double gain = 0.0;
            for (int b = 0; b < _bands.Length; b++)
            {
                if (!_bands[b].Enabled) continue;
                // Bands are cascaded, so their dB magnitudes add: +6 and -2 at a frequency plot as
                // +4.
                gain += coeffs[b].MagnitudeDb(sr, f);
            }

            double cx = rawX * w;
            // Sums beyond ±15 dB plot outside the canvas, since the curve points aren't clamped.
            double cy = h - (gain - MinDb) / (MaxDb - MinDb) * h;
            pc.Add(new Point(cx, cy));
        }

        // Assigning a new collection replaces the points in one step.
        _curvePolyline.Points = pc;
        UpdatePoints(w, h);
    }

    private void DrawGrid(double w, double h)
    {
        // Every Line and TextBlock child but the band number labels is removed before redrawing.
        // This loop runs backwards so removals do not shift indices still to be visited.
        for (int i = CurveCanvas.Children.Count - 1; i >= 0; i--)
        {
            if (CurveCanvas.Children[i] is Line || (CurveCanvas.Children[i] is TextBlock text && Array.IndexOf(_pointLabels, text) < 0))
                CurveCanvas.Children.RemoveAt(i);
        }

        double logMin = Math.Log10(MinFreqHz), logMax = Math.Log10(MaxFreqHz);
        // Grid lines for 30 Hz to 10 kHz on the same log mapping; 1000 Hz lands at about 0.566 of
        // the width.
        double[] gridFreqs = { 30, 100, 300, 1000, 3000, 10000 };
        string[] gridLabels = { "30", "100", "300", "1k", "3k", "10k" };

        for (int i = 0; i < gridFreqs.Length; i++)
        {
            double lx = (Math.Log10(gridFreqs[i]) - logMin) / (logMax - logMin) * w;
            CurveCanvas.Children.Add(new Line { X1 = lx, X2 = lx, Y1 = 0, Y2 = h, Stroke = GridBrush, StrokeThickness = 1 });
            var tb = new TextBlock { Text = gridLabels[i], Foreground = AxisLabelBrush, FontSize = 10 };
            Canvas.SetLeft(tb, lx + 2);
            Canvas.SetTop(tb, h - 16);
            CurveCanvas.Children.Add(tb);
        }

        double[] gridDbs = { -12, -6, 0, 6, 12 };
        foreach (double db in gridDbs)
        {
            // Horizontal grid line positions: -12 dB is at 0.9h and +12 dB at 0.1h.
            double ly = h - (db - MinDb) / (MaxDb - MinDb) * h;
            CurveCanvas.Children.Add(new Line { X1 = 0, X2 = w, Y1 = ly, Y2 = ly, Stroke = db == 0 ? ZeroBrush : GridBrush, StrokeThickness = db == 0 ? 1.5 : 1 });
            // Positive values get an explicit sign, giving labels "+6", "0" and "-6".
            var tb = new TextBlock { Text = db == 0 ? "0" : db > 0 ? $"+{db:0}" : $"{db:0}", Foreground = AxisLabelBrush, FontSize = 10 };
            Canvas.SetLeft(tb, 4);
            Canvas.SetTop(tb, ly - 14);
            CurveCanvas.Children.Add(tb);
        }
    }

    // -- Dialog actions ----------------------------------------------------

    public event EventHandler? ApplyRequested;
    public event EventHandler? PlayPauseRequested;

    /// <summary>
    /// Activates the window and gives it keyboard focus, so key presses reach the preview key
    /// handler.
    /// </summary>
    private void OnDialogLoaded(object sender, RoutedEventArgs e)
    {
        Activate();
        Keyboard.Focus(this);
    }

    /// <summary>
    /// Space toggles playback unless a text box has focus, where it must type a space instead.
    /// </summary>
    private void OnDialogPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled) return;
        if (e.Key == Key.Space && Keyboard.FocusedElement is not TextBox)
        {
            PlayPauseRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Bypass is set on the EQ itself; the analyzer keeps running either way.
    /// </summary>
    private void OnBypassClicked(object sender, RoutedEventArgs e)
    {
        _eq.Bypass = ChkBypass.IsChecked == true;
    }

    /// <summary>
    /// The pre/post toggle is enabled only while the analyzer is on. Turning the analyzer off
    /// deactivates the tap, stops the timer and hides the polygon.
    /// </summary>
    private void OnAnalyzerClicked(object sender, RoutedEventArgs e)
    {
        bool on = ChkAnalyzer.IsChecked == true;
        BtnAnalyzerPost.IsEnabled = on;
        _effect.Tap.Active = on;
        if (on)
        {
            // Old tap data and held levels are cleared, so the spectrum rises afresh from the
            // floor.
            _effect.Tap.Reset();
            for (int i = 0; i < _analyzerSmoothedDb.Length; i++) _analyzerSmoothedDb[i] = (float)AnalyzerMinDb;
            StartAnalyzerTimer();
            _analyzerPolygon!.Visibility = Visibility.Visible;
        }
        else
        {
            StopAnalyzerTimer();
            _analyzerPolygon!.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Switches the tap point flag on the effect and relabels the button from application
    /// resources. Smoothed levels drop to the floor so readings from the previous setting don't
    /// linger.
    /// </summary>
    private void OnAnalyzerPrePostClicked(object sender, RoutedEventArgs e)
    {
        bool post = BtnAnalyzerPost.IsChecked == true;
        _effect.TapPost = post;
        BtnAnalyzerPost.Content = post ? Application.Current.Resources["Eq_AnalyzerPost"] : Application.Current.Resources["Eq_AnalyzerPre"];
        for (int i = 0; i < _analyzerSmoothedDb.Length; i++) _analyzerSmoothedDb[i] = (float)AnalyzerMinDb;
    }

    /// <summary>
    /// Does nothing if a timer is already running, so repeated calls never stack ticks.
    /// </summary>
    private void StartAnalyzerTimer()
    {
        if (_analyzerTimer != null) return;
        // Render priority keeps the ticks in step with drawing on the UI thread.
        _analyzerTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(1000.0 / AnalyzerFps)
        };
        _analyzerTimer.Tick += OnAnalyzerTick;
        _analyzerTimer.Start();
    }

    /// <summary>
    /// Unhooks and drops the timer so a later start creates a new one.
    /// </summary>
    private void StopAnalyzerTimer()
    {
        if (_analyzerTimer == null) return;
        _analyzerTimer.Stop();
        _analyzerTimer.Tick -= OnAnalyzerTick;
        _analyzerTimer = null;
    }

    /// <summary>
    /// One analyzer frame: take a snapshot from the tap, apply the window, run the FFT, read the
    /// bin nearest each curve frequency, convert to dB, smooth, and draw the closed polygon.
    /// </summary>
    private void OnAnalyzerTick(object? sender, EventArgs e)
    {
        if (_analyzerPolygon == null) return;
        double w = CurveCanvas.ActualWidth, h = CurveCanvas.ActualHeight;
        if (w <= 0 || h <= 0) return;

        // No new snapshot from the tap means no redraw this tick; the old polygon stays.
        if (!_effect.Tap.TryGetSnapshot(_analyzerSnapshot)) return;

        // The Hann window is applied to a copy of the samples in the FFT buffer, and imaginary
        // parts are zeroed.
        for (int i = 0; i < AnalyzerFftSize; i++)
        {
            _analyzerFftBuf[i].X = _analyzerSnapshot[i] * _analyzerWindow[i];
            _analyzerFftBuf[i].Y = 0;
        }
        // 4096 = 2^12, so m is 12; NAudio's FFT takes the exponent of a power-of-two length.
        int m = (int)Math.Log2(AnalyzerFftSize);
        FastFourierTransform.FFT(true, m, _analyzerFftBuf);

        int halfN = AnalyzerFftSize / 2;
        // At 44100 Hz each bin is about 10.77 Hz wide, so 20 Hz maps to bin round(1.86) = 2.
        double binHz = _document.SampleRate / (double)AnalyzerFftSize;
        double logMin = Math.Log10(MinFreqHz);
        double logMax = Math.Log10(MaxFreqHz);
        float a = (float)AnalyzerSmoothing;
        float omA = 1 - a;

        for (int p = 0; p < CurvePoints; p++)
        {
            double rawX = (double)p / (CurvePoints - 1);
            double f = Math.Pow(10, logMin + rawX * (logMax - logMin));
            // Bins are clamped to 1..halfN−1, skipping DC and Nyquist. At 22050 Hz, 20 kHz would
            // be bin 3715 and is held at 2047.
            int bin = (int)Math.Round(f / binHz);
            if (bin < 1) bin = 1;
            if (bin >= halfN) bin = halfN - 1;

            float re = _analyzerFftBuf[bin].X;
            float im = _analyzerFftBuf[bin].Y;
            // Bin magnitude scaled by a fixed factor of 4.
            float mag = MathF.Sqrt(re * re + im * im) * 4f;
            // The small offset keeps Log10 finite when a bin is zero; the result then clamps to
            // -90 dB.
            float db = 20f * MathF.Log10(mag + 1e-10f);
            if (db < AnalyzerMinDb) db = (float)AnalyzerMinDb;
            if (db > AnalyzerMaxDb) db = (float)AnalyzerMaxDb;

            float old = _analyzerSmoothedDb[p];
            // Peak-hold with decay: a louder reading replaces the value, a quieter one moves 30%
            // toward it. From -20 with a new -60, the value becomes 0.3·(-60) + 0.7·(-20) = -32.
            _analyzerSmoothedDb[p] = db > old ? db : (a * db + omA * old);
        }

        // Two extra points for the bottom corners that close the filled shape.
        var pc = new PointCollection(CurvePoints + 2);
        double dbRange = AnalyzerMaxDb - AnalyzerMinDb;

        for (int p = 0; p < CurvePoints; p++)
        {
            double rawX = (double)p / (CurvePoints - 1);
            double cx = rawX * w;
            double ds = _analyzerSmoothedDb[p];
            // 0 dB sits at the top and -90 dB at the bottom of the canvas.
            double cy = h - (ds - AnalyzerMinDb) / dbRange * h;
            pc.Add(new Point(cx, cy));
        }

        // The bottom-right and then bottom-left corners close the polygon along the canvas floor.
        pc.Add(new Point(w, h));
        pc.Add(new Point(0, h));

        _analyzerPolygon.Points = pc;
    }

    /// <summary>
    /// Switching every band on or off leaves the chosen preset as no longer matching, so the
    /// selection is cleared while its name stays.
    /// </summary>
    private void OnAllOn(object sender, RoutedEventArgs e)
    {
        SetAllEnabled(true);
        MarkPresetDirty();
    }

    private void OnAllOff(object sender, RoutedEventArgs e)
    {
        SetAllEnabled(false);
        MarkPresetDirty();
    }

    /// <summary>
    /// The flag is held for the whole loop; the curve is redrawn once at the end, not once per
    /// band.
    /// </summary>
    private void SetAllEnabled(bool enabled)
    {
        _suppressUpdate = true;
        for (int i = 0; i < _bands.Length; i++)
        {
            _bands[i].Enabled = enabled;
            _bandControls[i].ChkOn.IsChecked = enabled;
            _eq.UpdateBand(i, _bands[i]);
        }
        _suppressUpdate = false;
        UpdateCurve();
    }

    /// <summary>
    /// Restores the default bands, makes them the double-click baseline, rewrites every control,
    /// and clears the preset selection and name.
    /// </summary>
    private void OnReset(object sender, RoutedEventArgs e)
    {
        _presetBaseline = (EqBandSettings[])_defaults.Clone();
        _suppressUpdate = true;
        for (int i = 0; i < _bands.Length; i++)
        {
            // Each band slot is reassigned from _defaults.
            _bands[i] = _defaults[i];
            BandControls bc = _bandControls[i];
            bc.ChkOn.IsChecked = _defaults[i].Enabled;
            bc.TxtFreq.Text = _defaults[i].Frequency.ToString("0", CultureInfo.InvariantCulture);
            if (bc.TxtGain != null) bc.TxtGain.Text = _defaults[i].GainDb.ToString("0.0", CultureInfo.InvariantCulture);
            bc.TxtQ.Text = _defaults[i].Q.ToString("0.000", CultureInfo.InvariantCulture);
            _eq.UpdateBand(i, _bands[i]);
        }
        _suppressUpdate = false;
        UpdateCurve();
        // The combo box is cleared under the preset flag, so OnPresetSelectionChanged doesn't try
        // to apply anything.
        _suppressPresetSelectionChange = true;
        CmbPreset.SelectedIndex = -1;
        CmbPreset.Text = "";
        _suppressPresetSelectionChange = false;
        UpdatePresetButtons();
    }

    /// <summary>
    /// Fills the combo box with the built-in presets, then a separator and the user presets if
    /// there are any, and leaves nothing selected and no text.
    /// </summary>
    private void LoadPresetsIntoComboBox()
    {
        _suppressPresetSelectionChange = true;
        CmbPreset.Items.Clear();
        // Built-in presets come first in the list.
        foreach (EqPreset preset in EqPresetService.GetBuiltIns())
            CmbPreset.Items.Add(MakePresetItem(preset));
        _userPresets = EqPresetService.LoadUserPresets();
        // No separator is added when there are no user presets.
        if (_userPresets.Count > 0)
        {
            CmbPreset.Items.Add(new Separator());
            foreach (EqPreset preset in _userPresets)
                CmbPreset.Items.Add(MakePresetItem(preset));
        }
        // Ends with no selection and empty text, so any name typed afterwards starts fresh.
        CmbPreset.SelectedIndex = -1;
        CmbPreset.Text = "";
        _suppressPresetSelectionChange = false;
        UpdatePresetButtons();
    }

    /// <summary>
    /// Each item carries its preset in Tag, which the selection, name matching and reselection code
    /// read back.
    /// </summary>
    private static ComboBoxItem MakePresetItem(EqPreset preset)
    {
        var item = new ComboBoxItem { Tag = preset };
        // Built-ins with a resource key show localized text through a dynamic resource reference;
        // other presets show their stored name.
        if (preset.IsBuiltIn && !string.IsNullOrEmpty(preset.ResourceKey))
            item.SetResourceReference(ContentControl.ContentProperty, preset.ResourceKey);
        else
            item.Content = preset.Name;
        return item;
    }

    /// <summary>
    /// Applies the chosen preset's bands, puts the displayed name in the combo text, and refreshes
    /// the buttons.
    /// </summary>
    private void OnPresetSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressPresetSelectionChange) return;
        // A separator or a cleared selection only refreshes the buttons.
        if (CmbPreset.SelectedItem is not ComboBoxItem item || item.Tag is not EqPreset preset) { UpdatePresetButtons(); return; }
        ApplyPreset(preset);
        // ParkFocusDeferred is called on the dialog right after applying a preset.
        DialogFocusHelper.ParkFocusDeferred(this);
        _suppressPresetSelectionChange = true;
        // The displayed name is written under the flag so the text change doesn't re-run this
        // logic.
        CmbPreset.Text = item.Content?.ToString() ?? "";
        _suppressPresetSelectionChange = false;
        UpdatePresetButtons();
    }

    private void OnPresetTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressPresetSelectionChange) return;
        UpdatePresetButtons();
    }

    /// <summary>
    /// Save is enabled for any non-empty name that isn't the displayed name of a built-in; Delete
    /// only when the name matches a user preset. Both checks trim the name and ignore case.
    /// </summary>
    private void UpdatePresetButtons()
    {
        string name = (CmbPreset.Text ?? "").Trim();
        // For example, typing the displayed name of a built-in in different case still counts as a
        // match and disables Save.
        bool matchesBuiltIn = !string.IsNullOrEmpty(name) && MatchesBuiltInName(name);
        BtnPresetSave.IsEnabled = !string.IsNullOrEmpty(name) && !matchesBuiltIn;
        BtnPresetDelete.IsEnabled = !string.IsNullOrEmpty(name)
            && _userPresets.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Compares against the text each built-in item actually shows, which for resource-backed items
    /// is the localized string.
    /// </summary>
    private bool MatchesBuiltInName(string name)
    {
        foreach (object item in CmbPreset.Items)
        {
            if (item is not ComboBoxItem ci) continue;
            if (ci.Tag is not EqPreset p || !p.IsBuiltIn) continue;
            if (string.Equals(ci.Content?.ToString() ?? "", name, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Copies a preset's bands into the live bands, the controls and the EQ, and makes them the new
    /// double-click baseline.
    /// </summary>
    private void ApplyPreset(EqPreset preset)
    {
        // A preset with no bands or a different band count is ignored, and nothing changes.
        if (preset.Bands == null || preset.Bands.Length != _bands.Length) return;
        // The baseline array is a clone, so later changes to the baseline array don't touch the
        // preset's array.
        _presetBaseline = (EqBandSettings[])preset.Bands.Clone();
        _suppressUpdate = true;
        for (int i = 0; i < _bands.Length; i++)
        {
            _bands[i] = preset.Bands[i];
            BandControls bc = _bandControls[i];
            bc.ChkOn.IsChecked = _bands[i].Enabled;
            bc.TxtFreq.Text = _bands[i].Frequency.ToString("0", CultureInfo.InvariantCulture);
            if (bc.TxtGain != null)
                bc.TxtGain.Text = _bands[i].GainDb.ToString("0.0", CultureInfo.InvariantCulture);
            bc.TxtQ.Text = _bands[i].Q.ToString("0.000", CultureInfo.InvariantCulture);
            _eq.UpdateBand(i, _bands[i]);
        }
        _suppressUpdate = false;
        UpdateCurve();
    }

    /// <summary>
    /// Clears the selected item but keeps the typed name, so the buttons treat the current settings
    /// as an unsaved edit under that name.
    /// </summary>
    private void MarkPresetDirty()
    {
        // With no selection there is nothing to mark.
        if (CmbPreset.SelectedIndex < 0) return;
        // The text is saved and restored around the change, so clearing SelectedIndex doesn't lose
        // the name.
        string saved = CmbPreset.Text;
        _suppressPresetSelectionChange = true;
        CmbPreset.SelectedIndex = -1;
        _suppressPresetSelectionChange = false;
        CmbPreset.Text = saved;
        UpdatePresetButtons();
    }

    /// <summary>
    /// Saves the current bands as a user preset under the trimmed combo text, replacing any user
    /// preset whose name matches without regard to case. It then writes the list and reselects the
    /// saved preset.
    /// </summary>
    private void OnPresetSave(object sender, RoutedEventArgs e)
    {
        string name = (CmbPreset.Text ?? "").Trim();
        if (string.IsNullOrEmpty(name)) return;
        // A case-only difference overwrites the existing entry, and the new casing becomes its
        // name.
        int existing = _userPresets.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        // The preset gets its own array, so later assignments into _bands don't change the saved
        // array.
        EqBandSettings[] bandsCopy = new EqBandSettings[_bands.Length];
        Array.Copy(_bands, bandsCopy, _bands.Length);
        EqPreset preset = new EqPreset { Name = name, Bands = bandsCopy, IsBuiltIn = false };
        // New presets go at the end of the user list.
        if (existing >= 0) _userPresets[existing] = preset;
        else _userPresets.Add(preset);
        // The whole list is written, not just the changed entry.
        EqPresetService.SaveUserPresets(_userPresets);
        RebuildComboBoxAndSelect(preset);
        DialogFocusHelper.ParkFocusDeferred(this);
    }

    /// <summary>
    /// Deletes the user preset named in the combo text after an OK/Cancel confirmation, saves the
    /// list and rebuilds the combo box with nothing selected.
    /// </summary>
    private void OnPresetDelete(object sender, RoutedEventArgs e)
    {
        string name = (CmbPreset.Text ?? "").Trim();
        EqPreset? preset = _userPresets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (preset == null) return;
        // A built-in English prompt is used if the resource is missing or isn't a string.
        string format = Application.Current.Resources["Eq_PresetDeleteConfirm"] as string ?? "Delete preset \"{0}\"?";
        string message = string.Format(format, preset.Name);
        if (MessageBox.Show(this, message, LocalizationService.GetString("App_Title"), MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK) return;
        // Every entry matching the name without regard to case is removed.
        _userPresets.RemoveAll(p => string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
        EqPresetService.SaveUserPresets(_userPresets);
        // The rebuild leaves no preset selected and the text empty.
        LoadPresetsIntoComboBox();
        DialogFocusHelper.ParkFocusDeferred(this);
    }

    /// <summary>
    /// Reloads the list, then selects the user preset with the given name. Selection is done under
    /// the flag, so the preset isn't reapplied to the bands.
    /// </summary>
    private void RebuildComboBoxAndSelect(EqPreset toSelect)
    {
        LoadPresetsIntoComboBox();
        for (int i = 0; i < CmbPreset.Items.Count; i++)
        {
            if (CmbPreset.Items[i] is not ComboBoxItem item) continue;
            // Only user presets are searched, so a user preset is never confused with a built-in
            // of the same name.
            if (item.Tag is not EqPreset p || p.IsBuiltIn) continue;
            if (!string.Equals(p.Name, toSelect.Name, StringComparison.OrdinalIgnoreCase)) continue;
            _suppressPresetSelectionChange = true;
            CmbPreset.SelectedIndex = i;
            _suppressPresetSelectionChange = false;
            // Text is set after the flag is cleared; the text-change handler then only refreshes
            // the buttons.
            CmbPreset.Text = toSelect.Name;
            UpdatePresetButtons();
            return;
        }
    }

    /// <summary>
    /// Only raises ApplyRequested; the dialog stays open and keeps previewing.
    /// </summary>
    private void OnApply(object sender, RoutedEventArgs e)
    {
        ApplyRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Closing also runs OnClosed, which removes the preview effect.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Stops the analyzer and clears the engine's preview effect, so audio no longer passes through
    /// the dialog's EQ.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        StopAnalyzerTimer();
        _effect.Tap.Active = false;
        _audioEngine.SetPreviewEffect(null);
    }

    /// <summary>
    /// Controls of one band column, kept so the setters can rewrite their text.
    /// </summary>
    private class BandControls
    {
        public StackPanel Root = null!;
        public CheckBox ChkOn = null!;
        public TextBox TxtFreq = null!;
        /// <summary>
        /// Null for band types without gain.
        /// </summary>
        public TextBox? TxtGain;
        public TextBox TxtQ = null!;
    }
}
