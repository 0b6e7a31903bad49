/*
 * Hosts the editor's window: it routes menus, toolbar buttons and keyboard shortcuts to
 * MainViewModel and hosts a WaveformView inside ViewScroll. Every handler goes through Run or
 * RunBusyAsync, so exceptions end up in a message box. IsBusy both blocks a second long job and
 * swallows keys while a job is writing samples. Any action that replaces or drops the document
 * (open, recent, record, close, exit) first passes ConfirmDiscardOrSave. The meter timer is
 * started by playback or by monitoring and stops itself on the first tick when neither is active.
 * At most one effect dialog is open at a time, held in _effectDialog and closed whenever the
 * document changes.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LanteRa.Core;
using LanteRa.Core.Dsp;
using LanteRa.Models;
using LanteRa.Settings;
using LanteRa.ViewModels;
using LanteRa.Views;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace LanteRa;

/// <summary>
/// The main window: menus, toolbar and status bar over <see cref="MainViewModel"/>. Every handler
/// shows its error in a message box instead of letting it end the program.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Label and pattern pairs for OpenFileDialog; the first entry lists every extension, so the
    /// dialog opens showing all supported formats together.
    /// </summary>
    private const string OpenFilter = "Audio|*.wav;*.flac;*.m4a;*.dsf;*.dff|WAV|*.wav|FLAC|*.flac|ALAC|*.m4a|DSD|*.dsf;*.dff";
    /// <summary>
    /// Also sizes the span of frames OnMeterTick reads during playback, so each tick's peak covers
    /// roughly the audio played since the previous tick.
    /// </summary>
    private const int MeterIntervalMs = 50;

    private readonly MainViewModel _vm;
    /// <summary>
    /// Built in the constructor from _vm and the ViewScroll scroll bar, whose range it keeps in
    /// step with zoom and scroll.
    /// </summary>
    private readonly WaveformView _view;
    private readonly DispatcherTimer _meterTimer;
    /// <summary>The chosen input source (InputDeviceId form); null takes the default capture device.</summary>
    private string? _inputDeviceId;
    /// <summary>Shortcut actions by ShortcutSettings property name.</summary>
    private readonly Dictionary<string, Action> _shortcutActions;
    /// <summary>The one open effect dialog; the engine holds one preview effect.</summary>
    private Window? _effectDialog;

    public MainWindow()
    {
        // Set first, before the components and the view model are created, so any string they look
        // up through LocalizationService comes in this language.
        LocalizationService.SetLanguage("ja");
        InitializeComponent();
        _vm = new MainViewModel();
        DataContext = _vm;
        // Subscribed before the view exists, so meter and effect-dialog handling is already in
        // place when the first document arrives.
        _vm.PropertyChanged += OnViewModelChanged;
        _view = new WaveformView(_vm, ViewScroll);
        // Any zoom, scroll or spectrogram toggle in the view re-lays the dB or frequency axis next
        // to it.
        _view.ViewChanged += (_, _) => UpdateScale();
        ViewHost.Child = _view;
        // This DispatcherTimer constructor starts the timer at once; the first tick with nothing
        // playing or monitoring resets the meter and stops it again. Background priority lets
        // input and rendering run ahead of meter updates.
        _meterTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(MeterIntervalMs), DispatcherPriority.Background, OnMeterTick, Dispatcher);
        // Keys must be ShortcutSettings property names, because OnPreviewKeyDown reads the bound
        // gesture by reflection with each key. Open, Save and SaveAs call the menu handlers, so a
        // shortcut goes through the same save prompt and dialogs as the menu.
        _shortcutActions = new()
        {
            [nameof(ShortcutSettings.PlayPause)] = TogglePlayPause,
            [nameof(ShortcutSettings.Stop)] = () => _vm.Stop(),
            [nameof(ShortcutSettings.Open)] = () => OnOpen(this, new RoutedEventArgs()),
            [nameof(ShortcutSettings.Save)] = () => OnSave(this, new RoutedEventArgs()),
            [nameof(ShortcutSettings.SaveAs)] = () => OnSaveAs(this, new RoutedEventArgs()),
            [nameof(ShortcutSettings.Undo)] = () => _vm.Undo(),
            [nameof(ShortcutSettings.Redo)] = () => _vm.Redo(),
            [nameof(ShortcutSettings.Cut)] = () => _vm.CutSelection(),
            [nameof(ShortcutSettings.Copy)] = () => _vm.CopySelection(),
            [nameof(ShortcutSettings.Paste)] = () => _vm.Paste(),
            [nameof(ShortcutSettings.Delete)] = () => _vm.DeleteSelection(),
            [nameof(ShortcutSettings.SelectAll)] = SelectAll,
            [nameof(ShortcutSettings.Deselect)] = Deselect,
            [nameof(ShortcutSettings.MonitorToggle)] = ToggleMonitor,
            [nameof(ShortcutSettings.RecordStart)] = ToggleRecording,
            [nameof(ShortcutSettings.ZoomIn)] = _view.ZoomIn,
            [nameof(ShortcutSettings.ZoomOut)] = _view.ZoomOut,
            [nameof(ShortcutSettings.ZoomFit)] = _view.ZoomFit,
            [nameof(ShortcutSettings.ToggleSpectrogram)] = ToggleSpectrogram,
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Status text is set once the window is laid out; a file named on the command line is then
        // opened.
        _vm.UpdateReadyStatus();
        // The task is discarded on purpose: OpenFileAsync catches and shows its own errors, so
        // nothing is lost by not awaiting it.
        if (App.StartupFilePath != null) _ = OpenFileAsync(App.StartupFilePath);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Choosing Cancel in the save prompt, or a save that fails or is cancelled, keeps the
        // window open.
        if (!ConfirmDiscardOrSave())
        {
            e.Cancel = true;
            return;
        }
        // Stopping the timer first keeps a late tick from reading the engines after Dispose, and
        // settings are saved while the view model is still alive.
        _meterTimer.Stop();
        _vm.SaveSettings();
        _vm.Dispose();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string L(string key) => LocalizationService.GetString(key);

    private void ShowError(Exception ex) =>
        MessageBox.Show(this, ex.Message, L("App_Title"), MessageBoxButton.OK, MessageBoxImage.Error);

    /// <summary>
    /// Runs a synchronous action and shows any exception in a message box, so a failing edit leaves
    /// the window running.
    /// </summary>
    private void Run(Action action)
    {
        try { action(); }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Runs a long job behind the busy overlay, with its progress in percent; true when it ran to
    /// its end.
    /// </summary>
    private async Task<bool> RunBusyAsync(string busyKey, Func<IProgress<double>, Task> job)
    {
        // A job already running wins: the new one is refused and reported as not run, which
        // callers such as OnSampleRate treat like a failure.
        if (_vm.IsBusy) return false;
        var label = L(busyKey);
        _vm.BusyText = label;
        _vm.IsBusy = true;
        try
        {
            // Progress<double> is created on the UI thread, so reports are posted back to it; p is
            // a fraction, e.g. 0.42 shows the label with "42%" on a second line.
            await job(new Progress<double>(p => _vm.BusyText = $"{label}\n{p * 100:0}%"));
            return true;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ShowError(ex); }
        finally { _vm.IsBusy = false; }
        return false;
    }

    /// <summary>
    /// The meter runs whenever playback starts, wherever it started; an open effect dialog closes
    /// with the document it previews.
    /// </summary>
    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Playback can only start the timer here; stopping is left to OnMeterTick, which does it
        // once nothing is playing or monitoring.
        if (e.PropertyName == nameof(MainViewModel.IsPlaying) && _vm.IsPlaying) _meterTimer.Start();
        else if (e.PropertyName == nameof(MainViewModel.Document)) _effectDialog?.Close();
    }

    /// <summary>The selection's frames, or the whole document without one.</summary>
    private (long Start, long End) EditRange(AudioDocument doc) => _vm.Selection.HasSelection
        ? (_vm.Selection.NormalizedStart, _vm.Selection.NormalizedEnd)
        : (0, doc.TotalSamples);

    /// <summary>Asks to save a modified document; false means the user cancelled.</summary>
    private bool ConfirmDiscardOrSave()
    {
        var doc = _vm.Document;
        // With no document, or no unsaved change, nothing is asked.
        if (doc == null || !doc.IsModified) return true;
        // A document without a file is named by the recording title.
        var answer = MessageBox.Show(this, string.Format(L("Dialog_SaveChanges"), doc.HasFile ? doc.FileName : L("Title_Recording")),
            L("App_Title"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Cancel keeps the current document and makes the caller abandon its action.
        if (answer == MessageBoxResult.Cancel) return false;
        // Yes saves in place when possible, otherwise through Save As; if that save fails or its
        // dialog is cancelled, false is returned and the caller stops as well.
        if (answer == MessageBoxResult.Yes) return SaveDocument(saveAs: !CanSaveInPlace(doc));
        return true;
    }

    /// <summary>
    /// Only an existing file that is not DSD is overwritten in place; DSD documents and recordings
    /// always go through Save As.
    /// </summary>
    private static bool CanSaveInPlace(AudioDocument doc) => doc.HasFile && doc.SourceFormat != AudioFormat.Dsd;

    // ── File ──────────────────────────────────────────────────────────────────

    private async Task OpenFileAsync(string path)
    {
        try
        {
            // Errors from loading are shown here rather than thrown, so fire-and-forget callers
            // are covered.
            await _vm.LoadFileAsync(path);
            // The loaded file can change LoopMode, so the menu check is brought back in line.
            LoopMenu.IsChecked = _vm.LoopMode == LoopMode.On;
        }
        catch (Exception ex) { ShowError(ex); }
    }

    private async void OnOpen(object sender, RoutedEventArgs e)
    {
        // The prompt comes before the file dialog, so cancelling it never shows the picker.
        if (!ConfirmDiscardOrSave()) return;
        var dlg = new OpenFileDialog { Filter = OpenFilter };
        if (dlg.ShowDialog(this) == true) await OpenFileAsync(dlg.FileName);
    }

    private void OnRecentOpened(object sender, RoutedEventArgs e)
    {
        RecentMenu.Items.Clear();
        foreach (var path in _vm.Settings.RecentFiles)
        {
            // Underscores are doubled because a single underscore in a WPF menu header marks an
            // access key and would vanish from the path.
            var item = new MenuItem { Header = path.Replace("_", "__") };
            item.Click += async (_, _) =>
            {
                // Each item captures its own path; the save prompt runs at click time, not when
                // the menu is built.
                if (ConfirmDiscardOrSave()) await OpenFileAsync(path);
            };
            RecentMenu.Items.Add(item);
        }
        // An empty list gets one disabled placeholder, so the submenu never opens blank.
        if (RecentMenu.Items.Count == 0) RecentMenu.Items.Add(new MenuItem { Header = L("Menu_NoRecent"), IsEnabled = false });
    }

    /// <summary>
    /// With no document, saveAs is false and SaveDocument returns at once; a recording or DSD
    /// document is sent to Save As.
    /// </summary>
    private void OnSave(object sender, RoutedEventArgs e) => SaveDocument(saveAs: _vm.Document is { } d && !CanSaveInPlace(d));

    private void OnSaveAs(object sender, RoutedEventArgs e) => SaveDocument(saveAs: true);

    /// <summary>
    /// Saves over the file in its own format and depth, or through SaveAsDialog; true when the
    /// document was saved.
    /// </summary>
    private bool SaveDocument(bool saveAs)
    {
        var doc = _vm.Document;
        if (doc == null) return false;
        // In-place save keeps the file's path and bit depth, without dither; Save As replaces all
        // three with the dialog's choices.
        string path = doc.FilePath;
        int bits = doc.BitsPerSample;
        bool dither = false;
        if (saveAs)
        {
            // The suggested path comes from the document, the configured default folder and the
            // current time.
            var dlg = new SaveAsDialog(AudioFileService.SaveAsDefaultPath(doc, _vm.Settings.DefaultSaveFolder, DateTime.Now),
                doc.BitsPerSample, doc.SourceFormat) { Owner = this };
            // Closing the dialog any way but OK saves nothing and reports false.
            if (dlg.ShowDialog() != true) return false;
            (path, bits, dither) = (dlg.SelectedFilePath, dlg.SelectedBitDepth, dlg.SelectedDither);
        }

        try
        {
            // Playback is stopped before the file is written.
            _vm.Stop();
            AudioFileService.Save(doc, path, bits, dither);
            // The document is updated only after Save returns, so when writing throws, its path,
            // depth, format and modified flag stay as they were.
            doc.FilePath = path;
            // The depth recorded is what AudioFileService reports for this path and requested
            // depth, which can differ from the one chosen in the dialog.
            doc.BitsPerSample = AudioFileService.SavedBitDepth(path, bits);
            doc.SourceFormat = AudioFileService.FormatOf(path);
            doc.IsModified = false;
            // The saved path goes to the recent list, and settings are written at once so the list
            // survives a crash.
            _vm.Settings.AddRecentFile(path);
            _vm.SaveSettings();
            _vm.StatusText = $"{L("Status_Saved")} {doc.FileName}";
            return true;
        }
        catch (Exception ex)
        {
            ShowError(ex);
            return false;
        }
    }

    private void OnCloseDocument(object sender, RoutedEventArgs e)
    {
        // Closing the document is subject to the same save prompt as opening another.
        if (ConfirmDiscardOrSave()) _vm.CloseDocument();
    }

    private void OnExit(object sender, RoutedEventArgs e) => Close();

    // ── Edit ──────────────────────────────────────────────────────────────────

    private void OnUndo(object sender, RoutedEventArgs e) => Run(_vm.Undo);
    private void OnRedo(object sender, RoutedEventArgs e) => Run(_vm.Redo);
    private void OnCut(object sender, RoutedEventArgs e) => Run(_vm.CutSelection);
    private void OnCopy(object sender, RoutedEventArgs e) => Run(_vm.CopySelection);
    private void OnPaste(object sender, RoutedEventArgs e) => Run(_vm.Paste);
    private void OnDelete(object sender, RoutedEventArgs e) => Run(_vm.DeleteSelection);
    private void OnSelectAll(object sender, RoutedEventArgs e) => SelectAll();
    private void OnDeselect(object sender, RoutedEventArgs e) => Deselect();
    private void OnConcatenateBefore(object sender, RoutedEventArgs e) => Run(_vm.ConcatenateBefore);
    private void OnConcatenateAfter(object sender, RoutedEventArgs e) => Run(_vm.ConcatenateAfter);

    private void SelectAll()
    {
        if (_vm.Document == null) return;
        // Selecting everything spans frames 0 to TotalSamples and ends with OnSelectionCompleted,
        // as a mouse drag in WaveformView does.
        _vm.Selection = new AudioSelection(0, _vm.Document.TotalSamples);
        _vm.OnSelectionCompleted();
    }

    private void Deselect()
    {
        // An empty AudioSelection means no selection; the view model is then told it was cleared.
        _vm.Selection = new AudioSelection();
        _vm.OnSelectionCleared();
    }

    private void OnInsertSilence(object sender, RoutedEventArgs e)
    {
        var dlg = new InsertSilenceDialog { Owner = this };
        // The view model runs only after OK; the dialog's start and end lengths are in
        // milliseconds.
        if (dlg.ShowDialog() == true) Run(() => _vm.InsertSilenceAtEdges(dlg.ResultStartMs, dlg.ResultEndMs));
    }

    private void OnTrimSilence(object sender, RoutedEventArgs e)
    {
        var dlg = new TrimSilenceDialog { Owner = this };
        // The silence threshold is passed in dB as the dialog returns it.
        if (dlg.ShowDialog() == true) Run(() => _vm.TrimSilence(dlg.ResultThresholdDb));
    }

    private void OnSnapA(object sender, RoutedEventArgs e) => _vm.SnapA();
    private void OnShowA(object sender, RoutedEventArgs e) => _vm.ShowA();
    private void OnShowB(object sender, RoutedEventArgs e) => _vm.ShowB();
    private void OnClearSnapshot(object sender, RoutedEventArgs e) => _vm.ClearSnapshot();

    // ── Process ───────────────────────────────────────────────────────────────

    private void OnVolume(object sender, RoutedEventArgs e)
    {
        if (_vm.Document is not { } doc) return;
        // Peak and RMS per channel are measured over the same range the change will touch: the
        // selection, or the whole document without one.
        var (start, end) = EditRange(doc);
        var result = VolumeDialog.Show(this,
            SampleEditor.GetPeakDbPerChannel(doc.Samples, doc.Channels, start, end),
            SampleEditor.GetRmsDbPerChannel(doc.Samples, doc.Channels, start, end));
        // A null result means the dialog was cancelled.
        if (result != null) Run(() => _vm.AdjustVolumePerChannel(result));
    }

    private void OnFadeIn(object sender, RoutedEventArgs e) => Run(_vm.ApplyFadeIn);
    private void OnFadeOut(object sender, RoutedEventArgs e) => Run(_vm.ApplyFadeOut);
    private void OnNormalizePeak(object sender, RoutedEventArgs e) => Run(() => _vm.ApplyNormalize());
    private void OnSilence(object sender, RoutedEventArgs e) => Run(_vm.ApplySilence);
    private void OnReverse(object sender, RoutedEventArgs e) => Run(_vm.ApplyReverse);
    private void OnSwapChannels(object sender, RoutedEventArgs e) => Run(_vm.ApplySwapChannels);
    private void OnToStereo(object sender, RoutedEventArgs e) => Run(_vm.ApplyConvertToStereo);

    private void OnInvertPolarity(object sender, RoutedEventArgs e) =>
        Run(() => _vm.InvertPolarity(int.Parse((string)((MenuItem)sender).Tag, CultureInfo.InvariantCulture)));

    private void OnToMono(object sender, RoutedEventArgs e) =>
        Run(() => _vm.ApplyConvertToMono(Enum.Parse<SampleEditor.MonoMode>((string)((MenuItem)sender).Tag)));

    private void OnNormalize(object sender, RoutedEventArgs e)
    {
        if (_vm.Document is not { } doc) return;
        // The dialog measures the whole document, frames 0 to TotalSamples, whatever the
        // selection; applying, redrawing and undoing are handed to it as callbacks into the view
        // model and the view.
        var dlg = new NormalizeDialog(doc.Samples, doc.SampleRate, doc.Channels, 0, doc.TotalSamples,
            applyTp: t => _vm.ApplyNormalizeTpAsync(t),
            applyLufs: (lufs, tp, progress) => _vm.ApplyNormalizeLufsAsync(lufs, tp, progress),
            refreshWaveform: RefreshView,
            undo: _vm.Undo)
        { Owner = this };
        dlg.ShowDialog();
    }

    /// <summary>New rate through InputDialog; the samples go through the project's sinc resampler.</summary>
    private async void OnSampleRate(object sender, RoutedEventArgs e)
    {
        if (_vm.Document is not { } doc) return;
        // The current rate is offered as the default text; null means the prompt was cancelled.
        var text = InputDialog.Show(this, L("Prompt_SampleRate"), L("Menu_SampleRate"), doc.SampleRate.ToString(CultureInfo.InvariantCulture));
        if (text == null) return;
        // Only whole numbers from 8000 to 768000 inclusive, parsed culture-invariant, are
        // accepted.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var newRate) || newRate < 8000 || newRate > 768000)
        {
            MessageBox.Show(this, L("Error_InvalidSampleRate"), L("App_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (newRate == doc.SampleRate) return;

        float[]? resampled = null;
        // Resampling runs on the thread pool behind the busy overlay, and its progress is ignored;
        // if the job is refused because another is running, or throws, resampled stays null and
        // the document is left unchanged.
        await RunBusyAsync("Busy_Processing", _ => Task.Run(() => resampled = Resample(doc.Samples, doc.Channels, doc.SampleRate, newRate)));
        if (resampled != null) Run(() => _vm.ApplySampleRateChange(resampled, newRate));
    }

    private static float[] Resample(float[] samples, int channels, int fromRate, int toRate)
    {
        // The interleaved float samples are copied into a byte array so NAudio can read them as a
        // raw IEEE-float stream with the document's rate and channel count.
        var bytes = MemoryMarshal.AsBytes(samples.AsSpan()).ToArray();
        var source = new RawSourceWaveStream(bytes, 0, bytes.Length, WaveFormat.CreateIeeeFloatWaveFormat(fromRate, channels));
        var resampler = new SincResamplingSampleProvider(source.ToSampleProvider(), toRate);
        // Capacity is the expected output length plus one frame, e.g. 1,000,000 floats from 44100
        // to 48000 Hz reserves 1,088,435 plus the channel count.
        var result = new List<float>((int)((long)samples.Length * toRate / fromRate) + channels);
        // The buffer is a whole number of frames, 8192 per channel.
        var buffer = new float[8192 * channels];
        int read;
        while ((read = resampler.Read(buffer, 0, buffer.Length)) > 0) result.AddRange(buffer.AsSpan(0, read));
        return result.ToArray();
    }

    private void OnDcOffset(object sender, RoutedEventArgs e)
    {
        if (_vm.Document is not { } doc) return;
        // The offset is measured first and shown; only a confirmed dialog removes it.
        if (DcOffsetDialog.Show(this, SampleEditor.MeasureDcOffset(doc.Samples, doc.Channels))) Run(_vm.RemoveDcOffset);
    }

    private void OnCaptureNoiseProfile(object sender, RoutedEventArgs e) => Run(_vm.CaptureNoiseProfile);

    private async void OnNoiseReduction(object sender, RoutedEventArgs e)
    {
        // Without a captured noise profile the command does nothing.
        if (_vm.Document is not { } doc || !_vm.HasNoiseProfile) return;
        // The range is fixed before the dialog opens, so the text shown and the frames processed
        // agree even if the selection changes meanwhile.
        var (start, end) = EditRange(doc);
        var range = _vm.Selection.HasSelection ? _vm.SelectionText : L("Label_WholeFile");
        if (!NoiseReductionDialog.Show(this, range, out var strength, out var floor)) return;
        // ApplyNoiseReductionAsync gets the dialog's strength and floor together with the
        // overlay's progress.
        await RunBusyAsync("Busy_Processing", p => _vm.ApplyNoiseReductionAsync(start, end, strength, floor, p));
    }

    private async void OnHumRemoval(object sender, RoutedEventArgs e)
    {
        // Only the dialog's frequency is passed on; the view model decides which range it covers.
        if (!HumRemovalDialog.Show(this, out var frequency)) return;
        await RunBusyAsync("Busy_Processing", p => _vm.ApplyHumRemovalAsync(frequency, p));
    }

    /// <summary>
    /// Opens a modeless effect dialog, closing the one already open; Apply runs the matching effect
    /// on the document and then closes the dialog, which takes its preview out of the engine.
    /// </summary>
    private void ShowEffectDialog<T>(Func<AudioEngine, AudioDocument, T> create, Action<T, EventHandler> onApply,
        Action<T, EventHandler> onPlayPause, Func<T, IProgress<double>, Task> apply) where T : Window
    {
        // With no document no dialog opens.
        if (_vm.Document is not { } doc) return;
        // Closing the previous dialog runs its Closed handler, which clears _effectDialog before
        // the new one is stored.
        _effectDialog?.Close();
        T dlg;
        // A constructor that throws is reported, and no dialog is shown or stored.
        try { dlg = create(_vm.AudioEngine, doc); }
        catch (Exception ex) { ShowError(ex); return; }
        dlg.Owner = this;
        onApply(dlg, async (_, _) =>
        {
            // The dialog closes only when the job ran to its end and it is still the current
            // dialog; a failed, refused or cancelled apply leaves it open to retry.
            if (await RunBusyAsync("Busy_Processing", p => apply(dlg, p)) && _effectDialog == dlg) dlg.Close();
        });
        // Play/Pause in the dialog drives the main transport, so the preview is heard through the
        // normal playback path.
        onPlayPause(dlg, (_, _) => TogglePlayPause());
        // The slot is cleared only if it still holds this dialog, so a dialog closing late never
        // clears its successor.
        dlg.Closed += (_, _) => { if (_effectDialog == dlg) _effectDialog = null; };
        _effectDialog = dlg;
        // Show, not ShowDialog: the main window stays usable while the effect is previewed.
        dlg.Show();
    }

    private void OnCompressor(object sender, RoutedEventArgs e) => ShowEffectDialog(
        (engine, doc) => new CompressorDialog(engine, doc), (d, h) => d.ApplyRequested += h, (d, h) => d.PlayPauseRequested += h,
        (d, p) => _vm.ApplyCompressorAsync(d.CurrentSettings, p));

    private void OnEq(object sender, RoutedEventArgs e) => ShowEffectDialog(
        (engine, doc) => new EqDialog(engine, doc), (d, h) => d.ApplyRequested += h, (d, h) => d.PlayPauseRequested += h,
        (d, p) => _vm.ApplyParametricEqAsync(d.CurrentBands, p));

    private void OnReverb(object sender, RoutedEventArgs e) => ShowEffectDialog(
        (engine, doc) => new ReverbDialog(engine, doc), (d, h) => d.ApplyRequested += h, (d, h) => d.PlayPauseRequested += h,
        (d, p) => _vm.ApplyReverbAsync(d.CurrentSettings, p));

    private void OnStereoPan(object sender, RoutedEventArgs e) => ShowEffectDialog(
        (engine, doc) => new StereoPanDialog(engine, doc), (d, h) => d.ApplyRequested += h, (d, h) => d.PlayPauseRequested += h,
        (d, _) => { _vm.ApplyStereoPan(d.PanL, d.PanR, d.StereoWidth); return Task.CompletedTask; });

    // ── Analyze ───────────────────────────────────────────────────────────────

    private void OnLoudness(object sender, RoutedEventArgs e)
    {
        if (_vm.Document is not { } doc) return;
        // The file path is passed only when the document has a file; a recording gets null.
        Run(() => new LoudnessDialog(doc.Samples, doc.SampleRate, doc.Channels, doc.HasFile ? doc.FilePath : null) { Owner = this }.ShowDialog());
    }

    private void OnPhaseDiagnosis(object sender, RoutedEventArgs e)
    {
        if (_vm.Document is not { } doc) return;
        var (start, end) = EditRange(doc);
        // The analysis covers the selection, or the whole document without one.
        var dlg = PhaseDiagnosisDialog.Show(this, PhaseAnalysisService.Analyze(doc.Samples, doc.Channels, start, end));
        // Of the diagnosed fixes, the InvertR one is applied here, as polarity inversion of
        // channel 1.
        if (dlg.ApplyFix && dlg.FixType == PhaseAnalysisService.FixType.InvertR) Run(() => _vm.InvertPolarity(1));
    }

    // ── Playback ──────────────────────────────────────────────────────────────

    private void OnPlayPause(object sender, RoutedEventArgs e) => TogglePlayPause();

    private void TogglePlayPause() => _vm.TogglePlayPause();
    private void OnStop(object sender, RoutedEventArgs e) => _vm.Stop();

    private void OnLoop(object sender, RoutedEventArgs e)
    {
        // Loop flips between On and Off, and the menu check follows the view model's value.
        _vm.LoopMode = _vm.LoopMode == LoopMode.On ? LoopMode.Off : LoopMode.On;
        LoopMenu.IsChecked = _vm.LoopMode == LoopMode.On;
    }

    private void OnSpeed(object sender, RoutedEventArgs e) =>
        _vm.PlaybackSpeed = float.Parse((string)((MenuItem)sender).Tag, CultureInfo.InvariantCulture);

    private void OnOutputOpened(object sender, RoutedEventArgs e)
    {
        // The check marks are rebuilt each time the menu opens, from the view model's current
        // output mode.
        MenuWasapiShared.IsChecked = _vm.OutputMode == AudioOutputMode.WasapiShared;
        MenuWasapiExclusive.IsChecked = _vm.OutputMode == AudioOutputMode.WasapiExclusive;
        AsioMenu.Items.Clear();
        string[] drivers;
        // If driver enumeration throws, the list is treated as empty and the placeholder is shown.
        try { drivers = AsioOut.GetDriverNames(); }
        catch { drivers = []; }
        foreach (var name in drivers)
        {
            var item = new MenuItem
            {
                Header = name.Replace("_", "__"),
                IsChecked = _vm.OutputMode == AudioOutputMode.Asio && _vm.AudioEngine.AsioDriverName == name,
            };
            item.Click += (_, _) => SelectAsio(name);
            AsioMenu.Items.Add(item);
        }
        if (drivers.Length == 0) AsioMenu.Items.Add(new MenuItem { Header = L("Menu_NoAsioDrivers"), IsEnabled = false });
    }

    private void SelectAsio(string driverName)
    {
        // The channel offset saved for this driver is restored, or 0 when none was saved, and set
        // on the engine before the driver and output mode change.
        _vm.AudioEngine.AsioChannelOffset = _vm.Settings.AsioOutputChannelOffsets.TryGetValue(driverName, out var offset) ? offset : 0;
        _vm.AudioEngine.AsioDriverName = driverName;
        _vm.OutputMode = AudioOutputMode.Asio;
        _vm.SaveSettings();
    }

    private void OnWasapiShared(object sender, RoutedEventArgs e)
    {
        _vm.OutputMode = AudioOutputMode.WasapiShared;
        _vm.SaveSettings();
    }

    private void OnWasapiExclusive(object sender, RoutedEventArgs e)
    {
        _vm.OutputMode = AudioOutputMode.WasapiExclusive;
        _vm.SaveSettings();
    }

    // ── Settings ──────────────────────────────────────────────────────────────

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        var dlg = new SettingsDialog(_vm.Settings) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        var s = _vm.Settings;
        s.InitialViewSeconds = dlg.ResultInitialViewSeconds;
        s.PlaybackMode = dlg.ResultPlaybackMode;
        s.ResampleOutputSampleRate = dlg.ResultResampleOutputSampleRate;
        s.NativeDacMarginMs = dlg.ResultNativeDacMarginMs;
        s.DefaultSaveFolder = dlg.ResultDefaultSaveFolder;
        // Playback mode settings are applied only after every result is copied, so they read the
        // new values; settings are then saved.
        _vm.ApplyPlaybackModeSettings();
        _vm.SaveSettings();
    }

    private void OnShortcuts(object sender, RoutedEventArgs e)
    {
        var dlg = new ShortcutSettingsDialog(_vm.Settings.Shortcuts) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // The whole shortcut set is replaced, and OnPreviewKeyDown reads it on the next key.
        _vm.Settings.Shortcuts = dlg.GetResult();
        _vm.SaveSettings();
    }

    private void OnLanguage(object sender, RoutedEventArgs e)
    {
        // The Tag holds the language code; the view model then refreshes the texts it builds
        // itself.
        LocalizationService.SetLanguage((string)((MenuItem)sender).Tag);
        _vm.OnLanguageChanged();
    }

    // ── Keyboard ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Builds the gesture the way ShortcutSettingsDialog stores it (Ctrl+, Shift+, Alt+, then the
    /// key name) and runs the action whose setting matches.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Behind the busy overlay a job is writing the samples: no key reaches the window.
        if (_vm.IsBusy)
        {
            // Marking the key handled keeps it from reaching any control, not only the shortcut
            // table.
            e.Handled = true;
            return;
        }
        // While a text box has focus, keys go to it and no shortcut fires.
        if (Keyboard.FocusedElement is TextBox) return;
        // Alt combinations arrive as Key.System with the real key in SystemKey: Alt+F4 builds
        // "Alt+F4", and Ctrl+Shift+Z builds "Ctrl+Shift+Z".
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var gesture = (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? "Ctrl+" : "")
                    + (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? "Shift+" : "")
                    + (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ? "Alt+" : "")
                    + key;
        var shortcuts = _vm.Settings.Shortcuts;
        foreach (var (name, action) in _shortcutActions)
        {
            // Each entry's property is read by reflection and compared with the gesture; the first
            // match in dictionary order runs, and the rest are skipped.
            if (typeof(ShortcutSettings).GetProperty(name)?.GetValue(shortcuts) as string != gesture) continue;
            e.Handled = true;
            // Run keeps an exception from a shortcut action from escaping the key handler.
            Run(action);
            return;
        }
    }

    /// <summary>Redraws the audio view after the samples change outside the view model's events.</summary>
    private void RefreshView() => _view.InvalidateVisual();

    // ── View ──────────────────────────────────────────────────────────────────

    private void OnZoomIn(object sender, RoutedEventArgs e) => _view.ZoomIn();
    private void OnZoomOut(object sender, RoutedEventArgs e) => _view.ZoomOut();
    private void OnZoomFit(object sender, RoutedEventArgs e) => _view.ZoomFit();
    private void OnToggleSpectrogram(object sender, RoutedEventArgs e) => ToggleSpectrogram();

    private void ToggleSpectrogram()
    {
        _view.ToggleSpectrogram();
        // The menu check follows the view's state, whether the toggle came from the menu or a
        // shortcut.
        SpectrogramMenu.IsChecked = _view.ShowSpectrogram;
    }

    /// <summary>dB axis beside the waveform, frequency axis beside the spectrogram.</summary>
    private void UpdateScale()
    {
        // Only one axis shows at a time, chosen by the view's mode.
        DbScale.Visibility = _view.ShowSpectrogram ? Visibility.Collapsed : Visibility.Visible;
        FreqScale.Visibility = _view.ShowSpectrogram ? Visibility.Visible : Visibility.Collapsed;
        // Without a document, 44100 Hz is assumed, the same fallback FrequencyRange uses.
        FreqScale.SampleRate = _vm.Document?.SampleRate ?? 44100;
        (FreqScale.ViewFreqMin, FreqScale.ViewFreqMax) = _view.FrequencyRange;
    }

    // ── Recording and monitoring ──────────────────────────────────────────────

    private void OnInputOpened(object sender, RoutedEventArgs e)
    {
        InputMenu.Items.Clear();
        var sources = new List<(string Name, string Id)>();
        try
        {
            // WASAPI and ASIO are enumerated in separate try blocks, so one failing still leaves
            // the other's sources listed.
            using var enumerator = new MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                sources.Add((device.FriendlyName, InputDeviceId.ForWasapi(device.ID)));
        }
        catch { }
        try
        {
            foreach (var driver in AsioOut.GetDriverNames())
                sources.Add(("ASIO: " + driver, InputDeviceId.ForAsio(driver)));
        }
        catch { }

        foreach (var (name, id) in sources)
        {
            // An item is checked only when its id equals the chosen source; with none chosen
            // (null), nothing is checked.
            var item = new MenuItem { Header = name.Replace("_", "__"), IsChecked = id == _inputDeviceId };
            item.Click += (_, _) =>
            {
                // Monitoring, and any recording with it, is stopped before the source changes; the
                // new source is used the next time monitoring starts.
                if (_vm.RecordingEngine.IsMonitoring) ToggleMonitor();
                _inputDeviceId = id;
            };
            InputMenu.Items.Add(item);
        }
        if (sources.Count == 0) InputMenu.Items.Add(new MenuItem { Header = L("Menu_NoInputs"), IsEnabled = false });
    }

    private void OnMonitorToggle(object sender, RoutedEventArgs e) => ToggleMonitor();
    private void OnRecordStart(object sender, RoutedEventArgs e) => ToggleRecording();
    private void OnRecordStop(object sender, RoutedEventArgs e) => StopRecording();

    private string? DefaultInputId()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // The default capture endpoint for the console role; any failure, such as having no
            // capture device, yields null.
            return InputDeviceId.ForWasapi(enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console).ID);
        }
        catch { return null; }
    }

    private bool StartMonitoring()
    {
        // A chosen source wins; otherwise the current default device is looked up at each start.
        var id = _inputDeviceId ?? DefaultInputId();
        if (id == null)
        {
            MessageBox.Show(this, L("Error_NoInputDevice"), L("App_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        var engine = _vm.RecordingEngine;
        try { engine.StartMonitoring(id); }
        catch (Exception ex)
        {
            // After a failed start the engine is stopped to undo whatever part started, ignoring
            // any error from that.
            try { engine.StopMonitoring(); } catch { }
            ShowError(ex);
            return false;
        }
        _vm.IsMonitoring = true;
        // The label shows the engine's format once monitoring runs, e.g. 24bit / 48000Hz.
        _vm.RecordingFormatText = $"{L("Label_Input")} {engine.BitsPerSample}bit / {engine.SampleRate}Hz";
        // The meter takes its lane count from the input, and the timer starts so peaks show while
        // monitoring.
        Meter.Channels = engine.Channels;
        _meterTimer.Start();
        return true;
    }

    private void ToggleMonitor()
    {
        if (!_vm.RecordingEngine.IsMonitoring)
        {
            StartMonitoring();
            return;
        }
        // A running recording is stopped first, so its samples become a document before the input
        // closes.
        if (_vm.RecordingEngine.IsRecording) StopRecording();
        _vm.RecordingEngine.StopMonitoring();
        _vm.IsMonitoring = false;
        _vm.RecordingFormatText = "";
        Meter.Reset();
    }

    /// <summary>Record starts (monitoring first when needed); pressed again, it stops.</summary>
    private void ToggleRecording()
    {
        var engine = _vm.RecordingEngine;
        if (engine.IsRecording)
        {
            StopRecording();
            return;
        }
        // A recording replaces the document, so unsaved changes are confirmed first.
        if (!ConfirmDiscardOrSave()) return;
        // If monitoring cannot start, recording does not either; StartMonitoring has already told
        // the user why.
        if (!engine.IsMonitoring && !StartMonitoring()) return;
        // Playback is stopped before capture begins.
        _vm.Stop();
        engine.StartRecording();
        _vm.IsRecording = true;
        _vm.StatusText = L("Status_Recording");
    }

    /// <summary>The recorded samples become a new unsaved document.</summary>
    private void StopRecording()
    {
        var engine = _vm.RecordingEngine;
        var samples = engine.StopRecording();
        _vm.IsRecording = false;
        // Less than one frame, or no channels, keeps nothing and leaves the current document in
        // place.
        if (samples.Length < engine.Channels || engine.Channels <= 0) return;
        // Opening the recording through Run means a failure is reported and the samples are
        // dropped.
        Run(() => _vm.OpenRecording(samples, engine.SampleRate, engine.Channels, engine.BitsPerSample));
    }

    /// <summary>Input peaks while monitoring or recording, the document's own while playing.</summary>
    private void OnMeterTick(object? sender, EventArgs e)
    {
        // Input monitoring takes precedence over playback for the meter.
        if (_vm.RecordingEngine.IsMonitoring)
        {
            var (left, right) = _vm.RecordingEngine.GetAndResetPeaks();
            Meter.SetLevels(left, right);
        }
        else if (_vm.IsPlaying && _vm.Document is { } doc)
        {
            // One tick's worth of frames from the playback position: at 44100 Hz that is 44100 ×
            // 50 / 1000 = 2205 frames.
            long from = _vm.PlaybackPosition, to = from + doc.SampleRate * MeterIntervalMs / 1000;
            // The channel index is clamped to the last channel, so a mono document shows the same
            // peak on both bars; a peak is the larger of -min and max.
            float Peak(int ch) => doc.Mipmap.GetPeak(Math.Min(ch, doc.Channels - 1), from, to) is var (min, max) ? Math.Max(-min, max) : 0f;
            // The meter shows at most two channels, like the waveform lanes.
            Meter.Channels = Math.Min(2, doc.Channels);
            Meter.SetLevels(Peak(0), Peak(1));
        }
        else
        {
            // With nothing to show, the meter is zeroed and the timer stops until playback or
            // monitoring starts it again.
            Meter.Reset();
            _meterTimer.Stop();
        }
    }
}
