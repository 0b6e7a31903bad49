using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace LanteRa.Core.Dsp;

/// <summary>
/// Provides multi-threaded parallel audio convolution reverberation directly matching real-time engine definitions.
/// Segments large audio paths into fixed independent sections, distributing them among parallel threads.
/// </summary>
public static class ConvolutionReverbService
{
    /// <summary>Safety/Testing override to forcibly bypass chunking behavior.</summary>
    public static bool DisableChunking { get; set; } = false;

    /// <summary>
    /// Applies high-fidelity multi-threaded convolution directly using matched execution structure as <seealso cref="ConvolutionReverbProcessor"/>.
    /// </summary>
    public static float[] Apply(float[] samples, int channels, int sampleRate, ReverbSettings settings, IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        // For empty input, the same array is returned, not a copy.
        if (samples.Length == 0 || channels <= 0) return samples;

        long srcFrames = samples.Length / channels;
        
        // 1. Read IR length using the actual processor instance creation model to guarantee identical sizes
        int irLength;
        // This processor exists only to measure the IR length, so that the chunk sizes match the
        // processors that do the rendering.
        using (var tempProc = new ConvolutionReverbProcessor(channels, sampleRate) { SynchronousMode = true, OverrideBlockSize = 8192, Decay = settings.Decay })
        {
            tempProc.LoadIR(settings.IrPath);
            irLength = tempProc.IrLengthSamples;
        }

        // The output is lengthened by the IR plus the pre-delay, so the whole reverb tail fits.
        // For example, 20 ms at 48000 Hz adds 960 frames.
        int predelaySamples = (int)Math.Ceiling(settings.PreDelayMs * 0.001 * sampleRate);
        int tailSamples = irLength + predelaySamples;
        long dstFrames = srcFrames + tailSamples;

        // 2. Determine ideal number of chunks based on physical machine cores
        int maxThreads = Math.Min(Environment.ProcessorCount, 8);
        // A chunk must be much longer than its tail overlap, or the repeated warm-up work
        // outweighs the gain from running in parallel.
        long minChunkSize = tailSamples * 4L; // At least 4x tail size to justify thread context switch
        int actualChunks = (int)Math.Max(1L, Math.Min(maxThreads, srcFrames / Math.Max(1L, minChunkSize)));

        // 3. Fallback to single-thread block processing (this natively handles tail and drains all DSP processors fully)
        if (actualChunks <= 1 || DisableChunking)
        {
            return ApplySingleThread(samples, channels, sampleRate, settings, irLength, tailSamples, progress, cancel);
        }

        // --- MULTI-THREADED PARALLEL CHUNKED CONVOLUTION ---
        float[][] chunkOutputs = new float[actualChunks][];
        
        // Each chunk counts one tail's worth of extra frames, either as warm-up prepended before
        // it or as the final tail. The sizes below subtract those frames back out, so the owned
        // sizes add up to srcFrames.
        long totalProcessFrames = srcFrames + (long)actualChunks * tailSamples;
        long baseOwnedSize = totalProcessFrames / actualChunks;
        long remainder = totalProcessFrames % actualChunks;

        long[] chunkOwnedStart = new long[actualChunks];
        long[] chunkOwnedSize = new long[actualChunks];

        long offsetSum = 0;
        for (int c = 0; c < actualChunks; c++)
        {
            long size;
            // Chunk 0 takes the remainder and has no warm-up, so it owns its full base share.
            if (c == 0)
                size = baseOwnedSize + remainder;
            else if (c == actualChunks - 1)
                size = baseOwnedSize - 2L * tailSamples; // Since padding is added at the end only
            else
                size = baseOwnedSize - tailSamples;      // Since padding is added at the beginning only

            chunkOwnedStart[c] = offsetSum;
            chunkOwnedSize[c] = size;
            offsetSum += size;
        }

        long progressDone = 0;
        object progressLock = new object();

        try
        {
            // Chunks run independently. Each later chunk rebuilds the reverb state by convolving
            // tailSamples of the preceding input before its owned range begins.
            Parallel.For(0, actualChunks, c =>
            {
                cancel.ThrowIfCancellationRequested();

                bool isLastChunk = (c == actualChunks - 1);
                long myOwnedStart = chunkOwnedStart[c];
                long myOwnedSize = chunkOwnedSize[c];

                // Calculate overlap/padding processing ranges
                long processStart = (c == 0) ? 0L : (myOwnedStart - tailSamples);
                // These are warm-up frames. Their output is discarded, and the preceding chunk
                // produces those frames instead.
                long prependCount = myOwnedStart - processStart;
                long processEnd = myOwnedStart + myOwnedSize + (isLastChunk ? tailSamples : 0L);
                long processSize = processEnd - processStart;

                // Extract padded chunk buffer
                float[] chunkBuffer = new float[processSize * channels];
                // The owned range plus the warm-up frames is copied from the source. The last
                // chunk's extra tail space stays at zero, so the reverb can ring out.
                Array.Copy(samples, processStart * channels, chunkBuffer, 0, (prependCount + myOwnedSize) * channels);

                // Every chunk builds its own processor, because convolution state cannot be shared
                // between threads.
                using var proc = new ConvolutionReverbProcessor(channels, sampleRate)
                {
                    SynchronousMode   = true,
                    OverrideBlockSize = 8192,
                    PreDelayMs        = settings.PreDelayMs,
                    DryGain           = settings.DryDb > -39.5f ? DbToLinear(settings.DryDb) : 0f,
                    WetGain           = DbToLinear(settings.WetDb),
                    WetEnabled        = settings.WetDb > -39.5f,
                    Decay             = settings.Decay
                };
                proc.LoadIR(settings.IrPath);

                long cursor = 0;
                while (cursor < processSize)
                {
                    cancel.ThrowIfCancellationRequested();

                    // Each block is capped at 16384 frames, which keeps the int offsets below from
                    // overflowing within a chunk.
                    int currentBlock = (int)Math.Min(16384L, processSize - cursor);
                    int offset = (int)(cursor * channels);
                    int count = currentBlock * channels;

                    proc.Process(chunkBuffer.AsSpan(offset, count), channels);
                    cursor += currentBlock;

                    if (progress != null)
                    {
                        // Parallel threads share progressDone, so both the update and the report
                        // happen under the lock.
                        lock (progressLock)
                        {
                            progressDone += currentBlock;
                            progress.Report((double)progressDone / totalProcessFrames);
                        }
                    }
                }

                // Retention: after convolving pre-padded buffer, we completely drop the pre-padded |prependCount| frames.
                long chunkOutputFrames = myOwnedSize + (isLastChunk ? tailSamples : 0L);

                chunkOutputs[c] = new float[chunkOutputFrames * channels];
                // Crop the convolved processSize, picking exactly from prependCount to (prependCount + chunkOutputFrames)
                Array.Copy(chunkBuffer, prependCount * channels, chunkOutputs[c], 0, chunkOutputFrames * channels);
            });
        }
        catch (AggregateException ag) when (ag.InnerException is OperationCanceledException)
        {
            // The cancellation is rethrown unwrapped, so callers see OperationCanceledException
            // just as in the single-thread path.
            throw ag.InnerException;
        }

        // Reassemble chunks into a single continuous output array
        float[] finalOutput = new float[dstFrames * channels];
        long pasteCursor = 0;
        for (int c = 0; c < actualChunks; c++)
        {
            // Chunks are pasted in order. Their owned ranges are contiguous and the last chunk
            // includes the tail, so the total fills dstFrames exactly.
            Array.Copy(chunkOutputs[c], 0, finalOutput, pasteCursor, chunkOutputs[c].Length);
            pasteCursor += chunkOutputs[c].Length;
        }

        return finalOutput;
    }

    private static float[] ApplySingleThread(float[] samples, int channels, int sampleRate, ReverbSettings settings, int irLength, int tailSamples, IProgress<double>? progress, CancellationToken cancel)
    {
        using var processor = new ConvolutionReverbProcessor(channels, sampleRate)
        {
            SynchronousMode = true,
            OverrideBlockSize = 8192,
            PreDelayMs = settings.PreDelayMs,
            DryGain = settings.DryDb > -39.5f ? DbToLinear(settings.DryDb) : 0f,
            WetGain = DbToLinear(settings.WetDb),
            WetEnabled = settings.WetDb > -39.5f,
            Decay = settings.Decay
        };
        processor.LoadIR(settings.IrPath);

        // A trailing partial frame is dropped from the frame count, but the Array.Copy below still
        // copies every sample.
        long dstFrames = (long)(samples.Length / channels) + tailSamples;
        float[] output = new float[dstFrames * channels];
        Array.Copy(samples, output, samples.Length);

        long cursor = 0;
        // Processing runs through the zero-filled tail, so the convolution drains fully into the
        // output.
        while (cursor < dstFrames)
        {
            cancel.ThrowIfCancellationRequested();

            int currentBlock = (int)Math.Min(16384L, dstFrames - cursor);
            int offset = (int)(cursor * channels);
            int count = currentBlock * channels;
            processor.Process(output.AsSpan(offset, count), channels);
            cursor += currentBlock;

            if (progress != null)
            {
                progress.Report((double)cursor / dstFrames);
            }
        }

        return output;
    }

    private static float DbToLinear(float db)
    {
        return (float)Math.Pow(10.0, db / 20.0);
    }
}
