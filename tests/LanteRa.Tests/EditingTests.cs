/*
 * Checks the frame-based array edits in SampleEditor, the bounded undo/redo stack in UndoManager,
 * how AudioSelection orders its ends, and that PeakMipmap returns exact minima and maxima for any
 * frame span. Ramps whose values equal their indices make the expected slices easy to read.
 */
using LanteRa.Core;
using LanteRa.Models;

namespace LanteRa.Tests;

public class EditingTests
{
    private static float[] Ramp(int n) => Enumerable.Range(0, n).Select(i => (float)i).ToArray();

    [Fact]
    public void DeleteInsertAndExtractWorkOnFrames()
    {
        var s = Ramp(20); // 10 stereo frames
        // With 2 channels, frames 2 up to 4 are floats 4 through 7.
        Assert.Equal(new float[] { 4, 5, 6, 7 }, SampleEditor.Extract(s, 2, 2, 4));
        var cut = SampleEditor.Delete(s, 2, 2, 4);
        Assert.Equal(16, cut.Length);
        Assert.Equal(new float[] { 0, 1, 2, 3, 8, 9 }, cut[..6]);
        Assert.Equal(s, SampleEditor.Insert(cut, 2, 2, new float[] { 4, 5, 6, 7 }));
        // An empty range returns the same array instance rather than a copy.
        Assert.Same(s, SampleEditor.Delete(s, 2, 4, 4));
        // A range running past the 10th frame gives an empty result rather than a clamped one.
        Assert.Empty(SampleEditor.Extract(s, 2, 8, 12));
    }

    [Fact]
    public void UndoRedoAndANewPushClearsRedo()
    {
        var m = new UndoManager();
        var a = new UndoEntry { Description = "a" };
        var b = new UndoEntry { Description = "b" };
        m.Push(a);
        m.Push(b);
        Assert.Same(b, m.Undo());
        Assert.True(m.CanRedo);
        Assert.Same(b, m.Redo());
        Assert.Same(b, m.Undo());
        m.Push(new UndoEntry());
        Assert.False(m.CanRedo);
        // The new push discarded b from the redo side, leaving a and the new entry.
        Assert.Equal(2, m.UndoCount);
        for (int i = 0; i < 30; i++) m.Push(new UndoEntry());
        // The stack is capped at 20 entries, so the oldest ones are dropped.
        Assert.Equal(20, m.UndoCount);
    }

    [Fact]
    public void SelectionKeepsItsEndsAndNormalizes()
    {
        var sel = new AudioSelection(900, 300);
        Assert.Equal((900L, 300L, 300L, 900L, 600L), (sel.StartSample, sel.EndSample, sel.NormalizedStart, sel.NormalizedEnd, sel.Length));
        Assert.True(sel.HasSelection);
        Assert.False(new AudioSelection(5, 5).HasSelection);
        Assert.False(new AudioSelection().HasSelection);
    }

    [Fact]
    public void MipmapGivesTheTrueMinMaxOfAnySpan()
    {
        var rnd = new Random(7);
        // 10,007 frames is not a multiple of any block size, so every mipmap level ends in a
        // partial block.
        var s = Enumerable.Range(0, 2 * 10_007).Select(_ => (float)(rnd.NextDouble() * 2 - 1)).ToArray();
        var map = new PeakMipmap();
        map.Build(s, 2);
        Assert.Equal(10_007, map.FrameCount);

        // The last span reaches past the end and is expected to be clamped to the frame count,
        // just as the expected span uses Math.Min.
        foreach (var (start, end) in new (long, long)[] { (0, 10_007), (3, 4), (17, 1_000), (1_024, 5_120), (777, 9_999), (9_000, 20_000) })
        {
            for (int c = 0; c < 2; c++)
            {
                var span = Enumerable.Range((int)start, (int)(Math.Min(end, 10_007) - start)).Select(f => s[f * 2 + c]).ToArray();
                Assert.Equal((span.Min(), span.Max()), map.GetPeak(c, start, end));
            }
        }
        Assert.Equal((0f, 0f), map.GetPeak(0, 50, 50));

        // A view at 37.5 frames per pixel, column by column, as WaveformView draws it.
        for (int x = 0; x * 37.5 < 10_007; x++)
        {
            // Column edges are truncated, so column 1 covers frames 37 up to 75, and the edges do
            // not line up with power-of-two blocks.
            long from = (long)(x * 37.5), to = Math.Min(10_007, (long)((x + 1) * 37.5));
            var span = Enumerable.Range((int)from, (int)(to - from)).Select(f => s[f * 2 + 1]).ToArray();
            Assert.Equal((span.Min(), span.Max()), map.GetPeak(1, from, to));
        }
    }
}
