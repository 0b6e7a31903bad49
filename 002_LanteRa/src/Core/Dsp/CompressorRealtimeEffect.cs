/*
 * Compresses interleaved audio in place, one frame at a time, with one gain for all channels of a
 * frame. The dB envelope in _envDb survives across Process calls, so the level tracks continuously
 * from buffer to buffer. UpdateSettings may replace the settings from another thread under a lock,
 * and Process copies them once, so one buffer uses one set. After each buffer, gain reduction and
 * input/output peaks are published through volatile fields for meters. Reset clears the envelope
 * and the meters.
 */
using System;
using System.Diagnostics;

namespace LanteRa.Core.Dsp;

/// <summary>
/// Smooth Compressor effect for real-time audio pipeline.
/// It operates in-place on the provided buffer per packet.
/// It maintains state (envelope) across calls to ensure inter-buffer continuity.
/// </summary>
public sealed class CompressorRealtimeEffect : IRealtimeEffect
{
    /// <summary>
    /// The settings struct holds six doubles and cannot be copied atomically, so every read and
    /// write goes through this lock to avoid a torn mix of old and new values.
    /// </summary>
    private readonly object _settingsLock = new();
    private readonly int _channels;
    private readonly double _sampleRate;

    private CompressorSettings _settings;
    /// <summary>
    /// Starting near silence means the first loud frames approach their level through the attack
    /// smoothing. Only Process and Reset write this field.
    /// </summary>
    private double _envDb = -120.0;

    private volatile bool  _bypass;
    /// <summary>
    /// Each meter field is written once at the end of Process and may be read from other threads.
    /// </summary>
    private volatile float _currentGainReductionDb = 0f;
    private volatile float _currentInputPeakDb  = -120f;
    private volatile float _currentOutputPeakDb = -120f;

    public bool Bypass
    {
        get => _bypass;
        set => _bypass = value;
    }

    /// <summary>
    /// Always ≤ 0, with makeup gain excluded. It is 0 when the last buffer needed no reduction.
    /// </summary>
    public float CurrentGainReductionDb => _currentGainReductionDb;

    /// <summary>Peak level of the input signal entering the compressor (dBFS).</summary>
    public float CurrentInputPeakDb  => _currentInputPeakDb;

    /// <summary>Peak level of the output signal leaving the compressor (dBFS).</summary>
    public float CurrentOutputPeakDb => _currentOutputPeakDb;

    public CompressorSettings Settings
    {
        get { lock (_settingsLock) { return _settings; } }
    }

    public CompressorRealtimeEffect(int channels, double sampleRate, CompressorSettings settings)
    {
        if (channels <= 0) throw new ArgumentException("channels must be > 0", nameof(channels));
        if (sampleRate <= 0) throw new ArgumentException("sampleRate must be > 0", nameof(sampleRate));
        _channels = channels;
        _sampleRate = sampleRate;
        _settings = settings;
    }

    public void UpdateSettings(CompressorSettings settings)
    {
        lock (_settingsLock)
        {
            _settings = settings;
        }
    }

    public void Process(Span<float> samples, int channels)
    {
        // On bypass or a channel-count mismatch, the buffer is left untouched and the meters keep
        // their previous values.
        if (_bypass || channels != _channels) return;

        CompressorSettings s;
        lock (_settingsLock)
        {
            s = _settings;
        }

        // Samples past the last whole frame are not processed. An empty span sets the meters to 0,
        // −120 and −120.
        int totalFrames = samples.Length / channels;

        // 1サンプルあたりの変化量を指数計算
        double attackCoef  = Math.Exp(-1.0 / (_sampleRate * s.AttackMs  / 1000.0));
        // For example, 48000 Hz and 10 ms give exp(−1/480) ≈ 0.9979. A time of 0 ms gives exp(−∞)
        // = 0, so the envelope jumps straight to the input.
        double releaseCoef = Math.Exp(-1.0 / (_sampleRate * s.ReleaseMs / 1000.0));

        double minGainDb = 0.0;
        double maxPeakLinear = 0.0;
        double maxOutputLinear = 0.0;

        // リアルタイム処理ループ (スパンから配列を生成せず直接操作し GC ゼロ)
        for (int f = 0; f < totalFrames; f++)
        {
            int baseIdx = f * channels;

            // 1. 入力ピーク検出 (全チャンネルの最大値)
            double framePeak = 0.0;
            for (int ch = 0; ch < channels; ch++)
            {
                double val = Math.Abs(samples[baseIdx + ch]);
                if (val > framePeak) framePeak = val;
            }
            if (framePeak > maxPeakLinear) maxPeakLinear = framePeak;

            double currentLinearDb = framePeak > 1e-10 ? 20.0 * Math.Log10(framePeak) : -200.0;

            // 2. エンベロープフォロワー更新
            double currentEnvelopeDb = _envDb;
            // Attack is used while the frame is louder than the envelope, otherwise release.
            // Example: envelope −120, frame 0 dB and coef 0.9979 give about −119.75 after one
            // frame.
            double coef = currentLinearDb > currentEnvelopeDb ? attackCoef : releaseCoef;
            currentEnvelopeDb = (coef * currentEnvelopeDb) + ((1.0 - coef) * currentLinearDb);
            // The envelope is written back every frame, so the next call continues from here.
            _envDb = currentEnvelopeDb;

            // 3. ゲイン算出 (Kneeを含む)
            double gainDb = s.ComputeGainDb(currentEnvelopeDb);
            // Removing makeup isolates the reduction. Example: threshold −20, ratio 4, knee 0 and
            // envelope −8 give −20 + 3 + 8 = −9 dB.
            double compressionGainDb = gainDb - s.MakeupGainDb; // 純粋なコンプ減衰値
            if (compressionGainDb < minGainDb) minGainDb = compressionGainDb;

            // 4. 全チャンネルへ一律でゲインを乗算して適用
            double linearGain = Math.Pow(10.0, gainDb / 20.0);
            for (int ch = 0; ch < channels; ch++)
            {
                samples[baseIdx + ch] *= (float)linearGain;

                // 出力ピーク検出
                double outVal = Math.Abs(samples[baseIdx + ch]);
                if (outVal > maxOutputLinear) maxOutputLinear = outVal;
            }
        }

        // 最小のゲイン減衰値を保持 (GUIメーター描画用)
        _currentGainReductionDb = (float)minGainDb;

        // Peaks are converted to dBFS, with −120 reported for near-silence.
        _currentInputPeakDb  = maxPeakLinear   > 1e-10 ? (float)(20.0 * Math.Log10(maxPeakLinear))   : -120f;
        _currentOutputPeakDb = maxOutputLinear > 1e-10 ? (float)(20.0 * Math.Log10(maxOutputLinear)) : -120f;
    }

    public void Reset()
    {
        // Bypass and settings are left as they are.
        _envDb = -120.0;
        _currentGainReductionDb = 0f;
        _currentInputPeakDb  = -120f;
        _currentOutputPeakDb = -120f;
    }
}
