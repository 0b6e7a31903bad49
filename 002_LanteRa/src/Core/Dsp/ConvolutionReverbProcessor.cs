using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using NAudio.Wave;

namespace LanteRa.Core.Dsp;

/// <summary>
/// Convolution reverb (IR) audio processor. Overlap-add partitioned convolution.
/// Loads a WAV impulse response, performs FFT at init, performs partition FFT convolution in the audio thread.
/// </summary>
public sealed class ConvolutionReverbProcessor : IRealtimeEffect, IDisposable
{
    private enum IrSwapState
    {
        Idle,
        FadeOut,
        Hold,
        FadeIn,
    }
    // When OverrideBlockSize == 0, DefaultRealtimeBlockSize is used;
    // otherwise OverrideBlockSize serves as the base.
    private const int DefaultRealtimeBlockSize = 1024;

    /// <summary>
    /// Force synchronous (non-thread) mode; for integration tests only.
    /// </summary>
    public bool SynchronousMode { get; set; }

    private volatile bool _bypass;

    public bool Bypass
    {
        get => _bypass;
        set
        {
            // A false→true→false sequence between two Process calls still leaves _wasBypass set,
            // so stream reset and fade-in still run.
            if (_bypass && !value)
                _wasBypass = true;
            _bypass = value;
        }
    }

    /// <summary>
    /// Override block size for IR partitions. 0 = use DefaultRealtimeBlockSize.
    /// Used as the base block size for both sync and async worker modes.
    /// </summary>
    public int OverrideBlockSize { get; set; }

    public float PreDelayMs
    {
        get => _preDelayMs;
        set => _preDelayMs = Math.Clamp(value, 0f, MaxPreDelayMs);
    }

    private const float MaxPreDelayMs = 100f;
    private float[] _preDelayBufL = Array.Empty<float>();
    private float[] _preDelayBufR = Array.Empty<float>();
    private int _preDelayPos;
    private int _preDelayCapacity; // allocated delay length (MaxPreDelayMs + some head)
    private volatile float _preDelayMs;

    // Slew limiting: current delay smoothly approaches target delay, avoiding click noise
    private float _currentDelaySamples;
    /// <summary>
    /// Limits how fast the read head moves, so pre-delay changes glide instead of jumping; a 0.1
    /// sample step is a gentle pitch bend.
    /// </summary>
    private const float PreDelaySlewPerSample = 0.1f; // max delay sample change per audio thread sample (at 48kHz, 100ms sweep ~ 0.2s)

    // IR swap fade position (0 = fully old IR, 1 = fully new IR)
    private IrSwapState _irSwapState = IrSwapState.Idle;
    private float _irSwapFade = 1f;
    private readonly float _irSwapFadeStep;
    private readonly object _stateLock = new();

    private volatile float _decay = 1f;

    public float Decay
    {
        get => _decay;
        set
        {
            var clamped = Math.Clamp(value, 0.3f, 1.0f);
            // Changes under 0.0005 are ignored to avoid rebuilding the IR for tiny slider steps.
            if (Math.Abs(_decay - clamped) < 0.0005f)
                return;
            _decay = clamped;
            if (_irRawL.Length > 0)
                _ = Task.Run(RebuildIrFromRawWithDecay);
        }
    }

    /// <summary>
    /// Apply decay envelope to IR; does not modify the original.
    /// gain[i] = exp(-k * i); when k == 0, do nothing (equivalent to 1.0).
    /// </summary>
    private static void ApplyDecayEnvelopeInPlace(float[] ir, float decay)
    {
        // Values of 0.999 or more count as no decay, and IRs of one sample or less return early to
        // avoid dividing by n - 1 = 0.
        if (decay >= 0.999f || ir.Length <= 1)
            return;

        // gain[last] ≈ 0.001f  (-60 dB)
        int n = ir.Length;
        // k is chosen so the gain reaches 1/1000 (-60 dB) at the last sample times (1/decay - 1);
        // e.g. decay 0.5 gives exp(-k(n-1)) = 0.001, while decay 1 gives k = 0.
        double k = (Math.Log(1000) * (1.0 / decay - 1.0)) / (n - 1);
        for (int i = 0; i < n; i++)
            ir[i] *= (float)Math.Exp(-k * i);
    }

    /// <summary>
    /// Re-apply exponential decay to backup raw IR and write to pending slots,
    /// let worker thread and PreHook complete the IR swap.
    /// </summary>
    private void RebuildIrFromRawWithDecay()
    {
        float decay = _decay;
        float[] rawL = _irRawL;
        float[] rawR = _irRawR;
        bool stereo = _irRawStereo;
        if (rawL.Length == 0)
            return;

        // Apply decay to copy
        var irL = (float[])rawL.Clone();
        var irR = stereo ? (float[])rawR.Clone() : irL;
        ApplyDecayEnvelopeInPlace(irL, decay);
        if (stereo) ApplyDecayEnvelopeInPlace(irR, decay);

        // Build partitions
        var (irFreqL, irFreqR, numPartitions, blockSize, fftSize) = BuildIrPartitions(irL, irR, stereo);
        var inputFreqHistory = new double[numPartitions][];
        for (int p = 0; p < numPartitions; p++)
            inputFreqHistory[p] = new double[fftSize * 2];

        lock (_stateLock)
        {
            // lock window end: if ClearIR was called, _irRawL is empty or pending already invalidated, skip injection;
            // a newer IR or decay has its own injection, so this older one is dropped
            if (_irRawL.Length == 0 || _irRawL != rawL || _decay != decay)
                return;
            _pendingIrL = irL;
            _pendingIrR = irR;
            _pendingIrStereo = stereo;
            _pendingIrFreqL = irFreqL;
            _pendingIrFreqR = irFreqR;
            _pendingInputFreqHistory = inputFreqHistory;
            _pendingNumPartitions = numPartitions;
            _pendingBlockSize = blockSize;
            _pendingFftSize = fftSize;
            _pendingIrSet = true;
            // During FadeOut don't change state (wait for PreHook to swap); FadeIn/Idle → FadeOut restart
            if (_irSwapState != IrSwapState.FadeOut)
                _irSwapState = IrSwapState.FadeOut;
        }
    }

    private bool _irStereo;
    private float[] _irLeft = Array.Empty<float>();
    private float[] _irRight = Array.Empty<float>();
    private double[][] _irFreqL = Array.Empty<double[]>();
    private double[][] _irFreqR = Array.Empty<double[]>();
    private int _numPartitions;
    private int _blockSize;
    private int _fftSize;

    // Pending IR slot (all cross-thread access wrapped with _stateLock)
    private float[]? _pendingIrL;
    private float[]? _pendingIrR;
    private bool _pendingIrStereo;
    private double[][]? _pendingIrFreqL;
    private double[][]? _pendingIrFreqR;
    private double[][]? _pendingInputFreqHistory;
    private int _pendingNumPartitions;
    private int _pendingBlockSize;
    private int _pendingFftSize;
    private bool _pendingIrSet;

    // Public IR snapshot: for viewmodel to get time-domain waveform
    public int SampleRate => _sampleRate;
    public int Channels => _channels;
    public bool IrLoaded => _irLeft.Length > 0;
    public int IrLengthSamples => _irLeft.Length;

    // Circular buffer state
    private int _historyPos;
    private int _monoInputPos;
    private int _outBlockPos;

    // Double-buffer ping-pong state (async mode)
    private float[][] _inputBufs = new[] { Array.Empty<float>(), Array.Empty<float>() };
    private float[][] _outputBufsL = new[] { Array.Empty<float>(), Array.Empty<float>() };
    private float[][] _outputBufsR = new[] { Array.Empty<float>(), Array.Empty<float>() };
    private int[] _outputBufGen = new int[2]; // IR generation per output buffer
    private int _audioInIdx, _inputFillPos;
    private int _audioOutIdx, _outputReadPos;
    private int _audioOutGen; // IR gen of current reading output buffer, detect handoff > 0 then FadeIn
    private int _outputReadyCount;   // swap count since last Reset; >= 2, output buffer valid

    // Dry delay (async mode, compensates convolution startup delay, increase to 2*BlockSize for clearer early/late reverb separation)
    private float[] _dryDelayBufL = Array.Empty<float>();
    private float[] _dryDelayBufR = Array.Empty<float>();
    private int _dryDelayPos;
    private int _dryDelayBufLen;
    private int _dryDelaySamples;

    private readonly AutoResetEvent _workerSignal = new(false);
    private readonly ManualResetEventSlim _workerDone = new(true);
    private Thread? _workerThread;
    private volatile bool _workerShutdown;
    private int _workerInputIdx;
    private int _workerOutputIdx;
    private int _workerIrGeneration; // swap count

    private bool _initialized;
    private readonly int _channels;
    private readonly int _sampleRate;

    // Gain slew limiting (realtime mode, prevents steps causing click)
    private volatile float _dryGain = 1.0f;
    private volatile float _wetGain = 1.0f;
    private float _currentDryGain = 1.0f;
    private float _currentWetGain = 1.0f;

    public float DryGain
    {
        get => _dryGain;
        set => _dryGain = value;
    }

    public float WetGain
    {
        get => _wetGain;
        set => _wetGain = value;
    }

    private volatile bool _wetEnabled = true;
    /// <summary>When false, wet signal = input direct pass (dry pass-through),
    /// UI does not disable drag, IR remains, can be hot-switched.</summary>
    public bool WetEnabled
    {
        get => _wetEnabled;
        set => _wetEnabled = value;
    }

    /// <summary>
    /// Backup original (unattenuated) time-domain IR, used by RebuildIrFromRawWithDecay to re-enter
    /// arbitrary decay at any time. Empty = not initialized.
    /// </summary>
    private float[] _irRawL = Array.Empty<float>();
    private float[] _irRawR = Array.Empty<float>();
    private bool _irRawStereo;

    public ConvolutionReverbProcessor(int channels, int sampleRate)
    {
        if (channels <= 0) throw new ArgumentException("channels must be > 0", nameof(channels));
        if (sampleRate <= 0) throw new ArgumentException("sampleRate must be > 0", nameof(sampleRate));

        _channels = channels;
        _sampleRate = sampleRate;
        // The step covers a 20 ms fade; e.g. at 48 kHz it is 1/960 per sample.
        _irSwapFadeStep = 1.0f / (sampleRate * 0.020f);
    }

    /// <summary>Load impulse response WAV, build FFT immediately.</summary>
    public void LoadIR(string path)
    {
        float[] irL, irR;
        bool stereo;
        try
        {
            using (var reader = new AudioFileReader(path))
            {
                int irSampleRate = reader.WaveFormat.SampleRate;
                int irChannels = reader.WaveFormat.Channels;
                // Length is in bytes of the 32-bit float stream that AudioFileReader produces, so
                // dividing by bytes per sample gives the total interleaved sample count.
                int totalSamples = (int)(reader.Length / (reader.WaveFormat.BitsPerSample / 8));
                var buffer = new float[totalSamples];
                int read = reader.Read(buffer, 0, totalSamples);
                int frames = read / irChannels;

                if (irChannels >= 2)
                {
                    stereo = true;
                    irL = new float[frames];
                    irR = new float[frames];
                    for (int i = 0; i < frames; i++)
                    {
                        // Only the first two channels are kept from IRs with more than two
                        // channels.
                        irL[i] = buffer[i * irChannels];
                        irR[i] = buffer[i * irChannels + 1];
                    }
                }
                else
                {
                    stereo = false;
                    irL = new float[frames];
                    Array.Copy(buffer, irL, frames);
                    // Mono shares one array for both sides; later code checks the stereo flag
                    // before treating the right side separately.
                    irR = irL;
                }

                if (irSampleRate != _sampleRate)
                {
                    irL = Resample(irL, irSampleRate, _sampleRate);
                    irR = stereo ? Resample(irR, irSampleRate, _sampleRate) : irL;
                }
            }
        }
        catch
        {
            // On any read failure the current IR is dropped and the processor falls back to
            // dry-only before the exception is passed on.
            ClearIR();
            throw;
        }

        // Backup original IR (after resample, before decay) for follow-up RebuildIrFromRawWithDecay
        _irRawL = (float[])irL.Clone();
        _irRawR = stereo ? (float[])irR.Clone() : _irRawL;
        _irRawStereo = stereo;

        ApplyDecayEnvelopeInPlace(irL, _decay);
        if (stereo) ApplyDecayEnvelopeInPlace(irR, _decay);

        var (irFreqL, irFreqR, numPartitions, blockSize, fftSize) = BuildIrPartitions(irL, irR, stereo);
        var inputFreqHistory = new double[numPartitions][];
        for (int p = 0; p < numPartitions; p++)
            inputFreqHistory[p] = new double[fftSize * 2];

        lock (_stateLock)
        {
            // The first IR goes straight into the live fields because there is no old output to
            // fade from; _initialized = false makes the next Process rebuild the DSP buffers
            // around it.
            if (_irLeft.Length == 0 && _irSwapState == IrSwapState.Idle)
            {
                // First load (no IR, not yet swapped): write current IR directly, keep synchronized
                _irStereo = stereo;
                _irLeft = irL;
                _irRight = irR;
                _irFreqL = irFreqL;
                _irFreqR = irFreqR;
                _inputFreqHistory = inputFreqHistory;
                _numPartitions = numPartitions;
                _blockSize = blockSize;
                _fftSize = fftSize;
                // Initialize runs under _stateLock from Process, so it never races with a load
                // writing these fields.
                _initialized = false; // will be re-initialized on next Process, DSP state strictly reset
            }
            else
            {
                // Has IR or currently swapping: write to pending slot, audio thread swaps at block boundary with fade
                _pendingIrL = irL;
                _pendingIrR = irR;
                _pendingIrStereo = stereo;
                _pendingIrFreqL = irFreqL;
                _pendingIrFreqR = irFreqR;
                _pendingInputFreqHistory = inputFreqHistory;
                _pendingNumPartitions = numPartitions;
                _pendingBlockSize = blockSize;
                _pendingFftSize = fftSize;
                _pendingIrSet = true;
                if (_irSwapState != IrSwapState.FadeOut)
                    _irSwapState = IrSwapState.FadeOut;
            }
        }
    }

    /// <summary>Clear loaded IR, revert to bypass (lock-protected IR state).</summary>
    public void ClearIR()
    {
        lock (_stateLock)
        {
            _pendingIrL = null;
            _pendingIrR = null;
            _pendingIrFreqL = null;
            _pendingIrFreqR = null;
            _pendingInputFreqHistory = null;
            _pendingIrSet = false;
            _irLeft = Array.Empty<float>();
            _irRight = Array.Empty<float>();
            _irFreqL = Array.Empty<double[]>();
            _irFreqR = Array.Empty<double[]>();
            _irRawL = Array.Empty<float>();
            _irRawR = Array.Empty<float>();
            _irRawStereo = false;
            _initialized = false;
            _irSwapState = IrSwapState.Idle;
            _irSwapFade = 1.0f;
        }
    }

    public void Reset()
    {
        _initialized = false;
        _currentDryGain = _dryGain;
        _currentWetGain = _wetGain;
    }

    private void Initialize()
    {
        if (_irLeft.Length == 0)
        {
            _initialized = true;
            return;
        }

        if (_irFreqL.Length == 0)
        {
            // Partitions are rebuilt here only if the loaded state has no spectra.
            var (irFreqL, irFreqR, numPartitions, blockSize, fftSize) = BuildIrPartitions(_irLeft, _irRight, _irStereo);
            _irFreqL = irFreqL;
            _irFreqR = irFreqR;
            _numPartitions = numPartitions;
            _blockSize = blockSize;
            _fftSize = fftSize;
            _inputFreqHistory = new double[numPartitions][];
            for (int p = 0; p < numPartitions; p++)
                _inputFreqHistory[p] = new double[fftSize * 2];
        }

        _fftBuf = new double[_fftSize * 2];
        _historyPos = 0;

        _accumL = new double[_fftSize * 2];
        _accumR = new double[_fftSize * 2];

        _overlapL = new float[_blockSize];
        _overlapR = new float[_blockSize];

        if (SynchronousMode)
        {
            _monoInputBuf = new float[_blockSize];
            _monoInputPos = 0;
            _outBlockL = new float[_blockSize];
            _outBlockR = new float[_blockSize];
            _outBlockPos = _blockSize;
        }
        else
        {
            _inputBufs[0] = new float[_blockSize];
            _inputBufs[1] = new float[_blockSize];
            _outputBufsL[0] = new float[_blockSize];
            _outputBufsL[1] = new float[_blockSize];
            _outputBufsR[0] = new float[_blockSize];
            _outputBufsR[1] = new float[_blockSize];
            _outputBufGen[0] = 0;
            _outputBufGen[1] = 0;
            _audioInIdx = 0;
            _audioOutIdx = 0;
            _inputFillPos = 0;
            _outputReadPos = 0;
            _outputReadyCount = 0;
            _audioOutGen = 0;
            _workerIrGeneration = 0;
            // Dry delay: align with convolution output (early reflections delayed 1 block + block latency)
            _dryDelaySamples = 2 * _blockSize;
            _dryDelayBufLen = _dryDelaySamples + 1;
            _dryDelayBufL = new float[_dryDelayBufLen];
            _dryDelayBufR = new float[_dryDelayBufLen];
            _dryDelayPos = 0;

            EnsureWorkerStarted();
        }

        // Pre-delay buffer capacity = max delay samples + interpolation margin
        _preDelayCapacity = (int)Math.Ceiling(MaxPreDelayMs * 0.001 * _sampleRate) + 1;
        _preDelayBufL = new float[_preDelayCapacity];
        _preDelayBufR = new float[_preDelayCapacity];
        _preDelayPos = 0;
        // Starts at the target directly so the first block does not sweep up from zero delay.
        _currentDelaySamples = _preDelayMs * 0.001f * _sampleRate;

        _initialized = true;
    }

    private void EnsureWorkerStarted()
    {
        if (_workerThread != null && _workerThread.IsAlive)
            return;
        _workerShutdown = false;
        _workerDone.Set();
        _workerThread = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Name = "ConvolutionReverbWorker",
            Priority = ThreadPriority.AboveNormal,
        };
        _workerThread.Start();
    }

    private void WorkerLoop()
    {
        while (!_workerShutdown)
        {
            _workerSignal.WaitOne();
            if (_workerShutdown) break;

            int inIdx = _workerInputIdx;
            int outIdx = _workerOutputIdx;

            // PreHook IR swap: lock pending slot during worker convolution,
            // earliest materialization on next worker block
            lock (_stateLock)
            {
                if (_pendingIrSet)
                {
                    _irLeft = _pendingIrL!;
                    _irRight = _pendingIrR!;
                    _irStereo = _pendingIrStereo;
                    _irFreqL = _pendingIrFreqL!;
                    _irFreqR = _pendingIrFreqR!;
                    _inputFreqHistory = _pendingInputFreqHistory!;
                    _numPartitions = _pendingNumPartitions;
                    // Buffers are reallocated only when the block or FFT size changes; otherwise
                    // the overlap tail is cleared so the old IR's tail is not added to the new
                    // IR's output.
                    if (_blockSize != _pendingBlockSize || _fftSize != _pendingFftSize)
                    {
                        _blockSize = _pendingBlockSize;
                        _fftSize = _pendingFftSize;
                        _fftBuf = new double[_fftSize * 2];
                        _accumL = new double[_fftSize * 2];
                        _accumR = new double[_fftSize * 2];
                        _overlapL = new float[_blockSize];
                        _overlapR = new float[_blockSize];
                    }
                    else
                    {
                        Array.Clear(_overlapL);
                        Array.Clear(_overlapR);
                    }
                    _historyPos = 0;
                    _pendingIrL = null;
                    _pendingIrR = null;
                    _pendingIrFreqL = null;
                    _pendingIrFreqR = null;
                    _pendingInputFreqHistory = null;
                    _pendingIrSet = false;
                    // The new generation is written to the output buffer tag after the block,
                    // which lets the audio thread end Hold.
                    _workerIrGeneration++;
                }
            }

            try
            {
                long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                ProcessBlockOnWorker(_inputBufs[inIdx], _outputBufsL[outIdx], _outputBufsR[outIdx]);
                double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                // The timing is measured only to count slow or early blocks; the count has no
                // effect on processing.
                if (ms > 5.0 || _workerBlockLogCount < 5)
                {
                    if (_workerBlockLogCount < 5) _workerBlockLogCount++;
                }
                _outputBufGen[outIdx] = _workerIrGeneration;
                if (_outputReadyCount < 2) _outputReadyCount++;
            }
            catch (Exception)
            {
                // A block that fails (e.g. the first one after a swap to a larger block, whose
                // input is still the old size) plays as silence, and its generation still ends
                // Hold.
                Array.Clear(_outputBufsL[outIdx]);
                Array.Clear(_outputBufsR[outIdx]);
                _outputBufGen[outIdx] = _workerIrGeneration;
            }
            finally
            {
                _workerDone.Set();
            }
        }
    }

    // Added for diagnostics: separate audio callback call counts from worker actual block processing counts
    private int _asyncLogCount;
    private int _swapCountInCall;
    private int _workerBlockLogCount;

    private (double[][] FreqL, double[][] FreqR, int NumPartitions, int BlockSize, int FftSize)
        BuildIrPartitions(float[] irL, float[] irR, bool stereo)
    {
        int blockSize = OverrideBlockSize > 0 ? OverrideBlockSize : DefaultRealtimeBlockSize;
        int fftSize = blockSize * 2;

        // Rounding up: e.g. a 48000-sample IR at block 1024 gives 47 partitions, the last one
        // zero-padded.
        int numPartitions = (irL.Length + blockSize - 1) / blockSize;
        var irFreqL = new double[numPartitions][];
        var irFreqR = new double[numPartitions][];

        for (int p = 0; p < numPartitions; p++)
        {
            int offset = p * blockSize;
            int len = Math.Min(blockSize, irL.Length - offset);
            var bufL = new double[fftSize * 2];
            for (int i = 0; i < len; i++) bufL[i * 2] = irL[offset + i];
            FFT(bufL, false);
            irFreqL[p] = bufL;

            if (stereo)
            {
                var bufR = new double[fftSize * 2];
                for (int i = 0; i < len; i++) bufR[i * 2] = irR[offset + i];
                FFT(bufR, false);
                irFreqR[p] = bufR;
            }
            else
            {
                // Mono IRs share the left spectra for the right side so the convolution does no
                // duplicate work.
                irFreqR[p] = bufL;
            }
        }

        return (irFreqL, irFreqR, numPartitions, blockSize, fftSize);
    }

    /// <summary>
    /// Apply pending IR in sync mode, replace all related fields then recreate buffers based on new BlockSize/FftSize.
    /// </summary>
    private void ApplyPendingIrSwapSync()
    {
        _irLeft = _pendingIrL!;
        _irRight = _pendingIrR!;
        _irStereo = _pendingIrStereo;
        _irFreqL = _pendingIrFreqL!;
        _irFreqR = _pendingIrFreqR!;
        _inputFreqHistory = _pendingInputFreqHistory!;
        _numPartitions = _pendingNumPartitions;
        if (_blockSize != _pendingBlockSize || _fftSize != _pendingFftSize)
        {
            _blockSize = _pendingBlockSize;
            _fftSize = _pendingFftSize;
            _monoInputBuf = new float[_blockSize];
            _fftBuf = new double[_fftSize * 2];
            _accumL = new double[_fftSize * 2];
            _accumR = new double[_fftSize * 2];
            _overlapL = new float[_blockSize];
            _overlapR = new float[_blockSize];
            _outBlockL = new float[_blockSize];
            _outBlockR = new float[_blockSize];
        }
        else
        {
            Array.Clear(_monoInputBuf);
            Array.Clear(_overlapL);
            Array.Clear(_overlapR);
            Array.Clear(_outBlockL);
            Array.Clear(_outBlockR);
        }
        _monoInputPos = 0;
        _historyPos = 0;
        _outBlockPos = _blockSize;
        _pendingIrL = null;
        _pendingIrR = null;
        _pendingIrFreqL = null;
        _pendingIrFreqR = null;
        _pendingInputFreqHistory = null;
        _pendingIrSet = false;
    }

    /// <summary>
    /// Per-sample advance fade state machine. Called at end of per-sample loop in both sync/async modes;
    /// when Hold state enters FadeIn counter continues rising, effectively "automatic wet restore when new IR ready".
    /// </summary>
    private void AdvanceIrSwap()
    {
        switch (_irSwapState)
        {
            case IrSwapState.FadeOut:
                _irSwapFade -= _irSwapFadeStep;
                if (_irSwapFade <= 0f)
                {
                    _irSwapFade = 0f;
                    if (SynchronousMode)
                    {
                        // Sync mode has no worker asynchrony; apply directly here
                        lock (_stateLock)
                        {
                            if (_pendingIrSet)
                                ApplyPendingIrSwapSync();
                        }
                        _irSwapState = IrSwapState.FadeIn;
                    }
                    else
                    {
                        // Async mode by design must Hold until worker produces new IR output before coming back (avoid cancel pop)
                        _irSwapState = IrSwapState.Hold;
                    }
                }
                break;
            case IrSwapState.Hold:
                // Waits for audio thread _audioOutGen detect worker progress, then switch to FadeIn
                break;
            case IrSwapState.FadeIn:
                _irSwapFade += _irSwapFadeStep;
                if (_irSwapFade >= 1f)
                {
                    _irSwapFade = 1f;
                    _irSwapState = IrSwapState.Idle;
                }
                break;
        }
    }

    /// <summary>
    /// Pre-delay taps: writes incoming wet pair into ring buffer, reads stereo delayed wet pair at current smoothed delay sample position.
    /// - Write head writes raw signal normally (per-sample increment)
    /// - Read head reads interpolated outputs at fractional delay positions
    /// - Smoothed delay eliminates parameter changes causing instant click
    /// </summary>
    private void TapPreDelay(float wetL, float wetR, out float outL, out float outR)
    {
        // Update delay sample target
        var target = _preDelayMs * 0.001f * _sampleRate;
        if (target < 0f) target = 0f;
        // Two slots are held back so both interpolation taps, idxA and the older idxB, stay inside
        // the ring and never hit the slot just written.
        float maxDelay = (_preDelayCapacity - 2);
        if (target > maxDelay) target = maxDelay;

        // Smoothed: current delay approaches target (slew limit only, avoids ramp cancellation causing double delay)
        float diff = target - _currentDelaySamples;
        if (diff > PreDelaySlewPerSample)
            _currentDelaySamples += PreDelaySlewPerSample;
        else if (diff < -PreDelaySlewPerSample)
            _currentDelaySamples -= PreDelaySlewPerSample;
        else
            _currentDelaySamples = target;

        // Write current wet into ring
        _preDelayBufL[_preDelayPos] = wetL;
        _preDelayBufR[_preDelayPos] = wetR;

        // Compute fractional delay read position (linear interpolation)
        int intDelay = (int)_currentDelaySamples;
        float frac = _currentDelaySamples - intDelay;
        int idxA = _preDelayPos - intDelay;
        if (idxA < 0) idxA += _preDelayCapacity;
        int idxB = idxA - 1;
        if (idxB < 0) idxB += _preDelayCapacity;

        outL = _preDelayBufL[idxA] * (1f - frac) + _preDelayBufL[idxB] * frac;
        outR = _preDelayBufR[idxA] * (1f - frac) + _preDelayBufR[idxB] * frac;

        _preDelayPos++;
        if (_preDelayPos >= _preDelayCapacity)
            _preDelayPos = 0;
    }

    /// <summary>
    /// Reset stream state (after worker idle), used on Bypass recovery.
    /// Called before FadeIn starts, avoids history/overlap/worker buffers containing
    /// old phases of zero fragments; dry delay ring also cleared, prevents old delayed dry
    /// samples from reappearing in first blocks after wake up.
    /// </summary>
    private void ResetStreamState()
    {
        if (!_initialized) return;
        _historyPos = 0;
        Array.Clear(_overlapL);
        Array.Clear(_overlapR);
        for (int p = 0; p < _inputFreqHistory.Length; p++)
            Array.Clear(_inputFreqHistory[p]);
        Array.Clear(_preDelayBufL);
        Array.Clear(_preDelayBufR);
        _preDelayPos = 0;
        _currentDelaySamples = _preDelayMs * 0.001f * _sampleRate;
        if (SynchronousMode)
        {
            _monoInputPos = 0;
            _outBlockPos = _blockSize;
            Array.Clear(_monoInputBuf);
            Array.Clear(_outBlockL);
            Array.Clear(_outBlockR);
        }
        else
        {
            // Waits for any running worker block to finish before the buffers it uses are cleared.
            _workerDone.Wait();  // ensure no worker reading/writing buffers being reset
            _inputFillPos = 0;
            _outputReadPos = 0;
            // Forces two fresh worker blocks before wet output resumes, so buffers finished before
            // the bypass are never played.
            _outputReadyCount = 0;  // key: old output buffer gen matching cleared, check >= 2 before outputting
            _dryDelayPos = 0;
            Array.Clear(_inputBufs[0]);
            Array.Clear(_inputBufs[1]);
            Array.Clear(_outputBufsL[0]);
            Array.Clear(_outputBufsL[1]);
            Array.Clear(_outputBufsR[0]);
            Array.Clear(_outputBufsR[1]);
            Array.Clear(_dryDelayBufL);
            Array.Clear(_dryDelayBufR);
        }
    }

    public void Process(Span<float> samples, int channels)
    {
        if (channels != _channels) return;
        if (_bypass)
        {
            _wasBypass = true;
            return;
        }
        if (_wasBypass)
        {
            _wasBypass = false;
            // After bypass the convolution history is stale, so it is cleared, and the wet level
            // fades in from zero instead of jumping.
            ResetStreamState();
            _irSwapFade = 0f;
            // A swap already in progress keeps its own state; only an idle machine starts a
            // fade-in.
            if (_irSwapState == IrSwapState.Idle)
                _irSwapState = IrSwapState.FadeIn;
        }

        if (!_initialized)
        {
            lock (_stateLock)
            {
                if (!_initialized) Initialize();
            }
        }

        if (_irLeft.Length == 0)
        {
            ApplyDryGainOnly(samples, channels);
            return;
        }

        if (SynchronousMode)
        {
            ProcessSync(samples, channels);
        }
        else
        {
            ProcessAsync(samples, channels);
        }
    }

    private volatile bool _wasBypass;

    private void ApplyDryGainOnly(Span<float> samples, int channels)
    {
        int frames = samples.Length / channels;
        float targetDry = _dryGain;
        // Gain ramps linearly across the buffer from the last gain to the new one, so a volume
        // change makes no step.
        float slewDry = frames > 0 ? (targetDry - _currentDryGain) / frames : 0f;
        float d = _currentDryGain;
        for (int f = 0; f < frames; f++)
        {
            int j = f * channels;
            d += slewDry;
            for (int ch = 0; ch < channels; ch++)
                samples[j + ch] *= d;
        }
        _currentDryGain = targetDry;
    }

    private void ProcessSync(Span<float> samples, int channels)
    {
        int frames = samples.Length / channels;
        bool ready = _irLeft.Length > 0;
        bool wetActive = _wetEnabled;
        bool applyWet = wetActive && ready;

        float targetDry = _dryGain;
        float targetWet = applyWet ? _wetGain : 0f;
        float slewDry = frames > 0 ? (targetDry - _currentDryGain) / frames : 0f;
        float slewWet = frames > 0 ? (targetWet - _currentWetGain) / frames : 0f;
        float d = _currentDryGain;
        float w = _currentWetGain;

        if (channels == 2)
        {
            for (int i = 0; i < frames; i++)
            {
                int j = i * 2;
                float inL = samples[j];
                float inR = samples[j + 1];

                float wetL = 0f, wetR = 0f;
                if (ready)
                {
                    // The convolution runs on a mono downmix; stereo width comes only from a
                    // stereo IR.
                    _monoInputBuf[_monoInputPos++] = (inL + inR) * 0.5f;
                    // The block is convolved as soon as it fills, so the wet output is one block
                    // behind the input.
                    if (_monoInputPos >= _blockSize)
                    {
                        ProcessBlockOnWorker(_monoInputBuf, _outBlockL, _outBlockR);
                        _monoInputPos = 0;
                        _outBlockPos = 0;
                    }
                    // Until the first block is convolved, _outBlockPos equals _blockSize, so the
                    // wet output stays silent.
                    if (_outBlockPos < _blockSize)
                    {
                        wetL = _outBlockL[_outBlockPos];
                        wetR = _outBlockR[_outBlockPos];
                        _outBlockPos++;
                    }
                    TapPreDelay(wetL, wetR, out wetL, out wetR);
                }

                d += slewDry;
                w += slewWet;
                AdvanceIrSwap();
                // The swap fade multiplies only the wet path; dry is never muted during an IR
                // change.
                float effWet = w * _irSwapFade;
                samples[j] = inL * d + wetL * effWet;
                samples[j + 1] = inR * d + wetR * effWet;
            }
        }
        else
        {
            for (int frame = 0; frame < frames; frame++)
            {
                int fi = frame * channels;
                float sum = 0f;
                for (int ch = 0; ch < channels; ch++) sum += samples[fi + ch];
                float monoIn = sum / channels;

                float wetMono = 0f;
                if (ready)
                {
                    _monoInputBuf[_monoInputPos++] = monoIn;
                    if (_monoInputPos >= _blockSize)
                    {
                        ProcessBlockOnWorker(_monoInputBuf, _outBlockL, _outBlockR);
                        _monoInputPos = 0;
                        _outBlockPos = 0;
                    }
                    if (_outBlockPos < _blockSize)
                    {
                        wetMono = (_outBlockL[_outBlockPos] + _outBlockR[_outBlockPos]) * 0.5f;
                        _outBlockPos++;
                    }
                    TapPreDelay(wetMono, wetMono, out wetMono, out _);
                }

                d += slewDry;
                w += slewWet;
                AdvanceIrSwap();
                float effWet = w * _irSwapFade;
                for (int ch = 0; ch < channels; ch++)
                    samples[fi + ch] = samples[fi + ch] * d + wetMono * effWet;
            }
        }

        _currentDryGain = targetDry;
        _currentWetGain = targetWet;
    }

    private void ProcessAsync(Span<float> samples, int channels)
    {
        int frames = samples.Length / channels;
        bool ready = _irLeft.Length > 0;
        bool wetActive = _wetEnabled;
        bool applyWet = wetActive && ready;
        if (_asyncLogCount < 5) { _asyncLogCount++; }
        _swapCountInCall = 0;

        float targetDry = _dryGain;
        float targetWet = applyWet ? _wetGain : 0f;
        float slewDry = frames > 0 ? (targetDry - _currentDryGain) / frames : 0f;
        float slewWet = frames > 0 ? (targetWet - _currentWetGain) / frames : 0f;
        float d = _currentDryGain;
        float w = _currentWetGain;

        float[] inBuf = _inputBufs[_audioInIdx];
        float[] outB = _outputBufsL[_audioOutIdx];
        float[] outA = _outputBufsR[_audioOutIdx];

        if (channels == 2)
        {
            for (int i = 0; i < frames; i++)
            {
                int j = i * 2;
                float inL = samples[j];
                float inR = samples[j + 1];

                // Push into circular buffer, read delayed version
                _dryDelayBufL[_dryDelayPos] = inL;
                _dryDelayBufR[_dryDelayPos] = inR;
                // The dry ring holds _dryDelaySamples + 1 entries, so the read slot is the oldest
                // one; e.g. with block 1024, dry lags by 2048 samples.
                int readPos = _dryDelayPos - _dryDelaySamples;
                if (readPos < 0) readPos += _dryDelayBufLen;
                float dryL = _dryDelayBufL[readPos];
                float dryR = _dryDelayBufR[readPos];
                _dryDelayPos++;
                if (_dryDelayPos >= _dryDelayBufLen) _dryDelayPos = 0;

                float wetL = 0f, wetR = 0f;
                if (ready)
                {
                    inBuf[_inputFillPos++] = (inL + inR) * 0.5f;
                    // Until the worker has filled both output buffers since the last reset, reads
                    // would return stale or zero data, so wet stays silent.
                    if (_outputReadyCount >= 2)
                    {
                        wetL = outB[_outputReadPos];
                        wetR = outA[_outputReadPos];
                    }
                    _outputReadPos++;

                    if (_inputFillPos >= inBuf.Length)
                    {
                        SwapAsyncBuffers();
                        inBuf = _inputBufs[_audioInIdx];
                        outB = _outputBufsL[_audioOutIdx];
                        outA = _outputBufsR[_audioOutIdx];
                    }
                    TapPreDelay(wetL, wetR, out wetL, out wetR);
                }

                d += slewDry;
                w += slewWet;
                AdvanceIrSwap();
                float effWet = w * _irSwapFade;
                samples[j] = dryL * d + wetL * effWet;
                samples[j + 1] = dryR * d + wetR * effWet;
            }
        }
        else
        {
            for (int frame = 0; frame < frames; frame++)
            {
                int fi = frame * channels;
                float sum = 0f;
                for (int ch = 0; ch < channels; ch++) sum += samples[fi + ch];
                float monoIn = sum / channels;

                _dryDelayBufL[_dryDelayPos] = monoIn;
                int readPos = _dryDelayPos - _dryDelaySamples;
                if (readPos < 0) readPos += _dryDelayBufLen;
                float dryMono = _dryDelayBufL[readPos];
                _dryDelayPos++;
                if (_dryDelayPos >= _dryDelayBufLen) _dryDelayPos = 0;

                float wetMono = 0f;
                if (ready)
                {
                    inBuf[_inputFillPos++] = monoIn;
                    if (_outputReadyCount >= 2)
                    {
                        wetMono = (outB[_outputReadPos] + outA[_outputReadPos]) * 0.5f;
                    }
                    _outputReadPos++;

                    if (_inputFillPos >= inBuf.Length)
                    {
                        SwapAsyncBuffers();
                        inBuf = _inputBufs[_audioInIdx];
                        outB = _outputBufsL[_audioOutIdx];
                        outA = _outputBufsR[_audioOutIdx];
                    }
                    TapPreDelay(wetMono, wetMono, out wetMono, out _);
                }

                d += slewDry;
                w += slewWet;
                AdvanceIrSwap();
                float effWet = w * _irSwapFade;
                for (int ch = 0; ch < channels; ch++)
                    samples[fi + ch] = dryMono * d + wetMono * effWet;
            }
        }

        _currentDryGain = targetDry;
        _currentWetGain = targetWet;
    }

    private void SwapAsyncBuffers()
    {
        _swapCountInCall++;
        int oldInIdx = _audioInIdx;
        int oldOutIdx = _audioOutIdx;
        int nextInIdx = 1 - oldInIdx;
        int nextOutIdx = 1 - oldOutIdx;

        // Worker hasn't completed previous block: don't handoff this one; clear fill/read pos for
        // the next _blockSize samples, effectively discarding one block.
        // This assures audio callback won't block due to waiting worker.
        if (!_workerDone.IsSet)
        {
            _inputFillPos = 0;
            _outputReadPos = 0;
            return;
        }

        // A swap to another block size reallocated only the worker's buffers; the ping-pong and
        // dry-delay buffers follow here, while the worker is idle.
        if (_inputBufs[0].Length != _blockSize)
        {
            for (int b = 0; b < 2; b++)
            {
                _inputBufs[b] = new float[_blockSize];
                _outputBufsL[b] = new float[_blockSize];
                _outputBufsR[b] = new float[_blockSize];
            }
            _dryDelaySamples = 2 * _blockSize;
            _dryDelayBufLen = _dryDelaySamples + 1;
            _dryDelayBufL = new float[_dryDelayBufLen];
            _dryDelayBufR = new float[_dryDelayBufLen];
            _dryDelayPos = 0;
        }

        // Check whether ping-pong target's IR generation has changed since audio last wrote; a
        // change seen during FadeOut is kept for Hold, or Hold would never see one
        int prevOutGen = _outputBufGen[nextOutIdx];
        if (prevOutGen != _audioOutGen && _irSwapState != IrSwapState.FadeOut)
        {
            _audioOutGen = prevOutGen;
            // Worker completed a block with new IR while we're waiting in Hold, switch to FadeIn
            if (_irSwapState == IrSwapState.Hold)
            {
                _irSwapState = IrSwapState.FadeIn;
            }
        }
        _audioInIdx = nextInIdx;
        _audioOutIdx = nextOutIdx;
        _inputFillPos = 0;
        _outputReadPos = 0;

        // Reset must come before the signal so that a second swap sees the worker as busy until
        // this block completes.
        _workerDone.Reset();
        // The worker gets the buffers just filled and read, while the audio thread moves on to the
        // other pair.
        _workerInputIdx = oldInIdx;
        _workerOutputIdx = oldOutIdx;
        _workerSignal.Set();
    }

    private float[] _monoInputBuf = Array.Empty<float>();
    private float[] _outBlockL = Array.Empty<float>();
    private float[] _outBlockR = Array.Empty<float>();
    private double[] _fftBuf = Array.Empty<double>();
    private double[][] _inputFreqHistory = Array.Empty<double[]>();
    private double[] _accumL = Array.Empty<double>();
    private double[] _accumR = Array.Empty<double>();
    private float[] _overlapL = Array.Empty<float>();
    private float[] _overlapR = Array.Empty<float>();

    private void ProcessBlockOnWorker(float[] input, float[] outL, float[] outR)
    {
        int blockSize = _blockSize;
        int fftSize = _fftSize;
        int numPartitions = _numPartitions;
        bool irStereo = _irStereo;
        double[][] irFreqL = _irFreqL;
        double[][] irFreqR = _irFreqR;

        // Zero-pad the second half of the time-domain block
        Array.Clear(_fftBuf);
        // Only the real parts are filled and the upper half stays zero, so the linear convolution
        // of blockSize input with a blockSize partition fits in fftSize without wrap-around.
        for (int i = 0; i < blockSize; i++) _fftBuf[i * 2] = input[i];

        FFT(_fftBuf, false);
        // The spectrum is stored before accumulation because partition 0 reads this same slot in
        // the loop below.
        Array.Copy(_fftBuf, _inputFreqHistory[_historyPos], fftSize * 2);

        Array.Clear(_accumL);
        Array.Clear(_accumR);

        for (int p = 0; p < numPartitions; p++)
        {
            // History is a ring of numPartitions input spectra; partition p pairs with the input
            // from p blocks ago, so partition 0 always uses the block just transformed.
            int histIdx = (_historyPos - p + numPartitions) % numPartitions;
            ComplexMultiplyAccumulate(_inputFreqHistory[histIdx], irFreqL[p], _accumL);
            if (irStereo)
                ComplexMultiplyAccumulate(_inputFreqHistory[histIdx], irFreqR[p], _accumR);
        }

        // Mono IR shares one spectrum for both sides, so the right accumulator is a copy of the
        // left instead of a second multiply pass.
        if (!irStereo)
            Array.Copy(_accumL, _accumR, fftSize * 2);

        FFT(_accumL, true);
        FFT(_accumR, true);

        // Overlap-add: the first blockSize outputs plus the saved tail form this block, and the
        // second half of the 2*blockSize result becomes the tail added to the next block.
        for (int i = 0; i < blockSize; i++)
        {
            outL[i] = (float)_accumL[i * 2] + _overlapL[i];
            outR[i] = (float)_accumR[i * 2] + _overlapR[i];
            _overlapL[i] = (float)_accumL[(i + blockSize) * 2];
            _overlapR[i] = (float)_accumR[(i + blockSize) * 2];
        }

        _historyPos = (_historyPos + 1) % numPartitions;
    }

    public void Dispose()
    {
        _workerShutdown = true;
        _workerSignal.Set();
        // The join waits at most 500 ms; the handles are then disposed even if the worker has not
        // yet exited.
        _workerThread?.Join(500);
        _workerSignal.Dispose();
        _workerDone.Dispose();
    }

    /// <summary>
    /// Iterative radix-2 FFT / IFFT.
    /// Input double array layout: [re0, im0, re1, im1, ...], length = 2 * fftSize.
    /// fftSize must be power of 2.
    /// </summary>
    private static void FFT(double[] data, bool inverse)
    {
        int n = data.Length / 2;
        if (n <= 1) return;

        // Bit-reversal permutation
        int j = 0;
        for (int i = 0; i < n - 1; i++)
        {
            if (i < j)
            {
                double t = data[i * 2]; data[i * 2] = data[j * 2]; data[j * 2] = t;
                t = data[i * 2 + 1]; data[i * 2 + 1] = data[j * 2 + 1]; data[j * 2 + 1] = t;
            }
            // Increments j as a bit-reversed counter by carrying from the top bit downward.
            int m = n >> 1;
            while (m >= 1 && j >= m) { j -= m; m >>= 1; }
            j += m;
        }

        // A negative exponent gives the forward transform; the inverse uses a positive sign and
        // scales by 1/n below.
        double sign = inverse ? 1.0 : -1.0;

        for (int size = 1; size < n; size <<= 1)
        {
            double angle = sign * Math.PI / size;
            double wReal = Math.Cos(angle);
            double wImag = Math.Sin(angle);

            for (int i = 0; i < n; i += (size << 1))
            {
                double cr = 1.0, ci = 0.0;
                for (int k = 0; k < size; k++)
                {
                    int idx1 = (i + k) * 2;
                    int idx2 = (i + k + size) * 2;
                    double tr = data[idx2] * cr - data[idx2 + 1] * ci;
                    double ti = data[idx2] * ci + data[idx2 + 1] * cr;

                    data[idx2] = data[idx1] - tr;
                    data[idx2 + 1] = data[idx1 + 1] - ti;
                    data[idx1] += tr;
                    data[idx1 + 1] += ti;

                    double newCr = cr * wReal - ci * wImag;
                    ci = cr * wImag + ci * wReal;
                    cr = newCr;
                }
            }
        }

        if (inverse)
        {
            double scale = 1.0 / n;
            for (int i = 0; i < data.Length; i++) data[i] *= scale;
        }
    }

    private static void ComplexMultiplyAccumulate(double[] a, double[] b, double[] acc)
    {
        int n = a.Length;
        int i = 0;

        // AVX (256-bit doubles) processes 2 complex numbers (4 doubles); remainder scalar
        if (Avx.IsSupported)
        {
            ref double ptrA = ref MemoryMarshal.GetArrayDataReference(a);
            ref double ptrB = ref MemoryMarshal.GetArrayDataReference(b);
            ref double ptrAcc = ref MemoryMarshal.GetArrayDataReference(acc);

            for (; i + 4 <= n; i += 4)
            {
                var dataA = Vector256.LoadUnsafe(in ptrA, (nuint)i);
                var dataB = Vector256.LoadUnsafe(in ptrB, (nuint)i);
                var dataAcc = Vector256.LoadUnsafe(in ptrAcc, (nuint)i);

                // Duplicates the real and imaginary parts of each complex a, and swaps re/im in b,
                // so one AddSubtract gives re = ar*br - ai*bi and im = ar*bi + ai*br.
                var a_re = Avx.Shuffle(dataA, dataA, 0b0000);
                var a_im = Avx.Shuffle(dataA, dataA, 0b1111);
                var b_sw = Avx.Shuffle(dataB, dataB, 0b0101);

                var mul_re = Avx.Multiply(a_re, dataB);
                var mul_im = Avx.Multiply(a_im, b_sw);

                var res = Avx.AddSubtract(mul_re, mul_im);

                var newAcc = Avx.Add(dataAcc, res);
                newAcc.StoreUnsafe(ref ptrAcc, (nuint)i);
            }
        }

        // Scalar processing (complete loop for AVX tail or pure scalar mode)
        for (; i < n; i += 2)
        {
            acc[i] += a[i] * b[i] - a[i + 1] * b[i + 1];
            acc[i + 1] += a[i] * b[i + 1] + a[i + 1] * b[i];
        }
    }

    private static float[] Resample(float[] input, int fromRate, int toRate)
    {
        double ratio = (double)fromRate / toRate;
        // Output length scales by toRate/fromRate; e.g. 44100 samples at 44.1 kHz become 48000 at
        // 48 kHz.
        int newLength = (int)(input.Length / ratio);
        var result = new float[newLength];
        for (int i = 0; i < newLength; i++)
        {
            double srcPos = i * ratio;
            int srcIdx = (int)srcPos;
            float frac = (float)(srcPos - srcIdx);
            if (srcIdx + 1 < input.Length)
                result[i] = input[srcIdx] * (1f - frac) + input[srcIdx + 1] * frac;
            else if (srcIdx < input.Length)
                result[i] = input[srcIdx] * (1f - frac);
        }
        return result;
    }
}
