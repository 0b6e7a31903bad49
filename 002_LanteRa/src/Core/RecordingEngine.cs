/*
 * Opens an input device picked by an "asio:" or "wasapi:" prefixed id, turns each driver buffer
 * into interleaved floats, and raises a per-buffer event. The driver callbacks update two peak
 * values on every buffer, and append to a shared list only while the recording flag is set.
 * StartMonitoring must run before StartRecording, which does nothing otherwise; StopMonitoring
 * ends both modes and releases the device. The sample list is read by other threads, so every
 * access locks on the list object itself.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.Asio;

namespace LanteRa.Core;

/// <summary>
/// Captures audio from a WASAPI or ASIO input device. Supports two modes:
///   Monitor — audio feeds level metering only (no recording).
///   Record  — audio accumulates into a sample buffer for later export.
/// </summary>
public class RecordingEngine : IDisposable
{
    private AsioOut? _asioOut;
    private WasapiCapture? _wasapiCapture;
    /// <summary>
    /// Reused across ASIO callbacks and only ever grown, so steady-state callbacks do not allocate.
    /// </summary>
    private float[]? _asioInterleavedBuffer;
    /// <summary>
    /// Interleaved float samples; each Start call replaces the list rather than clearing it, so
    /// arrays handed out earlier stay as they were.
    /// </summary>
    private List<float> _buffer = new();
    private int _channels;
    private int _sampleRate;
    private int _bitsPerSample;
    /// <summary>
    /// Looked up once per process; stays null if AsioOut has no private "driver" field, in which
    /// case the rate lookup returns null.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? s_asioOutDriverField =
        typeof(AsioOut).GetField("driver", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

    private bool _isMonitoring;
    private bool _isRecording;

    public bool IsMonitoring => _isMonitoring;
    public bool IsRecording => _isRecording;
    public int Channels => _channels;
    public int SampleRate => _sampleRate;
    public int BitsPerSample => _bitsPerSample;

    /// <summary>Called synchronously from the capture thread when samples are available.</summary>
    public event Action<int>? DataAvailable;

    /// <summary>
    /// Highest absolute sample seen per side since the last read; mono input writes the same value
    /// to both.
    /// </summary>
    private float _peakL;
    private float _peakR;

    /// <summary>Gets peak levels per channel since the last read. Resets on read.</summary>
    public (float peakL, float peakR) GetAndResetPeaks()
    {
        // Reading and zeroing are two separate steps, so a peak written by the capture thread in
        // between can be lost.
        var result = (_peakL, _peakR);
        _peakL = 0; _peakR = 0;
        return result;
    }

    /// <summary>Thread-safe snapshot of all samples captured so far.</summary>
    public float[] GetBufferSnapshot()
    {
        lock (_buffer)
            return _buffer.ToArray();
    }

    /// <summary>Copies all samples into a reusable buffer. Returns count. No allocation.</summary>
    public int CopyBufferTo(ref float[] target)
    {
        lock (_buffer)
        {
            int count = _buffer.Count;
            // When too small, the target is replaced with 25% headroom, e.g. 1000 samples gives a
            // 1250-float array, so slightly larger later calls reuse it; only the first count
            // entries are valid.
            if (target.Length < count) target = new float[count + count / 4];
            _buffer.CopyTo(target);
            return count;
        }
    }

    /// <summary>Thread-safe sample count.</summary>
    public int GetBufferSampleCount()
    {
        lock (_buffer)
            return _buffer.Count;
    }

    public void StartMonitoring(string deviceId)
    {
        // A second call while monitoring is ignored, so it cannot switch devices; call
        // StopMonitoring first.
        if (_isMonitoring) return;
        // A device left by a start that failed part way is released first.
        StopMonitoring();
        // The flag is set only after the device starts, so if the start throws, the engine still
        // reports not monitoring.
        _buffer = new List<float>();

        if (deviceId.StartsWith("asio:"))
        {
            var driverName = deviceId["asio:".Length..];
            StartAsioCapture(driverName);
        }
        else if (deviceId.StartsWith("wasapi:"))
        {
            var wasapiId = deviceId["wasapi:".Length..];
            StartWasapiCapture(wasapiId);
        }
        else
        {
            throw new InvalidOperationException($"Unknown input device: {deviceId}");
        }

        _isMonitoring = true;
    }

    public void StopMonitoring()
    {
        // Recording is cleared too, because without a device no more samples can arrive.
        _isRecording = false;
        _isMonitoring = false;

        if (_asioOut != null)
        {
            // Each release step is wrapped on its own so one failing driver call still lets the
            // other steps and the null assignment run.
            try { _asioOut.Stop(); } catch { }
            try { _asioOut.Dispose(); } catch { }
            _asioOut = null;
        }
        if (_wasapiCapture != null)
        {
            try { _wasapiCapture.StopRecording(); } catch { }
            try { _wasapiCapture.Dispose(); } catch { }
            _wasapiCapture = null;
        }

        _peakL = 0;
        _peakR = 0;
    }

    // ── Recording control ─────────────────────────────────────────────────────

    public void StartRecording()
    {
        // Recording needs a running device; a repeated call keeps the current take instead of
        // discarding it.
        if (!_isMonitoring || _isRecording) return;
        // Samples that arrived before this point are not stored; the take starts empty.
        _buffer = new List<float>();
        _isRecording = true;
    }

    public float[] StopRecording()
    {
        // Returns an empty array when no take is running; the list is kept, so GetBufferSnapshot
        // still returns the last take.
        if (!_isRecording) return Array.Empty<float>();

        _isRecording = false;

        lock (_buffer)
            return _buffer.ToArray();
    }

    // ── ASIO capture ──────────────────────────────────────────────────────────

    private void StartAsioCapture(string driverName)
    {
        _asioOut = new AsioOut(driverName);
        var inputChannels = _asioOut.DriverInputChannelCount;
        // At most two inputs are captured; a driver with one input gives mono, and one with eight
        // still gives stereo.
        _channels = Math.Min(inputChannels, 2);
        // Falls back to 44100 Hz when the driver rate cannot be read.
        _sampleRate = GetAsioDriverSampleRate(_asioOut) ?? 44100;
        // ASIO samples are delivered as floats, so 32 bits is reported whatever the hardware
        // depth.
        _bitsPerSample = 32;

        // Playback is fed silence because InitRecordAndPlayback needs an output source; only the
        // input side is used.
        var silenceProvider = new SilenceProvider(
            WaveFormat.CreateIeeeFloatWaveFormat(_sampleRate, _channels));
        _asioOut.InitRecordAndPlayback(silenceProvider, _channels, _sampleRate);

        _asioOut.AudioAvailable += OnAsioAudioAvailable;
        _asioOut.Play();
    }

    /// <summary>
    /// Gets the actual sample rate from the internal AsioDriverExt.
    /// NAudio's public SampleRate property always returns DefaultSampleRate.
    /// </summary>
    internal static int? GetAsioDriverSampleRate(AsioOut asioOut)
    {
        try
        {
            // Any failure in the reflection read, including a missing field, ends up as null.
            if (s_asioOutDriverField?.GetValue(asioOut) is AsioDriverExt ext)
                return (int)ext.Capabilities.SampleRate;
        }
        catch { }
        return null;
    }

    private void OnAsioAudioAvailable(object? sender, AsioAudioAvailableEventArgs e)
    {
        // Example: 256 samples per buffer with 2 channels needs 512 floats.
        var neededCount = e.SamplesPerBuffer * _channels;
        if (_asioInterleavedBuffer == null || _asioInterleavedBuffer.Length < neededCount)
            _asioInterleavedBuffer = new float[neededCount];

        // The returned count, not the buffer length, bounds every later use, because the buffer
        // may be larger from an earlier callback.
        var count = e.GetAsInterleavedSamples(_asioInterleavedBuffer);
        UpdatePeaks(_asioInterleavedBuffer, count);
        if (_isRecording)
        {
            lock (_buffer)
            {
                _buffer.AddRange(_asioInterleavedBuffer.AsSpan(0, count));
            }
        }

        // The event gets the number of interleaved floats, not frames, and runs on the driver
        // thread, so handlers must return quickly.
        DataAvailable?.Invoke(count);
    }

    // ── WASAPI capture ────────────────────────────────────────────────────────

    private void StartWasapiCapture(string deviceId)
    {
        using var enumerator = new MMDeviceEnumerator();
        var device = enumerator.GetDevice(deviceId);
        _wasapiCapture = new WasapiCapture(device);

        _sampleRate = _wasapiCapture.WaveFormat.SampleRate;
        _channels = _wasapiCapture.WaveFormat.Channels;
        _bitsPerSample = GetDeviceNativeBitsPerSample(device);

        _wasapiCapture.DataAvailable += OnWasapiDataAvailable;
        _wasapiCapture.StartRecording();
    }

    private void OnWasapiDataAvailable(object? sender, WaveInEventArgs e)
    {
        // A callback that arrives after StopMonitoring has nulled the capture object is ignored.
        if (_wasapiCapture == null || e.BytesRecorded == 0) return;

        var format = _wasapiCapture.WaveFormat;
        // sampleCount counts interleaved values; for stereo it is twice the frame count.
        var bytesPerSample = format.BitsPerSample / 8;
        var sampleCount = e.BytesRecorded / bytesPerSample;
        // A new array per callback is needed because it is stored straight into the take with
        // AddRange.
        var floatSamples = new float[sampleCount];

        // Float data is assumed to be 4 bytes per value; an encoding other than float or PCM, or
        // an unlisted PCM depth, leaves the array as zeros.
        if (format.Encoding == WaveFormatEncoding.IeeeFloat)
        {
            for (var i = 0; i < sampleCount; i++)
                floatSamples[i] = BitConverter.ToSingle(e.Buffer, i * 4);
        }
        else if (format.Encoding == WaveFormatEncoding.Pcm)
        {
            switch (format.BitsPerSample)
            {
                case 16:
                    for (var i = 0; i < sampleCount; i++)
                    {
                        var val = BitConverter.ToInt16(e.Buffer, i * 2);
                        // Dividing by 32767 maps 32767 to 1.0 and -32768 to about -1.00003.
                        floatSamples[i] = val / 32767f;
                    }
                    break;
                case 24:
                    for (var i = 0; i < sampleCount; i++)
                    {
                        var byteOffset = i * 3;
                        var val = e.Buffer[byteOffset]
                                | (e.Buffer[byteOffset + 1] << 8)
                                | (e.Buffer[byteOffset + 2] << 16);
                        // Copies bit 23 into the top byte to sign-extend, e.g. bytes FF FF FF give
                        // 0xFFFFFF, which becomes -1 and then -1/8388608.
                        if ((val & 0x800000) != 0) val |= unchecked((int)0xFF000000);
                        floatSamples[i] = val / 8388608f;
                    }
                    break;
                case 32:
                    for (var i = 0; i < sampleCount; i++)
                    {
                        var val = BitConverter.ToInt32(e.Buffer, i * 4);
                        // Dividing by 2^31 keeps the result in [-1, 1).
                        floatSamples[i] = val / 2147483648f;
                    }
                    break;
            }
        }

        UpdatePeaks(floatSamples, sampleCount);
        if (_isRecording)
        {
            lock (_buffer)
                _buffer.AddRange(floatSamples);
        }

        DataAvailable?.Invoke(sampleCount);
    }

    private void UpdatePeaks(float[] samples, int count)
    {
        for (var i = 0; i < count; i++)
        {
            var abs = MathF.Abs(samples[i]);
            // Even indices are taken as left and odd as right; this relies on each buffer starting
            // on channel 0 of a frame.
            if (_channels >= 2)
            {
                if (i % 2 == 0) { if (abs > _peakL) _peakL = abs; }
                else { if (abs > _peakR) _peakR = abs; }
            }
            else
            {
                // Mono feeds both meters so the display shows two equal bars.
                if (abs > _peakL) _peakL = abs;
                if (abs > _peakR) _peakR = abs;
            }
        }
    }

    /// <summary>
    /// Gets the native bit depth from the audio endpoint's device format property.
    /// Falls back to 32 if not available.
    /// </summary>
    private static int GetDeviceNativeBitsPerSample(MMDevice device)
    {
        try
        {
            // This depth is only reported through BitsPerSample; sample conversion uses the
            // capture WaveFormat.
            var prop = device.Properties[PropertyKeys.PKEY_AudioEngine_DeviceFormat];
            var raw = prop.Value as byte[];
            if (raw is { Length: >= 16 })
            {
                // WAVEFORMATEX: wBitsPerSample at offset 14
                return BitConverter.ToInt16(raw, 14);
            }
        }
        catch { }
        return 32; // default for WASAPI shared mode
    }

    public void Dispose()
    {
        // StopMonitoring nulls both devices, so the calls below act only on a device left by a
        // start that threw before monitoring was set.
        if (_isMonitoring)
            StopMonitoring();
        _asioOut?.Dispose();
        _wasapiCapture?.Dispose();
    }
}
