using LanteRa.Core;
using LanteRa.Core.Dsp;
using NAudio.Wave;

namespace LanteRa.Tests;

public class PlaybackTests
{
    private static float[] ReadFloats(IWaveProvider p, int floats)
    {
        var bytes = new byte[floats * 4];
        int n = p.Read(bytes, 0, bytes.Length);
        var f = new float[n / 4];
        Buffer.BlockCopy(bytes, 0, f, 0, n);
        return f;
    }

    private static float[] Ramp(int n) => Enumerable.Range(0, n).Select(i => i / 100f).ToArray();

    [Fact]
    public void RangeReadGivesThoseFramesThenEnds()
    {
        var s = new SampleBufferWaveStream(Ramp(40), 44100, 2, 5, 8);
        Assert.Equal(Ramp(40)[10..16], ReadFloats(s, 100));
        Assert.Empty(ReadFloats(s, 100));
        Assert.True(s.Ended);
    }

    [Fact]
    public void LoopWrapsToTheLoopStart()
    {
        var s = new SampleBufferWaveStream(Ramp(40), 44100, 2, 5, 8) { Loop = true, LoopStart = 6 };
        var got = ReadFloats(s, 14);
        Assert.Equal(Ramp(40)[10..16].Concat(Ramp(40)[12..16]).Concat(Ramp(40)[12..16]), got);
        Assert.False(s.Ended);
    }

    [Fact]
    public void SpeedVolumeMuteAndEffectShapeTheOutput()
    {
        var fast = new SampleBufferWaveStream(Ramp(40), 44100, 2) { Speed = 2f };
        Assert.Equal(20, ReadFloats(fast, 1000).Length);

        var quiet = new SampleBufferWaveStream(Ramp(40), 44100, 2) { Volume = 0.5f };
        Assert.Equal(Ramp(40).Select(v => v * 0.5f), ReadFloats(quiet, 40));

        var muted = new SampleBufferWaveStream(Ramp(40), 44100, 2) { Muted = true };
        Assert.All(ReadFloats(muted, 8), v => Assert.Equal(0f, v));
        Assert.Equal(0, muted.PositionInSamples);

        var effected = new SampleBufferWaveStream(Ramp(40), 44100, 2) { RealtimeEffect = new Negate() };
        Assert.Equal(Ramp(40)[..8].Select(v => -v), ReadFloats(effected, 8));
        effected.RealtimeEffect = new Negate { Bypass = true };
        Assert.Equal(Ramp(40)[8..16], ReadFloats(effected, 8));
    }

    [Fact]
    public void MonoComesOutAsTwoChannels()
    {
        var s = new SampleBufferWaveStream(new[] { 0.1f, 0.2f, 0.3f }, 44100, 1);
        Assert.Equal(2, s.WaveFormat.Channels);
        Assert.Equal(new[] { 0.1f, 0.1f, 0.2f, 0.2f, 0.3f, 0.3f }, ReadFloats(s, 100));
    }

    [Theory]
    [InlineData(16, new byte[] { 0x00, 0x40, 0xFF, 0x7F, 0x01, 0x80 })]
    [InlineData(24, new byte[] { 0x00, 0x00, 0x40, 0xFF, 0xFF, 0x7F, 0x01, 0x00, 0x80 })]
    [InlineData(32, new byte[] { 0x00, 0x00, 0x00, 0x40, 0xFF, 0xFF, 0xFF, 0x7F, 0x01, 0x00, 0x00, 0x80 })]
    public void PcmBytesOfKnownFloatsAreClamped(int bits, byte[] expected)
    {
        var loud = new ArraySource(new[] { 0.5f, 1.5f, -2f });
        var pcm = new SampleToPcmProvider(loud, new WaveFormat(44100, bits, 1));
        var bytes = new byte[expected.Length + 8];
        Assert.Equal(expected.Length, pcm.Read(bytes, 0, bytes.Length));
        Assert.Equal(expected, bytes[..expected.Length]);
    }

    [Fact]
    public void SincResamplerKeepsFrequencyAndLevel()
    {
        var src = new ArraySource(Signals.Sine(1000, 44100, 2, 44100), 44100, 2);
        var r = new SincResamplingSampleProvider(src, 48000);
        Assert.Equal((48000, 2), (r.WaveFormat.SampleRate, r.WaveFormat.Channels));
        var outBuf = new float[48000 * 2 + 1000];
        int total = 0, n;
        while ((n = r.Read(outBuf, total, Math.Min(3000, outBuf.Length - total))) > 0) total += n;
        Assert.InRange(total, 47990 * 2, 48010 * 2);
        var got = outBuf[..total];
        Assert.InRange(Signals.Level(got, 2, 0, 1000, 48000, 1000), 0.49, 0.51);
        Assert.True(Signals.Level(got, 2, 0, 1100, 48000, 1000) < 0.01);

        var down = new SincResamplingSampleProvider(new ArraySource(Signals.Sine(1000, 96000, 1, 9600), 96000, 1), 44100);
        var d = new float[5000];
        Assert.InRange(down.Read(d, 0, d.Length), 4400, 4420);
        Assert.InRange(Signals.Level(d[..4400], 1, 0, 1000, 44100, 200), 0.49, 0.51);
    }

    [Fact]
    public void PlayWithNoDeviceRaisesErrorAndStaysStopped()
    {
        using var engine = new AudioEngine();
        engine.SetAudioData(Signals.Sine(440, 44100, 2, 4410), 44100, 2, 16);
        string? error = null;
        engine.PlaybackError += (_, m) => error = m;
        engine.Play(0, -1);
        Assert.NotNull(error);
        Assert.False(engine.IsPlaying);
        Assert.Null(engine.PlaybackFormat);
    }

    private sealed class Negate : IRealtimeEffect
    {
        public bool Bypass { get; set; }
        public void Process(Span<float> samples, int channels) { foreach (ref var s in samples) s = -s; }
        public void Reset() { }
    }

    private sealed class ArraySource(float[] data, int rate = 44100, int channels = 1) : ISampleProvider
    {
        private int _pos;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(rate, channels);
        public int Read(float[] buffer, int offset, int count)
        {
            int n = Math.Min(count, data.Length - _pos);
            Array.Copy(data, _pos, buffer, offset, n);
            _pos += n;
            return n;
        }
    }
}
