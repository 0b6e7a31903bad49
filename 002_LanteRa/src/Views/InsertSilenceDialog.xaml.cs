/*
 * Lets the user choose start and end silence lengths in milliseconds with two sliders, showing
 * each value as it changes and exposing both as whole numbers once OK closes the dialog.
 */
using System.Windows;
namespace LanteRa.Views;
public partial class InsertSilenceDialog : Window {
    public int ResultStartMs { get; private set; }
    public int ResultEndMs { get; private set; }
    public InsertSilenceDialog() { InitializeComponent(); }
    /// <summary>
    /// The null check covers the handler running before the text element is assigned.
    /// </summary>
    private void OnStartValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { if (StartValueText != null) StartValueText.Text = $"{(int)StartSlider.Value} ms"; }
    private void OnEndValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { if (EndValueText != null) EndValueText.Text = $"{(int)EndSlider.Value} ms"; }
    /// <summary>
    /// The cast truncates, so 250.7 becomes 250.
    /// </summary>
    private void OnOk(object sender, RoutedEventArgs e) { ResultStartMs = (int)StartSlider.Value; ResultEndMs = (int)EndSlider.Value; DialogResult = true; }
    private void OnCancel(object sender, RoutedEventArgs e) { DialogResult = false; }
    /// <summary>
    /// Each wheel move steps by TickFrequency, and marking it handled stops the event from
    /// scrolling parent controls.
    /// </summary>
    private void OnSliderWheel(object sender, System.Windows.Input.MouseWheelEventArgs e) { if (sender is System.Windows.Controls.Slider s) { s.Value += e.Delta > 0 ? s.TickFrequency : -s.TickFrequency; e.Handled = true; } }
}
