/*
 * Shows loudness figures for a sample buffer. Once the window has loaded, LoudnessMeter.Measure
 * runs on a pool thread, and the awaited result is formatted into three text fields. A summary
 * line is then appended to the loudness log, whose path is shown in the window and can be opened
 * from it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using LanteRa.Core;

namespace LanteRa.Views;

public partial class LoudnessDialog : Window
{
    private readonly float[] _samples;
    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly string? _sourceFilePath;

    public LoudnessDialog(float[] samples, int sampleRate, int channels, string? sourceFilePath = null)
    {
        _samples = samples;
        _sampleRate = sampleRate;
        _channels = channels;
        _sourceFilePath = sourceFilePath;
        InitializeComponent();
        LogPathText.Text = App.LoudnessLogPath;
        // Measuring on Loaded rather than in the constructor lets the window appear before the
        // possibly long computation finishes.
        Loaded += async (_, _) => await MeasureAsync();
    }

    private async System.Threading.Tasks.Task MeasureAsync()
    {
        // Fields are copied into locals so the background lambda captures only these plain values.
        var samples = _samples;
        int sr = _sampleRate;
        int ch = _channels;
        var result = await System.Threading.Tasks.Task.Run(() =>
            LoudnessMeter.Measure(samples, sr, ch));

        // Negative infinity is printed as -∞ instead of a number, while LRA has no such case and
        // is always shown with one decimal.
        string lufs = double.IsNegativeInfinity(result.IntegratedLufs)
            ? "-∞ LUFS"
            : $"{result.IntegratedLufs:F1} LUFS";
        string tp = double.IsNegativeInfinity(result.TruePeakDbtp)
            ? "-∞ dBTP"
            : $"{result.TruePeakDbtp:F1} dBTP";
        string lra = $"{result.Lra:F1} LU";

        LufsText.Text = lufs;
        TpText.Text = tp;
        LraText.Text = lra;

        AppendLog(result);
    }

    private void AppendLog(LoudnessMeter.LoudnessResult m)
    {
        try
        {
            string src = string.IsNullOrEmpty(_sourceFilePath)
                ? "(no file)"
                : Path.GetFileName(_sourceFilePath);
            // The log line uses two decimals and an ASCII -inf, unlike the one-decimal on-screen
            // text, and records only the file name rather than the full path.
            string line = string.Format(
                "{0:yyyy-MM-dd HH:mm:ss} | {1} | I={2} | TP={3} | LRA={4:F2} LU",
                DateTime.Now,
                src,
                double.IsNegativeInfinity(m.IntegratedLufs) ? "-inf LUFS" : m.IntegratedLufs.ToString("F2") + " LUFS",
                double.IsNegativeInfinity(m.TruePeakDbtp) ? "-inf dBTP" : m.TruePeakDbtp.ToString("F2") + " dBTP",
                m.Lra);
            File.AppendAllText(App.LoudnessLogPath, line + Environment.NewLine);
        }
        catch
        {
            // logging is best-effort
        }
    }

    private void OnOpenLog(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the path to the shell, so the log opens in the program
            // associated with its file type; any failure, such as a missing file, is ignored.
            Process.Start(new ProcessStartInfo(App.LoudnessLogPath) { UseShellExecute = true });
        }
        catch
        {
            // best-effort
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
