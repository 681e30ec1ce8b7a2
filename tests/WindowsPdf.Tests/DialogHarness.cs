using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using static WindowsPdf.Tests.WindowHarness;

namespace WindowsPdf.Tests;

/// <summary>Answers the modal dialogs a command opens, as a user would.</summary>
internal static class DialogHarness
{
    /// <summary>The newest dialog the window owns, once it is up.</summary>
    internal static Window Dialog(Window owner) =>
        Until(() => owner.OwnedWindows.LastOrDefault(w => w.IsVisible));

    /// <summary>
    /// Fills the dialog's inputs in the order they show (text boxes take a string, combo boxes an
    /// index, check boxes a bool; null leaves one as it is), then clicks the button with that text.
    /// </summary>
    internal static void Answer(Window owner, string button, params object?[] inputs)
    {
        var dialog = Dialog(owner);
        var controls = dialog.GetVisualDescendants()
            .Where(c => c is TextBox or ComboBox or CheckBox).Cast<Control>().ToList();
        for (int i = 0; i < inputs.Length && i < controls.Count; i++)
        {
            switch (controls[i], inputs[i])
            {
                case (TextBox box, string text): box.Text = text; break;
                case (ComboBox combo, int index): combo.SelectedIndex = index; break;
                case (CheckBox check, bool on): check.IsChecked = on; break;
            }
        }
        Click(dialog, button);
    }

    /// <summary>Clicks the button whose caption is that text (as shown, translated).</summary>
    internal static void Click(Window dialog, string caption)
    {
        var text = App.Loc.T(caption);
        var target = dialog.GetVisualDescendants().OfType<Button>()
            .First(b => b.Content is string s ? s == text || s == caption
                : b.Content is TextBlock t && (t.Text == text || t.Text == caption));
        target.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Settle();
    }

    /// <summary>Pumps the UI thread until the command's task ends, and rethrows its fault.</summary>
    internal static void Finish(Task command, int seconds = 60)
    {
        Until(() => command.IsCompleted ? (object)true : null, seconds);
        command.GetAwaiter().GetResult();
    }
}
