using System.Windows;
using System.Windows.Controls;
using LanteRa.Core;

namespace LanteRa.Views;

/// <summary>
/// プリセット操作用の確認ダイアログと ComboBox 補助。
/// 1) 上書き確認: 同名プリセット存在時の確認
/// 2) 削除確認: ユーザー定義プリセット削除前の確認
/// </summary>
internal static class PresetDialogHelper
{
    /// <summary>上書き確認。既存プリセット名を含むメッセージを出し、Cancel なら false。</summary>
    public static bool ConfirmOverwrite(Window owner, string existingPresetName)
    {
        string message = string.Format(
            LocalizationService.GetString("Preset_OverwriteConfirm"), existingPresetName);
        return Confirm(owner, message);
    }

    /// <summary>削除確認。プリセット名を含むメッセージを出し、Cancel なら false。</summary>
    public static bool ConfirmDelete(Window owner, string presetName)
    {
        string message = string.Format(
            LocalizationService.GetString("Preset_DeleteConfirm"), presetName);
        return Confirm(owner, message);
    }

    private static bool Confirm(Window owner, string message)
    {
        MessageBoxResult result = MessageBox.Show(
            owner,
            message,
            LocalizationService.GetString("App_Title"),
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        // Closing the box with Esc or the title-bar X returns Cancel, so only an explicit OK
        // confirms.
        return result == MessageBoxResult.OK;
    }

    /// <summary>
    /// 編集可能な ComboBox の選択 index だけ -1 に戻し、入力済みのテキストは保持する。
    /// suppressSelectionChange を true にしている間に SelectedIndex を変更するので、
    /// 呼び出し元はこの変更を SelectionChanged で無視できる。
    /// 戻り値: 実際に -1 へ戻して保持したか。
    /// </summary>
    public static bool DropSelectionKeepText(ComboBox presetCombo, ref bool suppressSelectionChange)
    {
        // When nothing is selected, there is nothing to drop and the typed text is left as it is.
        if (presetCombo.SelectedIndex < 0)
        {
            return false;
        }
        // The text is captured first because clearing the selection of an editable ComboBox also
        // clears its Text.
        string text = presetCombo.Text;
        suppressSelectionChange = true;
        presetCombo.SelectedIndex = -1;
        // SelectionChanged is raised synchronously by the assignment above, so handlers see the
        // flag as true before it is reset here.
        suppressSelectionChange = false;
        presetCombo.Text = text;
        return true;
    }
}
