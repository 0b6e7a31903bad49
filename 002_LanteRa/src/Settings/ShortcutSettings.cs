namespace LanteRa.Settings;

/// <summary>
/// One key gesture per action, written as ShortcutSettingsDialog builds them: modifiers in the
/// order Ctrl, Shift, Alt, then the WPF <c>Key</c> name ("Ctrl+Shift+S", "Space"). Empty means
/// no shortcut.
/// </summary>
public class ShortcutSettings
{
    public string PlayPause { get; set; } = "Space";
    public string Stop { get; set; } = "Escape";
    public string Open { get; set; } = "Ctrl+O";
    public string Save { get; set; } = "Ctrl+S";
    public string SaveAs { get; set; } = "Ctrl+Shift+S";
    public string Undo { get; set; } = "Ctrl+Z";
    public string Redo { get; set; } = "Ctrl+Y";
    public string Cut { get; set; } = "Ctrl+X";
    public string Copy { get; set; } = "Ctrl+C";
    public string Paste { get; set; } = "Ctrl+V";
    public string Delete { get; set; } = "Delete";
    public string SelectAll { get; set; } = "Ctrl+A";
    public string Deselect { get; set; } = "Ctrl+D";
    public string MonitorToggle { get; set; } = "M";
    public string RecordStart { get; set; } = "R";
    public string ZoomIn { get; set; } = "Ctrl+OemPlus";
    public string ZoomOut { get; set; } = "Ctrl+OemMinus";
    public string ZoomFit { get; set; } = "Ctrl+D0";
    public string ToggleSpectrogram { get; set; } = "Tab";
}
