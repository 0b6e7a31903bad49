using LanteRa.Core;

namespace LanteRa.Tests;

public class RecordingTests
{
    [Fact]
    public void InputIdsAreRoutedAndUnknownOnesRefused()
    {
        using var engine = new RecordingEngine();
        var unknown = Assert.Throws<InvalidOperationException>(() => engine.StartMonitoring("usb:mic"));
        Assert.Contains("Unknown input device", unknown.Message);
        Assert.False(engine.IsMonitoring);

        // Ids made by InputDeviceId reach a device back end; with no device here that one fails,
        // but not as an unknown id.
        foreach (var id in new[] { InputDeviceId.ForWasapi("{0.0.1.00000000}.{x}"), InputDeviceId.ForAsio("No Driver") })
        {
            var routed = Record.Exception(() => engine.StartMonitoring(id));
            Assert.DoesNotContain("Unknown input device", routed?.Message ?? "");
            engine.StopMonitoring();
        }
    }

    [Fact]
    public void StopRecordingWhenNotRecordingGivesAnEmptyBuffer()
    {
        using var engine = new RecordingEngine();
        Assert.Empty(engine.StopRecording());
        engine.StartRecording();
        Assert.False(engine.IsRecording);
        Assert.Empty(engine.StopRecording());
    }
}
