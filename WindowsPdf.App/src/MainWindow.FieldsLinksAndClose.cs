/*
 * Places new form fields, guards the window close, runs link popup commands, opens picked PDFs and
 * writes secured copies. Each action gathers input through Dialogs.Form or a file dialog and
 * checks it here. Only then does it change the document through Mutate or MutateWithScreen,
 * reporting success with SetStatus. Two fields carry state between calls: _lastRadioGroup lets
 * successive radio buttons join one group, and _closeConfirmed lets the second close request pass.
 * Editing commands call EnsureEdit first and stop when it returns false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using WindowsPdf.Core;

namespace WindowsPdf.App;

/// <summary>The main window: document tabs and page view.</summary>
sealed partial class MainWindow : Window
{
    // ---- actions ---------------------------------------------------------------------

    /// <summary>Asks for the new field's properties and places it over <paramref name="area"/> on the page.</summary>
    async Task PlaceFieldAtAsync(DocumentView v, int page, RectD area, NewFieldKind kind)
    {
        bool group = kind == NewFieldKind.Radio;

        // A radio button reuses the last group name only if this page already holds a radio field
        // in that group; otherwise, and for every other kind, the document supplies an unused name
        // built from the kind's word.
        string name = (group && _lastRadioGroup != null
                       && v.Doc.GetFormFields(page).Any(f => f.Kind == FormFieldKind.RadioButton && f.Name == _lastRadioGroup))
            ? _lastRadioGroup
            : v.Doc.UnusedFieldName(FieldWord(kind));

        var fields = new List<Field>
        {
            new(S.FieldName, group ? S.FieldGroupName : S.FieldNameName, name, FieldKind.Text),
        };
        if (group)
        {
            // The suggested option value numbers past the radio fields already on the page, so
            // with two there the suffix is 3.
            fields.Add(new(S.FieldOptionValue, S.FieldOptionValueName, $"{S.FieldPlaceholder}{v.Doc.GetFormFields(page).Count(f => f.Kind == FormFieldKind.RadioButton) + 1}"));
        }
        if (kind is NewFieldKind.ListBox or NewFieldKind.DropDown)
        {
            fields.Add(new(S.FieldOptions, S.FieldOptionsName, S.Empty));
        }
        if (kind == NewFieldKind.Date)
        {
            fields.Add(new(S.FieldDateFormat, S.FieldDateFormatName, s_dateFormats[0], FieldKind.Choice, s_dateFormats));
        }
        // Check boxes and radio buttons get a checked box instead of a value, and combo boxes and
        // signatures get no starting value.
        if (kind is NewFieldKind.Text or NewFieldKind.Date or NewFieldKind.ListBox)
        {
            fields.Add(new(S.FieldValue, S.FieldValueName, S.Empty));
        }
        if (kind == NewFieldKind.Text)
        {
            fields.Add(new(S.FieldMultiline, S.FieldMultilineName, S.PdfFalse, FieldKind.Check));
            fields.Add(new(S.FieldMaxLength, S.FieldMaxLengthName, S.Empty));
        }
        if (kind is NewFieldKind.CheckBox or NewFieldKind.Radio)
        {
            fields.Add(new(S.FieldChecked, S.FieldCheckedName, S.PdfFalse, FieldKind.Check));
        }
        if (kind != NewFieldKind.Signature)
        {
            fields.Add(new(S.FieldRequired, S.FieldRequiredName, S.PdfFalse, FieldKind.Check));
        }
        fields.Add(new(S.FieldHint, S.FieldHintName, S.Empty));

        // A null result means the dialog was cancelled, and nothing is placed.
        var r = await Dialogs.Form(this, $"{S.OfNew}{FieldWord(kind).ToLowerInvariant()}{S.DialogTitle}", null, S.FieldPlaceDialog, [.. fields]);
        if (r == null) return;
        string? formatValue = Val(r, S.FieldDateFormat);
        // An empty or missing date format falls back to the first entry of s_dateFormats. A
        // checked box or radio button stores "On" and an unchecked one stores an empty value.
        // MaxLength keeps only positive whole numbers and caps them, so 50000 becomes 32000, while
        // "abc", 0 or -5 become 0.
        var design = new FieldDesign(kind, Val(r, S.FieldName))
        {
            Choice = Val(r, S.FieldOptionValue),
            Options = ReadOptions(Val(r, S.FieldOptions)),
            DateFormat = formatValue != null && formatValue.Length > 0 ? formatValue : s_dateFormats[0],
            Value = kind is NewFieldKind.CheckBox or NewFieldKind.Radio
                ? Val(r, S.FieldChecked) == S.PdfTrue ? "On" : S.Empty
                : Val(r, S.FieldValue),
            Multiline = Val(r, S.FieldMultiline) == S.PdfTrue,
            Required = Val(r, S.FieldRequired) == S.PdfTrue,
            Hint = Val(r, S.FieldHint),
            MaxLength = int.TryParse(Val(r, S.FieldMaxLength), out int maxLength) && maxLength > 0 ? Math.Min(maxLength, 32000) : 0,
        };

        string? error = null;
        // A typed date is parsed with the chosen format and rewritten through
        // PdfDocument.NetDateFormat with the invariant culture, so the stored text does not depend
        // on the user's locale. A date that fails to parse becomes an error instead.
        if (kind == NewFieldKind.Date && design.Value.Length > 0)
        {
            var date = DocumentView.ReadDate(design.Value, design.DateFormat);
            if (date.HasValue) { design = design with { Value = date.Value.ToString(PdfDocument.NetDateFormat(design.DateFormat), CultureInfo.InvariantCulture) }; }
            else { error = $"{S.DateErrorPrefix}{design.DateFormat}{S.DateErrorSuffix}"; }
        }
        // A list box's starting value must match one of its options exactly.
        if (kind == NewFieldKind.ListBox && design.Value.Length > 0 && !design.Options.Contains(design.Value))
        {
            error = S.ErrorListBox;
        }
        // Any error is shown and the method returns before the document is touched.
        if (error != null) { await Dialogs.Message(this, S.FieldPlaceTitle, error); return; }

        if (await MutateWithScreen(v, S.OpFieldPlace, () => v.Doc.AddFormField(page, area, design), false))
        {
            // The group name is remembered only after the field was actually added, so a failed
            // placement does not steer the next radio button into a group that doesn't exist.
            if (group) { _lastRadioGroup = design.Name; }
            SetStatus($"{S.StatusPlacedField}{design.Name}{S.StatusPlacedFieldEnd}");
        }
    }

    /// <summary>Cancels a busy job first; otherwise asks before closing with unsaved documents.</summary>
    async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // While a job runs, the first close only cancels the job, so the user has to close again
        // once it stops.
        if (IsBusy && !_closeConfirmed)
        {
            e.Cancel = true;
            CancelBusy();
            SetStatus(S.StatusCancelBeforeClose);
            return;
        }
        // The flush runs on every pass, including the confirmed one.
        _panel.Flush();
        if (_closeConfirmed) { return; }
        var modified = _docs.Items.OfType<TabItem>().Select(t => t.Content).OfType<DocumentView>()
            .Where(v => v.Doc.IsModified).ToList();
        if (modified.Count == 0) { return; }
        // Cancel must be set before the first await: an async void handler hands control back to
        // the caller at that await, and the caller reads Cancel then.
        e.Cancel = true;
        if (await Dialogs.Confirm(this, S.UnsavedChanges, $"{modified.Count}{S.UnsavedDocumentsSuffix}", S.DiscardAndClose, S.Cancel))
        {
            // Close() raises this handler again, and the flag makes that second pass return right
            // after the flush.
            _closeConfirmed = true;
            Close();
        }
    }

    /// <summary>Runs a command from a link's popup menu.</summary>
    async Task RunLink(DocumentView v, int page, PageLink link, LinkCommand command)
    {
        switch (command)
        {
            case LinkCommand.Open:
                v.Follow(link);
                break;
            case LinkCommand.Copy:
            {
                if (link.Uri == null) { break; }
                var clipboard = Clipboard;
                if (clipboard == null) { break; }
                // The clipboard gets the link text, shortened by seven characters when it starts
                // with S.LinkSchemePrefix.
                await clipboard.SetTextAsync(link.Uri.StartsWith(S.LinkSchemePrefix, StringComparison.OrdinalIgnoreCase) ? link.Uri.Substring(7) : link.Uri);
                SetStatus(S.StatusLinkCopied);
                break;
            }
            case LinkCommand.Keep:
                // Mutate's false result skips the status message, and so do a refused edit and a
                // link without a URI.
                if (!EnsureEdit() || link.Uri == null || !v.Mutate(() => v.Doc.AddLink(page, link.Bounds, link.Uri), page, false, null)) { break; }
                SetStatus(S.StatusLinkKept);
                break;
            case LinkCommand.Remove:
            {
                if (!EnsureEdit()) { break; }
                var found = v.Doc.GetComments(page).FirstOrDefault(c => c.Kind == CommentKind.Link && c.Index == link.AnnotationIndex);
                if (found == null) { break; }
                v.ClearSelection();
                if (!v.Mutate(() => v.Doc.DeleteComment(page, found.Index), page, false, null)) { break; }
                SetStatus(S.StatusLinkRemoved);
                break;
            }
            case LinkCommand.Edit:
            {
                if (!EnsureEdit()) { break; }
                var found = v.Doc.GetComments(page).FirstOrDefault(c => c.Kind == CommentKind.Link && c.Index == link.AnnotationIndex);
                if (found == null) { break; }
                var edited = await Dialogs.Form(this, S.EditLinkTitle, $"{S.PageLabel}{page + 1}", S.SaveButton,
                    new Field(S.LinkTarget, S.LinkTargetName, found.Uri ?? S.LinkTargetDefault, FieldKind.Text));
                // A cancelled dialog or an unchanged target returns without mutating.
                if (edited == null || Val(edited, S.LinkTarget) == found.Uri) { return; }
                if (v.Mutate(() => v.Doc.UpdateComment(page, found.Index, new CommentChange { Uri = Val(edited, S.LinkTarget) }), page, false, null))
                {
                    SetStatus(S.StatusLinkChanged);
                }
                break;
            }
        }
    }

    /// <summary>Opens the PDFs chosen in a file dialog.</summary>
    async Task PickOpen()
    {
        // Each chosen path is opened in turn; an empty selection opens nothing.
        foreach (string path in await Dialogs.OpenFiles(this, S.OpenTitle, true, [Dialogs.Pdf]))
        {
            OpenPath(path);
        }
    }

    /// <summary>Saves a copy of the current document under a new name, with the chosen security applied.</summary>
    async Task SecurityCopyAsync()
    {
        if (!EnsureEdit()) { return; }
        var v = View;
        if (v == null) { return; }
        // A document whose permissions forbid changes only gets a status message.
        if (!v.Doc.Permissions.AllowChanges) { SetStatus(S.Locked); return; }
        var r = await Dialogs.Form(this, S.SecurityCopy, S.ChooseSecurity, S.SaveCopy,
            new Field(S.OpenPassword, S.OpenPasswordName, S.Empty, FieldKind.Password),
            new Field(S.ConfirmPassword, S.ConfirmPasswordName, S.Empty, FieldKind.Password),
            new Field(S.DisallowPrinting, S.DisallowPrintingName, S.PdfTrue, FieldKind.Check),
            new Field(S.DisallowModifying, S.DisallowModifyingName, S.PdfTrue, FieldKind.Check),
            new Field(S.DisallowExtracting, S.DisallowExtractingName, S.PdfTrue, FieldKind.Check),
            new Field(S.OwnerPassword, S.OwnerPasswordName, S.Empty, FieldKind.Password));
        if (r == null) { return; }
        var opts = new SecurityOptions(
            AllowPrinting: Val(r, S.DisallowPrinting) != S.PdfTrue,
            AllowChanges: Val(r, S.DisallowModifying) != S.PdfTrue,
            AllowCopying: Val(r, S.DisallowExtracting) != S.PdfTrue);
        // The checks run in order and the first that fails wins. Mismatched passwords come first,
        // then the case of no open password and no restriction. Then comes any password of one to
        // three characters, and last an owner password equal to the open password while
        // restrictions apply. For example, "abc" typed twice gives PasswordTooShort.
        string? problem = r[S.OpenPassword] != r[S.ConfirmPassword] ? S.PasswordsDiffer
                        : r[S.OpenPassword].Length == 0 && !opts.Restricts ? S.NothingToSecure
                        : r[S.OpenPassword].Length is > 0 and < 4 || r[S.OwnerPassword].Length is > 0 and < 4 ? S.PasswordTooShort
                        : r[S.OwnerPassword].Length > 0 && r[S.OwnerPassword] == r[S.OpenPassword] && opts.Restricts ? S.DocumentMustDifferFromData : null;
        if (problem != null) { await Dialogs.Message(this, S.SecurityCopy, problem); return; }
        string? target = await Dialogs.SaveFile(this, S.SaveCopy,
            $"{Path.GetFileNameWithoutExtension(v.Title)}{S.SecuredCopySuffix}", Str.Pdf, Dialogs.Pdf);
        if (target == null) { return; }
        try
        {
            // The bytes are taken here on the UI thread, and the encrypting save in Task.Run works
            // only from them and the values read into pw and owner. Any exception, whether from
            // here or from the save, ends in the message below.
            byte[] data = v.Doc.ToFileBytes();
            string pw = r[S.OpenPassword], owner = r[S.OwnerPassword];
            await RunBusy(S.ProgressEncrypting, false, _ => Task.Run(
                () => PdfDocument.WriteAtomic(target, PdfSecurity.Encrypt(data, pw, owner, opts)), CancellationToken.None));
            SetStatus($"{S.StatusSavedCopyAs}{Path.GetFileName(target)}");
        }
        catch (Exception ex) { await Dialogs.Message(this, S.SecurityCopy, $"{S.CouldNotSaveCopy}{ex.Message}"); }
    }
}
