namespace LanteRa.Core.Dsp;

/// <summary>
/// Parameter set for the dynamic range compressor (Smooth Compressor).
/// </summary>
public struct CompressorSettings
{
    /// <summary>Threshold above which audio is compressed (dBFS). Default -20 dB.</summary>
    public double ThresholdDb;
    /// <summary>Compression ratio (e.g. 3:1 means output is 1/3 of the exceeding magnitude). Default 1.0.</summary>
    public double Ratio;
    /// <summary>Attack time in milliseconds. Default 10.0 ms.</summary>
    public double AttackMs;
    /// <summary>Release time in milliseconds. Default 100.0 ms.</summary>
    public double ReleaseMs;
    /// <summary>Makeup gain to compensate perceived volume loss (dB). Default 0.0 dB.</summary>
    public double MakeupGainDb;
    /// <summary>Soft knee width in dB. Default 6.0 dB.</summary>
    public double KneeDb;

    /// <summary>Default compressor settings.</summary>
    public static CompressorSettings Default() => new()
    {
        ThresholdDb   = -20.0,
        Ratio         = 1.0,
        AttackMs      = 10.0,
        ReleaseMs     = 100.0,
        MakeupGainDb  = 0.0,
        KneeDb        = 6.0
    };

    /// <summary>
    /// Calculates the direct gain in dB using the hard/soft knee threshold equation.
    /// </summary>
    public readonly double ComputeGainDb(double inputDb)
    {
        // Fields are read once into locals; this method is readonly, so it never changes the
        // struct.
        double knee = KneeDb;
        double thresh = ThresholdDb;
        double ratio = Ratio;

        if (knee <= 0.0)
        {
            // Hard Knee 計算
            if (inputDb <= thresh) return MakeupGainDb;
            double over = inputDb - thresh;
            // Output level is thresh + over/ratio. For example, with input -10, threshold -20 and
            // ratio 4, the result is -17.5, giving a gain of -7.5 dB before makeup.
            return thresh + (over / ratio) - inputDb + MakeupGainDb;
        }
        else
        {
            // Soft Knee
            if (inputDb >= (thresh + knee / 2.0))
            {
                double over = inputDb - thresh;
                return thresh + (over / ratio) - inputDb + MakeupGainDb;
            }
            else if (inputDb <= (thresh - knee / 2.0))
            {
                // Below the knee the only gain applied is makeup.
                return MakeupGainDb;
            }
            else
            {
                // diff runs from 0 to knee across the knee region. The quadratic blends from 0 up
                // to the hard-knee value at its upper edge. For example, with knee 6, ratio 4 and
                // input at threshold+3, the result is (0.25-1)*36/12, which is -2.25 dB, and the
                // hard-knee formula also gives -2.25 there.
                double diff = inputDb - thresh + knee / 2.0;
                return ((1.0 / ratio) - 1.0) * diff * diff / (2.0 * knee) + MakeupGainDb;
            }
        }
    }
}
