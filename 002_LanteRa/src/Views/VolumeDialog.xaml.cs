/*
 * A modal WPF dialog that lets the user pick a gain in dB for each audio channel while previewing
 * the measured peak and RMS levels shifted by that gain. Callers go through Show, which returns
 * the chosen gains on OK and null otherwise. Exactly two channels get separate L and R sliders,
 * optional linking and an RMS auto-balance. Any other channel count uses Slider1 alone and applies
 * its value to every channel. Every slider change re-runs UpdatePeakInfo to refresh the preview
 * text.
 */
using LanteRa.Core;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace LanteRa.Views;

public partial class VolumeDialog : Window
{
    /// <summary>
    /// Stays empty unless OK is pressed, and then holds one gain per channel, matching the length
    /// of the peak array.
    /// </summary>
    public float[] ResultDbPerChannel { get; private set; } = Array.Empty<float>();

    /// <summary>
    /// Indexed by channel, and negative infinity marks a silent channel, which is shown as -∞
    /// instead of being offset by the gain.
    /// </summary>
    private readonly float[] _peakDb;
    private readonly float[] _rmsDb;
    private readonly int _channels;
    private readonly bool _stereo;
    /// <summary>
    /// Set while code writes one slider from another, so the echoed ValueChanged event does not
    /// copy the value back again.
    /// </summary>
    private bool _suppressLink;

    public VolumeDialog(float[] peakDbPerChannel, float[] rmsDbPerChannel)
    {
        InitializeComponent();
        _peakDb = peakDbPerChannel;
        _rmsDb = rmsDbPerChannel;
        // The channel count comes from the peak array, and the RMS array is only read at indices 0
        // and 1 in stereo.
        _channels = peakDbPerChannel.Length;
        _stereo = _channels == 2;

        if (_stereo)
        {
            Label1.Text = "L";
            Row2.Visibility = Visibility.Visible;
            LinkCheck.Visibility = Visibility.Visible;
            AutoBalanceButton.Visibility = Visibility.Visible;
            Height = 290;
        }

        UpdatePeakInfo();

        // A slider's Thumb exists only once its template is applied, so the lookup waits for
        // Loaded, and a double-click on the thumb resets that slider.
        Slider1.Loaded += (_, _) =>
        {
            if (FindThumb(Slider1) is { } t1)
                t1.MouseDoubleClick += (_, _) => Slider1.Value = 0; // reset to 0 dB
        };
        Slider2.Loaded += (_, _) =>
        {
            if (FindThumb(Slider2) is { } t2)
                t2.MouseDoubleClick += (_, _) => Slider2.Value = 0;
        };

        // Focus the first slider so keyboard input works immediately
        Slider1.Focus();
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first Thumb it reaches, or null if
    /// there is none.
    /// </summary>
    private static Thumb? FindThumb(DependencyObject parent)
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is Thumb thumb) return thumb;
            var found = FindThumb(child);
            if (found != null) return found;
        }
        return null;
    }

    private void OnSlider1Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        Value1.Text = $"{Slider1.Value:+0.00;-0.00;0.00} dB";
        // With linking on, writing Slider2 re-enters OnSlider2Changed, which sees _suppressLink
        // and only updates its own label and the preview.
        if (_stereo && LinkCheck.IsChecked == true && !_suppressLink)
        {
            _suppressLink = true;
            Slider2.Value = Slider1.Value;
            _suppressLink = false;
        }
        UpdatePeakInfo();
    }

    private void OnSlider2Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        Value2.Text = $"{Slider2.Value:+0.00;-0.00;0.00} dB";
        if (_stereo && LinkCheck.IsChecked == true && !_suppressLink)
        {
            _suppressLink = true;
            Slider1.Value = Slider2.Value;
            _suppressLink = false;
        }
        UpdatePeakInfo();
    }

    private void OnSlider1Wheel(object sender, MouseWheelEventArgs e)
    {
        // Each wheel event moves the value by a fixed 0.01 dB whatever the Delta size, and marking
        // it handled keeps the event from bubbling further.
        Slider1.Value += e.Delta > 0 ? 0.01 : -0.01;
        e.Handled = true;
    }

    private void OnSlider2Wheel(object sender, MouseWheelEventArgs e)
    {
        Slider2.Value += e.Delta > 0 ? 0.01 : -0.01;
        e.Handled = true;
    }

    private void OnAutoBalance(object sender, RoutedEventArgs e)
    {
        if (!_stereo) return;
        float l = _rmsDb[0], r = _rmsDb[1];
        // A silent channel has no usable level to balance against, so the sliders are left
        // unchanged.
        if (float.IsNegativeInfinity(l) || float.IsNegativeInfinity(r)) return;

        // Both channels are moved to their mean RMS, so L at -20 and R at -14 give a midpoint of
        // -17 and gains of +3 and -3, each clamped to its slider's range.
        float midpoint = (l + r) * 0.5f;
        float gainL = Math.Clamp(midpoint - l, (float)Slider1.Minimum, (float)Slider1.Maximum);
        float gainR = Math.Clamp(midpoint - r, (float)Slider2.Minimum, (float)Slider2.Maximum);

        _suppressLink = true;
        // Unlinking first lets the two sliders take different values instead of one copying the
        // other.
        LinkCheck.IsChecked = false;
        Slider1.Value = gainL;
        Slider2.Value = gainR;
        _suppressLink = false;

        // Labels are rewritten here because no ValueChanged event fires when a slider already
        // holds the new value.
        Value1.Text = $"{Slider1.Value:+0.00;-0.00;0.00} dB";
        Value2.Text = $"{Slider2.Value:+0.00;-0.00;0.00} dB";
        UpdatePeakInfo();
    }

    private void UpdatePeakInfo()
    {
        // A slider event can fire during InitializeComponent before this element exists.
        if (PeakInfoText == null) return;

        if (_stereo)
        {
            var sb = new System.Text.StringBuilder();
            bool anyClipping = false;
            string peakLabel = LocalizationService.GetString("Dialog_VolumePeak");
            string rmsLabel = LocalizationService.GetString("Dialog_VolumeRms");
            for (int ch = 0; ch < 2; ch++)
            {
                double gain = ch == 0 ? Slider1.Value : Slider2.Value;
                string label = ch == 0 ? "L" : "R";

                // Peak line
                string peakStr;
                if (float.IsNegativeInfinity(_peakDb[ch]))
                {
                    peakStr = $"{peakLabel}: -∞ dB";
                }
                else
                {
                    float after = _peakDb[ch] + (float)gain;
                    // Clipping is flagged when either shifted peak goes above 0 dB, which turns
                    // the text orange-red.
                    if (after > 0) anyClipping = true;
                    peakStr = $"{peakLabel}: {_peakDb[ch]:+0.00;-0.00;0.00} → {after:+0.00;-0.00;0.00} dB";
                }

                // RMS line
                string rmsStr;
                if (float.IsNegativeInfinity(_rmsDb[ch]))
                {
                    rmsStr = $"{rmsLabel}: -∞ dB";
                }
                else
                {
                    float after = _rmsDb[ch] + (float)gain;
                    rmsStr = $"{rmsLabel}: {_rmsDb[ch]:0.00} → {after:0.00} dB";
                }

                sb.Append($"{label}  {peakStr}   {rmsStr}");
                if (ch == 0) sb.Append('\n');
            }

            PeakInfoText.Text = sb.ToString();
            PeakInfoText.Foreground = anyClipping ? Brushes.OrangeRed : new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA));
        }
        else
        {
            // Uses the loudest channel's peak, so peaks of -3 and -6 give -3 and a headroom of +3,
            // and a gain of +4 gives an after value of +1, which is shown as clipping.
            float peakDb = float.NegativeInfinity;
            for (int ch = 0; ch < _peakDb.Length; ch++)
                if (_peakDb[ch] > peakDb) peakDb = _peakDb[ch];

            if (float.IsNegativeInfinity(peakDb))
            {
                PeakInfoText.Text = $"{LocalizationService.GetString("Dialog_VolumePeak")}: -∞ dB";
                PeakInfoText.Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA));
                return;
            }

            float headroom = -peakDb;
            float after = peakDb + (float)Slider1.Value;

            string peakStr = $"{LocalizationService.GetString("Dialog_VolumePeak")}: {peakDb:0.00} dB";
            string headroomStr = $"{LocalizationService.GetString("Dialog_VolumeHeadroom")}: {headroom:+0.00;-0.00;0.00} dB";
            string afterStr = $"{LocalizationService.GetString("Dialog_VolumeAfter")}: {after:0.00} dB";

            PeakInfoText.Text = $"{peakStr}   {headroomStr}   {afterStr}";
            PeakInfoText.Foreground = after > 0 ? Brushes.OrangeRed : new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA));
        }
    }
    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Stereo takes one value from each slider, while every other channel count copies
        // Slider1's value to all entries.
        ResultDbPerChannel = new float[_channels];
        if (_stereo)
        {
            ResultDbPerChannel[0] = (float)Slider1.Value;
            ResultDbPerChannel[1] = (float)Slider2.Value;
        }
        else
        {
            float db = (float)Slider1.Value;
            for (int i = 0; i < _channels; i++) ResultDbPerChannel[i] = db;
        }
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    public static float[]? Show(Window owner, float[] peakDbPerChannel, float[] rmsDbPerChannel)
    {
        var dlg = new VolumeDialog(peakDbPerChannel, rmsDbPerChannel) { Owner = owner };
        // Closing the window without OK leaves DialogResult not true, so the caller gets null.
        return dlg.ShowDialog() == true ? dlg.ResultDbPerChannel : null;
    }
}
