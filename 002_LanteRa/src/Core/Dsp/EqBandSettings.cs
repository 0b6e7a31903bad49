/*
 * Holds one equalizer band's type, on/off flag, frequency, gain and Q, and turns them into biquad
 * coefficients for a given sample rate. ComputeCoeffs picks a BiquadCoeffs factory by type: the
 * shelf and bell bands use GainDb, while highpass and lowpass ignore it. DefaultBands provides the
 * eight-band starting layout used by the presets.
 */
namespace LanteRa.Core.Dsp
{
    /// <summary>
    /// Settings for one band of the parametric EQ. Disabled bands produce
    /// pass-through coefficients.
    /// </summary>
    public struct EqBandSettings
    {
        public EqBandType Type;
        public bool Enabled;
        public double Frequency;
        public double GainDb;
        public double Q;

        /// <summary>Biquad coefficients for this band at the given sample rate.</summary>
        public BiquadCoeffs ComputeCoeffs(double sampleRate)
        {
            // A disabled band keeps its slot but passes audio through, so band count and order
            // never change.
            if (!Enabled)
                return BiquadCoeffs.PassThrough;

            // Any type value not listed, such as an out-of-range enum cast, also gives
            // pass-through.
            return Type switch
            {
                EqBandType.Highpass  => BiquadCoeffs.Highpass(sampleRate, Frequency, Q),
                EqBandType.LowShelf  => BiquadCoeffs.LowShelf(sampleRate, Frequency, Q, GainDb),
                EqBandType.Bell      => BiquadCoeffs.Peaking(sampleRate, Frequency, Q, GainDb),
                EqBandType.HighShelf => BiquadCoeffs.HighShelf(sampleRate, Frequency, Q, GainDb),
                EqBandType.Lowpass   => BiquadCoeffs.Lowpass(sampleRate, Frequency, Q),
                _                    => BiquadCoeffs.PassThrough,
            };
        }

        /// <summary>The default 8-band layout, all bands disabled.</summary>
        public static EqBandSettings[] DefaultBands()
        {
            // A new array on each call, so callers can edit it freely; Q 0.707 is about 1/√2.
            return new EqBandSettings[]
            {
                new EqBandSettings { Type = EqBandType.Highpass,  Enabled = false, Frequency = 30,    GainDb = 0, Q = 0.707 },
                new EqBandSettings { Type = EqBandType.LowShelf,  Enabled = false, Frequency = 80,    GainDb = 0, Q = 0.707 },
                new EqBandSettings { Type = EqBandType.Bell,      Enabled = false, Frequency = 200,   GainDb = 0, Q = 1.0 },
                new EqBandSettings { Type = EqBandType.Bell,      Enabled = false, Frequency = 800,   GainDb = 0, Q = 1.0 },
                new EqBandSettings { Type = EqBandType.Bell,      Enabled = false, Frequency = 2500,  GainDb = 0, Q = 1.0 },
                new EqBandSettings { Type = EqBandType.Bell,      Enabled = false, Frequency = 6000,  GainDb = 0, Q = 1.0 },
                new EqBandSettings { Type = EqBandType.HighShelf, Enabled = false, Frequency = 10000, GainDb = 0, Q = 0.707 },
                new EqBandSettings { Type = EqBandType.Lowpass,   Enabled = false, Frequency = 18000, GainDb = 0, Q = 0.707 },
            };
        }
    }
}
