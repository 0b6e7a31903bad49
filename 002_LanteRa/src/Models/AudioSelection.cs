namespace LanteRa.Models;

/// <summary>
/// A range of frames as the user dragged it: the two ends are kept as given, so the start may lie
/// after the end. The normalized pair orders them.
/// </summary>
public class AudioSelection
{
    public AudioSelection() { }

    public AudioSelection(long startSample, long endSample)
    {
        StartSample = startSample;
        EndSample = endSample;
    }

    public long StartSample { get; }
    public long EndSample { get; }
    public long NormalizedStart => Math.Min(StartSample, EndSample);
    public long NormalizedEnd => Math.Max(StartSample, EndSample);
    public long Length => NormalizedEnd - NormalizedStart;
    public bool HasSelection => Length > 0;
}
