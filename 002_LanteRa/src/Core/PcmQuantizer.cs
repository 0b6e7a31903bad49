namespace LanteRa.Core;

/// <summary>
/// Float to integer PCM, clamped to [-1, 1] and rounded; shared by saving and playback.
/// </summary>
public static class PcmQuantizer
{
    public static short ToInt16(float sample) =>
        (short)Math.Round(Math.Clamp(sample, -1f, 1f) * short.MaxValue);

    public static int ToInt24(float sample) =>
        (int)Math.Round(Math.Clamp(sample, -1f, 1f) * 8388607.0);

    public static int ToInt32(float sample) =>
        (int)Math.Round(Math.Clamp((double)sample, -1.0, 1.0) * int.MaxValue);
}
