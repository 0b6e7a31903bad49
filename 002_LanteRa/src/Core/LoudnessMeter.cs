namespace LanteRa.Core;

/// <summary>
/// EBU R128 / ITU-R BS.1770-4 compliant loudness measurement engine.
/// Implements K-weighting, channel-weighted gated integration (Block Energy),
/// True Peak via 4x polyphase FIR interpolation, and Loudness Range (LRA) 
/// using L[95] - L[10] variance with Absolute (-70 LUFS) and Delayed Relative Gating.
/// </summary>
public static class LoudnessMeter
{
    /// <summary>
    /// Measures the loudness, true peak, and LRA of a selection or full buffer.
    /// The range is [startSample, endSample). If 'endSample' is negative, it is set
    /// to totalSamples; otherwise it is clamped between startSample and totalSamples.
    /// </summary>
    public static LoudnessResult Measure(
        float[] samples,
        int sampleRate,
        int channels,
        long startSample = 0,
        long endSample = -1)
    {
        // Integer division drops a trailing partial frame, so a buffer whose length is not a
        // multiple of channels ignores its last few values.
        long totalSamples = samples.Length / channels;
        startSample = Math.Clamp(startSample, 0, totalSamples);
        // A negative end means "to the end of the buffer". Otherwise the end is clamped so that
        // end >= start and the length is never negative.
        endSample = endSample < 0 ? totalSamples : Math.Clamp(endSample, startSample, totalSamples);

        // The length is cast to int, so one measurement is limited to int.MaxValue frames.
        int measurementLength = (int)(endSample - startSample);
        if (measurementLength == 0)
        {
            return new LoudnessResult(double.NegativeInfinity, double.NegativeInfinity, 0d);
        }

        // 1. Deinterleave the selected range
        float[][] channelData = Deinterleave(samples, channels, startSample, endSample);

        // 2. Parallel processing of channels:
        double[] perChannelPeak = new double[channels];
        float[][] kWeighted = new float[channels][];

        // Each iteration writes only its own channel slot, so the two result arrays need no
        // locking.
        System.Threading.Tasks.Parallel.For(0, channels, ch =>
        {
            perChannelPeak[ch] = CalculateChannelTruePeak(channelData[ch]);
            kWeighted[ch] = ApplyKWeighting(channelData[ch], sampleRate);
        });

        // Global true peak is max across channels
        double truePeakLinear = 0.0;
        for (int ch = 0; ch < channels; ch++)
        {
            if (perChannelPeak[ch] > truePeakLinear)
            {
                truePeakLinear = perChannelPeak[ch];
            }
        }
        // A fully silent selection has peak 0 and reports -infinity dBTP rather than taking log of
        // zero.
        double truePeakDbtp = truePeakLinear > 0.0 ? 20.0 * Math.Log10(truePeakLinear) : double.NegativeInfinity;

        // 3. Parallel processing of channels: build cumulative sum of squares
        //    into per-channel arrays (concurrent writes to separate arrays are safe).
        double[][] cumSumSq = new double[channels][];
        System.Threading.Tasks.Parallel.For(0, channels, ch =>
        {
            cumSumSq[ch] = BuildCumulativeSumOfSquares(kWeighted[ch]);
        });

        // 4. Calculate Integrated Loudness and LRA using Gating:
        double[] weights = GetChannelWeights(channels);
        // Every channel has the same filtered length, so channel 0 stands for all.
        int kwLength = kWeighted[0].Length;

        // Free kWeighted (no longer needed -- reduces memory pressure on long selections).
        kWeighted = null!;

        // Both the gated and short-term measures read window energies from the prefix sums, so
        // each window costs O(channels) instead of O(window length).
        double integratedLufs = CalculateIntegratedLoudness(cumSumSq, kwLength, sampleRate, weights);

        // 5. Calculate LRA via short-term (3-second) window energies
        double lra = CalculateLra(cumSumSq, kwLength, sampleRate, weights);

        return new LoudnessResult(integratedLufs, truePeakDbtp, lra);
    }
    /// <summary>
    /// Builds a cumulative sum of squares array from a units-squared signal.
    /// Index k stores sum_{i=0..k-1} x[i]^2 (index 0 = 0.0).
    /// </summary>
    private static double[] BuildCumulativeSumOfSquares(float[] kWeighted)
    {
        int n = kWeighted.Length;
        // Sized n + 1 so the energy of samples [s, s + len) is arr[s + len] - arr[s]. For example,
        // the sum over samples 2..4 is arr[5] - arr[2].
        double[] arr = new double[n + 1];
        double cur = 0d;
        for (int i = 0; i < n; i++)
        {
            double v = kWeighted[i];
            cur += v * v;
            arr[i + 1] = cur;
        }
        return arr;
    }

    private static float[][] Deinterleave(float[] samples, int channels, long startSample, long endSample)
    {
        int length = (int)(endSample - startSample);
        float[][] result = new float[channels][];
        for (int ch = 0; ch < channels; ch++)
        {
            result[ch] = new float[length];
        }

        long baseIndex = startSample * channels;
        for (int i = 0; i < length; i++)
        {
            for (int ch = 0; ch < channels; ch++)
            {
                result[ch][i] = samples[baseIndex + (i * channels) + ch];
            }
        }
        return result;
    }

    /// <summary>
    /// Applies K-weighting (descriptor filter + RLB highpass).
    /// </summary>
    private static float[] ApplyKWeighting(float[] input, int sampleRate)
    {
        // Stage 1: Descriptor filter (high-frequency shelf ~1681 Hz, +4 dB)
        var (c_b0, c_b1, c_b2, c_a1, c_a2) = CalcPreFilterCoeffs(sampleRate);
        // The shelf must run before the highpass; the cascade equals K-weighting only in this
        // order at the given coefficients.
        var filteredPre = ApplyBiquad(input, c_b0, c_b1, c_b2, c_a1, c_a2);

        // Stage 2: RLB highpass (~38.1 Hz, cutoff Q=0.5)
        var (h_b0, h_b1, h_b2, h_a1, h_a2) = CalcRlbCoeffs(sampleRate);
        var filteredRlb = ApplyBiquad(filteredPre, h_b0, h_b1, h_b2, h_a1, h_a2);

        return filteredRlb;
    }

    /// <summary>
    /// Direct Form I biquad processor.
    /// </summary>
    private static float[] ApplyBiquad(float[] input, double b0, double b1, double b2, double a1, double a2)
    {
        int n = input.Length;
        float[] output = new float[n];

        double x1 = 0d, x2 = 0d;
        double y1 = 0d, y2 = 0d;

        for (int i = 0; i < n; i++)
        {
            double x0 = input[i];
            // The a-coefficients are normalized by a0, so a0 is taken as 1 and omitted here.
            double y0 = b0 * x0 + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;

            output[i] = (float)y0;

            // Shift states
            x2 = x1;
            x1 = x0;
            y2 = y1;
            y1 = y0;
        }

        return output;
    }

    private static (double b0, double b1, double b2, double a1, double a2) CalcPreFilterCoeffs(double sampleRate)
    {
        const double f0 = 1681.974450955533;
        const double G = 3.999843853973347;     // shelf gain in dB; Vh = 10^(G / 20)
        const double Q = 0.7071752369554196;

        // The coefficients are recomputed per sample rate by bilinear transform, so any rate
        // works, not only 48 kHz.
        double K = Math.Tan(Math.PI * f0 / sampleRate);
        double Vh = Math.Pow(10.0, G / 20.0);
        double Vb = Math.Pow(Vh, 0.4996667741545416);

        double a0 = 1.0 + K / Q + K * K;
        double b0 = (Vh + Vb * K / Q + K * K) / a0;
        double b1 = 2.0 * (K * K - Vh) / a0;
        double b2 = (Vh - Vb * K / Q + K * K) / a0;
        double a1 = 2.0 * (K * K - 1.0) / a0;
        double a2 = (1.0 - K / Q + K * K) / a0;

        return (b0, b1, b2, a1, a2);
    }

    private static (double b0, double b1, double b2, double a1, double a2) CalcRlbCoeffs(double sampleRate)
    {
        const double f0 = 38.13547087602444;
        const double Q = 0.5003270373238773;

        double K = Math.Tan(Math.PI * f0 / sampleRate);
        double a0 = 1.0 + K / Q + K * K;

        double b0 = 1.0 / a0;
        double b1 = -2.0 / a0;
        double b2 = 1.0 / a0;
        double a1 = 2.0 * (K * K - 1.0) / a0;
        double a2 = (1.0 - K / Q + K * K) / a0;

        return (b0, b1, b2, a1, a2);
    }

    /// <summary>
    /// Returns standard speaker weightings for EBU R128 (5.1/7.1).
    /// </summary>
    private static double[] GetChannelWeights(int channels)
    {
        // Weights are matched by channel index, so the layout order matters. At 6 channels, index
        // 3 gets weight 0 and is left out of loudness. A count of 7, or any count above 8, falls
        // to all ones.
        return channels switch
        {
            1 => new double[] { 1.0 },
            2 => new double[] { 1.0, 1.0 },
            3 => new double[] { 1.0, 1.0, 1.0 },
            4 => new double[] { 1.0, 1.0, 1.4142135623730951, 1.4142135623730951 },
            5 => new double[] { 1.0, 1.0, 1.0, 1.4142135623730951, 1.4142135623730951 },
            6 => new double[] { 1.0, 1.0, 1.0, 0.0, 1.4142135623730951, 1.4142135623730951 },
            8 => new double[] { 1.0, 1.0, 1.0, 0.0, 1.4142135623730951, 1.4142135623730951, 1.4142135623730951, 1.4142135623730951 },
            _ => DefaultAllOnes(channels)
        };

        static double[] DefaultAllOnes(int n)
        {
            double[] res = new double[n];
            for (int i = 0; i < n; i++) res[i] = 1.0;
            return res;
        }
    }

    /// <summary>
    /// Calculates Integrated Loudness (ITU-R BS.1770-4 Gating / EBU R128).
    /// </summary>
    private static double CalculateIntegratedLoudness(
        double[][] cumSumSq, int totalSamples, int sampleRate, double[] weights)
    {
        int numCh = cumSumSq.Length;

        // At 48 kHz a block is 19200 samples and a step is 4800, which gives 75% overlap. One
        // second of audio gives (48000 - 19200) / 4800 + 1 = 7 blocks.
        int blockLen = (int)(0.4 * sampleRate);
        int stepLen = (int)(0.1 * sampleRate);
        if (totalSamples < blockLen)
        {
            // Audio is shorter than 400 ms; fallback to simple instantaneous loudness over entire selection
            return CalculateUngatedLoudness(cumSumSq, totalSamples, weights);
        }

        int numBlocks = (totalSamples - blockLen) / stepLen + 1;
        double[][] blockEnergies = new double[numBlocks][];
        double[] blockLoudness = new double[numBlocks];

        for (int b = 0; b < numBlocks; b++)
        {
            int startIdx = b * stepLen;
            double[] energies = new double[numCh];
            double weightedSum = 0d;

            for (int ch = 0; ch < numCh; ch++)
            {
                double sum = cumSumSq[ch][startIdx + blockLen] - cumSumSq[ch][startIdx];
                double meanSq = sum / blockLen;
                energies[ch] = meanSq;
                weightedSum += weights[ch] * meanSq;
            }

            blockEnergies[b] = energies;
            // The -0.691 offset is part of the loudness formula. A silent block becomes -infinity
            // and is always removed by the -70 gate.
            blockLoudness[b] = weightedSum > 0d ? -0.691 + 10.0 * Math.Log10(weightedSum) : double.NegativeInfinity;
        }

        // Step 1: Absolute Gating at -70 LUFS
        var absoluteGatedBlocks = new List<int>();
        for (int b = 0; b < blockLoudness.Length; b++)
        {
            if (blockLoudness[b] > -70.0)
            {
                absoluteGatedBlocks.Add(b);
            }
        }

        if (absoluteGatedBlocks.Count == 0)
        {
            return double.NegativeInfinity;
        }

        // Calculate ungated mean energy over blocks surviving Absolute Gating
        double[] sumEnergiesAbsolute = new double[numCh];
        foreach (var b in absoluteGatedBlocks)
        {
            for (int ch = 0; ch < numCh; ch++)
            {
                sumEnergiesAbsolute[ch] += blockEnergies[b][ch];
            }
        }

        double weightedSumAbsolute = 0d;
        for (int ch = 0; ch < numCh; ch++)
        {
            weightedSumAbsolute += weights[ch] * sumEnergiesAbsolute[ch] / absoluteGatedBlocks.Count;
        }

        // The relative threshold comes from the mean energy of the blocks that pass the absolute
        // gate, not from the mean of their LUFS values.
        double relativeThreshold = (weightedSumAbsolute > 0d
            ? -0.691 + 10.0 * Math.Log10(weightedSumAbsolute)
            : double.NegativeInfinity) - 10.0;

        // Step 2: Relative Gating at relativeThreshold (-10 LU below ungated absolute mean)
        var relativeGatedBlocks = new List<int>();
        foreach (var b in absoluteGatedBlocks)
        {
            if (blockLoudness[b] > relativeThreshold)
            {
                relativeGatedBlocks.Add(b);
            }
        }

        if (relativeGatedBlocks.Count == 0)
        {
            return double.NegativeInfinity;
        }

        // Integrated loudness is mean energy across blocks surviving BOTH absolute and relative gating
        double[] sumEnergiesRelative = new double[numCh];
        foreach (var b in relativeGatedBlocks)
        {
            for (int ch = 0; ch < numCh; ch++)
            {
                sumEnergiesRelative[ch] += blockEnergies[b][ch];
            }
        }

        double weightedSumRelative = 0d;
        for (int ch = 0; ch < numCh; ch++)
        {
            weightedSumRelative += weights[ch] * sumEnergiesRelative[ch] / relativeGatedBlocks.Count;
        }

        if (weightedSumRelative <= 0)
        {
            return double.NegativeInfinity;
        }

        return -0.691 + 10.0 * Math.Log10(weightedSumRelative);
    }

    private static double CalculateUngatedLoudness(double[][] cumSumSq, int length, double[] weights)
    {
        int numCh = cumSumSq.Length;
        double weightedSum = 0d;
        for (int ch = 0; ch < numCh; ch++)
        {
            double sum = cumSumSq[ch][length] - cumSumSq[ch][0];
            weightedSum += weights[ch] * sum / length;
        }
        if (weightedSum <= 0) return double.NegativeInfinity;
        return -0.691 + 10.0 * Math.Log10(weightedSum);
    }

    /// <summary>
    /// Calculates LRA based on EBU Tech 3342 (L[95] - L[10]) using delayed relative gating.
    /// </summary>
    private static double CalculateLra(
        double[][] cumSumSq, int totalSamples, int sampleRate, double[] weights)
    {
        int numCh = cumSumSq.Length;

        // At 48 kHz a window is 144000 samples, stepped every 4800. Selections under 3 s report an
        // LRA of 0.
        int windowLen = 3 * sampleRate;
        int stepLen = (int)(0.1 * sampleRate);

        if (totalSamples < windowLen)
        {
            return 0.0;
        }

        int numWindows = (totalSamples - windowLen) / stepLen + 1;
        var stBlocks = new List<double>(numWindows);

        for (int w = 0; w < numWindows; w++)
        {
            int startIdx = w * stepLen;
            double weightedSum = 0d;

            for (int ch = 0; ch < numCh; ch++)
            {
                double sum = cumSumSq[ch][startIdx + windowLen] - cumSumSq[ch][startIdx];
                double meanSq = sum / windowLen;
                weightedSum += weights[ch] * meanSq;
            }

            stBlocks.Add(weightedSum > 0d ? -0.691 + 10.0 * Math.Log10(weightedSum) : double.NegativeInfinity);
        }

        // Apply Absolute Gating at -70 LUFS
        var absoluteGatedBlocks = stBlocks.Where(l => l > -70.0).ToList();

        if (absoluteGatedBlocks.Count < 2)
        {
            return 0.0;
        }

        // Relative gating: compute energy average of valid blocks
        double meanEnergy = absoluteGatedBlocks.Average(l => Math.Pow(10.0, (l + 0.691) / 10.0));
        
        // Delayed relative gate is usually defined as Mean Energy - 20 LU for LRA
        double gammaR = -0.691 + 10.0 * Math.Log10(meanEnergy) - 20.0;

        var relativeGatedBlocks = absoluteGatedBlocks.Where(l => l > gammaR).OrderBy(l => l).ToList();

        if (relativeGatedBlocks.Count < 2)
        {
            return 0.0;
        }

        // EBU Tech 3342 nearest-rank interpolation
        int i10 = Math.Max(0, (int)Math.Ceiling(relativeGatedBlocks.Count * 0.10) - 1);
        int i95 = Math.Min(relativeGatedBlocks.Count - 1, (int)Math.Ceiling(relativeGatedBlocks.Count * 0.95) - 1);

        return relativeGatedBlocks[i95] - relativeGatedBlocks[i10];
    }

    // Calculates true peak for a single channel using a 4x polyphase FIR filter (48 taps).
    private static readonly double[][] TruePeakCoeffs = new[]
    {
        new[] { 0.0017089843750, 0.0109863281250, -0.0196533203125, 0.0332031250000, -0.0594482421875, 0.1373291015625, 0.9721679687500, -0.1022949218750, 0.0476074218750, -0.0266113281250, 0.0148925781250, -0.0083007812500 },
        new[] { -0.0291748046875, 0.0292968750000, -0.0517578125000, 0.0891113281250, -0.1665039062500, 0.4650878906250, 0.7797851562500, -0.2003173828125, 0.1015625000000, -0.0582275390625, 0.0330810546875, -0.0189208984375 },
        new[] { -0.0189208984375, 0.0330810546875, -0.0582275390625, 0.1015625000000, -0.2003173828125, 0.7797851562500, 0.4650878906250, -0.1665039062500, 0.0891113281250, -0.0517578125000, 0.0292968750000, -0.0291748046875 },
        new[] { -0.0083007812500, 0.0148925781250, -0.0266113281250, 0.0476074218750, -0.1022949218750, 0.9721679687500, 0.1373291015625, -0.0594482421875, 0.0332031250000, -0.0196533203125, 0.0109863281250, 0.0017089843750 }
    };

    /// <summary>
    /// History starts at zero, so the first 11 interpolated outputs ramp in from silence.
    /// </summary>
    private static double CalculateChannelTruePeak(float[] input)
    {
        int n = input.Length;
        double maxPeak = 0d;

        // Circular buffer of size 12 to hold input history
        double[] buffer = new double[24]; // Double-sized to avoid wrap-around modulo calculations
        int bufferIndex = 0;

        // Flattened coefficient set for faster cache locality
        double[] flatCoeffs = new double[48];
        for (int ph = 0; ph < 4; ph++)
        {
            for (int t = 0; t < 12; t++)
            {
                flatCoeffs[ph * 12 + t] = TruePeakCoeffs[ph][t];
            }
        }

        for (int i = 0; i < n; i++)
        {
            double sample = input[i];
            buffer[bufferIndex] = sample;
            buffer[bufferIndex + 12] = sample;

            int currentOffset = bufferIndex + 12;

            // Four phases per input sample produce 4x oversampling. The peak is the largest
            // absolute value among all interpolated points.
            for (int phase = 0; phase < 4; phase++)
            {
                int coeffOffset = phase * 12;

                double sum = 0d;
                for (int t = 0; t < 12; t++)
                {
                    sum += flatCoeffs[coeffOffset + t] * buffer[currentOffset - t];
                }

                double absVal = Math.Abs(sum);
                if (absVal > maxPeak)
                {
                    maxPeak = absVal;
                }
            }

            bufferIndex++;
            if (bufferIndex == 12)
            {
                bufferIndex = 0;
            }
        }

        return maxPeak;
    }

    public record LoudnessResult(double IntegratedLufs, double TruePeakDbtp, double Lra);
}
