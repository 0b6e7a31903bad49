/*
 * A modal dialog for picking a silence threshold in decibels with a slider. OK copies the slider
 * value into ResultThresholdDb and closes with a true DialogResult, while Cancel closes with false
 * and leaves the property unset.
 */
using System.Windows;
using System.Windows.Input;

namespace LanteRa.Views
{
    public partial class TrimSilenceDialog : Window
    {
        public float ResultThresholdDb { get; private set; }

        public TrimSilenceDialog()
        {
            InitializeComponent();
        }

        private void OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider can raise ValueChanged during InitializeComponent, before ValueText
            // exists.
            if (ValueText != null)
            {
                // The cast truncates toward zero, so -40.7 shows as "-40 dB".
                ValueText.Text = $"{(int)ThresholdSlider.Value} dB";
            }
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            ResultThresholdDb = (float)ThresholdSlider.Value;
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OnSliderWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is System.Windows.Controls.Slider slider)
            {
                // Each wheel event moves exactly one tick, whatever the size of Delta.
                slider.Value += e.Delta > 0 ? slider.TickFrequency : -slider.TickFrequency;
                // Marking the event handled keeps the wheel from also scrolling a parent.
                e.Handled = true;
            }
        }
    }
}
