using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PubgRecoilController.Controls;

// Chat composer whose Enter SENDS instead of inserting a newline.
// Enter while an IME composition is live belongs to the candidate window, so that case is
// left alone.
public static class ChatComposer
{
    public static readonly DependencyProperty SendCommandProperty = DependencyProperty.RegisterAttached(
        "SendCommand", typeof(ICommand), typeof(ChatComposer),
        new PropertyMetadata(null, Changed));

    private static readonly DependencyProperty ComposingProperty = DependencyProperty.RegisterAttached(
        "Composing", typeof(bool), typeof(ChatComposer), new PropertyMetadata(false));

    public static void SetSendCommand(DependencyObject target, ICommand? value) => target.SetValue(SendCommandProperty, value);
    public static ICommand? GetSendCommand(DependencyObject target) => (ICommand?)target.GetValue(SendCommandProperty);

    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        if (target is not TextBox box) return;
        // The old handlers are removed first, so swapping one command for another never subscribes
        // twice.
        if (e.OldValue != null)
        {
            box.PreviewKeyDown -= KeyDown;
            TextCompositionManager.RemovePreviewTextInputStartHandler(box, CompositionStarted);
            TextCompositionManager.RemovePreviewTextInputHandler(box, CompositionFinished);
        }
        // Clearing the command leaves the box with no handlers, so Enter inserts newlines again.
        if (e.NewValue == null) return;
        box.PreviewKeyDown += KeyDown;
        TextCompositionManager.AddPreviewTextInputStartHandler(box, CompositionStarted);
        TextCompositionManager.AddPreviewTextInputHandler(box, CompositionFinished);
    }

    // Preview form of TextComposition.Start on a text box: fires before the IME has consumed
    // its characters, so the flag is there when this element's own KeyDown arrives.
    private static void CompositionStarted(object sender, TextCompositionEventArgs e) =>
        ((TextBox)sender).SetValue(ComposingProperty, true);
    /// <summary>
    /// PreviewTextInput arrives when the composed text is committed, which clears the flag.
    /// </summary>
    private static void CompositionFinished(object sender, TextCompositionEventArgs e) =>
        ((TextBox)sender).SetValue(ComposingProperty, false);

    /// <summary>
    /// The flag is stored per text box, so many boxes can share these static handlers.
    /// </summary>
    private static void KeyDown(object sender, KeyEventArgs e) =>
        HandleKey((TextBox)sender, e, Keyboard.Modifiers,
            (bool)((TextBox)sender).GetValue(ComposingProperty));

    // Only plain Enter sends: Shift+Enter still makes a newline, and mid-composition Enter is the
    // IME's "commit/convert" - hijacking it would send a half-converted phrase.
    internal static void HandleKey(TextBox box, KeyEventArgs e, ModifierKeys modifiers, bool composing)
    {
        if (e.Key != Key.Enter || modifiers != ModifierKeys.None || composing) return;
        // Repeats are also marked handled, so holding Enter inserts no newlines, but only the
        // first press sends.
        e.Handled = true;
        if (e.IsRepeat) return;
        var command = GetSendCommand(box);
        // When CanExecute is false, Enter is still swallowed: nothing is sent and no newline
        // appears.
        if (command != null && command.CanExecute(null)) command.Execute(null);
    }
}
