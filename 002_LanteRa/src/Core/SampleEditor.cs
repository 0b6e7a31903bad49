/*
 * Edits interleaved float audio in frame units: each method scales a start and end frame by the
 * channel count to get array indices, and treats the range as half-open. Range-limited methods
 * clamp to the array, so out-of-range or reversed selections shrink to nothing instead of
 * throwing. Gain changes are converted from dB with 10^(dB/20) and clamped to [-1, 1]. Loudness
 * normalization hands off to LoudnessMeter and FfmpegService and copies their result back into the
 * selection.
 */
using LanteRa.Settings;

namespace LanteRa.Core;

/// <summary>
/// Sample-level editing on interleaved float samples. Some operations return a new
/// array, others modify the given array in place.
/// </summary>
public static class SampleEditor
{
    /// <summary>
    /// Example: stereo, frames 10 to 20 become indices 20 to 40, so 20 floats are removed. An
    /// invalid or empty range returns the same array instance, not a copy.
    /// </summary>
    public static float[] Delete(float[] samples, int channels, long startSample, long endSample)
    {
        var start = startSample * channels;
        var end = endSample * channels;
        var deleteCount = end - start;
        if (deleteCount <= 0 || start < 0 || end > samples.Length) return samples;

        var result = new float[samples.Length - deleteCount];
        Array.Copy(samples, 0, result, 0, start);
        Array.Copy(samples, end, result, start, samples.Length - end);
        return result;
    }

    public static float[] Extract(float[] samples, int channels, long startSample, long endSample)
    {
        var start = startSample * channels;
        var end = endSample * channels;
        var count = end - start;
        // Returns an empty array, not the input, when the range is empty or runs past either end.
        if (count <= 0 || start < 0 || end > samples.Length) return Array.Empty<float>();

        var result = new float[count];
        Array.Copy(samples, start, result, 0, count);
        return result;
    }

    public static float[] Insert(float[] samples, int channels, long insertAtSample, float[] insertSamples)
    {
        var insertPos = insertAtSample * channels;
        // The position is clamped into the array, so a negative frame prepends and a frame past
        // the end appends.
        if (insertPos < 0) insertPos = 0;
        if (insertPos > samples.Length) insertPos = samples.Length;

        var result = new float[samples.Length + insertSamples.Length];
        Array.Copy(samples, 0, result, 0, insertPos);
        Array.Copy(insertSamples, 0, result, insertPos, insertSamples.Length);
        Array.Copy(samples, insertPos, result, insertPos + insertSamples.Length, samples.Length - insertPos);
        return result;
    }

    public static void AdjustVolume(float[] samples, int channels, long startSample, long endSample, float dB)
    {
        // Example: +6 dB gives a gain of about 1.995 and -6 dB about 0.501; results beyond full
        // scale are clipped.
        var gain = MathF.Pow(10f, dB / 20f);
        var start = Math.Max(0, startSample * channels);
        var end = Math.Min(samples.Length, endSample * channels);
        for (var i = start; i < end; i++)
            samples[i] = Math.Clamp(samples[i] * gain, -1f, 1f);
    }

    /// <summary>
    /// Polarity inversion (Phase Flip) — multiplies every sample of the target
    /// channel in the selection by -1. The other channels are left untouched.
    /// Fully reversible (apply twice to undo).
    /// </summary>
    public static void InvertPolarity(float[] samples, int channels, long startSample, long endSample, int targetChannel)
    {
        var start = Math.Max(0, startSample * channels);
        var end = Math.Min(samples.Length, endSample * channels);

        // Figure out the channel base offset inside the interleaved array.
        // Interleaved index i belongs to channel (i % channels).
        var ch = (int)(start % channels);
        for (var i = start; i < end; i++)
        {
            if (ch == targetChannel)
                samples[i] = -samples[i];
            ch++;
            if (ch >= channels) ch = 0;
        }
    }

    /// <summary>
    /// Per-channel volume adjustment. dbPerChannel array must match channels.
    /// </summary>
    public static void AdjustVolumePerChannel(float[] samples, int channels, long startSample, long endSample, float[] dbPerChannel)
    {
        if (dbPerChannel.Length != channels)
            throw new ArgumentException($"dbPerChannel length ({dbPerChannel.Length}) must equal channel count ({channels}).", nameof(dbPerChannel));
        var gains = new float[channels];
        // Each channel gets its own gain, so a stereo array of {0, -6} keeps left unchanged and
        // halves right.
        for (var c = 0; c < channels; c++) gains[c] = MathF.Pow(10f, dbPerChannel[c] / 20f);

        var start = Math.Max(0, startSample * channels);
        var end = Math.Min(samples.Length, endSample * channels);
        var ch = (int)(start % channels);
        for (var i = start; i < end; i++)
        {
            samples[i] = Math.Clamp(samples[i] * gains[ch], -1f, 1f);
            ch++;
            if (ch >= channels) ch = 0;
        }
    }

    public static void FadeIn(float[] samples, int channels, long startSample, long endSample, FadeCurveType curve = FadeCurveType.SCurve)
    {
        var total = endSample - startSample;
        if (total <= 0) return;

        // Frames before zero are skipped, but t is still measured from startSample, so the ramp
        // keeps its timing.
        for (long i = Math.Max(0, startSample); i < endSample; i++)
        {
            // t runs from 0 at the first frame up to (total-1)/total, so the last faded frame is
            // just below full gain.
            var t = (float)(i - startSample) / total;
            var gain = ApplyCurve(t, curve);
            for (var ch = 0; ch < channels; ++ch)
            {
                var idx = i * channels + ch;
                // Indices past the end are skipped, so a range that overruns the buffer still
                // fades the part inside it.
                if (idx >= 0 && idx < samples.Length) samples[idx] *= gain;
            }
        }
    }

    public static void FadeOut(float[] samples, int channels, long startSample, long endSample, FadeCurveType curve = FadeCurveType.SCurve)
    {
        var total = endSample - startSample;
        if (total <= 0) return;

        for (long i = Math.Max(0, startSample); i < endSample; i++)
        {
            var t = (float)(i - startSample) / total;
            // Mirror of the fade-in: gain starts at 1 and falls to just above 0 at the last frame.
            var gain = 1f - ApplyCurve(t, curve);
            for (var ch = 0; ch < channels; ++ch)
            {
                var idx = i * channels + ch;
                if (idx >= 0 && idx < samples.Length) samples[idx] *= gain;
            }
        }
    }

    /// <summary>
    /// At t = 0.5, Logarithmic gives log10(5.5) ≈ 0.74, SCurve gives 0.5, and Linear gives 0.5; at
    /// t = 0.25, SCurve gives 0.156. All three map 0 to 0 and 1 to 1.
    /// </summary>
    private static float ApplyCurve(float t, FadeCurveType curve) => curve switch
    {
        FadeCurveType.Logarithmic => MathF.Log10(1f + 9f * t),
        FadeCurveType.SCurve => t * t * (3 - 2 * t),
        _ => t,
    };

    public static float GetPeakDb(float[] samples, int channels, long startSample, long endSample)
    {
        var start = Math.Max(0, startSample * channels);
        var end = Math.Min(samples.Length, endSample * channels);
        float peak = 0;
        for (var i = start; i < end; ++i) { var v = MathF.Abs(samples[i]); if (v > peak) peak = v; }
        // One peak across all channels; 0.5 gives about -6.02 dB, and silence or an empty range
        // gives negative infinity.
        return peak > 0 ? 20f * MathF.Log10(peak) : float.NegativeInfinity;
    }

    /// <summary>
    /// Peak dBFS per channel for selection [startSample, endSample). Channel 0 = L, 1 = R, etc.
    /// Returns array of size <paramref name="channels"/>; -inf per channel if silent.
    /// </summary>
    public static float[] GetPeakDbPerChannel(float[] samples, int channels, long startSample, long endSample)
    {
        var start = Math.Max(0, startSample * channels);
        var end = Math.Min(samples.Length, endSample * channels);
        var peaks = new float[channels];
        var ch = (int)(start % channels);
        for (var i = start; i < end; ++i)
        {
            var v = MathF.Abs(samples[i]);
            if (v > peaks[ch]) peaks[ch] = v;
            ch++;
            if (ch >= channels) ch = 0;
        }
        var db = new float[channels];
        for (var c = 0; c < channels; c++)
            db[c] = peaks[c] <= 0 ? float.NegativeInfinity : 20f * MathF.Log10(peaks[c]);
        return db;
    }

    /// <summary>
    /// RMS dBFS per channel for selection. Computed over interleaved samples.
    /// </summary>
    public static float[] GetRmsDbPerChannel(float[] samples, int channels, long startSample, long endSample)
    {
        var start = Math.Max(0, startSample * channels);
        var end = Math.Min(samples.Length, endSample * channels);
        var sumSq = new double[channels];
        var counts = new long[channels];
        var ch = (int)(start % channels);
        for (var i = start; i < end; ++i)
        {
            var v = samples[i];
            // Sums go into doubles so long selections do not lose precision; a full-scale sine
            // gives RMS 0.707, about -3.01 dB.
            sumSq[ch] += v * v;
            counts[ch]++;
            ch++;
            if (ch >= channels) ch = 0;
        }
        var db = new float[channels];
        for (var c = 0; c < channels; c++)
        {
            if (counts[c] == 0) { db[c] = float.NegativeInfinity; continue; }
            var rms = Math.Sqrt(sumSq[c] / counts[c]);
            db[c] = rms <= 0 ? float.NegativeInfinity : (float)(20d * Math.Log10(rms));
        }
        return db;
    }

    public static void Normalize(float[] samples, int channels, long startSample, long endSample, float targetDb = 0f)
    {
        var start = Math.Max(0, startSample * channels);
        var end = Math.Min(samples.Length, endSample * channels);

        float peak = 0;
        for (var i = start; i < end; ++i) { var v = MathF.Abs(samples[i]); if (v > peak) peak = v; }
        if (peak <= 0) return;

        // One gain for all channels keeps their balance; peak 0.5 with a 0 dB target gives gain 2,
        // and a -1 dB target gives about 1.78.
        var gain = MathF.Pow(10f, targetDb / 20f) / peak;
        for (var i = start; i < end; ++i)
            samples[i] = Math.Clamp(samples[i] * gain, -1f, 1f);
    }

    public static void NormalizeTp(float[] samples, int channels, int sampleRate,
        long startSample, long endSample, float targetTpDbtp)
    {
        var result = LoudnessMeter.Measure(samples, sampleRate, channels, startSample, endSample);
        // A selection measured as fully silent has no true peak to scale to, so it is left
        // unchanged.
        if (double.IsNegativeInfinity(result.TruePeakDbtp)) return;
        // Example: a measured -3 dBTP with a -1 dBTP target gives +2 dB, a gain of about 1.259.
        var gainDb = targetTpDbtp - result.TruePeakDbtp;
        var gain = (float)Math.Pow(10.0, gainDb / 20.0);

        var start = Math.Max(0, startSample * channels);
        var end = Math.Min(samples.Length, endSample * channels);
        for (var i = start; i < end; ++i)
            samples[i] = Math.Clamp(samples[i] * gain, -1f, 1f);
    }

    public static void NormalizeLufs(float[] samples, int channels, int sampleRate,
        long startSample, long endSample, float targetLufs, float tpLimitDbtp,
        IProgress<double>? progress = null)
    {
        var normalized = FfmpegService.ApplyLoudnorm(samples, channels, sampleRate,
            startSample, endSample, targetLufs, tpLimitDbtp, progress);
        var start = Math.Max(0, startSample * channels);
        var end = Math.Min(samples.Length, endSample * channels);
        var count = (int)(end - start);
        // Copies back only the shorter of the processed result and the selection, so a length
        // mismatch cannot overrun the array.
        Array.Copy(normalized, 0, samples, start, Math.Min(normalized.Length, count));
    }

    /// <summary>
    /// Measures per-channel DC offset over the whole buffer.
    /// Useful for diagnosing the source of DC: a mono mic on stereo track will have
    /// one channel heavily offset while the other reads near zero.
    /// Returns array of length <paramref name="channels"/> with average sample value.
    /// </summary>
    public static float[] MeasureDcOffset(float[] samples, int channels)
    {
        var result = new float[channels];
        // Whole frames only; a trailing partial frame is ignored, and an empty buffer returns all
        // zeros.
        var len = samples.Length / channels;
        if (len <= 0) return result;
        var sums = new double[channels];
        for (long i = 0; i < len; i++)
            for (var ch = 0; ch < channels; ch++)
                sums[ch] += samples[i * channels + ch];
        for (var ch = 0; ch < channels; ch++)
            result[ch] = (float)(sums[ch] / len);
        return result;
    }

    /// <summary>
    /// Removes DC offset from [startSample, endSample) by shifting each channel
    /// by the negative of its measured average in that range.
    /// </summary>
    public static void RemoveDcOffset(float[] samples, int channels, long startSample, long endSample)
    {
        // Unlike most methods here, start and end stay in frames and are scaled per index below,
        // with end clamped to the frame count.
        var start = Math.Max(0, startSample);
        var end = Math.Min(endSample, samples.Length / channels);
        var len = end - start;
        if (len <= 0) return;
        var sums = new double[channels];
        for (long i = start; i < end; i++)
            for (var ch = 0; ch < channels; ch++)
                sums[ch] += samples[i * channels + ch];
        var dc = new float[channels];
        for (var ch = 0; ch < channels; ch++)
            dc[ch] = (float)(sums[ch] / len);
        for (long i = start; i < end; i++)
            for (var ch = 0; ch < channels; ch++)
            {
                var idx = i * channels + ch;
                samples[idx] = Math.Clamp(samples[idx] - dc[ch], -1f, 1f);
            }
    }

    public static void Silence(float[] samples, int channels, long startSample, long endSample)
    {
        var start = Math.Max(0, startSample * channels);
        var end = Math.Min(samples.Length, endSample * channels);
        for (var i = start; i < end; ++i) samples[i] = 0f;
    }

    public static void Reverse(float[] samples, int channels, long startSample, long endSample)
    {
        var start = Math.Max(0, startSample);
        // end is the last frame inside the range, not one past it; whole frames are swapped so
        // channel order within each frame stays.
        var end = Math.Min(endSample, samples.Length / channels) - 1;
        while (start < end)
        {
            var a = start * channels;
            var b = end * channels;
            for (var ch = 0; ch < channels; ++ch)
            {
                (samples[a + ch], samples[b + ch]) = (samples[b + ch], samples[a + ch]);
            }
            start++;
            end--;
        }
    }

    public static void SwapChannels(float[] samples, int channels, long startSample, long endSample)
    {
        if (channels < 2) return;
        var start = Math.Max(0, startSample * channels);
        var end = Math.Min(samples.Length, endSample * channels);
        // Only channels 0 and 1 of each frame are exchanged; other channels stay where they are.
        for (var i = start; i < end; i += channels)
        {
            (samples[i], samples[i + 1]) = (samples[i + 1], samples[i]);
        }
    }

    public static void StereoPan(float[] samples, int channels, long startSample, long endSample, float panL, float panR, float width)
    {
        // Only stereo is handled; other layouts are returned unchanged.
        if (channels != 2) return;
        var start = Math.Max(0, startSample * channels);
        var end = Math.Min(samples.Length, endSample * channels);
        // Guard against an empty selection range.
        if (end <= start) return;
        panL = Math.Clamp(panL, -1f, 1f);
        panR = Math.Clamp(panR, -1f, 1f);
        width = Math.Max(0f, width);
        // Equal-power pan: angle in [0, π/2]. -1 → 0 (full left), 0 → π/4 (center),
        // +1 → π/2 (full right). Same per-channel angles used by the matrix below.
        var epLAngle = (panL + 1.0) * (Math.PI / 4);
        var epRAngle = (panR + 1.0) * (Math.PI / 4);
        var cosL = (float)Math.Cos(epLAngle); var sinL = (float)Math.Sin(epLAngle);
        var cosR = (float)Math.Cos(epRAngle); var sinR = (float)Math.Sin(epRAngle);

        for (var i = start; i < end; i += 2)
        {
            var l = samples[i];
            var r = samples[i + 1];
            // With panL = -1, panR = +1 and width 1, the cosines and sines give rotL = l and rotR
            // = r, so the audio is unchanged; with both pans at 0 both sides become 0.707(l + r).
            var rotL = l * cosL + r * cosR;
            var rotR = l * sinL + r * sinR;
            var mid = (rotL + rotR) * 0.5f;
            // Width scales the side signal: 0 gives mono, 1 keeps the rotated image, and values
            // above 1 widen it.
            var sRaw = (rotL - rotR) * 0.5f * width;
            samples[i] = mid + sRaw;
            samples[i + 1] = mid - sRaw;
        }
    }

    public enum MonoMode { Mix, Left, Right, Diff }

    public static float[] ConvertToMono(float[] samples, int channels, MonoMode mode)
    {
        // Mono input returns a copy, so the caller never shares the array with the result.
        if (channels <= 1) return (float[])samples.Clone();
        var monoLen = samples.Length / channels;
        var result = new float[monoLen];
        for (long i = 0; i < monoLen; i++)
        {
            var srcBase = i * channels;
            float val;
            switch (mode)
            {
                case MonoMode.Left:
                    val = samples[srcBase];
                    break;
                case MonoMode.Right:
                    val = samples[srcBase + 1];
                    break;
                case MonoMode.Diff:
                    // Left, Right and Diff use only the first two channels; Diff can reach ±2
                    // before the clamp below.
                    val = samples[srcBase] - samples[srcBase + 1];
                    break;
                default: // Mix
                    double sum = 0;
                    for (var ch = 0; ch < channels; ch++)
                        sum += samples[srcBase + ch];
                    val = (float)(sum / channels);
                    break;
            }
            result[i] = Math.Clamp(val, -1f, 1f);
        }
        return result;
    }

    /// <summary>
    /// Duplicates a mono source into two identical channels (treat as stereo mono).
    /// Returns a copy unchanged if not mono (channels != 1).
    /// </summary>
    public static float[] ConvertToStereo(float[] samples, int channels)
    {
        if (channels != 1) return (float[])samples.Clone();
        var result = new float[samples.Length * 2];
        for (long i = 0; i < samples.Length; i++)
        {
            result[i * 2] = samples[i];
            result[i * 2 + 1] = samples[i];
        }
        return result;
    }

    public static float[] InsertSilenceAtEdges(float[] samples, int channels, int sampleRate, int startMs, int endMs)
    {
        // Milliseconds become frames and then floats, e.g. 44100 Hz, 500 ms, stereo gives 22050
        // frames and 44100 floats; integer division drops part-frames.
        var startSamples = (long)sampleRate * startMs / 1000 * channels;
        var endSamples = (long)sampleRate * endMs / 1000 * channels;
        // A new array starts as zeros, so both pads are digital silence around the copied audio.
        var result = new float[samples.Length + startSamples + endSamples];
        Array.Copy(samples, 0, result, startSamples, samples.Length);
        return result;
    }

    public static (long start, long end) FindSilenceEdges(float[] samples, int channels, float thresholdDb)
    {
        // Example: -60 dB gives a linear threshold of 0.001; a frame counts as sound only if some
        // channel is strictly above it.
        var threshold = MathF.Pow(10f, thresholdDb / 20f);
        var len = samples.Length / channels;
        long startIdx = 0;
        for (long i = 0; i < len; i++)
        {
            var isSilent = true;
            for (var ch = 0; ch < channels; ch++)
            {
                if (MathF.Abs(samples[i * channels + ch]) > threshold) { isSilent = false; break; }
            }
            if (!isSilent) { startIdx = i; break; }
            // An all-silent buffer returns (0, len), the whole range, and an empty buffer skips
            // the loop and returns (0, 0).
            if (i == len - 1) return (0, len);
        }
        long endIdx = len;
        for (long i = len - 1; i >= startIdx; i--)
        {
            var isSilent = true;
            for (var ch = 0; ch < channels; ch++)
            {
                if (MathF.Abs(samples[i * channels + ch]) > threshold) { isSilent = false; break; }
            }
            // The end is exclusive, one past the last frame with sound, so the pair can be used
            // directly as a selection.
            if (!isSilent) { endIdx = i + 1; break; }
        }
        return (startIdx, endIdx);
    }
}
