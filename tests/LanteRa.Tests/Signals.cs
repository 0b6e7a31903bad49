/*
 * Builds test sine signals, measures one frequency's amplitude in an interleaved buffer, runs the
 * ffmpeg program and makes temp folders.
 */
using System.Diagnostics;

namespace LanteRa.Tests;

/// <summary>Test signals and the ffmpeg program used to make input files.</summary>
internal static class Signals
{
    public static float[] Sine(double freq, int rate, int channels, int frames, float amp = 0.5f)
    {
        var s = new float[frames * channels];
        for (int f = 0; f < frames; f++)
            for (int c = 0; c < channels; c++)
                s[f * channels + c] = amp * (float)Math.Sin(2 * Math.PI * freq * f / rate + c);
        return s;
    }

    /// <summary>Amplitude of <paramref name="freq"/> in one channel, by correlation.</summary>
    public static double Level(float[] s, int channels, int channel, double freq, int rate, int fromFrame)
    {
        double re = 0, im = 0;
        int n = s.Length / channels - fromFrame;
        for (int f = 0; f < n; f++)
        {
            // The reference phase uses the absolute frame index, so skipping frames does not shift
            // it.
            double v = s[(fromFrame + f) * channels + channel], w = 2 * Math.PI * freq * (fromFrame + f) / rate;
            re += v * Math.Cos(w);
            im += v * Math.Sin(w);
        }
        // For a sine of amplitude A over whole cycles, each sum reaches about A·n/2, so doubling
        // over n gives A. For example, a 0.2 tone reads 0.2.
        return 2 * Math.Sqrt(re * re + im * im) / n;
    }

    public static void Ffmpeg(params string[] args)
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        // The fixed options hide the banner, stop ffmpeg from reading standard input and allow
        // overwriting files.
        foreach (var a in new[] { "-hide_banner", "-nostdin", "-y" }.Concat(args)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Error output is read to the end before the wait, so a full pipe cannot block the child.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException(err);
    }

    public static string TempDir() => Directory.CreateTempSubdirectory("lantera_test_").FullName;
}
