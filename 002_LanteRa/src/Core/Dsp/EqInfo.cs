/*
 * Declares the EQ band shapes and a contract for realtime effects that process float sample spans
 * with a channel count and can be bypassed or reset.
 */
using System;

namespace LanteRa.Core.Dsp;

public enum EqBandType { Highpass, LowShelf, Bell, HighShelf, Lowpass }

public interface IRealtimeEffect
{
    void Process(Span<float> samples, int channels);
    bool Bypass { get; set; }
    void Reset();
}
