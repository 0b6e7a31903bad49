/*
 * Runs the preflight helper as a child process and checks how it answers over standard streams. It
 * is checked once with bad one-shot arguments, once in warm mode fed a script of lines, and once
 * through WarmPreflightPool, which must leave a child running after a request and end it on
 * Shutdown.
 */
using LanteRa.Core;

namespace LanteRa.Tests;

public class PreflightTests
{
    [Fact]
    public void BadArgumentsPrintFailedArgsAndExitOne()
    {
        using var p = Helper.Start("48000 two 24");
        // Standard error is drained in the background so the child cannot stall on a full pipe
        // while standard output is read to its end.
        p.StandardError.ReadToEndAsync();
        Assert.Equal("FAILED ARGS", p.StandardOutput.ReadToEnd().Trim());
        p.WaitForExit();
        Assert.Equal(1, p.ExitCode);
    }

    [Fact]
    public void WarmModeAnswersBadLinesSkipsEmptyOnesAndEndsOnExit()
    {
        using var p = Helper.Start("--warm");
        p.StandardError.ReadToEndAsync();
        p.StandardInput.WriteLine("bad line");
        p.StandardInput.WriteLine("");
        p.StandardInput.WriteLine("44100 2");
        // The padded EXIT still ends the loop, so the later "48000 x 16" gets no reply.
        p.StandardInput.WriteLine(" EXIT ");
        p.StandardInput.WriteLine("48000 x 16");
        p.StandardInput.Flush();
        var lines = p.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim());
        Assert.True(p.WaitForExit(10_000));
        // Only "bad line" and the two-field "44100 2" are answered; the empty line is skipped.
        Assert.Equal(new[] { "FAILED ARGS", "FAILED ARGS" }, lines);
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public void WarmPoolReturnsOneReplyLineAndShutdownEndsTheChild()
    {
        // No audio endpoint exists here, so the helper's own FAILED line is the expected answer.
        var reply = WarmPreflightPool.RunRequest(48000, 2, 24, null, Helper.ExePath, 20_000);
        Assert.Matches("^(SUCCESS|FAILED) ", reply);
        // A child must still be running after the reply, which shows the pool keeps it warm.
        var before = System.Diagnostics.Process.GetProcessesByName("ExclusivePreflight").Length;
        Assert.True(before > 0);
        WarmPreflightPool.Shutdown();
        Thread.Sleep(200);
        Assert.Empty(System.Diagnostics.Process.GetProcessesByName("ExclusivePreflight"));
    }
}
