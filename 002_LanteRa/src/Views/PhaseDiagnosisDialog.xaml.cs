/*
 * Shows a stereo phase analysis result as a verdict banner with a localized title and message, a
 * signed correlation readout and a pointer on a meter. It shows an Auto-Fix button only when the
 * suggested fix is InvertR. Rendering waits for Loaded. Choosing Auto-Fix records ApplyFix and
 * FixType and closes with true, and the static Show returns the dialog so the caller can read
 * them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanteRa.Core;

namespace LanteRa.Views;

/// <summary>
/// 位相・ステレオ診断ダイアログ
/// </summary>
public partial class PhaseDiagnosisDialog : Window
{
    private readonly PhaseAnalysisService.Result _result;

    /// <summary>ユーザーが Auto-Fix を選択したかどうか</summary>
    public bool ApplyFix { get; private set; }

    /// <summary>適用すべき修正タイプ</summary>
    public PhaseAnalysisService.FixType FixType { get; private set; }

    public PhaseDiagnosisDialog(PhaseAnalysisService.Result result)
    {
        InitializeComponent();
        _result = result;
        // Render waits for Loaded so that PointerCanvas.ActualWidth has normally been measured.
        Loaded += (_, _) => Render();
    }

    private void Render()
    {
        // verdict ごとの見た目
        string titleKey, msgKey;
        Color bannerBg;
        // Normal and Wide share the same green banner. The default branch covers NotApplicable and
        // any other verdict.
        switch (_result.Verdict)
        {
            case PhaseAnalysisService.Verdict.Normal:
                titleKey = "Phase_VerdictNormal";
                msgKey = "Phase_MsgNormal";
                bannerBg = Color.FromRgb(30, 56, 32);
                break;
            case PhaseAnalysisService.Verdict.Wide:
                titleKey = "Phase_VerdictWide";
                msgKey = "Phase_MsgWide";
                bannerBg = Color.FromRgb(30, 56, 32);
                break;
            case PhaseAnalysisService.Verdict.Mono:
                titleKey = "Phase_VerdictMono";
                msgKey = "Phase_MsgMono";
                bannerBg = Color.FromRgb(40, 48, 72);
                break;
            case PhaseAnalysisService.Verdict.Warning:
                titleKey = "Phase_VerdictWarning";
                msgKey = "Phase_MsgWarning";
                bannerBg = Color.FromRgb(90, 54, 30);
                break;
            case PhaseAnalysisService.Verdict.Silent:
                titleKey = "Phase_VerdictSilent";
                msgKey = "Phase_MsgSilent";
                bannerBg = Color.FromRgb(48, 48, 64);
                break;
            default:
                titleKey = "Phase_VerdictNotApplicable";
                msgKey = "Phase_MsgMonoFile";
                bannerBg = Color.FromRgb(48, 48, 64);
                break;
        }

        VerdictTitle.Text = LocalizationService.GetString(titleKey);
        VerdictMessage.Text = LocalizationService.GetString(msgKey);
        VerdictBanner.Background = new SolidColorBrush(bannerBg);

        // 数値表示・メーターのポインター
        if (_result.Verdict != PhaseAnalysisService.Verdict.NotApplicable
            && _result.Verdict != PhaseAnalysisService.Verdict.Silent)
        {
            // The format shows a sign on nonzero values: 0.5 becomes "+0.50", -0.25 becomes
            // "-0.25", and 0 becomes "0.00".
            CorrelationValue.Text = $"{_result.Correlation:+0.00;-0.00;0.00}";

            // メーター: [-1, +1] を [0, CanvasWidth] にマップ
            double canvasWidth = PointerCanvas.ActualWidth;
            // This fixed width is used while the canvas has no layout width yet.
            if (canvasWidth <= 0) canvasWidth = 488;
            // This centres the pointer on the mapped position. For example, correlation -0.5 on a
            // 488-wide canvas with a pointer 10 wide gives 0.5 × 0.5 × 488 − 5 = 117.
            double left = (_result.Correlation + 1.0) * 0.5 * canvasWidth - Pointer.Width * 0.5;
            Canvas.SetLeft(Pointer, left);
        }
        else
        {
            CorrelationValue.Text = "—";
            Pointer.Visibility = Visibility.Collapsed;
        }

        // Fix ボタンの表示
        if (_result.SuggestedFix == PhaseAnalysisService.FixType.InvertR)
        {
            // For any other SuggestedFix, these elements keep the visibility the XAML gives them.
            AutoFixButton.Visibility = Visibility.Visible;
            ExpectedAfterFixText.Visibility = Visibility.Visible;
            ExpectedAfterFixText.Text =
                $"{LocalizationService.GetString("Phase_ExpectedAfterFix")}: {_result.ExpectedCorrelationAfterFix:+0.00;-0.00;0.00}";
        }
    }

    private void OnAutoFix(object sender, RoutedEventArgs e)
    {
        ApplyFix = true;
        // ApplyFix becomes true only on this path; closing leaves it false.
        FixType = _result.SuggestedFix;
        DialogResult = true;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// ダイアログを表示する
    /// </summary>
    public static PhaseDiagnosisDialog Show(Window owner, PhaseAnalysisService.Result result)
    {
        var dlg = new PhaseDiagnosisDialog(result) { Owner = owner };
        // ShowDialog blocks until the dialog closes, and the returned dialog exposes ApplyFix and
        // FixType.
        dlg.ShowDialog();
        return dlg;
    }
}
