/*
 * Edits keyboard shortcuts on a private copy of the given ShortcutSettings, so the caller's object
 * stays untouched. BuildGrid adds one row per ShortcutEntries item: a localized label beside a
 * read-only text box tagged with the property name. While one of those boxes has focus,
 * OnPreviewKeyDown turns the pressed key and held modifiers into a string such as "Ctrl+Shift+Z".
 * If another action already uses that string, it asks whether to take it over, then stores the
 * result through SetShortcutValue. Reset reloads defaults from a fresh ShortcutSettings, and OK or
 * Cancel only set DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LanteRa.Core;
using LanteRa.Settings;

namespace LanteRa.Views;

public partial class ShortcutSettingsDialog : Window
{
    private readonly ShortcutSettings _shortcuts;
    /// <summary>
    /// Text boxes keyed by property name, so a row can be updated when its binding is cleared as a
    /// duplicate or reset.
    /// </summary>
    private readonly Dictionary<string, TextBox> _textBoxes = [];
    /// <summary>
    /// The shortcut box that currently has focus, and null otherwise, which makes OnPreviewKeyDown
    /// ignore key presses.
    /// </summary>
    private TextBox? _activeTextBox;

    /// <summary>
    /// Sets the row order and drives the duplicate search and reset; each PropName must match a
    /// case in GetShortcutValue and SetShortcutValue and a ShortcutSettings property, otherwise its
    /// row shows empty and edits to it are dropped.
    /// </summary>
    private static readonly (string PropName, string LocKey)[] ShortcutEntries =
    [
        ("PlayPause", "Shortcut_PlayPause"),
        ("Stop", "Shortcut_Stop"),
        ("Open", "Shortcut_Open"),
        ("Save", "Shortcut_Save"),
        ("SaveAs", "Shortcut_SaveAs"),
        ("Undo", "Shortcut_Undo"),
        ("Redo", "Shortcut_Redo"),
        ("Cut", "Shortcut_Cut"),
        ("Copy", "Shortcut_Copy"),
        ("Paste", "Shortcut_Paste"),
        ("Delete", "Shortcut_Delete"),
        ("SelectAll", "Shortcut_SelectAll"),
        ("Deselect", "Shortcut_Deselect"),
        ("MonitorToggle", "Shortcut_MonitorToggle"),
        ("RecordStart", "Shortcut_RecordStart"),
        ("ZoomIn", "Shortcut_ZoomIn"),
        ("ZoomOut", "Shortcut_ZoomOut"),
        ("ZoomFit", "Shortcut_ZoomFit"),
        ("ToggleSpectrogram", "Shortcut_ToggleSpectrogram"),
    ];

    public ShortcutSettingsDialog(ShortcutSettings shortcuts)
    {
        // Must run before BuildGrid, which adds rows to the ShortcutGrid created here.
        InitializeComponent();
        // Copies every property, so edits made here, even in a cancelled dialog, never reach the
        // caller's instance.
        _shortcuts = new ShortcutSettings
        {
            PlayPause = shortcuts.PlayPause,
            Stop = shortcuts.Stop,
            Open = shortcuts.Open,
            Save = shortcuts.Save,
            SaveAs = shortcuts.SaveAs,
            Undo = shortcuts.Undo,
            Redo = shortcuts.Redo,
            Cut = shortcuts.Cut,
            Copy = shortcuts.Copy,
            Paste = shortcuts.Paste,
            Delete = shortcuts.Delete,
            SelectAll = shortcuts.SelectAll,
            Deselect = shortcuts.Deselect,
            MonitorToggle = shortcuts.MonitorToggle,
            RecordStart = shortcuts.RecordStart,
            ZoomIn = shortcuts.ZoomIn,
            ZoomOut = shortcuts.ZoomOut,
            ZoomFit = shortcuts.ZoomFit,
            ToggleSpectrogram = shortcuts.ToggleSpectrogram,
        };
        // Needs _shortcuts filled first, since each box is created showing its current value.
        BuildGrid();
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void BuildGrid()
    {
        for (int i = 0; i < ShortcutEntries.Length; i++)
        {
            // Row i holds the label in column 0 and the text box in column 1.
            ShortcutGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var label = new TextBlock
            {
                Text = LocalizationService.GetString(ShortcutEntries[i].LocKey),
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 8, 4)
            };
            Grid.SetRow(label, i);
            Grid.SetColumn(label, 0);
            _ = ShortcutGrid.Children.Add(label);

            string propName = ShortcutEntries[i].PropName;
            string currentValue = GetShortcutValue(propName);

            // Read-only so typed characters never become text and the value is set only by
            // OnPreviewKeyDown; Tag carries the property name used to look the binding up later.
            var textBox = new TextBox
            {
                Text = FormatKeyDisplay(currentValue),
                IsReadOnly = true,
                Padding = new Thickness(4),
                Margin = new Thickness(0, 4, 0, 4),
                Tag = propName,
                Cursor = Cursors.Hand
            };

            textBox.GotFocus += (_, _) =>
            {
                _activeTextBox = textBox;
                textBox.Background = new SolidColorBrush(Color.FromRgb(180, 200, 255));
            };

            textBox.LostFocus += (_, _) =>
            {
                textBox.Background = Brushes.White;
                // Clears the active box only if it is still this one, so a box that has already
                // taken over stays active.
                if (_activeTextBox == textBox)
                {
                    _activeTextBox = null;
                }
            };

            Grid.SetRow(textBox, i);
            Grid.SetColumn(textBox, 1);
            _ = ShortcutGrid.Children.Add(textBox);
            _textBoxes[propName] = textBox;
        }
    }

    /// <summary>
    /// Rewrites Key enum names into the characters they print, e.g. "Ctrl+D1" shows as "Ctrl+1" and
    /// "Ctrl+OemPlus" as "Ctrl++"; the stored value keeps the enum names.
    /// </summary>
    private static string FormatKeyDisplay(string shortcut)
    {
        // Replace common virtual key names with nicer display
        return shortcut
            .Replace("OemPlus", "+")
            .Replace("OemMinus", "-")
            .Replace("OemPeriod", ".")
            .Replace("OemComma", ",")
            .Replace("OemQuestion", "/")
            .Replace("OemOpenBrackets", "[")
            .Replace("OemCloseBrackets", "]")
            .Replace("OemSemicolon", ";")
            .Replace("OemQuotes", "\'")
            .Replace("OemBackslash", "\\")
            .Replace("OemTilde", "`")
            .Replace("D0", "0")
            .Replace("D1", "1")
            .Replace("D2", "2")
            .Replace("D3", "3")
            .Replace("D4", "4")
            .Replace("D5", "5")
            .Replace("D6", "6")
            .Replace("D7", "7")
            .Replace("D8", "8")
            .Replace("D9", "9");
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_activeTextBox == null)
        {
            return;
        }

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+F
        // yields F rather than System.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Ignore modifier-only keys
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            // Returning without handling keeps the box waiting, so the user can hold modifiers
            // before pressing the main key.
            return;
        }

        // Build shortcut string
        string shortcut = "";
        // Modifiers are always written in the order Ctrl, Shift, Alt, so Shift+Ctrl+S and
        // Ctrl+Shift+S both become "Ctrl+Shift+S", which the exact comparison in
        // FindDuplicateAction relies on.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            shortcut += "Ctrl+";
        }

        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            shortcut += "Shift+";
        }

        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            shortcut += "Alt+";
        }

        shortcut += key.ToString();
        // Marked handled before the duplicate check, so the key is consumed even when the user
        // declines the reassignment.
        e.Handled = true;

        // Check for duplicates
        string targetPropName = (_activeTextBox.Tag?.ToString()) ?? "";
        string? duplicateAction = FindDuplicateAction(shortcut, targetPropName);

        if (duplicateAction != null)
        {
            string actionName = LocalizationService.GetString("Shortcut_" + duplicateAction);
            // The localized template takes the display form of the shortcut as {0} and the other
            // action's label as {1}; literal \n sequences in the resource become line breaks.
            string msg = string.Format(LocalizationService.GetString("Shortcut_Duplicate_Confirm"), FormatKeyDisplay(shortcut), actionName)
                .Replace("\\n", "\n");

            MessageBoxResult result = MessageBox.Show(
                this,
                msg,
                LocalizationService.GetString("App_Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Declining leaves both bindings as they were.
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // Clear the duplicate binding from the other action
            SetShortcutValue(duplicateAction, "");
            if (_textBoxes.TryGetValue(duplicateAction, out TextBox? dupTb))
            {
                dupTb.Text = "";
            }
        }

        // The box shows the display form while the settings keep the enum-name form.
        _activeTextBox.Text = FormatKeyDisplay(shortcut);
        SetShortcutValue(targetPropName, shortcut);
    }

    /// <summary>
    /// Returns the first other action, in ShortcutEntries order, whose stored string equals the
    /// shortcut exactly. The target action is skipped, so pressing its own current key is no
    /// conflict, and an empty shortcut returns null at once.
    /// </summary>
    private string? FindDuplicateAction(string shortcut, string excludePropName)
    {
        if (string.IsNullOrEmpty(shortcut))
        {
            return null;
        }

        foreach ((string propName, _) in ShortcutEntries)
        {
            if (propName == excludePropName)
            {
                continue;
            }

            string val = GetShortcutValue(propName);
            if (val == shortcut)
            {
                return propName;
            }
        }

        return null;
    }

    private string GetShortcutValue(string name)
    {
        // Unknown names yield an empty string, shown as an unbound shortcut.
        return name switch
        {
            "PlayPause" => _shortcuts.PlayPause,
            "Stop" => _shortcuts.Stop,
            "Open" => _shortcuts.Open,
            "Save" => _shortcuts.Save,
            "SaveAs" => _shortcuts.SaveAs,
            "Undo" => _shortcuts.Undo,
            "Redo" => _shortcuts.Redo,
            "Cut" => _shortcuts.Cut,
            "Copy" => _shortcuts.Copy,
            "Paste" => _shortcuts.Paste,
            "Delete" => _shortcuts.Delete,
            "SelectAll" => _shortcuts.SelectAll,
            "Deselect" => _shortcuts.Deselect,
            "MonitorToggle" => _shortcuts.MonitorToggle,
            "RecordStart" => _shortcuts.RecordStart,
            "ZoomIn" => _shortcuts.ZoomIn,
            "ZoomOut" => _shortcuts.ZoomOut,
            "ZoomFit" => _shortcuts.ZoomFit,
            "ToggleSpectrogram" => _shortcuts.ToggleSpectrogram,
            _ => ""
        };
    }

    /// <summary>
    /// Unknown names, including the empty name from an untagged box, change nothing.
    /// </summary>
    private void SetShortcutValue(string name, string value)
    {
        switch (name)
        {
            case "PlayPause": _shortcuts.PlayPause = value; break;
            case "Stop": _shortcuts.Stop = value; break;
            case "Open": _shortcuts.Open = value; break;
            case "Save": _shortcuts.Save = value; break;
            case "SaveAs": _shortcuts.SaveAs = value; break;
            case "Undo": _shortcuts.Undo = value; break;
            case "Redo": _shortcuts.Redo = value; break;
            case "Cut": _shortcuts.Cut = value; break;
            case "Copy": _shortcuts.Copy = value; break;
            case "Paste": _shortcuts.Paste = value; break;
            case "Delete": _shortcuts.Delete = value; break;
            case "SelectAll": _shortcuts.SelectAll = value; break;
            case "Deselect": _shortcuts.Deselect = value; break;
            case "MonitorToggle": _shortcuts.MonitorToggle = value; break;
            case "RecordStart": _shortcuts.RecordStart = value; break;
            case "ZoomIn": _shortcuts.ZoomIn = value; break;
            case "ZoomOut": _shortcuts.ZoomOut = value; break;
            case "ZoomFit": _shortcuts.ZoomFit = value; break;
            case "ToggleSpectrogram": _shortcuts.ToggleSpectrogram = value; break;
        }
    }

    /// <summary>
    /// Returns the working copy itself with all edits made, whatever DialogResult holds.
    /// </summary>
    public ShortcutSettings GetResult() => _shortcuts;

    private void OnReset(object sender, RoutedEventArgs e)
    {
        ShortcutSettings defaults = new();
        foreach ((string propName, _) in ShortcutEntries)
        {
            // Reads each default by reflection on the property named by PropName, and a missing
            // property gives an empty string; the text boxes are refreshed as well, since changing
            // the settings does not update them.
            string defaultVal = typeof(ShortcutSettings).GetProperty(propName)?.GetValue(defaults)?.ToString() ?? "";
            SetShortcutValue(propName, defaultVal);
            if (_textBoxes.TryGetValue(propName, out TextBox? tb))
            {
                tb.Text = FormatKeyDisplay(defaultVal);
            }
        }
    }

    /// <summary>
    /// Setting DialogResult closes a window shown with ShowDialog and tells the caller which button
    /// ended it.
    /// </summary>
    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
