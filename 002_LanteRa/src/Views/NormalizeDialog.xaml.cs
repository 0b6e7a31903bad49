/*
 * Measures integrated loudness, true peak and loudness range over a fixed sample range, and
 * applies a true-peak or loudness normalization through callbacks the caller supplies. The
 * constructor wraps those callbacks so they read the target properties at the moment they run.
 * OnApply copies the slider values into the targets and disables every control. From the second
 * apply on, it first undoes the previous one, then runs the callback and re-measures into the
 * After column. SetAllControlsEnabled also sets _isProcessing, and OnClosing checks that flag.
 * After the dialog closes, the caller reads Applied and the Result* strings.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using LanteRa.Core;

namespace LanteRa.Views;

/// <summary>
/// 「音量正規化」ダイアログ。
/// 重い計測・適用は async + busy indicator で行う。
/// 上段 = 処理前（計測ボタンで計測）、下段 = 適用後（再計測・ダイアログ開いたまま）。
/// </summary>
public partial class NormalizeDialog : Window
{
    /// <summary>
    /// Tp aims for a true-peak ceiling in dBTP. Lufs aims for integrated loudness and also passes
    /// TpLimitDbtp as a peak ceiling.
    /// </summary>
    public enum NormalizeMode { Tp, Lufs }

    /// <summary>TP アクションに渡すターゲット値</summary>
    public float TargetTpDbtp { get; private set; } = -1;

    /// <summary>LUFS アクションに渡すターゲット値</summary>
    public float TargetLufs { get; private set; } = -14;

    /// <summary>TP リミット値 — LUFS モードのみ使用</summary>
    public float TpLimitDbtp { get; private set; } = -1;

    /// <summary>
    /// OnApply sets this from the radio buttons at its start, so it reflects the last attempted
    /// mode even if that attempt then failed.
    /// </summary>
    public NormalizeMode Mode { get; private set; }

    /// <summary>適用が一度でも完了したか。</summary>
    public bool Applied { get; private set; }

    /// <summary>最後に適用した後の再計測結果。</summary>
    public string? ResultLufs { get; private set; }
    /// <summary>
    /// These hold the same formatted text as the After column, such as "-1.0 dBTP", and stay null
    /// until a re-measure after an apply completes.
    /// </summary>
    public string? ResultTp { get; private set; }
    public string? ResultLra { get; private set; }

    private readonly float[] _samples;
    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly long _startSample;
    private readonly long _endSample;
    private readonly Func<Task>? _applyTpAction;
    private readonly Func<IProgress<double>?, Task>? _applyLufsAction;
    private readonly Action? _refreshWaveform;
    private readonly Action? _undoAction;
    /// <summary>
    /// This is set together with Applied after each successful apply. It decides whether the next
    /// apply undoes first, and whether slider or mode changes re-enable Apply.
    /// </summary>
    private bool _hasApplied;
    /// <summary>
    /// True while SetAllControlsEnabled(false) is in effect, which is when OnClosing refuses to
    /// close.
    /// </summary>
    private bool _isProcessing;

    private static readonly SolidColorBrush GreenBrush = new(Color.FromRgb(0, 255, 128));
    private static readonly SolidColorBrush RedBrush = new(Color.FromRgb(255, 102, 102));

    public NormalizeDialog(
        float[] samples, int sampleRate, int channels, long startSample, long endSample,
        Func<float, Task>? applyTp = null, Func<float, float, IProgress<double>?, Task>? applyLufs = null,
        Action? refreshWaveform = null, Action? undo = null)
    {
        _samples = samples;
        _sampleRate = sampleRate;
        _channels = channels;
        _startSample = startSample;
        _endSample = endSample;
        // The lambdas read TargetTpDbtp, TargetLufs and TpLimitDbtp when they are invoked, not
        // now. So they pass on the values OnApply writes just before calling them.
        if (applyTp != null) _applyTpAction = () => applyTp(TargetTpDbtp);
        if (applyLufs != null) _applyLufsAction = (progress) => applyLufs(TargetLufs, TpLimitDbtp, progress);
        _refreshWaveform = refreshWaveform;
        _undoAction = undo;

        InitializeComponent();
        // These run after InitializeComponent, because the value TextBlocks only exist from then
        // on.
        UpdateSlider1Text();
        UpdateSlider2Text();
    }

    // ---------------------------------------------------------------------------
    // 計測
    // ---------------------------------------------------------------------------

    private async Task MeasureAsync(bool isAfter)
    {
        // バックグラウンド計測用にフィールドをローカルへ退避
        var samples = _samples;
        int sr = _sampleRate, ch = _channels;
        long start = _startSample, end = _endSample;
        // The measurement runs on a thread-pool thread, and the await resumes on the dispatcher
        // thread, where the TextBlocks below are set.
        var r = await Task.Run(() => LoudnessMeter.Measure(samples, sr, ch, start, end));

        // Silence measures as negative infinity and is shown as "-∞" instead of being formatted.
        // Other values get one decimal, for example -14.04 becomes "-14.0 LUFS".
        string lufs = double.IsNegativeInfinity(r.IntegratedLufs) ? "-∞ LUFS" : $"{r.IntegratedLufs:F1} LUFS";
        string tp = double.IsNegativeInfinity(r.TruePeakDbtp) ? "-∞ dBTP" : $"{r.TruePeakDbtp:F1} dBTP";
        string lra = $"{r.Lra:F1} LU";

        if (isAfter)
        {
            LufsAfterText.Text = lufs;
            TpAfterText.Text = tp;
            LraAfterText.Text = lra;
            ResultLufs = lufs;
            ResultTp = tp;
            ResultLra = lra;
            ShowAfterColumn(true);
        }
        else
        {
            LufsText.Text = lufs;
            TpText.Text = tp;
            LraText.Text = lra;
        }
    }

    private async void OnMeasure(object sender, RoutedEventArgs e)
    {
        // SetAllControlsEnabled(true) enables Apply unconditionally, so the old state is saved.
        // This keeps Apply disabled after a completed apply when the user only measures.
        bool applyWasEnabled = ApplyButton.IsEnabled;
        SetAllControlsEnabled(false);
        MeasuringText.Visibility = Visibility.Visible;
        // The After column stays hidden once this measure finishes; only the re-measure in OnApply
        // shows it again.
        ShowAfterColumn(false);

        try
        {
            await MeasureAsync(false);
        }
        finally
        {
            MeasuringText.Visibility = Visibility.Collapsed;
            SetAllControlsEnabled(true);
            // 計測前の Apply 状態を復元
            ApplyButton.IsEnabled = applyWasEnabled;
        }
    }

    // ---------------------------------------------------------------------------
    // 適用
    // ---------------------------------------------------------------------------

    private async void OnApply(object sender, RoutedEventArgs e)
    {
        Mode = TpMode.IsChecked == true ? NormalizeMode.Tp : NormalizeMode.Lufs;

        // slider値をダイアログ内プロパティにセット
        if (TpMode.IsChecked == true)
            TargetTpDbtp = (float)TargetSlider1.Value;
        else
        {
            // In LUFS mode, slider 1 holds the loudness target and slider 2 the peak limit. TP
            // mode leaves both of these properties unchanged.
            TargetLufs = (float)TargetSlider1.Value;
            TpLimitDbtp = (float)TargetSlider2.Value;
        }

        try
        {
            SetAllControlsEnabled(false);
            ResultText.Visibility = Visibility.Collapsed;
            ShowAfterColumn(false);
            ShowBusy(LocalizationService.GetString("Normalize_Applying"));

            // UIにbusyオーバーレイが描かれるのを待ってから重い処理
            await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.Render);

            // 2回目以降: まず元に戻してから適用（反復での信号劣化を防ぐため）
            if (_hasApplied)
            {
                if (_undoAction == null)
                {
                    // Nothing can undo the first apply, so the dialog is handed back as it was.
                    HideBusy();
                    SetAllControlsEnabled(true);
                    return;
                }

                _undoAction();
                _refreshWaveform?.Invoke();

                // Waveform再描画のために1フレーム待つ
                await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.Render);
                // A fixed 200 ms pause follows the render pass, before the apply callback starts.
                await Task.Delay(200);
            }

            if (Mode == NormalizeMode.Tp)
            {
                // If the matching callback is null, nothing is applied, yet the code below still
                // marks the dialog as applied and re-measures.
                if (_applyTpAction != null)
                    await _applyTpAction();
            }
            else
            {
                string applyingLabel = LocalizationService.GetString("Normalize_Applying");
                // A Progress created on the UI thread posts its reports back to that thread, so
                // the overlay text can be set here. For example, p = 0.456 shows "46%".
                var progress = new Progress<double>(p =>
                {
                    BusyOverlayText.Text = $"{applyingLabel}\n{p * 100:0}%";
                });

                if (_applyLufsAction != null)
                    await _applyLufsAction(progress);
            }

            _hasApplied = true;
            Applied = true;
            _refreshWaveform?.Invoke();

            ShowBusy(LocalizationService.GetString("Normalize_Remeasuring"));
            // Busy表示がペイントされるのを待ってから重い再計測に入る
            await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.Render);

            // The re-measure reads the same _samples array and range as the Before measurement.
            await MeasureAsync(true);

            ResultText.Text = LocalizationService.GetString("Normalize_Applied");
            ResultText.Foreground = GreenBrush;
            ResultText.Visibility = Visibility.Visible;
            HintText.Visibility = Visibility.Visible;
            HideBusy();
            SetAllControlsEnabled(true);
            // Apply stays disabled until a slider or mode change calls EnableApplyButton, so the
            // same settings are not applied twice in a row.
            ApplyButton.IsEnabled = false;
            CloseButton.Content = LocalizationService.GetString("Normalize_Close");
        }
        catch (Exception ex)
        {
            // A failure leaves _hasApplied and Applied as they were. All controls, Apply included,
            // come back for another try.
            HideBusy();
            ResultText.Text = string.Format(LocalizationService.GetString("Normalize_Error"), ex.Message);
            ResultText.Foreground = RedBrush;
            ResultText.Visibility = Visibility.Visible;
            SetAllControlsEnabled(true);
        }
    }

    private void ShowBusy(string text)
    {
        BusyOverlayText.Text = text;
        BusyOverlay.Visibility = Visibility.Visible;
    }

    private void HideBusy()
    {
        BusyOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// 全コントロールの有効/無効を一元管理
    /// </summary>
    private void SetAllControlsEnabled(bool enabled)
    {
        ApplyButton.IsEnabled = enabled;
        MeasureButton.IsEnabled = enabled;
        TpMode.IsEnabled = enabled;
        LufsMode.IsEnabled = enabled;
        TargetSlider1.IsEnabled = enabled;
        TargetSlider2.IsEnabled = enabled;
        CloseButton.IsEnabled = enabled;
        _isProcessing = !enabled;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_isProcessing)
        {
            // This blocks the title-bar close and any Close call while a measure or apply is
            // running.
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }

    private void EnableApplyButton()
    {
        // This only acts after a successful apply; before that, this method never changes Apply's
        // state.
        if (_hasApplied)
            ApplyButton.IsEnabled = true;
    }

    /// <summary>
    /// 処理後の結果列（After列）の表示/非表示を切り替える。
    /// </summary>
    private void ShowAfterColumn(bool visible)
    {
        Visibility v = visible ? Visibility.Visible : Visibility.Collapsed;
        AfterHeader.Visibility = v;
        LufsArrow.Visibility = v;
        LufsAfterText.Visibility = v;
        TpArrow.Visibility = v;
        TpAfterText.Visibility = v;
        LraArrow.Visibility = v;
        LraAfterText.Visibility = v;
    }

    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        // Checked events can fire during InitializeComponent, before both radio button fields are
        // assigned.
        if (TpMode == null || LufsMode == null) return;

        if (TpMode.IsChecked == true)
        {
            TargetLabel1.Text = LocalizationService.GetString("Normalize_TpTarget");
            TargetSlider1.Minimum = -3.0;
            TargetSlider1.Maximum = 0.0;
            // Switching modes resets the targets to their defaults: -1.0 dBTP, or -14.0 LUFS with
            // a -1.0 dBTP limit. Setting Value can raise ValueChanged, which runs the slider
            // handlers as well.
            TargetSlider1.Value = -1.0;
            TargetSlider1.TickFrequency = 0.1;

            Target2Panel.Visibility = Visibility.Collapsed;
        }
        else
        {
            TargetLabel1.Text = LocalizationService.GetString("Normalize_LufsTarget");
            TargetSlider1.Minimum = -25.0;
            TargetSlider1.Maximum = -5.0;
            TargetSlider1.Value = -14.0;
            TargetSlider1.TickFrequency = 0.1;

            Target2Panel.Visibility = Visibility.Visible;
            TargetSlider2.Value = -1.0;
        }

        UpdateSlider1Text();
        UpdateSlider2Text();
        EnableApplyButton();
    }

    private void OnSlider1Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateSlider1Text();
        EnableApplyButton();
    }

    private void OnSlider2Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateSlider2Text();
        EnableApplyButton();
    }

    private void OnSlider1Wheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        double step = 0.1;
        // Each wheel notch moves exactly 0.1, whatever the delta's size. Rounding removes floating
        // drift, so -1.0 + 0.1 becomes exactly -0.9. The slider coerces the result into its
        // Minimum and Maximum.
        double newVal = TargetSlider1.Value + (e.Delta > 0 ? step : -step);
        TargetSlider1.Value = Math.Round(newVal, 1);
        e.Handled = true;
    }

    private void OnSlider2Wheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        double step = 0.1;
        // The limit slider uses the same 0.1 stepping and rounding.
        double newVal = TargetSlider2.Value + (e.Delta > 0 ? step : -step);
        TargetSlider2.Value = Math.Round(newVal, 1);
        e.Handled = true;
    }

    private void UpdateSlider1Text()
    {
        if (TargetValue1 == null) return;
        // The unit follows the mode; for example, -14 in LUFS mode shows "-14.0 LUFS".
        string unit = TpMode?.IsChecked == true ? "dBTP" : "LUFS";
        TargetValue1.Text = $"{TargetSlider1.Value:F1} {unit}";
    }

    private void UpdateSlider2Text()
    {
        if (TargetValue2 == null) return;
        TargetValue2.Text = $"{TargetSlider2.Value:F1} dBTP";
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // The caller gets true when any apply succeeded, even if a later one failed. Assigning
        // DialogResult closes a window shown with ShowDialog.
        DialogResult = Applied;
    }
}
