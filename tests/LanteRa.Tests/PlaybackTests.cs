/*
 * Checks the playback pipeline: range and loop reads, speed, volume, mute and realtime effects on
 * SampleBufferWaveStream, float-to-PCM clamping, and sinc resampling accuracy and read-ahead. It
 * also covers the native-mode silence margin, the eight-channel exclusive feed, format routing,
 * and how Play reports errors. Streams are read as raw IEEE float bytes through ReadFloats, and
 * small in-memory sources stand in for decoded audio.
 */
using LanteRa.Core;
using LanteRa.Core.Dsp;
using LanteRa.Settings;
using NAudio.Wave;

namespace LanteRa.Tests;

public class PlaybackTests
{
    private static float[] ReadFloats(IWaveProvider p, int floats)
    {
        var bytes = new byte[floats * 4];
        // Read may return fewer bytes than asked once the source runs out, so the array is sized
        // from n, not from the request.
        int n = p.Read(bytes, 0, bytes.Length);
        var f = new float[n / 4];
        Buffer.BlockCopy(bytes, 0, f, 0, n);
        return f;
    }

    private static float[] Ramp(int n) => Enumerable.Range(0, n).Select(i => i / 100f).ToArray();

    [Fact]
    public void RangeReadGivesThoseFramesThenEnds()
    {
        // The trailing arguments pick frames 5 up to 8, so with 2 channels the reader should
        // return floats 10 through 15 and then nothing.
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
        // Fourteen floats are the three-frame range once, then two wraps from frame 6 (float 12)
        // to frame 8.
        Assert.Equal(Ramp(40)[10..16].Concat(Ramp(40)[12..16]).Concat(Ramp(40)[12..16]), got);
        Assert.False(s.Ended);
    }

    [Fact]
    public void SpeedVolumeMuteAndEffectShapeTheOutput()
    {
        var fast = new SampleBufferWaveStream(Ramp(40), 44100, 2) { Speed = 2f };
        // At double speed, 40 input floats come out as 20.
        Assert.Equal(20, ReadFloats(fast, 1000).Length);

        var quiet = new SampleBufferWaveStream(Ramp(40), 44100, 2) { Volume = 0.5f };
        Assert.Equal(Ramp(40).Select(v => v * 0.5f), ReadFloats(quiet, 40));

        var muted = new SampleBufferWaveStream(Ramp(40), 44100, 2) { Muted = true };
        Assert.All(ReadFloats(muted, 8), v => Assert.Equal(0f, v));
        // A muted read yields zeros without moving the position.
        Assert.Equal(0, muted.PositionInSamples);

        var effected = new SampleBufferWaveStream(Ramp(40), 44100, 2) { RealtimeEffect = new Negate() };
        Assert.Equal(Ramp(40)[..8].Select(v => -v), ReadFloats(effected, 8));
        effected.RealtimeEffect = new Negate { Bypass = true };
        // Bypassing the effect passes the next 8 floats through unchanged, which shows the stream
        // kept its place across the switch.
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
        // 1.5 and -2 are outside the range from -1 to 1, so they must come out clamped to full
        // scale.
        var loud = new ArraySource(new[] { 0.5f, 1.5f, -2f });
        var pcm = new SampleToPcmProvider(loud, new WaveFormat(44100, bits, 1));
        // The eight extra bytes check that Read stops at the three available samples.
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
        // One second at 44.1 kHz should become about 48000 frames, within 10 frames either way.
        Assert.InRange(total, 47990 * 2, 48010 * 2);
        var got = outBuf[..total];
        Assert.InRange(Signals.Level(got, 2, 0, 1000, 48000, 1000), 0.49, 0.51);
        // A level under 0.01 at 1.1 kHz shows that the resampler adds no nearby spurious tone.
        Assert.True(Signals.Level(got, 2, 0, 1100, 48000, 1000) < 0.01);

        var down = new SincResamplingSampleProvider(new ArraySource(Signals.Sine(1000, 96000, 1, 9600), 96000, 1), 44100);
        var d = new float[5000];
        // 9600 frames at 96 kHz is 0.1 s, which is 4410 frames at 44.1 kHz, give or take 10.
        Assert.InRange(down.Read(d, 0, d.Length), 4400, 4420);
        Assert.InRange(Signals.Level(d[..4400], 1, 0, 1000, 44100, 200), 0.49, 0.51);
    }

    [Theory]
    [InlineData(48000, 64)]
    [InlineData(48000, 9600)]
    [InlineData(44100, 8820)]
    public void NativeMarginIsSilenceThenTheAudio(int rate, int readFrames)
    {
        using var engine = new AudioEngine { PlaybackMode = PlaybackMode.Native, NativeDacMarginMs = 200 };
        var audio = Signals.Sine(1000, rate, 2, rate / 2);
        var source = engine.BuildSource(new SampleBufferWaveStream(audio, rate, 2));
        var got = new List<float>();
        float[] chunk;
        while ((chunk = ReadFloats(source, readFrames * 2)).Length > 0) got.AddRange(chunk);
        // 200 ms of stereo is rate / 5 frames times 2 floats: 19200 floats at 48 kHz. The 64-frame
        // reads cross the margin's end mid-chunk.
        int margin = rate / 5 * 2;
        Assert.Equal(new float[margin], got.Take(margin));
        Assert.Equal(audio, got.Skip(margin));
    }

    [Fact]
    public void ResamplerReadsOnlyTheKernelsReachAhead()
    {
        var stream = new SampleBufferWaveStream(Signals.Sine(1000, 44100, 2, 44100), 44100, 2);
        var r = new SincResamplingSampleProvider(stream.ToSampleProvider(), 48000);
        var buf = new float[480 * 2];
        for (int outFrames = 480; outFrames <= 48000; outFrames += 480)
        {
            r.Read(buf, 0, buf.Length);
            // After each 480 output frames, about 441 input frames are needed; the stream may lead
            // that by at most 64.
            Assert.InRange(stream.PositionInSamples - outFrames * 44100.0 / 48000, 0, 64);
        }
    }

    [Fact]
    public void ResamplerBandEdgeHoldsUpAndDown()
    {
        static float[] Convert(float[] input, int from, int to)
        {
            var r = new SincResamplingSampleProvider(new ArraySource(input, from), to);
            var o = new float[input.Length * to / from];
            return o[..r.Read(o, 0, o.Length)];
        }
        var up = Convert(Signals.Sine(20000, 44100, 1, 8820), 44100, 48000);
        // The bounds 0.944 and 1.059 are about ±0.5 dB around the 0.5 amplitude.
        Assert.InRange(Signals.Level(up[..9000], 1, 0, 20000, 48000, 200), 0.5 * 0.944, 0.5 * 1.059);
        // 2% above 22.05 kHz folds back to 21.609 kHz.
        var down = Convert(Signals.Sine(22491, 48000, 1, 9600), 48000, 44100);
        // 22491 Hz is 2% above 22050 Hz and folds back to 44100 − 22491 = 21609 Hz; a ratio of
        // 0.001 is −60 dB.
        Assert.True(Signals.Level(down[..8600], 1, 0, 21609, 44100, 200) < 0.5 * 0.001);
    }

    [Fact]
    public void ExclusiveFeedPutsStereoOnTheFirstOfEightChannels()
    {
        var format = new WaveFormatExtensible(48000, 32, 8);
        var audio = Signals.Sine(1000, 48000, 2, 100);
        var feed = AudioEngine.BuildExclusiveFeed(new SampleBufferWaveStream(audio, 48000, 2), format);
        Assert.Same(format, feed.WaveFormat);
        // The buffer is prefilled with nonzero bytes, so any channel the feed failed to write
        // would show up.
        var bytes = Enumerable.Repeat((byte)0x3F, 100 * 8 * 4).ToArray();
        Assert.Equal(bytes.Length, feed.Read(bytes, 0, bytes.Length));
        var got = new float[100 * 8];
        Buffer.BlockCopy(bytes, 0, got, 0, bytes.Length);
        for (int f = 0; f < 100; f++)
            Assert.Equal([audio[f * 2], audio[f * 2 + 1], 0, 0, 0, 0, 0, 0], got[(f * 8)..(f * 8 + 8)]);
    }

    [Fact]
    public void RouterHandsOnPcmAndOtherChannelCountsAsItsOwnFloatFormat()
    {
        var pcm = new RawSourceWaveStream([0x00, 0x40, 0x00, 0xE0, 0x00, 0x20, 0x00, 0xC0], 0, 8, new WaveFormat(48000, 16, 2));
        var router = new ResampleRouter(48000, 2);
        router.SetSource(pcm);
        // A 16-bit PCM source must come out as floats at the router's output format.
        Assert.Equal(new[] { 0.5f, -0.25f, 0.25f, -0.5f }, ReadFloats(router, 4));

        var floats = Ramp(10);
        var bytes = new byte[40];
        Buffer.BlockCopy(floats, 0, bytes, 0, 40);
        var stereo = new ResampleRouter(48000, 2);
        stereo.SetSource(new RawSourceWaveStream(bytes, 0, 40, WaveFormat.CreateIeeeFloatWaveFormat(48000, 1)));
        // A mono float source comes out with each sample duplicated into stereo.
        Assert.Equal(floats.SelectMany(v => new[] { v, v }), ReadFloats(stereo, 40));
    }

    [Fact]
    public void PlayWithNoDeviceRaisesErrorAndStaysStopped()
    {
        using var engine = new AudioEngine();
        engine.SetAudioData(Signals.Sine(440, 44100, 2, 4410), 44100, 2, 16);
        string? error = null;
        engine.PlaybackError += (_, m) => error = m;
        // The failure is reported through PlaybackError rather than thrown, and the engine leaves
        // no playback format set.
        engine.Play(0, -1);
        Assert.NotNull(error);
        Assert.False(engine.IsPlaying);
        Assert.Null(engine.PlaybackFormat);
    }

    private sealed class Negate : IRealtimeEffect
    {
        public bool Bypass { get; set; }
        /// <summary>
        /// Negates in place and keeps no state, so Reset has nothing to clear.
        /// </summary>
        public void Process(Span<float> samples, int channels) { foreach (ref var s in samples) s = -s; }
        public void Reset() { }
    }

    private sealed class ArraySource(float[] data, int rate = 44100, int channels = 1) : ISampleProvider
    {
        private int _pos;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(rate, channels);
        public int Read(float[] buffer, int offset, int count)
        {
            // Once the data runs out, Read returns 0, which ends the callers' read loops.
            int n = Math.Min(count, data.Length - _pos);
            Array.Copy(data, _pos, buffer, offset, n);
            _pos += n;
            return n;
        }
    }
}
