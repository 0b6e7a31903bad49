/*
 * Enumerations naming the undoable edit kinds, audio file formats, audio output back ends and loop
 * on/off state.
 */
namespace LanteRa.Core;

public enum UndoActionType { Delete, Insert, Replace, ReplaceAll, VolumeAdjust, FadeIn, FadeOut, Normalize, Silence, Reverse, SwapChannels, DcOffsetRemove, NoiseReduction, HumRemoval, ParametricEq, Compressor, InvertPolarity, ChannelChange, SampleRateChange, StereoPan }
public enum AudioFormat { Wav, Flac, Alac, Dsd }
public enum AudioOutputMode { WaveOut, DirectSound, WasapiShared, WasapiExclusive, Asio }
public enum LoopMode { Off, On }
