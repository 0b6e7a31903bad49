using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LanteRa.Views;

internal static class DialogFocusHelper
{
    /// <summary>
    /// Schedule a ParkFocus at Input priority so that any pending click /
    /// keyboard handling can settle focus first.
    /// </summary>
    public static void ParkFocusDeferred(Window dialog)
    {
        // Input priority runs after the click's own focus handling, so parking the focus does not
        // get overridden by the control that took the click.
        dialog.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new System.Action(() => ParkFocus(dialog)));
    }

    /// <summary>
    /// Click in plain empty chrome within the dialog → drop keyboard focus from
    /// its focused TextBox, so the blinking I-beam caret disappears as soon as
    /// the user signals "I'm done typing", instead of waiting for an explicit
    /// click on a non-TextBox control.
    ///
    /// Excluded from the trigger:
    ///   - clicks on the focused TextBox itself or its descendants (keystrokes)
    ///   - clicks that hit any other interactive control (Control subtree): a
    ///     Button, another TextBox, CheckBox, Slider, ItemsControl row, etc.
    ///
    /// Walking up uses <see cref="VisualTreeHelper.GetParent"/> for visuals and
    /// falls back to <see cref="LogicalTreeHelper.GetParent"/> when there is no
    /// visual parent.
    /// </summary>
    public static void AttachAutoUnfocus(Window dialog)
    {
        // The preview event tunnels, so this runs even when a child handles the mouse press.
        dialog.PreviewMouseDown += (_, e) =>
        {
            if (Keyboard.FocusedElement is not TextBox focused) return;
            if (e.OriginalSource is not DependencyObject src) return;

            // 1) Walking up from src reaches focused → click is on this TextBox;
            //    user is interacting with it (selecting text via mouse-drag).
            if (IsAncestorOrSelf(src, focused)) return;

            // 2) Up-walking from src finds another Control before crossing back
            //    to the focused TextBox → click landed on a different interactive
            //    element. Don't steal its focus.
            if (HasControlAncestorOtherThanFocused(src, focused, dialog)) return;

            // 3) Click is on plain chrome (header, label, decoration). Drop the
            //    focused TextBox's keyboard focus + blinking caret.
            ParkFocusDeferred(dialog);
        };
    }

    private static void ParkFocus(Window dialog)
    {
        // If the content is not a FrameworkElement, nothing can hold the focus and the TextBox
        // keeps it.
        if (dialog.Content is not FrameworkElement root) return;

        // Park the keyboard focus on the dialog's root element: make it
        // Focusable so it can hold focus.
        root.Focusable = true;
        Keyboard.Focus(root);
    }

    private static bool IsAncestorOrSelf(DependencyObject? src, DependencyObject? target)
    {
        // Content elements such as Run are not Visuals, so the walk switches to the logical tree
        // to get past them.
        for (var c = src; c is not null;
             c = (c is Visual ? VisualTreeHelper.GetParent(c) : null) ?? LogicalTreeHelper.GetParent(c))
            if (ReferenceEquals(c, target)) return true;
        return false;
    }

    /// <summary>
    /// Walk up from <paramref name="src"/>; return true if any Control
    /// ancestor is encountered before we reach either the excluded TextBox
    /// or the boundary.
    /// </summary>
    private static bool HasControlAncestorOtherThanFocused(
        DependencyObject? src,
        DependencyObject? excluded,
        DependencyObject   boundary)
    {
        for (var c = src; c is not null;
             c = (c is Visual ? VisualTreeHelper.GetParent(c) : null) ?? LogicalTreeHelper.GetParent(c))
        {
            if (ReferenceEquals(c, excluded)) return false;
            // Stopping at the dialog keeps the Window, which is itself a Control, from counting
            // every click as a hit on a control.
            if (ReferenceEquals(c, boundary)) return false;
            if (c is Control) return true;
        }
        return false;
    }
}
