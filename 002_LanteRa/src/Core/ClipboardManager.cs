namespace LanteRa.Core;

/// <summary>
/// The editor's own clipboard: interleaved samples with the channel count and rate they were
/// copied at, so a paste can refuse a clip that does not match the document.
/// </summary>
public class ClipboardManager
{
    public float[] Samples { get; private set; } = [];
    public int Channels { get; private set; }
    public int SampleRate { get; private set; }
    public bool HasData => Samples.Length > 0;

    public void Copy(float[] samples, int channels, int sampleRate)
    {
        Samples = samples;
        Channels = channels;
        SampleRate = sampleRate;
    }
}
