/*
 * Pushes left pan, right pan and width slider values into a StereoPanRealtimeEffect that is
 * installed as the engine's preview effect in the constructor and removed in OnClosed. Sliders
 * work in percent and are exposed as factors, e.g. -100 becomes -1.0 and 130 becomes 1.3. Value
 * changes, presets and reset refresh the labels and the effect, while Apply only raises
 * ApplyRequested for the owner to act on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanteRa.Core;
using LanteRa.Core.Dsp;
using LanteRa.Models;

namespace LanteRa.Views;

/// <summary>
/// Non-modal stereo pan dialog with realtime preview via AudioEngine.
/// </summary>
public partial class StereoPanDialog : Window
{
    private const double DefaultPanL = -100.0;
    private const double DefaultPanR = 100.0;
    private const double DefaultWidth = 100.0;
    private const double PresetNarrowWidth = 70.0;
    private const double PresetWideWidth = 130.0;

    private readonly AudioEngine _audioEngine;
    private readonly StereoPanRealtimeEffect _effect;
    /// <summary>
    /// Starts true so value changes raised while InitializeComponent builds the sliders return
    /// early, before _effect exists.
    /// </summary>
    private bool _suppressEvents = true;

    public StereoPanDialog(AudioEngine audioEngine, AudioDocument document)
    {
        InitializeComponent();

        _audioEngine = audioEngine;
        // Sized to the document's channel count.
        _effect = new StereoPanRealtimeEffect(document.Channels);

        // Install preview effect
        _audioEngine.SetPreviewEffect(_effect);

        // Defaults are set with events muted, then labels and effect are refreshed once
        // explicitly.
        _suppressEvents = true;
        SliderPanL.Value = DefaultPanL;
        SliderPanR.Value = DefaultPanR;
        SliderWidth.Value = DefaultWidth;
        _suppressEvents = false;

        UpdateLabels();
        PushSettingsToEffect();

        DialogFocusHelper.AttachAutoUnfocus(this);
    }

    public event EventHandler? ApplyRequested;
    public event EventHandler? PlayPauseRequested;

    // ── Public ─────────────────────────────────────────────────────────────

    public float PanL => (float)(SliderPanL.Value / 100.0);
    /// <summary>
    /// Slider percent divided by 100, e.g. a right pan of 50 gives 0.5 and a width of 70 gives 0.7.
    /// </summary>
    public float PanR => (float)(SliderPanR.Value / 100.0);
    public float StereoWidth => (float)(SliderWidth.Value / 100.0);

    // ── Private ────────────────────────────────────────────────────────────

    private void PushSettingsToEffect()
    {
        _effect.UpdateSettings(PanL, PanR, StereoWidth);
    }

    private void UpdateLabels()
    {
        LblPanL.Text = FormatPan(SliderPanL.Value);
        LblPanR.Text = FormatPan(SliderPanR.Value);
        LblWidth.Text = $"{SliderWidth.Value:0} %";
    }

    private static string FormatPan(double value)
    {
        // Rounds to a whole step, e.g. -100 gives "L 100", 37.6 gives "R 38", and anything
        // rounding to 0 gives "C".
        int rounded = (int)System.Math.Round(value);
        if (rounded == 0)
        {
            return "C";
        }

        return rounded > 0 ? $"R {rounded}" : $"L {-rounded}";
    }

    // ── Event Handlers ─────────────────────────────────────────────────────

    private void OnParameterChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressEvents)
        {
            return;
        }

        UpdateLabels();
        PushSettingsToEffect();
    }

    private void OnSliderMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not Slider slider)
        {
            return;
        }

        // One step per wheel notch whatever the delta size; marked handled so the wheel does not
        // also scroll the window.
        slider.Value += e.Delta > 0 ? 1 : -1;
        e.Handled = true;
    }

    private void OnSliderDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Single clicks are left unhandled so normal slider dragging still works.
        if (e.ClickCount < 2)
        {
            return;
        }

        if (sender is not Slider slider)
        {
            return;
        }
        if (slider == SliderPanL)
        {
            slider.Value = DefaultPanL;
        }
        else if (slider == SliderPanR)
        {
            slider.Value = DefaultPanR;
        }
        else if (slider == SliderWidth)
        {
            slider.Value = DefaultWidth;
        }

        e.Handled = true;
    }

    private void OnPresetCenter(object sender, RoutedEventArgs e)
    {
        // Both pans change with events muted, so the effect receives one update holding both
        // values rather than one per slider.
        _suppressEvents = true;
        SliderPanL.Value = 0.0;
        SliderPanR.Value = 0.0;
        _suppressEvents = false;
        UpdateLabels();
        PushSettingsToEffect();
    }

    private void OnPresetNarrow(object sender, RoutedEventArgs e)
    {
        SetWidth(PresetNarrowWidth);
    }

    private void OnPresetWide(object sender, RoutedEventArgs e)
    {
        SetWidth(PresetWideWidth);
    }

    private void SetWidth(double width)
    {
        _suppressEvents = true;
        SliderWidth.Value = width;
        _suppressEvents = false;
        UpdateLabels();
        PushSettingsToEffect();
    }

    private void OnReset(object sender, RoutedEventArgs e)
    {
        _suppressEvents = true;
        SliderPanL.Value = DefaultPanL;
        SliderPanR.Value = DefaultPanR;
        SliderWidth.Value = DefaultWidth;
        _suppressEvents = false;
        UpdateLabels();
        PushSettingsToEffect();
    }

    private void OnBypassClicked(object sender, RoutedEventArgs e)
    {
        // Bypass is toggled on the effect directly; slider values and settings stay as they are.
        _effect.Bypass = ChkBypass.IsChecked == true;
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        // The subscriber reads PanL, PanR and StereoWidth to apply them, then closes the dialog.
        ApplyRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Cancel applies nothing; it only closes the window.
        Close();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Remove preview effect on close
        _audioEngine.SetPreviewEffect(null);
    }

    private void OnDialogPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled)
        {
            return;
        }

        // Skipped when a text box has focus so Space still types there, and when an earlier
        // handler already consumed the key.
        if (e.Key == Key.Space && Keyboard.FocusedElement is not TextBox)
        {
            PlayPauseRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }
}
