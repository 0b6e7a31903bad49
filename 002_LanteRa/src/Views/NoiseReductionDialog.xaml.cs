/*
 * Modal dialog that collects noise-reduction strength and floor from two sliders, each echoed live
 * in a text label, alongside a caller-supplied description of the range. Show returns whether OK
 * was pressed together with the slider values, or the 1.5 and 0.02 defaults if cancelled.
 */
using System.Windows;
using System.Windows.Controls;

namespace LanteRa.Views;

public partial class NoiseReductionDialog : Window
{
    public float Strength { get; private set; } = 1.5f;
    public float Floor { get; private set; } = 0.02f;

    public NoiseReductionDialog(string rangeDescription)
    {
        InitializeComponent();
        RangeText.Text = rangeDescription;
        UpdateStrengthText();
        UpdateFloorText();
    }

    private void OnStrengthChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Slider changes can fire while InitializeComponent is still building the tree, before the
        // label exists, hence the null check; the constructor refreshes both labels afterwards.
        if (StrengthText != null) UpdateStrengthText();
    }

    private void OnFloorChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (FloorText != null) UpdateFloorText();
    }

    private void UpdateStrengthText()
    {
        StrengthText.Text = $"{StrengthSlider.Value:0.00}";
    }

    private void UpdateFloorText()
    {
        FloorText.Text = $"{FloorSlider.Value:0.000}";
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        Strength = (float)StrengthSlider.Value;
        Floor = (float)FloorSlider.Value;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    public static bool Show(Window owner, string rangeDescription,
        out float strength, out float floor)
    {
        var dlg = new NoiseReductionDialog(rangeDescription) { Owner = owner };
        bool ok = dlg.ShowDialog() == true;
        strength = dlg.Strength;
        floor = dlg.Floor;
        return ok;
    }
}
