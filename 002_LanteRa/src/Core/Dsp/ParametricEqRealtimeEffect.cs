using System;

namespace LanteRa.Core.Dsp
{
    /// <summary>
    /// Realtime 8-band parametric EQ effect. Coefficient updates from the UI
    /// thread are applied lock-free: the <c>_coeffs</c> array is replaced
    /// atomically (reference swap), so the audio thread may see either pre-
    /// or post-update coefficients but never an inconsistent mix.
    /// </summary>
    public sealed class ParametricEqRealtimeEffect : IRealtimeEffect
    {
        private readonly int _channels;
        private readonly double _sampleRate;
        private readonly BiquadFilter[,] _filters;
        /// <summary>
        /// Volatile, so a swapped array reference is published to the audio thread without a lock.
        /// Entries in a published array are never written again.
        /// </summary>
        private volatile BiquadCoeffs[] _coeffs;
        private volatile bool _bypass;

        public int BandCount => _coeffs.Length;
        public int Channels => _channels;
        public bool Bypass
        {
            get => _bypass;
            set => _bypass = value;
        }

        public ParametricEqRealtimeEffect(
            int channels,
            double sampleRate,
            EqBandSettings[] initialBands)
        {
            if (channels <= 0) throw new ArgumentException("channels must be > 0", nameof(channels));
            if (sampleRate <= 0) throw new ArgumentException("sampleRate must be > 0", nameof(sampleRate));

            _channels = channels;
            _sampleRate = sampleRate;
            _coeffs = new BiquadCoeffs[initialBands.Length];
            for (int b = 0; b < initialBands.Length; b++)
                _coeffs[b] = initialBands[b].ComputeCoeffs(sampleRate);

            _filters = new BiquadFilter[channels, initialBands.Length];
            for (int ch = 0; ch < channels; ch++)
                for (int b = 0; b < initialBands.Length; b++)
                    _filters[ch, b] = new BiquadFilter();
        }

        /// <summary>Update one band's coefficients; safe to call from the UI thread.</summary>
        public void UpdateBand(int index, EqBandSettings band)
        {
            // An out-of-range index is silently ignored.
            if (index < 0 || index >= _coeffs.Length) return;
            // Re-allocate the array so the audio thread sees a consistent snapshot.
            var updated = (BiquadCoeffs[])_coeffs.Clone();
            updated[index] = band.ComputeCoeffs(_sampleRate);
            _coeffs = updated;
        }

        /// <summary>Update coefficients for all bands at once.</summary>
        public void UpdateAllBands(EqBandSettings[] bands)
        {
            // A different band count is silently ignored, because the filter state array is sized
            // once in the constructor.
            if (bands.Length != _coeffs.Length) return;
            var updated = new BiquadCoeffs[bands.Length];
            for (int b = 0; b < bands.Length; b++)
                updated[b] = bands[b].ComputeCoeffs(_sampleRate);
            _coeffs = updated;
        }

        public void Process(Span<float> samples, int channels)
        {
            // A buffer whose channel count differs from the constructor's is passed through
            // unchanged rather than indexing outside the filter array.
            if (_bypass || channels != _channels) return;
            // Held in a local so every sample in this buffer uses the same coefficient set.
            var coeffs = _coeffs; // snapshot once per buffer
            int bandCount = coeffs.Length;
            int frameCount = samples.Length / channels;
            for (int frame = 0; frame < frameCount; frame++)
            {
                int baseSample = frame * channels;
                for (int ch = 0; ch < channels; ch++)
                {
                    float v = samples[baseSample + ch];
                    for (int b = 0; b < bandCount; b++)
                        v = _filters[ch, b].Process(v, in coeffs[b]);
                    samples[baseSample + ch] = v;
                }
            }
        }

        public void Reset()
        {
            // Only filter state is cleared; the coefficients stay as they are.
            for (int ch = 0; ch < _channels; ch++)
                for (int b = 0; b < _coeffs.Length; b++)
                    _filters[ch, b].Reset();
        }
    }
}
