using System;
using System.Threading;

namespace LanteRa.Core.Dsp;

/// <summary>
/// Offline dynamics processing (compressor) over interleaved samples, frame by frame. <br/>
/// 1. Detect the peak across all channels of the frame. <br/>
/// 2. Update the envelope follower with attack/release smoothing. <br/>
/// 3. Compute the gain from threshold, ratio and knee and apply it to all channels.
/// </summary>
public static class CompressorProcessor
{
    /// <summary>
    /// Processing of audio data (WAV interleaved samples).
    /// </summary>
    public static void Apply(float[] samples, int channels, int sampleRate,
                            CompressorSettings settings,
                            IProgress<double>? progress = null,
                            CancellationToken cancel = default)
    {
        if (samples.Length == 0 || channels <= 0) return;

        // The coefficient is e^(-1/(fs*ms/1000)), which is one pole per sample. For 48000 Hz and
        // 10 ms the time constant is 480 samples, giving a coefficient of about 0.9979. A time of
        // 0 ms gives a coefficient of 0, which means instant response.
        double attackCoef  = Math.Exp(-1.0 / (sampleRate * settings.AttackMs  / 1000.0));
        double releaseCoef = Math.Exp(-1.0 / (sampleRate * settings.ReleaseMs / 1000.0));

        // The envelope starts near silence, so the first loud frame goes through the attack path
        // rather than starting already compressed.
        double currentEnvelopeDb = -120.0; // ニュートラル初期値

        // A trailing partial frame, left when Length is not a multiple of channels, is never
        // processed.
        int totalFrames = samples.Length / channels;
        // Cancellation and progress are checked about 100 times per file instead of once per
        // frame.
        long checkpointInterval = Math.Max(1, totalFrames / 100);

        for (int f = 0; f < totalFrames; f++)
        {
            int baseIdx = f * channels;

            // 1. ピーク検出 (チャンネル横断の最大値を検出し、モノラル同値のゲインをかける)
            double peak = 0.0;
            for (int ch = 0; ch < channels; ch++)
            {
                double val = Math.Abs(samples[baseIdx + ch]);
                if (val > peak) peak = val;
            }

            // dBに変換 (ノイズフロア保護)
            double currentLinearDb = peak > 1e-10 ? 20.0 * Math.Log10(peak) : -200.0;

            // 2. エンベロープフォロワー更新
            double coef = currentLinearDb > currentEnvelopeDb ? attackCoef : releaseCoef;
            // The envelope is smoothed in the dB domain. It rises with the attack coefficient and
            // falls with the release coefficient.
            currentEnvelopeDb = (coef * currentEnvelopeDb) + ((1.0 - coef) * currentLinearDb);

            // 3. ゲイン減衰値の算出 (Kneeを含む)
            double gainDb = settings.ComputeGainDb(currentEnvelopeDb);

            // 4. 全チャンネルへ一律でゲインを乗算して適用
            double linearGain = Math.Pow(10.0, gainDb / 20.0);
            for (int ch = 0; ch < channels; ch++)
            {
                // All channels get the same gain so the stereo image does not shift.
                samples[baseIdx + ch] *= (float)linearGain;
            }

            // Cancellation throws partway through, leaving the samples partly processed in place.
            if (f % checkpointInterval == 0)
            {
                cancel.ThrowIfCancellationRequested();
                progress?.Report(f / (double)totalFrames);
            }
        }

        // Reports completion exactly, because the checkpoint reports stop short of 1.0.
        progress?.Report(1.0);
    }
}
