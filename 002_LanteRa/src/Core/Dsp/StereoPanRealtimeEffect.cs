/*
 * Rebalances a stereo buffer in place: each input channel gets its own equal-power pan, the two
 * results are summed, and a mid/side stage scales the stereo width. UpdateSettings clamps and
 * stores the values under a lock, and Process copies them under the same lock once per buffer, so
 * one buffer never mixes old and new settings. Only two-channel buffers on a two-channel instance
 * are processed.
 */
using System;

namespace LanteRa.Core.Dsp
{
    /// <summary>
    /// Equal-power pan law with mono/stereo width control. Operates on
    /// stereo buffers in-place; mono or multi-channel buffers are left
    /// untouched.
    /// </summary>
    public sealed class StereoPanRealtimeEffect : IRealtimeEffect
    {
        private readonly int _channels;
        private volatile bool _bypass;
        public bool Bypass { get => _bypass; set => _bypass = value; }

        private readonly object _settingsLock = new object();
        private float _panL = -1f;
        private float _panR = 1f;
        private float _width = 1f;

        public StereoPanRealtimeEffect(int channels)
        {
            if (channels <= 0) throw new ArgumentException("channels must be > 0", nameof(channels));
            _channels = channels;
        }

        public void UpdateSettings(float panL, float panR, float width)
        {
            lock (_settingsLock)
            {
                _panL = Math.Clamp(panL, -1f, 1f);
                _panR = Math.Clamp(panR, -1f, 1f);
                // Negative widths become 0 (mono); there is no upper limit.
                _width = Math.Max(0f, width);
            }
        }

        public void Process(Span<float> samples, int channels)
        {
            if (_bypass || channels != 2 || _channels != 2) return;

            float panL, panR, width;
            lock (_settingsLock) { panL = _panL; panR = _panR; width = _width; }

            // Linear gains from equal-power coefficients.
            double thetaL = (panL + 1.0) * (Math.PI / 4.0);
            double thetaR = (panR + 1.0) * (Math.PI / 4.0);
            // Pan -1..1 maps to an angle of 0..π/2, with cos sent to the left output and sin to
            // the right, so the power sum is 1. The defaults (panL -1, panR 1) give gL_L=1,
            // gL_R=0, gR_L=0 and gR_R=1, which passes audio unchanged. A pan of 0 gives about
            // 0.707 on both sides.
            float gL_L = (float)Math.Cos(thetaL);
            float gL_R = (float)Math.Sin(thetaL);
            float gR_L = (float)Math.Cos(thetaR);
            float gR_R = (float)Math.Sin(thetaR);

            int frames = samples.Length / 2;
            for (int f = 0; f < frames; f++)
            {
                int i = f * 2;
                float l = samples[i];
                float r = samples[i + 1];

                float panned_l = l * gL_L + r * gR_L;
                float panned_r = l * gL_R + r * gR_R;

                float mid  = (panned_l + panned_r) * 0.5f;
                // Width 1 restores the panned pair unchanged, 0 collapses both outputs to mid, and
                // values above 1 widen the image.
                float side = (panned_l - panned_r) * 0.5f * width;

                samples[i]     = mid + side;
                samples[i + 1] = mid - side;
            }
        }

        /// <summary>
        /// Keeps no sample history, so there is nothing to clear.
        /// </summary>
        public void Reset() { }
    }
}
