/*
 * Shows one or two audio level bars on a dB scale from -60 to 0. Bars are painted into a pixel
 * buffer and shown through a WriteableBitmap, and OnRender draws the scale text. SetLevels takes
 * linear amplitudes, where 1.0 is 0 dB, and updates each channel's smoothed display value and peak
 * hold. It then calls RenderBars, which redraws the buffer, copies it into the bitmap and
 * invalidates the visual. OnRender places the bitmap in the left 20 units and the scale in the
 * next 30. Channels has no change callback, so a new value shows only on the next SetLevels, Reset
 * or size change.
 */
namespace LanteRa.Controls;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public class LevelMeterControl : FrameworkElement
{
    /// <summary>
    /// The bitmap and buffer are kept across calls and rebuilt only when the pixel size changes.
    /// </summary>
    WriteableBitmap? _bitmap;
    byte[]? _barPixels;

    private static readonly Color BackgroundColor = Color.FromRgb(20, 20, 30);
    private static readonly Color BarLowColor = Color.FromRgb(0, 180, 220);
    private static readonly Color BarMidColor = Color.FromRgb(240, 160, 0);
    private static readonly Color BarHighColor = Color.FromRgb(220, 40, 40);
    private static readonly Color PeakHoldColor = Color.FromRgb(255, 255, 255);
    private static readonly Color GridColor = Color.FromRgb(50, 50, 65);
    private static readonly Color ScaleBgColor = Color.FromRgb(30, 30, 40);
    private static readonly float[] ScaleDb = [0f, -6f, -12f, -18f, -24f, -30f, -36f, -42f, -48f, -54f, -60f];
    private static readonly Typeface ScaleFont = new("Consolas");

    private static readonly Brush ScaleTextBrush = Freeze(new SolidColorBrush(Color.FromRgb(180, 180, 180)));
    private static readonly Pen TickPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(80, 80, 90))), 1));

    private const float DbMin = -60f;
    private const float DbMax = 0f;
    private const float DbRange = DbMax - DbMin;
    private const float RedDb = -6f;
    private const float YellowDb = -18f;

    private const double FontSize = 9;
    private const int BarAreaWidth = 20;
    private const int ScaleWidth = 30;

    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();

        return freezable;
    }

    public int Channels
    {
        get => (int)GetValue(ChannelsProperty);
        set => SetValue(ChannelsProperty, value);
    }

    public static readonly DependencyProperty ChannelsProperty =
        DependencyProperty.Register(nameof(Channels), typeof(int), typeof(LevelMeterControl),
            new PropertyMetadata(1));

    /// <summary>
    /// Peak hold state: the held level and the number of remaining SetLevels calls before it starts
    /// to fall.
    /// </summary>
    private float _peakHoldL;
    private float _peakHoldR;
    private int _peakHoldCounterL;
    private int _peakHoldCounterR;

    /// <summary>
    /// The hold counts calls, not time, so its duration depends on how often SetLevels is called.
    /// </summary>
    private const int PeakHoldFrames = 30;

    private float _displayL;
    private float _displayR;
    /// <summary>
    /// Each decay step multiplies by 0.85, about -1.4 dB per step.
    /// </summary>
    private const float SmoothDown = 0.85f;

    public LevelMeterControl()
    {
        Width = 50;
        ClipToBounds = true;
    }

    public void SetLevels(float left, float right)
    {
        UpdatePeakHold(left, ref _peakHoldL, ref _peakHoldCounterL);
        UpdatePeakHold(right, ref _peakHoldR, ref _peakHoldCounterR);
        // The display rises at once and falls gradually. For example, a display of 1.0 followed by
        // a level of 0.5 becomes max(0.5, 0.85) = 0.85.
        _displayL = Math.Max(left, _displayL * SmoothDown);
        _displayR = Math.Max(right, _displayR * SmoothDown);
        RenderBars();
    }

    public void Reset()
    {
        _displayL = _displayR = 0f;
        _peakHoldL = _peakHoldR = 0f;
        _peakHoldCounterL = _peakHoldCounterR = 0;
        RenderBars();
    }

    /// <summary>
    /// A new maximum restarts the hold. For example, a peak of 0.8 stays for the next 30 lower
    /// calls, and the call after that starts scaling it by 0.85 per call.
    /// </summary>
    private static void UpdatePeakHold(float level, ref float peakHold, ref int counter)
    {
        if (level > peakHold)
        {
            peakHold = level;
            counter = PeakHoldFrames;
        }
        else if (counter > 0)
        {
            counter--;
        }
        else
        {
            peakHold *= SmoothDown;
        }
    }

    private void RenderBars()
    {
        int imgW = BarAreaWidth;
        // The height is truncated to whole pixels. Because the bitmap uses 96 DPI, one bitmap
        // pixel spans one device-independent unit.
        int imgH = (int)ActualHeight;

        if (imgW <= 0 || imgH <= 0)
            return;

        if (_bitmap == null || _bitmap.PixelWidth != imgW || _bitmap.PixelHeight != imgH)
        {
            _bitmap = new WriteableBitmap(imgW, imgH, 96, 96, PixelFormats.Bgra32, null);
        }

        int stride = imgW * 4;
        int bytes = imgH * stride;

        if (_barPixels == null || _barPixels.Length != bytes)
            _barPixels = new byte[bytes];

        byte[] pixels = _barPixels;

        FillBackground(pixels, BackgroundColor);

        if (Channels >= 2)
        {
            int gap = 2;
            // In stereo each bar is (20 − 4) / 2 = 8 pixels wide. The left bar covers columns 1–8
            // and the right bar covers 11–18. In mono the single bar covers columns 1–18.
            int barW = (imgW - gap * 2) / 2;

            DrawBar(pixels, imgW, imgH, 1, barW, _displayL, _peakHoldL);
            DrawBar(pixels, imgW, imgH, 1 + barW + gap, barW, _displayR, _peakHoldR);
        }
        else
        {
            int gap = 1;
            int barW = imgW - gap * 2;

            DrawBar(pixels, imgW, imgH, gap, barW, _displayL, _peakHoldL);
        }

        // Grid lines are drawn after the bars so that they cross them.
        DrawBarGridLines(pixels, imgW, imgH);

        // WritePixels copies the finished buffer into the bitmap, and InvalidateVisual makes
        // OnRender draw it again.
        _bitmap.WritePixels(new Int32Rect(0, 0, imgW, imgH), pixels, stride, 0);

        InvalidateVisual();
    }

    private static void FillBackground(byte[] pixels, Color c)
    {
        // Bgra32 stores each pixel as blue, green, red and then alpha.
        for (int i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = c.B;
            pixels[i + 1] = c.G;
            pixels[i + 2] = c.R;
            pixels[i + 3] = 255;
        }
    }

    private static void DrawBar(byte[] pixels, int imgW, int imgH, int barX, int barWidth,
        float level, float peakHold)
    {
        int levelPx = DbToPixels(level, imgH);
        int peakPx = DbToPixels(peakHold, imgH);
        // peakY counts from the top, since bitmap rows run downward; a peak at full scale maps to
        // the height itself and is held on the top row.
        int peakY = Math.Max(0, imgH - 1 - peakPx);

        int stride = imgW * 4;

        // Each row's colour comes from its own dB position, not from the level. Rows above -6 dB
        // are red, rows above -18 dB are amber and the rest are cyan, so the colour bands stay
        // fixed as the bar grows.
        for (int rowFromBottom = 0; rowFromBottom < levelPx && rowFromBottom < imgH; rowFromBottom++)
        {
            int y = imgH - 1 - rowFromBottom;
            float db = PixelsToDb(rowFromBottom, imgH);
            Color c = db > RedDb ? BarHighColor :
                      db > YellowDb ? BarMidColor :
                      BarLowColor;
            FillRow(pixels, stride, y, barX, barWidth, c);
        }

        // The peak row is drawn even when the bar is lower, and a near-zero peak is not drawn at
        // all.
        if (peakHold > 0.00001f && peakY >= 0 && peakY < imgH)
        {
            FillRow(pixels, stride, peakY, barX, barWidth, PeakHoldColor);
        }
    }

    private static void FillRow(byte[] pixels, int stride, int y,
        int x, int width, Color c)
    {
        for (int px = 0; px < width; px++)
        {
            int idx = y * stride + (x + px) * 4;
            // Writes that would fall outside the buffer are skipped.
            if (idx >= 0 && idx + 3 < pixels.Length)
            {
                pixels[idx] = c.B;
                pixels[idx + 1] = c.G;
                pixels[idx + 2] = c.R;
                pixels[idx + 3] = 255;
            }
        }
    }

    private static void DrawBarGridLines(byte[] pixels, int w, int h)
    {
        int stride = w * 4;

        foreach (float db in ScaleDb)
        {
            // The 0 dB and -60 dB lines would fall on the top and bottom edges, so they are not
            // drawn.
            if (db <= DbMin || db >= DbMax)
                continue;

            // For example, at h = 300 a -6 dB line is 54/60 · 300 = 270 pixels up, which is row y
            // = 29.
            int y = h - 1 - DbToPixelsFromDb(db, h);

            if (y >= 0 && y < h)
            {
                for (int x = 0; x < w; x++)
                {
                    int idx = y * stride + x * 4;
                    if (idx >= 0 && idx + 3 < pixels.Length)
                    {
                        pixels[idx] = GridColor.B;
                        pixels[idx + 1] = GridColor.G;
                        pixels[idx + 2] = GridColor.R;
                        pixels[idx + 3] = 255;
                    }
                }
            }
        }
    }

    private static int DbToPixels(float level, int height)
    {
        // Levels at or below 0.00001 (-100 dB) give no bar, which also avoids taking the log of
        // zero. Levels above 1.0 are clamped to full height. For example, 0.5 is about -6.02 dB,
        // which at h = 300 gives 269 pixels.
        if (level <= 0.00001f) return 0;
        float db = 20f * MathF.Log10(level);
        db = Math.Clamp(db, DbMin, DbMax);
        return (int)((db - DbMin) / DbRange * height);
    }

    private static int DbToPixelsFromDb(float db, int height)
    {
        db = Math.Clamp(db, DbMin, DbMax);
        return (int)((db - DbMin) / DbRange * height);
    }

    private static float PixelsToDb(int pixels, int height)
    {
        // This is the unclamped inverse of the pixel mapping, so row 0 maps to -60 dB.
        return (float)pixels / height * DbRange + DbMin;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double dw = ActualWidth;
        double dh = ActualHeight;
        if (dw <= 0 || dh <= 0)
            return;

        if (_bitmap != null)
        {
            dc.DrawImage(_bitmap, new Rect(0, 0, BarAreaWidth, dh));
        }

        double scaleX = BarAreaWidth;
        // The scale background brush is created again on each render.
        dc.DrawRectangle(new SolidColorBrush(ScaleBgColor), null,
            new Rect(scaleX, 0, ScaleWidth, dh));

        double dpiScale = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        foreach (float db in ScaleDb)
        {
            // -60 dB maps to the bottom edge and 0 dB maps to the top. The scale uses the full
            // double height, while the bitmap rows use the truncated height.
            double t = (db - DbMin) / DbRange;
            double py = dh - t * dh;

            dc.DrawLine(TickPen, new Point(scaleX, py), new Point(scaleX + 3, py));

            // The bottom mark is labelled "-Inf" because levels at or below -60 dB show no bar.
            string label = db <= DbMin ? "-Inf" : $"{db:0}";

            var formatted = new FormattedText(
                label,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                ScaleFont,
                FontSize,
                ScaleTextBrush,
                dpiScale);

            double labelY = py - formatted.Height / 2;

            // Clamping keeps the 0 and -60 labels fully inside the control; one shorter than a
            // label pins them to the top.
            double clampedY = Math.Clamp(labelY, 0, Math.Max(0, dh - formatted.Height));

            dc.DrawText(formatted, new Point(scaleX + 4, clampedY));
        }
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);

        // Clearing the bitmap forces RenderBars to rebuild it at the new height and repaint at
        // once, without waiting for the next SetLevels.
        _bitmap = null;
        RenderBars();
    }
}
