/*
 * Checks that AudioFileService loads WAV, FLAC, ALAC and DSF files with the right rate, channels,
 * bit depth, source format and samples, and that it rejects broken or unknown files. It also
 * checks that saves round-trip samples and tags, and that Save As picks its default path
 * correctly. Each test writes its inputs into a per-instance temporary folder, sometimes
 * converting them through ffmpeg via Signals. It then loads them again and compares the results
 * against the generated signal within a tolerance tied to the bit depth.
 */
using LanteRa.Core;
using LanteRa.Models;
using NAudio.Wave;

namespace LanteRa.Tests;

public class AudioFileTests : IDisposable
{
    /// <summary>
    /// xUnit builds a fresh instance for every test, so each test gets its own folder, and Dispose
    /// removes that folder recursively afterwards.
    /// </summary>
    private readonly string _dir = Signals.TempDir();
    public void Dispose() => Directory.Delete(_dir, true);
    private string PathOf(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// Returns the path so callers can pass it straight to Load; the using declaration closes the
    /// writer at the end of the method, which finalizes the header before anyone reads the file.
    /// </summary>
    private string WriteWav(string name, WaveFormat fmt, float[] samples)
    {
        var path = PathOf(name);
        using var w = new WaveFileWriter(path, fmt);
        w.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    [Theory]
    [InlineData(16, 1.0 / 32768)]
    [InlineData(24, 1.0 / 8388608)]
    public void WavLoadsWithItsFormat(int bits, double step)
    {
        var src = Signals.Sine(440, 44100, 2, 4410);
        var doc = AudioFileService.Load(WriteWav("a.wav", new WaveFormat(44100, bits, 2), src));
        Assert.Equal((44100, 2, bits, AudioFormat.Wav), (doc.SampleRate, doc.Channels, doc.BitsPerSample, doc.SourceFormat));
        Assert.Equal(src.Length, doc.Samples.Length);
        // Allows two quantization steps either way; at 16 bits that is 2/32768, about 6.1e-5.
        Assert.All(src.Zip(doc.Samples), p => Assert.InRange(p.First - p.Second, -2 * step, 2 * step));
    }

    [Theory]
    [InlineData("a.flac", "flac", "s16", 16, AudioFormat.Flac)]
    [InlineData("a.flac", "flac", "s32", 24, AudioFormat.Flac)]
    [InlineData("a.m4a", "alac", "s32p", 24, AudioFormat.Alac)]
    public void FfmpegFormatsLoadWithRateChannelsAndDepth(string name, string codec, string fmt, int bits, AudioFormat format)
    {
        var src = Signals.Sine(1000, 48000, 2, 4800);
        var wav = WriteWav("src.wav", WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), src);
        // ffmpeg converts the float WAV to the target codec; for the 24-bit cases the 32-bit
        // sample format carries only 24 significant bits, and the loader should report 24 rather
        // than 32.
        Signals.Ffmpeg("-i", wav, "-c:a", codec, "-sample_fmt", fmt, "-bits_per_raw_sample", bits.ToString(), PathOf(name));
        var doc = AudioFileService.Load(PathOf(name));
        Assert.Equal((48000, 2, bits, format), (doc.SampleRate, doc.Channels, doc.BitsPerSample, doc.SourceFormat));
        Assert.Equal(src.Length, doc.Samples.Length);
        // 1e-4 is a little over three 16-bit steps (1/32768 ≈ 3.05e-5), so the same bound covers
        // both depths.
        Assert.All(src.Zip(doc.Samples), p => Assert.InRange(p.First - p.Second, -1e-4, 1e-4));
    }

    [Fact]
    public void DsfDecodesToPcm()
    {
        // One second of DSD64 stereo whose bit density follows a 1 kHz sine (first-order
        // sigma-delta), laid out as DSF: 4096-byte blocks per channel, LSB first.
        const int rate = 2822400, block = 4096, bytesPerChannel = rate / 8;
        // Each channel's buffer is rounded up to whole 4096-byte blocks: 352800 bytes becomes 87
        // blocks, or 356352 bytes, and the tail stays zero.
        var bits = new byte[2][];
        for (int c = 0; c < 2; c++)
        {
            bits[c] = new byte[(bytesPerChannel + block - 1) / block * block];
            double acc = 0;
            for (int i = 0; i < rate; i++)
            {
                // Integrating half a sine and feeding back ±1 keeps the running density of ones
                // near 0.5·sin + 0.5, so a decoder should recover a 1 kHz tone of roughly half
                // scale.
                acc += 0.5 * Math.Sin(2 * Math.PI * 1000 * i / rate);
                int bit = acc >= 0 ? 1 : 0;
                acc -= bit == 1 ? 1 : -1;
                // Bit i of the stream goes to bit i % 8 of its byte, which is the
                // least-significant-first order that DSF uses.
                bits[c][i / 8] |= (byte)(bit << (i % 8));
            }
        }
        var path = PathOf("a.dsf");
        using (var w = new BinaryWriter(File.Create(path)))
        {
            long dataLen = bits[0].Length * 2L;
            // Writes the DSD chunk with its own size of 28, then the whole file size (DSD chunk,
            // 52-byte fmt chunk, 12-byte data header and data), then a zero metadata offset.
            w.Write("DSD "u8); w.Write(28L); w.Write(28L + 52 + 12 + dataLen); w.Write(0L);
            // The format fields that follow are version, format id, channel type and count, rate,
            // one bit per sample, samples per channel, block size per channel and a reserved zero.
            w.Write("fmt "u8); w.Write(52L); w.Write(1); w.Write(0); w.Write(2); w.Write(2);
            w.Write(rate); w.Write(1); w.Write((long)rate); w.Write(block); w.Write(0);
            w.Write("data"u8); w.Write(12 + dataLen);
            // Blocks are interleaved by channel, so the left block and then the right block of
            // each 4096-byte slice follow one another.
            for (int b = 0; b < bits[0].Length; b += block)
                for (int c = 0; c < 2; c++) w.Write(bits[c], b, block);
        }

        var doc = AudioFileService.Load(path);
        Assert.Equal((2, AudioFormat.Dsd), (doc.Channels, doc.SourceFormat));
        // The decoded length must be within 5% of one second at whatever PCM rate the loader
        // chose, so the test does not fix the decimation ratio.
        Assert.InRange(doc.TotalSamples, doc.SampleRate * 0.95, doc.SampleRate * 1.05);
        Assert.InRange(Signals.Level(doc.Samples, 2, 0, 1000, doc.SampleRate, doc.SampleRate / 10), 0.2, 1.0);
    }

    [Fact]
    public void TruncatedOrUnknownFilesThrow()
    {
        var wav = WriteWav("a.wav", new WaveFormat(44100, 16, 2), Signals.Sine(440, 44100, 2, 4410));
        var bytes = File.ReadAllBytes(wav);
        // The cut file's header still claims the full data length; the 20-byte file ends right
        // after the fmt chunk's id and size.
        File.WriteAllBytes(PathOf("cut.wav"), bytes[..(bytes.Length / 2)]);
        File.WriteAllBytes(PathOf("head.wav"), bytes[..20]);
        File.WriteAllBytes(PathOf("junk.flac"), bytes[100..]);
        // These are the bytes of a valid WAV file under an unknown extension; expecting
        // NotSupportedException rather than InvalidDataException shows that the format is chosen
        // by extension, not by content.
        File.WriteAllBytes(PathOf("a.xyz"), bytes);

        Assert.Throws<InvalidDataException>(() => AudioFileService.Load(PathOf("cut.wav")));
        Assert.Throws<InvalidDataException>(() => AudioFileService.Load(PathOf("head.wav")));
        Assert.Throws<InvalidDataException>(() => AudioFileService.Load(PathOf("junk.flac")));
        Assert.Throws<NotSupportedException>(() => AudioFileService.Load(PathOf("a.xyz")));
    }

    [Theory]
    [InlineData("out.wav", 16, 1.0 / 32768)]
    [InlineData("out.wav", 24, 1.0 / 8388608)]
    [InlineData("out.wav", 32, 1e-7)]
    [InlineData("out.flac", 16, 1.0 / 32768)]
    [InlineData("out.flac", 24, 1.0 / 8388608)]
    public void SaveThenLoadGivesTheSamplesBack(string name, int bits, double step)
    {
        var doc = new AudioDocument { Samples = Signals.Sine(440, 44100, 2, 4410), SampleRate = 44100, Channels = 2 };
        AudioFileService.Save(doc, PathOf(name), bits, dither: false);
        var back = AudioFileService.Load(PathOf(name));
        Assert.Equal((44100, 2, bits), (back.SampleRate, back.Channels, back.BitsPerSample));
        Assert.All(doc.Samples.Zip(back.Samples), p => Assert.InRange(p.First - p.Second, -2 * step, 2 * step));
    }

    [Fact]
    public void DitherAt16BitStaysWithinTwoSteps()
    {
        var doc = new AudioDocument { Samples = Signals.Sine(440, 44100, 1, 4410), SampleRate = 44100, Channels = 1 };
        AudioFileService.Save(doc, PathOf("d.wav"), 16, dither: true);
        var back = AudioFileService.Load(PathOf("d.wav"));
        var diffs = doc.Samples.Zip(back.Samples, (a, b) => (double)(a - b) * 32768).ToArray();
        Assert.All(diffs, d => Assert.InRange(d, -2.01, 2.01));
        // Plain rounding never errs by more than half a step, so a difference above 0.6 steps
        // shows that dither noise was added.
        Assert.Contains(diffs, d => Math.Abs(d) > 0.6);
    }

    [Theory]
    [InlineData("src.wav", "out.wav")]
    [InlineData("src.flac", "out.flac")]
    public void TagsSurviveTheSave(string srcName, string outName)
    {
        var doc = new AudioDocument { Samples = Signals.Sine(440, 44100, 2, 4410), SampleRate = 44100, Channels = 2 };
        AudioFileService.Save(doc, PathOf(srcName), 16, false);
        TagService.WriteTags(PathOf(srcName), new CapturedTags { Title = "Night Tune", Performers = ["Ana"], Year = 2024 });

        var opened = AudioFileService.Load(PathOf(srcName));
        // The reloaded document is saved to a new path at a new depth; the tags written to the
        // source file are expected to reach the output.
        AudioFileService.Save(opened, PathOf(outName), 24, false);
        var tags = TagService.ReadTags(PathOf(outName))!;
        Assert.Equal(("Night Tune", "Ana", 2024u), (tags.Title, tags.Performers![0], tags.Year));
    }

    [Fact]
    public void TagsKeepOtherListChunksAndReadAFullInfoDate()
    {
        var path = WriteWav("a.wav", new WaveFormat(44100, 16, 2), Signals.Sine(440, 44100, 2, 441));
        // Builds a RIFF LIST chunk: the list type, then for each field an id, a 4-byte length,
        // NUL-terminated ASCII text and a pad byte when the length is odd.
        byte[] List(string type, params (string Id, string Text)[] fields)
        {
            var body = new MemoryStream();
            body.Write(System.Text.Encoding.ASCII.GetBytes(type));
            foreach (var (id, text) in fields)
            {
                var data = System.Text.Encoding.ASCII.GetBytes(text + "\0");
                body.Write(System.Text.Encoding.ASCII.GetBytes(id));
                body.Write(BitConverter.GetBytes(data.Length));
                body.Write(data);
                if (data.Length % 2 != 0) body.WriteByte(0);
            }
            return [.. "LIST"u8, .. BitConverter.GetBytes((int)body.Length), .. body.ToArray()];
        }
        void Append(byte[] chunk)
        {
            var bytes = File.ReadAllBytes(path).Concat(chunk).ToArray();
            // Rewrites the RIFF size at offset 4 as the file length minus the 8-byte RIFF header,
            // so the appended chunk falls inside the file.
            BitConverter.GetBytes(bytes.Length - 8).CopyTo(bytes, 4);
            File.WriteAllBytes(path, bytes);
        }

        Append(List("INFO", ("INAM", "Night Tune"), ("ICRD", "2023-05-14")));
        // A full date such as 2023-05-14 in ICRD must still yield the year 2023.
        Assert.Equal(2023u, TagService.ReadTags(path)!.Year);

        // The labl text begins with a 4-byte cue id of 1, so the payload is not plain text;
        // WriteTags must keep this unrelated list intact.
        Append(List("adtl", ("labl", "\u0001\0\0\0Verse")));
        Assert.Null(TagService.WriteTags(path, new CapturedTags { Title = "Day Tune" }));
        Assert.Contains("adtl", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path)));
        Assert.Equal("Day Tune", TagService.ReadTags(path)!.Title);
    }

    [Fact]
    public void SaveAsStartsFromTheFileOrADatedRecordingName()
    {
        var opened = new AudioDocument { FilePath = Path.Combine(_dir, "take.flac") };
        var recorded = new AudioDocument();
        var now = new DateTime(2026, 3, 4, 5, 6, 7);
        // An opened file with no target folder keeps its own path; given a folder, only the file
        // name is kept; an unsaved recording gets Recording_ plus an eight-digit date and a
        // six-digit time as a .wav.
        Assert.Equal(Path.Combine(_dir, "take.flac"), AudioFileService.SaveAsDefaultPath(opened, "", now));
        Assert.Equal(Path.Combine("/out", "take.flac"), AudioFileService.SaveAsDefaultPath(opened, "/out", now));
        Assert.Equal(Path.Combine("/out", "Recording_20260304_050607.wav"), AudioFileService.SaveAsDefaultPath(recorded, "/out", now));
    }
}
