/*
 * Computes normalized second-order filter coefficients for peaking, low-shelf, high-shelf,
 * highpass, lowpass and notch responses, and measures the magnitude response of a coefficient set.
 * Each factory derives w0 = 2π·frequency/sampleRate and alpha = sin(w0)/(2q), builds six raw
 * coefficients and hands them to the private constructor. The constructor divides by a0, so only
 * five values are kept and a0 is an implicit 1. BiquadFilter.Process and MagnitudeDb both read
 * those five fields under that convention.
 */
using System;

namespace LanteRa.Core.Dsp;

/// <summary>
/// Coeffs for Normalized biquad filter: y[n] = B0*x[n] + B1*x[n-1] + B2*x[n-2] - A1*y[n-1] - A2*y[n-2]
/// </summary>
public readonly struct BiquadCoeffs
{
    /// <summary>
    /// Coefficients are computed in double and stored as float only after the division. A1 and A2
    /// are subtracted in the difference equation, so they keep the sign of the raw a1 and a2.
    /// </summary>
    public readonly float B0, B1, B2, A1, A2;

    /// <summary>
    /// Dividing every term by a0 lets the factories pass raw values. a0 itself is not stored.
    /// </summary>
    private BiquadCoeffs(double b0, double b1, double b2, double a0, double a1, double a2)
    {
        B0 = (float)(b0 / a0);
        B1 = (float)(b1 / a0);
        B2 = (float)(b2 / a0);
        A1 = (float)(a1 / a0);
        A2 = (float)(a2 / a0);
    }

    /// <summary>Pass-through (Identity): B0=1, others=0</summary>
    public static BiquadCoeffs PassThrough => new(1.0, 0, 0, 1.0, 0, 0);

    /// <summary>Peaking EQ (positive gain boost, negative gain cut)</summary>
    public static BiquadCoeffs Peaking(double sampleRate, double frequency, double q, double gainDb)
    {
        // A is the square root of the linear gain (divisor 40, not 20). For example, gainDb = +6
        // gives A ≈ 1.413, and the centre gain A² ≈ 2.0 is about +6 dB.
        double A    = Math.Pow(10.0, gainDb / 40.0);
        double w0   = 2 * Math.PI * frequency / sampleRate;
        double cosW = Math.Cos(w0), sinW = Math.Sin(w0);
        // Example: sampleRate 48000, frequency 1000 and q 0.707 give w0 ≈ 0.1309, sinW ≈ 0.1305
        // and alpha ≈ 0.0923.
        double alpha = sinW / (2.0 * q);

        double b0 = 1 + alpha * A;
        double b1 = -2 * cosW;
        double b2 = 1 - alpha * A;
        // Gain enters only through alpha·A in the numerator and alpha/A in the denominator. With
        // gainDb = 0, A = 1, the two polynomials are equal and the filter is pass-through.
        double a0 = 1 + alpha / A;
        double a1 = -2 * cosW;
        double a2 = 1 - alpha / A;

        return new BiquadCoeffs(b0, b1, b2, a0, a1, a2);
    }

    /// <summary>Low Shelf</summary>
    public static BiquadCoeffs LowShelf(double sampleRate, double frequency, double q, double gainDb)
    {
        double A     = Math.Pow(10.0, gainDb / 40.0);
        double w0    = 2 * Math.PI * frequency / sampleRate;
        double cosW  = Math.Cos(w0), sinW = Math.Sin(w0);
        double alpha = sinW / (2.0 * q);
        double sqrtA = Math.Sqrt(A);

        double b0 =     A * ((A + 1) - (A - 1) * cosW + 2 * sqrtA * alpha);
        double b1 = 2 * A * ((A - 1) - (A + 1) * cosW);
        double b2 =     A * ((A + 1) - (A - 1) * cosW - 2 * sqrtA * alpha);
        // At DC the b terms sum to 4A²(1−cosW) and the a terms to 4(1−cosW), so the low end gets
        // gain A² (the full gainDb). The alternating sums give 1 at Nyquist.
        double a0 =          (A + 1) + (A - 1) * cosW + 2 * sqrtA * alpha;
        double a1 = -2 *    ((A - 1) + (A + 1) * cosW);
        double a2 =          (A + 1) + (A - 1) * cosW - 2 * sqrtA * alpha;

        return new BiquadCoeffs(b0, b1, b2, a0, a1, a2);
    }

    /// <summary>High Shelf</summary>
    public static BiquadCoeffs HighShelf(double sampleRate, double frequency, double q, double gainDb)
    {
        double A     = Math.Pow(10.0, gainDb / 40.0);
        double w0    = 2 * Math.PI * frequency / sampleRate;
        double cosW  = Math.Cos(w0), sinW = Math.Sin(w0);
        double alpha = sinW / (2.0 * q);
        double sqrtA = Math.Sqrt(A);

        double b0 =     A * ((A + 1) + (A - 1) * cosW + 2 * sqrtA * alpha);
        double b1 = -2 * A * ((A - 1) + (A + 1) * cosW);
        double b2 =     A * ((A + 1) + (A - 1) * cosW - 2 * sqrtA * alpha);
        // The signs on the cosW terms are mirrored from LowShelf, so the gain A² lands at Nyquist
        // and DC stays at 1.
        double a0 =          (A + 1) - (A - 1) * cosW + 2 * sqrtA * alpha;
        double a1 =  2 *    ((A - 1) - (A + 1) * cosW);
        double a2 =          (A + 1) - (A - 1) * cosW - 2 * sqrtA * alpha;

        return new BiquadCoeffs(b0, b1, b2, a0, a1, a2);
    }

    /// <summary>Highpass (12 dB/oct)</summary>
    public static BiquadCoeffs Highpass(double sampleRate, double frequency, double q)
    {
        double w0    = 2 * Math.PI * frequency / sampleRate;
        double cosW  = Math.Cos(w0), sinW = Math.Sin(w0);
        double alpha = sinW / (2.0 * q);

        // b0 + b1 + b2 = 0 places a zero at DC, which removes content below the cutoff.
        double b0 =  (1 + cosW) / 2;
        double b1 = -(1 + cosW);
        double b2 =  (1 + cosW) / 2;
        double a0 =  1 + alpha;
        double a1 = -2 * cosW;
        double a2 =  1 - alpha;

        return new BiquadCoeffs(b0, b1, b2, a0, a1, a2);
    }

    /// <summary>Lowpass (12 dB/oct)</summary>
    public static BiquadCoeffs Lowpass(double sampleRate, double frequency, double q)
    {
        double w0    = 2 * Math.PI * frequency / sampleRate;
        double cosW  = Math.Cos(w0), sinW = Math.Sin(w0);
        double alpha = sinW / (2.0 * q);

        // b0 − b1 + b2 = 0 places a zero at Nyquist.
        double b0 = (1 - cosW) / 2;
        double b1 =  1 - cosW;
        double b2 = (1 - cosW) / 2;
        double a0 =  1 + alpha;
        double a1 = -2 * cosW;
        double a2 =  1 - alpha;

        return new BiquadCoeffs(b0, b1, b2, a0, a1, a2);
    }

    /// <summary>
    /// Calculate the Magnitude Response (dB) of a coefficient set at a specified frequency.
    /// Frequency response H(ω) = B(ω) / A(ω), |H(ω)| = sqrt( Re(H)^2 + Im(H)^2 )
    /// </summary>
    public double MagnitudeDb(double sampleRate, double frequency)
    {
        double w0    = 2 * Math.PI * frequency / sampleRate;
        double cosW  = Math.Cos(w0), sinW = Math.Sin(w0);
        double cos2W = Math.Cos(2 * w0), sin2W = Math.Sin(2 * w0);

        // These are the real and imaginary parts of the numerator evaluated at e^(−jω). The
        // denominator below uses 1.0 for the normalized A0.
        double real_B = B0 + B1 * cosW + B2 * cos2W;
        double imag_B = -(B1 * sinW + B2 * sin2W);
        double real_A = 1.0 + A1 * cosW + A2 * cos2W;
        double imag_A = -(A1 * sinW + A2 * sin2W);

        double numMag = real_B * real_B + imag_B * imag_B;
        double denMag = real_A * real_A + imag_A * imag_A;

        // numMag and denMag are squared magnitudes, hence 10·log10 rather than 20. A value of
        // exactly zero returns 0 dB instead of −infinity.
        if (denMag <= 0 || numMag <= 0) return 0;
        return 10.0 * Math.Log10(numMag / denMag);
    }
    public static BiquadCoeffs Notch(double sampleRate, double frequency, double q)
    {
        double w0    = 2 * Math.PI * frequency / sampleRate;
        double cosW  = Math.Cos(w0), sinW = Math.Sin(w0);
        double alpha = sinW / (2.0 * q);

        // Numerator 1, −2cosW, 1 puts zeros on the unit circle at w0, so the design frequency is
        // cancelled.
        double b0 =  1;
        double b1 = -2 * cosW;
        double b2 =  1;
        double a0 =  1 + alpha;
        double a1 = -2 * cosW;
        double a2 =  1 - alpha;

        return new BiquadCoeffs(b0, b1, b2, a0, a1, a2);
    }
}
