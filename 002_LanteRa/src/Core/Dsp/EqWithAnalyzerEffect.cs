using System;
using System.Threading;

namespace LanteRa.Core.Dsp
{
    /// <summary>
    /// Wraps a <see cref="ParametricEqRealtimeEffect"/> and a shared
    /// <see cref="SpectrumAnalyzerTap"/> so the caller can pick whether the
    /// analyzer snapshot reflects the signal before EQ (input) or after
    /// (output) via a single flag.
    ///
    /// Compared to fanning the same signal into two separate
    /// SpectrumAnalyzerTap instances (one pre, one post), only one tap
    /// is fed per buffer.
    /// </summary>
    public sealed class EqWithAnalyzerEffect : IRealtimeEffect
    {
        private readonly ParametricEqRealtimeEffect _eq;
        private readonly SpectrumAnalyzerTap _tap;

        /// <summary>The EQ effect; expose so the caller can read Bypass,
        /// filter coefficients, etc.</summary>
        public ParametricEqRealtimeEffect Eq => _eq;

        /// <summary>The analyzer tap; expose so the caller can pass it to
        /// <see cref="SpectrumStripViewModel"/> when wiring up the spectrum
        /// drawing.</summary>
        public SpectrumAnalyzerTap Tap => _tap;

        /// <summary>When true, the analyzer sees the signal AFTER the EQ
        /// runs (output view); when false it sees the BEFORE-EQ signal
        /// (input view). Default = true.</summary>
        public bool TapPost
        {
            // A CompareExchange that swaps 0 for 0 is an atomic read with a full fence.
            get => Interlocked.CompareExchange(ref _tapPost, 0, 0) != 0;
            set => Interlocked.Exchange(ref _tapPost, value ? 1 : 0);
        }

        /// <summary>When true, neither the EQ nor the analyzer tap runs.</summary>
        public bool Bypass { get; set; }

        /// <summary>
        /// Stored as an int so Interlocked can act on it; 1 means the tap sees the post-EQ signal.
        /// </summary>
        private int _tapPost = 1;

        public EqWithAnalyzerEffect(ParametricEqRealtimeEffect eq, SpectrumAnalyzerTap tap)
        {
            _eq = eq ?? throw new ArgumentNullException(nameof(eq));
            _tap = tap ?? throw new ArgumentNullException(nameof(tap));
        }

        public void Process(Span<float> samples, int channels)
        {
            // Under bypass the tap is not fed either, so the spectrum stops updating.
            if (Bypass) return;

            // Read once per buffer, so a flip in the middle of a buffer cannot feed the tap twice
            // or skip it.
            bool post = _tapPost != 0;

            // Pre-EQ tap: feed the original samples before the EQ overwrites them.
            if (!post)
                _tap.Push(samples, channels);

            // Run the EQ (in-place).
            if (!_eq.Bypass)
                _eq.Process(samples, channels);

            // Post-EQ tap: feed the EQ-processed samples.
            if (post)
                _tap.Push(samples, channels);
        }

        /// <summary>
        /// Clears both the filter history and the analyzer ring, so no stale tail bleeds into the
        /// next playback.
        /// </summary>
        public void Reset()
        {
            _eq.Reset();
            _tap.Reset();
        }
    }
}
