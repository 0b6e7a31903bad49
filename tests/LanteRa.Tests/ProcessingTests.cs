/*
 * Feeds synthetic stereo signals through loudness normalization and hum removal and measures the
 * results. Loudness is read back with LoudnessMeter, and tone levels are read with Signals.Level.
 */
using LanteRa.Core;

namespace LanteRa.Tests;

public class ProcessingTests
{
    [Fact]
    public void LoudnormBringsASineNearTheTarget()
    {
        var s = Signals.Sine(1000, 48000, 2, 48000 * 5, 0.05f);
        // A 0.05-amplitude five-second sine is normalized over all its frames, and the measured
        // integrated loudness must land within 1 LU of the -16 passed in.
        SampleEditor.NormalizeLufs(s, 2, 48000, 0, 48000 * 5, -16f, -1f);
        var lufs = LoudnessMeter.Measure(s, 48000, 2).IntegratedLufs;
        Assert.InRange(lufs, -17.0, -15.0);
    }

    [Fact]
    public void HumRemovalLowersHumAndHarmonicsAndKeepsATone()
    {
        const int rate = 48000;
        var s = new float[rate * 2 * 2];
        // Each channel holds a 0.2 hum at 50 Hz, a 0.1 third harmonic at 150 Hz and a 0.2 tone at
        // 1 kHz that must survive.
        for (int f = 0; f < rate * 2; f++)
            for (int c = 0; c < 2; c++)
                s[f * 2 + c] = (float)(0.2 * Math.Sin(2 * Math.PI * 50 * f / rate) + 0.1 * Math.Sin(2 * Math.PI * 150 * f / rate)
                                     + 0.2 * Math.Sin(2 * Math.PI * 1000 * f / rate));
        double reported = -1;
        HumRemovalService.Apply(s, 2, rate, 50f, 5, new SyncProgress(p => reported = p));

        Assert.Equal(1.0, reported);
        for (int c = 0; c < 2; c++)
        {
            // Levels are measured from frame 48000, one second in, so the first second of the
            // output is left out.
            Assert.True(Signals.Level(s, 2, c, 50, rate, rate) < 0.01);
            Assert.True(Signals.Level(s, 2, c, 150, rate, rate) < 0.005);
            Assert.InRange(Signals.Level(s, 2, c, 1000, rate, rate), 0.19, 0.21);
        }
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // An already cancelled token must make Apply throw OperationCanceledException.
        Assert.Throws<OperationCanceledException>(() => HumRemovalService.Apply(s, 2, rate, 50f, 5, null, cts.Token));
    }

    /// <summary>
    /// Calls the callback on the reporting thread, unlike Progress&lt;T&gt;, so reported is already
    /// set when Apply returns.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
