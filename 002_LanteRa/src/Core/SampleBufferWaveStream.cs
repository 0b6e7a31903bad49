using LanteRa.Core.Dsp;
using NAudio.Wave;
using System.Runtime.InteropServices;

namespace LanteRa.Core;

/// <summary>
/// Plays float sample data as a WaveStream.
/// </summary>
internal class SampleBufferWaveStream : WaveStream
{
    private float[] _samples;
    private readonly WaveFormat _format;
    private long _sampleIndex;
    private long _startSample;
    private long _endSample;
    private readonly int _channels;
    private readonly int _outputChannels;

    // 線程安全相關欄位 — 使用 volatile 保證跨線程可見性
    private readonly object _stateLock = new();
    private volatile bool _muted;

    // 波形串流停滯監控 — 記錄最後一次 Read 的時間戳，供看門狗判斷 ASIO 回呼是否已停止
    public long LastReadTicks => Volatile.Read(ref _lastReadTicks);
    private long _lastReadTicks = 0;

    // 追蹤「上一次 Read 的時間戳」，用來量測 callback 間隔。
    // 若兩次 Read 間隔超過停滯門檻則歸零連續計數，
    // 讓「連續穩定 N 次 Read」的判斷不會被「靜止等待 + 突然一次 Read」騙過。
    private long _prevReadTicks = 0;

    // 兩次 Read 間隔超過此值（ms）即視為停滯。
    private const int ReadStallThresholdMs = 100;

    // 連續穩定 Read 的累積次數；任何 stall 都會歸零，ResetStabilityTracking() 時一併清零。
    public int StableConsecutiveReads => Volatile.Read(ref _stableConsecutiveReads);
    private int _stableConsecutiveReads = 0;

    // 啟動 grace compensation 用 — Reset 時歸零，第一次 Read 後記錄相對啟動的 ms。-1 = 尚未有 Read。
    public long FirstReadSinceResetMs => Volatile.Read(ref _firstReadSinceResetMs);
    private long _firstReadSinceResetMs = -1;

    // 穩定間隔鎖定時間戳。
    // 記錄「連續 N 個 Read 間隔都落在 tolerance 內」的第一次時間戳（相對 ResetStabilityTracking 的 ms）。
    // -1 = 尚未鎖定；一旦鎖定則保持，直到下一次 ResetStabilityTracking()。
    public long IntervalLockAtMs => Volatile.Read(ref _intervalLockAtMs);
    private long _intervalLockAtMs = -1;

    /// <summary>
    /// Until this has run once, _trackingStartMs stays 0 and Read never records
    /// FirstReadSinceResetMs.
    /// </summary>
    public void ResetStabilityTracking()
    {
        _prevReadTicks = 0;
        Volatile.Write(ref _stableConsecutiveReads, 0);
        Volatile.Write(ref _firstReadSinceResetMs, -1); // 啟動 grace
        Volatile.Write(ref _intervalLockAtMs, -1);
        // Clearing both index and fill count means the lock check runs again only after all 20
        // slots hold intervals measured since this reset.
        _intervalHistoryWriteIndex = 0;
        _intervalHistoryFilled = 0;
        // Later lock and first-read times are reported in ms relative to this point.
        _trackingStartMs = Environment.TickCount64;
    }

    // 間隔鎖定用記錄。
    private const int IntervalLockWindow = 20;
    private const long IntervalLockAbsoluteToleranceMs = 2;
    private const double IntervalLockRelativeTolerance = 0.3;
    private readonly long[] _intervalHistory = new long[IntervalLockWindow];
    private int _intervalHistoryWriteIndex;
    private int _intervalHistoryFilled;
    private long _trackingStartMs;

    // ── RealtimeEffect 對外屬性 ────────────────────────────
    /// <summary>
    /// 效果器鏈。可在運行中熱換（為 null 時直接跳過處理）。
    /// 本欄位以 `volatile` 修飾；Read() 在 stateLock 之外取一次快照，
    /// 確保一次 Read() 調用使用一致的效果器參考。
    /// </summary>
    public IRealtimeEffect? RealtimeEffect
    {
        get => _realtimeEffect;
        set => _realtimeEffect = value;
    }
    private volatile IRealtimeEffect? _realtimeEffect;

    /// <summary>
    /// Mono input is stored as is and duplicated at read time, so the advertised format always has
    /// at least two channels.
    /// </summary>
    public SampleBufferWaveStream(float[] samples, int sampleRate, int channels, long startSample = 0, long endSample = -1)
    {
        _samples = samples;
        _channels = channels;
        // 輸出 channel 數 = max(_channels, 2) — 2-channel 以上直通，1-channel 由 Read() 內 duplicate。
        // _format 必須用輸出 channel 數建構，否則 channels==1 時輸出端會把資料誤讀為 1-ch。
        _outputChannels = Math.Max(channels, 2);
        // Integer division drops a trailing partial frame; endSample -1 means play to the last
        // whole frame.
        long totalFrames = samples.Length / channels;
        _startSample = Math.Clamp(startSample, 0, totalFrames);
        _endSample = endSample < 0 ? totalFrames : Math.Clamp(endSample, _startSample, totalFrames);
        _loopStart = _startSample;
        _sampleIndex = _startSample;
        _format = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, _outputChannels);
    }

    public override WaveFormat WaveFormat => _format;
    /// <summary>
    /// Bytes count output channels at 4 bytes per float: 1000 stereo frames give 8000. A looping
    /// stream reports an unbounded length and position 0.
    /// </summary>
    public override long Length => !Loop ? (_endSample - _startSample) * _outputChannels * sizeof(float) : long.MaxValue;
    public override long Position
    {
        get => !Loop ? (_sampleIndex - _startSample) * _outputChannels * sizeof(float) : 0;
        set
        {
            lock (_stateLock)
            {
                if (!_loop)
                {
                    Volatile.Write(ref _sampleIndex, _startSample + Math.Clamp(value / (_outputChannels * sizeof(float)), 0, _endSample - _startSample));
                    _ended = false;
                }
            }
        }
    }

    public long PositionInSamples => Volatile.Read(ref _sampleIndex);
    public long EndSample => _endSample;

    private double _speedFrac;    // fractional sample position for variable speed

    // 串流真正結束時由 ReadFramesLocked 設為 true; 下游 worker polling 這個 flag 而不是取樣窗格內的 Position
    private volatile bool _ended;

    // loop 跳躍時的目標 sample（LoopStartSample）
    private long _loopStart;
    private bool _loop;

    public long CurrentLoopStart => _loopStart;

    // _muted 跨線程讀寫，使用 volatile 確保可見性
    public bool Muted { get => _muted; set => _muted = value; }
    // 音量/速度跨線程讀寫使用 volatile；ReadFramesLocked 內快照 local copy 使用
    private volatile float _volume = 1f;
    public float Volume { get => _volume; set => _volume = value; }
    // _speed 寫入時需加鎖（影響 _speedFrac 計算），Speed setter 加鎖；
    // _loop / _endSample / _sampleIndex / _startSample 由 worker 單線程主導，但 setter 從 UI thread
    // 呼叫，兩處須加鎖才能真正防止 data race。ReadFramesLocked 也在鎖內執行。
    private volatile float _speed = 1f;
    public float Speed
    {
        get => _speed;
        // Clearing the fraction restarts interpolation on a whole frame, so a speed change drops
        // at most one frame's fraction.
        set { lock (_stateLock) { _speed = value; _speedFrac = 0; } }
    }
    public bool Loop
    {
        get => _loop;
        set { lock (_stateLock) { _loop = value; } }
    }
    public long LoopStart
    {
        get => _loopStart;
        set { lock (_stateLock) { _loopStart = value; } }
    }
    // 串流是否已播到結尾。
    // ExtendToEnd / UpdateSamples 也需加鎖 — 從 worker 呼叫時 Read 線程正在讀 _samples 與 _endSample。
    public bool Ended => _ended;
    public void ExtendToEnd()
    {
        lock (_stateLock)
        {
            _endSample = _samples.Length / _channels;
            // Clearing _ended lets a stream that already stopped at the old end continue reading.
            _ended = false;
        }
    }
    /// <summary>
    /// Compared against the current array, so this turns false after UpdateSamples swaps in a
    /// longer one.
    /// </summary>
    public bool IsFullRange => _endSample >= _samples.Length / _channels;

    /// <summary>
    /// _endSample is left as is; a longer array plays only to the old end until ExtendToEnd.
    /// </summary>
    public void UpdateSamples(float[] samples)
    {
        lock (_stateLock) { _samples = samples; }
    }

    public void Seek(long startSample, long endSample)
    {
        lock (_stateLock)
        {
            long totalFrames = _samples.Length / _channels;
            _startSample = Math.Clamp(startSample, 0, totalFrames);
            _endSample = endSample < 0 ? totalFrames : Math.Clamp(endSample, _startSample, totalFrames);
            // 預設 loopStart = startSample（由外部設定會再 override）
            _loopStart = _startSample;
            _speedFrac = 0;
            _ended = false;
            Volatile.Write(ref _sampleIndex, _startSample);
        }
    }

    /// <summary>
    /// Timing is recorded before the mute check, so a muted stream still shows live callbacks to
    /// the watchdog.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        // 記錄此次 Read 的時序 — 外部看門狗會比較 LastReadTicks 與 Environment.TickCount64 的差距
        // 來判斷 ASIO 回呼是否已經停止（若差距 > 停滯門檻則認為驅動中斷）。
        long nowTicks = Environment.TickCount64;
        // 先保留上一次 Read 的時間戳，用來判斷兩次 Read 的間隔是否超過停滯門檻。
        //   若超過：歸零 counter 與間隔記錄，本次 Read 不算穩定，
        //   下一次「真正穩定」的 Read 才從 0 重新累積。
        long prevTicks = _prevReadTicks;
        _prevReadTicks = nowTicks;
        Volatile.Write(ref _lastReadTicks, nowTicks);

        // 啟動 grace 計算 — 只在第一次 Read（值仍為 -1）時記錄，
        // 讓 verify 邏輯能扣除 driver prerun/prefill 無法控制的啟動延遲。
        long elapsedMs = nowTicks - _trackingStartMs;
        if (Volatile.Read(ref _firstReadSinceResetMs) < 0 && _trackingStartMs > 0)
            Volatile.Write(ref _firstReadSinceResetMs, elapsedMs);

        // The first Read after a reset has no previous timestamp; it counts as stable but adds no
        // interval.
        if (prevTicks > 0 && nowTicks - prevTicks > ReadStallThresholdMs)
        {
            // 真正的 callback 停滯偵測 — reset counter + interval 記錄，下一次穩定 Read 再累積。
            Volatile.Write(ref _stableConsecutiveReads, 0);
            _intervalHistoryWriteIndex = 0;
            _intervalHistoryFilled = 0;
            // 注意：不改 _prevReadTicks (已設為 nowTicks)，這個 Read 本次不被算進 interval history。
        }
        else
        {
            Interlocked.Increment(ref _stableConsecutiveReads);

            // 間隔鎖定 — 只有「連續 Read 之間的時間間隔都相近」才算穩定。
            // 透過 ring buffer 採樣「連續 N 個 interval 的 range ≤ tolerance」才視為真正回到穩態。
            // 判定方式：ring buffer 滿時檢查 (max - min) ≤ max(2ms, min*0.3)；一旦 lock 則保持。
            if (prevTicks > 0)
            {
                long intervalMs = nowTicks - prevTicks;
                // Two reads within the same tick measure 0 ms; they still count as stable but are
                // not recorded, so they cannot pull the minimum to 0.
                if (intervalMs > 0)
                {
                    _intervalHistory[_intervalHistoryWriteIndex] = intervalMs;
                    _intervalHistoryWriteIndex = (_intervalHistoryWriteIndex + 1) % IntervalLockWindow;
                    if (_intervalHistoryFilled < IntervalLockWindow)
                        _intervalHistoryFilled++;

                    if (_intervalHistoryFilled >= IntervalLockWindow &&
                        Volatile.Read(ref _intervalLockAtMs) < 0)
                    {
                        long minIv = long.MaxValue, maxIv = long.MinValue;
                        // Slot order does not matter here, only the minimum and maximum.
                        for (int i = 0; i < IntervalLockWindow; i++)
                        {
                            long v = _intervalHistory[i];
                            if (v < minIv) minIv = v;
                            if (v > maxIv) maxIv = v;
                        }
                        // Example: a 10 ms minimum allows ceil(3.0) = 3 ms of spread; a 5 ms
                        // minimum gives ceil(1.5) = 2; below that the 2 ms floor applies.
                        long tolerance = Math.Max(IntervalLockAbsoluteToleranceMs,
                            (long)Math.Ceiling(minIv * IntervalLockRelativeTolerance));
                        if (maxIv - minIv <= tolerance)
                        {
                            // Written once; later stalls reset the counter but leave this value
                            // until the next ResetStabilityTracking.
                            Volatile.Write(ref _intervalLockAtMs, elapsedMs);
                        }
                    }
                }
            }
        }
        // _muted 為 volatile，靜音時直接輸出靜音，不進入鎖。
        // 鎖範圍只包住狀態讀寫與樣本拷貝，不持鎖呼叫 _realtimeEffect.Process() 以避免死鎖。
        if (_muted)
        {
            // The play position does not advance while muted, and the effect chain is skipped.
            Array.Clear(buffer, offset, count);
            return count;
        }

        int framesRead;
        lock (_stateLock)
        {
            framesRead = ReadFramesLocked(buffer, offset, count);
        }

        // 在 stateLock 外呼叫效果器處理，避免 worker 執行緒的設定寫入與音訊執行緒的
        // Process() 互呼造成死鎖（鎖順序反轉）。
        var effect = _realtimeEffect;
        if (effect != null && !effect.Bypass && framesRead > 0)
        {
            // The effect edits the output in place, viewing only the bytes just written as floats
            // across all output channels.
            int samplesRead = framesRead * _outputChannels;
            var segmentSpan = MemoryMarshal.Cast<byte, float>(
                buffer.AsSpan(offset, samplesRead * sizeof(float)));
            effect.Process(segmentSpan, _outputChannels);
        }

        // Less than count near the end of a non-looping range, and 0 once ended.
        return framesRead * _outputChannels * sizeof(float);
    }

    /// <summary>在 stateLock 內完成所有狀態讀寫與樣本插值，返回實際讀到的 frame 數。</summary>
    private int ReadFramesLocked(byte[] buffer, int offset, int count)
    {
        // 快照 _samples，並以目前陣列長度限制 _endSample。
        float[] snap = _samples;
        long snapTotalFrames = snap.Length / _channels;
        // Clamping to the snapshot keeps a shorter array from UpdateSamples from being read past
        // its end.
        long endSample = Math.Min(_endSample, snapTotalFrames);
        long remainingFrames = endSample - _sampleIndex;
        if (remainingFrames <= 0)
        {
            if (!_loop)
            {
                _ended = true;
                return 0;
            }

            // 跳轉至 loop 起點
            Volatile.Write(ref _sampleIndex, _loopStart);
            _speedFrac = 0;

            remainingFrames = endSample - _sampleIndex;
            if (remainingFrames <= 0)
                return 0;
        }

        // Example: 4096 bytes at 2 output channels is 512 frames; a count below one frame returns
        // 0.
        int framesWanted = count / (_outputChannels * sizeof(float));
        if (framesWanted <= 0) return 0;

        float speed = _speed;
        float volume = _volume;

        int framesOut;
        // Fast path：速度 1×、音量 1×、無 loop、非單聲道（常見情況）直接 span copy，
        // 不逐樣本插值／BitConverter.TryWriteBytes。
        // channels==1 走 slow path，因為要在輸出端 duplicate。
        if (speed == 1f && volume == 1f && !_loop && _channels != 1)
        {
            // 內部資料為 float（4 bytes per sample，無論幾 channel）
            int framesToCopy = (int)Math.Min(framesWanted, remainingFrames);
            // Only reached when source and output channel counts match, so interleaved floats copy
            // byte for byte.
            long fromOffset = _sampleIndex * _channels;
            int samplesToCopy = framesToCopy * _channels;

            var srcBytes = MemoryMarshal.AsBytes(
                new ReadOnlySpan<float>(snap, (int)fromOffset, samplesToCopy));
            srcBytes.CopyTo(buffer.AsSpan(offset, samplesToCopy * sizeof(float)));
            Volatile.Write(ref _sampleIndex, _sampleIndex + framesToCopy);
            framesOut = framesToCopy;
        }
        else
        {
            framesOut = 0;
            // Example at speed 1.5: positions 10.0, 11.5, 13.0; at 11.5 frames 11 and 12 are
            // blended with frac 0.5.
            double srcPos = _sampleIndex + _speedFrac;  // continue fractional position from last call

            for (int f = 0; f < framesWanted; f++)
            {
                long intIdx = (long)srcPos;
                if (intIdx >= endSample)
                {
                    if (!_loop) break;

                    // Keeps the overshoot: end 100, loop start 20, position 100.5 becomes 20.5.
                    srcPos = _loopStart + (srcPos - endSample);
                    intIdx = (long)srcPos;
                    if (intIdx >= endSample) break;
                }

                float frac = (float)(srcPos - intIdx);
                long nextIdx = intIdx + 1;
                if (nextIdx >= endSample)
                {
                    // On the last frame, interpolation blends toward the loop start when looping,
                    // otherwise repeats the last frame.
                    nextIdx = _loop ? _loopStart : endSample - 1;
                }

                long srcFrame = intIdx * _channels;
                long nextFrame = nextIdx * _channels;

                if (_channels == 1)
                {
                    // Mono: duplicate to both output channels for ASIO compatibility
                    float s = snap[srcFrame];
                    float s1 = snap[nextFrame];
                    float val = (s + (s1 - s) * frac) * volume;
                    // Each mono frame fills two output floats, 8 bytes.
                    int outBase = offset + framesOut * _outputChannels * sizeof(float);
                    BitConverter.TryWriteBytes(buffer.AsSpan(outBase), val);
                    BitConverter.TryWriteBytes(buffer.AsSpan(outBase + sizeof(float)), val);
                }
                else
                {
                    for (int ch = 0; ch < _channels; ch++)
                    {
                        float s = snap[srcFrame + ch];
                        float s1 = snap[nextFrame + ch];
                        float val = (s + (s1 - s) * frac) * volume;
                        int byteOffset = offset + (framesOut * _outputChannels + ch) * sizeof(float);
                        BitConverter.TryWriteBytes(buffer.AsSpan(byteOffset), val);
                    }
                }
                srcPos += speed;
                framesOut++;
            }
            long newIndex = (long)srcPos;
            if (_loop && newIndex >= endSample)
            {
                newIndex = _loopStart + (newIndex - endSample);
            }
            Volatile.Write(ref _sampleIndex, newIndex);
            // Only the fraction is kept here, so the next Read resumes mid-frame; _sampleIndex
            // holds the whole part.
            _speedFrac = srcPos - (long)srcPos;
        }

        return framesOut;
    }
}
