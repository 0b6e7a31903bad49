/*
 * Modal dialog for choosing a mains hum frequency; Show opens it over an owner window and returns
 * whether OK was pressed, along with the chosen frequency.
 */
using System.Windows;
using System.Windows.Controls;

namespace LanteRa.Views;

public partial class HumRemovalDialog : Window
{
    public float SelectedFrequency { get; private set; } = 60f;

    public HumRemovalDialog()
    {
        InitializeComponent();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Anything other than a checked 50 Hz button yields 60, including a null (indeterminate)
        // state.
        SelectedFrequency = Rad50.IsChecked == true ? 50f : 60f;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    public static bool Show(Window owner, out float frequency)
    {
        var dlg = new HumRemovalDialog { Owner = owner };
        bool ok = dlg.ShowDialog() == true;
        frequency = dlg.SelectedFrequency;
        return ok;
    }
}
