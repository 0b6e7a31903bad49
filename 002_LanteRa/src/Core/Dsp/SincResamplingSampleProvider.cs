using NAudio.Wave;

namespace LanteRa.Core.Dsp;

/// <summary>
/// Windowed-sinc sample-rate converter for any channel count, up or down. Each output frame is
/// the sum of the input frames within <see cref="ZeroCrossings"/> zero crossings of the kernel
/// (Blackman-windowed sinc, read from a table with linear interpolation). The cutoff sits below
/// the lower of the two Nyquists so that the stopband (60 dB and more) starts there: going down,
/// nothing above the output's Nyquist folds back, and 20 kHz at 44.1 kHz stays within 0.1 dB.
/// </summary>
public sealed class SincResamplingSampleProvider : ISampleProvider
{
    private const int ZeroCrossings = 48;
    private const int TableResolution = 512;
    /// <summary>Where the kernel is 6 dB down; with <see cref="ZeroCrossings"/> its stopband begins at Nyquist.</summary>
    private const double CutoffFraction = 0.95;

    private readonly ISampleProvider _source;
    private readonly int _channels;
    /// <summary>Input frames advanced per output frame.</summary>
    private readonly double _step;
    private readonly double _cutoff;
    /// <summary>Kernel reach on each side, in input frames.</summary>
    private readonly double _halfWidth;
    private readonly float[] _kernel;

    /// <summary>Interleaved input frames; frame <see cref="_bufferStart"/> is at index 0.</summary>
    private float[] _buffer = [];
    private int _bufferFrames;
    private long _bufferStart;
    private long _sourceFrames;
    private bool _sourceEnded;
    /// <summary>Input position of the next output frame.</summary>
    private double _position;
    private float[] _readBuffer = [];

    public SincResamplingSampleProvider(ISampleProvider source, int outputRate)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        _step = (double)source.WaveFormat.SampleRate / outputRate;
        _cutoff = Math.Min(1.0, 1.0 / _step) * CutoffFraction;
        _halfWidth = ZeroCrossings / _cutoff;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(outputRate, _channels);

        // kernel[i] = h(i / TableResolution) for distances 0 .. _halfWidth input frames.
        _kernel = new float[(int)Math.Ceiling(_halfWidth * TableResolution) + 2];
        for (int i = 0; i < _kernel.Length; i++)
        {
            double x = (double)i / TableResolution;
            if (x >= _halfWidth) break;
            double arg = Math.PI * _cutoff * x;
            double sinc = x == 0 ? 1.0 : Math.Sin(arg) / arg;
            double w = 0.42 + 0.5 * Math.Cos(Math.PI * x / _halfWidth) + 0.08 * Math.Cos(2 * Math.PI * x / _halfWidth);
            _kernel[i] = (float)(_cutoff * sinc * w);
        }
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        int framesWanted = count / _channels;
        int framesOut = 0;
        // Only the input this request reaches, so the source stays within the kernel of the output.
        if (framesWanted > 0) Fill((long)Math.Floor(_position + (framesWanted - 1) * _step + _halfWidth));
        while (framesOut < framesWanted)
        {
            long first = (long)Math.Floor(_position - _halfWidth) + 1;
            long last = (long)Math.Floor(_position + _halfWidth);
            if (_sourceEnded && _position >= _sourceFrames) break;

            int outBase = offset + framesOut * _channels;
            for (int c = 0; c < _channels; c++) buffer[outBase + c] = 0f;
            for (long k = Math.Max(first, _bufferStart); k <= last && k < _bufferStart + _bufferFrames; k++)
            {
                double t = Math.Abs(_position - k) * TableResolution;
                int i = (int)t;
                float frac = (float)(t - i);
                float h = _kernel[i] + (_kernel[i + 1] - _kernel[i]) * frac;
                int inBase = (int)(k - _bufferStart) * _channels;
                for (int c = 0; c < _channels; c++)
                    buffer[outBase + c] += _buffer[inBase + c] * h;
            }
            _position += _step;
            framesOut++;
        }
        Discard((long)Math.Floor(_position - _halfWidth));
        return framesOut * _channels;
    }

    /// <summary>Reads from the source until frame <paramref name="lastFrame"/> is held or it ends.</summary>
    private void Fill(long lastFrame)
    {
        while (!_sourceEnded && _bufferStart + _bufferFrames <= lastFrame)
        {
            int want = (int)(lastFrame + 1 - _bufferStart - _bufferFrames) * _channels;
            if (_readBuffer.Length < want) _readBuffer = new float[want];
            int read = _source.Read(_readBuffer, 0, want);
            if (read <= 0)
            {
                _sourceEnded = true;
                break;
            }
            int frames = read / _channels;
            int needed = (_bufferFrames + frames) * _channels;
            if (_buffer.Length < needed) Array.Resize(ref _buffer, needed * 2);
            Array.Copy(_readBuffer, 0, _buffer, _bufferFrames * _channels, frames * _channels);
            _bufferFrames += frames;
            _sourceFrames += frames;
        }
    }

    /// <summary>Drops the frames before <paramref name="firstKept"/>, which no later output reaches.</summary>
    private void Discard(long firstKept)
    {
        int drop = (int)Math.Clamp(firstKept - _bufferStart, 0, _bufferFrames);
        if (drop == 0) return;
        Array.Copy(_buffer, drop * _channels, _buffer, 0, (_bufferFrames - drop) * _channels);
        _bufferFrames -= drop;
        _bufferStart += drop;
    }
}
