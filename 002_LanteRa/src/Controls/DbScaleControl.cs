/*
 * Draws a fixed-width vertical dB scale beside an audio view, with a background, a -∞dB tick at
 * each region's centre and mirrored ticks for 0, -2.5, -6, -12 and -18 dB, plus red L/R labels
 * when there are two or more channels. Setting Channels or VerticalScale invalidates the visual,
 * and OnRender then redraws everything. In stereo the height is split into two equal regions, and
 * DrawScaleForRegion lays out each one. Every tick sits at centre ± amplitude × scaled
 * half-height, and each label is right-aligned just left of its tick at the right edge, rendered
 * as FormattedText at the current pixels-per-dip.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LanteRa.Controls
{
    /// <summary>
    /// Vertical dB-ticks display with channel labels. Drawn with raw
    /// DrawingContext for predictable text rendering across DPI scales.
    /// Channel labels (L/R) are rendered at the left edge inside the
    /// first few pixels of their region.
    /// </summary>
    public class DbScaleControl : FrameworkElement
    {
        /// <summary>
        /// Shared by the scale labels and the bold channel labels.
        /// </summary>
        private const double FontSize = 11.0;
        private static readonly Typeface ScaleFont = new("Consolas");
        private static readonly Brush TextBrush    = Freeze(new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E)));
        private static readonly Pen TickPen        = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x50))), 1.0));
        private static readonly Brush BackgroundBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xD2, 0xD2, 0xD7)));
        /// <summary>
        /// Levels mirrored above and below each region's centre; 0 dB lands on the region edge when
        /// VerticalScale is 1.
        /// </summary>
        private static readonly float[] DbLevels = { 0f, -2.5f, -6f, -12f, -18f };
        /// <summary>
        /// Where DrawLabel puts text relative to y: Top hangs it below y, Bottom rests it above y,
        /// Center centres it on y.
        /// </summary>
        private enum LabelAlign { Center, Top, Bottom }

        /// <summary>
        /// 0 or less draws only the background, 1 draws one full-height scale, and 2 or more draw
        /// split L/R regions.
        /// </summary>
        public static readonly DependencyProperty ChannelsProperty =
            DependencyProperty.Register(nameof(Channels), typeof(int),
                typeof(DbScaleControl), new PropertyMetadata(1, OnPropertyChanged));

        /// <summary>
        /// Multiplies every tick's distance from its region centre; ticks pushed outside their
        /// region are not drawn.
        /// </summary>
        public static readonly DependencyProperty VerticalScaleProperty =
            DependencyProperty.Register(nameof(VerticalScale), typeof(double),
                typeof(DbScaleControl), new PropertyMetadata(1.0, OnPropertyChanged));

        public int Channels
        {
            get => (int)GetValue(ChannelsProperty);
            set => SetValue(ChannelsProperty, value);
        }

        public double VerticalScale
        {
            get => (double)GetValue(VerticalScaleProperty);
            set => SetValue(VerticalScaleProperty, value);
        }

        public DbScaleControl()
        {
            // Ticks and labels are laid out from the right edge of this fixed width; ClipToBounds
            // cuts off any text that overruns the control.
            Width = 62;
            ClipToBounds = true;
        }

        private static readonly Brush ChannelLabelBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xDC, 0x28, 0x28)));

        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DbScaleControl)d).InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            // Nothing is drawn until layout has given the control a real size.
            if (w <= 0 || h <= 0) return;

            // Background
            dc.DrawRectangle(BackgroundBrush, null, new Rect(0, 0, w, h));

            if (Channels <= 0) return;

            bool isStereo = Channels >= 2;
            // Passing pixels-per-dip to FormattedText keeps glyphs sized correctly on high-DPI
            // monitors.
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            if (isStereo)
            {
                // L is drawn on top, R at the bottom.
                // Regions share a boundary. With VerticalScale 1 it is where L's bottom and R's top
                // 0dB meet, so those ticks are skipped and drawn once below; at other scales each
                // region labels its own levels there.
                double halfH = h / 2.0;
                // Exact equality, so a scale even slightly off 1 makes each region draw its own
                // 0dB ticks.
                bool shared0dB = VerticalScale == 1.0;
                DrawScaleForRegion(dc, w, 0.0,    halfH, dpi, skipTop0dB: false,     skipBottom0dB: shared0dB); // L: 0dB at top
                DrawScaleForRegion(dc, w, halfH,  halfH, dpi, skipTop0dB: shared0dB, skipBottom0dB: false);     // R: 0dB at bottom
                // Labels are centred in each half; at a height of 200, L sits at y=50 and R at
                // y=150.
                DrawChannelLabel(dc, "L", halfH / 2.0,           dpi);
                DrawChannelLabel(dc, "R", halfH + halfH / 2.0,   dpi);

                // Center line between L and R: single 0dB tick + label
                if (shared0dB)
                {
                    dc.DrawLine(TickPen, new Point(w - 5, halfH), new Point(w, halfH));
                    // Centre alignment here, because this 0dB tick is mid-control rather than at a
                    // region edge.
                    DrawLabel(dc, "0dB", w - 7, halfH, dpi, LabelAlign.Center);
                }
            }
            else
            {
                // Mono uses one region over the full height and skips no 0dB tick.
                DrawScaleForRegion(dc, w, 0.0, h, dpi);
            }

            // Right border
            dc.DrawLine(TickPen, new Point(w - 0.5, 0), new Point(w - 0.5, h));
        }

        /// <summary>
        /// halfH is half the region height times VerticalScale. At scale 2 in a 200-high region
        /// starting at 0, halfH is 200, so -6 dB (about 0.501) lands about 100.2 px from the centre
        /// at 100. That puts yTop at -0.2, outside the region, so the tick is dropped.
        /// </summary>
        private void DrawScaleForRegion(DrawingContext dc, double w,
            double regionTop, double regionHeight, double dpiScale,
            bool skipTop0dB = false, bool skipBottom0dB = false)
        {
            double centerY = regionTop + regionHeight / 2.0;
            double halfH = regionHeight / 2.0 * VerticalScale;
            double regionBottom = regionTop + regionHeight;

            // -∞ dB at center (always visible, never skipped)
            dc.DrawLine(TickPen, new Point(w - 5, centerY), new Point(w, centerY));
            DrawLabel(dc, "-∞dB", w - 7, centerY, dpiScale, LabelAlign.Center);

            // Symmetric dB ticks above and below center (0dB skipped at
            // extremes when region-to-region boundaries already mark it)
            foreach (float db in DbLevels)
            {
                // dB to linear amplitude: -6 dB gives about 0.501, -18 dB about 0.126, 0 dB
                // exactly 1.
                double linAboveCenter = Math.Pow(10.0, db / 20.0);
                double yTop    = centerY - linAboveCenter * halfH;
                double yBottom = centerY + linAboveCenter * halfH;
                // Formatted with the current culture's decimal separator; -2.5 prints as -2.5dB
                // and -12 as -12dB.
                string label  = db == 0 ? "0dB" : $"{db:0.#}dB";
                // 0dB ticks fall on region edges at scale 1, so their labels are pushed inward to
                // stay visible.
                var topAlign    = db == 0 ? LabelAlign.Top : LabelAlign.Center;
                var bottomAlign = db == 0 ? LabelAlign.Bottom : LabelAlign.Center;

                // Bounds are inclusive, so a tick exactly on the region's edge is still drawn.
                if (yTop >= regionTop && yTop <= regionBottom
                    && !(db == 0f && skipTop0dB))
                {
                    dc.DrawLine(TickPen, new Point(w - 5, yTop), new Point(w, yTop));
                    DrawLabel(dc, label, w - 7, yTop, dpiScale, topAlign);
                }
                // With VerticalScale 0, yTop and yBottom both equal centerY; this check stops the
                // same label being drawn twice there.
                if (yBottom > centerY
                    && yBottom >= regionTop && yBottom <= regionBottom
                    && !(db == 0f && skipBottom0dB))
                {
                    dc.DrawLine(TickPen, new Point(w - 5, yBottom), new Point(w, yBottom));
                    DrawLabel(dc, label, w - 7, yBottom, dpiScale, bottomAlign);
                }
            }
        }

        /// <summary>
        /// Frozen brushes and pens become read-only, which lets these static instances be shared by
        /// every control.
        /// </summary>
        private static T Freeze<T>(T freezable) where T : Freezable
        {
            freezable.Freeze();
            return freezable;
        }

        /// <summary>
        /// The bold typeface and text are rebuilt on each call, and the letter is drawn 3 px from
        /// the left edge.
        /// </summary>
        private static void DrawChannelLabel(DrawingContext dc, string label, double centerY, double dpiScale)
        {
            var bold = new Typeface(ScaleFont.FontFamily,
                FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            var ft = new FormattedText(label, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, bold, FontSize, ChannelLabelBrush, dpiScale);
            dc.DrawText(ft, new Point(3, centerY - ft.Height / 2.0));
        }

        private static void DrawLabel(DrawingContext dc, string label, double x, double y,
            double dpiScale, LabelAlign align = LabelAlign.Center)
        {
            var ft = new FormattedText(label, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, ScaleFont, FontSize, TextBrush, dpiScale);
            // Text ends at x; callers pass w - 7, which is 2 px left of the tick that starts at w
            // - 5.
            double drawX = x - ft.Width;
            double drawY = align switch
            {
                LabelAlign.Top    => y,
                LabelAlign.Bottom => y - ft.Height,
                _                 => y - ft.Height / 2.0,
            };
            dc.DrawText(ft, new Point(drawX, drawY));
        }
    }
}
