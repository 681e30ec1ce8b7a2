/*
 * Commands that take the open document in View and either write its pages, text or pictures to
 * disk or open a new document made from chosen pages. Each command first needs an open document,
 * and most also need copying to be permitted. It then collects options or a target through Dialogs
 * and runs the page work on a worker thread with Task.Run inside RunBusy. Locals captured by that
 * lambda, such as counters, flags or the result, carry the outcome back to the status line after
 * the await. Exceptions are caught and shown in a message dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using WindowsPdf.Core;
using WindowsPdf.Core.Export;

namespace WindowsPdf.App;

internal sealed partial class MainWindow : Window
{
    internal async Task ExportImagesAsync()
    {
        var v = View;
        if (v == null) { SetStatus("Open a PDF first."); return; }
        if (!v.Doc.Permissions.AllowCopying) { SetStatus("This document does not allow text to be extracted."); return; }
        var form = await Dialogs.Form(this, "Export pages as images", "Save each chosen page as a picture file.", "Export",
            new Field("Format", "The picture file type.", "PNG", FieldKind.Choice, new[] { "PNG", "JPEG" }),
            new Field("Resolution", "Dots per inch; more is sharper but larger.", "150 dpi", FieldKind.Choice,
                new[] { "72 dpi", "150 dpi", "300 dpi", "600 dpi" }),
            new Field("Pages", "Which pages, e.g. 1-3,5 (leave empty for all).", "", FieldKind.Text, null));
        if (form == null) return;
        var folder = await Dialogs.PickFolder(this, "Pick a folder for the images");
        if (folder == null) return;
        try
        {
            // Page indexes come back zero-based, since file names add one. Input that cannot be
            // parsed throws into the catch below.
            var pages = PageRange.Parse(Val(form, "Pages"), v.Doc.PageCount);
            var jpeg = Val(form, "Format") == "JPEG";
            // The number before the space divided by 72 gives the render scale, so "72 dpi" gives
            // 1.0 and "150 dpi" gives about 2.08.
            var scale = double.Parse(Val(form, "Resolution").Split(' ')[0]) / 72d;
            var stem = Path.GetFileNameWithoutExtension(v.Title);
            SetStatus("Exporting page images…");
            var saved = 0;
            var stopped = false;
            await RunBusy("Rendering pages…", true, ctx => Task.Run(() =>
            {
                foreach (var p in pages)
                {
                    // Cancellation is checked only before a page starts, so a page being rendered
                    // still finishes and saved counts only complete files.
                    if (ctx.IsCancelled) { stopped = true; return; }
                    // The name is the title stem plus the one-based page, so index 0 of "report"
                    // gives "report p1.png".
                    ImageIO.Save(v.Doc.Render(p, scale), Path.Combine(folder, stem + " p" + (p + 1) + (jpeg ? ".jpg" : ".png")), jpeg);
                    saved++;
                }
            }));
            // If the loop is stopped early, the status still reports how many images were written
            // before the stop.
            SetStatus(!stopped
                ? $"Saved {saved} image(s) to {folder}"
                : $"Stopped. {saved} image(s) were saved to {folder}");
        }
        catch (Exception e) { await Dialogs.Message(this, "Export pages as images", e.Message); }
    }

    internal async Task ExportTextAsync()
    {
        var v = View;
        if (v == null) { SetStatus("Open a PDF first."); return; }
        if (!v.Doc.Permissions.AllowCopying) { SetStatus("This document does not allow text to be extracted."); return; }
        var path = await Dialogs.SaveFile(this, "Export text", Path.GetFileNameWithoutExtension(v.Title) + ".txt",
            "txt", Dialogs.Text);
        if (path == null) return;
        try
        {
            var sb = new StringBuilder();
            var stopped = false;
            await RunBusy("Extracting text…", true, ctx => Task.Run(() =>
            {
                for (var i = 0; i < v.Doc.PageCount; i++)
                {
                    if (ctx.IsCancelled) { stopped = true; return; }
                    sb.Append(v.Doc.GetPageText(i));
                    // The separator goes only between pages, so three pages get two blank-line
                    // breaks and none follows the last page.
                    if (i < v.Doc.PageCount - 1) sb.Append("\n\n");
                }
            }));
            // On cancel the partial text is dropped and no file is written.
            if (stopped) { SetStatus("Export cancelled."); return; }
            var text = sb.ToString();
            await File.WriteAllTextAsync(path, text);
            // Text that is only whitespace is still written to the file, but the status says no
            // text was found.
            SetStatus(string.IsNullOrWhiteSpace(text) ? "No text was found in that document." : "Exported text to " + Path.GetFileName(path));
        }
        catch (Exception e) { await Dialogs.Message(this, "Export text", e.Message); }
    }

    /// <summary>
    /// Format, path and pages come from the caller, and this method checks no permissions itself.
    /// </summary>
    async Task ExportDocumentAsync(DocumentView v, ExportFormat format, string path, IReadOnlyList<int> pages)
    {
        try
        {
            ExportResult result = null;
            // If Save never runs to assign result, it stays null, and that is reported as a
            // cancel.
            await RunBusy("Exporting…", true, _ => Task.Run(() => { result = DocumentExport.Save(v.Doc, format, path, pages); }));
            if (result == null) { SetStatus("Export cancelled."); return; }
            var name = Path.GetFileName(path);
            // Pages without text give a warning instead of the plain page count.
            SetStatus(result.PagesWithoutText != 0
                ? $"Saved {name}, but {result.PagesWithoutText} page(s) have no text, so a rebuilt copy would lose their words."
                : $"Saved {name} ({result.Pages} page(s)).");
        }
        catch (Exception e) { await Dialogs.Message(this, "Export document", e.Message); }
    }

    internal async Task ExtractPicturesAsync()
    {
        var v = View;
        if (v == null) { SetStatus("Open a PDF first."); return; }
        if (!v.Doc.Permissions.AllowCopying) { SetStatus("This document does not allow text to be extracted."); return; }
        var folder = await Dialogs.PickFolder(this, "Pick a folder for the text and pictures");
        if (folder == null) return;
        await ExtractPicturesTo(v, folder);
    }

    /// <summary>
    /// The folder must already be chosen. Files go straight into it, named by the title stem.
    /// </summary>
    async Task ExtractPicturesTo(DocumentView v, string folder)
    {
        var stem = Path.GetFileNameWithoutExtension(v.Title);
        var saved = 0;
        var repeats = 0;
        var stopped = false;
        try
        {
            await RunBusy("Extracting pictures…", true, ctx => Task.Run(() =>
            {
                // Pictures are told apart by a SHA-256 hash of their bytes, for the whole run. A
                // picture repeated on later pages is saved only at its first occurrence and
                // counted in repeats.
                var seen = new HashSet<string>();
                for (var i = 0; i < v.Doc.PageCount; i++)
                {
                    if (ctx.IsCancelled) { stopped = true; return; }
                    foreach (var picture in v.Doc.GetPictures(i))
                    {
                        if (!seen.Add(Convert.ToHexString(SHA256.HashData(picture.Image.Pixels)))) { repeats++; continue; }
                        saved++;
                        // saved grows before naming, so numbers run on across pages: "report p2-3"
                        // is the third unique picture, found on page 2.
                        ImageIO.SaveTransparent(picture.Image, Path.Combine(folder, stem + " p" + (i + 1) + "-" + saved + ".png"));
                    }
                }
            }));
            // A stop with nothing saved still reports "Saved 0" rather than saying no pictures
            // were found.
            SetStatus(saved != 0 || stopped
                ? $"{(stopped ? "Stopped. " : "")}Saved {saved} picture(s) to {folder}"
                    + (repeats > 0 ? $" ({repeats} repeated picture(s) skipped)." : ".")
                : "No pictures were found in that document.");
        }
        catch (Exception e) { await Dialogs.Message(this, "Extract pictures", "Could not extract the pictures: " + e.Message); }
    }

    async Task ExtractPageTextAsync()
    {
        // EnsureEdit runs before View is read, and both must succeed to continue.
        var ok = EnsureEdit();
        var v = View;
        if (!ok || v == null) return;
        var form = await Dialogs.Form(this, "Extract page text", "Pick the pages whose text to export.", "Extract",
            new Field("Pages", $"Which pages, e.g. 1-3,5 (or 'all'). Pages in the document: {v.Doc.PageCount}",
                "" + (v.CurrentPage + 1), FieldKind.Text, null));
        if (form == null) return;
        try
        {
            var pages = PageRange.Parse(Val(form, "Pages"), v.Doc.PageCount);
            // The chosen pages become a new open document named after the stem with " (text)", and
            // nothing is written to disk here.
            AddDocument(v.Doc.ExtractPages(pages), Path.GetFileNameWithoutExtension(v.Title) + " (text)");
        }
        catch (Exception e) { await Dialogs.Message(this, "Extract page text", e.Message); }
    }
}
