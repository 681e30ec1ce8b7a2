/*
 * Runs dialogue-driven commands on the current document view: signing with a certificate,
 * downloading a pending update, exporting a copy of some pages, editing a selected comment or
 * link, and changing or deleting a form field. Each command reads View once, stops with a status
 * message when there is no view or a permission or licence check fails, and collects input with
 * Dialogs.Form. It then hands the result to the view or a core service. The update download shares
 * the _updates, _update, _updateBusy and _updateFile fields with the rest of the window.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using WindowsPdf.Core;
using WindowsPdf.Core.Export;
using WindowsPdf.Core.Signing;

namespace WindowsPdf.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Sign flow: pick a signing certificate, fill in a form (signature box,
    /// reason, location and, for an unsigned file, certification level), then
    /// save the signed PDF via the standard save dialogue.
    /// </summary>
    private async Task BeginSignAsync(string? signatureBox = null)
    {
        var v = View;
        if (v == null)
        {
            SetStatus(Str.Ig);
            return;
        }
        // This runs before the licence, permission and modification checks, so those checks see
        // the view after its editor has been committed.
        v.CommitEditor();

        if (!_license.GetStatus().IsValid)
        {
            SetStatus(Str.Jp);
            return;
        }
        if (!v.Doc.Permissions.AllowChanges)
        {
            SetStatus(Str.Jc);
            return;
        }

        // A signed document with unsaved changes is not signed again; the
        // user is told why instead.
        if (v.Doc.SignedFile != null && v.Doc.IsModified)
        {
            await Dialogs.Message(this, Str.Kt, Str.Ku);
            return;
        }

        var cert = await ChooseCertificate();
        if (cert == null) return;

        // Collects the names of empty signature fields on every page; Distinct keeps one entry
        // when the same name turns up more than once, for example on two pages.
        var emptySigFields = Enumerable.Range(0, v.Doc.PageCount)
            .SelectMany(v.Doc.GetFormFields)
            .Where(f => f.Kind == FormFieldKind.Signature && f.Value.Length == 0)
            .Select(f => f.Name)
            .Distinct()
            .ToList();
        // Empty signature fields come first, then the placement choices.
        var boxChoices = new List<string>();
        // The prefix marks field entries so the chosen box can later be told apart from the fixed
        // placement options.
        boxChoices.AddRange(emptySigFields.Select(b => Str.DynPrefix + b));
        boxChoices.Add(Str.SigPuckOpt);
        boxChoices.Add(Str.SigPageOpt);
        boxChoices.Add(Str.SigNoneOpt);
        var boxOptions = boxChoices.ToArray();
        // A requested box is preselected only if it is still an empty signature field; otherwise
        // the first option wins, which is the first empty field or, when there are none, the
        // SigPuckOpt entry.
        var boxDefault = signatureBox != null && emptySigFields.Contains(signatureBox)
            ? Str.DynPrefix + signatureBox : boxOptions[0];

        // When resigning, no certification field is added, so the Certify lookup below falls back
        // to s_certifyChoices[0].
        var resigning = v.Doc.SignedFile != null;
        var fields = new List<Field>
        {
            new(Str.GF6, Str.Jl, boxDefault, FieldKind.Choice, boxOptions),
            new(Str.Hp, Str.Jq, Str.Tl, FieldKind.Text),
            new(Str.Hq, Str.Jr, Str.Tl, FieldKind.Text),
        };
        // The certification choice is offered only for a file that is not
        // yet signed.
        if (!resigning)
            fields.Add(new Field(Str.GF8, Str.Js, s_certifyChoices[0], FieldKind.Choice, s_certifyChoices));
        // A null result means the form was cancelled, and nothing is signed.
        var values = await Dialogs.Form(this, Str.Ds + PdfSigner.SignerName(cert), Str.En, Str.GE3, fields.ToArray());
        if (values == null) return;
        var box = Val(values, Str.GF6);

        // Certify is the chosen entry's index in s_certifyChoices cast to CertifyLevel; Math.Max
        // turns an unmatched entry, index -1, into 0.
        var request = new SignRequest
        {
            Reason = values.GetValueOrDefault(Str.Hp, Str.Tl).Trim(),
            Location = values.GetValueOrDefault(Str.Hq, Str.Tl).Trim(),
            Certify = (CertifyLevel)Math.Max(0, Array.IndexOf(s_certifyChoices,
                values.GetValueOrDefault(Str.GF8, s_certifyChoices[0]))),
            Page = v.CurrentPage
        };
        // There are three outcomes: a prefixed entry signs that existing field with the prefix
        // stripped; SigNoneOpt sets neither FieldName nor Area; any other choice places an area on
        // the current page.
        if (box.StartsWith(Str.DynPrefix, StringComparison.Ordinal))
            request = request with { FieldName = box.Substring(Str.DynPrefix.Length) };
        else if (box != Str.SigNoneOpt)
        {
            // The second argument is true only for SigPageOpt, so every other placement choice
            // passes false.
            request = request with
            {
                Area = SignatureArea(v.Doc.GetPageSize(v.CurrentPage), box == Str.SigPageOpt)
            };
        }

        var baseName = Path.GetFileNameWithoutExtension(v.Title);
        // The suggested file name is the document title without its extension plus SignedStem;
        // cancelling the dialogue ends the flow before anything is signed.
        var path = await Dialogs.SaveFile(this, Str.Ft, baseName + Str.SignedStem, Str.Pdf, Dialogs.Pdf);
        if (path == null) return;

        await SignWithCertificate(v, cert, request, path);
    }

    /// <summary>
    /// Signs the document's bytes (the signed file's own bytes when it has one) off the UI thread,
    /// writes them to <paramref name="path"/> and opens the signed copy; a failure is shown.
    /// </summary>
    private async Task SignWithCertificate(DocumentView v, System.Security.Cryptography.X509Certificates.X509Certificate2 cert, SignRequest request, string path)
    {
        try
        {
            var working = v.Doc.SignedFile ?? v.Doc.ToFileBytes();
            if (!await RunBusy("Signing…", false, _ => Task.Run(() => PdfDocument.WriteAtomic(path, PdfSigner.Sign(working, cert, request, null))))) return;
            SetStatus("Signed copy saved as " + Path.GetFileName(path));
            OpenPath(path);
        }
        catch (Exception ex) { await Dialogs.Message(this, Str.Ft, ex.Message); }
    }

    /// <summary>
    /// Downloads the pending update's installer once, showing progress in the
    /// update bar. Returns whether the installer is on disk; a download that
    /// is already running, or no pending update, returns false.
    /// </summary>
    private async Task<bool> EnsureUpdateDownloaded()
    {
        // A download already running returns false even if it will succeed, so callers must not
        // treat false as a failure.
        if (_updates == null || _update == null || _updateBusy) return false;
        // A finished download is reused, so the installer is fetched at most once per successful
        // download.
        if (_updateFile != null) return true;
        _updateBusy = true;
        ShowUpdateBar(Str.Aa);
        // Starting at -1 makes the first report always show; after that the bar is only redrawn
        // when the rounded percentage changes, so 0.121 and 0.124 both give 12 and the second is
        // skipped.
        var shown = -1;
        var progress = new Progress<double>(d =>
        {
            var pct = (int)Math.Round(d * 100);
            if (pct != shown) ShowUpdateBar(string.Format(Str.V, pct));
            shown = pct;
        });
        try
        {
            // On success the busy flag is cleared and the bar is hidden before returning true.
            _updateFile = await _updates.DownloadFile(_update, progress);
            _updateBusy = false;
            ShowUpdateBar(null);
            return true;
        }
        catch (Exception x)
        {
            // On failure _updateFile stays null and the busy flag is cleared, so a later call can
            // retry; the exception message goes to the status bar.
            _updateBusy = false;
            ShowUpdateBar(null);
            SetStatus(x.Message);
            return false;
        }
    }

    /// <summary>The formats BeginSaveCopyAsync offers, in ExportFormat order (s_exportKinds lists picture kinds).</summary>
    static readonly string[] s_exportFormats = { "Word", "Excel", "PowerPoint", "HTML" };

    /// <summary>
    /// Exports the chosen pages in the chosen format, but only if the document allows copying.
    /// </summary>
    internal async Task BeginSaveCopyAsync()
    {
        var v = View;
        if (v == null)
        {
            SetStatus(Str.Ig);
            return;
        }
        if (!v.Doc.Permissions.AllowCopying)
        {
            SetStatus(Str.Je);
            return;
        }
        var opts = await Dialogs.Form(this, Str.Sb, Str.Sc, Str.MA, new Field(Str.Sd, Str.MA, s_exportFormats[0], FieldKind.Choice, s_exportFormats),
            new Field(Str.Eq, Str.Se, Str.Tl, FieldKind.Text));
        if (opts == null) return;
        // The format is the entry's index in s_exportFormats, with an unmatched entry taken as 0, so
        // that array must list formats in ExportFormat order.
        var fmt = (ExportFormat)Math.Max(0, Array.IndexOf(s_exportFormats, Val(opts, Str.Sd)));
        List<int>? pages;
        // A page range that cannot be parsed throws, and its message is shown in a dialogue
        // instead of exporting.
        try { pages = PageRange.Parse(Val(opts, Str.Eq), v.Doc.PageCount); }
        catch (Exception ex) { await Dialogs.Message(this, Str.Fp, ex.Message); return; }

        var ext = DocumentExport.Extension(fmt);
        // The file type filter reuses s_exportFormats by format index, and its pattern is Sf
        // followed by the format's extension.
        var path = await Dialogs.SaveFile(this, Str.Fp, Path.GetFileNameWithoutExtension(v.Title) + Str.PageNumSep + ext, ext,
            new FilePickerFileType(s_exportFormats[(int)fmt]) { Patterns = new[] { Str.Sf + ext } });
        if (path == null) return;
        await ExportDocumentAsync(v, fmt, path, pages);
    }

    /// <summary>
    /// Edits the selected review comment: a note gets its text edited; a link
    /// annotation gets its destination URL changed. Either way only that
    /// annotation is replaced.
    /// </summary>
    private async Task EditSelectedCommentAsync()
    {
        // EnsureEdit must allow editing before either kind of comment is touched.
        if (!EnsureEdit()) return;
        var v = View;
        if (v == null) return;
        var c = SelectedComment;
        if (c == null) { SetStatus(Str.Je1); return; }
        if (c.Kind == CommentKind.Link)
        {
            // The page number is shown 1-based, so page index 0 appears as 1.
            var link = await Dialogs.Form(this, Str.BJ, Str.BK + (c.Page + 1),
                Str.BL, new Field(Str.Kn, Str.IL, c.Uri ?? Str.Md));
            // Nothing changes when the dialogue is cancelled or the URL is the same.
            if (link != null && Val(link, Str.Kn) != c.Uri)
            {
                // The panel is refreshed only when Mutate reports success.
                if (v.Mutate(() => v.Doc.UpdateComment(c.Page, c.Index, new CommentChange { Uri = Val(link, Str.Kn) }), c.Page))
                {
                    SetStatus(Str.Rd);
                    _panel.Refresh();
                }
            }
            return;
        }
        var vals = await Dialogs.Form(this, Str.MQ, Str.BK + (c.Page + 1),
            Str.BL, new Field(Str.Hh, Str.IM, c.Text, FieldKind.Text));
        // Cancelling or leaving the text unchanged skips the mutation.
        if (vals == null || vals[Str.Hh] == c.Text) return;
        if (v.Mutate(() => v.Doc.SetCommentText(c.Page, c.Index, vals[Str.Hh]), c.Page))
        {
            SetStatus(Str.Rg);
            // If the selection still points at the same page and index, it is set again so that it
            // refers to the replaced comment.
            var sel = v.SelectedComment;
            if (sel != null && sel.Page == c.Page && sel.Index == c.Index)
                v.SelectComment(c.Page, c.Index);
        }
    }

    /// <summary>
    /// Shows a settings form for one form field, then either deletes the selected field or updates
    /// it with the edited design.
    /// </summary>
    private async Task EditFieldAsync(DocumentView v, FormField field)
    {
        var isText = field.Kind == FormFieldKind.Text;
        var hasOptions = field.Kind is FormFieldKind.ComboBox or FormFieldKind.ListBox;
        var fields = new List<Field>
        {
            new(Str.MR, Str.Mr, field.Name, FieldKind.Text),
        };
        // Options are joined with MT for editing and split back by ReadOptions when the design is
        // built.
        if (hasOptions)
            fields.Add(new Field(Str.MS, Str.Ms, string.Join(Str.MT, field.Options), FieldKind.Text));
        // Multiline and maximum length are offered only for text fields without a date format.
        if (isText && field.DateFormat == null)
        {
            fields.Add(new Field(Str.Mt, Str.MU,
                field.Multiline ? Str.CE : Str.CZ, FieldKind.Check));
            // A maximum length of zero or less is shown as Tl.
            fields.Add(new Field(Str.Mu, Str.MV,
                field.MaxLength <= 0 ? Str.Tl : field.MaxLength.ToString(), FieldKind.Text));
        }
        fields.Add(new Field(Str.Mv, Str.MW, field.Required ? Str.CE : Str.CZ, FieldKind.Check));
        fields.Add(new Field(Str.Mw, Str.MX, field.ReadOnly ? Str.CE : Str.CZ, FieldKind.Check));
        fields.Add(new Field(Str.Mx, Str.MY, field.Hint, FieldKind.Text));
        // The delete check always starts off, so a field is deleted only when the user sets it.
        fields.Add(new Field(Str.My, Str.MZ, Str.CZ, FieldKind.Check));
        var changes = await Dialogs.Form(this, Str.Mz, null, Str.Lk, fields.ToArray());
        if (changes == null) return;
        // Deleting takes precedence, and any other edits in the form are dropped.
        if (Val(changes, Str.My) == Str.CE)
        {
            v.DeleteSelectedField();
            return;
        }
        // A maximum length that is not a number, or is zero or less, becomes 0; larger values are
        // capped, so 50000 becomes 32000.
        var design = new FieldDesign(NewFieldKind.Text, Val(changes, Str.MR))
        {
            Options = ReadOptions(Val(changes, Str.MS)),
            Required = Val(changes, Str.Mv) == Str.CE,
            ReadOnly = Val(changes, Str.Mw) == Str.CE,
            Hint = Val(changes, Str.Mx),
            Multiline = field.DateFormat == null && Val(changes, Str.Mt) == Str.CE,
            MaxLength = int.TryParse(Val(changes, Str.Mu), out var len) && len > 0
                ? Math.Min(len, 32000) : 0
        };
        // The status message is shown only when the update succeeds.
        if (await MutateWithScreen(v, Str.EditField, () => v.Doc.ChangeFormField(field.Page, field.Index, design)))
            SetStatus(Str.Jy + design.Name + Str.Up);
    }
}
