namespace LanteRa.Core.Dsp;

/// <summary>Settings for a reverb processor.</summary>
public sealed record ReverbSettings(
    string IrPath,
    float PreDelayMs,
    float DryDb,
    float WetDb,
    float Decay);
