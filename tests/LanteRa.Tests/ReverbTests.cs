/*
 * Ties the built-in reverb presets to the IR library and checks that each IR loads. It runs
 * offline convolution on a click and checks that a processor keeps producing wet signal across a
 * live IR swap. IrLibrary.GetAll and ReverbPresetService.GetBuiltIns are the shared sources each
 * test reads.
 */
using LanteRa.Core.Dsp;

namespace LanteRa.Tests;

public class ReverbTests
{
    [Fact]
    public void LibraryHoldsEveryBuiltInPresetIrAndEachLoads()
    {
        var library = IrLibrary.GetAll();
        foreach (var preset in ReverbPresetService.GetBuiltIns())
        {
            // Assert.Single fails unless exactly one library entry has the preset's IR name.
            var ir = Assert.Single(library, p => p.DisplayName == preset.IrName);
            Assert.True(File.Exists(ir.FilePath), ir.FilePath);
            using var proc = new ConvolutionReverbProcessor(2, 48000);
            proc.LoadIR(ir.FilePath);
            Assert.True(proc.IrLoaded);
        }
    }

    [Fact]
    public void ApplyWithABuiltInIrGivesALongerTailAfterAClick()
    {
        var preset = ReverbPresetService.GetBuiltIns()[0];
        var ir = IrLibrary.GetAll().First(p => p.DisplayName == preset.IrName);
        var click = new float[48000 * 2];
        // A unit impulse on both channels of frame 0 makes the output the IR's own response.
        click[0] = click[1] = 1f;
        var settings = new ReverbSettings(ir.FilePath, preset.PreDelayMs, preset.DryDb, preset.WetDb, preset.Decay);

        var output = ConvolutionReverbService.Apply(click, 2, 48000, settings);

        Assert.True(output.Length > click.Length);
        // Skipping 4800 samples and taking 19200 covers frames 2400 to 12000, 50 to 250 ms at 48
        // kHz.
        var tailEnergy = output.Skip(2 * 2400).Take(2 * 9600).Sum(v => (double)v * v);
        Assert.True(tailEnergy > 1e-9, $"tail energy {tailEnergy}");
    }

    /// <summary>
    /// Covers a 48 kHz swap with the block size set to 4096 first, and a 176.4 kHz swap that keeps
    /// the existing block size.
    /// </summary>
    [Theory]
    [InlineData(48000, 4096)]
    [InlineData(176400, 0)]
    public void LiveIrChangeKeepsPlayingAndBringsTheWetBack(int rate, int newBlockSize)
    {
        var irs = IrLibrary.GetAll();
        // With the dry gain at zero, any measured energy comes from the wet path.
        using var proc = new ConvolutionReverbProcessor(2, rate) { DryGain = 0f };
        proc.LoadIR(irs[0].FilePath);
        var noise = new Random(1);
        var buf = new float[2 * 480];
        // Each call processes 480 stereo frames of fresh noise in place and adds up their energy.
        // At 48 kHz, 100 calls make one second.
        double Run(int calls)
        {
            double energy = 0;
            for (int c = 0; c < calls; c++)
            {
                for (int i = 0; i < buf.Length; i++) buf[i] = (float)(noise.NextDouble() - 0.5);
                proc.Process(buf, 2);
                energy += buf.Sum(v => (double)v * v);
                Thread.Sleep(1);
            }
            return energy;
        }
        Assert.True(Run(100) > 1e-3);
        if (newBlockSize > 0) proc.OverrideBlockSize = newBlockSize;
        proc.LoadIR(irs[1].FilePath);
        // The output of the first 100 calls after the swap is not checked. The next 50 must carry
        // wet energy again.
        Run(100);
        Assert.True(Run(50) > 1e-3);
    }
}
