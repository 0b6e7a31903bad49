using System;
using System.Threading;

namespace LanteRa.Core.Dsp
{
    /// <summary>
    /// Offline (non-realtime) processor that applies a configurable
    /// 8-band parametric EQ to a normalized interleaved-float sample buffer.
    /// </summary>
    public static class ParametricEqProcessor
    {
        /// <summary>
        /// In-place apply: re-uses the supplied buffer (no output array).
        /// Bands are processed left-to-right; per-band per-channel BiquadFilter
        /// state is allocated fresh for each call.
        /// </summary>
        public static void Apply(
            float[] samples,
            int channels,
            int sampleRate,
            EqBandSettings[] bands,
            IProgress<double>? progress = null,
            CancellationToken cancel = default)
        {
            // Empty input, no channels or no bands return early, and no progress is reported.
            if (samples.Length == 0 || channels <= 0 || bands.Length == 0) return;

            // Pre-compute coefficients once; biquad filters are per-channel.
            var coeffs = new BiquadCoeffs[bands.Length];
            for (int b = 0; b < bands.Length; b++)
                coeffs[b] = bands[b].ComputeCoeffs(sampleRate);

            ApplyCascade(samples, channels, coeffs, progress, cancel);
        }

        /// <summary>
        /// Runs every frame of the interleaved buffer through the biquads in order, in place, with
        /// fresh per-channel state; progress and cancellation about 100 times per run.
        /// </summary>
        internal static void ApplyCascade(
            float[] samples,
            int channels,
            BiquadCoeffs[] coeffs,
            IProgress<double>? progress,
            CancellationToken cancel)
        {
            // Each channel keeps its own filter state per band; sharing state across channels
            // would mix their histories.
            var filters = new BiquadFilter[channels, coeffs.Length];
            for (int ch = 0; ch < channels; ch++)
                for (int b = 0; b < coeffs.Length; b++)
                    filters[ch, b] = new BiquadFilter();

            // Trailing samples that do not fill a whole frame are left unprocessed.
            int frameCount = samples.Length / channels;
            // This gives about 100 checks per run; e.g. 441000 frames gives a stride of 4410. The
            // floor of 1 avoids a modulo by zero on short buffers.
            long progressStride = Math.Max(1, frameCount / 100);

            for (int frame = 0; frame < frameCount; frame++)
            {
                int baseSample = frame * channels;
                for (int ch = 0; ch < channels; ch++)
                {
                    float v = samples[baseSample + ch];
                    for (int b = 0; b < coeffs.Length; b++)
                        v = filters[ch, b].Process(v, in coeffs[b]);
                    samples[baseSample + ch] = v;
                }
                if (frame % progressStride == 0)
                {
                    // Cancellation is only checked at stride points, and it leaves the buffer
                    // partly filtered.
                    cancel.ThrowIfCancellationRequested();
                    progress?.Report((double)frame / frameCount);
                }
            }

            // 1.0 is reported only after the loop finishes without cancellation.
            progress?.Report(1.0);
        }
    }
}
