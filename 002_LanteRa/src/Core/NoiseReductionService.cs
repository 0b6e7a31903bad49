/*
 * Noise reduction runs in two passes that share only the read-only window s_window. CaptureProfile
 * averages windowed FFT power per channel and bin over a noise-only region and packs it into a
 * NoiseProfile. Apply later takes that profile and rewrites the samples in place, one channel at a
 * time, through ProcessChannel. ProcessChannel runs a short-time transform over each frame:
 * window, forward FFT, per-bin gain from MmseStsaGain, mirrored spectrum, inverse FFT, then
 * windowed overlap-add. The result is normalized by the summed squared window.
 */
using NAudio.Dsp;

namespace LanteRa.Core;

/// <summary>
/// Noise reduction via MMSE-STSA spectral estimation (Ephraim-Malah 1984).
///
/// Algorithm: per frame f, per bin k, with λ_k = noise power · strength (min 1e-20):
///   γ_k = |X_k(f)|² / λ_k                                  (a posteriori SNR)
///   ξ_k = max(0.98·G_k(f−1)²·|X_k(f−1)|² / λ_k + 0.02·max(γ_k − 1, 0), 0.001)
///                                                          (a priori SNR, decision-directed)
///   ν  = ξ_k / (1 + ξ_k) · γ_k
///   G_k = sqrt(π·ν) / (2·γ_k) · exp(-ν/2) · [(1 + ν)·I0(ν/2) + ν·I1(ν/2)]
///   Clamp gain to [floor, 1], multiply spectrum by gain, IFFT, OLA.
/// </summary>
public static class NoiseReductionService
{
    public const int FftSize = 2048;
    /// <summary>
    /// FastFourierTransform.FFT takes the base-2 exponent rather than the length, so this must stay
    /// equal to log2(FftSize); changing FftSize alone would transform the wrong number of points.
    /// </summary>
    private const int FftLog2 = 11;
    /// <summary>
    /// A hop of a quarter frame means each interior sample is covered by four frames;
    /// ProcessChannel's pre-roll of FftSize - HopSize (1536) depends on this value.
    /// </summary>
    public const int HopSize = 512;
    private const int OverlapFactor = 4;
    /// <summary>
    /// Output samples whose summed squared window falls at or below this keep their original value
    /// instead of being divided by a near-zero sum.
    /// </summary>
    private const float MinWindowSum = 1e-06f;
    private const int ProgressReportFrameInterval = 16;

    public sealed class NoiseProfile
    {
        public required int Channels { get; init; }
        public required int SampleRate { get; init; }
        /// <summary>
        /// Indexed [channel][bin], with FftSize / 2 + 1 = 1025 bins per channel, each the mean
        /// squared magnitude of the windowed spectrum.
        /// </summary>
        public required float[][] NoisePower { get; init; }
    }

    /// <summary>
    /// Captures a noise profile from a selected region of audio.
    /// Averages |X(f)|² across FFT frames to estimate stationary noise power.
    /// </summary>
    public static NoiseProfile CaptureProfile(
        float[] samples, int channels, int sampleRate,
        long startSample, long endSample)
    {
        int halfBins = FftSize / 2 + 1;
        // Sample frames per channel; integer division drops any trailing partial frame of
        // interleaved data.
        long length = samples.Length / channels;

        startSample = Math.Max(0, startSample);
        endSample = Math.Min(length, endSample);

        // At least one full 2048-sample frame is required; a 2047-sample selection throws, whereas
        // Apply silently does nothing in the same case.
        if (endSample - startSample < FftSize)
        {
            throw new InvalidOperationException("Noise selection is too short for FFT analysis.");
        }

        // Per-channel per-bin mean power accumulator
        var noisePower = new float[channels][];
        for (int c = 0; c < channels; c++)
        {
            noisePower[c] = new float[halfBins];
        }

        var fftBuffer = new Complex[FftSize];
        var frame = new float[FftSize];

        for (int ch = 0; ch < channels; ch++)
        {
            int frameCount = 0;
            long currentPos = startSample;
            // Only whole frames inside the selection are used, stepping by HopSize; a 4096-sample
            // region gives (4096 - 2048) / 512 + 1 = 5 frames.
            while (currentPos + FftSize <= endSample)
            {
                for (int i = 0; i < FftSize; i++)
                {
                    frame[i] = samples[(currentPos + i) * channels + ch];
                }
                for (int i = 0; i < FftSize; i++)
                {
                    // The same window is applied here and in ProcessChannel, so profile power and
                    // per-frame power are on the same scale when their ratio gamma is formed.
                    fftBuffer[i].X = frame[i] * s_window[i];
                    fftBuffer[i].Y = 0;
                }
                FastFourierTransform.FFT(true, FftLog2, fftBuffer);

                // Only bins 0 through FftSize / 2 are kept, since the spectrum of real input is
                // conjugate-symmetric.
                for (int k = 0; k < halfBins; k++)
                {
                    float re = fftBuffer[k].X;
                    float im = fftBuffer[k].Y;
                    noisePower[ch][k] += re * re + im * im;
                }
                frameCount++;
                currentPos += HopSize;
            }
            if (frameCount > 0)
            {
                float invFrames = 1f / frameCount;
                for (int k = 0; k < halfBins; k++)
                {
                    noisePower[ch][k] *= invFrames;
                }
            }
        }

        return new NoiseProfile
        {
            Channels = channels,
            SampleRate = sampleRate,
            NoisePower = noisePower,
        };
    }

    /// <summary>
    /// Applies MMSE-STSA (Ephraim-Malah 1984) noise reduction.
    /// Each channel is processed independently (per-channel decision-directed state).
    /// </summary>
    public static void Apply(
        float[] samples, int channels,
        NoiseProfile profile,
        long startSample, long endSample,
        float strength, float floor,
        System.IProgress<double>? progress = null,
        System.Threading.CancellationToken cancel = default)
    {
        if (profile.Channels != channels)
        {
            throw new InvalidOperationException("Noise profile channel count does not match signal.");
        }

        long length = samples.Length / channels;
        startSample = Math.Max(0, startSample);
        endSample = Math.Min(length, endSample);

        // Selections shorter than one frame leave the samples unchanged.
        if (endSample - startSample < FftSize)
        {
            return;
        }

        for (int c = 0; c < channels; c++)
        {
            cancel.ThrowIfCancellationRequested();
            // Maps a channel's progress p to overall progress; with two channels, channel 1 at p =
            // 0.5 reports (1 + 0.5) / 2 = 0.75.
            ProcessChannel(samples, channels, c, profile.NoisePower[c],
                startSample, endSample, strength, floor,
                p => progress?.Report((c + p) / channels), cancel);
        }
    }

    private static void ProcessChannel(
        float[] samples, int channels, int channelIndex,
        float[] noisePower,
        long startSample, long endSample,
        float strength, float floor,
        System.Action<double> progress,
        System.Threading.CancellationToken cancel)
    {
        int halfBins = FftSize / 2 + 1;
        long spanLength = endSample - startSample;
        long totalChannelSamples = samples.Length / channels;

        // outL accumulates windowed inverse-FFT output and outW the squared window at each
        // position, both indexed relative to startSample.
        var outL = new float[spanLength];
        var outW = new float[spanLength];
        var fftBuffer = new Complex[FftSize];
        var frame = new float[FftSize];
        // Decision-directed state carried from frame to frame for this channel only; it holds the
        // clamped gain and the unmodified input power of each bin.
        var gainPrev = new float[halfBins];
        var powerPrev = new float[halfBins];
        bool isFirstFrame = true;
        long lastReportedFrame = -1;

        // Process frames covering [startSample, endSample) with OLA overlap
        long preRoll = FftSize - HopSize; // 1536
        // The first frame starts 1536 samples before startSample, so the first selected sample is
        // reached by the same four overlapping frames as any later one. Audio before the selection
        // is read when it exists, and zero-padded otherwise.
        long firstFrame = startSample - preRoll;
        for (long pos = firstFrame; pos < endSample; pos += HopSize)
        {
            cancel.ThrowIfCancellationRequested();
            // This is the fast path when the whole frame lies inside the buffer; otherwise
            // out-of-range positions are filled with zeros.
            if (pos >= 0 && pos + FftSize <= totalChannelSamples)
            {
                for (int i = 0; i < FftSize; i++)
                {
                    frame[i] = samples[(pos + i) * channels + channelIndex];
                }
            }
            else
            {
                for (int i = 0; i < FftSize; i++)
                {
                    long frameIndex = pos + i;
                    frame[i] = frameIndex >= 0 && frameIndex < totalChannelSamples
                        ? samples[frameIndex * channels + channelIndex]
                        : 0f;
                }
            }

            for (int i = 0; i < FftSize; i++)
            {
                fftBuffer[i].X = frame[i] * s_window[i];
                fftBuffer[i].Y = 0;
            }
            FastFourierTransform.FFT(true, FftLog2, fftBuffer);

            for (int k = 0; k < halfBins; k++)
            {
                float inRe = fftBuffer[k].X;
                float inIm = fftBuffer[k].Y;
                float magSquared = inRe * inRe + inIm * inIm;
                float lambda = noisePower[k] * strength;
                // The floor keeps gamma finite for bins where the profile holds zero power or
                // strength is zero.
                if (lambda < 1e-20f)
                {
                    lambda = 1e-20f;
                }

                float gamma = magSquared / lambda;
                float xi;
                if (isFirstFrame)
                {
                    // Decision-directed estimate bootstrap: ξ = max(γ - 1, 0.001)
                    xi = MathF.Max(gamma - 1f, 0.001f);
                }
                else
                {
                    float gainPrevK = gainPrev[k];
                    float powerPrevK = powerPrev[k];
                    float prevPower = gainPrevK * gainPrevK * powerPrevK;
                    // Mixes the previous frame's estimated clean power (gain squared times power)
                    // with the current excess SNR, using a weight of 0.98 on the past.
                    xi = 0.98f * (prevPower / lambda) + (1f - 0.98f) * MathF.Max(gamma - 1f, 0f);
                    if (xi < 0.001f)
                    {
                        xi = 0.001f;
                    }
                }

                float gain = MmseStsaGain(xi, gamma);

                // Clamp gain to [floor, 1]
                if (gain < floor)
                {
                    gain = floor;
                }
                if (gain > 1f)
                {
                    gain = 1f;
                }

                // Stores the clamped gain, so the floor also feeds into the next frame's a priori
                // SNR.
                gainPrev[k] = gain;
                powerPrev[k] = magSquared;

                fftBuffer[k].X = inRe * gain;
                fftBuffer[k].Y = inIm * gain;
                // Mirror for negative frequencies to keep the IFFT real
                if (k > 0 && k < halfBins - 1)
                {
                    // DC (k = 0) and Nyquist (k = 1024) have no mirror partner; every other bin is
                    // written to FftSize - k as its complex conjugate.
                    int negK = FftSize - k;
                    fftBuffer[negK].X = fftBuffer[k].X;
                    fftBuffer[negK].Y = -fftBuffer[k].Y;
                }
            }
            isFirstFrame = false;
            FastFourierTransform.FFT(false, FftLog2, fftBuffer);

            // outBase is negative for pre-roll frames, and the index check discards output before
            // startSample or at and beyond endSample.
            long outBase = pos - startSample;
            for (int i = 0; i < FftSize; i++)
            {
                long outIndex = outBase + i;
                if (outIndex >= 0 && outIndex < spanLength)
                {
                    float w = s_window[i];
                    // The window is applied again at synthesis, so the later division by the
                    // summed w² undoes the combined analysis and synthesis weighting.
                    outL[outIndex] += fftBuffer[i].X * w;
                    outW[outIndex] += w * w;
                }
            }

            if (progress != null)
            {
                long frameIndex = (pos - firstFrame) / HopSize;
                if (frameIndex != lastReportedFrame && frameIndex % ProgressReportFrameInterval == 0)
                {
                    lastReportedFrame = frameIndex;
                    // Progress is the fraction of the span from firstFrame to endSample already
                    // passed, reported once every 16 frames.
                    double p = (double)(pos - firstFrame) / System.Math.Max(1, (endSample - firstFrame));
                    progress(System.Math.Clamp(p, 0.0, 1.0));
                }
            }
        }

        // Normalize and write back
        for (long i = 0; i < spanLength; i++)
        {
            long sampleIndex = (startSample + i) * channels + channelIndex;
            float w = outW[i];
            // Writes back into the interleaved array; the channel offset means the other channels
            // are left untouched.
            samples[sampleIndex] = w > MinWindowSum
                ? outL[i] / w
                : samples[sampleIndex];
        }

        if (progress != null)
        {
            // Reports completion explicitly, since the frame-based reports are sparse and may not
            // reach 1.0.
            progress(1.0);
        }
    }

    /// <summary>
    /// MMSE-STSA gain function (Ephraim-Malah 1984).
    /// Computes G = sqrt(π·ν)/(2·γ) · exp(-ν/2) · [(1+ν)·I0(ν/2) + ν·I1(ν/2)]
    /// where ν = ξ/(1+ξ)·γ, ξ is the a priori and γ the a posteriori SNR.
    /// </summary>
    private static float MmseStsaGain(float xi, float gamma)
    {
        float nu = xi / (1f + xi) * gamma;
        // For large nu exp(-nu/2)·[...] term approaches xi/(1+xi)
        // Avoid overflow in exp and Bessel for large nu
        if (nu > 10f) { return xi / (1f + xi); }
        // Both shortcuts return the Wiener gain xi / (1 + xi); for example, xi = 1 gives 0.5.
        // Since nu is at most 10 past this point, the Bessel arguments stay at or below 5.
        if (nu < 1e-6f) { return xi / (1f + xi); }

        float halfNu = 0.5f * nu;
        float i0 = BesselI0(halfNu);
        float i1 = BesselI1(halfNu);
        return MathF.Sqrt(MathF.PI * nu) / (2f * gamma) * MathF.Exp(-halfNu) * ((1f + nu) * i0 + nu * i1);
    }

    /// <summary>Modified Bessel function of the first kind, order 0 (I₀).</summary>
    private static float BesselI0(float x)
    {
        // Power series: sum_{k>=0} ((x^2/4)^k) / (k!)^2
        double xx = (double)x * x * 0.25;
        double term = 1.0;
        double sum = term;
        // Each term is the previous one times (x²/4) / k². The loop stops after 25 terms, or once
        // a term falls below 1e-12 of the running sum.
        for (int k = 1; k <= 25; k++)
        {
            term *= xx / (k * k);
            sum += term;
            if (term < 1e-12 * sum)
            {
                break;
            }
        }
        return (float)sum;
    }

    /// <summary>Modified Bessel function of the first kind, order 1 (I₁).</summary>
    private static float BesselI1(float x)
    {
        // Power series: sum_{k>=0} ((x/2)^(2k+1)) / (k!·(k+1)!)
        double half = x * 0.5;
        double xx = half * half;
        double term = half;
        double sum = term;
        for (int k = 1; k <= 25; k++)
        {
            // Ratio of consecutive terms, (x/2)² / (k·(k+1)), derived from the series' k!·(k+1)!
            // denominator.
            term *= xx / ((double)k * (k + 1));
            sum += term;
            if (term < 1e-12 * sum)
            {
                break;
            }
        }
        return (float)sum;
    }

    /// <summary>
    /// One window of length FftSize, used read-only for analysis in CaptureProfile and for both
    /// analysis and synthesis in ProcessChannel.
    /// </summary>
    private static readonly float[] s_window = Stft.CreateHannWindow(FftSize);
}
