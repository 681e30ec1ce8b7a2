/*
 * Handles window commands that export or build documents: writing the active view to an archival
 * PDF at a new path, saving a selected attachment's bytes, saving a rendered page as an image,
 * scanning pages one at a time into a new document, and finding text whose hit areas get marked
 * for redaction. Each handler reads the active View, gathers input through Dialogs, and reports
 * the outcome through SetStatus or a message dialog. Scanning builds its document step by step and
 * passes it to AddDocument only once at least one page exists.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using System.Collections.Concurrent;
using Avalonia.Interactivity;
using Avalonia.Threading;
using WindowsPdf.Core;
using WindowsPdf.Core.Archive;

namespace WindowsPdf.App;

internal sealed partial class MainWindow
{
    // ----- archive (PDF/A) -------------------------------------------------

    internal async Task OnSign(object? s, RoutedEventArgs e)
    {
        var view = View;
        if (view is null)
        {
            SetStatus(qt.afi.fK());
            return;
        }
        // Pending editor changes are committed before the permission check and the export, so the
        // archived copy includes them.
        view.CommitEditor();
        if (!view.Doc.Permissions.AllowChanges) { SetStatus(qt.afi.aa()); return; }
        var v = await Dialogs.Form(this, qt.afi.cg(), qt.afi.oM(), qt.afi.mc(),
            new Field(qt.afi.LU(), qt.afi.Lu(), s_archiveMethods[0], FieldKind.Choice, s_archiveMethods));
        if (v is null) return;
        // IndexOf returns -1 for an unlisted choice, and Math.Max turns that into 0, the first
        // method. The cast relies on the order of s_archiveMethods matching the PdfAMethod values.
        var method = (PdfAMethod)Math.Max(0, Array.IndexOf(s_archiveMethods, Val(v, qt.afi.LU())));
        var path = await Dialogs.SaveFile(this, qt.afi.cg(),
            Path.GetFileNameWithoutExtension(view.Title) + qt.afi.om(), qt.afi.Mo(), Dialogs.Pdf);
        if (path is null) return;
        // Writing over the open source file is refused. The comparison ignores case.
        if (string.Equals(path, view.Doc.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            await Dialogs.Message(this, qt.afi.cg(), qt.afi.oN());
            return;
        }
        var result = await ArchiveTo(view, path, method);
        if (result is null) return;
        var lines = new List<string>();
        // When content was not kept, the reasons come before the list of changes.
        if (!result.KeptContent) lines.AddRange(result.WhyPictures);
        lines.AddRange(result.Changes);
        lines.Add(qt.afi.Lt());
        await Dialogs.Message(this, qt.afi.Lh() + Path.GetFileName(path), string.Join(qt.afi.GJ(), lines));
    }

    /// <summary>Writes the view's document to an archival PDF behind the busy screen. Null when the
    /// user stopped it or it failed, after the failure has been shown.</summary>
    private async Task<PdfAResult?> ArchiveTo(DocumentView view, string path, PdfAMethod method)
    {
        PdfAResult? result = null;
        try
        {
            // The converter's done count is zero-based, so the label adds one.
            await RunBusy(qt.afi.cg(), true, busy => Task.Run(() => result = PdfAConverter.Save(view.Doc, path, method,
                (done, total) => busy.Report($"{qt.afi.aF()}{done + 1}{qt.afi.kP()}", done, total), busy.Token)));
        }
        catch (OperationCanceledException) { result = null; }
        catch (Exception ex) { await Dialogs.Message(this, qt.afi.cg(), ex.Message); }
        return result;
    }

    // ----- attachments -----------------------------------------------------
    async Task OnSaveAttachment(object? s, RoutedEventArgs e)
    {
        var view = View;
        if (view is null) return;
        var att = SelectedAttachment;
        if (att is null) { SetStatus(qt.afi.eS()); return; }
        // This gives the extension without its dot, for example "report.pdf" becomes "pdf". A name
        // with no extension gives an empty string.
        var ext = Path.GetExtension(att.Name).TrimStart('.');
        var path = await Dialogs.SaveFile(this, qt.afi.on(), att.Name, ext, FilePickerFileTypes.All);
        if (path is null) return;
        // Errors from reading the attachment or writing the file are shown in a dialog instead of
        // propagating.
        try
        {
            await File.WriteAllBytesAsync(path, view.Doc.GetAttachment(att.Index));
            SetStatus(qt.afi.Lh() + att.Name + qt.afi.X());
        }
        catch (Exception ex) { await Dialogs.Message(this, qt.afi.on(), ex.Message); }
    }

    private async Task SaveRenderedImage(RenderedPage image, string suggested)
    {
        var path = await Dialogs.SaveFile(this, qt.afi.oO(), suggested, qt.afi.ku(),
            new FilePickerFileType(qt.afi.dD()) { Patterns = [qt.afi.KJ()] });
        if (path is null) return;
        ImageIO.SaveTransparent(image, path);
        SetStatus(qt.afi.Lh() + Path.GetFileName(path));
    }

    // ----- scan -------------------------------------------------------------

    async Task OnScan(IScanService service, ScannerDevice scanner, ScanSettings settings)
    {
        PdfDocument? doc = null;
        var pages = 0;
        try
        {
            // Caps a single scan session at 500 pages.
            while (pages < 500)
            {
                byte[]? picture = null;
                var stop = false;
                // A false result from RunBusy ends the loop, but a picture that has already
                // arrived is still added first.
                if (!await RunBusy(qt.afi.oo(), settings.Feeder, async bc =>
                {
                    picture = await Task.Run(() => service.Scan(scanner.Id, settings), bc.Token); }))
                    stop = true;
                if (picture is not null)
                {
                    using var ms = new MemoryStream(picture);
                    var (raw, width, height) = ImageIO.Load(ms);
                    // Converts pixels to PDF points at 72 per inch. For example, 2550 px at 300
                    // dpi gives 612 pt.
                    double w = width * 72.0 / settings.Dpi, h = height * 72.0 / settings.Dpi;
                    // The first scan creates the document. Later scans insert at index pages,
                    // which appends them.
                    if (doc is null) doc = PdfDocument.CreateBlank(w, h, 1);
                    else doc.InsertBlankPage(pages, w, h);
                    doc.AddImage(pages, raw, width, height, new RectD(0, 0, w, h));
                    pages++;
                }
                if (stop || picture is null) break;
                // A feeder continues on its own. Without one, the user confirms each further page.
                if (!settings.Feeder
                    && !await Dialogs.Confirm(this, qt.afi.cd(), pages + qt.afi.oP(),
                        qt.afi.op(), qt.afi.oQ())) break;
            }
        }
        catch (Exception ex)
        {
            // Pages scanned before the error are kept, and the message reports how many.
            await Dialogs.Message(this, qt.afi.cd(), ex.Message
                + (pages > 0 ? qt.afi.oq() + pages + qt.afi.oR() : qt.afi.u()));
        }
        // With no pages, any partly created document is disposed and nothing is added.
        if (doc is null || pages == 0)
        {
            doc?.Dispose();
            SetStatus(qt.afi.@or());
            return;
        }
        AddDocument(doc, qt.afi.oS());
        SetStatus(qt.afi.os() + pages + qt.afi.oT());
    }

    // ----- search & redact -------------------------------------------------
    async Task OnSearch(object? s, RoutedEventArgs e)
    {
        if (!EnsureEdit()) return;
        var view = View;
        if (view is null) return;
        var v = await Dialogs.Form(this, qt.afi.ot(), qt.afi.oU(), qt.afi.ou(),
            new Field(qt.afi.hH(), qt.afi.oV(), qt.afi.u(), FieldKind.Text),
            new Field(qt.afi.ov(), qt.afi.ev(), qt.afi.ea(), FieldKind.Check));
        if (v is null || Val(v, qt.afi.hH()).Length == 0) return;
        var text = Val(v, qt.afi.hH());
        var matchCase = Val(v, qt.afi.ov()) == qt.afi.eB();
        // The search runs off the UI thread.
        var hits = await Task.Run(() => view.Doc.Search(text, matchCase));
        if (hits.Count == 0)
        {
            SetStatus(qt.afi.nQ() + text + qt.afi.oW());
            return;
        }
        // Hits are grouped so each page is marked once. Each rectangle grows by 1 unit on every
        // side, so (10,20,50,12) becomes (9,19,52,14).
        foreach (var g in hits.GroupBy(h => h.Page))
            view.MarkForRedaction(g.Key, g.SelectMany(h => h.Rects)
                .Select(r => new RectD(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2)));
        // Reports the total hit count and the number of distinct pages.
        SetStatus(hits.Count + qt.afi.ow()
            + hits.Select(h => h.Page).Distinct().Count() + qt.afi.oX());
    }
}
