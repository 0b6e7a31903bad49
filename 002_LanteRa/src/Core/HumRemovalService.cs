using LanteRa.Core.Dsp;

namespace LanteRa.Core;

/// <summary>
/// Removes mains hum: one notch at the base frequency and one at each harmonic below Nyquist,
/// per channel, in place.
/// </summary>
public static class HumRemovalService
{
    /// <summary>Narrow enough to leave neighbouring music alone (about 2.5 Hz wide at 50 Hz).</summary>
    private const double NotchQ = 20.0;

    public static void Apply(
        float[] samples,
        int channels,
        int sampleRate,
        float baseFrequency,
        int harmonics,
        IProgress<double>? progress = null,
        CancellationToken cancel = default)
    {
        if (samples.Length == 0 || channels <= 0) return;

        var coeffs = Enumerable.Range(1, harmonics)
            .Select(h => (double)baseFrequency * h)
            .Where(f => f < sampleRate / 2.0)
            .Select(f => BiquadCoeffs.Notch(sampleRate, f, NotchQ))
            .ToArray();
        if (coeffs.Length == 0) return;

        ParametricEqProcessor.ApplyCascade(samples, channels, coeffs, progress, cancel);
    }
}
