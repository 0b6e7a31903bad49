/*
 * Holds an audio clip in memory as one interleaved float array with its format and file details,
 * and raises change notifications so bound views refresh. TotalSamples and Duration are computed
 * on each read from the array length, channel count and sample rate, so the setters they depend on
 * also announce them. Mipmap is created once with the document and never replaced.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using LanteRa.Core;

namespace LanteRa.Models;

/// <summary>
/// 音声ドキュメント（編集中の音声データ。全サンプルをメモリ保持）
/// </summary>
public class AudioDocument : INotifyPropertyChanged
{
    private float[] _samples = [];
    private int _sampleRate;
    private int _channels;
    private int _bitsPerSample;
    private string _filePath = string.Empty;
    private string _fileName = string.Empty;
    private bool _isModified;
    private AudioFormat _sourceFormat;

    /// <summary>インターリーブ済みサンプル配列。</summary>
    public float[] Samples
    {
        get => _samples;
        // Both derived values depend on the array length, so they are announced here too; the
        // array is stored by reference.
        set { _samples = value; OnPropertyChanged(); OnPropertyChanged(nameof(TotalSamples)); OnPropertyChanged(nameof(Duration)); }
    }

    /// <summary>
    /// 波形描画用のピークマップ。
    /// </summary>
    public PeakMipmap Mipmap { get; } = new();

    public int SampleRate
    {
        get => _sampleRate;
        // Only Duration divides by the rate, so TotalSamples is not announced.
        set { _sampleRate = value; OnPropertyChanged(); OnPropertyChanged(nameof(Duration)); }
    }

    public int Channels
    {
        get => _channels;
        // Both derived values divide by the channel count; with 2 channels, a 96000-element array
        // gives 48000 samples per channel.
        set { _channels = value; OnPropertyChanged(); OnPropertyChanged(nameof(TotalSamples)); OnPropertyChanged(nameof(Duration)); }
    }

    public int BitsPerSample
    {
        get => _bitsPerSample;
        set { _bitsPerSample = value; OnPropertyChanged(); }
    }

    public string FilePath
    {
        get => _filePath;
        // FileName is cached here, so it only follows FilePath through this setter.
        set { _filePath = value; _fileName = Path.GetFileName(value); OnPropertyChanged(); OnPropertyChanged(nameof(FileName)); }
    }

    public string FileName => _fileName;

    public bool HasFile => !string.IsNullOrEmpty(_filePath);

    public AudioFormat SourceFormat
    {
        get => _sourceFormat;
        set { _sourceFormat = value; OnPropertyChanged(); }
    }

    public bool IsModified
    {
        get => _isModified;
        set { _isModified = value; OnPropertyChanged(); }
    }

    /// <summary>1チャンネルあたりのサンプル数。</summary>
    public long TotalSamples => Channels > 0 ? Samples.Length / Channels : 0;

    /// <summary>再生時間（秒）。</summary>
    public double Duration => SampleRate > 0 && Channels > 0
        ? (double)Samples.Length / Channels / SampleRate
        : 0;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // With no argument, the caller's member name fills propertyName, so each setter announces
        // itself.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
