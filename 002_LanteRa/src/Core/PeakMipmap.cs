namespace LanteRa.Core;

/// <summary>
/// Per-channel min/max peaks at block sizes of 16, 64, 256, ... frames, so a waveform view can
/// draw any range of frames at any frames-per-pixel without scanning every sample.
/// <see cref="GetPeak"/> gives the true min/max of a span: it takes the largest aligned blocks
/// that fit inside it and reads the samples themselves only at the unaligned edges.
/// </summary>
public class PeakMipmap
{
    private const int BaseBlock = 16;
    private const int Factor = 4;

    /// <summary>One built state, swapped whole so a reader never sees half a rebuild.</summary>
    private sealed record State(float[] Samples, int Channels, long FrameCount, Level[] Levels);

    /// <summary>Mins and maxes laid out as [block * channels + channel].</summary>
    private sealed record Level(long BlockSize, float[] Min, float[] Max);

    private State _state = new([], 1, 0, []);

    public int Channels => _state.Channels;
    public long FrameCount => _state.FrameCount;

    public void Build(float[] samples, int channels)
    {
        channels = Math.Max(1, channels);
        long frames = samples.Length / channels;
        var levels = new List<Level>();

        long blockSize = BaseBlock;
        long blocks = frames / blockSize;
        if (blocks > 0)
        {
            // Level 0 from the samples.
            var min = new float[blocks * channels];
            var max = new float[blocks * channels];
            for (long b = 0; b < blocks; b++)
            {
                for (int ch = 0; ch < channels; ch++)
                {
                    float lo = float.MaxValue, hi = float.MinValue;
                    long i = b * blockSize * channels + ch;
                    for (int f = 0; f < blockSize; f++, i += channels)
                    {
                        float v = samples[i];
                        if (v < lo) lo = v;
                        if (v > hi) hi = v;
                    }
                    min[b * channels + ch] = lo;
                    max[b * channels + ch] = hi;
                }
            }
            levels.Add(new Level(blockSize, min, max));

            // Each further level joins Factor blocks of the one below.
            while (blocks >= Factor)
            {
                var below = levels[^1];
                blocks /= Factor;
                blockSize *= Factor;
                min = new float[blocks * channels];
                max = new float[blocks * channels];
                for (long b = 0; b < blocks; b++)
                {
                    for (int ch = 0; ch < channels; ch++)
                    {
                        float lo = float.MaxValue, hi = float.MinValue;
                        for (int k = 0; k < Factor; k++)
                        {
                            long j = (b * Factor + k) * channels + ch;
                            lo = Math.Min(lo, below.Min[j]);
                            hi = Math.Max(hi, below.Max[j]);
                        }
                        min[b * channels + ch] = lo;
                        max[b * channels + ch] = hi;
                    }
                }
                levels.Add(new Level(blockSize, min, max));
            }
        }

        _state = new State(samples, channels, frames, levels.ToArray());
    }

    /// <summary>
    /// Min and max of <paramref name="channel"/> over frames [start, end), clamped to the data.
    /// An empty span gives (0, 0).
    /// </summary>
    public (float Min, float Max) GetPeak(int channel, long startFrame, long endFrame)
    {
        var s = _state;
        long pos = Math.Max(0, startFrame);
        long end = Math.Min(s.FrameCount, endFrame);
        if (pos >= end || channel < 0 || channel >= s.Channels) return (0f, 0f);

        float lo = float.MaxValue, hi = float.MinValue;
        while (pos < end)
        {
            // The largest block that starts here and ends inside the span.
            Level? level = null;
            for (int l = s.Levels.Length - 1; l >= 0; l--)
            {
                var candidate = s.Levels[l];
                if (pos % candidate.BlockSize == 0 && pos + candidate.BlockSize <= end)
                {
                    level = candidate;
                    break;
                }
            }

            if (level is null)
            {
                float v = s.Samples[pos * s.Channels + channel];
                if (v < lo) lo = v;
                if (v > hi) hi = v;
                pos++;
            }
            else
            {
                long j = pos / level.BlockSize * s.Channels + channel;
                lo = Math.Min(lo, level.Min[j]);
                hi = Math.Max(hi, level.Max[j]);
                pos += level.BlockSize;
            }
        }
        return (lo, hi);
    }
}
