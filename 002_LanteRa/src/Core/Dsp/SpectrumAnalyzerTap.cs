using System;
using System.Threading;

namespace LanteRa.Core.Dsp
{
    /// <summary>
    /// Lock-free circular buffer of the most recent samples passing through
    /// a realtime effect chain. The audio thread writes the samples; the UI
    /// thread reads a "snapshot" via <see cref="TryGetSnapshot"/> and feeds
    /// it to <see cref="FftProcessor"/> each tick.
    ///
    /// The buffer is sized to hold at least one full FFT window. <c>Active</c>
    /// gates writes so the audio thread only spends time feeding the tap
    /// while the UI is actually drawing a spectrum.
    /// </summary>
    public sealed class SpectrumAnalyzerTap
    {
        private readonly float[] _ring;
        /// <summary>
        /// Valid as a mask only because the ring size is a power of two; e.g. fftSize 1024 gives a
        /// ring of 2048 and a mask of 2047.
        /// </summary>
        private readonly int _mask;
        /// <summary>
        /// A monotonic count of frames ever written; it wraps into the ring only through the mask.
        /// </summary>
        private long _writePos;
        private int _active;

        /// <summary>Window size (in samples) used by the consumer FFT.
        /// The ring buffer is twice this size.</summary>
        public int FftSize { get; }

        /// <summary>True when the UI is actively rendering the spectrum.</summary>
        public bool Active
        {
            get => Interlocked.CompareExchange(ref _active, 0, 0) != 0;
            set => Interlocked.Exchange(ref _active, value ? 1 : 0);
        }

        public SpectrumAnalyzerTap(int fftSize)
        {
            // The mask indexing needs a power of two; e.g. 1000 is rejected.
            if (fftSize <= 0 || (fftSize & (fftSize - 1)) != 0)
                throw new ArgumentException("fftSize must be a positive power of two", nameof(fftSize));

            FftSize = fftSize;
            // A ring twice the window keeps the most recent window intact while the writer keeps
            // advancing.
            int ringSize = fftSize * 2;
            _ring = new float[ringSize];
            _mask = ringSize - 1;
        }

        /// <summary>
        /// Audio-thread write. Caller passes the same interleaved buffer
        /// it just modified at the end of its Process() chain. Mono-mixing
        /// is performed here when channels &gt; 1 so the FFT consumer can
        /// work on a single linear stream.
        /// </summary>
        public void Push(ReadOnlySpan<float> interleaved, int channels)
        {
            // Inactive taps return at once, so the audio thread does no work when no spectrum is
            // shown.
            if (Interlocked.CompareExchange(ref _active, 0, 0) == 0) return;
            if (channels <= 0) return;

            int frameCount = interleaved.Length / channels;
            // Only the audio thread writes _writePos, so a local copy published at the end is
            // enough.
            long wp = Volatile.Read(ref _writePos);

            if (channels == 1)
            {
                for (int i = 0; i < frameCount; i++)
                {
                    _ring[(int)(wp & _mask)] = interleaved[i];
                    wp++;
                }
            }
            else
            {
                // Channels are averaged, not summed, so the mix stays within each channel's range;
                // e.g. stereo L=1, R=0 gives 0.5.
                float invCh = 1.0f / channels;
                for (int f = 0; f < frameCount; f++)
                {
                    int baseSample = f * channels;
                    float sum = 0;
                    for (int ch = 0; ch < channels; ch++)
                        sum += interleaved[baseSample + ch];
                    _ring[(int)(wp & _mask)] = sum * invCh;
                    wp++;
                }
            }

            // The new position is published only after the samples are written, so a reader never
            // indexes unwritten slots ahead of it.
            Volatile.Write(ref _writePos, wp);
        }

        /// <summary>
        /// UI-thread snapshot read. Copies the most recent
        /// <see cref="FftSize"/> samples into <paramref name="dst"/> in
        /// chronological order (oldest first). Returns false if
        /// <paramref name="dst"/> is too small or the tap is inactive;
        /// before a full window has been written the front is zero-padded.
        /// Caller owns <paramref name="dst"/> and reuses it
        /// across calls to avoid GC pressure per FFT frame.
        /// </summary>
        public bool TryGetSnapshot(float[] dst)
        {
            if (dst.Length < FftSize) return false;
            // An inactive tap fills no data and leaves dst unchanged.
            if (Interlocked.CompareExchange(ref _active, 0, 0) == 0) return false;

            long wp = Volatile.Read(ref _writePos);
            // If the writer laps the reader during the copy, the snapshot can mix old and new
            // samples; this is tolerated for display use.
            long readStart = wp - FftSize;

            // Fewer than FftSize samples written so far.
            if (readStart < 0)
            {
                // Pad the front with zeros so the FFT still sees a buffer
                // of size FftSize (Hann window attenuates the start anyway).
                int available = (int)wp;
                // E.g. FftSize 1024 with 300 written gives 724 leading zeros.
                int padding = FftSize - available;
                Array.Clear(dst, 0, padding);
                for (int i = 0; i < available; i++)
                    dst[padding + i] = _ring[i & _mask];
                return true;
            }

            for (int i = 0; i < FftSize; i++)
                dst[i] = _ring[(int)((readStart + i) & _mask)];

            return true;
        }

        /// <summary>Reset the buffer (called when playback stops or position
        /// is reset). Cheaper than re-allocating.</summary>
        public void Reset()
        {
            // Reset races with a concurrent Push; it is meant to be called when audio is stopped.
            Volatile.Write(ref _writePos, 0L);
            Array.Clear(_ring, 0, _ring.Length);
        }
    }
}
