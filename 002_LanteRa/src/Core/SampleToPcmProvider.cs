/*
 * Pulls float samples from an ISampleProvider and packs each one, low byte first, into 16-, 24- or
 * 32-bit integer PCM sized by the target format, so the byte count returned reflects only what the
 * source actually supplied.
 */
using NAudio.Wave;

namespace LanteRa.Core;

/// <summary>Final step — converts IEEE float samples to a target PCM format.</summary>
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
        // Requested bytes become a sample count rounded down, e.g. 4096 bytes at 24-bit gives 1365
        // samples and at most 4095 bytes back.
        int floatSamples = count / _bytesPerSample;
        // The scratch buffer only grows, so steady callback sizes reuse one array.
        if (_sourceBuffer == null || _sourceBuffer.Length < floatSamples)
            _sourceBuffer = new float[floatSamples];

        int read = _source.Read(_sourceBuffer, 0, floatSamples);
        // Zero from the source ends the stream for the caller too.
        if (read == 0) return 0;

        int outPos = offset;
        for (int i = 0; i < read; i++)
        {
            float sample = _sourceBuffer[i];
            switch (_bytesPerSample)
            {
                case 2:
                {
                    short s16 = PcmQuantizer.ToInt16(sample);
                    // Little-endian order, as PCM wave data expects; the shifts leave sign bits in
                    // the top byte.
                    buffer[outPos++] = (byte)s16;
                    buffer[outPos++] = (byte)(s16 >> 8);
                    break;
                }
                case 3:
                {
                    int s24 = PcmQuantizer.ToInt24(sample);
                    buffer[outPos++] = (byte)s24;
                    buffer[outPos++] = (byte)(s24 >> 8);
                    buffer[outPos++] = (byte)(s24 >> 16);
                    break;
                }
                case 4:
                {
                    int s32 = PcmQuantizer.ToInt32(sample);
                    buffer[outPos++] = (byte)s32;
                    buffer[outPos++] = (byte)(s32 >> 8);
                    buffer[outPos++] = (byte)(s32 >> 16);
                    buffer[outPos++] = (byte)(s32 >> 24);
                    break;
                }
            }
        }
        return outPos - offset;
    }
}
