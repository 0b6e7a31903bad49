/*
 * Draws a vertical frequency ruler with a background, logarithmically placed tick marks, Hz or kHz
 * labels and a right edge line. Each of the three dependency properties calls OnPropertyChanged on
 * change, which invalidates the visual, so OnRender always rebuilds the ruler from current values.
 * The visible band is narrowed to no lower than 20 Hz and no higher than half the sample rate.
 * Only the fixed tick frequencies inside that band are drawn.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace LanteRa.Controls;

public class FreqScaleControl : FrameworkElement
{
    public static readonly DependencyProperty SampleRateProperty =
        DependencyProperty.Register(
            nameof(SampleRate),
            typeof(int),
            typeof(FreqScaleControl),
            new PropertyMetadata(44100, OnPropertyChanged));

    public static readonly DependencyProperty ViewFreqMinProperty =
        DependencyProperty.Register(
            nameof(ViewFreqMin),
            typeof(double),
            typeof(FreqScaleControl),
            new PropertyMetadata(20.0, OnPropertyChanged));

    public static readonly DependencyProperty ViewFreqMaxProperty =
        DependencyProperty.Register(
            nameof(ViewFreqMax),
            typeof(double),
            typeof(FreqScaleControl),
            new PropertyMetadata(22050.0, OnPropertyChanged));

    public int SampleRate
    {
        get => (int)GetValue(SampleRateProperty);
        set => SetValue(SampleRateProperty, value);
    }

    public double ViewFreqMin
    {
        get => (double)GetValue(ViewFreqMinProperty);
        set => SetValue(ViewFreqMinProperty, value);
    }

    public double ViewFreqMax
    {
        get => (double)GetValue(ViewFreqMaxProperty);
        set => SetValue(ViewFreqMaxProperty, value);
    }

    /// <summary>
    /// Brushes and pens are frozen through Freeze so these static instances cannot be modified
    /// later and can be reused on every render.
    /// </summary>
    private static readonly Typeface ScaleFont = new("Consolas");
    private static readonly Brush TextBrush = Freeze(new SolidColorBrush(Color.FromRgb(30, 30, 30)));
    private static readonly Pen TickPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(80, 80, 80))), 1));
    private static readonly Brush BackgroundBrush = Freeze(new SolidColorBrush(Color.FromRgb(210, 210, 215)));

    // Standard logarithmic frequency scale tick values (Hz).
    private static readonly double[] TickFreqs =
    [
        20, 30, 40, 50,
        70, 100, 150, 200, 300, 500,
        700, 1000, 1500, 2000, 3000, 5000, 7000,
        10000, 15000, 20000, 30000, 40000, 50000, 70000, 96000,
    ];

    private const double FontSize = 11;
    private const double FreqMinHz = 20.0;

    public FreqScaleControl()
    {
        Width = 62;
        ClipToBounds = true;
    }

    private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((FreqScaleControl)d).InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double width = ActualWidth, height = ActualHeight;
        if (width <= 0 || height <= 0)
            return;

        dc.DrawRectangle(BackgroundBrush, null, new Rect(0, 0, width, height));

        // A zero or negative sample rate falls back to 44100, so the Nyquist limit stays positive.
        int sr = SampleRate > 0 ? SampleRate : 44100;
        double nyquist = sr / 2.0;
        double effMin = Math.Max(ViewFreqMin, FreqMinHz);
        double effMax = Math.Min(ViewFreqMax, nyquist);

        // A band that collapses leaves only the background, for example a ViewFreqMax below 20 Hz.
        // Returning here also keeps logRange from being zero or negative in the division below.
        if (effMax <= effMin)
            return;

        double dpiScale = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        double logRange = Math.Log10(effMax / effMin);

        foreach (double freq in TickFreqs)
        {
            if (freq < effMin || freq > effMax)
                continue;

            // t is the tick's position on a log axis from 0 at effMin to 1 at effMax. For example,
            // with a 20–20000 Hz band logRange is 3, so 200 Hz gives t = 1/3. With a height of 301
            // that gives y = (2/3)·300 = 200, since low frequencies sit at the bottom.
            double t = Math.Log10(freq / effMin) / logRange;
            double y = (1 - t) * (height - 1);

            dc.DrawLine(TickPen, new Point(width - 5, y), new Point(width, y));

            // The "0.#" format drops a trailing zero, so 1500 becomes "1.5kHz", 10000 becomes
            // "10kHz" and 50 becomes "50Hz".
            string label = freq >= 1000
                ? $"{freq / 1000.0:0.#}kHz"
                : $"{freq:0}Hz";

            DrawLabel(dc, label, width - 7, y, dpiScale);
        }

        // Offsetting by half a unit centres the 1-wide pen on the last pixel column instead of
        // splitting it across two.
        dc.DrawLine(TickPen, new Point(width - 0.5, 0), new Point(width - 0.5, height));
    }

    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();

        return freezable;
    }

    private void DrawLabel(DrawingContext dc, string label, double x, double y, double dpiScale)
    {
        var formatted = new FormattedText(
            label,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            ScaleFont,
            FontSize,
            TextBrush,
            dpiScale);

        // Labels are right-aligned to x and vertically centred on the tick.
        double left = x - formatted.Width;
        double top = y - formatted.Height / 2;

        // Labels near the top or bottom edge are shifted back inside the control instead of being
        // clipped.
        if (top < 0)
            top = 0;
        else if (top + formatted.Height > ActualHeight)
            top = ActualHeight - formatted.Height;

        dc.DrawText(formatted, new Point(left, top));
    }
}
