/*
 * Holds the single open audio document together with its cursor, selection, A/B snapshot and
 * playback state, and exposes them as bindable properties. Every edit follows the same sequence.
 * It stops playback, records the affected samples in an undo entry, replaces or mutates
 * Document.Samples, then calls AfterEdit, which marks the document modified, rebuilds the peak
 * mipmap and hands the new buffer to the audio engine. Undo and Redo replay those entries by
 * action type through the same AfterEdit path. Audio engine callbacks are marshalled through the
 * WPF dispatcher before they touch bound properties. Settings are loaded into the engine at
 * construction and written back after a file loads.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using LanteRa.Core;
using LanteRa.Core.Dsp;
using LanteRa.Models;
using LanteRa.Settings;

namespace LanteRa.ViewModels;

/// <summary>
/// Most setters below raise PropertyChanged without an equality check, so every assignment
/// notifies, even when the value is unchanged.
/// </summary>
public class MainViewModel : INotifyPropertyChanged, IDisposable
{
    private AudioDocument? _document;
    private AudioSelection _selection = new();
    private long _cursorPosition;
    private long _playbackPosition;
    private string _statusText = "";
    /// <summary>
    /// These three fields hold the cursor, normalized selection and loop mode at the moment of a
    /// pause. On resume, TogglePlayPause compares them with the current values to choose between
    /// resuming, restarting, or re-applying the loop range.
    /// </summary>
    private long _cursorAtPause;
    private (long start, long end) _selectionAtPause;
    private LoopMode _loopModeAtPause;
    private bool _isPlaying;
    private string _positionText = "00:00.000";
    private string _playbackPositionText = "00:00.000";
    private string _durationText = "";
    private string _selectionText = "";
    private string _formatText = "";
    private string _playbackFormatText = "";
    private string _recordingFormatText = "";
    private AudioOutputMode _outputMode = AudioOutputMode.WasapiShared;
    private string _busyText = "";
    private bool _disposed;

    public AppSettings Settings { get; set; }

    /// <summary>
    /// The setter detaches from the old document's PropertyChanged before attaching to the new one.
    /// Without that, a replaced document would keep refreshing Title and FormatText. It also raises
    /// every property derived from the document.
    /// </summary>
    public AudioDocument? Document
    {
        get => _document;
        set
        {
            if (_document != null)
            {
                _document.PropertyChanged -= OnDocumentPropertyChanged;
            }

            _document = value;

            if (_document != null)
            {
                _document.PropertyChanged += OnDocumentPropertyChanged;
            }

            OnPropertyChanged();
            OnPropertyChanged(nameof(HasDocument));
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(IsStereo));
            OnPropertyChanged(nameof(IsMono));
            OnPropertyChanged(nameof(Title));
            UpdateFormatText();
        }
    }

    private void OnDocumentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Title is built from these three document properties, so it must be re-raised whenever
        // any of them changes.
        if (e.PropertyName is nameof(AudioDocument.IsModified) or nameof(AudioDocument.FilePath) or nameof(AudioDocument.FileName))
        {
            OnPropertyChanged(nameof(Title));
        }
        // A save to another format or depth shows in the status bar; edits of rate and channels
        // refresh it by hand.
        if (e.PropertyName is nameof(AudioDocument.SourceFormat) or nameof(AudioDocument.BitsPerSample))
        {
            UpdateFormatText();
        }
    }

    public AudioSelection Selection
    {
        get => _selection;
        set
        {
            // Setting a selection always rebuilds SelectionText. With no document, or an empty
            // selection, that text becomes empty.
            _selection = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasSelection));
            UpdateSelectionText();
        }
    }

    public bool HasSelection => _selection.HasSelection;

    public long CursorPosition
    {
        get => _cursorPosition;
        set
        {
            // PositionText follows the cursor; with no document it stays at the zero time string.
            _cursorPosition = value;
            OnPropertyChanged();
            UpdatePositionText();
        }
    }

    public long PlaybackPosition
    {
        get => _playbackPosition;
        // Only the raw position is stored here. OnPositionChanged sets PlaybackPositionText
        // separately from the same value.
        set
        {
            _playbackPosition = value;
            OnPropertyChanged();
        }
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            // IsPaused has no backing field; it is re-raised here so bindings re-read the engine's
            // paused flag whenever IsPlaying changes.
            _isPlaying = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsPaused));
        }
    }

    /// <summary>
    /// Read live from the engine, so it only updates in the UI when IsPlaying or IsPaused is
    /// raised.
    /// </summary>
    public bool IsPaused => AudioEngine.IsPaused;

    public string StatusText
    {
        get => _statusText;
        set { _statusText = value; OnPropertyChanged(); }
    }

    private bool _isBusy;

    public bool IsBusy
    {
        get => _isBusy;
        set { _isBusy = value; OnPropertyChanged(); }
    }

    public string BusyText
    {
        get => _busyText;
        set { _busyText = value; OnPropertyChanged(); }
    }

    public string PositionText
    {
        get => _positionText;
        set { _positionText = value; OnPropertyChanged(); }
    }

    public string PlaybackPositionText
    {
        get => _playbackPositionText;
        set { _playbackPositionText = value; OnPropertyChanged(); }
    }

    public string DurationText
    {
        get => _durationText;
        set { _durationText = value; OnPropertyChanged(); }
    }

    public string SelectionText
    {
        get => _selectionText;
        set { _selectionText = value; OnPropertyChanged(); }
    }

    public string FormatText
    {
        get => _formatText;
        set { _formatText = value; OnPropertyChanged(); }
    }

    public string PlaybackFormatText
    {
        get => _playbackFormatText;
        set { _playbackFormatText = value; OnPropertyChanged(); }
    }

    public string RecordingFormatText
    {
        get => _recordingFormatText;
        set { _recordingFormatText = value; OnPropertyChanged(); }
    }

    public float PlaybackVolume
    {
        // No value is stored here; the engine owns the volume and this property forwards both
        // ways.
        get => AudioEngine.PlaybackVolume;
        set
        {
            AudioEngine.PlaybackVolume = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PlaybackVolumePercent));
        }
    }

    /// <summary>
    /// The cast truncates rather than rounds. For example, 0.755 becomes 75.5 and shows as "75%".
    /// </summary>
    public string PlaybackVolumePercent => $"{(int)(PlaybackVolume * 100)}%";

    public float PlaybackSpeed
    {
        get => AudioEngine.PlaybackSpeed;
        set
        {
            AudioEngine.PlaybackSpeed = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PlaybackSpeedText));
        }
    }

    /// <summary>
    /// Exactly 1.0 shows nothing. Other speeds drop trailing zeros: 1.25 shows "1.25x" and 0.5
    /// shows "0.5x".
    /// </summary>
    public string PlaybackSpeedText => PlaybackSpeed == 1.0f ? "" : $"{PlaybackSpeed:0.##}x";

    private Core.LoopMode _loopMode;

    /// <summary>
    /// The mode is kept here and in the engine. While the engine is playing, the new mode takes
    /// effect at once via ApplyPlaybackState. While paused, the change is picked up on resume by
    /// comparing with _loopModeAtPause.
    /// </summary>
    public Core.LoopMode LoopMode
    {
        get => _loopMode;
        set
        {
            _loopMode = value;
            AudioEngine.LoopMode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(LoopModeText));

            if (AudioEngine.IsPlaying)
            {
                ApplyPlaybackState();
            }
        }
    }

    /// <summary>
    /// The label is empty when looping is off, so the status bar shows nothing in that case.
    /// </summary>
    public string LoopModeText => _loopMode == Core.LoopMode.On ? LocalizationService.GetString("Loop_On") : "";

    public AudioEngine AudioEngine { get; } = new();
    public RecordingEngine RecordingEngine { get; } = new();
    public UndoManager UndoManager { get; } = new();
    public ClipboardManager ClipboardManager { get; } = new();

    public AudioOutputMode OutputMode
    {
        get => _outputMode;
        // Switching output mode stops playback and resets the cursor and selection before the
        // engine's mode changes. The latency offset and device label are then recomputed for the
        // new mode.
        set
        {
            Stop();
            CursorPosition = 0;
            Selection = new();
            _outputMode = value;
            AudioEngine.OutputMode = value;
            UpdatePositionOffset();
            OnPropertyChanged();
            UpdateOutputDeviceText();
        }
    }

    private string _outputDeviceText = "";

    public string OutputDeviceText
    {
        get => _outputDeviceText;
        private set { _outputDeviceText = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// HasDocument and CanEdit test the same condition.
    /// </summary>
    public bool HasDocument => _document != null;
    public bool CanEdit => _document != null;
    /// <summary>
    /// Any document with two or more channels counts as stereo; IsMono is true only for exactly one
    /// channel.
    /// </summary>
    public bool IsStereo => _document is { Channels: >= 2 };
    public bool IsMono => _document is { Channels: 1 };

    private bool _isShowingA;
    /// <summary>
    /// True while the engine plays the snapshot samples in place of the document.
    /// </summary>
    public bool IsShowingA
    {
        get => _isShowingA;
        private set { _isShowingA = value; OnPropertyChanged(); }
    }

    private bool _hasSnapshot;
    public bool HasSnapshot
    {
        get => _hasSnapshot;
        private set { _hasSnapshot = value; OnPropertyChanged(); }
    }

    private bool _hasEditsSinceSnap;
    /// <summary>
    /// Derived in AfterEdit by comparing the undo depth with the depth recorded in SnapA.
    /// </summary>
    public bool HasEditsSinceSnap
    {
        get => _hasEditsSinceSnap;
        private set { _hasEditsSinceSnap = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// These fields form the A side of the A/B comparison: a private copy of the samples, its own
    /// peak mipmap for drawing, the undo depth at snap time, and the channel count and sample rate
    /// at snap time.
    /// </summary>
    private float[]? _snapshotSamples;
    private PeakMipmap? _snapshotMipmap;
    private int _snapUndoCount;
    private (int Channels, int SampleRate) _snapFormat;

    public float[]? SnapshotSamples => _snapshotSamples;
    public PeakMipmap? SnapshotMipmap => _snapshotMipmap;

    /// <summary>
    /// Does nothing without a document. Taking a new snapshot replaces any earlier one.
    /// </summary>
    public void SnapA()
    {
        if (Document == null) return;

        // Switching to playing on B while snapping should return to B first
        if (_isShowingA)
        {
            ShowB();
        }

        // The samples are cloned because effects mutate Document.Samples in place. A shared
        // reference would change along with every later edit.
        _snapshotSamples = (float[])Document.Samples.Clone();
        _snapshotMipmap = new PeakMipmap();
        _snapshotMipmap.Build(_snapshotSamples, Document.Channels);
        // AfterEdit compares against this depth. For example, snapping at depth 3, editing to
        // depth 4 sets HasEditsSinceSnap; undoing back to depth 3 clears it.
        _snapUndoCount = UndoManager.UndoCount;
        _snapFormat = (Document.Channels, Document.SampleRate);
        HasSnapshot = true;
        HasEditsSinceSnap = false;
        StatusText = LocalizationService.GetString("AB_Snapped");
    }

    /// <summary>
    /// Returns quietly when there is no snapshot, A is already showing, or the document format no
    /// longer matches the snapshot.
    /// </summary>
    public void ShowA()
    {
        if (Document == null || _snapshotSamples == null) return;
        if (_isShowingA) return;
        // The engine plays A in the document's format, so a snapshot from before a channel or
        // sample-rate change is not played.
        if (_snapFormat != (Document.Channels, Document.SampleRate)) return;

        // The engine now reads the snapshot array instead of the document buffer. ShowB,
        // ClearSnapshot and AfterEdit all remove this override.
        AudioEngine.SetPlaybackSamplesOverride(_snapshotSamples);
        IsShowingA = true;
        StatusText = LocalizationService.GetString("AB_ShowingA");
    }

    public void ShowB()
    {
        // Only acts while A is showing, so calling it at any other time changes nothing and sets
        // no status text.
        if (Document == null || !_isShowingA) return;

        AudioEngine.SetPlaybackSamplesOverride(null);
        IsShowingA = false;
        StatusText = LocalizationService.GetString("AB_ShowingB");
    }

    public void ClearSnapshot()
    {
        // The engine override is removed through ShowB first, so the engine is not left reading
        // the discarded snapshot.
        if (_isShowingA)
        {
            ShowB();
        }

        // _snapUndoCount and _snapFormat are left as they are. They are only read while a snapshot
        // exists: AfterEdit checks _hasSnapshot and ShowA checks _snapshotSamples.
        _snapshotSamples = null;
        _snapshotMipmap = null;
        HasSnapshot = false;
        HasEditsSinceSnap = false;
        IsShowingA = false;
    }

    private bool _isMonitoring;
    /// <summary>
    /// IsMonitoring and IsRecording are plain bindable flags that other code sets.
    /// </summary>
    public bool IsMonitoring
    {
        get => _isMonitoring;
        set { _isMonitoring = value; OnPropertyChanged(); }
    }

    private bool _isRecording;
    public bool IsRecording
    {
        get => _isRecording;
        set { _isRecording = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// With a document, the title reads app title, a dash, the file name (or the recording label
    /// when there is no file), plus " *" when the document is modified.
    /// </summary>
    public string Title =>
        _document == null
            ? LocalizationService.GetString("App_Title")
            : $"{LocalizationService.GetString("App_Title")} - {(_document.HasFile ? _document.FileName : LocalizationService.GetString("Title_Recording"))}{(_document.IsModified ? " *" : "")}";

    public MainViewModel()
    {
        // Settings are loaded before any engine property is set, because every following line
        // reads from them.
        Settings = SettingsService.Load();

        // A saved WaveOut or DirectSound mode is replaced by WasapiShared; every other saved mode
        // is used as stored.
        var outputMode = Settings.OutputMode is AudioOutputMode.WaveOut or AudioOutputMode.DirectSound
            ? AudioOutputMode.WasapiShared
            : Settings.OutputMode;
        _outputMode = outputMode;
        AudioEngine.OutputMode = outputMode;
        AudioEngine.PlaybackMode = Settings.PlaybackMode;
        AudioEngine.ResampleOutputSampleRate = Settings.ResampleOutputSampleRate;
        AudioEngine.NativeDacMarginMs = Settings.NativeDacMarginMs;

        if (!string.IsNullOrEmpty(Settings.AsioDriverName))
        {
            // Channel offsets are stored per ASIO driver name. The offset for the saved driver is
            // applied before the driver name is assigned.
            if (Settings.AsioOutputChannelOffsets.TryGetValue(Settings.AsioDriverName, out var savedOffset))
            {
                AudioEngine.AsioChannelOffset = savedOffset;
            }
            AudioEngine.AsioDriverName = Settings.AsioDriverName;
        }

        AudioEngine.WasapiOutputDeviceId = Settings.WasapiOutputDeviceId;

        // The latency offset is set once here for the starting mode. StartEngine and the
        // OutputMode setter refresh it later.
        UpdatePositionOffset();
        AudioEngine.PositionChanged += OnPositionChanged;
        AudioEngine.PlaybackStopped += OnPlaybackStopped;
        AudioEngine.PlaybackError += OnPlaybackError;
        AudioEngine.PlaybackWarning += OnPlaybackWarning;
        AudioEngine.PlaybackNotice += OnPlaybackNotice;
        AudioEngine.AsioConfigChanged += OnAsioConfigChanged;
        AudioEngine.AsioWarmupChanged += OnAsioWarmupChanged;
    }

    /// <summary>
    /// Set by the warm-up event. LoadFileAsync reads it so the busy overlay stays up until warm-up
    /// ends.
    /// </summary>
    private bool _isAsioWarmingUp;

    private void OnAsioWarmupChanged(object? sender, bool isWarmingUp)
    {
        // Unlike the other engine handlers, this one sets properties directly without going
        // through the dispatcher.
        _isAsioWarmingUp = isWarmingUp;
        if (isWarmingUp)
        {
            IsBusy = true;
            BusyText = LocalizationService.GetString("Busy_AsioWarmup");
        }
        else
        {
            IsBusy = false;
        }
    }

    private void OnPlaybackError(object? sender, string message)
    {
        // BeginInvoke shows the dialog on the UI thread and returns without waiting for the user
        // to close it.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            System.Windows.MessageBox.Show(
                LocalizationService.GetString("Dialog_PlaybackFailed") + "\n" + message,
                LocalizationService.GetString("App_Title"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        });
    }

    private void OnPlaybackWarning(object? sender, string message)
    {
        // Warnings only replace the status text; no dialog is shown.
        Application.Current.Dispatcher.BeginInvoke(() => { StatusText = message; });
    }

    private void OnPlaybackNotice(object? sender, string message)
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            System.Windows.MessageBox.Show(
                message,
                LocalizationService.GetString("Dialog_AsioNativeSrUnsupported_Title"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        });
    }

    private void OnAsioConfigChanged(object? sender, EventArgs e)
    {
        // The device label is rebuilt on the UI thread because the ASIO driver or rate may have
        // changed.
        Application.Current.Dispatcher.BeginInvoke(UpdateOutputDeviceText);
    }

    public void UpdateReadyStatus()
    {
        StatusText = LocalizationService.GetString("Status_Ready");
        UpdateOutputDeviceText();
    }

    /// <summary>
    /// Re-renders the texts that embed localized strings. The playback format is refreshed only
    /// while playing, because otherwise it is cleared.
    /// </summary>
    public void OnLanguageChanged()
    {
        StatusText = LocalizationService.GetString("Status_Ready");
        UpdateOutputDeviceText();
        UpdateDurationText();
        UpdateFormatText();
        if (IsPlaying)
        {
            UpdatePlaybackFormatText();
        }
    }

    public void SaveSettings()
    {
        // Only these three values are copied from live state. Playback mode, rate and margin are
        // already edited directly on Settings.
        Settings.OutputMode = OutputMode;
        Settings.AsioDriverName = AudioEngine.AsioDriverName;
        Settings.WasapiOutputDeviceId = AudioEngine.WasapiOutputDeviceId;
        SettingsService.Save(Settings);
    }

    /// <summary>
    /// Pushes the current Settings values into the engine and asks the engine to reinitialize ASIO
    /// so they take effect.
    /// </summary>
    public void ApplyPlaybackModeSettings()
    {
        AudioEngine.PlaybackMode = Settings.PlaybackMode;
        AudioEngine.ResampleOutputSampleRate = Settings.ResampleOutputSampleRate;
        AudioEngine.NativeDacMarginMs = Settings.NativeDacMarginMs;
        UpdateOutputDeviceText();
        AudioEngine.TriggerAsioReinit();
    }

    public async Task LoadFileAsync(string filePath)
    {
        // Playback is stopped before the busy overlay appears and before any loading starts.
        Stop();
        IsBusy = true;
        BusyText = LocalizationService.GetString("Busy_Loading") + "\n" + System.IO.Path.GetFileName(filePath);

        AudioDocument doc;
        try
        {
            // Decoding and the mipmap build both run on the thread pool, so the UI stays
            // responsive on large files.
            doc = await Task.Run(() =>
            {
                var d = AudioFileService.Load(filePath);
                d.Mipmap.Build(d.Samples, d.Channels);
                return d;
            });
        }
        catch
        {
            IsBusy = false;
            throw;
        }

        // The new document is shown only after the background work has finished.
        ShowDocument(doc);

        // If showing the document started an ASIO warm-up, the busy overlay stays up;
        // OnAsioWarmupChanged clears it when warm-up ends.
        if (!_isAsioWarmingUp)
        {
            IsBusy = false;
        }

        UpdateDurationText();
        UpdateOutputDeviceText();
        StatusText = LocalizationService.GetString("Status_Loaded") + " " + doc.FileName;

        // The recent-files list is updated and persisted together with the current output
        // settings.
        Settings.AddRecentFile(filePath);
        SaveSettings();
    }

    /// <summary>
    /// Makes <paramref name="doc"/> the open document, with a fresh selection, cursor, history and
    /// engine data; an A/B snapshot of the previous document is dropped.
    /// </summary>
    private void ShowDocument(AudioDocument doc)
    {
        ClearSnapshot();
        Document = doc;
        Selection = new AudioSelection();
        CursorPosition = 0;
        UndoManager.Clear();
        // A noise profile captured from the previous document is dropped along with it.
        ClearNoiseProfile();

        // The engine receives the new buffer last, after the cursor, selection and history have
        // been reset.
        AudioEngine.SetAudioData(doc.Samples, doc.SampleRate, doc.Channels, doc.BitsPerSample);
    }

    /// <summary>A finished recording becomes a new, unsaved document without a file.</summary>
    public void OpenRecording(float[] samples, int sampleRate, int channels, int bitsPerSample)
    {
        // Playback stops before the recording replaces the current document.
        Stop();
        // The recording starts out modified, so the title shows the unsaved marker until it is
        // saved.
        var doc = new AudioDocument
        {
            Samples = samples,
            SampleRate = sampleRate,
            Channels = channels,
            BitsPerSample = bitsPerSample,
            IsModified = true,
        };
        // Unlike LoadFileAsync, the mipmap is built synchronously on the calling thread.
        doc.Mipmap.Build(samples, channels);
        ShowDocument(doc);
        UpdateDurationText();
        StatusText = LocalizationService.GetString("Status_Recorded");
    }

    public void CloseDocument()
    {
        // Teardown mirrors ShowDocument and also clears the playback position, the engine's audio
        // data and the duration text.
        Stop();
        ClearSnapshot();
        Document = null;
        Selection = new AudioSelection();
        CursorPosition = 0;
        PlaybackPosition = 0;
        UndoManager.Clear();
        ClearNoiseProfile();
        AudioEngine.ClearAudioData();
        DurationText = "";
        StatusText = LocalizationService.GetString("Status_Ready");
        OnPropertyChanged(nameof(Title));
    }

    /// <summary>
    /// Starts at MinValue so the very first play press is never treated as a double trigger.
    /// </summary>
    private DateTime _lastPlayStartTime = DateTime.MinValue;

    /// <summary>
    /// Handles three states. Playing leads to a pause; paused leads to a resume or restart; stopped
    /// leads to a fresh start. Only the stopped branch updates _lastPlayStartTime, so the 500 ms
    /// guard measures time since the last fresh start. For example, a start at t=0 followed by a
    /// press at t=0.3 s is ignored, while a press at 0.6 s pauses.
    /// </summary>
    public void TogglePlayPause()
    {
        if (Document == null)
        {
            return;
        }

        if (AudioEngine.IsPlaying)
        {
            // Guard against accidental double-trigger (e.g. Space + Toolbar)
            if ((DateTime.UtcNow - _lastPlayStartTime).TotalMilliseconds < 500)
            {
                return;
            }

            AudioEngine.Pause();
            // These values are recorded right after pausing so the resume branch can detect
            // changes made while paused.
            _cursorAtPause = CursorPosition;
            _selectionAtPause = (Selection.NormalizedStart, Selection.NormalizedEnd);
            _loopModeAtPause = _loopMode;
            IsPlaying = false;
        }
        else if (AudioEngine.IsPaused)
        {
            var selAfterResume = (Selection.NormalizedStart, Selection.NormalizedEnd);
            // Normalized bounds are compared, so a selection dragged over the same range in the
            // opposite direction counts as unchanged.
            bool selChanged = CursorPosition != _cursorAtPause || selAfterResume != _selectionAtPause;

            if (selChanged)
            {
                // Play from current cursor/selection position
                var (pos, end) = GetPlayRange();
                StartEngine(pos, end);
            }
            else if (_loopMode != _loopModeAtPause)
            {
                // Apply loop mode change without resetting position
                if (!ApplyPlaybackState())
                {
                    AudioEngine.Resume();
                }
            }
            else
            {
                AudioEngine.Resume();
            }

            // IsPlaying is read back from the engine instead of being set to true, because
            // starting or resuming might not succeed.
            IsPlaying = AudioEngine.IsPlaying;
        }
        else
        {
            // Guard against accidental double-trigger (e.g. Space + Toolbar)
            if ((DateTime.UtcNow - _lastPlayStartTime).TotalMilliseconds < 500)
            {
                return;
            }

            _lastPlayStartTime = DateTime.UtcNow;
            var (pos, end) = GetPlayRange();
            StartEngine(pos, end);
            IsPlaying = AudioEngine.IsPlaying;
        }
    }

    /// <summary>
    /// An end of -1 means play to the end. With loop on and a selection of, say, frames 1000–5000,
    /// the result is (1000, 5000). Otherwise the result is (cursor, -1).
    /// </summary>
    private (long pos, long end) GetPlayRange()
    {
        if (Document == null) return (0, -1);

        if (_loopMode == Core.LoopMode.On && Selection.HasSelection)
        {
            return (Selection.NormalizedStart, Selection.NormalizedEnd);
        }

        return (CursorPosition, -1);
    }

    /// <summary>
    /// Does nothing and returns false when the engine is neither playing nor paused. Loop plus
    /// selection restarts the engine on the selection and returns true. Loop without a selection
    /// clears the range and loops from frame 0. Loop off just clears the range.
    /// </summary>
    private bool ApplyPlaybackState()
    {
        if (!AudioEngine.IsPlaying && !AudioEngine.IsPaused) return false;

        if (_loopMode == Core.LoopMode.On && Selection.HasSelection)
        {
            StartEngine(Selection.NormalizedStart, Selection.NormalizedEnd);
            return true;
        }
        else if (_loopMode == Core.LoopMode.On)
        {
            AudioEngine.ClearPlayRange();
            AudioEngine.SetLoopStart(0);
            return false;
        }
        else
        {
            AudioEngine.ClearPlayRange();
            return false;
        }
    }

    public void OnSelectionCompleted()
    {
        // Only reacts while playing. A selection changed during a pause is detected when playback
        // resumes.
        if (AudioEngine.IsPlaying)
        {
            ApplyPlaybackState();
        }
    }

    public void OnSelectionCleared()
    {
        if (AudioEngine.IsPlaying)
        {
            ApplyPlaybackState();
        }
    }

    /// <summary>
    /// Clears the ASIO pause state before stopping, then resets the playback position and format
    /// label.
    /// </summary>
    public void Stop()
    {
        AudioEngine.ClearAsioPause();
        AudioEngine.Stop();
        IsPlaying = false;
        PlaybackPosition = 0;
        PlaybackFormatText = "";
    }

    public void PlayFrom(long sample)
    {
        // From idle, Stop resets the engine and UI state first. When already playing or paused,
        // Play is called directly.
        if (!AudioEngine.IsPlaying && !AudioEngine.IsPaused)
        {
            Stop();
        }

        // The cursor is moved before GetPlayRange. With loop on and a selection, playback
        // therefore starts at the selection, not at the clicked sample.
        CursorPosition = sample;
        var (pos, end) = GetPlayRange();
        StartEngine(pos, end);
        IsPlaying = AudioEngine.IsPlaying;
    }

    /// <summary>Plays, then takes the open device's latency (known only now) into the position offset.</summary>
    private void StartEngine(long start, long end)
    {
        AudioEngine.Play(start, end);
        UpdatePositionOffset();
    }

    /// <summary>
    /// Every edit calls this, so the engine is stopped before its buffer is replaced or mutated.
    /// </summary>
    private void StopBeforeEdit()
    {
        if (AudioEngine.IsPlaying || AudioEngine.IsPaused)
        {
            Stop();
        }
    }

    /// <summary>
    /// Records the selection and cursor as they are before the edit, so callers must call it before
    /// resetting them. The raw start and end are stored, not the normalized ones. Undo and Redo
    /// both restore these values.
    /// </summary>
    private void PushUndo(UndoEntry entry)
    {
        entry.SelectionStart = Selection.StartSample;
        entry.SelectionEnd = Selection.EndSample;
        entry.CursorPosition = CursorPosition;
        UndoManager.Push(entry);
    }

    /// <summary>
    /// Runs after every edit, undo and redo, so undoing also leaves the document marked modified.
    /// </summary>
    private void AfterEdit()
    {
        if (Document == null)
        {
            return;
        }

        Document.IsModified = true;
        if (_hasSnapshot)
        {
            // The same comparison runs after undo and redo, so stepping back to the snap depth
            // clears the flag.
            HasEditsSinceSnap = UndoManager.UndoCount != _snapUndoCount;
        }
        // Any edit drops A playback, so the engine plays the changed document. The override is
        // cleared before SetAudioData hands over the new buffer.
        if (_isShowingA)
        {
            AudioEngine.SetPlaybackSamplesOverride(null);
            IsShowingA = false;
        }
        // The mipmap is rebuilt for the whole buffer, even when an edit only touched part of it.
        Document.Mipmap.Build(Document.Samples, Document.Channels);
        AudioEngine.SetAudioData(Document.Samples, Document.SampleRate, Document.Channels, Document.BitsPerSample);
        UpdateDurationText();
    }

    public void DeleteSelection()
    {
        if (Document == null || !Selection.HasSelection)
        {
            return;
        }

        StopBeforeEdit();

        var start = Selection.NormalizedStart;
        var end = Selection.NormalizedEnd;

        // The removed frames are copied out first so that Undo can reinsert them. For example,
        // frames 1000–1500 in stereo yield 500 frames, which is 1000 floats.
        var deleted = SampleEditor.Extract(Document.Samples, Document.Channels, start, end);

        PushUndo(new UndoEntry
        {
            ActionType = UndoActionType.Delete,
            StartSample = start,
            EndSample = end,
            OriginalSamples = deleted,
            Description = LocalizationService.GetString("Undo_Delete")
        });

        Document.Samples = SampleEditor.Delete(Document.Samples, Document.Channels, start, end);
        // After the delete, the cursor sits where the removed range began and the selection is
        // cleared.
        CursorPosition = start;
        Selection = new AudioSelection();
        AfterEdit();
        StatusText = LocalizationService.GetString("Status_Deleted");
    }

    public void CopySelection()
    {
        if (Document == null || !Selection.HasSelection)
        {
            return;
        }

        var samples = SampleEditor.Extract(Document.Samples, Document.Channels, Selection.NormalizedStart, Selection.NormalizedEnd);
        // The clipboard keeps the channel count and sample rate so ClipboardMatchesDocument can
        // reject pastes into a different format.
        ClipboardManager.Copy(samples, Document.Channels, Document.SampleRate);
        StatusText = LocalizationService.GetString("Status_Copied");
    }

    public void CutSelection()
    {
        if (Document == null || !Selection.HasSelection)
        {
            return;
        }

        // Cut is a copy followed by a delete. Only the delete creates an undo entry, and its
        // status text is then overwritten with the cut message.
        CopySelection();
        DeleteSelection();
        StatusText = LocalizationService.GetString("Status_Cut");
    }

    /// <summary>
    /// Samples are never converted on paste. A clipboard with a different channel count or sample
    /// rate makes Paste and both Concatenate methods return without doing anything.
    /// </summary>
    private bool ClipboardMatchesDocument()
    {
        return Document != null
            && ClipboardManager.Channels == Document.Channels
            && ClipboardManager.SampleRate == Document.SampleRate;
    }

    public void Paste()
    {
        if (Document == null || !ClipboardManager.HasData)
        {
            return;
        }

        if (!ClipboardMatchesDocument())
        {
            return;
        }

        StopBeforeEdit();

        // A selection is replaced at its start. Without a selection, the paste goes in at the
        // cursor.
        var insertPos = Selection.HasSelection ? Selection.NormalizedStart : CursorPosition;

        if (Selection.HasSelection)
        {
            var originalSelected = SampleEditor.Extract(Document.Samples, Document.Channels, Selection.NormalizedStart, Selection.NormalizedEnd);
            // The selected range is removed before the entry is pushed. PushUndo still sees the
            // old selection because Selection is only reset further down.
            Document.Samples = SampleEditor.Delete(Document.Samples, Document.Channels, Selection.NormalizedStart, Selection.NormalizedEnd);

            // A Replace entry keeps both the removed frames and the clipboard frames. Undo deletes
            // the inserted length and reinserts the original; Redo deletes StartSample–EndSample
            // and inserts the clipboard frames.
            PushUndo(new UndoEntry
            {
                ActionType = UndoActionType.Replace,
                StartSample = Selection.NormalizedStart,
                EndSample = Selection.NormalizedEnd,
                OriginalSamples = originalSelected,
                NewSamples = ClipboardManager.Samples,
                Description = LocalizationService.GetString("Undo_PasteReplace")
            });
        }
        else
        {
            PushUndo(new UndoEntry
            {
                ActionType = UndoActionType.Insert,
                StartSample = insertPos,
                EndSample = insertPos,
                NewSamples = ClipboardManager.Samples,
                Description = LocalizationService.GetString("Undo_Paste")
            });
        }

        Document.Samples = SampleEditor.Insert(Document.Samples, Document.Channels, insertPos, ClipboardManager.Samples);
        // Clipboard data is interleaved, so its length is divided by the channel count. For
        // example, 2000 floats in stereo are 1000 frames, which moves a cursor at 500 to 1500.
        var pasteLen = ClipboardManager.Samples.Length / Document.Channels;
        CursorPosition = insertPos + pasteLen;
        Selection = new AudioSelection();
        AfterEdit();
        StatusText = LocalizationService.GetString("Status_Pasted");
    }

    public void ConcatenateBefore()
    {
        if (Document == null || !ClipboardManager.HasData)
        {
            return;
        }

        if (!ClipboardMatchesDocument())
        {
            return;
        }

        StopBeforeEdit();

        PushUndo(new UndoEntry
        {
            ActionType = UndoActionType.Insert,
            StartSample = 0,
            EndSample = 0,
            NewSamples = ClipboardManager.Samples,
            Description = LocalizationService.GetString("Undo_ConcatenateBefore")
        });

        // Inserting at frame 0 shifts the whole document right. The cursor is then placed at the
        // join, just after the pasted block.
        Document.Samples = SampleEditor.Insert(Document.Samples, Document.Channels, 0, ClipboardManager.Samples);
        var pasteLen = ClipboardManager.Samples.Length / Document.Channels;
        CursorPosition = pasteLen;
        Selection = new AudioSelection();
        AfterEdit();
        StatusText = LocalizationService.GetString("Status_ConcatenateBefore");
    }

    public void ConcatenateAfter()
    {
        if (Document == null || !ClipboardManager.HasData)
        {
            return;
        }

        if (!ClipboardMatchesDocument())
        {
            return;
        }

        StopBeforeEdit();

        // TotalSamples is used as a frame index, so the insert appends after the last frame and
        // the cursor lands at the join.
        var insertPos = Document.TotalSamples;

        PushUndo(new UndoEntry
        {
            ActionType = UndoActionType.Insert,
            StartSample = insertPos,
            EndSample = insertPos,
            NewSamples = ClipboardManager.Samples,
            Description = LocalizationService.GetString("Undo_ConcatenateAfter")
        });

        Document.Samples = SampleEditor.Insert(Document.Samples, Document.Channels, insertPos, ClipboardManager.Samples);
        CursorPosition = insertPos;
        Selection = new AudioSelection();
        AfterEdit();
        StatusText = LocalizationService.GetString("Status_ConcatenateAfter");
    }

    /// <summary>
    /// This is the shared path for effects that rewrite samples in place without changing length.
    /// The range is the selection, or the whole file when there is no selection; forceFullFile
    /// always uses the whole file, and requireSelection returns when nothing is selected. The entry
    /// has no NewSamples; the first Undo captures them so that Redo can reapply the effect.
    /// </summary>
    private void ApplyEffect(UndoActionType actionType, string description, string statusText,
        Action<float[], int, long, long> effect, bool requireSelection = false, bool forceFullFile = false)
    {
        if (Document == null) return;
        if (requireSelection && !Selection.HasSelection) return;

        StopBeforeEdit();

        long start, end;

        if (forceFullFile)
        {
            start = 0;
            end = Document.TotalSamples;
        }
        else
        {
            start = Selection.HasSelection ? Selection.NormalizedStart : 0;
            end = Selection.HasSelection ? Selection.NormalizedEnd : Document.TotalSamples;
        }

        // The original frames must be extracted before the effect runs, because the effect changes
        // Document.Samples directly.
        var original = SampleEditor.Extract(Document.Samples, Document.Channels, start, end);

        effect(Document.Samples, Document.Channels, start, end);

        // The entry is pushed after the effect has run. The effect does not touch Selection or
        // CursorPosition, so the recorded values still match the state before the edit.
        PushUndo(new UndoEntry
        {
            ActionType = actionType,
            StartSample = start,
            EndSample = end,
            OriginalSamples = original,
            Description = description
        });

        AfterEdit();
        StatusText = statusText;
    }

    public void AdjustVolume(float dB)
    {
        // The format always shows a sign: 3 becomes "+3.0dB" and -1.5 becomes "-1.5dB".
        ApplyEffect(UndoActionType.VolumeAdjust,
            $"{LocalizationService.GetString("Undo_Volume")} {dB:+0.0;-0.0}dB",
            $"{LocalizationService.GetString("Status_VolumeAdjusted")} {dB:+0.0;-0.0}dB",
            (s, ch, start, end) => SampleEditor.AdjustVolume(s, ch, start, end, dB));
    }

    public void InvertPolarity(int targetChannel)
    {
        // targetChannel is zero-based while the undo label is one-based, so channel 0 shows as
        // "ch1". The whole file is affected regardless of the selection.
        ApplyEffect(UndoActionType.InvertPolarity,
            $"{LocalizationService.GetString("Undo_InvertPolarity")} ch{targetChannel + 1}",
            LocalizationService.GetString("Status_InvertPolarity"),
            (s, ch, start, end) => SampleEditor.InvertPolarity(s, ch, start, end, targetChannel),
            forceFullFile: true);
    }

    public void AdjustVolumePerChannel(float[] dbPerChannel)
    {
        // An empty array, or one with every entry at 0 dB, returns without creating an undo entry.
        if (Document == null || dbPerChannel.Length == 0) return;

        // Check if any channel has non-zero adjustment
        bool hasAdjustment = false;
        bool allSame = true;
        float firstDb = dbPerChannel[0];
        foreach (var db in dbPerChannel)
        {
            if (db != 0f) hasAdjustment = true;
            if (db != firstDb) allSame = false;
        }

        if (!hasAdjustment) return;

        // Equal gains on every channel fall back to the single-gain path, which gives the simpler
        // undo label.
        if (allSame)
        {
            AdjustVolume(firstDb);
            return;
        }

        // Each channel gets its own signed label. For example, [-3, 0] becomes "-3.0dB/+0.0dB".
        var dbStr = string.Join("/", dbPerChannel.Select(d => $"{d:+0.0;-0.0}dB"));
        ApplyEffect(UndoActionType.VolumeAdjust,
            $"{LocalizationService.GetString("Undo_Volume")} {dbStr}",
            $"{LocalizationService.GetString("Status_VolumeAdjusted")} {dbStr}",
            (s, ch, start, end) => SampleEditor.AdjustVolumePerChannel(s, ch, start, end, dbPerChannel));
    }

    public void ApplyFadeIn()
    {
        // Both fades need a selection. The curve is read from Settings at the moment the effect
        // runs.
        ApplyEffect(UndoActionType.FadeIn,
            LocalizationService.GetString("Undo_FadeIn"),
            LocalizationService.GetString("Status_FadeIn"),
            (s, ch, start, end) => SampleEditor.FadeIn(s, ch, start, end, Settings.FadeCurve),
            requireSelection: true);
    }

    public void ApplyFadeOut()
    {
        ApplyEffect(UndoActionType.FadeOut,
            LocalizationService.GetString("Undo_FadeOut"),
            LocalizationService.GetString("Status_FadeOut"),
            (s, ch, start, end) => SampleEditor.FadeOut(s, ch, start, end, Settings.FadeCurve),
            requireSelection: true);
    }

    public void ApplyNormalize(float targetDb = 0.0f)
    {
        // Without a selection, the whole file is normalized as one range.
        ApplyEffect(UndoActionType.Normalize,
            LocalizationService.GetString("Undo_Normalize"),
            LocalizationService.GetString("Status_Normalized"),
            (s, ch, start, end) => SampleEditor.Normalize(s, ch, start, end, targetDb));
    }

    /// <summary>
    /// Always works on the whole file, ignoring the selection. The buffer and format are copied
    /// into locals before Task.Run, so the background work uses the same array reference that was
    /// read here.
    /// </summary>
    public async Task ApplyNormalizeTpAsync(float targetTpDbtp)
    {
        if (Document == null) return;

        StopBeforeEdit();

        long start = 0;
        var end = Document.TotalSamples;

        var original = SampleEditor.Extract(Document.Samples, Document.Channels, start, end);
        var samples = Document.Samples;
        var channels = Document.Channels;
        var sampleRate = Document.SampleRate;

        // NormalizeTp changes the array in place. The undo entry is created only after it has
        // finished.
        await Task.Run(() => SampleEditor.NormalizeTp(samples, channels, sampleRate, start, end, targetTpDbtp));

        // The Normalize action type is undone by the in-place copy in Undo's default case.
        PushUndo(new UndoEntry
        {
            ActionType = UndoActionType.Normalize,
            StartSample = start,
            EndSample = end,
            OriginalSamples = original,
            Description = LocalizationService.GetString("Undo_NormalizeTp")
        });

        AfterEdit();
        StatusText = LocalizationService.GetString("Status_Normalized");
    }

    /// <summary>
    /// Behaves like ApplyNormalizeTpAsync but targets loudness, with a true-peak limit and optional
    /// progress reporting.
    /// </summary>
    public async Task ApplyNormalizeLufsAsync(float targetLufs, float tpLimitDbtp,
        IProgress<double>? progress = null)
    {
        if (Document == null) return;

        StopBeforeEdit();

        long start = 0;
        var end = Document.TotalSamples;

        var original = SampleEditor.Extract(Document.Samples, Document.Channels, start, end);
        var samples = Document.Samples;
        var channels = Document.Channels;
        var sampleRate = Document.SampleRate;

        await Task.Run(() => SampleEditor.NormalizeLufs(samples, channels, sampleRate, start, end,
            targetLufs, tpLimitDbtp, progress));

        PushUndo(new UndoEntry
        {
            ActionType = UndoActionType.Normalize,
            StartSample = start,
            EndSample = end,
            OriginalSamples = original,
            Description = LocalizationService.GetString("Undo_NormalizeLufs")
        });

        AfterEdit();
        StatusText = LocalizationService.GetString("Status_Normalized");
    }

    public void ApplySilence()
    {
        // Silence, Reverse and SwapChannels all act on the selection, or on the whole file when
        // nothing is selected.
        ApplyEffect(UndoActionType.Silence,
            LocalizationService.GetString("Undo_Silence"),
            LocalizationService.GetString("Status_Silenced"),
            (s, ch, start, end) => SampleEditor.Silence(s, ch, start, end));
    }

    public void ApplyReverse()
    {
        ApplyEffect(UndoActionType.Reverse,
            LocalizationService.GetString("Undo_Reverse"),
            LocalizationService.GetString("Status_Reversed"),
            (s, ch, start, end) => SampleEditor.Reverse(s, ch, start, end));
    }

    public void ApplySwapChannels()
    {
        ApplyEffect(UndoActionType.SwapChannels,
            LocalizationService.GetString("Undo_SwapChannels"),
            LocalizationService.GetString("Status_SwapChannels"),
            (s, ch, start, end) => SampleEditor.SwapChannels(s, ch, start, end));
    }

    public void ApplyStereoPan(float panL, float panR, float width)
    {
        // Only exactly two-channel documents are panned; anything else returns without an undo
        // entry.
        if (Document == null || Document.Channels != 2) return;

        ApplyEffect(UndoActionType.StereoPan,
            LocalizationService.GetString("Undo_StereoPan"),
            LocalizationService.GetString("Status_StereoPan"),
            (s, ch, start, end) => SampleEditor.StereoPan(s, ch, start, end, panL, panR, width));
    }

    public void ApplyConvertToMono(SampleEditor.MonoMode mode)
    {
        // Mono documents are left unchanged. The converted array is built before playback is
        // stopped in ApplyChannelChange.
        if (Document == null || Document.Channels <= 1) return;

        var newSamples = SampleEditor.ConvertToMono(Document.Samples, Document.Channels, mode);
        // Left, Right and Diff have their own labels; every other mode uses the mix label.
        var undoDesc = mode switch
        {
            SampleEditor.MonoMode.Left => "Undo_ToMono_L",
            SampleEditor.MonoMode.Right => "Undo_ToMono_R",
            SampleEditor.MonoMode.Diff => "Undo_ToMono_Diff",
            _ => "Undo_ToMono_Mix"
        };

        ApplyChannelChange(newSamples, 1,
            LocalizationService.GetString(undoDesc),
            LocalizationService.GetString("Status_ToMono"));
    }

    public void ApplyConvertToStereo()
    {
        // Only a mono document is converted; the result has two channels.
        if (Document == null || Document.Channels != 1) return;

        var newSamples = SampleEditor.ConvertToStereo(Document.Samples, Document.Channels);

        ApplyChannelChange(newSamples, 2,
            LocalizationService.GetString("Undo_ToStereo"),
            LocalizationService.GetString("Status_ToStereo"));
    }

    /// <summary>
    /// Swaps in a whole new array with a new channel count. The ChannelChange entry keeps both
    /// arrays and both counts, so Undo and Redo swap them back without recomputing anything.
    /// </summary>
    private void ApplyChannelChange(float[] newSamples, int newChannels, string undoDescription, string statusText)
    {
        if (Document == null) return;

        StopBeforeEdit();

        var originalChannels = Document.Channels;
        var originalSamples = Document.Samples;

        Document.Samples = newSamples;
        // The channel count is set before AfterEdit, so the mipmap and the engine are rebuilt with
        // the new layout.
        Document.Channels = newChannels;

        PushUndo(new UndoEntry
        {
            ActionType = UndoActionType.ChannelChange,
            OriginalSamples = originalSamples,
            NewSamples = newSamples,
            OriginalChannels = originalChannels,
            NewChannels = newChannels,
            Description = undoDescription
        });

        // Cursor and selection are reset, which also means ShowA will refuse the older snapshot,
        // because _snapFormat no longer matches.
        CursorPosition = 0;
        Selection = new AudioSelection();
        // IsStereo and IsMono must be raised here because the Document setter, which normally
        // raises them, is not called.
        OnPropertyChanged(nameof(IsStereo));
        OnPropertyChanged(nameof(IsMono));
        AfterEdit();
        UpdateFormatText();
        StatusText = statusText;
    }

    /// <summary>
    /// The caller provides samples that are already resampled. The old array and the old rate go
    /// into the entry so Undo can restore both exactly.
    /// </summary>
    public void ApplySampleRateChange(float[] newSamples, int newSampleRate)
    {
        if (Document == null) return;

        StopBeforeEdit();

        var originalSampleRate = Document.SampleRate;
        var originalSamples = Document.Samples;

        Document.Samples = newSamples;
        Document.SampleRate = newSampleRate;

        PushUndo(new UndoEntry
        {
            ActionType = UndoActionType.SampleRateChange,
            OriginalSamples = originalSamples,
            NewSamples = newSamples,
            OriginalSampleRate = originalSampleRate,
            NewSampleRate = newSampleRate,
            Description = LocalizationService.GetString("Undo_SampleRateChange")
        });

        // Positions measured at the old rate no longer fit the new buffer, so the cursor and
        // selection start over. Redo resets them the same way for this action type.
        CursorPosition = 0;
        Selection = new AudioSelection();
        AfterEdit();
        UpdateFormatText();
        StatusText = $"{LocalizationService.GetString("Status_SampleRateChanged")}: {newSampleRate} {LocalizationService.GetString("Unit_Hertz")}";
    }

    public void RemoveDcOffset()
    {
        // DC removal always covers the whole file, whatever the selection.
        ApplyEffect(UndoActionType.DcOffsetRemove,
            LocalizationService.GetString("Undo_DcOffsetRemove"),
            LocalizationService.GetString("Status_DcOffsetRemoved"),
            (s, ch, start, end) => SampleEditor.RemoveDcOffset(s, ch, start, end),
            forceFullFile: true);
    }

    // --- Noise Reduction ---

    private NoiseReductionService.NoiseProfile? _noiseProfile;

    /// <summary>
    /// A profile counts only while the document's channel count and sample rate match the ones it
    /// was captured at. After a conversion it reads false even though the profile is still held.
    /// </summary>
    public bool HasNoiseProfile => _noiseProfile != null
        && Document != null
        && _noiseProfile.Channels == Document.Channels
        && _noiseProfile.SampleRate == Document.SampleRate;

    public void CaptureNoiseProfile()
    {
        // Unlike the edit methods, capturing a profile throws instead of returning quietly, so the
        // caller can show a reason.
        if (Document == null) throw new InvalidOperationException("No document.");
        if (!Selection.HasSelection) throw new InvalidOperationException("No selection.");

        var start = Selection.NormalizedStart;
        var end = Selection.NormalizedEnd;
        // At least one FFT frame must be selected; shorter ranges throw with the localized message.
        if (end - start < NoiseReductionService.FftSize)
            throw new InvalidOperationException(string.Format(LocalizationService.GetString("NoiseReduction_TooShort"), NoiseReductionService.FftSize));

        // HasNoiseProfile is raised by hand because it is derived and has no setter.
        _noiseProfile = NoiseReductionService.CaptureProfile(
            Document.Samples, Document.Channels, Document.SampleRate, start, end);
        OnPropertyChanged(nameof(HasNoiseProfile));
        StatusText = LocalizationService.GetString("NoiseReduction_ProfileCaptured");
    }

    /// <summary>
    /// The range comes from the caller rather than from the current selection. The profile and
    /// buffer are copied into locals before the background run.
    /// </summary>
    public async Task ApplyNoiseReductionAsync(long start, long end, float strength,
        float floor, IProgress<double>? progress = null,
        CancellationToken cancel = default)
    {
        if (Document == null || _noiseProfile == null) return;

        StopBeforeEdit();

        float[] original = SampleEditor.Extract(Document.Samples, Document.Channels, start, end);

        var samples = Document.Samples;
        var channels = Document.Channels;
        var profile = _noiseProfile;

        // Noise reduction rewrites the range in place, so the in-place copy in Undo's default case
        // restores it.
        await Task.Run(() => NoiseReductionService.Apply(
            samples, channels, profile, start, end,
            strength, floor, progress, cancel), cancel);

        PushUndo(new UndoEntry
        {
            ActionType = UndoActionType.NoiseReduction,
            StartSample = start,
            EndSample = end,
            OriginalSamples = original,
            Description = LocalizationService.GetString("NoiseReduction_Applied")
        });

        AfterEdit();
        StatusText = LocalizationService.GetString("NoiseReduction_Applied");
    }

    /// <summary>
    /// The EQ always processes the whole file. Progress and cancellation are passed both to the
    /// processor and to Task.Run.
    /// </summary>
    public async Task ApplyParametricEqAsync(EqBandSettings[] bands,
        IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        if (Document == null) return;

        StopBeforeEdit();

        long start = 0;
        var end = Document.TotalSamples;

        var original = SampleEditor.Extract(Document.Samples, Document.Channels, start, end);
        var samples = Document.Samples;
        var channels = Document.Channels;
        var sampleRate = Document.SampleRate;

        await Task.Run(() => ParametricEqProcessor.Apply(
            samples, channels, sampleRate, bands, progress, cancel), cancel);

        PushUndo(new UndoEntry
        {
            ActionType = UndoActionType.ParametricEq,
            StartSample = start,
            EndSample = end,
            OriginalSamples = original,
            Description = LocalizationService.GetString("Eq_Applied")
        });

        AfterEdit();
        StatusText = LocalizationService.GetString("Eq_Applied");
    }

    public async Task ApplyCompressorAsync(CompressorSettings settings,
        IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        if (Document == null) return;

        StopBeforeEdit();

        long start = 0;
        var end = Document.TotalSamples;

        var original = SampleEditor.Extract(Document.Samples, Document.Channels, start, end);
        var samples = Document.Samples;
        var channels = Document.Channels;
        var sampleRate = Document.SampleRate;

        // The compressor is applied in place to the whole file and undone like the other in-place
        // effects.
        await Task.Run(() => CompressorProcessor.Apply(
            samples, channels, sampleRate, settings, progress, cancel), cancel);

        PushUndo(new UndoEntry
        {
            ActionType = UndoActionType.Compressor,
            StartSample = start,
            EndSample = end,
            OriginalSamples = original,
            Description = LocalizationService.GetString("Compressor_Applied")
        });

        AfterEdit();
        StatusText = LocalizationService.GetString("Compressor_Applied");
    }

    public async Task ApplyHumRemovalAsync(float baseFrequency,
        IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        if (Document == null) return;

        StopBeforeEdit();

        long start = 0;
        var end = Document.TotalSamples;

        var original = SampleEditor.Extract(Document.Samples, Document.Channels, start, end);
        var samples = Document.Samples;
        var channels = Document.Channels;
        var sampleRate = Document.SampleRate;

        // The number of harmonics is fixed at 5 here; only the base frequency comes from the
        // caller.
        await Task.Run(() => HumRemovalService.Apply(
            samples, channels, sampleRate, baseFrequency,
            harmonics: 5, progress, cancel), cancel);

        PushUndo(new UndoEntry
        {
            ActionType = UndoActionType.HumRemoval,
            StartSample = start,
            EndSample = end,
            OriginalSamples = original,
            Description = LocalizationService.GetString("HumRemoval_Applied")
        });

        AfterEdit();
        StatusText = LocalizationService.GetString("HumRemoval_Applied");
    }

    /// <summary>
    /// Reverb returns a new array, whose length may differ, instead of changing samples in place.
    /// It is therefore stored as a ReplaceAll entry that swaps whole arrays. The cursor and
    /// selection are not reset.
    /// </summary>
    public async Task ApplyReverbAsync(ReverbSettings settings,
        IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        if (Document == null) return;

        StopBeforeEdit();

        var originalSamples = Document.Samples;
        var samples = Document.Samples;
        var channels = Document.Channels;
        var sampleRate = Document.SampleRate;

        var newSamples = await Task.Run(() => ConvolutionReverbService.Apply(
            samples, channels, sampleRate, settings, progress, cancel), cancel);

        // If the run fails or is cancelled, the exception leaves the await before this assignment,
        // and the document keeps its original samples.
        Document.Samples = newSamples;

        PushUndo(new UndoEntry
        {
            ActionType = UndoActionType.ReplaceAll,
            OriginalSamples = originalSamples,
            NewSamples = newSamples,
            Description = LocalizationService.GetString("Reverb_Applied")
        });

        AfterEdit();
        StatusText = LocalizationService.GetString("Reverb_Applied");
    }

    public void ClearNoiseProfile()
    {
        // HasNoiseProfile is raised so bindings that enable noise reduction are updated.
        _noiseProfile = null;
        OnPropertyChanged(nameof(HasNoiseProfile));
    }

    // --- Silence operations ---

    public void InsertSilenceAtEdges(int startMs, int endMs)
    {
        // Returns when neither edge has a positive length; one edge may be 0 while the other adds
        // silence.
        if (Document == null || (startMs <= 0 && endMs <= 0)) return;

        StopBeforeEdit();

        // Padding creates a new, longer array, so the whole array is stored for undo, and the
        // cursor and selection are reset.
        var originalSamples = Document.Samples;
        Document.Samples = SampleEditor.InsertSilenceAtEdges(
            Document.Samples, Document.Channels, Document.SampleRate, startMs, endMs);

        PushUndo(new UndoEntry
        {
            ActionType = UndoActionType.ReplaceAll,
            OriginalSamples = originalSamples,
            NewSamples = Document.Samples,
            Description = LocalizationService.GetString("Undo_InsertSilence")
        });

        CursorPosition = 0;
        Selection = new AudioSelection();
        AfterEdit();
        StatusText = LocalizationService.GetString("Status_InsertedSilence");
    }

    public void TrimSilence(float thresholdDb)
    {
        if (Document == null) return;

        StopBeforeEdit();

        // FindSilenceEdges gives the frame range to keep. Everything before trimStart and from
        // trimEnd onward is cut.
        var (trimStart, trimEnd) = SampleEditor.FindSilenceEdges(
            Document.Samples, Document.Channels, thresholdDb);

        // If there's nothing to trim (start == 0 && end == total), skip
        if (trimStart == 0 && trimEnd == Document.TotalSamples) return;

        var originalSamples = Document.Samples;
        // Extract keeps only the sound between the edges. The untrimmed array is kept in the
        // ReplaceAll entry.
        Document.Samples = SampleEditor.Extract(
            Document.Samples, Document.Channels, trimStart, trimEnd);

        PushUndo(new UndoEntry
        {
            ActionType = UndoActionType.ReplaceAll,
            OriginalSamples = originalSamples,
            NewSamples = Document.Samples,
            Description = LocalizationService.GetString("Undo_TrimSilence")
        });

        CursorPosition = 0;
        Selection = new AudioSelection();
        AfterEdit();
        StatusText = LocalizationService.GetString("Status_TrimmedSilence");
    }

    /// <summary>
    /// Reverses one entry according to its action type, then restores the cursor and selection
    /// recorded before that edit.
    /// </summary>
    public void Undo()
    {
        if (Document == null || !UndoManager.CanUndo) return;

        StopBeforeEdit();
        var entry = UndoManager.Undo();
        if (entry == null) return;

        switch (entry.ActionType)
        {
            case UndoActionType.Delete:
                // Reinserts the frames that Delete removed, at the position they came from.
                Document.Samples = SampleEditor.Insert(Document.Samples, Document.Channels, entry.StartSample, entry.OriginalSamples);
                break;
            case UndoActionType.Insert:
            {
                // The inserted length in frames comes from the stored interleaved data. For
                // example, 2000 floats in stereo mean 1000 frames are removed starting at
                // StartSample.
                var len = entry.NewSamples.Length / Document.Channels;
                Document.Samples = SampleEditor.Delete(Document.Samples, Document.Channels, entry.StartSample, entry.StartSample + len);
                break;
            }
            case UndoActionType.Replace:
            {
                // The pasted block is removed first, then the original selection is reinserted at
                // the same position.
                var newLen = entry.NewSamples.Length / Document.Channels;
                Document.Samples = SampleEditor.Delete(Document.Samples, Document.Channels, entry.StartSample, entry.StartSample + newLen);
                Document.Samples = SampleEditor.Insert(Document.Samples, Document.Channels, entry.StartSample, entry.OriginalSamples);
                break;
            }
            case UndoActionType.ReplaceAll:
                Document.Samples = entry.OriginalSamples;
                break;
            case UndoActionType.ChannelChange:
                Document.Samples = entry.OriginalSamples;
                Document.Channels = entry.OriginalChannels;
                OnPropertyChanged(nameof(IsStereo));
                OnPropertyChanged(nameof(IsMono));
                UpdateFormatText();
                break;
            case UndoActionType.SampleRateChange:
                Document.Samples = entry.OriginalSamples;
                Document.SampleRate = entry.OriginalSampleRate;
                UpdateFormatText();
                break;
            // The default case covers in-place effects. The start frame is turned into an array
            // index, so frame 100 in stereo becomes index 200.
            default:
            {
                var startIdx = entry.StartSample * Document.Channels;
                // On the first undo, the effect's result is captured into NewSamples before it is
                // overwritten. That gives Redo something to copy back.
                if (entry.NewSamples.Length == 0)
                {
                    entry.NewSamples = SampleEditor.Extract(Document.Samples, Document.Channels,
                        entry.StartSample, entry.EndSample);
                }
                Array.Copy(entry.OriginalSamples, 0, Document.Samples, startIdx, entry.OriginalSamples.Length);
                break;
            }
        }

        Selection = new AudioSelection(entry.SelectionStart, entry.SelectionEnd);
        CursorPosition = entry.CursorPosition;
        AfterEdit();
        StatusText = LocalizationService.GetString("Label_Undo") + " " + entry.Description;
    }

    public void Redo()
    {
        if (Document == null || !UndoManager.CanRedo) return;

        StopBeforeEdit();
        var entry = UndoManager.Redo();
        if (entry == null) return;

        // Reapplies the stored result of each entry without recomputing any effect.
        switch (entry.ActionType)
        {
            case UndoActionType.Delete:
                // Delete uses the stored end bound, because the removed frames now lie between
                // StartSample and EndSample again.
                Document.Samples = SampleEditor.Delete(Document.Samples, Document.Channels, entry.StartSample, entry.EndSample);
                break;
            case UndoActionType.Insert:
                Document.Samples = SampleEditor.Insert(Document.Samples, Document.Channels, entry.StartSample, entry.NewSamples);
                break;
            case UndoActionType.Replace:
                Document.Samples = SampleEditor.Delete(Document.Samples, Document.Channels, entry.StartSample, entry.EndSample);
                Document.Samples = SampleEditor.Insert(Document.Samples, Document.Channels, entry.StartSample, entry.NewSamples);
                break;
            case UndoActionType.ReplaceAll:
                Document.Samples = entry.NewSamples;
                break;
            case UndoActionType.ChannelChange:
                Document.Samples = entry.NewSamples;
                Document.Channels = entry.NewChannels;
                OnPropertyChanged(nameof(IsStereo));
                OnPropertyChanged(nameof(IsMono));
                UpdateFormatText();
                break;
            case UndoActionType.SampleRateChange:
                Document.Samples = entry.NewSamples;
                Document.SampleRate = entry.NewSampleRate;
                UpdateFormatText();
                break;
            default:
            {
                // In-place entries are copied back only if an earlier Undo has captured their
                // result.
                if (entry.NewSamples.Length > 0)
                {
                    var startIdx = entry.StartSample * Document.Channels;
                    Array.Copy(entry.NewSamples, 0, Document.Samples, startIdx, entry.NewSamples.Length);
                }
                break;
            }
        }

        // Positions recorded before a sample-rate change are measured at the old rate, so they are
        // discarded.
        if (entry.ActionType == UndoActionType.SampleRateChange)
        {
            Selection = new AudioSelection();
            CursorPosition = 0;
        }
        else
        {
            Selection = new AudioSelection(entry.SelectionStart, entry.SelectionEnd);
            CursorPosition = entry.CursorPosition;
        }
        AfterEdit();
        StatusText = LocalizationService.GetString("Label_Redo") + " " + entry.Description;
    }

    private void OnPositionChanged(object? sender, long position)
    {
        // Position updates are marshalled to the UI thread, where the playback position, its text
        // and the playback format label are refreshed on every update.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            PlaybackPosition = position;
            if (Document != null)
            {
                PlaybackPositionText = FormatTime(position, Document.SampleRate);
            }
            UpdatePlaybackFormatText();
        });
    }

    private void OnPlaybackStopped(object? sender, EventArgs e)
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // The check runs inside the dispatched callback. If the engine is playing again by
            // then, this stop notice is ignored and the UI state is kept.
            if (AudioEngine.IsPlaying)
            {
                return;
            }

            IsPlaying = false;
            PlaybackPositionText = "00:00.000";
            PlaybackFormatText = "";
            PlaybackPosition = 0;
        });
    }

    private void UpdatePlaybackFormatText()
    {
        // With no active playback format, the label is cleared rather than left showing an old
        // value.
        var format = AudioEngine.PlaybackFormat;
        if (format == null)
        {
            PlaybackFormatText = "";
            return;
        }

        PlaybackFormatText = $"{LocalizationService.GetString("Label_Playback")} {format.BitsPerSample}bit / {format.SampleRate}Hz";
    }

    public void UpdateOutputDeviceText()
    {
        if (OutputMode == AudioOutputMode.Asio)
        {
            // The ASIO label shows the actual resampled rate when resampling is active, the
            // configured rate in resample mode, and a direct-source label otherwise.
            var srText = AudioEngine.IsAsioResamplingActive
                ? $"Resampled {AudioEngine.AsioEffectiveOutputRate}Hz"
                : (AudioEngine.PlaybackMode == PlaybackMode.Resample
                    ? $"Resampled {AudioEngine.ResampleOutputSampleRate}Hz"
                    : LocalizationService.GetString("Label_SourceDirect"));
            OutputDeviceText = $"ASIO: {AudioEngine.AsioDriverName} ({srText})";
            return;
        }

        try
        {
            // The enumerator is disposed at the end of the try block through the using
            // declaration.
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            var wasapiDeviceId = AudioEngine.WasapiOutputDeviceId;
            NAudio.CoreAudioApi.MMDevice device;
            if (!string.IsNullOrEmpty(wasapiDeviceId))
            {
                // If the saved device id cannot be opened, the default render endpoint for
                // multimedia is used instead.
                try
                {
                    device = enumerator.GetDevice(wasapiDeviceId);
                }
                catch
                {
                    device = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
                }
            }
            else
            {
                device = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
            }
            // WASAPI shows the device's shared mix format, even in exclusive mode.
            var format = device.AudioClient.MixFormat;
            // Modes other than the two WASAPI ones get an empty prefix.
            var modeStr = OutputMode switch
            {
                AudioOutputMode.WasapiShared => LocalizationService.GetString("Menu_WasapiShared"),
                AudioOutputMode.WasapiExclusive => LocalizationService.GetString("Menu_WasapiExclusive"),
                _ => "",
            };
            OutputDeviceText = $"{modeStr}: {device.FriendlyName} {format.BitsPerSample}bit / {format.SampleRate}Hz";
        }
        catch
        {
            // If enumeration fails, only the shared-mode name is shown, without device or format
            // details.
            OutputDeviceText = LocalizationService.GetString("Menu_WasapiShared");
        }
    }

    public void UpdatePositionOffset()
    {
        // The engine's displayed position is offset by the latency of the active output path. This
        // runs at construction, after a mode change and after each start.
        AudioEngine.PositionOffsetMs = OutputMode == AudioOutputMode.Asio
            ? AudioEngine.GetAsioLatencyMs()
            : AudioEngine.GetWasapiLatencyMs();
    }

    private void UpdatePositionText()
    {
        // Without a document there is no sample rate to convert with, so the zero time is shown.
        if (Document == null)
        {
            PositionText = "00:00.000";
            return;
        }

        PositionText = FormatTime(CursorPosition, Document.SampleRate);
    }

    private void UpdateSelectionText()
    {
        if (Document == null || !Selection.HasSelection)
        {
            SelectionText = "";
            return;
        }

        var start = FormatTime(Selection.NormalizedStart, Document.SampleRate);
        var end = FormatTime(Selection.NormalizedEnd, Document.SampleRate);
        // Start, end and length are all shown as times. For example, frames 44100–88200 at 44,100
        // Hz show "00:01.000 - 00:02.000 (00:01.000)".
        var length = FormatTime(Selection.Length, Document.SampleRate);
        SelectionText = $"{LocalizationService.GetString("Status_Selection")} {start} - {end} ({length})";
    }

    private void UpdateFormatText()
    {
        if (Document == null)
        {
            FormatText = "";
            return;
        }

        // Any source format other than FLAC, ALAC or DSD is labelled WAV. Any channel count other
        // than 1 is labelled Stereo.
        var formatName = Document.SourceFormat switch
        {
            AudioFormat.Flac => "FLAC",
            AudioFormat.Alac => "ALAC",
            AudioFormat.Dsd => "DSD → PCM",
            _ => "WAV"
        };

        FormatText = $"{formatName} / {Document.BitsPerSample}bit / {Document.SampleRate}Hz / {(Document.Channels == 1 ? "Mono" : "Stereo")}";
    }

    public void UpdateDurationText()
    {
        if (Document == null)
        {
            DurationText = "";
            return;
        }

        // The sample count uses culture-specific grouping, so 88200 frames at 44,100 Hz show
        // "00:02.000 (88,200 …)" in English cultures.
        DurationText = $"{FormatTime(Document.TotalSamples, Document.SampleRate)} ({Document.TotalSamples:N0} {LocalizationService.GetString("Label_Samples")})";
    }

    /// <summary>
    /// For a rate of zero or below, the zero time string is returned, which avoids dividing by
    /// zero. For example, 6,615,000 samples at 44,100 Hz are 150 s, giving 2 minutes and 30
    /// seconds, shown as "02:30.000". Minutes past 99 simply show more digits.
    /// </summary>
    private static string FormatTime(long samples, int sampleRate)
    {
        if (sampleRate <= 0)
        {
            return "00:00.000";
        }

        var totalSeconds = (double)samples / sampleRate;
        var minutes = (int)(totalSeconds / 60);
        var seconds = totalSeconds % 60;
        return $"{minutes:D2}:{seconds:00.000}";
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this without
    /// arguments.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;

        // Handlers are detached before the engine is disposed, so a late engine event cannot reach
        // this view model.
        AudioEngine.PositionChanged -= OnPositionChanged;
        AudioEngine.PlaybackStopped -= OnPlaybackStopped;
        AudioEngine.PlaybackError -= OnPlaybackError;
        AudioEngine.PlaybackWarning -= OnPlaybackWarning;
        AudioEngine.PlaybackNotice -= OnPlaybackNotice;
        AudioEngine.AsioConfigChanged -= OnAsioConfigChanged;
        AudioEngine.AsioWarmupChanged -= OnAsioWarmupChanged;
        AudioEngine.Dispose();
        RecordingEngine.Dispose();
        GC.SuppressFinalize(this);
    }
}
