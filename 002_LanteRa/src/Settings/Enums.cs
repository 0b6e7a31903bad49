/*
 * Settings choices for the playback mode and the fade curve shape.
 */
namespace LanteRa.Settings;

public enum PlaybackMode { Native, Resample }
public enum FadeCurveType { Linear, Logarithmic, SCurve }
