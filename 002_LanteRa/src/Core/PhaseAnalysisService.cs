namespace LanteRa.Core;

/// <summary>
/// Phase correlation analysis.
/// Computes Pearson correlation coefficient between L and R channels and returns
/// a verdict + suggested fix (Punch Phase via polarity invert on R).
///
/// Evidence: phase correlation -1.0 to +1.0 (Sengpiel Audio, iZotope, standard audio practice)
/// Verdict thresholds (defensive defaults):
///   >= +0.95  Mono — already coherent, no fix needed
///   +0.30..+0.95  Normal — slight width acceptable in pop/rock
///   -0.30..+0.30  Wide — width intentional, no fix
///   < -0.30   Warning — likely accidental phase inversion, suggest Punch Phase
/// </summary>
public static class PhaseAnalysisService
{
    public enum Verdict { NotApplicable, Silent, Mono, Normal, Wide, Warning }
    public enum FixType { None, InvertR }

    public class Result
    {
        public Verdict Verdict { get; init; }
        public float Correlation { get; init; }
        public FixType SuggestedFix { get; init; }
        public float ExpectedCorrelationAfterFix { get; init; }
    }

    public static Result Analyze(float[] samples, int channels, long startSample, long endSample)
    {
        if (channels < 2)
        {
            return new Result { Verdict = Verdict.NotApplicable };
        }

        // Only the first two channels of each frame are read, as L and R; extra channels are
        // skipped by stepping with channels.
        long s = System.Math.Max(0L, startSample * channels);
        long e = System.Math.Min(endSample * channels, samples.Length);

        double sumLL = 0, sumLR = 0, sumRR = 0;
        long count = 0;
        // The i + 1 < e check keeps R inside the clamped range.
        for (long i = s; i + 1 < e; i += channels)
        {
            float l = samples[i];
            float r = samples[i + 1];
            sumLL += l * l;
            sumLR += l * r;
            sumRR += r * r;
            count++;
        }

        // Near-silence on either side is reported as Silent, which also avoids dividing by a zero
        // norm.
        if (count == 0 || sumLL <= 1e-12 || sumRR <= 1e-12)
        {
            return new Result { Verdict = Verdict.Silent };
        }

        float correlation = (float)(sumLR / System.Math.Sqrt(sumLL * sumRR));
        // Clamping removes rounding overshoot just past ±1.
        correlation = System.Math.Clamp(correlation, -1f, 1f);

        // Each threshold is an inclusive lower bound, so exactly 0.30 is Normal and exactly -0.30
        // is Wide.
        if (correlation >= 0.95f)
        {
            return new Result { Verdict = Verdict.Mono, Correlation = correlation };
        }
        if (correlation >= 0.30f)
        {
            return new Result { Verdict = Verdict.Normal, Correlation = correlation };
        }
        if (correlation >= -0.30f)
        {
            return new Result { Verdict = Verdict.Wide, Correlation = correlation };
        }
        // Inverting R negates every L·R product and leaves both norms unchanged, so the expected
        // correlation is exactly the negation.
        return new Result
        {
            Verdict = Verdict.Warning,
            Correlation = correlation,
            SuggestedFix = FixType.InvertR,
            ExpectedCorrelationAfterFix = -correlation,
        };
    }
}
