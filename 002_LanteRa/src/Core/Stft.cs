/*
 * Computes spectrogram columns: each call takes fftSize frames from a start frame, averages them
 * to mono, applies a window, runs NAudio's in-place FFT, and writes the dB magnitude of the lower
 * half of the bins. Callers make the window once with CreateHannWindow and reuse the complex
 * buffer and output array across frames.
 */
using NAudio.Dsp;

namespace LanteRa.Core;

/// <summary>
/// Short-Time Fourier Transform for spectrogram computation.
/// Uses NAudio.Dsp.FastFourierTransform.
/// </summary>
public static class Stft
{
    public static float[] CreateHannWindow(int size)
    {
        var w = new float[size];
        for (var i = 0; i < size; i++)
            w[i] = (float)(0.5 * (1 - Math.Cos(2 * Math.PI * i / (size - 1))));
        return w;
    }

    public static void ComputeFrame(
        float[] samples, int channels,
        long startSample, int fftSize,
        float[] window, Complex[] fftBuffer,
        float[] output)
    {
        var framesTotal = samples.Length / (long)channels;

        for (var i = 0; i < fftSize; i++)
        {
            var sampleIdx = startSample + i;
            float s = 0;

            // Frames before the start or past the end are read as zero, so frames at the edges are
            // zero-padded.
            if (sampleIdx >= 0 && sampleIdx < framesTotal)
            {
                var baseIdx = sampleIdx * channels;
                if (channels == 1)
                {
                    s = samples[baseIdx];
                }
                else
                {
                    float sum = 0;
                    for (var ch = 0; ch < channels; ch++) sum += samples[baseIdx + ch];
                    s = sum / channels;
                }
            }

            fftBuffer[i].X = s * window[i];
            fftBuffer[i].Y = 0;
        }

        // The FFT takes log2 of the size, so fftSize must be a power of two; fftBuffer and window
        // need fftSize entries and output at least fftSize / 2.
        var m = (int)Math.Log2(fftSize);
        FastFourierTransform.FFT(true, m, fftBuffer);

        var half = fftSize / 2;
        for (var i = 0; i < half; i++)
        {
            var re = fftBuffer[i].X;
            var im = fftBuffer[i].Y;
            var magnitude = MathF.Sqrt(re * re + im * im) * 4;
            // The 1e-10 floor keeps an empty bin finite, at -200 dB, instead of negative infinity.
            output[i] = 20 * MathF.Log10(magnitude + 1e-10f);
        }
    }
}
