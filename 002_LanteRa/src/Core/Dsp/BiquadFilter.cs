namespace LanteRa.Core.Dsp;

/// <summary>
/// Generic biquad filter in Direct Form 1.
/// Coefficients are supplied per call as B0,B1,B2,A1,A2.
/// </summary>
public sealed class BiquadFilter
{
    // State (x-p = previous input, y-p = previous output)
    private float _x1, _x2, _y1, _y2;

    /// <summary>Process one sample through this filter using the given coefficients.</summary>
    public float Process(float x, in BiquadCoeffs c)
    {
        // The feedback terms are subtracted, so A1 and A2 must use the sign convention of
        // BiquadCoeffs, normalized so that a0 is 1.
        float y = c.B0 * x + c.B1 * _x1 + c.B2 * _x2
                - c.A1 * _y1  - c.A2 * _y2;
        // The history shifts only after y is computed, because the formula above reads the samples
        // from one and two calls back.
        _x2 = _x1; _x1 = x;
        _y2 = _y1; _y1 = y;
        return y;
    }

    /// <summary>Reset internal state (call between playback segments).</summary>
    public void Reset()
    {
        // Leftover history from an earlier segment would otherwise ring into the first samples of
        // the next one.
        _x1 = _x2 = _y1 = _y2 = 0f;
    }
}
