/*
 * Handles three window commands. Copy as Picture renders a page area to a bitmap, puts it on the
 * clipboard and can also save it as PNG, but refuses documents that forbid copying. Getting an
 * update downloads the installer, closes every tab, then starts the installer and closes the
 * window. The stamp command gathers text, size, opacity, rotation and pages in a form and applies
 * them as one edit.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using WindowsPdf.Core;

namespace WindowsPdf.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>Puts a picture on the clipboard as a PNG that keeps its transparency, through the
    /// test hook when one is set.</summary>
    private async Task CopyPicture(RenderedPage image)
    {
        if (PictureClipboard != null) { await PictureClipboard(image); return; }
        if (Clipboard is not { } clipboard) return;
        var png = ImageIO.Png(image);
        var data = new DataObject();
        // "image/png" is the name X11 and macOS read; "PNG" is the format Windows registers.
        data.Set("image/png", png);
        data.Set("PNG", png);
        await clipboard.SetDataObjectAsync(data);
    }

    internal async Task CopyPicture(DocumentView v, int page, RectD area)
    {
        // Checked before any rendering, so a document that forbids copying only gets a status
        // message.
        if (!v.Doc.Permissions.AllowCopying)
        {
            SetStatus("This document does not allow copying");
            return;
        }
        try
        {
            var bitmap = SnapshotOf(v.Doc, page, area, v.ShowComments);
            await CopyPicture(bitmap);
            SetStatus($"{bitmap.Width} x {bitmap.Height} to the clipboard");
            // The clipboard copy has already happened, so declining only skips the extra PNG file.
            if (await Dialogs.Confirm(this, "Copy as Picture", "The selection is on the clipboard as a picture, 300 dpi with transparency. Save it as a PNG file too?", "Save PNG...", "Only copy"))
                await SaveRenderedImage(bitmap, "Selection.png");
        }
        catch (Exception ex)
        {
            await Dialogs.Message(this, "Copy as Picture", "Copying the selection as a picture did not work: " + ex.Message);
        }
    }

    private async Task GetUpdate()
    {
        if (_updates == null || _update is not { } update)
            return;
        // When the installer cannot be opened here, the update's link is opened instead and
        // nothing is downloaded.
        if (_updates.CurrentChannel != global::Licensing.Channel.Stable)
        {
            OpenLink(update.DownloadUri);
            return;
        }
        if (!await EnsureUpdateDownloaded() || _updateFile is not { } file)
            return;
        // Copied to a list first so that closing tabs never changes the collection the loop walks
        // over.
        var tabs = _docs.Items.OfType<TabItem>().ToList();
        foreach (var tab in tabs)
        {
            // If any tab stays open, the update stops here, and the tabs already closed stay
            // closed.
            if (!await CloseTab(tab))
                return;
        }
        try
        {
            _updates.SaveAs(update, file, true);
            _updateStarted = true;
            Close();
        }
        catch (global::Licensing.UpdateException ex)
        {
            // The installer refused to start, so the downloaded file is forgotten and the update
            // bar is reset before the message appears.
            _updateFile = null;
            ShowUpdateBar(null);
            await Dialogs.Message(this, "Update", ex.Message);
        }
    }

    internal async Task StampDialog()
    {
        if (!EnsureEdit())
            return;
        var v = View;
        if (v == null)
            return;
        var d = _settings.DefaultFor(ElementKind.Stamp);
        var fields = new[]
        {
            new Field("Text", "The stamp's text.", d.Text),
            new Field("Size", "Its size, for example Medium or S.", PropertiesPanel.SizeText(d.Size)),
            new Field("Opacity", "0 to 100; 100 is solid.", Math.Round(d.Opacity * 100).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new Field("Rotation", "In degrees.", Math.Round(d.Rotation).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            PagesField(),
            ReplaceField(v, StampKind.Watermark, "Replace the stamps already on these pages"),
        };
        var r = await Dialogs.Form(this, "Stamp", "Put one stamp on the page, or spread it over several pages. Each sheet opens with the stamp, watermark and pages tools' last settings.", "Stamp", fields);
        // A cancelled form (null) or empty stamp text adds nothing.
        if (r == null || Val(r, "Text").Length == 0)
            return;
        string? set = null;
        if (await StampPagesOrRefuse(v, r, "Stamp") is not { } pages) return;
        var ok = await MutateWithScreen(v, "Add stamp", () =>
        {
            ApplyReplace(r, StampKind.Watermark, v);
            // Opacity is a percent, so 20 becomes 0.2; the angle is negated because Watermark turns
            // it back into the element's rotation.
            set = PageStamper.Watermark(v.Doc, Val(r, "Text"), (float)Num(r, "Size", d.Size, 6, 300), d.Color,
                Num(r, "Opacity", Math.Round(d.Opacity * 100), 1, 100) / 100.0, -Num(r, "Rotation", d.Rotation, -360, 360), pages, d.Font);
        }, false);
        // set stays null if the edit action never ran, and then nothing is selected.
        if (set != null)
            SelectNewSet(v, set);
    }
}
