/*
 * Shows each channel's DC offset as a signed value with its dBFS level, then colors a status line
 * by the largest absolute offset. Callers use Show, which sets the owner and returns true only
 * when OnOk sets DialogResult to true.
 */
using System;
using System.Windows;
using LanteRa.Core;

namespace LanteRa.Views;

public partial class DcOffsetDialog : Window
{
    private static readonly System.Windows.Media.SolidColorBrush BrushNone =
        new(System.Windows.Media.Color.FromRgb(0xAA, 0xAA, 0xAA));     // #AAAAAA 無需處理
    private static readonly System.Windows.Media.SolidColorBrush BrushOptional =
        new(System.Windows.Media.Color.FromRgb(0xFF, 0xCC, 0x00));     // #FFCC00 建議處理
    private static readonly System.Windows.Media.SolidColorBrush BrushRecommended =
        new(System.Windows.Media.Color.FromRgb(0xFF, 0x60, 0x40));     // #FF6040 顯著，強烈建議處理

    public DcOffsetDialog(float[] offsets)
    {
        InitializeComponent();

        // Build per-channel display
        var sb = new System.Text.StringBuilder();
        float maxAbs = 0;
        for (int ch = 0; ch < offsets.Length; ch++)
        {
            string label = GetChannelLabel(ch, offsets.Length);
            float raw = offsets[ch];
            float abs = MathF.Abs(raw);
            if (abs > maxAbs) maxAbs = abs;
            // A zero offset is shown as "-∞ dBFS" instead of being passed to the logarithm; for
            // example, 0.01 gives 20·log10(0.01) = -40.0 dBFS.
            string db = abs <= 0f ? "-∞ dBFS" : $"{20f * MathF.Log10(abs):0.0} dBFS";
            if (sb.Length > 0) sb.AppendLine();
            // The three format sections put a "+" on positive values, a "-" on negative ones and a
            // leading space on zero, so the columns stay aligned.
            sb.Append($"{label}:  {raw:+0.000000;-0.000000; 0.000000}   ({db})");
        }
        OffsetText.Text = sb.ToString();

        // Determine severity from the largest channel
        float maxDb = maxAbs <= 0f ? float.NegativeInfinity : 20f * MathF.Log10(maxAbs);

        // For example, a maximum of 0.001 gives -60 dB and falls in the first band, while 0.005
        // gives about -46 dB and falls in the second. An empty array leaves maxAbs at 0, giving -∞
        // and the first band.
        if (maxDb <= -60f)
        {
            StatusText.Text = LocalizationService.GetString("Dialog_DcOffsetStatus_None");
            StatusText.Foreground = BrushNone;
        }
        else if (maxDb <= -40f)
        {
            StatusText.Text = LocalizationService.GetString("Dialog_DcOffsetStatus_Optional");
            StatusText.Foreground = BrushOptional;
        }
        else
        {
            StatusText.Text = LocalizationService.GetString("Dialog_DcOffsetStatus_Recommended");
            StatusText.Foreground = BrushRecommended;
        }
    }

    /// <summary>
    /// Labels depend only on the channel count; three or more channels are numbered from 1.
    /// </summary>
    private static string GetChannelLabel(int ch, int total) => total switch
    {
        1 => "C",                          // mono — center
        2 => ch == 0 ? "L" : "R",          // stereo
        _ => $"Ch{ch + 1}"                 // multichannel
    };

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Show the dialog and return true if the user clicked Apply.
    /// </summary>
    public static bool Show(Window owner, float[] offsets)
    {
        var dlg = new DcOffsetDialog(offsets) { Owner = owner };
        // ShowDialog returns a nullable bool, so closing without OK gives false.
        return dlg.ShowDialog() == true;
    }
}
