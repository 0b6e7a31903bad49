/*
 * Draws the document as waveform lanes or a spectrogram and turns mouse and wheel input into
 * cursor, selection, playback and zoom changes on MainViewModel. Two fields define the whole
 * mapping from frames to pixels, _viewStart and _framesPerPixel, and only SetView changes them: it
 * clamps them to the file, pushes the range to the scroll bar and raises ViewChanged. The view
 * model's PropertyChanged decides between resetting the view, re-clamping after an edit, following
 * playback or just repainting. The spectrogram bitmap is cached and rebuilt only when
 * _spectrumDirty is set or the size changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LanteRa.Core;
using LanteRa.Models;
using LanteRa.ViewModels;
using NAudio.Dsp;

namespace LanteRa.Views;

/// <summary>
/// The document's audio: one waveform lane per channel drawn from the peak mipmap at the current
/// zoom, or an STFT spectrogram on a log-frequency axis. A click sets the cursor, a drag the
/// selection, a double-click plays from there; the playback line follows the view model.
/// </summary>
public class WaveformView : FrameworkElement
{
    /// <summary>
    /// The FFT yields 1024 magnitude bins from 2048 samples.
    /// </summary>
    private const int FftSize = 2048;
    private const double SpectrumMinHz = 20.0;
    /// <summary>
    /// This level maps to black; 0 dB maps to the top of the colour scale.
    /// </summary>
    private const double SpectrumFloorDb = -120.0;
    /// <summary>A press that moves less than this is a click, not a drag.</summary>
    private const double DragThresholdPx = 3.0;
    private const double ZoomStep = 2.0;
    /// <summary>
    /// Zooming in stops at 16 pixels per frame.
    /// </summary>
    private const double MinFramesPerPixel = 1.0 / 16;

    /// <summary>
    /// Frozen brushes and pens can be shared as statics and drawn without change tracking.
    /// </summary>
    private static readonly Brush BackgroundBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x2E)));
    private static readonly Pen WavePen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(0x40, 0xC0, 0xF0))), 1.0));
    private static readonly Pen SnapshotPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(0xF0, 0xA0, 0x40))), 1.0));
    private static readonly Pen AxisPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x60))), 1.0));
    private static readonly Pen CursorPen = Freeze(new Pen(Brushes.White, 1.0));
    private static readonly Pen PlayPen = Freeze(new Pen(Brushes.LimeGreen, 1.5));
    private static readonly Brush SelectionBrush = Freeze(new SolidColorBrush(Color.FromArgb(0x50, 0x80, 0xA0, 0xFF)));

    private readonly MainViewModel _vm;
    private readonly ScrollBar _scrollBar;
    /// <summary>
    /// A pixel x shows the frames from _viewStart + x * _framesPerPixel up to the next column's
    /// start.
    /// </summary>
    private double _framesPerPixel = 1;
    private long _viewStart;
    /// <summary>
    /// Null when no press is in progress; otherwise the frame under the press, which anchors the
    /// selection.
    /// </summary>
    private long? _dragAnchor;
    private Point _pressPoint;
    private WriteableBitmap? _spectrum;
    /// <summary>
    /// Set by anything that moves or changes what is shown; OnRender clears it after rebuilding.
    /// </summary>
    private bool _spectrumDirty = true;

    public WaveformView(MainViewModel vm, ScrollBar scrollBar)
    {
        _vm = vm;
        _scrollBar = scrollBar;
        ClipToBounds = true;
        Focusable = true;
        _vm.PropertyChanged += OnViewModelChanged;
        // The scroll bar works in frames, so its value is used as the new start; SetView clamps
        // it.
        _scrollBar.Scroll += (_, _) => SetView((long)_scrollBar.Value, _framesPerPixel);
        // A resize changes VisibleFrames, so the start is clamped again.
        SizeChanged += (_, _) => SetView(_viewStart, _framesPerPixel);
    }

    public bool ShowSpectrogram { get; private set; }

    /// <summary>Raised when the visible frame range changes, for the frequency axis and the scroll bar.</summary>
    public event EventHandler? ViewChanged;

    private long TotalFrames => _vm.Document?.TotalSamples ?? 0;
    /// <summary>
    /// Frames that fit across the width, rounded up: 800 px at 2.5 frames per pixel shows 2000.
    /// </summary>
    private long VisibleFrames => (long)Math.Ceiling(ActualWidth * _framesPerPixel);

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.Document):
                // A new document resets zoom and scroll to the initial view.
                ShowInitialView();
                return;
            case nameof(MainViewModel.DurationText):
            case nameof(MainViewModel.IsShowingA):
                // The samples changed: keep the view inside the (maybe shorter) file.
                _spectrumDirty = true;
                // Only the clamp is needed here; SetView also repaints and marks the spectrogram
                // for rebuild.
                SetView(_viewStart, _framesPerPixel);
                return;
            case nameof(MainViewModel.PlaybackPosition):
                FollowPlayback();
                break;
        }
        // Cursor, selection and the other properties just repaint.
        InvalidateVisual();
    }

    // ── Zoom and scroll ───────────────────────────────────────────────────────

    /// <summary>The first InitialViewSeconds of a newly opened file (0 = the whole file).</summary>
    public void ShowInitialView()
    {
        var doc = _vm.Document;
        _spectrumDirty = true;
        // With no document, or before layout gives a width, the view falls back to one frame per
        // pixel from the start.
        if (doc == null || ActualWidth <= 0)
        {
            SetView(0, 1);
            return;
        }
        // For example, 10 seconds at 48000 Hz is 480000 frames, about 600 frames per pixel at 800
        // px; a shorter file is shown whole.
        long frames = _vm.Settings.InitialViewSeconds > 0
            ? Math.Min(TotalFrames, (long)_vm.Settings.InitialViewSeconds * doc.SampleRate)
            : TotalFrames;
        // Max(1, frames) keeps an empty file from giving zero frames per pixel.
        SetView(0, Math.Max(1, frames) / ActualWidth);
    }

    /// <summary>
    /// The widths are floored at 1 so an unlaid view or empty file never divides by zero.
    /// </summary>
    public void ZoomFit() => SetView(0, Math.Max(1, TotalFrames) / Math.Max(1, ActualWidth));

    public void ZoomIn() => Zoom(1 / ZoomStep);

    public void ZoomOut() => Zoom(ZoomStep);

    /// <summary>
    /// Which edge stays put: a view that shows the start of the file keeps it, one that shows the
    /// end keeps that; any other view zooms around the cursor.
    /// </summary>
    private ZoomAnchor Anchor() =>
        _viewStart <= 0 ? ZoomAnchor.Start
        : _viewStart + VisibleFrames >= TotalFrames ? ZoomAnchor.End
        : ZoomAnchor.None;

    private void Zoom(double factor)
    {
        if (ActualWidth <= 0) return;
        // The scale is held between the closest zoom and the one that fits the whole file, so
        // zooming out stops at fit.
        double fpp = Math.Clamp(_framesPerPixel * factor, MinFramesPerPixel, Math.Max(1, TotalFrames) / ActualWidth);
        long newVisible = (long)Math.Ceiling(ActualWidth * fpp);
        long start = Anchor() switch
        {
            ZoomAnchor.Start => 0,
            ZoomAnchor.End => TotalFrames - newVisible,
            // The cursor keeps its place on screen.
            _ => _vm.CursorPosition - (long)((_vm.CursorPosition - _viewStart) / _framesPerPixel * fpp),
        };
        SetView(start, fpp);
    }

    private void SetView(long start, double framesPerPixel)
    {
        // Every caller's scale is floored here, including the ones from resize and scroll.
        _framesPerPixel = Math.Max(MinFramesPerPixel, framesPerPixel);
        // The start stays between 0 and the last start that still fills the width, or 0 when the
        // file is shorter than the view.
        _viewStart = Math.Clamp(start, 0, Math.Max(0, TotalFrames - VisibleFrames));
        _scrollBar.Maximum = Math.Max(0, TotalFrames - VisibleFrames);
        _scrollBar.ViewportSize = VisibleFrames;
        _scrollBar.LargeChange = Math.Max(1, VisibleFrames * 0.9);
        _scrollBar.SmallChange = Math.Max(1, VisibleFrames * 0.1);
        // Value is set after Maximum, so it is not clamped against the old range.
        _scrollBar.Value = _viewStart;
        _spectrumDirty = true;
        InvalidateVisual();
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Pages the view on when the playback line leaves it.</summary>
    private void FollowPlayback()
    {
        if (!_vm.IsPlaying) return;
        long pos = _vm.PlaybackPosition;
        // When the line leaves the view, the next page starts at the playback position, putting it
        // at the left edge.
        if (pos < _viewStart || pos >= _viewStart + VisibleFrames) SetView(pos, _framesPerPixel);
    }

    public void ToggleSpectrogram()
    {
        ShowSpectrogram = !ShowSpectrogram;
        _spectrumDirty = true;
        InvalidateVisual();
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            Zoom(e.Delta > 0 ? 1 / ZoomStep : ZoomStep);
        else
            SetView(_viewStart - (long)(Math.Sign(e.Delta) * VisibleFrames * 0.1), _framesPerPixel);
        e.Handled = true;
    }

    // ── Mouse: cursor, selection, play ────────────────────────────────────────

    private long FrameAt(double x) => Math.Clamp(_viewStart + (long)(x * _framesPerPixel), 0, TotalFrames);

    /// <summary>
    /// The inverse of FrameAt; the result can fall outside 0..width, which callers check before
    /// drawing.
    /// </summary>
    private double XOf(long frame) => (frame - _viewStart) / _framesPerPixel;

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (_vm.Document == null) return;
        Focus();
        var frame = FrameAt(e.GetPosition(this).X);
        // A double-click plays from the clicked frame and cancels the drag begun by its first
        // click.
        if (e.ClickCount == 2)
        {
            _dragAnchor = null;
            _vm.PlayFrom(frame);
            return;
        }
        _pressPoint = e.GetPosition(this);
        _dragAnchor = frame;
        // Capture keeps move and release arriving when the pointer leaves the view mid-drag.
        CaptureMouse();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragAnchor is not { } anchor || e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(this);
        // Only horizontal movement counts, so a small wobble never makes a selection.
        if (Math.Abs(p.X - _pressPoint.X) < DragThresholdPx) return;
        _vm.Selection = new AudioSelection(anchor, FrameAt(p.X));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_dragAnchor is not { } anchor) return;
        _dragAnchor = null;
        ReleaseMouseCapture();
        var p = e.GetPosition(this);
        // The same threshold as OnMouseMove decides between drag and click.
        if (Math.Abs(p.X - _pressPoint.X) >= DragThresholdPx)
        {
            _vm.Selection = new AudioSelection(anchor, FrameAt(p.X));
            // After a drag the cursor moves to the selection's left edge, whichever way it was
            // dragged.
            _vm.CursorPosition = _vm.Selection.NormalizedStart;
            _vm.OnSelectionCompleted();
            return;
        }
        // A click moves the cursor to the pressed frame and clears any selection.
        _vm.CursorPosition = anchor;
        if (_vm.Selection.HasSelection)
        {
            _vm.Selection = new AudioSelection();
            _vm.OnSelectionCleared();
        }
    }

    // ── Drawing ───────────────────────────────────────────────────────────────

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        dc.DrawRectangle(BackgroundBrush, null, new Rect(0, 0, w, h));
        var doc = _vm.Document;
        if (doc == null || w <= 0 || h <= 0 || doc.Channels <= 0) return;

        if (ShowSpectrogram)
        {
            // Rebuilt when marked dirty or when the cached bitmap no longer matches the view's
            // size.
            if (_spectrumDirty || _spectrum == null || _spectrum.PixelWidth != (int)w || _spectrum.PixelHeight != (int)h)
                _spectrum = RenderSpectrogram(doc, (int)w, (int)h);
            _spectrumDirty = false;
            dc.DrawImage(_spectrum, new Rect(0, 0, w, h));
        }
        else
        {
            // The A snapshot is drawn only when both showing A and a snapshot mipmap exist.
            bool showA = _vm.IsShowingA && _vm.SnapshotMipmap != null;
            var mipmap = showA ? _vm.SnapshotMipmap! : doc.Mipmap;
            // Two lanes at most, matching DbScaleControl's L/R layout.
            int lanes = Math.Min(2, mipmap.Channels);
            double laneH = h / lanes;
            for (int ch = 0; ch < lanes; ch++)
            {
                double mid = laneH * ch + laneH / 2;
                dc.DrawLine(AxisPen, new Point(0, mid), new Point(w, mid));
                var geometry = new StreamGeometry();
                using (var ctx = geometry.Open())
                {
                    for (int x = 0; x < (int)w; x++)
                    {
                        long from = _viewStart + (long)(x * _framesPerPixel);
                        // When zoomed in below one frame per pixel, neighbouring columns share a
                        // frame, and the range is widened to at least one frame.
                        long to = Math.Max(from + 1, _viewStart + (long)((x + 1) * _framesPerPixel));
                        var (min, max) = mipmap.GetPeak(ch, from, to);
                        ctx.BeginFigure(new Point(x + 0.5, mid - max * laneH / 2), false, false);
                        // Max is drawn toward the top; the extra pixel keeps a flat stretch
                        // visible as a short line.
                        ctx.LineTo(new Point(x + 0.5, mid - min * laneH / 2 + 1), true, false);
                    }
                }
                geometry.Freeze();
                dc.DrawGeometry(null, showA ? SnapshotPen : WavePen, geometry);
            }
        }

        var sel = _vm.Selection;
        if (sel.HasSelection)
        {
            // The selection is clipped to the visible width and drawn over the waveform or
            // spectrogram.
            double x0 = Math.Max(0, XOf(sel.NormalizedStart)), x1 = Math.Min(w, XOf(sel.NormalizedEnd));
            if (x1 > x0) dc.DrawRectangle(SelectionBrush, null, new Rect(x0, 0, x1 - x0, h));
        }
        double cx = XOf(_vm.CursorPosition);
        if (cx >= 0 && cx <= w) dc.DrawLine(CursorPen, new Point(cx, 0), new Point(cx, h));
        // The playback line is drawn while paused as well as while playing.
        if (_vm.IsPlaying || _vm.IsPaused)
        {
            double px = XOf(_vm.PlaybackPosition);
            if (px >= 0 && px <= w) dc.DrawLine(PlayPen, new Point(px, 0), new Point(px, h));
        }
    }

    /// <summary>
    /// One STFT frame per pixel column (Hann window), each row read at its log-spaced frequency
    /// between 20 Hz and Nyquist, magnitude in dB mapped to colour.
    /// </summary>
    private WriteableBitmap RenderSpectrogram(AudioDocument doc, int width, int height)
    {
        // The spectrogram follows the A snapshot the same way the waveform does.
        var samples = _vm.IsShowingA && _vm.SnapshotSamples != null ? _vm.SnapshotSamples : doc.Samples;
        var window = Stft.CreateHannWindow(FftSize);
        var fft = new Complex[FftSize];
        var magnitudes = new float[FftSize / 2];
        var pixels = new int[width * height];
        double nyquist = doc.SampleRate / 2.0;
        double logMin = Math.Log(SpectrumMinHz), logMax = Math.Log(nyquist);

        for (int x = 0; x < width; x++)
        {
            // Each column's frame is centred on the middle of that column's frame span.
            long center = _viewStart + (long)((x + 0.5) * _framesPerPixel);
            Stft.ComputeFrame(samples, doc.Channels, center - FftSize / 2, FftSize, window, fft, magnitudes);
            for (int y = 0; y < height; y++)
            {
                // Rows run from Nyquist at the top to 20 Hz at the bottom, evenly spaced in log
                // frequency.
                double freq = Math.Exp(logMax - (logMax - logMin) * y / Math.Max(1, height - 1));
                // E.g. at 48000 Hz the Nyquist is 24000; 1000 Hz gives bin 1000 / 24000 × 1024 =
                // 42.
                int bin = Math.Clamp((int)(freq / nyquist * (FftSize / 2)), 0, FftSize / 2 - 1);
                // dB is mapped linearly: -120 gives 0, -60 gives 0.5, 0 gives 1.
                pixels[y * width + x] = Colour((magnitudes[bin] - SpectrumFloorDb) / -SpectrumFloorDb);
            }
        }

        // Bgr32 reads each int as 0xRRGGBB, which is the layout Colour builds.
        var bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
        bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>0..1 to black, blue, red, yellow, white.</summary>
    private static int Colour(double t)
    {
        // The range is split into four equal segments, with f the position within a segment.
        t = Math.Clamp(t, 0, 1) * 4;
        // t = 1 would be segment 4; it is held at 3 with f = 1, which gives white.
        int seg = Math.Min(3, (int)t);
        double f = t - seg;
        (double r, double g, double b) = seg switch
        {
            0 => (0.0, 0.0, f),
            1 => (f, 0.0, 1 - f),
            2 => (1.0, f, 0.0),
            _ => (1.0, 1.0, f),
        };
        return ((int)(r * 255) << 16) | ((int)(g * 255) << 8) | (int)(b * 255);
    }

    /// <summary>The visible frequency range for FreqScaleControl.</summary>
    public (double Min, double Max) FrequencyRange => (SpectrumMinHz, (_vm.Document?.SampleRate ?? 44100) / 2.0);

    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
