using LanteRa.Core.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace LanteRa.Core;

/// <summary>
/// Lets the upstream source be replaced while output keeps reading one fixed float format.
/// </summary>
internal sealed class ResampleRouter : IWaveProvider
{
    private IWaveProvider? _current;
    private readonly WaveFormat _outputFormat;
    public WaveFormat WaveFormat => _outputFormat;
    private readonly object _lock = new();

    public ResampleRouter(int outputSampleRate, int channels)
    {
        _outputFormat = WaveFormat.CreateIeeeFloatWaveFormat(outputSampleRate, channels);
    }

    public void SetSource(WaveStream source)
    {
        IWaveProvider converted;
        if (source.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat &&
            source.WaveFormat.SampleRate == _outputFormat.SampleRate &&
            source.WaveFormat.Channels == _outputFormat.Channels)
        {
            converted = source;
        }
        else
        {
            // Built outside the lock so a Read is not held up by resampler setup; e.g. a 44100 Hz
            // source becomes 48000 Hz output. Other channel counts are mapped in order, wrapping
            // round, so mono plays on both sides of a stereo output.
            ISampleProvider samples = source.ToSampleProvider();
            if (source.WaveFormat.SampleRate != _outputFormat.SampleRate)
                samples = new SincResamplingSampleProvider(samples, _outputFormat.SampleRate);
            if (source.WaveFormat.Channels != _outputFormat.Channels)
                samples = new MultiplexingSampleProvider([samples], _outputFormat.Channels);
            converted = samples.ToWaveProvider();
        }

        lock (_lock)
        {
            _current = converted;
        }
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        IWaveProvider? provider;
        lock (_lock)
        {
            // Only the reference is taken under the lock; the read runs outside it, so SetSource
            // never waits on a Read.
            provider = _current;
        }
        if (provider == null)
        {
            // Without a source, returns the full count of silence so the caller never sees end of
            // stream.
            Array.Clear(buffer, offset, count);
            return count;
        }
        return provider.Read(buffer, offset, count);
    }
}
