/*
 * Modal text prompt: the constructor fills in the title, prompt and default text, OK copies the
 * box into ResultText, and Show returns that text, or null when the dialog is cancelled or closed.
 */
using System.Windows;

namespace LanteRa.Views;

/// <summary>
/// Simple text-input dialog.
/// </summary>
public partial class InputDialog : Window
{
    public string ResultText { get; private set; } = "";

    public InputDialog(string prompt, string title = "Input", string defaultValue = "")
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = defaultValue;
        // Selecting the default text before focusing the box lets the first keystroke replace all
        // of it.
        InputBox.SelectAll();
        InputBox.Focus();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        ResultText = InputBox.Text;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    public static string? Show(Window owner, string prompt, string title = "Input", string defaultValue = "")
    {
        var dlg = new InputDialog(prompt, title, defaultValue) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg.ResultText : null;
    }
}
