/*
 * Builds and shows the application's modal dialogs and wraps the platform file pickers, returning
 * plain strings, booleans or dictionaries to callers. Shell makes a fixed-width window whose
 * height follows its content; Layout supplies the intro text and a right-aligned button row;
 * Primary and Secondary make the buttons. Each public dialog fills the body, adds the button row
 * last and awaits ShowDialog on the owner, so the call completes only after the window closes.
 * Form collects one value getter per field and reads them all only after an affirmative close. The
 * pickers go through the owner's StorageProvider and keep only items with a local file path.
 */
namespace WindowsPdf.App;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;

/// <summary>
/// Small modal dialogs and file pickers that present on top of the main window.
/// Captions and button texts pass through <see cref="Loc.T"/>; layout follows each
/// window's flow direction, set from <see cref="Loc.IsRtl"/> when the dialog is built.
/// </summary>
internal static class Dialogs
{
    // File type filters shared by the pickers.
    public static readonly FilePickerFileType Pdf = new("PDF files")
    {
        Patterns = new[] { "*.pdf" },
        MimeTypes = new[] { "application/pdf" },
    };

    public static readonly FilePickerFileType Images = new("Images")
    {
        Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif" },
    };

    public static readonly FilePickerFileType Text = new("Text files")
    {
        Patterns = new[] { "*.txt" },
    };

    /// <summary>A fixed-size window frame the dialogs build on, centred on its owner and sharing its icon.</summary>
    private static Window Shell(Window owner, string title, Control body, double width) => new()
    {
        Title = Loc.T(title),
        Width = width,
        FlowDirection = Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        SizeToContent = SizeToContent.Height,
        CanResize = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        ShowInTaskbar = false,
        Icon = owner.Icon,
        Content = body,
        Background = Brushes.White,
    };

    /// <summary>
    /// Common dialog skeleton: an intro paragraph and a button row. Returns the
    /// root stack plus the action row for the caller to add buttons to.
    /// </summary>
    private static (StackPanel Body, StackPanel Actions) Layout(string intro)
    {
        // The intro is left out when it is null or empty, so a dialog may open straight onto its
        // inputs.
        var root = new StackPanel { Margin = new Thickness(22, 18), Spacing = 10 };
        if (!string.IsNullOrEmpty(intro))
        {
            root.Children.Add(new TextBlock
            {
                Text = Loc.T(intro),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Ui.Ink,
                FontSize = 13,
                LineHeight = 19,
            });
        }
        // The action row is returned but not added to root; callers add it last, after any extra
        // content, so the buttons always sit at the bottom.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0),
        };
        return (root, actions);
    }

    /// <summary>A primary action button: the default button, content centred.</summary>
    private static Button Primary(string text)
    {
        // IsDefault makes Enter click this button while the dialog has focus.
        var b = new Button { Content = Loc.T(text), MinWidth = 88, HorizontalContentAlignment = HorizontalAlignment.Center, IsDefault = true };
        b.Classes.Add("primary");
        return b;
    }

    /// <summary>A secondary (Cancel-style) button: same sizing, default chrome.</summary>
    private static Button Secondary(string text)
    {
        // IsCancel makes Escape click this button, so Escape takes the same path as clicking
        // Cancel.
        var b = new Button { Content = Loc.T(text), MinWidth = 88, HorizontalContentAlignment = HorizontalAlignment.Center, IsCancel = true };
        return b;
    }

    /// <summary>Show a small modal with a single OK button. Resolves when the user closes it.</summary>
    public static async Task Message(Window owner, string title, string text)
    {
        var (body, actions) = Layout(text);
        var w = Shell(owner, title, body, 440);
        var ok = Primary("OK");
        ok.Click += (_, _) => w.Close();
        actions.Children.Add(ok);
        body.Children.Add(actions);
        await w.ShowDialog(owner);
    }

    /// <summary>
    /// An informational dialog that also shows a block of detail lines (already
    /// composed by the caller, so no re-translation happens here).
    /// </summary>
    public static async Task Report(Window owner, string title, string text, string lines)
    {
        var (body, actions) = Layout(text);
        // The lines are shown read-only in a text box so the user can select and copy them; past
        // 320 pixels of height the box scrolls instead of growing the window.
        body.Children.Add(new TextBox
        {
            Text = lines,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 320,
            FontSize = 12,
        });
        var w = Shell(owner, title, body, 620);
        var ok = Primary("OK");
        ok.Click += (_, _) => w.Close();
        actions.Children.Add(ok);
        body.Children.Add(actions);
        await w.ShowDialog(owner);
    }

    /// <summary>Ask a yes/no question. Returns true when the user picked the affirmative button.</summary>
    public static async Task<bool> Confirm(Window owner, string title, string text,
                                           string yes = "OK", string no = "Cancel")
    {
        // The No button is added before Yes, so with left-to-right flow the affirmative button
        // ends up rightmost in the right-aligned row.
        var (body, actions) = Layout(text);
        var w = Shell(owner, title, body, 440);
        var yesBtn = Primary(yes);
        var noBtn = Secondary(no);
        yesBtn.Click += (_, _) => w.Close(true);
        noBtn.Click += (_, _) => w.Close(false);
        actions.Children.Add(noBtn);
        actions.Children.Add(yesBtn);
        body.Children.Add(actions);
        // Closing with Escape or the title-bar X yields null, which counts as "No".
        var r = await w.ShowDialog<bool?>(owner);
        return r == true;
    }

    /// <summary>
    /// Ask the user for a handful of values at once. The result maps each
    /// field's key to its entered value, or is null when the dialog is cancelled.
    /// </summary>
    public static async Task<Dictionary<string, string>?> Form(
        Window owner,
        string title,
        string intro,
        string okText,
        params Field[] fields)
    {
        var (body, actions) = Layout(intro);
        // For each field hold a getter the OK handler can read from after
        // ShowDialog returns.
        var values = new Dictionary<string, Func<string>>();

        foreach (var f in fields)
        {
            switch (f.Kind)
            {
                case FieldKind.Choice:
                {
                    // With null Options the combo is empty and the getter always falls back to
                    // f.Default.
                    var options = f.Options ?? System.Array.Empty<string>();
                    // Items are shown translated, but the index is matched against the
                    // untranslated options; for options A4, Letter and Default Letter the index is
                    // 1, and a Default that is not listed gives -1, so nothing is selected.
                    var combo = new ComboBox
                    {
                        ItemsSource = options.Select(o => Loc.T(o)).ToArray(),
                        SelectedIndex = System.Array.IndexOf(options, f.Default),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                    };
                    body.Children.Add(new StackPanel
                    {
                        Spacing = 4,
                        Children =
                        {
                            Ui.Label(f.Label, 12, Ui.Muted),
                            combo,
                        },
                    });
                    // Returns the untranslated option at the selected index, so callers compare
                    // against the raw option strings; with no valid selection it returns
                    // f.Default.
                    values[f.Key] = () =>
                        combo.SelectedIndex >= 0 && combo.SelectedIndex < options.Length
                            ? options[combo.SelectedIndex]
                            : f.Default;
                    break;
                }
                case FieldKind.Check:
                {
                    // Check fields carry their state as the exact strings "true" and "false"; any
                    // other Default leaves the box unchecked.
                    var cb = new CheckBox
                    {
                        Content = new TextBlock { Text = Loc.T(f.Label), TextWrapping = TextWrapping.Wrap },
                        IsChecked = f.Default == "true",
                    };
                    body.Children.Add(cb);
                    values[f.Key] = () => cb.IsChecked == true ? "true" : "false";
                    break;
                }
                default:
                {
                    // Every kind other than Choice and Check becomes a text box; only Password
                    // also masks what is typed.
                    var tb = new TextBox { Text = f.Default };
                    if (f.Kind == FieldKind.Password) tb.PasswordChar = '•';
                    var panel = new StackPanel
                    {
                        Spacing = 4,
                        Children =
                        {
                            Ui.Label(f.Label, 12, Ui.Muted),
                            tb,
                        },
                    };
                    body.Children.Add(panel);
                    // A null text becomes an empty string, so text fields never produce null.
                    values[f.Key] = () => tb.Text ?? "";
                    break;
                }
            }
        }

        // The window is built only after all fields are in the body, so its height fits the whole
        // form.
        var w = Shell(owner, title, body, 420);
        // Focus the first input once the window is up. Scheduled at Background
        // priority so it runs after initial layout.
        w.Opened += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Only text boxes are considered, so a form made only of choices and checkboxes
                // gets no initial focus; SelectAll lets typing replace the default value.
                var first = body.GetVisualDescendants().OfType<TextBox>()
                             .FirstOrDefault(t => t.IsEffectivelyVisible);
                if (first is null) return;
                first.Focus(Avalonia.Input.NavigationMethod.Unspecified);
                first.SelectAll();
            }, Avalonia.Threading.DispatcherPriority.Background);

        var cancel = Secondary("Cancel");
        var ok = Primary(okText);
        // Cancel, Escape and the title-bar close all end in a result that is not true, and all
        // three make Form return null.
        cancel.Click += (_, _) => w.Close(false);
        ok.Click += (_, _) => w.Close(true);

        actions.Children.Add(cancel);
        actions.Children.Add(ok);
        body.Children.Add(actions);

        var submitted = await w.ShowDialog<bool?>(owner);
        if (submitted != true) return null;

        // Values are read only after an affirmative close; the getters still see the controls'
        // final state. A key that appears on two fields keeps the later field's getter, and a form
        // with no fields yields an empty dictionary.
        var result = new Dictionary<string, string>();
        foreach (var kv in values) result[kv.Key] = kv.Value();
        return result;
    }

    /// <summary>Pick one or more existing files. Empty array means the user cancelled.</summary>
    public static async Task<string[]> OpenFiles(Window owner, string title,
                                                  bool multiple, params FilePickerFileType[] types)
    {
        // The title is passed through unchanged, and an empty types array means no filter list is
        // given to the picker.
        var picks = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = multiple,
            FileTypeFilter = types,
        });
        // Items without a local path are dropped, so the result can be shorter than the selection,
        // and it is empty both on cancel and when nothing chosen is local.
        return picks.Select(f => f.TryGetLocalPath()).Where(p => p is not null).Select(p => p!).ToArray();
    }

    /// <summary>Pick a save target. Returns null when cancelled. <paramref name="extension"/> is without the dot.</summary>
    public static async Task<string?> SaveFile(Window owner, string title,
                                               string suggestedName, string extension,
                                               FilePickerFileType type)
    {
        // ShowOverwritePrompt asks the platform dialog to confirm before an existing file is
        // chosen as the target.
        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = extension,
            FileTypeChoices = new[] { type },
            ShowOverwritePrompt = true,
        });
        // Null comes back both on cancel and when the chosen item has no local path.
        return file?.TryGetLocalPath();
    }

    /// <summary>Pick an existing folder. Returns null when cancelled.</summary>
    public static async Task<string?> PickFolder(Window owner, string title)
    {
        var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
        });
        // AllowMultiple is false, so only the first folder is used; an empty list means the picker
        // was cancelled.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }
}
