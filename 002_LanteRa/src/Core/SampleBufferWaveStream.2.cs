using System.Runtime.InteropServices;
using LanteRa.Core.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace LanteRa.Core;

/// <summary>
/// 読み込み済みサンプルバッファ上のシーク可能 WaveStream。
/// _samples はインターリーブ float、_format は出力フォーマット（モノラルソースでも最低 2ch）。位置は
/// アトミックに更新し、出力スレッドからの Read と他スレッドからのシーク・位置参照を両立させる。
/// </summary>
internal class SampleBufferWaveStream : WaveStream
{
    private float[] _samples;
    private readonly WaveFormat _format;
    private long _sampleIndex;
    private long _startSample;
    private long _endSample;
    private readonly int _channels;
    private readonly int _outputChannels; // _format のチャンネル数（モノラルソースでも最低 2ch）
    private volatile bool _muted;
    private double _speedFrac;
    private long _loopStart;
    private volatile bool _ended;
    private volatile IRealtimeEffect? _realtimeEffect;

    // 最後に Read が呼ばれた時刻（Read() 毎に更新）。出力デバイスの死活判定に使う。
    private long _lastReadTicks;
    public long LastReadTicks => Volatile.Read(ref _lastReadTicks);

    // リード間隔安定度カウンタ：停止閾値以内の間隔で続く Read ごとに加算し、
    // 閾値を超える間隔が空いたら 0 にリセットする。
    private long _prevReadTicks;        // 前回 Read の tick（0 = 初回、またはリセット後）
    private int _stableConsecutiveReads;
    private const int ReadStallThresholdMs = 100; // _prevReadTicks と比較する停止閾値
    public int StableConsecutiveReads => Volatile.Read(ref _stableConsecutiveReads);

    // _intervalHistory: 直近 N 個のリード間隔（ms）。窓が埋まり、最小値と最大値の差が
    // 許容幅（絶対 2 ms と最小間隔の 30% の大きい方）以内なら _intervalLockAtMs にロック時刻を記録する。
    private const int IntervalLockWindow = 20;
    private const long IntervalLockAbsoluteToleranceMs = 2L;
    private const double IntervalLockRelativeTolerance = 0.3;
    private readonly long[] _intervalHistory = new long[IntervalLockWindow];
    private int _intervalHistoryWriteIndex;
    private int _intervalHistoryFilled;
    private long _firstReadSinceResetMs = -1; // -1 = 未到達（Volatile.Read で読む）
    public long FirstReadSinceResetMs => Volatile.Read(ref _firstReadSinceResetMs);
    private long _intervalLockAtMs = -1; // -1 = 未到達（Volatile.Read で読む）
    public long IntervalLockAtMs => Volatile.Read(ref _intervalLockAtMs);
    private long _trackingStartMs;

    /// <summary>
    /// リード間隔の履歴・安定カウンタ・初回 Read 時刻・ロック時刻をクリアし、
    /// _trackingStartMs を現在時刻に再設定する。
    /// _realtimeEffect / _muted / _volume / _speed はリセットしない。
    /// </summary>
    public void ResetStabilityTracking()
    {
        _prevReadTicks = 0;
        Volatile.Write(ref _stableConsecutiveReads, 0);
        Volatile.Write(ref _firstReadSinceResetMs, -1);
        Volatile.Write(ref _intervalLockAtMs, -1);
        _intervalHistoryWriteIndex = 0;
        _intervalHistoryFilled = 0;
        _trackingStartMs = Environment.TickCount64;
    }

    public IRealtimeEffect? RealtimeEffect { get => _realtimeEffect; set => _realtimeEffect = value; }
    private volatile float _volume = 1f;
    private volatile float _speed = 1f;

    public SampleBufferWaveStream(float[] samples, int sampleRate, int channels,
        long startSample = 0, long endSample = -1)
    {
        _samples = samples;
        _channels = channels;
        _outputChannels = Math.Max(channels, 2);
        var totalFrames = samples.Length / channels;
        _startSample = Math.Clamp(startSample, 0, totalFrames);
        // The end is clamped to at least the requested start, not the clamped start, so a negative
        // start with a small end can leave the end below _startSample.
        _endSample = endSample < 0 ? totalFrames : Math.Clamp(endSample, startSample, totalFrames);
        _loopStart = _startSample;
        _sampleIndex = _startSample;
        _format = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, _outputChannels);
    }

    public override WaveFormat WaveFormat => _format;

    /// <summary>
    /// A looping stream reports an unbounded length and position 0 because playback has no fixed
    /// end.
    /// </summary>
    public override long Length => Loop ? long.MaxValue : (_endSample - _startSample) * _outputChannels * sizeof(float);

    public override long Position
    {
        get => Loop ? 0 : (_sampleIndex - _startSample) * _outputChannels * sizeof(float);
        set
        {
            // Setting the position is ignored while looping; otherwise bytes convert to frames,
            // clamped to the playable range.
            if (!Loop)
                _sampleIndex = _startSample + Math.Clamp(value / (_outputChannels * sizeof(float)), 0, _endSample - _startSample);
        }
    }

    public long PositionInSamples => Volatile.Read(ref _sampleIndex);

    /// <summary>
    /// 現在の再生終了サンプル位置。
    /// </summary>
    public long EndSample => _endSample;

    /// <summary>現在のループ開始位置（サンプル単位）。</summary>
    public long CurrentLoopStart => _loopStart;

    // _muted: true の間は無音を返す（絶対値指定）。
    public bool Muted { get => _muted; set => _muted = value; }
    public float Volume
    {
        get => _volume;
        set => _volume = value;
    }

    public float Speed
    {
        get => _speed;
        // Clearing the fractional carry makes the new speed start from a whole frame.
        set { _speed = value; _speedFrac = 0; }
    }

    /// <summary>
    /// ループ再生。true の場合 [LoopStart, EndSample) を繰り返す。
    /// </summary>
    public bool Loop { get; set; }

    public long LoopStart { get => _loopStart; set => _loopStart = value; }

    public bool Ended => _ended;

    /// <summary>
    /// 終了位置をバッファ末尾まで拡張し、終了状態（Ended）を解除する。
    /// </summary>
    public void ExtendToEnd()
    {
        _endSample = _samples.Length / _channels;
        _ended = false;
    }

    public bool IsFullRange => _endSample >= _samples.Length / _channels;

    public void UpdateSamples(float[] samples) => _samples = samples;

    public void Seek(long startSample, long endSample)
    {
        var totalFrames = _samples.Length / _channels;
        _startSample = Math.Clamp(startSample, 0, totalFrames);
        _endSample = endSample < 0 ? totalFrames : Math.Clamp(endSample, startSample, totalFrames);
        _loopStart = _startSample;
        // The fractional carry and the end flag are cleared before the index is published, so a
        // Read that sees the new index does not use a stale state.
        _speedFrac = 0;
        _ended = false;
        Volatile.Write(ref _sampleIndex, _startSample);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // リード間隔トラッキング:
        // 停止閾値を超える間隔は停止/再開の兆候として連続カウンタと間隔履歴をリセットする。
        // それ以外は連続カウンタを加算し、間隔を履歴に記録してロック判定を行う。
        var nowTicks = Environment.TickCount64;
        var prevTicks = _prevReadTicks;
        _prevReadTicks = nowTicks;
        Volatile.Write(ref _lastReadTicks, nowTicks);
        var currentMs = nowTicks - _trackingStartMs;
        // The first Read after ResetStabilityTracking records its offset from the reset; before
        // any reset _trackingStartMs is 0 and nothing is recorded.
        if (Volatile.Read(ref _firstReadSinceResetMs) < 0 && _trackingStartMs > 0)
            Volatile.Write(ref _firstReadSinceResetMs, currentMs);

        // stall: 前回 Read から stall 閾値以上空いたので安定カウントと間隔履歴をリセット。
        if (prevTicks > 0 && nowTicks - prevTicks > ReadStallThresholdMs)
        {
            Volatile.Write(ref _stableConsecutiveReads, 0);
            _intervalHistoryWriteIndex = 0;
            _intervalHistoryFilled = 0;
        }
        else
        {
            Interlocked.Increment(ref _stableConsecutiveReads);
            if (prevTicks > 0)
            {
                var gap = nowTicks - prevTicks;
                // Gaps of 0 ms, from two Reads within the same tick, are counted as stable but are
                // kept out of the history so they cannot drag the minimum down.
                if (gap > 0)
                {
                    _intervalHistory[_intervalHistoryWriteIndex] = (long)gap;
                    _intervalHistoryWriteIndex = (_intervalHistoryWriteIndex + 1) % IntervalLockWindow;
                    if (_intervalHistoryFilled < IntervalLockWindow)
                        _intervalHistoryFilled++;

                    // 窓が埋まり未ロックなら、間隔のばらつきが許容幅以内かを判定してロック時刻を記録する。
                    if (_intervalHistoryFilled >= IntervalLockWindow && Volatile.Read(ref _intervalLockAtMs) < 0)
                    {
                        var minGap = long.MaxValue;
                        var maxGap = long.MinValue;
                        for (int i = 0; i < IntervalLockWindow; i++)
                        {
                            var g = _intervalHistory[i];
                            if (g < minGap) minGap = g;
                            if (g > maxGap) maxGap = g;
                        }
                        // Example: a minimum gap of 10 ms gives max(2, ceil(3.0)) = 3 ms, so gaps
                        // spread across 10 to 13 ms lock and 10 to 14 ms do not.
                        var tolerance = Math.Max(IntervalLockAbsoluteToleranceMs,
                            (long)Math.Ceiling(minGap * IntervalLockRelativeTolerance));
                        if (maxGap - minGap <= tolerance)
                            Volatile.Write(ref _intervalLockAtMs, currentMs);
                    }
                }
            }
        }

        // Muting still reports a full buffer of silence so the output device keeps pulling and the
        // position stays frozen.
        if (_muted)
        {
            Array.Clear(buffer, offset, count);
            return count;
        }

        var remaining = _endSample - _sampleIndex;
        if (remaining <= 0)
        {
            if (!Loop)
            {
                _ended = true;
                return 0;
            }
            _sampleIndex = _loopStart;
            _speedFrac = 0;
            remaining = _endSample - _sampleIndex;
            if (remaining <= 0) return 0;
        }

        // Frame size in bytes is output channels times 4, so a stereo request of 4096 bytes yields
        // 512 frames; a count below one frame returns 0 without advancing.
        var maxFrames = count / (_outputChannels * sizeof(float));
        if (maxFrames <= 0) return 0;

        var spd = _speed;
        var vol = _volume;
        var sourceMono = _channels == 1;
        int written;

        // Fast path copies raw bytes only when no per-sample work is needed: unity speed and
        // volume, no loop wrap, and source channel count equal to output channel count (a mono
        // source is widened to 2ch, so it must take the interpolating path).
        if (spd == 1f && vol == 1f && !Loop && !sourceMono)
        {
            var framesToWrite = (int)Math.Min(maxFrames, remaining);

            var srcOffset = _sampleIndex * _channels;
            var floatCount = framesToWrite * _channels;

            MemoryMarshal.AsBytes(_samples.AsSpan((int)srcOffset, floatCount))
                .CopyTo(buffer.AsSpan(offset, floatCount * sizeof(float)));

            Volatile.Write(ref _sampleIndex, _sampleIndex + framesToWrite);
            written = framesToWrite;
        }
        else
        {
            written = 0;
            // Playback position is kept as a fractional frame index so non-unity speeds carry
            // sub-frame progress across Read calls via _speedFrac.
            var pos = (double)_sampleIndex + _speedFrac;

            for (int f = 0; f < maxFrames; f++)
            {
                var idx = (long)pos;
                if (idx >= _endSample)
                {
                    if (!Loop) break;
                    // Wrapping keeps the overshoot past _endSample, so at speed 1.5 a position of
                    // end+0.5 resumes at loopStart+0.5 instead of snapping.
                    pos = _loopStart + (pos - _endSample);
                    idx = (long)pos;
                    // A loop region that is empty or shorter than the overshoot cannot be entered,
                    // so the loop stops filling rather than reading past the end.
                    if (idx >= _endSample) break;
                }

                var frac = (float)(pos - idx);
                var nextIdx = idx + 1;
                // The interpolation partner for the last frame is the loop start when looping, or
                // the last frame itself, so the index never reaches _endSample.
                if (nextIdx >= _endSample)
                    nextIdx = Loop ? _loopStart : _endSample - 1;

                var curBase = idx * _channels;
                var nextBase = nextIdx * _channels;

                if (sourceMono)
                {
                    var s0 = _samples[curBase];
                    var s1 = _samples[nextBase];
                    var val = (s0 + (s1 - s0) * frac) * vol;
                    var dstOffset = offset + written * _outputChannels * sizeof(float);
                    BitConverter.TryWriteBytes(buffer.AsSpan(dstOffset), val);
                    // A mono source is duplicated into both output channels; _outputChannels is at
                    // least 2 here.
                    BitConverter.TryWriteBytes(buffer.AsSpan(dstOffset + sizeof(float)), val);
                }
                else
                {
                    for (int c = 0; c < _channels; c++)
                    {
                        var s0 = _samples[curBase + c];
                        var s1 = _samples[nextBase + c];
                        var val = (s0 + (s1 - s0) * frac) * vol;
                        // For sources with more channels the output stride equals the source
                        // stride, since _outputChannels equals _channels whenever _channels is 2
                        // or more.
                        var dstOffset = offset + (written * _outputChannels + c) * sizeof(float);
                        BitConverter.TryWriteBytes(buffer.AsSpan(dstOffset), val);
                    }
                }

                pos += spd;
                written++;
            }

            // Only the integer part is stored in _sampleIndex; the remainder goes to _speedFrac so
            // position readers on other threads see whole frames.
            var newIndex = (long)pos;
            if (Loop && newIndex >= _endSample)
            {
                // Applied after the loop because the final advance by spd can step past _endSample
                // without the wrap at the top of the loop running.
                newIndex = _loopStart + (newIndex - _endSample);
            }
            Volatile.Write(ref _sampleIndex, newIndex);
            _speedFrac = pos - (long)pos;
        }

        var effect = _realtimeEffect;
        // The effect runs in place on the float output after volume, and only over the frames
        // actually written.
        if (effect != null && !effect.Bypass && written > 0)
        {
            var totalSamples = written * _outputChannels;
            var slice = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, totalSamples * sizeof(float)));
            effect.Process(slice, _outputChannels);
        }

        return written * _outputChannels * sizeof(float);
    }
}

/// <summary>ISampleProvider(float)を任意のPCMビット深度のIWaveProviderに変換する</summary>
internal class SampleToPcmProvider : IWaveProvider
{
    private readonly ISampleProvider _source;
    private readonly int _bytesPerSample;
    private float[]? _sourceBuffer;

    public SampleToPcmProvider(ISampleProvider source, WaveFormat targetFormat)
    {
        _source = source;
        _bytesPerSample = targetFormat.BitsPerSample / 8;
        WaveFormat = targetFormat;
    }

    public WaveFormat WaveFormat { get; }

    public int Read(byte[] buffer, int offset, int count)
    {
        // The sample count follows the target bit depth, so for 24-bit, 3 bytes in count map to
        // one float read from the source.
        var samplesNeeded = count / _bytesPerSample;
        // The scratch buffer only grows, and is reused across calls when it is large enough.
        if (_sourceBuffer == null || _sourceBuffer.Length < samplesNeeded)
            _sourceBuffer = new float[samplesNeeded];

        var samplesRead = _source.Read(_sourceBuffer, 0, samplesNeeded);
        if (samplesRead == 0) return 0;

        var writeIdx = offset;

        for (int i = 0; i < samplesRead; i++)
        {
            // Clamping keeps the scaled value inside the integer range; for example 1.2 becomes
            // 1.0, which gives 32767 for 16-bit.
            var clamped = Math.Clamp(_sourceBuffer[i], -1f, 1f);

            switch (_bytesPerSample)
            {
                case 2:
                    var s16 = (short)(clamped * 32767);
                    buffer[writeIdx++] = (byte)s16;
                    buffer[writeIdx++] = (byte)(s16 >> 8);
                    break;
                case 3:
                    var s24 = (int)(clamped * 8388607);
                    buffer[writeIdx++] = (byte)s24;
                    buffer[writeIdx++] = (byte)(s24 >> 8);
                    buffer[writeIdx++] = (byte)(s24 >> 16);
                    break;
                case 4:
                    var s32 = (int)(clamped * 2147483647);
                    buffer[writeIdx++] = (byte)s32;
                    buffer[writeIdx++] = (byte)(s32 >> 8);
                    buffer[writeIdx++] = (byte)(s32 >> 16);
                    buffer[writeIdx++] = (byte)(s32 >> 24);
                    break;
            }
        }

        // Returns the bytes written, which can be less than count when the source returns fewer
        // samples.
        return writeIdx - offset;
    }
}

/// <summary>
/// 出力デバイスを作り直さずに、内部 IWaveProvider の差し替えだけでソースを切り替える IWaveProvider。
/// 出力フォーマットは IEEE float 固定で、ソースが未設定の間は無音を返す。
/// </summary>
internal sealed class ResampleRouter : IWaveProvider
{
    private IWaveProvider? _current;
    private readonly object _lock = new();

    public ResampleRouter(int outputSampleRate, int channels)
    {
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(outputSampleRate, channels);
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>ソースを切り替える（ロックで保護＝Read と入れ替えの排他）。
    /// サンプルレートかチャンネル数が出力と異なる場合はリサンプラーを介す。</summary>
    public void SetSource(WaveStream source)
    {
        // A source matching both rate and channel count is used directly; any other source goes
        // through the WDL resampler into float.
        IWaveProvider provider = source.WaveFormat.SampleRate == WaveFormat.SampleRate
            && source.WaveFormat.Channels == WaveFormat.Channels
            ? source
            : new WdlResamplingSampleProvider(source.ToSampleProvider(), WaveFormat.SampleRate).ToWaveProvider();
        lock (_lock) _current = provider;
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        IWaveProvider? c;
        // Only the reference is taken under the lock, so a slow source Read does not block
        // SetSource.
        lock (_lock) c = _current;
        // With no source the router returns silence for the full count so the output device keeps
        // running.
        if (c == null) { Array.Clear(buffer, offset, count); return count; }
        return c.Read(buffer, offset, count);
    }
}
